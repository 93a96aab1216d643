/*
 * Decides who won the replayed match and draws a victory panel when playback is paused at the end.
 * `QuemVenceu.Calcular` prefers the result the game recorded inside the recording; only a full
 * recording with no recorded result falls back to the match statistics, and failures come back as
 * a reason string rather than an exception. `TelaVitoria.Desenhar` runs every GUI frame. It
 * computes the result once per recording and statistics pair. `DesenharAgora` then lays out the
 * panel and rebuilds its texts only when the viewpoint changes. All screen state lives in static
 * fields, and `Esquecer` clears them so the next frame recomputes.
 */
using System;
using System.Collections.Generic;

namespace PribeTia
{
    /// <summary>
    /// One match outcome. `Vencedores` holds player ids, with no duplicates and sorted ascending by
    /// the time `Calcular` returns it.
    /// </summary>
    public sealed class Vitoria
    {
        /// <summary>
        /// True when the impostor side won, false when the crew won.
        /// </summary>
        public bool Impostores;
        /// <summary>
        /// Readable reason: the translated game reason, or the statistics reason when deduced;
        /// empty if neither exists.
        /// </summary>
        public string Motivo = "";

        /// <summary>o motivo como o jogo o anunciou, sem tradução</summary>
        public string MotivoDoJogo;

        public readonly List<int> Vencedores = new List<int>();

        /// <summary>ninguém era vencedor por cargo: o jogo disse o LADO, e estes são de quem estava nele</summary>
        public bool PorLado;

        /// <summary>o vencedor foi deduzido pela estatística, não anunciado pelo jogo</summary>
        public bool Deduzido;

        /// <summary>se o dono da gravação venceu, segundo o jogo</summary>
        public bool? Eu;
    }

    /// <summary>
    ///     Quem venceu, para o EPISÓDIO INTEIRO.
    ///     O que o jogo anunciou fica gravado na própria gravação; sem isso, o vencedor se deduz da estatística.
    /// </summary>
    public static class QuemVenceu
    {
        /// <summary>
        /// Statistics must name the winner with exactly one of these two strings, or `Calcular`
        /// gives up with "vencedor desconhecido".
        /// </summary>
        public const string IMPOSTORES = "Impostores";
        public const string TRIPULACAO = "Tripulação";

        /// <summary>
        ///     <c>Gravacao</c> + estatística → vitória. A estatística entra só porque a gravação PODE não ter o
        ///     resultado gravado — aí o vencedor se deduz dela.
        ///     <paramref name="porque" /> e não uma exceção: a tela mostra o motivo.
        /// </summary>
        public static Vitoria Calcular(Gravacao g, EstatisticaPartida e, out string porque)
        {
            // Set to empty first, so a successful result always leaves `porque` empty rather than
            // unassigned.
            porque = "";
            if (g == null) { porque = "sem gravação"; return null; }

            // True for a saved excerpt or a recording with cuts; whole-match statistics cannot be
            // trusted to describe its ending.
            var trecho = g.EhTrecho || g.Cortes.Count > 0;

            // o jogo anunciou: o que vale é ISSO, dito pelo jogo e pelos quadros de quem estava ali
            var r = g.Resultado;
            // Only taken when the game recorded a side; a recorded result is honoured even for an
            // excerpt, because the excerpt check comes after this branch.
            if (r?.ImpostoresVenceram is bool imp)
            {
                var v = new Vitoria { Impostores = imp, MotivoDoJogo = r.Motivo, Motivo = Estatisticas.MotivoEmPalavras(r.Motivo), Eu = r.Eu };
                // Ids the game named but who never appear among the recording's players are
                // dropped, as are repeats.
                foreach (var id in r.Vencedores)
                    if (g.Gente.ContainsKey(id) && !v.Vencedores.Contains(id)) v.Vencedores.Add(id);
                // If no named winner survived the filter, the whole winning side is listed instead
                // and marked `PorLado`.
                if (v.Vencedores.Count == 0) { v.PorLado = true; DoLado(g, e, v); }
                v.Vencedores.Sort();
                return v;
            }

            // a partir daqui é o caminho de sempre, sobre a partida INTEIRA
            if (trecho) { porque = "momento salvo sem o resultado do jogo (não sei como a partida acabou)"; return null; }
            if (e == null) { porque = "estatísticas ainda calculando"; return null; }
            if (e.Vencedor != QuemVenceu.IMPOSTORES && e.Vencedor != QuemVenceu.TRIPULACAO)
            { porque = $"vencedor desconhecido ({e.MotivoDaVitoria ?? "?"})"; return null; }

            // A deduced result always lists the whole side, so `Deduzido` and `PorLado` are both
            // set.
            var x = new Vitoria
            {
                Impostores = e.Vencedor == QuemVenceu.IMPOSTORES,
                Motivo = e.MotivoDaVitoria ?? "",
                Deduzido = true, PorLado = true,
            };
            DoLado(g, e, x);
            // An empty side means there is no one to show, so this is reported as a failure rather
            // than an empty screen.
            if (x.Vencedores.Count == 0) { porque = "ninguém do lado vencedor nos quadros"; return null; }
            return x;
        }

        /// <summary>o lado vencedor, de quem estava nele (o estatístico, se houver)</summary>
        static void DoLado(Gravacao g, EstatisticaPartida e, Vitoria v)
        {
            // Statistics players win over the recording's own role flags when any exist; each
            // source is checked for duplicates before adding.
            if (e != null && e.Jogadores.Count > 0)
            { foreach (var j in e.Jogadores) if (j.Impostor == v.Impostores && !v.Vencedores.Contains(j.Id)) v.Vencedores.Add(j.Id); }
            else foreach (var kv in g.Gente) if (kv.Value.Imp == v.Impostores && !v.Vencedores.Contains(kv.Key)) v.Vencedores.Add(kv.Key);
            v.Vencedores.Sort();
        }

        /// <summary>venceu quem está na visão? <c>null</c> se não se sabe</summary>
        public static bool? VenceuNaVisao(Vitoria v, Gravacao g, EstatisticaPartida e, int pov)
        {
            // Unknown when there is no result, the camera is free (pov -1), or the pov id is not a
            // player in the recording.
            if (v == null || g == null || pov < 0 || !g.Gente.ContainsKey(pov)) return null;
            if (v.Vencedores.Contains(pov)) return true;
            // An owner who is not in the list can still be a winner by the game's own word, but
            // only when names were announced rather than filled in by side.
            if (!v.PorLado && pov == g.Eu && v.Eu != null) return v.Eu.Value;
            return false;
        }

        public static string Titulo(Vitoria v, Gravacao g, EstatisticaPartida e, int pov, bool livre,
                                    string vitoria = "Vitória", string derrota = "Derrota")
        {
            if (v == null) return "";
            // With a known player view, the title is the short win/loss word; in free camera it
            // names the winning side instead.
            if (!livre && VenceuNaVisao(v, g, e, pov) is bool certo)
                return certo ? vitoria : derrota;
            return v.Impostores ? "Vitória dos Impostores" : "Vitória da Tripulação";
        }

        /// <summary>
        ///     A GRAVAÇÃO parada no fim (ou perto: 50 ms).
        /// </summary>
        public static bool NoFim(float t, float fim, bool tocando) => !tocando && fim > 0 && t >= fim - 0.05f;

        /// <summary>
        ///     Quem aparece na fila: o teu (se venceu) e, depois, os de PÉ antes dos caídos, até o limite.
        /// </summary>
        public static List<int> Fila(Vitoria v, EstatisticaPartida e, int pov, int max)
        {
            // Order: the viewer first if they won, then living winners, then dead ones. For
            // example, winners [2,5,7], pov 5, 7 dead gives [5,2,7].
            var fila = new List<int>();
            if (v == null) return fila;
            if (pov >= 0 && v.Vencedores.Contains(pov)) fila.Add(pov);
            foreach (var vivoPrimeiro in new[] { true, false })
                foreach (var id in v.Vencedores)
                {
                    // The limit is checked before each addition, so at most `max` ids come from
                    // the loops.
                    if (fila.Count >= max) return fila;
                    if (fila.Contains(id)) continue;
                    var j = e?.Jogador(id);
                    // A winner with no statistics entry is treated as alive and placed in the
                    // first group.
                    var vivo = j == null || j.VivoNoFim;
                    if (vivo == vivoPrimeiro) fila.Add(id);
                }
            return fila;
        }
    }

    /// <summary>
    ///     A tela de vitória do replay: o título e quem venceu.
    /// </summary>
    public static class TelaVitoria
    {
        /// <summary>
        /// Sizes the widget arrays; winners beyond this count are shown only as "+N".
        /// </summary>
        const int MAX_NA_FILA = 15;

        static bool _criada;
        static readonly Camada _c = new Camada("vitoria", 650, false) { Escala = Nativo.EscalaDaInterface, NascerEmOrdem = true };
        static Caixa _borda, _fundo, _faixa;
        static Rotulo _titulo, _motivo, _rodape, _mais;
        static readonly IconeDeJogador[] _boneco = new IconeDeJogador[MAX_NA_FILA];
        static readonly Caixa[] _ponto = new Caixa[MAX_NA_FILA];
        static readonly Rotulo[] _nome = new Rotulo[MAX_NA_FILA];
        /// <summary>
        /// Unscaled time when the panel appeared, for the fade-in; -1 while hidden.
        /// </summary>
        static float _desde = -1f;

        /// <summary>
        /// Memo keys: the recording and statistics objects the cached `_v` and `_porque` were
        /// computed from.
        /// </summary>
        static Gravacao _de;
        static EstatisticaPartida _deE;
        static Vitoria _v;
        static string _porque;
        /// <summary>
        /// Viewpoint key, such as "3|False", for which the cached title texts were built; null
        /// forces a rebuild.
        /// </summary>
        static string _chaveTitulo;
        static string _titTxt, _motivoTxt, _maisTxt;
        static List<int> _fila;
        static string _vitoriaJogo, _derrotaJogo; // o título do jogo ("Vitória") e o seu par do outro lado

        public static bool Visivel { get; private set; }

        /// <summary>chamar do OnGUI, a cada quadro</summary>
        public static void Desenhar()
        {
            // The panel appears only when the player is paused at the end and no recording,
            // export, save, menu, meeting screen or stage lock is active.
            var g = Tocador.G;
            bool deve = g != null && Palco.Montado && Recursos.TelaDeVitoria
                        && !GravarTela.Ativo && !GravarTela.Pedido && !ExportaBonecos.Ocupado && !Salvar.Ativo
                        && !Tocador.MenuDoJogoAberto() && !ReuniaoNativa.TelaAberta && !Palco.Travado
                        && QuemVenceu.NoFim(Tocador.T, Tocador.Fim, Tocador.Tocando);
            Vitoria v = null;
            if (deve)
            {
                var e = TelaReplay.EstatisticasDaPartida;
                // Reference comparison: a new recording or a new statistics object (for example
                // when stats finish computing) triggers one new calculation.
                if (!ReferenceEquals(_de, g) || !ReferenceEquals(_deE, e))
                {
                    // MEMO até com a falha: o cálculo roda a cada quadro e cada tentativa falharia igual —
                    // calcula uma só vez por gravação e estatística
                    _de = g; _deE = e;
                    try { _v = QuemVenceu.Calcular(g, e, out _porque); }
                    catch (Exception ex) { _v = null; _porque = "erro: " + ex.Message; }
                    // A new result invalidates the cached title texts too.
                    _chaveTitulo = null;
                }
                v = _v;
            }
            // Leaving hides the layer and resets the fade, logging only on the visible-to-hidden
            // transition; the memo is kept for when the end is reached again.
            if (v == null)
            {
                if (Visivel) Plugin.Registro.LogInfo("[replay] tela de vitória: saiu");
                Visivel = false; _desde = -1; _c.Mostrar(false); return;
            }
            // If the layer isn't ready this frame, nothing is drawn and `Visivel` is left
            // unchanged.
            if (!_c.Preparar()) return;

            // Widgets are created once, on the first frame the panel is actually shown.
            Criar();
            _c.NascerSePendente();
            _c.Mostrar(true);
            // The fade starts and the result is logged only on the frame the panel becomes
            // visible.
            if (!Visivel) { _desde = UnityEngine.Time.unscaledTime; Plugin.Registro.LogInfo($"[replay] tela de vitória: {(v.Impostores ? "Impostores" : "Tripulação")} ({v.Motivo}, {(v.Deduzido ? "deduzido pela gravação" : "do jogo: " + v.MotivoDoJogo)}) · {v.Vencedores.Count} vencedor(es){(v.PorLado ? " (o lado inteiro)" : "")}"); }
            Visivel = true;
            // Drawing errors are reported but never stop the GUI frame; `Varrer` runs either way.
            try { DesenharAgora(g, v); }
            catch (Exception ex) { Plugin.Avisar("[replay] tela de vitória: " + ex.Message); }
            finally { _c.Varrer(); }
        }

        public static void Esquecer()
        {
            try { _c.Mostrar(false); } catch { }
            // Clears the memo and the cached texts, so the next `Desenhar` recomputes everything;
            // the widgets and the game-language titles stay.
            Visivel = false; _desde = -1; _de = null; _deE = null; _v = null; _fila = null; _chaveTitulo = null;
        }

        static void Criar()
        {
            // The guard makes repeated calls free; widget count is fixed at `MAX_NA_FILA` slots.
            if (_criada) return; _criada = true;
            _borda = _c.NovaCaixa(true);
            _fundo = _c.NovaCaixa(true);
            _faixa = _c.NovaCaixa(false);
            _titulo = _c.NovoRotulo(true); _titulo.FonteNativa = true;
            _motivo = _c.NovoRotulo(false); _motivo.FonteNativa = true;
            for (int i = 0; i < MAX_NA_FILA; i++)
            {
                _ponto[i] = _c.NovaCaixa(true);
                _boneco[i] = new IconeDeJogador(_c);
                _nome[i] = _c.NovoRotulo(false); _nome[i].FonteNativa = true;
            }
            _mais = _c.NovoRotulo(false); _mais.FonteNativa = true;
            _rodape = _c.NovoRotulo(false); _rodape.FonteNativa = true;
        }

        /// <summary>
        ///     O texto do título vem do catálogo do JOGO, no idioma dele; sem ele, a reserva.
        /// </summary>
        static string TextoDoJogo(StringNames nome, string reserva)
        {
            // Asks the game's translation catalogue with an empty argument array; any error falls
            // through to the fallback text.
            try { if (DestroyableSingleton<TranslationController>.InstanceExists)
                  { var t = DestroyableSingleton<TranslationController>.Instance.GetString(nome, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>(0L));
                    // A result equal to the key's own name is treated as a missing translation.
                    if (!string.IsNullOrEmpty(t) && t != nome.ToString()) return t; } } catch { }
            return reserva;
        }

        /// <summary>
        /// `Color` is a struct, so only the local copy's alpha is scaled; used to fade every
        /// element by the same factor.
        /// </summary>
        static UnityEngine.Color A(UnityEngine.Color c, float a) { c.a *= a; return c; }

        static void DesenharAgora(Gravacao g, Vitoria v)
        {
            float w = _c.Largura, h0 = _c.Altura;
            // Fade from 0 to 1 over 0.4 s; 0.2 s after appearing, elements are drawn at half
            // alpha.
            float a = UnityEngine.Mathf.Clamp01((UnityEngine.Time.unscaledTime - _desde) / 0.4f); // sobe devagar

            var e = _deE;
            // Free camera means no viewer, which `VenceuNaVisao` maps to "unknown".
            int pov = Olhos.Livre ? -1 : Olhos.Pov;
            var chave = pov + "|" + Olhos.Livre;
            if (chave != _chaveTitulo)
            {
                _chaveTitulo = chave;
                // Looked up once and kept across recordings, since `Esquecer` does not clear them.
                if (_vitoriaJogo == null) { _vitoriaJogo = TextoDoJogo(StringNames.Victory, "Vitória"); _derrotaJogo = TextoDoJogo(StringNames.Defeat, "Derrota"); }
                _titTxt = QuemVenceu.Titulo(v, g, e, pov, Olhos.Livre, _vitoriaJogo, _derrotaJogo);
                _motivoTxt = (v.Impostores ? "Os impostores venceram" : "A tripulação venceu")
                             + (string.IsNullOrEmpty(v.Motivo) ? "" : " · " + v.Motivo);
                _fila = QuemVenceu.Fila(v, e, pov, MAX_NA_FILA);
                // Winners left out of the row. For example, 18 winners with 15 shown gives "+3".
                int resto = v.Vencedores.Count - _fila.Count;
                _maisTxt = resto > 0 ? "+" + resto : "";
            }
            UnityEngine.Color corTitulo;
            // The game palette is tried first; if reading it throws, the mod's own red and cyan
            // are used.
            try { corTitulo = v.Impostores ? Palette.ImpostorRed : Palette.CrewmateBlue; }
            catch { corTitulo = v.Impostores ? Nativo.Vermelho : Nativo.Ciano; }

            // quem olha pelos olhos de um NÃO-vencedor vê o título em vermelho
            UnityEngine.Color corDaVoz = !Olhos.Livre && QuemVenceu.VenceuNaVisao(v, g, e, pov) == false
                                         ? Nativo.Vermelho : corTitulo;

            var tela = new UnityEngine.Rect(0, 0, w, h0);
            // On phones, the safe area is converted to layer units by dividing by the layer scale;
            // it is used only if both sides exceed 300.
            if (Toque.Celular) { var area = Toque.AreaSegura; float esc = _c.E; var rt = new UnityEngine.Rect(area.x / esc, area.y / esc, area.width / esc, area.height / esc); if (rt.width > 300 && rt.height > 300) tela = rt; }
            // At most 1180 wide; desktop keeps 30 units of margin on each side.
            float wd = UnityEngine.Mathf.Min(1180, tela.width - (Toque.Celular ? 0 : 60));
            const float hd = 390;
            // Centred horizontally; placed at least 12% of the height down from the top.
            var painel = new UnityEngine.Rect(tela.x + (tela.width - wd) / 2f,
                                              UnityEngine.Mathf.Max(tela.y + (Toque.Celular ? 0 : 20), h0 * 0.12f), wd, hd);

            // The border is the panel grown by 2 on every side, drawn behind the background.
            _borda.Por(new UnityEngine.Rect(painel.x - 2, painel.y - 2, painel.width + 4, painel.height + 4),
                       A(Nativo.BordaPainel, a), true);
            _fundo.Por(painel, A(Nativo.PainelForte, a), true);
            // An 8-unit strip across the top in the winning side's colour.
            _faixa.Por(new UnityEngine.Rect(painel.x, painel.y, painel.width, 8), A(corTitulo, a), true);

            _titulo.Por(new UnityEngine.Rect(painel.x, painel.y + 22, painel.width, 100), _titTxt, 84,
                        A(corDaVoz, a), TMPro.TextAlignmentOptions.Center, true);
            _motivo.Por(new UnityEngine.Rect(painel.x + 20, painel.y + 124, painel.width - 40, 40), _motivoTxt, 28,
                        A(UnityEngine.Color.white, a), TMPro.TextAlignmentOptions.Center, true);

            int n = _fila.Count;
            // Slot width splits the usable width among the icons plus one slot for "+N", clamped
            // to 56–120. For example, 1120 / (15 + 1) = 70.
            float quadro = UnityEngine.Mathf.Clamp((painel.width - 60) / UnityEngine.Mathf.Max(1, n + (_maisTxt.Length > 0 ? 1 : 0)), 56, 120);
            float total = quadro * n + (_maisTxt.Length > 0 ? quadro : 0);
            // Centres the row, including the "+N" slot, inside the panel.
            float x0 = painel.x + (painel.width - total) / 2f;
            float yB = painel.y + 238;
            for (int i = 0; i < MAX_NA_FILA; i++)
            {
                // Unused slots hide their icon so winners from an earlier view don't linger.
                if (i >= n) { _boneco[i].Esconder(); continue; }
                int id = _fila[i];
                var ator = Palco.Achar(id);
                var j = e?.Jogador(id);
                // Only players the statistics explicitly mark as dead at the end are greyed and
                // labelled "morto".
                var morto = j != null && !j.VivoNoFim;
                float tam = quadro * 0.86f;
                float cx = x0 + quadro * (i + 0.5f);
                var ir = new UnityEngine.Rect(cx - tam / 2, yB - tam / 2, tam, tam);
                // The icon needs the player's actor on stage; when it can't be drawn, the coloured
                // dot below is shown instead.
                bool desenhou = ator != null && _boneco[i].Por(ir, ator);
                // The colour comes from the actor, then from the recording's player data, then
                // defaults to 0.
                int cor = ator != null ? ator.P.Cor : (g.Gente.TryGetValue(id, out var q) ? q.Cor : 0);
                _ponto[i].Por(new UnityEngine.Rect(cx - tam * 0.22f, yB - tam * 0.22f, tam * 0.44f, tam * 0.44f),
                              A(Textos.CorDoJogador(cor), a), !desenhou);
                // Name trimmed to 12 characters, with a smaller "morto" line under dead winners.
                string nome = Textos.Limpo(g.NomeDe(id), 12) + (morto ? "\n<size=75%>morto</size>" : "");
                // Font drops from 18 to 15 when more than ten names share the row.
                _nome[i].Por(new UnityEngine.Rect(cx - quadro / 2, yB + tam / 2 + 2, quadro, 44),
                             nome, n > 10 ? 15 : 18, A(morto ? Nativo.Mudo : UnityEngine.Color.white, a),
                             TMPro.TextAlignmentOptions.Top, true);
            }
            // Sits in the slot right after the last icon and is shown only when there is overflow.
            _mais.Por(new UnityEngine.Rect(x0 + quadro * n, yB - 20, quadro, 40), _maisTxt, 26,
                      A(Nativo.Apagado, a), TMPro.TextAlignmentOptions.Center, _maisTxt.Length > 0);

            // The footnote explains a deduced result or a side-only result; an announced list of
            // names needs none.
            string rodape = v.Deduzido
                ? "Vencedor deduzido pela gravação (esta partida não gravou o resultado do jogo)"
                : v.PorLado ? "O jogo disse o lado vencedor; os nomes são de quem estava nele" : "";
            _rodape.Por(new UnityEngine.Rect(painel.x + 20, painel.yMax - 42, painel.width - 40, 30),
                        rodape, 18, A(Nativo.Mudo, a), TMPro.TextAlignmentOptions.Center, rodape.Length > 0);
        }
    }
}
