using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// A barra de tarefas do HUD na tela do vídeo gravado. Usa o ProgressTracker do
    /// jogo e escreve direto no material dele: "_Buckets" é o número de baldes (um
    /// por tripulante presente no replay) e "_FullBuckets" quantos estão cheios,
    /// pela fração de tarefas feitas pelos tripulantes na gravação. O modo da barra
    /// (Normal, só em reunião, invisível) segue as opções da partida gravada.
    /// </summary>
    public static partial class BarraDeTarefas
    {
        /// <summary>
        /// Modo da barra de tarefas das opções do jogo. -1 desconhecido, 0 Normal,
        /// 1 SóReunião, 2 Invisível.
        /// </summary>
        public const int MODO_NAO_SEI = -1;
        public const int MODO_NORMAL = 0;
        public const int MODO_SO_REUNIAO = 1;
        public const int MODO_INVISIVEL = 2;

        public const string PROP_BALDES = "_Buckets"; // quantos baldes a barra tem
        public const string PROP_CHEIOS = "_FullBuckets";  // quantos já estão cheios

        private static Gravacao _janelasDe;
        private static readonly List<float[]> _janelas = new List<float[]>();
        private static int _nomesOk = -1; // 1: o material tem _Buckets e _FullBuckets; 0: não
        private static float _valor = -1f; // a fração suavizada que está passando
        private static float _ultimoT = float.NaN;
        private static bool _pular = true; // a próxima passagem atribui direto, SEM animar
        private static float _escritoBaldes = -1f;
        private static float _escritoCheios = -1f;
        private static ProgressTracker _barra;
        private static IntPtr _barraPtr;
        private static Material _mat;
        private static IntPtr _matDe;
        private static bool _listaLogada;
        private static string _porqueLogado;
        private static int _logs;

        /// <summary>
        /// Converte o nome do modo das opções no índice.
        /// </summary>
        public static int ModoPeloNome(string nome)
        {
            switch (nome)
            {
                case "Normal": return MODO_NORMAL;
                case "MeetingOnly": return MODO_SO_REUNIAO;
                case "Invisible": return MODO_INVISIVEL;
                default: return MODO_NAO_SEI;
            }
        }

        /// <summary>
        /// A barra de UM MOMENTO do vídeo, decidida pela gravação (função pura, sem
        /// Unity nem estado, pra ter teste). Some quando o modo da partida é
        /// Invisível ou desconhecido, quando a comunicação estava sabotada, ou quando
        /// ninguém tem lista de tarefas gravada ainda. No modo só-reunião vale o tempo
        /// de <see cref="ReferenciaDoSoReuniao"/>; antes da primeira reunião acabar a
        /// barra aparece vazia.
        /// <c>comms</c> é informado por quem chama.
        /// </summary>
        public static Leitura Calcular(Gravacao g, float t, int modo, bool comms)
        {
            var l = new Leitura { DeQuando = t, Porque = "" };
            if (g == null) { l.Porque = "sem gravação"; return l; }
            if (modo == MODO_INVISIVEL) { l.Porque = "a partida tinha a barra de tarefas INVISÍVEL"; return l; }
            // The checks run in this order: invisible mode, unknown mode, comms, meeting-only,
            // then tasks.
            if (modo != MODO_NORMAL && modo != MODO_SO_REUNIAO) { l.Porque = "a gravação não diz o modo da barra (só as recargas, sem as opções da sala)"; return l; }
            if (comms) { l.Porque = "comunicação sabotada (no jogo a barra some)"; return l; }
            float de = t;
            if (modo == MODO_SO_REUNIAO)
            {
                de = ReferenciaDoSoReuniao(g, t);
                l.DeQuando = de;
                // Before any meeting has ended the bar shows empty, with Fracao, Feitas and Total
                // left at 0.
                if (de < 0f) { l.Mostrar = true; return l; }
            }
            int fez, total;
            // total <= 0 hides the bar and keeps the division below from dividing by zero.
            if (!g.TarefasDaTripulacao(de, out fez, out total) || total <= 0)
            { l.Porque = "nenhum tripulante com lista de tarefas gravada ainda"; return l; }
            l.Mostrar = true;
            l.Feitas = fez;
            l.Total = total;
            // Example: 7 of 20 tasks gives 0.35.
            l.Fracao = Math.Max(0f, Math.Min(1f, (float)fez / total));
            return l;
        }

        /// <summary>
        /// Se a comunicação estava sabotada nesse tempo da gravação.
        /// </summary>
        public static bool CommsEm(Gravacao g, float t)
        {
            if (g == null) return false;
            string[] sistemas = g.SistemasEm(t);
            // Only an exact "Comms" entry counts.
            return sistemas != null && Array.IndexOf(sistemas, "Comms") >= 0;
        }

        /// <summary>
        /// O tempo a usar no modo só-reunião (puro): se <c>t</c> está dentro de uma
        /// reunião da gravação, ele mesmo; se caiu fora, o FIM da última que já
        /// acabou; antes de qualquer reunião acabar, -1.
        /// </summary>
        public static float ReferenciaDoSoReuniao(Gravacao g, float t)
        {
            List<float[]> janelas = Reunioes(g);
            float fim = -1f;
            // Relies on the windows being in start order, as Reunioes builds them from g.Atos.
            foreach (float[] j in janelas)
            {
                if (j[0] > t) break;
                // Both ends are inclusive. With meetings [30,50] and [90,110], t = 95 gives 95, t
                // = 70 gives 50 and t = 10 gives -1.
                if (t <= j[1]) return t;
                fim = j[1];
            }
            return fim;
        }

        /// <summary>
        /// As janelas [abriu, fechou] das reuniões da gravação, guardadas por
        /// gravação. Uma reunião que não fechou vai até o fim da gravação.
        /// </summary>
        public static List<float[]> Reunioes(Gravacao g)
        {
            // Cached by object identity: a different Gravacao, or null, rebuilds, and the same one
            // reuses the shared list, which callers must not modify.
            if (!ReferenceEquals(g, _janelasDe))
            {
                _janelasDe = g;
                _janelas.Clear();
                if (g != null)
                {
                    float aberta = -1f;
                    foreach (var a in g.Atos)
                    {
                        if (a.Tipo == TipoAto.ReuniaoOn)
                        {
                            // A second ReuniaoOn while one is open is ignored, and so is a
                            // ReuniaoOff with none open.
                            if (aberta < 0f) aberta = a.T;
                        }
                        else if (a.Tipo == TipoAto.ReuniaoOff && aberta >= 0f)
                        {
                            _janelas.Add(new[] { aberta, a.T });
                            aberta = -1f;
                        }
                    }
                    if (aberta >= 0f) _janelas.Add(new[] { aberta, g.Duracao });
                }
            }
            return _janelas;
        }

        /// <summary>
        /// Pediram pra pular o valor na PRÓXIMA passagem, pra barra não arrastar.
        /// </summary>
        public static void AoPular()
        {
            _pular = true;
        }

        public static bool Mandando { get; private set; }

        /// <summary>A barra do HUD (ProgressTracker); outra barra zera o material e o que foi escrito.</summary>
        private static bool AcharBarra(HudManager hud)
        {
            var b = hud.GetComponentInChildren<ProgressTracker>(true);
            if (b == null) return false;
            if (b.Pointer != _barraPtr)
            {
                _barra = b; _barraPtr = b.Pointer;
                _mat = null; _matDe = IntPtr.Zero; _nomesOk = -1;
                _escritoBaldes = _escritoCheios = -1f;
                _pular = true;
            }
            return true;
        }

        /// <summary>
        /// Chamado a cada quadro do replay: decide o modo e a fração e põe a barra na
        /// tela, ou a esconde quando não deve aparecer.
        /// </summary>
        public static void Tick(HudManager hud, bool ativo)
        {
            // With the replay inactive, Soltar(null) hides the bar without logging.
            if (!ativo || hud == null) { Soltar(ativo ? "sem HUD" : null); return; }
            try
            {
                if (!AcharBarra(hud)) { Soltar("o HUD não tem ProgressTracker"); return; }
                if (!ConferirMaterial()) { Soltar("o material da barra não tem _Buckets/_FullBuckets"); return; }
                string modo = OpcoesDaPartida.ModoDaBarraDaPartida();
                int m = ModoPeloNome(modo);
                bool comms = Array.IndexOf(Tocador.SabotagensAgora ?? new string[0], "Comms") >= 0;
                Gravacao g = Tocador.G;
                float t = Tocador.T;
                Leitura l = Calcular(g, t, m, comms);
                if (!l.Mostrar) { Soltar(l.Porque); return; }
                // A jump of more than 1.5 s of replay time, or the first frame, snaps the bar
                // instead of animating it.
                if (float.IsNaN(_ultimoT) || Math.Abs(t - _ultimoT) > 1.5f)
                    _pular = true;
                _ultimoT = t;
                // Suaviza feito a barra do jogo; um pulo no tempo atribui direto.
                float alvo = l.Fracao;
                if (_pular || _valor < 0f) _valor = alvo;
                else
                {
                    // Exponential approach at rate 2 per second. At 60 fps each frame closes about
                    // 3.3% of the gap, and the 0.25 s clamp caps a single frame at about 39%.
                    float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
                    _valor += (alvo - _valor) * (1f - Mathf.Exp(-2f * dt));
                }
                _pular = false;
                // Um balde por tripulante presente no replay (impostores não contam), no mínimo 1.
                int vivos = 0;
                foreach (var a in Palco.Lista)
                {
                    if (a != null && a.Presente && a.P != null && !a.P.Imp) vivos++;
                }
                if (vivos < 1) vivos = 1;
                // This is set before the tracker is touched, so Soltar after an exception below
                // restores it.
                Mandando = true;
                // O ProgressTracker fica desligado pra não sobrescrever o que escrevemos.
                try { if (_barra.enabled) _barra.enabled = false; } catch { }
                UnityEngine.GameObject go = _barra.gameObject;
                if (!go.activeSelf) go.SetActive(true);
                try
                {
                    MeshRenderer tile = _barra.TileParent;
                    if (tile != null && !tile.enabled) tile.enabled = true;
                }
                catch { }
                // Filled buckets can be fractional: 0.35 of 8 buckets writes 2.8.
                float cheios = _valor * vivos;
                // Writes only on change. The cached values are reset when the material is
                // replaced.
                if (Math.Abs(vivos - _escritoBaldes) > 0.0001f) { _mat.SetFloat(PROP_BALDES, vivos); _escritoBaldes = vivos; }
                if (Math.Abs(cheios - _escritoCheios) > 0.0001f) { _mat.SetFloat(PROP_CHEIOS, cheios); _escritoCheios = cheios; }
                try { _barra.curValue = cheios; } catch { }
                Logar("", l, modo, vivos, go);
            }
            catch (Exception e)
            {
                Plugin.Avisar("[replay] barra de tarefas: " + e.Message);
                Soltar("erro");
            }
        }

        /// <summary>
        /// Pega o material da barra (de novo quando o TileParent muda) e confere se o
        /// shader tem as duas propriedades. Loga as propriedades do shader uma vez.
        /// </summary>
        private static bool ConferirMaterial()
        {
            MeshRenderer tile = _barra.TileParent;
            if (tile == null) { _nomesOk = 0; return false; }
            // Fetched again whenever the renderer behind TileParent changes. Renderer.material
            // gives that renderer its own material instance, so these writes do not reach the
            // shared material.
            if (_mat == null || _matDe != tile.Pointer)
            {
                _mat = tile.material;
                _matDe = tile.Pointer;
                _escritoBaldes = _escritoCheios = -1f; // material trocado: a passagem grava
                if (_mat == null) { _nomesOk = 0; return false; }
                bool temBaldes = false, temCheios = false;
                try { temBaldes = _mat.HasProperty(PROP_BALDES); temCheios = _mat.HasProperty(PROP_CHEIOS); }
                catch { }
                _nomesOk = (temBaldes && temCheios) ? 1 : 0;
                if (!_listaLogada)
                {
                    _listaLogada = true; // uma vez: como é o shader do material
                    string lista = "";
                    try
                    {
                        Shader s = _mat.shader;
                        int n = s != null ? s.GetPropertyCount() : 0;
                        // At most 40 property names go into the log.
                        for (int i = 0; i < n && i < 40; i++)
                        {
                            if (i > 0) lista += ", ";
                            lista += s.GetPropertyName(i);
                        }
                        lista = (s != null ? s.name : "?") + ": " + lista;
                    }
                    catch (Exception e) { lista = "(não deu pra listar: " + e.Message + ")"; }
                    Plugin.Registro.LogInfo("[replay] barra de tarefas: material " + _mat.name +
                        " · propriedades do shader " + lista +
                        " · _Buckets=" + (temBaldes ? "sim" : "NÃO") + ", _FullBuckets=" + (temCheios ? "sim" : "NÃO") +
                        (_nomesOk == 1
                            ? " — a barra da partida vai aparecer no HUD da pessoa"
                            : " — a barra continua ESCONDIDA (sem as duas, não escrevo nada)"));
                }
            }
            return _nomesOk == 1;
        }

        private static void Logar(string porque, Leitura l, string modo, int baldes, GameObject go)
        {
            string chave = porque.Length > 0 ? porque : "mostrando";
            // Logs only when the reason changes, and at most 30 times until Devolver.
            if (chave == _porqueLogado) return;
            if (_logs >= 30) return;
            _porqueLogado = chave;
            _logs++;
            if (porque.Length > 0)
            {
                Plugin.Registro.LogInfo("[replay] barra de tarefas: escondida — " + porque);
                return;
            }
            bool visivel = false;
            try { visivel = go != null && go.activeInHierarchy; } catch { }
            Plugin.Registro.LogInfo("[replay] barra de tarefas: MOSTRANDO a da partida (modo " + (modo ?? "?") +
                ", " + l.Feitas + "/" + l.Total + " tarefas dos tripulantes, " + baldes + " balde(s))" +
                (visivel ? "" : " ⚠️ o objeto está ligado mas um pai dele está apagado — não aparece"));
        }

        /// <summary>
        /// Esconde a barra e devolve o ProgressTracker ao jogo. Null: não loga.
        /// </summary>
        private static void Soltar(string porque)
        {
            // Logs only while a recording is loaded.
            if (porque != null && Tocador.G != null) Logar(porque, default(Leitura), null, 0, null);
            // There is nothing to restore if this never took over the tracker.
            if (!Mandando) return;
            Mandando = false;
            // The next time the bar shows, it snaps to its value.
            _pular = true;
            try
            {
                if (_barra != null)
                {
                    GameObject go = _barra.gameObject;
                    if (go != null && go.activeSelf) go.SetActive(false);
                    if (!_barra.enabled) _barra.enabled = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Esquece a barra e o material de vez (a instância do HUD morreu).
        /// </summary>
        public static void Devolver()
        {
            // Soltar runs while _barra is still set, so the tracker is handed back before it is
            // forgotten.
            Soltar(null);
            _barra = null;
            _barraPtr = IntPtr.Zero;
            _mat = null;
            _matDe = IntPtr.Zero;
            _nomesOk = -1;
            _valor = -1f;
            _ultimoT = float.NaN;
            _pular = true;
            _porqueLogado = null;
            _logs = 0;
            _listaLogada = false;
            _escritoBaldes = _escritoCheios = -1f;
            _janelasDe = null;
            _janelas.Clear();
        }

        /// <summary>
        /// O que a barra deve mostrar num momento do vídeo e, se some, o porquê.
        /// </summary>
        public struct Leitura
        {
            /// <summary>
            /// default(Leitura) has Mostrar false, which hides the bar.
            /// </summary>
            public bool Mostrar;
            public float Fracao;
            public int Feitas;
            public int Total;
            /// <summary>
            /// Em que tempo do vídeo a gravação disse isso (no modo só-reunião: o
            /// fim da última reunião).
            /// </summary>
            public float DeQuando;
            public string Porque;
        }
    }
}
