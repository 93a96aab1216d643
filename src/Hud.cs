using System;
using HarmonyLib;
using UnityEngine;

namespace PribeTia;

/// <summary>Onde o HUD do jogo está na tela de verdade (no Unity, ORIGEM EM CIMA).
/// O que se desenha por cima dele precisa ficar fora dos botões do jogo.
///
/// Quem mede é o próprio HudManager: lê os bounds do renderer de cada botão e sai o retângulo
/// verdadeiro, em pixels de tela. A engrenagem, o de mapa e o de chat moram NUMA fileira só na
/// horizontal; o de mapa pode faltar e a engrenagem e o de chat ficam.
///
/// Medir os três junto é o que dá o retângulo dessa fileira, e o Overlaps/distância deixa o de chat
/// de fora quando ele não está na mesma faixa — sem esse cuidado a fileira inteira atravessaria a tela.
/// O painel de tarefas (background + aba) e a pilha dos botões de ação também são medidos.</summary>
public static class HudDoJogo
{
    /// <summary>Fileira de cima do HUD, em pixels de tela (origem no canto de CIMA). TemFileira só
    /// vira true quando alguma medição achou alguma coisa.</summary>
    public static Rect Fileira = new Rect(-1, -1, 0, 0);
    public static bool TemFileira;

    /// <summary>Lado do botão (medido) e vão entre eles — pra o nosso combinar com o deles.</summary>
    public static float Tamanho = 96f;
    public static float Vao = 12f;

    /// <summary>Painel de tarefas/facções em pixels de tela (origem em cima). TemTarefas avisa quando achou.</summary>
    public static Rect Tarefas;
    public static bool TemTarefas;

    /// <summary>Retângulo, em pixels de tela, da pilha dos BOTÕES DE AÇÃO (usar/matar/sabotar…) no
    /// canto de baixo. TemAcoes avisa quando achou pelo menos um botão.</summary>
    public static Rect Acoes;
    public static bool TemAcoes;

    private static float _proxima;
    private static bool _anotouFileira;

    public static void Medir()
    {
        // Mede no máximo a cada quarto de segundo.
        if (UnityEngine.Time.unscaledTime < _proxima)
            return;
        // unscaledTime keeps the 0.25 s throttle running while the game's timeScale is 0.
        _proxima = UnityEngine.Time.unscaledTime + 0.25f;
        // Tarefas and Acoes are cleared on every pass, but TemFileira is never cleared. Once a row
        // is found, Fileira keeps its last measured value even if later passes find nothing.
        TemTarefas = false;
        TemAcoes = false;
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists || ShipStatus.Instance == null) return;
            HudManager hud = DestroyableSingleton<HudManager>.Instance;
            Camera cam = Palco.CameraDoHud(hud);
            if (cam == null) return;

            Rect r1, r2 = default, r3 = default;
            bool tem1 = Medir(hud.SettingsButton.gameObject, cam, out r1);
            bool tem2 = false, tem3 = false;
            try { if (hud.MapButton != null) tem2 = Medir(hud.MapButton.gameObject, cam, out r2); } catch { }
            try { if (hud.Chat != null && hud.Chat.chatButton != null) tem3 = Medir(hud.Chat.chatButton.gameObject, cam, out r3); } catch { }

            // O botão de chat fica na MESMA fileira: se ele não está na mesma faixa e perto do alvo,
            // o retângulo acabaria esticando pro outro lado da tela — pior que não desviar nada.
            if (tem3 && (tem1 || tem2))
            {
                Rect alvo = tem1 ? r1 : r2;
                // Height floor of 40 px. With a 30 px target, chat counts as the same band if its
                // centre is within 24 px vertically, and as adjacent if the nearer edge gap is
                // under 100 px or they overlap.
                float alt = Mathf.Max(alvo.height, 40f);
                bool mesmaFaixa = Mathf.Abs(r3.center.y - alvo.center.y) < alt * 0.6f;
                bool junto = Mathf.Min(Mathf.Abs(r3.xMax - alvo.xMin), Mathf.Abs(alvo.xMax - r3.xMin)) < alt * 2.5f
                             || r3.Overlaps(alvo);
                if (!mesmaFaixa || !junto) tem3 = false;
            }

            if (tem1 || tem2 || tem3)
            {
                Rect f = tem1 ? r1 : tem2 ? r2 : r3;
                if (tem2) f = Uniao(f, r2);
                if (tem3) f = Uniao(f, r3);
                Fileira = f;
                TemFileira = true;

                float h = Mathf.Max(tem1 ? r1.height : 0f, tem2 ? r2.height : 0f);
                // O que define o padrão do botão é a engrenagem/mapa; o de chat só entra se eles faltarem.
                if (h < 20f) h = Mathf.Max(h, tem3 ? r3.height : 0f);
                // Heights outside 20–300 px are treated as bad measurements, and the previous
                // Tamanho (96 at start) is kept.
                if (h > 20f && h < 300f) Tamanho = h;
                if (tem1 && tem2)
                {
                    // Gap between gear and map in either order. For example, map xMax 900 and gear
                    // xMin 912 give 12. Overlapping buttons give a negative value, which is
                    // ignored; otherwise it is clamped to 4–40.
                    float vao = r1.xMin > r2.xMax ? r1.xMin - r2.xMax : r2.xMin - r1.xMax;
                    if (vao > 0f)
                        Vao = Mathf.Clamp(vao, 4f, 40f);
                }

                // Logged only for the first successful measurement in the session.
                if (!_anotouFileira)
                {
                    _anotouFileira = true;
                    Plugin.Registro.LogInfo("[replay] HUD do jogo medido: fileira de cima x "
                        + f.xMin.ToString("0") + "–" + f.xMax.ToString("0")
                        + " y " + f.yMin.ToString("0") + "–" + f.yMax.ToString("0")
                        + " (engrenagem " + (tem1 ? "sim" : "não") + ", mapa " + (tem2 ? "sim" : "não")
                        + ", chat " + (tem3 ? "sim" : "não") + ")"
                        + " · botão " + Tamanho.ToString("0") + " px, vão " + Vao.ToString("0") + " px");
                }
            }

            // Painel de tarefas/facções: o background e a aba (tab) contam os dois; só mede com o
            // painel ativo.
            try
            {
                TaskPanelBehaviour painel = hud.TaskPanel;
                if (painel != null && painel.gameObject.activeInHierarchy)
                {
                    Rect rb = default, rt = default;
                    bool temB = painel.background != null && MedirRenderer(painel.background, cam, out rb);
                    bool temT = painel.tab != null && MedirRenderer(painel.tab, cam, out rt);
                    if (temB || temT)
                    {
                        Tarefas = temB && temT ? Uniao(rb, rt) : temB ? rb : rt;
                        TemTarefas = true;
                    }
                }
            }
            catch { }

            // Botões de AÇÃO — a pilha no canto de baixo: só conta o botão que começa abaixo de
            // 35% da altura da camada.
            Rect acoes = default;
            bool tem = false;
            // Each button fails on its own in its own try, so one missing or broken button does
            // not drop the rest of the stack.
            void Botao(ActionButton ab)
            {
                try
                {
                    if (ab == null || !ab.gameObject.activeInHierarchy || ab.graphic == null) return;
                    Rect a;
                    // Origin is at the top, so only a button whose top edge lies below 35% of the
                    // layer height counts. With Camada.H 1080, yMin must be at least 378.
                    if (!MedirRenderer(ab.graphic, cam, out a) || a.yMin < Camada.H * 0.35f) return;
                    acoes = tem ? Uniao(acoes, a) : a;
                    tem = true;
                }
                catch { }
            }
            Botao(hud.UseButton);
            Botao(hud.ReportButton);
            Botao(hud.KillButton);
            Botao(hud.SabotageButton);
            Botao(hud.ImpostorVentButton);
            Botao(hud.AbilityButton);
            Botao(hud.SecondaryAbilityButton);
            Botao(hud.PetButton);
            Botao(hud.AdminButton);
            Acoes = acoes;
            TemAcoes = tem;
        }
        catch (Exception e) { Plugin.Avisar("[replay] medir o HUD do jogo: " + e.Message); }
    }

    /// <summary>Retângulo que cobre os dois retângulos de tela.</summary>
    private static Rect Uniao(Rect a, Rect b) =>
        Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
            Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));

    /// <summary>Retângulo da peça, em pixels de tela (origem em cima). Junta os SpriteRenderer ativos
    /// dela; false se a peça está inativa ou nenhum renderer deu medida.</summary>
    private static bool Medir(GameObject go, Camera cam, out Rect r)
    {
        r = default;
        try
        {
            if (go == null || !go.activeInHierarchy) return false;
            bool tem = false;
            // false excludes inactive children; MedirRenderer also skips disabled renderers and
            // those without a sprite.
            foreach (SpriteRenderer sr in go.GetComponentsInChildren<SpriteRenderer>(false))
            {
                Rect p;
                if (MedirRenderer(sr, cam, out p)) { r = tem ? Uniao(r, p) : p; tem = true; }
            }
            return tem;
        }
        catch { return false; }
    }

    /// <summary>Retângulo (pixels de tela, origem em cima) de UM renderer — projeta os dois cantos de
    /// bounds no mundo e vira pro lado de fora. Descarta o que sair pequeno demais (menos de 2 px) ou
    /// mais alto que 45% da camada.</summary>
    private static bool MedirRenderer(SpriteRenderer sr, Camera cam, out Rect r)
    {
        r = default;
        try
        {
            if (sr == null || !sr.enabled || !sr.gameObject.activeInHierarchy || sr.sprite == null) return false;
            Bounds b = sr.bounds;
            Vector3 a1 = cam.WorldToScreenPoint(b.min);
            Vector3 a2 = cam.WorldToScreenPoint(b.max);
            // At least 1 so a zero-sized screen cannot divide by zero.
            float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
            float xs = Mathf.Min(a1.x, a2.x) / sw * Camada.W;
            float xe = Mathf.Max(a1.x, a2.x) / sw * Camada.W;
            // Screen y grows upward, so it is flipped to top-origin and scaled into Camada units.
            // With sh 1080 and Camada.H 1080, a screen top edge at y 1000 becomes yt 80.
            float yt = (1f - Mathf.Max(a1.y, a2.y) / sh) * Camada.H;
            float yf = (1f - Mathf.Min(a1.y, a2.y) / sh) * Camada.H;
            // Slivers under 2 px and anything taller than 45% of the layer (for example a
            // full-screen sprite) are rejected.
            if (xe - xs < 2f || yf - yt < 2f || yf - yt > Camada.H * 0.45f) return false;
            r = Rect.MinMaxRect(xs, yt, xe, yf);
            return true;
        }
        catch { return false; }
    }
}

/// <summary>A opção única do P/M/G mora no config.json do usuário (Catalogo.Usuario\BelreRen Replay\config.json):
/// lê o campo de lá e grava só ele, preservando os outros campos do arquivo.</summary>
public static class ConfigDaInterface
{
    public static string Arquivo { get { return System.IO.Path.Combine(Catalogo.Usuario, "BelreRen Replay", "config.json"); } }
    private static bool _lido;
    private static int _tamanho = 1; // P=0, M=1, G=2
    private static readonly float[] ESCALAS = { 0.85f, 1f, 1.2f };
    public static readonly string[] NOMES = { "P", "M", "G" };

    public static int Tamanho { get { Ler(); return _tamanho; } }
    /// <summary>1 no padrão; 0,85 no P e 1,2 no G.</summary>
    public static float Escala { get { Ler(); return ESCALAS[Mathf.Clamp(_tamanho, 0, 2)]; } }

    private static void Ler()
    {
        if (_lido) return;
        // Set before reading, so a missing or broken file is tried only once per session. Later
        // edits to the file are not seen until restart.
        _lido = true;
        try
        {
            string arq = Arquivo;
            if (!System.IO.File.Exists(arq)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(arq));
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("tamanhoInterface", out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // Matching is case-insensitive ("g" gives 2). An unknown or empty value keeps the
                // current size, M by default.
                int i = System.Array.IndexOf(NOMES, (v.GetString() ?? "").ToUpperInvariant());
                if (i >= 0) _tamanho = i;
            }
            Plugin.Registro.LogInfo("[replay] interface: tamanho " + NOMES[_tamanho] + " (lido de " + arq + ")");
        }
        catch (System.Exception e)
        {
            Plugin.Registro.LogWarning("[replay] interface: config.json ilegível (" + e.Message + ") — tamanho M");
            _tamanho = 1;
        }
    }

    public static void Definir(int t)
    {
        // Ler must run first; otherwise a later Ler would load the file over the value set here.
        Ler();
        t = Mathf.Clamp(t, 0, 2);
        if (t == _tamanho) return;
        // The new size is kept in memory before the write, so if saving fails it still holds for
        // this session.
        _tamanho = t;
        try
        {
            string arq = Arquivo;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arq));
            // Atualiza SÓ o campo: preserva o resto do arquivo.
            var raiz = new System.Collections.Generic.Dictionary<string, object>();
            if (System.IO.File.Exists(arq))
            {
                // If the existing file cannot be read or parsed, the catch below leaves the file
                // untouched and the new size holds only for this session.
                using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(arq));
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var p in doc.RootElement.EnumerateObject())
                        raiz[p.Name] = p.Value.Clone();
            }
            raiz["tamanhoInterface"] = NOMES[t];
            // The full text goes to a .tmp file first, so config.json is only overwritten once
            // serialization has finished.
            string tmp = arq + ".tmp";
            System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(raiz,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            System.IO.File.Copy(tmp, arq, true);
            System.IO.File.Delete(tmp);
            Plugin.Registro.LogInfo("[replay] interface: tamanho " + NOMES[t] + " (escala "
                + ESCALAS[t].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ") gravado em " + arq);
        }
        catch (System.Exception e)
        {
            Plugin.Registro.LogWarning("[replay] interface: não gravei o tamanho (" + e.Message + ") — vale só nesta sessão");
        }
    }
}

/// <summary>Um toggle "de fora": localiza no assembly do plugin um tipo cujo nome seja uma das pistas
/// e que tenha uma propriedade/campo bool estático público com um dos nomes pedidos. Nenhuma pista
/// encontrada = a opção não existe — sem exceção. Nada aqui guarda o estado: lê e grava o membro
/// achado por reflexão, ao vivo.</summary>
public sealed class OpcaoDeFora
{
    private readonly string _rotulo;
    private readonly string[] _tipos;   // pistas de classe, na ordem de preferência
    private readonly string[] _nomes;   // pistas de membro estático public bool
    private System.Reflection.FieldInfo _campo;
    private System.Reflection.PropertyInfo _prop;
    private bool _procurou;

    public OpcaoDeFora(string rotulo, string[] tipos, string[] nomes)
    {
        _rotulo = rotulo;
        _tipos = tipos;
        _nomes = nomes;
    }

    private void Procurar()
    {
        if (_procurou) return;
        // Set before searching, so a failed or empty search is never repeated.
        _procurou = true;
        try
        {
            System.Reflection.Assembly asm = typeof(Plugin).Assembly;
            foreach (string nomeTipo in _tipos)
            {
                // Only top-level types in the PribeTia namespace of this plugin's own assembly are
                // searched.
                Type t = asm.GetType("PribeTia." + nomeTipo);
                if (t == null) continue;
                // Type hints are tried in order. Within each type, every name tries a field before
                // a property, and the first match wins.
                foreach (string nome in _nomes)
                {
                    System.Reflection.FieldInfo cf = t.GetField(nome, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    // readonly and const fields are skipped because SetValue cannot change them.
                    if (cf != null && cf.FieldType == typeof(bool) && !cf.IsInitOnly && !cf.IsLiteral)
                    {
                        _campo = cf;
                        Plugin.Registro.LogInfo("[replay] opções: " + _rotulo + " ligada em " + nomeTipo + "." + nome);
                        return;
                    }
                    System.Reflection.PropertyInfo pp = t.GetProperty(nome, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    // A read-only property is still accepted: Valor can read it, but Existe
                    // reports false and the setter does nothing.
                    if (pp != null && pp.PropertyType == typeof(bool) && pp.CanRead)
                    {
                        _prop = pp;
                        Plugin.Registro.LogInfo("[replay] opções: " + _rotulo + " ligada em " + nomeTipo + "." + nome
                            + (pp.CanWrite && pp.GetSetMethod() != null ? "" : " (só leitura)"));
                        return;
                    }
                }
            }
            Plugin.Registro.LogWarning("[replay] opções: " + _rotulo + " — nenhum 'public static bool' "
                + string.Join("/", _nomes) + " em " + string.Join("/", _tipos)
                + " (pedido pro outro pacote); a linha fica apagada");
        }
        catch (Exception e) { Plugin.Avisar("[replay] opções: procurar " + _rotulo + ": " + e.Message); }
    }

    /// <summary>A opção está ligável aqui? (campo achado, ou propriedade com setter público)</summary>
    public bool Existe
    {
        get
        {
            Procurar();
            return _campo != null || (_prop != null && _prop.CanWrite && _prop.GetSetMethod() != null);
        }
    }

    public bool Valor
    {
        get
        {
            Procurar();
            try
            {
                if (_campo != null) return (bool)_campo.GetValue(null);
                if (_prop != null) return (bool)_prop.GetValue(null);
            }
            catch { }
            // No member found, or the getter threw: reads as false.
            return false;
        }
        set
        {
            Procurar();
            try
            {
                if (_campo != null) _campo.SetValue(null, value);
                else if (_prop != null && _prop.CanWrite && _prop.GetSetMethod() != null) _prop.SetValue(null, value);
                else return;
                Plugin.Registro.LogInfo("[replay] opções: " + _rotulo + " = " + (value ? "SIM" : "NÃO"));
            }
            catch (Exception e) { Plugin.Avisar("[replay] opções: " + _rotulo + ": " + e.Message); }
        }
    }
}

/// <summary>Uma linha de opção do menu no estilo do jogo: caixinha de marcar/segmentação (ou ação/perigo).</summary>
public sealed class LinhaDeOpcao : Elemento
{
    public const int TOGGLE = 0;
    public const int ACAO = 1;
    public const int PERIGO = 2;
    public const int SEGMENTOS = 3;

    private readonly Caixa _fundo;
    private readonly Caixa _caixa, _caixaMiolo;
    private readonly Caixa[] _seg = new Caixa[3];
    private readonly Rotulo[] _segTxt = new Rotulo[3];
    private readonly Rect[] _segR = new Rect[3];
    private readonly Rotulo _txt, _dir;
    private readonly Icone _check, _seta;
    public Rect R;
    private bool _visivel, _habilitado;
    private int _tipo;
    private Rect _ganhouEm;
    private int _ganhouNoQuadro = -1;

    public LinhaDeOpcao(Camada c) : base(c)
    {
        _fundo = new Caixa(c, true);
        _txt = new Rotulo(c) { FonteNativa = true };
        _dir = new Rotulo(c) { FonteNativa = true };
        _caixa = new Caixa(c, true); _caixaMiolo = new Caixa(c, true);
        _check = new Icone(c, false);
        _seta = new Icone(c, false);
        for (int i = 0; i < 3; i++)
        {
            _seg[i] = new Caixa(c, true);
            _segTxt[i] = new Rotulo(c) { Titulo = true, FonteNativa = true };
        }
        c.Registrar(this);
    }

    internal override void Esquecer()
    {
        _fundo.Esquecer(); _txt.Esquecer(); _dir.Esquecer();
        _caixa.Esquecer(); _caixaMiolo.Esquecer(); _check.Esquecer(); _seta.Esquecer();
        for (int i = 0; i < 3; i++) { _seg[i].Esquecer(); _segTxt[i].Esquecer(); }
    }
    internal override void Ocultar()
    {
        _visivel = false;
        _fundo.Ocultar(); _txt.Ocultar(); _dir.Ocultar();
        _caixa.Ocultar(); _caixaMiolo.Ocultar(); _check.Ocultar(); _seta.Ocultar();
        for (int i = 0; i < 3; i++) { _seg[i].Ocultar(); _segTxt[i].Ocultar(); }
    }
    internal override void Nascer()
    {
        _fundo.Nascer(); _txt.Nascer(); _dir.Nascer();
        _caixa.Nascer(); _caixaMiolo.Nascer(); _check.Nascer(); _seta.Nascer();
        for (int i = 0; i < 3; i++) { _seg[i].Nascer(); _segTxt[i].Nascer(); }
    }

    /// <param name="valor">toggle: marcado; senão ignora</param>
    /// <param name="segmento">segmentos: o índice que está marcado</param>
    public void Por(Rect r, int tipo, string texto, bool valor, bool habilitado = true, string direita = null, int segmento = 1)
    {
        R = r; _tipo = tipo; _habilitado = habilitado; _visivel = true;
        // Records the frame in which this row was last drawn.
        Visto = UnityEngine.Time.frameCount;
        Vector2 m = C.MouseAqui;
        // Celular: o grifo do hover acende enquanto o dedo segura — o único retorno de "tô em cima".
        bool hover = Toque.Celular ? habilitado && ToqueNaUi.Apertando(r, C) : habilitado && r.Contains(m);
        // On mobile the row's rect is registered every frame it is drawn.
        if (Toque.Celular) ToqueNaUi.Registrar(r, C);
        UnityEngine.Color fundo = tipo == PERIGO
            ? (hover ? new UnityEngine.Color(0.62f, 0.12f, 0.14f, 0.95f) : new UnityEngine.Color(0.4f, 0.07f, 0.09f, 0.9f))
            : (hover ? Nativo.LinhaHover : Nativo.Linha);
        _fundo.Por(r, fundo, true);

        UnityEngine.Color corTxt = habilitado ? UnityEngine.Color.white : Nativo.Mudo;
        // Font size is capped at 24; a 48 px row gives 20.16.
        float tam = UnityEngine.Mathf.Min(24f, r.height * 0.42f);
        float direitaX = r.xMax - 14f;

        if (tipo == TOGGLE)
        {
            // A 48 px row gives a 32 px box, centred vertically and 14 px from the right edge.
            float cb = UnityEngine.Mathf.Min(36f, r.height - 16f);
            Rect cbR = new Rect(direitaX - cb, r.y + (r.height - cb) / 2f, cb, cb);
            _caixa.Por(cbR, habilitado ? new UnityEngine.Color(1f, 1f, 1f, hover ? 0.95f : 0.8f) : new UnityEngine.Color(1f, 1f, 1f, 0.3f), true);
            _caixaMiolo.Por(new Rect(cbR.x + 3f, cbR.y + 3f, cbR.width - 6f, cbR.height - 6f),
                valor && habilitado ? new UnityEngine.Color(0.13f, 0.42f, 0.28f, 1f) : new UnityEngine.Color(0.05f, 0.06f, 0.09f, 1f), true);
            _check.Por(new Rect(cbR.x + 4f, cbR.y + 4f, cbR.width - 8f, cbR.height - 8f),
                Nativo.SpriteDe(Nativo.Glifo.Check), UnityEngine.Color.white, valor && habilitado);
            _seta.Esconder();
            // Zeroing the segment rects makes the width > 0 checks in SegmentoClicado and
            // SegmentoTocado skip stale boxes when the row is not a segment row.
            for (int i = 0; i < 3; i++) { _seg[i].Esconder(); _segTxt[i].Esconder(); _segR[i] = default; }
            direitaX = cbR.x - 12f;
        }
        else if (tipo == SEGMENTOS)
        {
            _caixa.Esconder(); _caixaMiolo.Esconder(); _check.Esconder(); _seta.Esconder();
            // Três caixinhas coladas (P | M | G); a marcada ganha o grifo verde.
            float larg = 52f;
            float alt = UnityEngine.Mathf.Min(40f, r.height - 12f);
            // Laid out right to left, so index 2 (G) is rightmost. Each box is 52 wide with a 6 px
            // gap: box 2 spans xMax−66 to xMax−14, and box 1 spans xMax−124 to xMax−72.
            for (int i = 2; i >= 0; i--)
            {
                Rect sr = new Rect(direitaX - larg, r.y + (r.height - alt) / 2f, larg, alt);
                _segR[i] = sr;
                bool marcada = i == segmento;
                // On mobile a segment lights up only while the row itself is being pressed and the
                // point is inside that box.
                bool h = Toque.Celular ? habilitado && hover && sr.Contains(m) : habilitado && sr.Contains(m);
                _seg[i].Por(sr, marcada ? new UnityEngine.Color(0.13f, 0.42f, 0.28f, 0.98f)
                    : h ? new UnityEngine.Color(0.22f, 0.25f, 0.33f, 0.98f)
                    : new UnityEngine.Color(0.08f, 0.1f, 0.15f, 0.95f), true);
                _segTxt[i].Por(sr, ConfigDaInterface.NOMES[i], 22f, marcada ? UnityEngine.Color.white : Nativo.Apagado, TMPro.TextAlignmentOptions.Center, true);
                direitaX = sr.x - 6f;
            }
            // Adds 6 px to the 6 px already left by the loop, giving a 12 px margin before the
            // label.
            direitaX -= 6f;
        }
        else
        {
            _caixa.Esconder(); _caixaMiolo.Esconder(); _check.Esconder();
            for (int i = 0; i < 3; i++) { _seg[i].Esconder(); _segTxt[i].Esconder(); _segR[i] = default; }
            // Seta ">" à direita, só nas linhas de ação.
            float st = UnityEngine.Mathf.Min(28f, r.height - 20f);
            Rect setaR = new Rect(direitaX - st, r.y + (r.height - st) / 2f, st, st);
            _seta.Por(setaR, Nativo.SpriteDe(Nativo.Glifo.SetaDireita),
                habilitado ? new UnityEngine.Color(1f, 1f, 1f, hover ? 1f : 0.7f) : Nativo.Mudo, tipo == ACAO);
            if (tipo == ACAO) direitaX = setaR.x - 10f;
        }

        float caixaDir = 0f;
        if (!string.IsNullOrEmpty(direita))
        {
            // About 11 px per character plus 12 px, capped at 200: "Desligado" (9 chars) gives
            // 111.
            caixaDir = UnityEngine.Mathf.Min(200f, direita.Length * 11f + 12f);
            _dir.Por(new Rect(direitaX - caixaDir, r.y, caixaDir, r.height), direita, 17f, Nativo.Mudo, TMPro.TextAlignmentOptions.Right, true);
        }
        else
        {
            _dir.Esconder();
        }

        // The label keeps at least 20 px of width even when the right-side items crowd it.
        _txt.Por(new Rect(r.x + 18f, r.y, UnityEngine.Mathf.Max(20f, direitaX - caixaDir - r.x - 24f), r.height),
            texto, tam, tipo == PERIGO ? UnityEngine.Color.white : corTxt, TMPro.TextAlignmentOptions.Left, true);
    }

    public void Esconder() { if (_visivel) Ocultar(); }
    public bool Clicou()
    {
        if (!Toque.Celular) return _visivel && _habilitado && Entrada.Clique && R.Contains(C.MouseAqui);
        // _ganhouNoQuadro and _ganhouEm are per-row state passed by reference to ToqueNaUi.Ganhou.
        return _visivel && _habilitado && ToqueNaUi.Ganhou(R, C, ref _ganhouNoQuadro, ref _ganhouEm);
    }
    /// <summary>Índice da caixinha de segmentação clicada (0 a 2), ou -1 (só na caixinha; o resto da
    /// linha continua valendo como clique no item).</summary>
    public int SegmentoClicado()
    {
        if (Toque.Celular) return SegmentoTocado();
        if (!_visivel || !_habilitado || _tipo != SEGMENTOS || !Entrada.Clique) return -1;
        Vector2 m = C.MouseAqui;
        for (int i = 0; i < 3; i++) if (_segR[i].width > 0 && _segR[i].Contains(m)) return i;
        return -1;
    }

    /// <summary>No celular: só vale o toque que GANHOU na linha, e escolhe a caixinha MAIS PRÓXIMA
    /// (na horizontal) do ponto do toque, no mesmo espaço de tela da linha. O toque longe de tudo —
    /// mais que meia caixinha mais meio Alvo de folga — não escolhe nenhuma.</summary>
    private int SegmentoTocado()
    {
        if (!_visivel || !_habilitado || _tipo != SEGMENTOS) return -1;
        if (!ToqueNaUi.Ganhou(R, C, ref _ganhouNoQuadro, ref _ganhouEm)) return -1;
        float e = C.E;
        // The touch point is divided by the layer scale E to bring it into the same space as
        // _segR; near-zero scales are left undivided.
        Vector2 p = e > 0.0001f ? Toque.PontoDoToque / e : Toque.PontoDoToque;
        int melhor = -1;
        float menor = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            if (_segR[i].width <= 0) continue;
            float d = Mathf.Abs(_segR[i].center.x - p.x);
            if (d < menor) { menor = d; melhor = i; }
        }
        // Longe de tudo (mais que meia caixinha + meio Alvo de folga) não é caixinha nenhuma.
        if (melhor >= 0 && menor > _segR[melhor].width / 2f + Toque.Alvo / Mathf.Max(0.0001f, e) / 2f)
            return -1;
        return melhor;
    }
}
