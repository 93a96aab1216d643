using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace PribeTia;

#region camadas desenhadas diretamente, sem a UI do jogo
public sealed class Camada
{
    public readonly string Nome;
    GameObject _raiz;
    Camera _cam;
    int _proximaOrdem;
    readonly bool _propria;
    bool _nascerPendente;
    readonly List<Elemento> _elementos = new List<Elemento>();
    float _eAplicada = 1f;
    float _hAplicada = -1f;

    public Camada(string nome, int ordemBase, bool cameraPropria = false) { Nome = nome; OrdemBase = ordemBase; _propria = cameraPropria; }

    public int OrdemBase { get; }
    // No celular a HUD vale 1080 unidades divididas pelo zoom; nas outras
    // plataformas vale 1080.
    public static float H => Toque.Celular ? 1080f / Toque.Zoom : 1080f;
    /// <summary>
    /// The aspect ratio is floored at 0.5, and zero sizes are replaced by 1. A 1920×1080 screen
    /// gives W = 1920 when H is 1080.
    /// </summary>
    public static float W => H * Mathf.Max(0.5f, Screen.width / (float)Mathf.Max(1, Screen.height));
    public static Vector2 Mouse
    {
        get
        {
            var p = Entrada.Tela;
            // Screen y grows upward and HUD y grows downward, so y is flipped before scaling to W
            // × H.
            return new Vector2(p.x / Mathf.Max(1, Screen.width) * W, (1f - p.y / Mathf.Max(1, Screen.height)) * H);
        }
    }

    public Func<float> Escala { get; set; }
    public float E
    {
        get
        {
            // A missing scale, a throwing one, or a non-finite result gives 1. Other values are
            // clamped to 0.5–2.
            if (Escala == null) return 1f;
            float e;
            try { e = Escala(); } catch { e = 1f; }
            if (!float.IsFinite(e)) return 1f;
            return Mathf.Clamp(e, 0.5f, 2f);
        }
    }
    /// <summary>
    /// Dividing by the scale shrinks the layer's own units. E = 2 on a 1920-wide HUD leaves 960.
    /// </summary>
    public float Largura => W / E;
    public float Altura => H / E;
    public Vector2 MouseAqui => Escala == null ? Mouse : Mouse / E;
    public bool NascerEmOrdem { get; set; }

    public void NascerSePendente()
    {
        if (!_nascerPendente || _raiz == null) return;
        _nascerPendente = false;
        int n = 0;
        foreach (var e in _elementos) { try { e.Nascer(); n++; } catch { } }
        Plugin.Registro.LogInfo($"[replay] camada {Nome}: {n} peça(s) nascidas na ordem de desenho (raiz nova)");
    }
    public ReservaDeOrdem NovaReserva(int n)
    {
        var r = new ReservaDeOrdem(this, n);
        _elementos.Add(r);
        return r;
    }
    internal int Ordens(int n)
    {
        // Claims n steps at once and returns the first. With OrdemBase 2 and the counter at 0, n =
        // 3 returns 20 and moves the counter to 3, so members get 20, 22 and 24.
        int baseOrdem = OrdemBase * 10 + _proximaOrdem * 2; _proximaOrdem += Mathf.Max(1, n);
        return baseOrdem;
    }
    public bool Viva
    {
        // A layer without its own camera counts as alive only while its camera is still
        // Camera.main.
        get { try { return _raiz != null && _cam != null && (_propria || _cam == Camera.main); } catch { return false; } }
    }
    void ConferirAlturaDoCelular()
    {
        // Se a altura da HUD mudou (o celular girou), a raiz é destruída para
        // ser recriada.
        float h = H;
        // The first call only records the height, because _hAplicada starts at -1. Changes of 0.5
        // units or less are ignored.
        if (_raiz != null && _hAplicada > 0f && Mathf.Abs(h - _hAplicada) > 0.5f) { Destruir(); }
        _hAplicada = h;
    }

    /// <summary>
    /// Deixa a raiz pronta para desenhar: presa à câmera (a própria ou a principal), na camada que
    /// ela vê, na escala de H unidades por altura de tela. false sem câmera.
    /// </summary>
    public bool Preparar()
    {
        try
        {
            ConferirAlturaDoCelular();
            Camera cam = _propria ? Ui.CameraPropria() : Camera.main;
            if (cam == null) return false;
            if (!Viva)
            {
                Destruir();
                _raiz = new GameObject("PribeTia_" + Nome);
                _raiz.layer = _propria ? Ui.CamadaInterface : Ui.CamadaVisivel(cam);
                _raiz.transform.SetParent(cam.transform, false);
                // In front of the camera, inside its clip range: 10 units past the near plane.
                _raiz.transform.localPosition = new Vector3(0f, 0f, (_propria ? 0.1f : cam.nearClipPlane) + 10f);
                _cam = cam;
                _hAplicada = H;
                _eAplicada = -1f;
                _nascerPendente = NascerEmOrdem;
            }
            float e = E;
            float escala = 2f * cam.orthographicSize / H * e;
            // The scale is rewritten only when E or the camera's size changed.
            if (Mathf.Abs(e - _eAplicada) > 0.0001f || Mathf.Abs(_raiz.transform.localScale.y - escala) > 0.000001f)
            {
                _raiz.transform.localScale = new Vector3(escala, escala, 1f);
                _eAplicada = e;
            }
            return true;
        }
        catch (Exception ex) { Plugin.Avisar("[replay] camada " + Nome + ": " + ex.Message); return false; }
    }

    // Mostra ou esconde a raiz e, se a camada tem câmera própria, a câmera
    // também.
    public void Mostrar(bool sim)
    {
        try { if (_raiz != null && _raiz.activeSelf != sim) _raiz.SetActive(sim); } catch { }
        if (_propria) Ui.LigarCameraPropria(Nome, sim && _raiz != null);
    }

    public bool Visivel
    {
        get { try { return _raiz != null && _raiz.activeSelf; } catch { return false; } }
    }
    public void Destruir()
    {
        try { if (_raiz != null) UnityEngine.Object.Destroy(_raiz); } catch { }
        _raiz = null; _cam = null;
        // Drops every element's objects so the next Por builds them again. The order counter is
        // not reset, so rebuilt pieces take new, higher steps.
        foreach (var e in _elementos) e.Esquecer();
    }

    internal Transform Raiz => _raiz != null ? _raiz.transform : null;
    /// <summary>
    /// Each call takes one step of two sort orders, so text can sit at the odd value above a box.
    /// Base 3 gives 30, 32, 34…, and base 4 starts at 40.
    /// </summary>
    internal int Ordem() => OrdemBase * 10 + _proximaOrdem++ * 2;
    internal void Registrar(Elemento e) => _elementos.Add(e);

    public Caixa NovaCaixa(bool redonda = true) { var c = new Caixa(this, redonda); _elementos.Add(c); return c; }
    public Rotulo NovoRotulo(bool titulo = false) { var t = new Rotulo(this) { Titulo = titulo }; _elementos.Add(t); return t; }
    public Botao NovoBotao() { var b = new Botao(this); _elementos.Add(b); return b; }
    public Imagem NovaImagem() { var m = new Imagem(this); _elementos.Add(m); return m; }
    // No fim de cada atualização: o que não desenhou no quadro atual some.
    public void Varrer()
    {
        int f = Time.frameCount;
        // Compares against the frame stamp set by Por. A piece whose Por was skipped, or called
        // hidden, this frame gets deactivated.
        foreach (var e in _elementos) if (e.Visto != f) e.Ocultar();
        if (Toque.Celular) TecladoDoSistema.Conferir();
    }

    public CampoTexto NovoCampo() { var c = new CampoTexto(this); _elementos.Add(c); return c; }
}

public abstract class Elemento
{
    protected readonly Camada C;
    // O que não desenha no quadro atual não aparece: varrido no fim de cada
    // atualização.
    internal abstract void Esquecer();
    internal abstract void Ocultar();
    internal int Visto = -1;
    protected Elemento(Camada c) { C = c; }
    internal virtual void Nascer() { }
    // Posição de um desenho em pixels de desenho (y de cima) para as unidades
    // locais da raiz da camada, que vai de -W/2 a W/2 e de H/2 a -H/2.
    protected Vector3 Local(Rect r, float z) =>
        new Vector3(r.x + r.width / 2f - C.Largura / 2f, C.Altura / 2f - (r.y + r.height / 2f), z);
}

// Espaço de ordenação contíguo para um conjunto já conhecido de elementos.
public sealed class ReservaDeOrdem : Elemento
{
    readonly int _n;
    public int Base { get; private set; } = -1;
    public int Tamanho => _n;
    internal ReservaDeOrdem(Camada c, int n) : base(c) => _n = Mathf.Max(1, n);
    internal override void Esquecer() => Base = -1;
    /// <summary>
    /// A reservation draws nothing, so there is nothing to hide.
    /// </summary>
    internal override void Ocultar() { }
    internal override void Nascer()
    {
        if (Base < 0 && C.Raiz != null) Base = C.Ordens(_n);
    }
}

// Caixa preenchida, desenhada por um SpriteRenderer.
public sealed class Caixa : Elemento
{
    GameObject _go;
    SpriteRenderer _sr;
    readonly bool _redonda;
    int _ordem;
    Sprite _propria;
    internal ReservaDeOrdem Reserva;
    internal int IndiceNaReserva;
    /// <summary>
    /// The -1 values never match a real rect or color, so the first Por always writes both.
    /// </summary>
    Rect _r = new Rect(-1, -1, -1, -1);
    Color _cor = new Color(-1, -1, -1, -1);
    bool _visivel = true;
    internal Caixa(Camada c, bool redonda) : base(c) => _redonda = redonda;
    internal override void Esquecer() { _go = null; _sr = null; }

    // Sprite no lugar do quadrado ou da pílula; só mexe quando ele muda.
    public void UsarSprite(Sprite s)
    {
        if (ReferenceEquals(s, _propria)) return;
        _propria = s;
        try { if (_sr != null) _sr.sprite = s ?? (_redonda ? Ui.SpriteRedondo() : Ui.SpriteQuadrado()); }
        catch { }
    }
    bool Garantir()
    {
        if (_go != null) return true;
        var raiz = C.Raiz; if (raiz == null) return false;
        _go = new GameObject("caixa");
        _go.layer = raiz.gameObject.layer;
        _go.transform.SetParent(raiz, false);
        _sr = _go.AddComponent<SpriteRenderer>();
        _sr.sprite = _propria ?? (_redonda ? Ui.SpriteRedondo() : Ui.SpriteQuadrado());
        _sr.drawMode = SpriteDrawMode.Sliced;
        if (Reserva != null) { Reserva.Nascer(); }
        // Uses the reserved slot only while the reservation has a base and the index fits inside
        // it. Otherwise the box takes the next free step of the layer.
        _ordem = Reserva != null && Reserva.Base >= 0 && IndiceNaReserva < Reserva.Tamanho
            ? Reserva.Base + IndiceNaReserva * 2
            : C.Ordem();
        _sr.sortingOrder = _ordem;
        _r = new Rect(-1, -1, -1, -1); _cor = new Color(-1, -1, -1, -1); _visivel = true;
        return true;
    }
    internal override void Nascer()
    {
        // Creates the object hidden, so its sort order is fixed by list order before it is first
        // drawn.
        if (_go != null || !Garantir()) return;
        _go.SetActive(false); _visivel = false;
    }
    public void Por(Rect r, Color cor, bool visivel = true)
    {
        try
        {
            if (!Garantir()) return;
            if (visivel != _visivel) { _go.SetActive(visivel); _visivel = visivel; }
            // Returns before stamping Visto, so a hidden call does not keep the piece alive in
            // Varrer.
            if (!visivel) return;
            Visto = Time.frameCount;
            // Retângulo e cor iguais aos anteriores não são escritos de novo.
            if (r != _r) { _go.transform.localPosition = Local(r, 0f); _sr.size = new Vector2(Mathf.Max(0.01f, r.width), Mathf.Max(0.01f, r.height)); _r = r; }
            if (cor != _cor) { _sr.color = cor; _cor = cor; }
        }
        catch (Exception e) { Plugin.Avisar("[replay] caixa: " + e.Message); }
    }
    /// <summary>
    /// Reuses the last rect and color, so hiding rewrites nothing.
    /// </summary>
    public void Esconder() => Por(_r, _cor, false);
    internal override void Ocultar() { try { if (_go != null && _visivel) { _go.SetActive(false); _visivel = false; } } catch { } }
}

// Texto TMP. Fonte escolhida pelo que o chamador pede (do menu, nativa ou a
// do replay). O mesmo objeto vira qualquer texto: muda o rect, o texto e a cor.
public sealed class Rotulo : Elemento
{
    GameObject _go;
    TextMeshPro _t;
    string _texto;
    public bool Titulo, Quebrar;
    bool _quebrarAplicado;
    public bool FonteNativa, FonteDoMenu;
    Rect _r = new Rect(-1, -1, -1, -1);
    float _px = -1f;
    Color _cor = new Color(-1, -1, -1, -1);
    TextAlignmentOptions _al = (TextAlignmentOptions)(-1);
    bool _visivel = true;
    internal Rotulo(Camada c) : base(c) { }
    internal override void Esquecer() { _go = null; _t = null; }
    internal override void Nascer()
    {
        if (_go != null || !Garantir()) return;
        _go.SetActive(false); _visivel = false;
    }

    bool Garantir()
    {
        if (_go != null) return true;
        var raiz = C.Raiz;
        var f = FonteDoMenu ? Ui.FonteMenu : null;
        if (f is null) { f = FonteNativa ? Ui.FonteNativa(Titulo) : null; if (f is null) f = Ui.Fonte(Titulo); }
        var fonte = f;
        // Without a root or a font, nothing is created and the next Por tries again.
        if (raiz == null || fonte == null) return false;
        _go = new GameObject("texto");
        _go.layer = raiz.gameObject.layer;
        _go.transform.SetParent(raiz, false);
        _t = _go.AddComponent<TextMeshPro>();
        _t.font = fonte;
        try { if (fonte.material != null) _t.fontSharedMaterial = fonte.material; } catch { }
        _t.richText = true;
        _t.enableWordWrapping = Quebrar; _quebrarAplicado = Quebrar;
        _t.overflowMode = TextOverflowModes.Ellipsis;
        // Texto uma ordem acima do passo que ocupa.
        _t.sortingOrder = C.Ordem() + 1;
        // Estado zerado: nada do que foi escrito antes vale.
        _r = new Rect(-1, -1, -1, -1); _texto = null; _px = -1; _cor = new Color(-1, -1, -1, -1); _al = (TextAlignmentOptions)(-1);
        _visivel = true;
        return true;
    }
    public void Por(Rect r, string texto, float px, Color cor, TextAlignmentOptions al = TextAlignmentOptions.Left, bool visivel = true)
    {
        try
        {
            if (!Garantir()) return;
            if (visivel != _visivel) { _go.SetActive(visivel); _visivel = visivel; }
            if (!visivel) return;
            Visto = Time.frameCount;
            // Só escreve o que mudou desde o quadro anterior.
            if (r != _r) { _go.transform.localPosition = Local(r, -0.01f); _t.rectTransform.sizeDelta = new Vector2(r.width, r.height); _r = r; }
            if (px != _px) { _t.fontSize = px * Ui.FatorFonte(_t.font); _px = px; }
            if (Quebrar != _quebrarAplicado) { _t.enableWordWrapping = Quebrar; _quebrarAplicado = Quebrar; }
            if (al != _al) { _t.alignment = al; _al = al; }
            if (cor != _cor) { _t.color = cor; _cor = cor; }
            // No celular o texto passa por Glifos.ParaAFonte antes de ir à fonte.
            if (texto != _texto) { _t.text = Toque.Celular ? Glifos.ParaAFonte(texto ?? "", _t.font) : texto ?? ""; _texto = texto; }
        }
        catch (Exception e) { Plugin.Avisar("[replay] texto: " + e.Message); }
    }
    public void Esconder() => Por(_r, _texto, _px, _cor, _al, false);
    internal override void Ocultar() { try { if (_go != null && _visivel) { _go.SetActive(false); _visivel = false; } } catch { } }
    public float Largura(string texto, float px) { TentarLargura(texto, px, out var largura); return largura; }

    /// <summary>
    /// Mede a largura do texto; quando a medida falha, devolve false e uma
    /// estimativa pela quantidade de caracteres.
    /// </summary>
    public bool TentarLargura(string texto, float px, out float largura)
    {
        texto = texto ?? "";
        try
        {
            bool textoDaHud = _go != null && _t != null;
            if (textoDaHud)
            {
                // Measuring on a live label also changes its font size and the cached px, so the
                // next Por with the same px writes nothing.
                if (px != _px) { _t.fontSize = px * Ui.FatorFonte(_t.font); _px = px; }
                var pref = _t.GetPreferredValues(Toque.Celular ? Glifos.ParaAFonte(texto, _t.font) : texto);
                // Only a width between 0.5 and 20000 counts as a measurement. Anything else falls
                // through to the estimate.
                if (pref.x > 0.5f && pref.x < 20000f) { largura = pref.x; return true; }
            }
            else
            {
                var f = FonteDoMenu ? Ui.FonteMenu : null;
                if (f is null) { f = FonteNativa ? Ui.FonteNativa(Titulo) : null; if (f is null) f = Ui.Fonte(Titulo); }
                float medida = Toque.Celular ? MedirNoCelular(texto, px) : Ui.MedirLargura(f, texto, px);
                if (medida > 0.5f && medida < 20000f) { largura = medida; return true; }
            }
        }
        catch { }
        // Medição falhou: estimativa pela quantidade de caracteres.
        largura = texto.Length * px * 0.52f;
        // The estimate is 0.52·px per character, so 10 characters at 20 px give 104. Empty text
        // returns true because 0 is exact.
        return texto.Length == 0;
    }

    // No celular mede o texto do jeito que ele vai ser desenhado, depois de
    // passar por Glifos.ParaAFonte.
    float MedirNoCelular(string texto, float px)
    {
        var f = FonteDoMenu ? Ui.FonteMenu : null;
        if (f is null) { f = FonteNativa ? Ui.FonteNativa(Titulo) : null; if (f is null) f = Ui.Fonte(Titulo); }
        var fonte = f;
        return Ui.MedirLargura(fonte, Glifos.ParaAFonte(texto, fonte), px);
    }
}

// Os estilos de Botao.Estilo: 0 o do menu; acima de 0, os nativos de Nativo.CoresDoBotao.
public static class BotaoEstilo
{
    public const int Secundario = 1;
}

// Botão: fundo + borda + texto, hover e clique por mouse comparando com os
// retângulos passados, ou por toque no celular.
public sealed class Botao : Elemento
{
    readonly Caixa _fundo, _borda;
    readonly Rotulo _txt;
    public Rect R;
    public bool Visivel;
    /// <summary>0 é o botão do menu; acima de 0, as cores vêm de
    /// Nativo.CoresDoBotao.</summary>
    public int Estilo;

    internal Botao(Camada c) : base(c)
    {
        // A borda nasce e desenha antes do fundo, então fica abaixo dele.
        _fundo = new Caixa(c, true); _borda = new Caixa(c, true);
        _txt = new Rotulo(c) { Titulo = true, FonteDoMenu = Ui.TemBotoesDoJogo };
    }
    /// <summary>
    /// The parts are not in the layer's list, so the button forwards these calls to them.
    /// </summary>
    internal override void Esquecer() { _borda.Esquecer(); _fundo.Esquecer(); _txt.Esquecer(); }
    internal override void Nascer()
    {
        // The border is only ever drawn for styles above 0, so it is only born for those.
        if (Estilo > 0) _borda.Nascer();
        _fundo.Nascer();
        _txt.FonteNativa = Estilo > 0;
        _txt.Nascer();
    }

    public void Por(Rect r, string texto, bool ativo = false, bool visivel = true, float px = 22f)
    {
        R = r; Visivel = visivel;
        if (visivel) Visto = Time.frameCount;
        // Hover pelo mouse, ou pelo dedo segurando no celular; o som de hover
        // só no estilo 0 e fora do celular.
        bool hover = Toque.Celular
            ? visivel && ToqueNaUi.Apertando(r, C)
            : visivel && r.Contains(C.MouseAqui);
        if (visivel && Toque.Celular) ToqueNaUi.Registrar(r, C);
        if (Estilo <= 0 && !Toque.Celular && hover && !_estavaEmCima) Ui.TocarHover();
        _estavaEmCima = hover;
        if (Estilo <= 0 && Ui.TemBotoesDoJogo)
        {
            // Sprite do botão do jogo; ativo e hover usam a versão acesa.
            _fundo.UsarSprite(ativo || hover ? Ui.BotaoJogoAceso : Ui.BotaoJogo);
            _fundo.Por(r, Color.white, visivel);
            _txt.Por(r, texto, px, Color.white, TextAlignmentOptions.Center, visivel);
        }
        else if (Estilo <= 0)
        {
            // Caixa na cor do estado: ativo, hover ou normal.
            var cor = ativo ? Ui.CorAtivo : hover ? Ui.CorBotaoHover : Ui.CorBotao;
            _fundo.Por(r, cor, visivel);
            _txt.Por(r, texto, px, Color.white, TextAlignmentOptions.Center, visivel);
        }
        else
        {
            // Botão nativo: rótulo branco, cores de Nativo.CoresDoBotao.
            // Quando aperta de verdade (mouse baixo, toque segurando), borda e
            // preenchimento encolhem 2 px de cada lado.
            _txt.FonteNativa = true;
            bool apertado = hover && Entrada.Segurando;
            Nativo.CoresDoBotao(Estilo, ativo, hover, out var corFundo, out var corBorda);
            // Pressing shrinks the fill by 2 px per side, and the border hugs it 2 px further out.
            // For r = (100, 100, 200, 60), the fill becomes (102, 102, 196, 56) and the border
            // becomes exactly r. Unpressed, the border is (98, 98, 204, 64).
            var de = apertado ? new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f) : r;
            _borda.Por(new Rect(de.x - 2, de.y - 2, de.width + 4, de.height + 4), corBorda, visivel);
            _fundo.Por(de, corFundo, visivel);
            _txt.Por(de, texto, px, Color.white, TextAlignmentOptions.Center, visivel);
        }
    }
    /// <summary>
    /// With visivel false, every part returns before touching its text or rect.
    /// </summary>
    public void Esconder() => Por(R, null, false, false);
    internal override void Ocultar() { Visivel = false; _borda.Ocultar(); _fundo.Ocultar(); _txt.Ocultar(); }
    /// <summary>Se o ponteiro está em cima deste botão agora.</summary>
    public bool Hover => Visivel && R.Contains(C.MouseAqui) && Toque.TemPonteiro;
    bool _estavaEmCima;
    int _ganhouNoQuadro = -1;
    Rect _ganhouEm;
    public bool Clicou()
    {
        bool g;
        if (Toque.Celular)
        {
            // No mesmo quadro e no mesmo retângulo o toque ganho vale de novo.
            g = Visivel && ToqueNaUi.Ganhou(R, C, ref _ganhouNoQuadro, ref _ganhouEm);
        }
        else
        {
            g = Visivel && Entrada.Clique && R.Contains(C.MouseAqui);
        }
        if (g && Estilo <= 0) Ui.TocarClique();
        return g;
    }
}

// Toque nos alvos da HUD: os retângulos da camada estão nas unidades dela, e
// o toque é comparado com eles sem a escala da camada.
internal static class ToqueNaUi
{
    public static Rect SemEscala(Rect r, Camada c)
    {
        float e = c != null ? c.E : 1f;
        if (Mathf.Abs(e - 1f) < 0.0001f) return r;
        // Layer units are screen units divided by E, so multiplying undoes the scale. With E =
        // 1.5, (10, 20, 100, 40) becomes (15, 30, 150, 60).
        return new Rect(r.x * e, r.y * e, r.width * e, r.height * e);
    }
    public static void Registrar(Rect r, Camada c) => Toque.RegistrarAlvo(SemEscala(r, c));
    public static bool Apertando(Rect r, Camada c)
    {
        if (!Toque.Segurando || Toque.Arrastando) return false;
        return Toque.GanhaOAlvo(SemEscala(r, c), Toque.Ponto);
    }
    public static bool Ganhou(Rect r, Camada c, ref int quadro, ref Rect em)
    {
        var alvo = SemEscala(r, c);
        int agora = Time.frameCount;
        // A win already recorded this frame for the same rectangle is returned again, so repeated
        // Clicou calls in one frame agree.
        if (quadro == agora && Toque.MesmoRetangulo(em, alvo)) return true;
        if (!Entrada.Clique) return false;
        if (!Toque.GanhaOAlvo(alvo, Toque.PontoDoToque)) return false;
        Toque.Consumir();
        quadro = agora;
        em = alvo;
        return true;
    }
    public static bool TocouPerto(Rect r, Camada c)
    {
        if (!Toque.Tocou) return false;
        return Toque.AreaDeToque(SemEscala(r, c)).Contains(Toque.PontoDoToque);
    }
}
#endregion
