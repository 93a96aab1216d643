/*
 * Runs a replay editor that sits on top of the running replay player. It loads, or creates, one
 * JSON edit project per replay and lets the user cut, trim, reorder and change the speed of clips,
 * pick a camera per clip and place camera keys on a horizontal timeline. Update handles one input
 * source per frame, in a fixed order: export, the video-saved box, watch mode, Back, the save box,
 * then keyboard, buttons and gestures. Desenhar places widgets taken from pools that Criar
 * allocates once. All state is static. The needle `_agulha` is in edited timeline seconds, and
 * ProjetoEd.NaPartida converts it to match time. Every edit goes through EdicaoEd and is followed
 * by AposEdicao, which saves and seeks again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;

namespace PribeTia;

// O editor (v1.16.0): corta, cola e ajeita a velocidade do replay.
// Abre por cima do reprodutor sem parar de rodar; o que já tinha aberto (voltar, adiantar, o
// botão de start, o arrasto) fica em cima, valendo também aqui.
//
// A linha do tempo anda com o dedo (a agulha na mira), pinça de zoom e do jeito que cada tela
// consegue: dois dedos no celular, roda do mouse no PC. As chaves da visão livre ficam na faixa
// fina embaixo dos clipes.
public static class TelaEditor
{
    /// <summary>
    /// True from Abrir until Sair. While it is false, Update and Desenhar return at once and no
    /// method that reads `_e` runs.
    /// </summary>
    public static bool Aberto { get; private set; }

    /// <summary>
    /// Guards Criar so the widget pools below are allocated only on the first call.
    /// </summary>
    private static bool _criado;
    /// <summary>
    /// The edit session around the loaded project. It is null while the editor is closed, and
    /// nearly every method dereferences `_e.P` without checking, so they may only run after Abrir.
    /// </summary>
    private static EdicaoEd _e;
    /// <summary>
    /// Full path of the project JSON for the open replay; the cover image path is derived from it
    /// by changing the extension.
    /// </summary>
    private static string _arquivo;
    /// <summary>
    /// Needle position in timeline seconds, meaning time after cuts and speed changes, kept within
    /// 0 to P.Duracao. The timeline is drawn so that this time sits at the screen centre.
    /// </summary>
    private static float _agulha;
    /// <summary>
    /// Match time of the selected camera key. Together with `_kClipe` it identifies the key. Keys
    /// are looked up by time with a 0.05 s tolerance rather than by list index, so the selection
    /// survives keys being re-sorted.
    /// </summary>
    private static float _kT;
    /// <summary>
    /// Groups one button with the icon and the label drawn on it, so PorFerr can lay all three out
    /// from a single rectangle.
    /// </summary>
    private sealed class Ferr { public Botao B; public Icone I; public Rotulo T; }
    // Na câmera própria: a câmera principal encolhe pro quadro do vídeo, e o editor cobre a tela inteira em volta dele.
    private static readonly Camada _c = new Camada("editor", 870, true) { NascerEmOrdem = true };

    /// <summary>
    /// Speeds offered in the speed panel. `_vel[i]` is the button for `VELOCIDADES[i]`, and the
    /// panel highlights the entry within 0.01 of the clip's speed.
    /// </summary>
    private static readonly float[] VELOCIDADES = { 0.25f, 0.5f, 1f, 1.5f, 2f, 4f };
    /// <summary>
    /// Fixed widget pools filled by Criar. The drawing loops stop at the matching constants
    /// (CLIPES, MARCAS, EVENTOS, CHAVES, PONTOS), so items beyond a pool's size are not drawn
    /// rather than causing an error.
    /// </summary>
    private static readonly Caixa[] _clipe = new Caixa[40];
    private static readonly Caixa[] _tick = new Caixa[24];
    private static readonly Caixa[] _evento = new Caixa[36];
    private static readonly Caixa[] _ponto = new Caixa[120];
    private static readonly Icone[] _chave = new Icone[40];
    private static readonly IconeDeJogador[] _cBoneco = new IconeDeJogador[40];
    private static readonly Rotulo[] _rotClipe = new Rotulo[40];
    private static readonly Rotulo[] _rotTick = new Rotulo[24];
    /// <summary>
    /// Five curve buttons. Index k is the curve id passed to CurvaDaChave and compared with a key's
    /// Curva to highlight the active one.
    /// </summary>
    private static readonly Ferr[] _curva = new Ferr[5];
    private static readonly Botao[] _vel = new Botao[VELOCIDADES.Length];
    /// <summary>
    /// One card per player in the camera panel. Only the first 16 entries of Palco.Lista get a
    /// card, both when drawing and when checking clicks.
    /// </summary>
    private static readonly Botao[] _pessoa = new Botao[16];
    private static readonly IconeDeJogador[] _boneco = new IconeDeJogador[16];
    private static readonly Rotulo[] _nomePessoa = new Rotulo[16];
    private static Caixa _cimaFundo, _baixoFundo, _esqFundo, _dirFundo;   // o resto do quadro, escondendo o vídeo
    private static Caixa _reguaFundo, _modalFundo, _modalVeu;
    private static Caixa _erguido, _marcaDestino, _alcaI, _alcaF, _contorno, _agulhaLinha, _fundoGrafico, _recadoFundo;
    private static Rotulo _tempo, _balao, _modalTitulo, _aviso, _modalTexto, _recado;
    private static Imagem _capaFoto;
    private static Texture2D _capaTex;

    /// <summary>
    /// The toolbar and panel buttons, each a Ferr so icon and caption follow the button rectangle.
    /// </summary>
    private static Ferr _voltar, _desfazer, _refazer, _salvar, _play, _dividir, _apagar, _velocidade,
        _bGrafico, _capa, _kAnt, _kPonto, _kProx, _qualidade, _proporcao, _suave, _fecharVel, _mapa,
        _exportar, _camera, _maisF, _fecharMais, _fecharGrafico, _camFechar;
    /// <summary>
    /// Gesture and playback indices, each -1 when unset. `_clipeDoGesto` is the clip touched when a
    /// gesture starts and `_destino` the target slot while dragging a clip. `_clipeTocando` is the
    /// clip whose camera was last applied; setting it to -1 forces AplicarClipe and Tocar to
    /// re-evaluate. `_kClipe` is the clip of the selected key.
    /// </summary>
    private static int _clipeDoGesto = -1, _destino = -1, _clipeTocando = -1, _kClipe = -1;
    private static Botao _bNome, _mSalvar, _mCancelar;
    private static CampoTexto _campo;
    /// <summary>
    /// Timeline zoom in pixels per timeline second. Abrir fits the whole project into 80% of the
    /// width, and pinch or wheel keep it within 0.3 to 400.
    /// </summary>
    private static float _pxPorS = 20f;
    /// <summary>
    /// Unscaled time until which the message banner is drawn; -1 hides it.
    /// </summary>
    private static float _recadoAte = -1f;
    /// <summary>
    /// The banner text set by MostrarRecado, held for the duration given by `_recadoAte`.
    /// </summary>
    private static string _recadoTexto = "";
    /// <summary>
    /// Extra note returned by the video output when a save succeeds, shown under the file location
    /// in the video-saved box.
    /// </summary>
    private static string _videoAviso = "";
    /// <summary>
    /// Parallel tables indexed by `_qualidadeAtual`. Index 0 restores the resolution recorded when
    /// the editor opened, and the other indices scale the display's native size by the factor.
    /// </summary>
    private static readonly string[] NOMES_QUALIDADE = { "ATUAL", "BAIXA", "MÉDIA", "ALTA" };
    private static readonly float[] FATOR_QUALIDADE = { 0f, 0.6f, 0.8f, 1f };
    /// <summary>
    /// Labels indexed by P.Proporcao: 0 follows the screen aspect, 1 is 16:9 and 2 is 9:16,
    /// matching the width rule in Reprodutor.
    /// </summary>
    private static readonly string[] NOMES_PROPORCAO = { "TELA", "16:9", "9:16" };
    private static readonly Color CorFundo = new Color32(12, 15, 21, 255);
    private static readonly Color CorRegua = new Color32(24, 29, 37, 255);
    private static readonly Color CorApagado = new Color32(170, 182, 196, 255);
    private static readonly Color CorKill = new Color32(255, 70, 70, 255);
    private static readonly Color CorReuniao = new Color32(255, 214, 72, 255);
    private static readonly Color CorChave = new Color32(255, 226, 77, 255);
    private static readonly Color CorDestaque = new Color32(127, 203, 191, 255);

    /// <summary>
    /// Layout unit. Positions are written for a 720-unit-tall screen, so 56f*U becomes 112 px on a
    /// 1440-px layer.
    /// </summary>
    private static float U => Camada.H / 720f;
    private static float W => Camada.W;
    private static float H => Camada.H;

    /// <summary>
    /// Rectangle where the game video shows, with a top-left origin. In watch mode it is the whole
    /// screen. Otherwise it is 364U tall, with width from the project aspect. Example on a 1280x720
    /// layer at 16:9: height 364, width 647.1, x = (1280-647.1)/2 = 316.4, y = 56.
    /// </summary>
    private static Rect Reprodutor
    {
        get
        {
            if (_assistindo) return new Rect(0, 0, W, H);
            float alt = 364f * U;
            int p = _e != null ? _e.P.Proporcao : 0;
            float larg = alt * (p == 2 ? 9f / 16f : p == 1 ? 16f / 9f : W / H);
            return new Rect((W - larg) / 2f, 56f * U, larg, alt);   // abaixo do voltar e do play
        }
    }
    /// <summary>
    /// The timeline stacks three bands from y = 470U: the ruler (28U), the clip strip (96U) and the
    /// key strip (26U). Linha spans all three, 150U, and gestures and pinch zoom count as timeline
    /// input only inside it.
    /// </summary>
    private static Rect Regua => new Rect(0, 470 * U, W, 28 * U);
    private static Rect Faixa => new Rect(0, 498 * U, W, 96 * U);                       // uma miniatura só
    private static Rect FaixaDasChaves => new Rect(0, 594 * U, W, 26 * U);              // as chaves da visão livre
    private static Rect Linha => new Rect(0, 470 * U, W, 150 * U);                      // onde os gestos rondam
    /// <summary>
    /// The needle's screen x, the fixed point around which XDe positions every timeline item.
    /// </summary>
    private static float Centro => W / 2f;

    /// <summary>
    /// `_grafico` switches the tool row to the curve editor and moves key diamonds to heights that
    /// show their zoom.
    /// </summary>
    private static bool _grafico;
    /// <summary>
    /// Panel flags checked by Update, Botoes and the drawing code. Back closes them one at a time
    /// in a fixed order.
    /// </summary>
    private static bool _painelVel, _painelMais, _painelCamera;
    /// <summary>
    /// Camera panel choice. True means picking a player sets the clip's Visao, their view with HUD;
    /// false sets Seguir, which follows them with the free camera.
    /// </summary>
    private static bool _comHud;
    private static bool _salvando;
    /// <summary>
    /// Watch mode: the video fills the screen and only Back, play and a progress bar remain. Export
    /// also turns it on.
    /// </summary>
    private static bool _assistindo;
    /// <summary>
    /// HudPessoa.Ligado as it was at opening. Sair puts it back because clip cameras change it.
    /// </summary>
    private static bool _hudAntes;
    /// <summary>
    /// Folder queued by AssistirDepois and consumed by TalvezAssistir.
    /// </summary>
    private static string _pedidoAssistir;
    /// <summary>
    /// Timeline second to screen x, with the needle at the centre. Example: `_agulha` = 10, 20
    /// px/s, t = 12 gives Centro + 40.
    /// </summary>
    private static float XDe(float t) => Centro + (t - _agulha) * _pxPorS;

    /// <summary>
    /// Creates the button, icon and label of a Ferr on the editor layer. The label uses the menu
    /// font when the game's buttons are available.
    /// </summary>
    private static Ferr NovaFerr()
    {
        Ferr f = new Ferr();
        f.B = _c.NovoBotao();
        f.I = new Icone(_c);
        f.T = _c.NovoRotulo(true);
        f.T.FonteDoMenu = Ui.TemBotoesDoJogo;
        return f;
    }

    /// <summary>
    /// Shuts down without touching the cameras (`cameraExiste` false) because the replay underneath
    /// is closing, then hides and destroys the layer.
    /// </summary>
    public static void Esquecer() { if (Aberto) Sair(false); _c.Mostrar(false); _c.Destruir(); }

    /// <summary>
    /// Allocates every widget on the first call only. The loop counts match the array sizes
    /// declared above.
    /// </summary>
    private static void Criar()
    {
        if (_criado) return;
        _criado = true;
        _cimaFundo = _c.NovaCaixa(false);
        _baixoFundo = _c.NovaCaixa(false);
        _esqFundo = _c.NovaCaixa(false);
        _dirFundo = _c.NovaCaixa(false);
        _reguaFundo = _c.NovaCaixa(false);
        for (int k = 0; k < 24; k++) { _tick[k] = _c.NovaCaixa(false); _rotTick[k] = _c.NovoRotulo(false); }
        _contorno = _c.NovaCaixa(true);
        for (int k = 0; k < 40; k++)
        {
            _clipe[k] = _c.NovaCaixa(true);
            _rotClipe[k] = _c.NovoRotulo(true);
            _cBoneco[k] = new IconeDeJogador(_c);
        }
        for (int k = 0; k < 36; k++) _evento[k] = _c.NovaCaixa(false);
        _fundoGrafico = _c.NovaCaixa(false);
        for (int k = 0; k < 120; k++) _ponto[k] = _c.NovaCaixa(false);
        for (int k = 0; k < 40; k++) _chave[k] = new Icone(_c);
        _alcaI = _c.NovaCaixa(true);
        _alcaF = _c.NovaCaixa(true);
        _erguido = _c.NovaCaixa(true);
        _marcaDestino = _c.NovaCaixa(false);
        _agulhaLinha = _c.NovaCaixa(false);
        _tempo = _c.NovoRotulo(true);
        _balao = _c.NovoRotulo(true);
        _aviso = _c.NovoRotulo(true);
        _voltar = NovaFerr(); _desfazer = NovaFerr(); _refazer = NovaFerr(); _salvar = NovaFerr();
        _play = NovaFerr(); _dividir = NovaFerr(); _apagar = NovaFerr(); _velocidade = NovaFerr();
        _bGrafico = NovaFerr(); _capa = NovaFerr(); _kAnt = NovaFerr(); _kPonto = NovaFerr();
        _kProx = NovaFerr(); _qualidade = NovaFerr(); _proporcao = NovaFerr(); _suave = NovaFerr();
        _fecharVel = NovaFerr(); _exportar = NovaFerr(); _maisF = NovaFerr(); _fecharMais = NovaFerr();
        _fecharGrafico = NovaFerr(); _camera = NovaFerr();
        _cameraBoneco = new IconeDeJogador(_c);
        _anFundo = new Icone(_c); _anAro = new Icone(_c); _anPino = new Icone(_c); _anGlifo = new Icone(_c);
        _zTrilho = _c.NovaCaixa(true); _zMais = new Icone(_c); _zMenos = new Icone(_c); _zPino = _c.NovaCaixa(true);
        _anMover = _c.NovoRotulo(true); _anZoom = _c.NovoRotulo(true); _anAviso = _c.NovoRotulo(false); _anAviso.Quebrar = true;
        _dica = _c.NovoRotulo(false); _dica.Quebrar = true;
        _anMover.FonteDoMenu = Ui.TemBotoesDoJogo; _anZoom.FonteDoMenu = Ui.TemBotoesDoJogo;
        _bNome = _c.NovoBotao();
        for (int k = 0; k < 5; k++) _curva[k] = NovaFerr();
        for (int k = 0; k < _vel.Length; k++) _vel[k] = _c.NovoBotao();
        _modalVeu = _c.NovaCaixa(false);
        _modalFundo = _c.NovaCaixa(true);
        _modalTitulo = _c.NovoRotulo(true);
        _capaFoto = _c.NovaImagem();
        _campo = _c.NovoCampo();
        _campo.Limite = 60;
        _campo.Dica = "Nome do replay";
        _mSalvar = _c.NovoBotao(); _mCancelar = _c.NovoBotao();
        _modalTexto = _c.NovoRotulo(false);
        _modalTexto.Quebrar = true;
        _recadoFundo = _c.NovaCaixa(false);
        _recado = _c.NovoRotulo(false);
        _recado.Quebrar = true;
        _camVeu = _c.NovaCaixa(false);
        _camFundo = _c.NovaCaixa(true);
        _camTitulo = _c.NovoRotulo(true);
        _camTitulo.FonteDoMenu = Ui.TemBotoesDoJogo;
        _camSoSeguir = _c.NovoBotao(); _camComHud = _c.NovoBotao();
        _camFechar = NovaFerr(); _mapa = NovaFerr();
        for (int k = 0; k < 16; k++) { _pessoa[k] = _c.NovoBotao(); _boneco[k] = new IconeDeJogador(_c); _nomePessoa[k] = _c.NovoRotulo(false); }
    }

    // --- Onde guardar ---
    private static string Arquivo(string origem)
    {
        // One project file per replay under the user folder. The name is a hash of the origin, so
        // any folder string maps to a fixed, file-safe name.
        return Path.Combine(Catalogo.Usuario, "BelreRen Replay", "edicoes", NomeDoArquivo(origem) + ".json");
    }
    private static string ArquivoDaCapa => Path.ChangeExtension(_arquivo, ".png");   // do lado do projeto

    // Há edição salva daquele replay? (o nome sai do arquivo só pro texto do botão)
    public static bool TemEdicao(string pasta, out string nome)
    {
        // Any failure reads as false: a missing file, unreadable JSON, a null project or a blank
        // name. A null folder is hashed as the empty string.
        nome = null;
        try
        {
            string a = Arquivo(pasta ?? "");
            if (!File.Exists(a)) return false;
            ProjetoEd p = ProjetoEd.DeJson(File.ReadAllText(a));
            if (p == null || string.IsNullOrWhiteSpace(p.Nome)) return false;
            nome = p.Nome;
            return true;
        }
        catch (Exception) { return false; }
    }

    // A edição abre em seguida: do Editar ou, já pronta, do Salvar e exportar.
    public static void AssistirDepois(string pasta) { _pedidoAssistir = pasta; }
    /// <summary>
    /// Waits until no editor is open, a replay is loaded and the loading screen is hidden. The
    /// request is then consumed whether or not it matches, and watch mode opens only when the
    /// loaded replay's folder equals the requested one.
    /// </summary>
    public static void TalvezAssistir()
    {
        if (_pedidoAssistir == null || Aberto || Tocador.G == null || Carregando.Visivel) return;
        bool e = Tocador.G.Pasta == _pedidoAssistir;
        _pedidoAssistir = null;                    // num replay que não é o seu, este nunca abre
        if (e) Abrir(assistir: true);
    }

    // --- Abrir / fechar ---
    public static void Abrir(bool assistir = false)
    {
        // Ignored while already open or with no recording loaded. It pauses the player first so
        // the needle is computed from a still time.
        Gravacao g = Tocador.G;
        if (Aberto || g == null) return;
        Criar();
        Tocador.Tocando = false;
        Tocador.AplicarTempo();
        // The origin falls back from the folder to the id to "", and it decides which project file
        // is read or written.
        string origem = g.Pasta ?? g.Id ?? "";
        _arquivo = Arquivo(origem);
        ProjetoEd p = null;
        try
        {
            // A read or parse failure is only logged; the code below then starts a fresh project.
            if (File.Exists(_arquivo)) p = ProjetoEd.DeJson(File.ReadAllText(_arquivo));
        }
        catch (Exception ex) { Plugin.Registro.LogWarning("[editor] não abri o projeto: " + ex.GetType().Name); }
        // With no usable file, a one-clip project is built from the player's current in and out
        // points.
        p = p ?? ProjetoEd.Novo(origem, g.Duracao, Tocador.Inicio, Tocador.Fim);
        _e = new EdicaoEd(p);
        Aberto = true;
        _assistindo = assistir;
        CarregarCapa();
        // Clears the clip selection so no index from a previous session points into the new
        // project.
        _escolhido = -1;
        _clipeTocando = -1;            // força a câmera do clipe (já aberto, do Salvar e exportar)
        _kClipe = -1;
        _salvando = false;
        _painelVel = false; _painelMais = false; _painelCamera = false; _grafico = false;
        _gesto = Gesto.Nada;
        _analogico = Vector2.zero;
        // Records the HUD state at opening so Sair can put it back.
        _hudAntes = HudPessoa.Ligado;
        _exportando = false;
        _videoPronto = false;
        _recadoAte = -1f;
        // Fits the project to 80% of the width. Example: W = 1280 and 64 s give 1280*0.8/64 = 16
        // px/s. A duration under 1 s is treated as 1, and the result is at least 0.5.
        _pxPorS = Mathf.Max(0.5f, W * 0.8f / Mathf.Max(1f, p.Duracao));
        // Places the needle at the player's current match time, or at 0 when that time lies
        // outside every clip.
        _agulha = LinhaDe(Tocador.T);
        // Stores the screen size so quality changes can be undone by index 0 and by Sair.
        _larguraAntes = Screen.width;
        _alturaAntes = Screen.height;
        _qualidadeAtual = 0;
        // Shrinks the game cameras into the video rectangle so the editor's own layer covers the
        // rest.
        PorCameras(true);
        AplicarClipe();
        AplicarCamera();
        Plugin.Registro.LogInfo("[editor] " + (assistir ? "assistindo: " : "aberto: ") + p.Clipes.Count + " clipe(s)");
        // Watch mode starts from the beginning at the first clip's speed. AlternarPlay is only
        // called if the player is not already playing, so it cannot pause it.
        if (assistir)
        {
            IrPara(0f, arrastando: false);
            Tocador.Vel = p.Clipes[0].Vel;
            if (!Tocador.Tocando) Tocador.AlternarPlay();
        }
    }

    // O jeito de fechar o editor; o Esquecer fecha o replay por baixo, então aqui não dá volta.
    private static void Sair(bool cameraExiste)
    {
        // Closing during an export abandons the recording without keeping it and leaves a status
        // message.
        if (_exportando)
        {
            _exportando = false;
            SaidaDeVideo.Terminar(guardar: false);          // o ffmpeg não continua sozinho
            SaidaDeVideo.Esquecer();
            Controle.Status = "Exportação do vídeo cancelada: o replay fechou.";
        }
        _videoPronto = false;
        // Saves the project before `_e` is cleared; after that, Guardar has nothing to write.
        Guardar();
        Aberto = false;
        Tocador.Tocando = false;
        // Puts the player back to normal speed, since clip speeds were applied to it.
        Tocador.Vel = 1f;
        _assistindo = false;
        HudPessoa.Ligado = _hudAntes;
        // The resolution is restored only if a quality other than the current one was chosen and a
        // size was recorded.
        if (_qualidadeAtual != 0 && _larguraAntes > 0)
            try { Screen.SetResolution(_larguraAntes, _alturaAntes, true); } catch { }
        // When the replay is going away, the camera viewports are left alone.
        if (cameraExiste) { PorCameras(false); Tocador.AplicarTempo(); }
        _e = null;
    }

    // O voltar. A tela fica escondida; o reprodutor volta a tocar de onde o editor parou.
    public static void Fechar()
    {
        // Back from the editor: saves and restores, then hides the layer. The layer is kept, so
        // reopening reuses the widgets.
        if (!Aberto) return;
        Sair(cameraExiste: true);
        try { _c.Mostrar(false); } catch { }
    }

    /// <summary>
    /// File name from the origin: SHA-1 of its UTF-8 bytes, in hex, first 20 characters, lower
    /// case. The same origin always gives the same name.
    /// </summary>
    private static string NomeDoArquivo(string origem)
    {
        using SHA1 sha = SHA1.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(origem))).Substring(0, 20).ToLowerInvariant();
    }

    /// <summary>
    /// Writes the whole project as JSON, creating the folder first. Failures are logged and do not
    /// interrupt editing.
    /// </summary>
    private static void Guardar()
    {
        try
        {
            if (_e == null || _arquivo == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo));
            File.WriteAllText(_arquivo, _e.P.ParaJson());
        }
        catch (Exception ex) { Plugin.Registro.LogWarning("[editor] não guardei o projeto: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Provisional values during drags. `_bordaProvisoria` is the new clip edge in match time;
    /// `_kProvT` and `_kProvZoom` are the dragged key's time and zoom. They are committed to the
    /// project only on release.
    /// </summary>
    private static float _bordaProvisoria, _kProvT, _kProvZoom;
    /// <summary>
    /// `_alcaDoInicio` says which clip edge is being dragged. `_segurandoAntes` is last frame's
    /// press state, used to detect press and release. `_noReprodutor` records that the gesture
    /// began over the video.
    /// </summary>
    private static bool _alcaDoInicio, _segurandoAntes, _noReprodutor;
    private static Gesto _gesto = Gesto.Nada;
    /// <summary>
    /// Indefinido means a press has started but movement or hold time has not yet decided what it
    /// is.
    /// </summary>
    private enum Gesto { Nada, Indefinido, Rolar, Alca, Mover, Camera, Chave, Analogico, ZoomDedo }
    /// <summary>
    /// `_pIni` is the press point, `_pAnt` last frame's pointer, and `_analogico` the stick offset
    /// normalised so its length is at most 1.
    /// </summary>
    private static Vector2 _pIni, _pAnt, _analogico;
    private static Icone _anFundo, _anAro, _anPino, _anGlifo, _zMais, _zMenos;
    private static Caixa _zTrilho, _zPino, _camVeu, _camFundo;
    private static Rotulo _anMover, _anZoom, _anAviso, _camTitulo, _dica;
    private static IconeDeJogador _cameraBoneco;
    private static Botao _camSoSeguir, _camComHud;
    /// <summary>
    /// Snapshots taken at press time: unscaled time, needle, and camera zoom for the zoom bar.
    /// </summary>
    private static float _tIni, _agulhaIni, _zoomIni;
    /// <summary>
    /// Current quality index, and the screen size recorded at opening that index 0 and Sair
    /// restore.
    /// </summary>
    private static int _qualidadeAtual, _larguraAntes, _alturaAntes;
    /// <summary>
    /// Seconds a press must be held without moving before a clip drag starts.
    /// </summary>
    private const float SEGURAR = 0.3f;
    // A visão livre (v1.24.0): o analógico da esquerda e a barra do zoom da direita.
    private const float ZOOM_ALTO = 14f, ZOOM_BAIXO = 2f;
    /// <summary>
    /// Pool sizes. They must stay equal to the array lengths above, because the drawing loops use
    /// these as limits.
    /// </summary>
    private const int CLIPES = 40, MARCAS = 24, EVENTOS = 36, CHAVES = 40, PESSOAS = 16, PONTOS = 120;
    /// <summary>
    /// `_teclouCamera` is true while keys move the camera, which stops AplicarCamera from
    /// overriding it. `_meioAntes` holds last frame's middle-button state.
    /// </summary>
    private static bool _teclouCamera, _meioAntes;

    /// <summary>
    /// Converts the video rectangle (top-left origin, pixels) into a Unity viewport (bottom-left
    /// origin, 0 to 1). Example: on 1280x720 with rectangle (316.4, 56, 647.1, 364) the result is x
    /// 0.247, y 1-420/720 = 0.417, w 0.506, h 0.506. Rects are assigned only when they differ.
    /// </summary>
    private static void PorCameras(bool noReprodutor)
    {
        try
        {
            Rect r = Reprodutor;
            Rect vp = noReprodutor ? new Rect(r.x / W, 1f - (r.y + r.height) / H, r.width / W, r.height / H) : new Rect(0, 0, 1, 1);
            Camera m = Camera.main;
            if (m != null && m.rect != vp) m.rect = vp;
            if (DestroyableSingleton<HudManager>.InstanceExists && DestroyableSingleton<HudManager>.Instance.UICamera != null
                && DestroyableSingleton<HudManager>.Instance.UICamera.rect != vp)
                DestroyableSingleton<HudManager>.Instance.UICamera.rect = vp;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning("[editor] câmeras: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Cycles 0, 1, 2, 3, 0. Example at MÉDIA on a 1920x1080 display: 1536x864. Index 0 returns to
    /// the size saved at opening.
    /// </summary>
    private static void TrocarQualidade()
    {
        _qualidadeAtual = (_qualidadeAtual + 1) % NOMES_QUALIDADE.Length;
        try
        {
            int w = _larguraAntes, h = _alturaAntes;
            if (_qualidadeAtual > 0)
            {
                float fator = FATOR_QUALIDADE[_qualidadeAtual];
                w = Mathf.RoundToInt(Display.main.systemWidth * fator);
                h = Mathf.RoundToInt(Display.main.systemHeight * fator);
            }
            Screen.SetResolution(w, h, true);
            Plugin.Registro.LogInfo("[editor] qualidade " + NOMES_QUALIDADE[_qualidadeAtual] + ": " + w + "x" + h);
        }
        catch (Exception ex) { Plugin.Registro.LogWarning("[editor] qualidade: " + ex.GetType().Name); }
    }

    // Em que linha (do jeito que os clipes atuais andam) está tal momento da partida.
    private static float LinhaDe(float tPartida)
    {
        // Finds the first clip containing the match time and adds the offset divided by speed to
        // that clip's timeline start. Example: clip starts at 30 on the line, Ini 100, Vel 2, t =
        // 110 gives 30 + 10/2 = 35. A time outside every clip gives 0.
        ProjetoEd p = _e.P;
        for (int i = 0; i < p.Clipes.Count; i++)
            if (tPartida >= p.Clipes[i].Ini && tPartida <= p.Clipes[i].Fim)
                return p.InicioNaLinha(i) + (tPartida - p.Clipes[i].Ini) / p.Clipes[i].Vel;
        return 0f;
    }
    private static float LinhaDoClipe(int i, float tPartida)
    {
        // Same formula for a given clip without a range check. Keys and the cover use it, and they
        // may sit anywhere in their clip.
        return _e.P.InicioNaLinha(i) + (tPartida - _e.P.Clipes[i].Ini) / _e.P.Clipes[i].Vel;
    }

    private static void Arrastar(float tPartida)
    {
        // Scrubs the player to a match time and lets it settle for 0.25 s so the frame can catch
        // up.
        Tocador.Arrastar(tPartida);
        Tocador.AssentarPor(0.25f);
    }

    private static void IrPara(float tLinha, bool arrastando)
    {
        // Clamps the needle, converts it to match time, then scrubs while dragging or jumps
        // otherwise. It then reapplies the clip camera and the keyed camera for the new position.
        _agulha = Mathf.Clamp(tLinha, 0f, _e.P.Duracao);
        float tPartida = _e.P.NaPartida(_agulha);
        if (arrastando) Arrastar(tPartida); else Tocador.Pular(tPartida);
        AplicarClipe();                                   // a agulha cruza clipe sozinha
        AplicarCamera();
    }
    // A câmera do clipe que a agulha está: HUD à parte (v1.24.0), a sua visão ou a do mapa.
    private static void AplicarClipe()
    {
        // Acts only when the clip under the needle changes. In a gap (-1) the last camera stays.
        // Setting `_clipeTocando` to -1 forces the next call to reapply.
        int atual = _e.P.ClipeEm(_agulha);
        if (atual == _clipeTocando || atual < 0) return;
        _clipeTocando = atual;
        PorCameraDoClipe(_e.P.Clipes[atual]);
    }
    private static void PorCameraDoClipe(ClipeEd c)
    {
        // A clip with Visao shows that player's view with the HUD on. Otherwise the free camera is
        // used, the Seguir player is selected, and following turns on only if that selection
        // succeeded.
        HudPessoa.Ligado = c.Visao >= 0;
        if (c.Visao >= 0) { Olhos.VerJogador(c.Visao); return; }
        Olhos.CameraLivre();
        Olhos.Selecionar(c.Seguir);
        Olhos.Seguir = Olhos.Selecionado >= 0;
        if (Olhos.Seguir) Olhos.Encaixar();
    }
    // O que os clipes mandam p/ câmera neste instante; quem segue alguém mantém o centro atual.
    private static void AplicarCamera()
    {
        // Skipped while the user is steering the camera by stick, zoom bar or keys, so keys in the
        // clip do not fight the input.
        if (_gesto == Gesto.Analogico || _gesto == Gesto.ZoomDedo || _teclouCamera) return;   // isso é tua câmera: o replay não troca no meio do caminho
        int c = _e.P.ClipeEm(_agulha);
        // Keys drive only the free camera, and only inside a clip.
        if (c < 0 || !Olhos.Livre) return;
        if (!ProjetoEd.CameraEm(_e.P.Clipes[c], _e.P.NaPartida(_agulha), out float z, out float x, out float y)) return;
        float[] cam = CameraAgora;
        // When following someone, the current centre is kept and only the keyed zoom is applied.
        Olhos.DefinirCameraLivre(Olhos.Seguir ? new Vector2(cam[1], cam[2]) : new Vector2(x, y), z);
    }

    private static void AposEdicao()
    {
        // Re-validates state after any edit. It clamps the needle to the new duration, drops a
        // selected clip past the end, and drops a key selection whose clip or key is gone. It then
        // forces the clip camera to be reapplied, saves, and seeks to the needle.
        _agulha = Mathf.Clamp(_agulha, 0f, _e.P.Duracao);
        if (_escolhido >= _e.P.Clipes.Count) _escolhido = -1;
        if (_kClipe >= _e.P.Clipes.Count || (_kClipe >= 0 && !TemChave(_kClipe, _kT))) _kClipe = -1;
        _clipeTocando = -1;
        Guardar();
        IrPara(_agulha, arrastando: false);               // a câmera do clipe na mira (v1.24.0)
    }

    /// <summary>
    /// Clip the tools act on: the selected one, otherwise the clip under the needle. A needle in a
    /// gap (-1) is clamped to clip 0.
    /// </summary>
    private static int ClipeDaFerramenta =>
        _escolhido >= 0 ? _escolhido : Mathf.Clamp(_e.P.ClipeEm(_agulha), 0, _e.P.Clipes.Count - 1);

    /// <summary>
    /// A key counts as present when its match time is within 0.05 s.
    /// </summary>
    private static bool TemChave(int i, float t) => _e.P.Clipes[i].Chaves.Exists(k => Mathf.Abs(k.T - t) < 0.05f);

    /// <summary>
    /// Movement in pixels past which a press becomes a drag rather than a tap.
    /// </summary>
    private static float Limiar => 12f * U;

    // --- Atualizar ---
    public static void Update()
    {
        // Cameras are re-fitted every frame, so a resize keeps the video inside its rectangle.
        if (!Aberto || _e == null) return;
        PorCameras(true);
        // If the recording disappears, the editor closes.
        if (Tocador.G == null) { Fechar(); return; }
        // Export and the video-saved box take all input while they are active.
        if (_exportando) { AtualizarExportar(); return; }
        if (_videoPronto) { UpdateVideoPronto(); return; }
        Tocar();
        // Watch mode reacts only to Back, the back button, the play button and Space.
        if (_assistindo)
        {
            if (Entrada.Voltar) Controle.EscDoReplay("editor: Esc saiu do assistir");
            if (Entrada.Voltar || _voltar.B.Clicou()) { Fechar(); return; }
            if (_play.B.Clicou() || Entrada.Tecla(KeyCode.Space))
            {
                // Pressing play when stopped at the end restarts from 0 and forces the first
                // clip's camera.
                if (!Tocador.Tocando && _agulha >= _e.P.Duracao - 0.05f) { IrPara(0f, false); _clipeTocando = -1; }
                Tocador.AlternarPlay();                // tocando, pausa; pausado (até do fim), volta a tocar
            }
            return;
        }
        // Back closes the innermost open layer first: save box, camera panel, speed panel, graph,
        // "more" panel. Only with none open does it close the editor.
        if (Entrada.Voltar)
        {
            // Back closes the innermost open layer first, and only then the editor.
            // O mesmo Esc abriu o menu do jogo: ele fecha, como nas outras telas do replay.
            Controle.EscDoReplay("editor: Esc fechou " + (_salvando || _painelCamera || _painelVel || _grafico || _painelMais ? "o painel" : "o editor"));
            if (_salvando) { _salvando = false; return; }
            if (_painelCamera) { _painelCamera = false; return; }
            if (_painelVel) { _painelVel = false; return; }
            if (_grafico) { _grafico = false; return; }
            if (_painelMais) { _painelMais = false; return; }
            Fechar(); return;
        }
        if (_salvando) { UpdateSalvar(); return; }
        TecladoDoPc();
        // A button that acted ends the frame, so the same press is not also read as a gesture.
        if (Botoes()) return;                               // o botão ganhou deste quadro
        Gestos();
    }

    // A agulha anda sozinha quando dá play, dentro dos clipes.
    private static void Tocar()
    {
        // While playing, the needle follows the player's match time inside the current clip.
        if (!Tocador.Tocando) return;
        // Uses the clip being played or, if unknown, the clip under the needle, clamped to a valid
        // index.
        int c = Mathf.Clamp(_clipeTocando < 0 ? _e.P.ClipeEm(_agulha) : _clipeTocando, 0, _e.P.Clipes.Count - 1);
        ClipeEd clip = _e.P.Clipes[c];
        // At the clip end (within 0.02 s) it jumps to the next clip's start, skipping the cut
        // part, applies that clip's camera and moves the needle to its timeline start. After the
        // last clip it stops, resets speed and parks the needle at the end.
        if (Tocador.T >= clip.Fim - 0.02f)
        {
            if (c + 1 < _e.P.Clipes.Count)
            {
                _clipeTocando = c + 1;
                // Atravessa pulando o que não foi gravado (v1.18.0) e na câmera do próximo (v1.24.0).
                ClipeEd prox = _e.P.Clipes[c + 1];
                Tocador.Pular(prox.Ini);
                PorCameraDoClipe(prox);
                _agulha = _e.P.InicioNaLinha(c + 1);
            }
            else
            {
                Tocador.Tocando = false;
                Tocador.Vel = 1f;                              // de volta ao que o reprodutor pediu
                Tocador.AplicarTempo();
                _agulha = _e.P.Duracao;
            }
            return;
        }
        // Timeline position = clip start on the line + match offset / speed. The offset is floored
        // at 0 so a player slightly before Ini does not pull the needle back.
        _agulha = _e.P.InicioNaLinha(c) + Mathf.Max(0f, Tocador.T - clip.Ini) / clip.Vel;
        float velHoje = clip.Vel;                            // a suave sai da velocidade do clipe de trás
        // A smooth clip eases from the previous clip's speed with smoothstep over 0.6 timeline
        // seconds. Example: previous 1x, this 2x, halfway (f = 0.5) gives 1.5x.
        if (clip.VelSuave && c > 0)
        {
            float f = Mathf.Clamp01((Tocador.T - clip.Ini) / (0.6f * clip.Vel));
            velHoje = Mathf.Lerp(_e.P.Clipes[c - 1].Vel, clip.Vel, f * f * (3f - 2f * f));
        }
        // The player's speed is rewritten only when it changes by more than 0.005, so AplicarTempo
        // is not called every frame.
        if (Mathf.Abs(Tocador.Vel - velHoje) > 0.005f) { Tocador.Vel = velHoje; Tocador.AplicarTempo(); }
        AplicarCamera();                    // a visão livre segue os cortes de câmera (v1.21.0)
    }

    // "true" quando o botão tocado muda a tela inteira e o resto do quadro não tem mais nada
    // pra clicar.
    private static bool Botoes()
    {
        // Checked in order and the first match wins. With the camera panel open, only its own
        // controls are read.
        if (_painelCamera) { BotoesDaCamera(); return true; }
        if (_voltar.B.Clicou()) { Fechar(); return true; }
        if (_desfazer.B.Clicou())
        {
            if (_e.Desfazer()) AposEdicao();
            return true;                                   // editar muda a linha e tira botões da tela
        }
        if (_refazer.B.Clicou())
        {
            if (_e.Refazer()) AposEdicao();
            return true;
        }
        // Opens the name box, filled with the current name.
        if (_salvar.B.Clicou() || _bNome.Clicou()) { _salvando = true; _campo.Texto = _e.P.Nome; return true; }
        if (_play.B.Clicou() || Entrada.Tecla(KeyCode.Space))
        {
            // Pressing play at the end starts again from 0.
            if (!Tocador.Tocando && _agulha >= _e.P.Duracao - 0.05f) _agulha = 0f;     // play de novo do começo é o que se espera
            // From a stop it jumps to the needle's match time and re-evaluates the clip camera
            // before playing.
            if (!Tocador.Tocando) { Tocador.Pular(_e.P.NaPartida(_agulha)); _clipeTocando = -1; AplicarClipe(); }   // de onde parou (v1.24.0)
            Tocador.Vel = _e.P.Clipes[Mathf.Clamp(_e.P.ClipeEm(_agulha), 0, _e.P.Clipes.Count - 1)].Vel;
            Tocador.AlternarPlay();
            return true;                      // o botão de play muda de ícone e de rótulo
        }
        if (_camera.B.Clicou()) { AbrirPainelCamera(); return true; }
        if (_kPonto.B.Clicou()) { AlternarChave(); return true; }
        // While the speed panel is open, only its buttons are read; returning false lets gestures
        // still run on the timeline.
        if (_painelVel)
        {
            int c = ClipeDaFerramenta;
            for (int i = 0; i < _vel.Length; i++)
                if (_vel[i].Clicou()) { if (_e.Velocidade(c, VELOCIDADES[i])) AposEdicao(); return true; }
            // Turning smooth speed on or off changes no lengths, so it only saves.
            if (_suave.B.Clicou()) { if (_e.AlternarVelSuave(c)) Guardar(); return true; }
            if (_fecharVel.B.Clicou()) { _painelVel = false; return true; }
            return false;
        }
        // In the graph, the curve buttons act only when a key is selected.
        if (_grafico)
        {
            if (_fecharGrafico.B.Clicou()) { _grafico = false; return true; }
            if (_kAnt.B.Clicou()) { IrParaChave(-1); return true; }
            if (_kProx.B.Clicou()) { IrParaChave(+1); return true; }
            if (_kClipe >= 0)
                for (int k = 0; k < 5; k++)
                    if (_curva[k].B.Clicou()) { if (_e.CurvaDaChave(_kClipe, _kT, k)) Guardar(); return true; }
            return false;
        }
        if (_painelMais)
        {
            if (_fecharMais.B.Clicou()) { _painelMais = false; return true; }
            if (_bGrafico.B.Clicou()) { _painelMais = false; AbrirGrafico(); return true; }
            // Stores the needle's match time as the cover and photographs the current frame.
            if (_capa.B.Clicou())
            {
                if (_e.EscolherCapa(_e.P.NaPartida(_agulha))) Guardar();
                FotografarCapa();
                return true;
            }
            if (_qualidade.B.Clicou()) { TrocarQualidade(); return true; }
            // Cycles the aspect 0, 1, 2 and saves. The video rectangle follows on the next frame.
            if (_proporcao.B.Clicou()) { if (_e.TrocarProporcao((_e.P.Proporcao + 1) % NOMES_PROPORCAO.Length)) Guardar(); return true; }
            return false;
        }
        if (_dividir.B.Clicou()) { if (_e.Dividir(_agulha)) AposEdicao(); return true; }
        // Delete exists only with more than one clip. The count is tested first, so the hidden
        // button is not read.
        if (_e.P.Clipes.Count > 1 && _apagar.B.Clicou())
        {
            if (_e.Apagar(ClipeDaFerramenta)) { _escolhido = -1; AposEdicao(); }
            return true;
        }
        if (_velocidade.B.Clicou()) { _painelVel = true; return true; }
        if (_maisF.B.Clicou()) { _painelMais = true; return true; }
        if (_exportar.B.Clicou()) { ComecarExportar(); return true; }
        return false;
    }

    // A mira começa por onde a câmera do clipe está (v1.24.0): o LIVRE, um jogador, ou só o HUD.
    private static void AbrirPainelCamera()
    {
        // Drops any gesture in progress, and sets the HUD choice from the target clip's current
        // camera.
        _painelCamera = true;
        _gesto = Gesto.Nada;                 // o dedo que já tinha esbarrado aqui não entra na mira nova
        _analogico = Vector2.zero;
        _comHud = _e.P.Clipes[ClipeDaFerramenta].Visao >= 0;
    }

    // A mira da câmera (v1.24.0): modo e quadro na mesma mira. No primeiro toque fora, fecha.
    private static void BotoesDaCamera()
    {
        // A click outside the panel box that hit none of its controls closes the panel.
        if (_camFechar.B.Clicou()) { _painelCamera = false; return; }
        if (_camSoSeguir.Clicou()) { _comHud = false; return; }
        if (_camComHud.Clicou()) { _comHud = true; return; }
        if (_mapa.B.Clicou()) { EscolherCamera(-1); return; }
        // Player cards map to Palco.Lista in the same order and with the same 16 cap used when
        // drawing.
        int n = Mathf.Min(PESSOAS, Palco.Lista.Count);
        for (int i = 0; i < n; i++)
            if (_pessoa[i].Clicou()) { EscolherCamera(Palco.Lista[i].Id); return; }
        if (Entrada.Clique && !CaixaDaCamera.Contains(Camada.Mouse)) _painelCamera = false;
    }
    private static void EscolherCamera(int id)
    {
        _painelCamera = false;
        bool pra = id >= 0;
        if (_e.TrocarCamera(ClipeDaFerramenta, pra && _comHud ? id : -1, pra && !_comHud ? id : -1))
            AposEdicao();
    }

    // O gráfico mira a chave mais perto da agulha, no clipe na mira.
    private static void AbrirGrafico()
    {
        // Keeps an existing key selection. Otherwise it selects the key nearest the needle's match
        // time in the clip under the needle; on a tie the earlier key in the list wins.
        _grafico = true;
        if (_kClipe >= 0) return;
        int c = Mathf.Clamp(_e.P.ClipeEm(_agulha), 0, _e.P.Clipes.Count - 1);
        List<ChaveEd> ks = _e.P.Clipes[c].Chaves;
        if (ks.Count == 0) return;
        float p = _e.P.NaPartida(_agulha);
        ChaveEd mais = ks[0];
        foreach (ChaveEd k in ks) if (Mathf.Abs(k.T - p) < Mathf.Abs(mais.T - p)) mais = k;
        _kClipe = c;
        _kT = mais.T;
    }
    // A exportação passo a passo: pede o ffmpeg, espera ele ficar pronto e toma o play do 0.0
    // ao fim, no modo assistindo.
    private static void ComecarExportar()
    {
        // Saves, stops, switches to watch mode and rewinds to 0 at the first clip's speed. It lets
        // the player settle 0.7 s, then asks the video output for duration + 1 s of recording.
        Guardar();
        Tocador.Tocando = false;
        Tocador.AplicarTempo();
        _exportando = true;
        _exportTocando = false;
        _assistindo = true;                       // o modo assistindo do editor: voz, faixas e textos de fora
        _escolhido = -1;
        _painelVel = false;
        _gesto = Gesto.Nada;
        _clipeTocando = -1;
        IrPara(0f, false);
        Tocador.Vel = _e.P.Clipes[0].Vel;
        Tocador.AssentarPor(EXPORT_ASSENTAR);
        _exportDesde = Time.unscaledTime;
        string nome = string.IsNullOrWhiteSpace(_e.P.Nome) ? "replay editado" : _e.P.Nome;
        SaidaDeVideo.Pedir(_e.P.Duracao + 1f, nome);
        Plugin.Registro.LogInfo("[editor] exportar: " + _e.P.Clipes.Count + " clipe(s), "
            + _e.P.Duracao.ToString("0.0") + " s");
    }

    /// <summary>
    /// Export state. `_exportTocando` marks that playback has begun inside the recording, and
    /// `_exportDesde` and `_exportTocouEm` are the unscaled times of the request and of the first
    /// play.
    /// </summary>
    private static bool _exportando, _exportTocando;
    private static bool _videoPronto;
    private static float _exportDesde, _exportTocouEm;
    /// <summary>
    /// Seconds after the request before recording is allowed to start, giving the rewound frame
    /// time to settle.
    /// </summary>
    private const float EXPORT_ASSENTAR = 0.7f;
    private static void AtualizarExportar()
    {
        // Advances the output first, then reacts to its stage: end states finish the export,
        // Fechando waits, Pronta starts recording after the settle time, and Gravando drives
        // playback.
        SaidaDeVideo.Atualizar();
        switch (SaidaDeVideo.Etapa)
        {
            case EtapaDaSaida.Nada:
                AcabarExportar("Exportação cancelada."); return;
            case EtapaDaSaida.Falhou:
                AcabarExportar(SaidaDeVideo.Recado); return;
            case EtapaDaSaida.Salvo:
                _videoAviso = SaidaDeVideo.Recado;
                // On success it shows no banner; the video-saved box appears instead.
                AcabarExportar("");
                _videoPronto = true; return;
            case EtapaDaSaida.Fechando:
                return;
        }
        // Back, or the game menu opening, stops the recording without keeping it. The next frames
        // see the resulting stage and finish.
        if (Entrada.Voltar || Tocador.MenuDoJogoAberto())
        {
            // O mesmo Esc abriu o menu do jogo: ele fecha, como nas outras telas do replay.
            if (Entrada.Voltar) Controle.EscDoReplay("editor: Esc parou o exportar");
            SaidaDeVideo.Terminar(guardar: false);
            return;
        }
        if (SaidaDeVideo.Etapa == EtapaDaSaida.Pronta)
        {
            if (Time.unscaledTime - _exportDesde >= EXPORT_ASSENTAR)
                SaidaDeVideo.Comecar();
            return;
        }
        if (SaidaDeVideo.Etapa != EtapaDaSaida.Gravando) return;   // ainda achando a janela
        // On the first recording frame it only starts playback and notes the time, so the clock
        // for the deadline starts here.
        if (!_exportTocando)
        {
            _exportTocando = true;
            _exportTocouEm = Time.unscaledTime;
            if (!Tocador.Tocando) Tocador.AlternarPlay();
            return;
        }
        AndarNaExportacao();
    }

    // O replay anda sozinho de clipe em clipe enquanto o vídeo grava.
    private static void AndarNaExportacao()
    {
        // Safety deadline: 1.5 times the duration plus 60 s, e.g. 160 s for a 40 s project. Past
        // it, the recording is finished and kept.
        ProjetoEd p = _e.P;
        if (Time.unscaledTime - _exportTocouEm > p.Duracao * 1.5f + 60f) { SaidaDeVideo.Terminar(guardar: true); return; }
        // While playing, Tocar advances the needle, speed and clip jumps.
        if (Tocador.Tocando) { Tocar(); return; }
        // While a meeting is being rebuilt, nothing is resumed.
        if (ReuniaoNativa.Reconstruindo) return;        // espera a reunião acabar
        int c = Mathf.Clamp(_clipeTocando < 0 ? p.ClipeEm(_agulha) : _clipeTocando, 0, p.Clipes.Count - 1);
        ClipeEd clip = p.Clipes[c];
        // The player stopped before the clip end and before the recording's end, for example after
        // a meeting, so it resumes.
        if (Tocador.T < clip.Fim - 0.06f && Tocador.T < Tocador.Fim - 0.06f) { Tocador.AlternarPlay(); return; }
        // Stopped at the end of the last clip: the recording is finished and kept.
        if (c + 1 >= p.Clipes.Count) { SaidaDeVideo.Terminar(guardar: true); return; }
        _clipeTocando = c + 1;
        // Atravessa pulando o que não foi gravado (v1.18.0).
        ClipeEd prox = p.Clipes[c + 1];
        Tocador.Pular(prox.Ini);
        PorCameraDoClipe(prox);          // a câmera do próximo (v1.24.0): HUD à parte no exportar também
        _agulha = p.InicioNaLinha(c + 1);
        Tocador.Vel = prox.Vel;
        Tocador.AlternarPlay();
    }

    /// <summary>
    /// Leaves export and watch mode, releases the video output, resets the player to normal speed
    /// at 0 and shows the message.
    /// </summary>
    private static void AcabarExportar(string recado)
    {
        _exportando = false;
        _exportTocando = false;
        _assistindo = false;
        SaidaDeVideo.Esquecer();
        Tocador.Tocando = false;
        Tocador.Vel = 1f;
        Tocador.AplicarTempo();
        _clipeTocando = -1;
        IrPara(0f, false);
        MostrarRecado(recado);
    }

    /// <summary>
    /// A non-empty message is shown for 5 s and logged; an empty one hides the banner.
    /// </summary>
    private static void MostrarRecado(string texto)
    {
        _recadoTexto = texto ?? "";
        _recadoAte = _recadoTexto.Length > 0 ? Time.unscaledTime + 5f : -1f;
        if (_recadoTexto.Length > 0)
            Plugin.Registro.LogInfo("[editor] exportar: " + _recadoTexto);
    }

    /// <summary>
    /// Closing leaves the editor open. The send button passes the output's reply to the banner.
    /// </summary>
    private static void UpdateVideoPronto()
    {
        if (Entrada.Voltar) Controle.EscDoReplay("editor: Esc fechou o VÍDEO SALVO");
        if (Entrada.Voltar || _mCancelar.Clicou()) { _videoPronto = false; return; }
        if (_mSalvar.Clicou())                      // compartilhar no Android, abrir a galeria no PC
        {
            _videoPronto = false;
            MostrarRecado(SaidaDeVideo.Mandar("Compartilhar vídeo"));
        }
    }

    // A câmera do replay como ela está agora: zoom, centro X e centro Y.
    private static float[] CameraAgora => Olhos.Estado();

    // A foto da capa: o que o vídeo mostra agora, sem as camadas do editor e do reprodutor.
    private static void FotografarCapa()
    {
        // Restores full-screen cameras for the shot and takes a 640x360 image without the editor
        // and replay layers. It then shrinks them again, also on failure, writes the file next to
        // the project and reloads it.
        try
        {
            Camera cena = CameraDoMundo.Atual;
            if (cena is null) cena = Camera.main;
            PorCameras(false);
            byte[] jpg = Midia.Fotografar(cena, new Camada[] { _c, TelaReplay.CamadaTela }, 640, 360);
            PorCameras(true);
            if (jpg == null) { Plugin.Registro.LogWarning("[editor] a foto da capa falhou"); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo));
            File.WriteAllBytes(ArquivoDaCapa, jpg);
            CarregarCapa();
        }
        catch (Exception ex) { PorCameras(true); Plugin.Registro.LogWarning("[editor] capa: " + ex.GetType().Name); }
    }

    private static void CarregarCapa()
    {
        try
        {
            // Frees the previous cover texture before loading, so repeated photos do not leak
            // textures.
            if (_capaTex != null) { UnityEngine.Object.Destroy(_capaTex); _capaTex = null; }
            if (!File.Exists(ArquivoDaCapa)) return;
            Texture2D t = Midia.TexturaDe(File.ReadAllBytes(ArquivoDaCapa), 921600);
            if (t != null) { t.hideFlags = HideFlags.HideAndDontSave; _capaTex = t; }
        }
        catch (Exception ex) { Plugin.Registro.LogWarning("[editor] ler a capa: " + ex.GetType().Name); }
    }

    // Chave na agulha: some se já tinha uma parada ali, planta se não tinha.
    private static void AlternarChave()
    {
        // Works on the clip under the needle, or clip 0 in a gap, at the needle's match time.
        int c = Mathf.Clamp(_e.P.ClipeEm(_agulha), 0, _e.P.Clipes.Count - 1);
        float t = _e.P.NaPartida(_agulha);
        if (TemChave(c, t))
        {
            // Removing the selected key also clears the selection.
            _e.TirarChave(c, t);
            if (_kClipe == c && Mathf.Abs(_kT - t) < 0.05f) _kClipe = -1;
        }
        else
        {
            float[] cam = CameraAgora;
            Olhos.CameraLivre();
            // A new key stores the current zoom and centre, and becomes the selected key.
            _e.PorChave(c, t, cam[3], cam[1], cam[2]);   // o zoom, o centro X e o centro Y (v1.34.0)
            _kClipe = c;
            _kT = t;
        }
        Guardar();
    }

    /// <summary>
    /// Finds the key nearest the needle in the given direction, ignoring keys within 0.02 s of it.
    /// Example: needle 10 with keys at 8, 12 and 15: +1 picks 12, -1 picks 8. With none found,
    /// nothing moves.
    /// </summary>
    private static void IrParaChave(int sentido)
    {
        float melhor = float.NaN;
        ProjetoEd p = _e.P;
        for (int i = 0; i < p.Clipes.Count; i++)
            foreach (ChaveEd k in p.Clipes[i].Chaves)
            {
                float linha = LinhaDoClipe(i, k.T);
                if (sentido > 0 ? linha <= _agulha + 0.02f : linha >= _agulha - 0.02f) continue;
                if (!float.IsNaN(melhor) && (sentido > 0 ? linha >= melhor : linha <= melhor)) continue;
                melhor = linha;
                _kClipe = i;
                _kT = k.T;
            }
        if (!float.IsNaN(melhor)) IrPara(melhor, false);
    }

    // A pinça do momento: na tela do toque e no roda do mouse do PC (v1.22.0).
    private static float PincaAgora => Toque.Celular ? Toque.Pinca : Mathf.Pow(1.1f, Entrada.Roda);

    /// <summary>
    /// Middle-button dragging pans the camera and nothing else. When it is released, the new view
    /// is written into the key at the needle.
    /// </summary>
    private static void Gestos()
    {
        Vector2 p = Camada.Mouse;
        // O botão do meio (v1.35.0): a visão move debaixo dele e a agulha nem pisca.
        if (!Toque.Celular && Entrada.SegurandoMeio)
        {
            if (_meioAntes) MoverCamera(p - _pAnt);
            _meioAntes = true;
            _pAnt = p;
            return;
        }
        if (_meioAntes) { _meioAntes = false; ChaveDepoisDeMexer(); }
        bool apertado = Entrada.Segurando;
        // Zoom factor for this frame: the touch pinch, or 1.1 raised to the wheel steps (one step
        // = 1.1, minus one = 0.909).
        float pinca = PincaAgora;
        // A zoom frame cancels any gesture and syncs the press state, so the press is not later
        // seen as a new tap.
        if (Mathf.Abs(pinca - 1f) > 1e-4f)
        {
            Vector2 centro = Toque.Celular ? Toque.CentroDaPinca : p;
            // Over the timeline it scales pixels per second; elsewhere it zooms the free camera.
            // On touch, the pinch must be centred on the video.
            if (Linha.Contains(centro))      // zoom só na linha (toque) / roda do mouse
                _pxPorS = Mathf.Clamp(_pxPorS * pinca, 0.3f, 400f);
            else if (!Toque.Celular || Reprodutor.Contains(centro))
                ZoomDoReprodutor(pinca);     // o vídeo (v1.19.0): no PC é o roda do mouse em cima dele
            _gesto = Gesto.Nada;
            _analogico = Vector2.zero;
            _segurandoAntes = apertado;
            _pAnt = p;
            return;
        }
        // Press and release are detected by comparing with last frame's state.
        if (apertado && !_segurandoAntes) Comecar(p);
        else if (apertado && _gesto != Gesto.Nada) Continuar(p);
        else if (!apertado && _segurandoAntes) Soltar(p);
        _segurandoAntes = apertado;
        _pAnt = p;
    }

    // Clipes de verdade, sem as lacunas.
    private static int ClipeNaFaixa(Vector2 p)
    {
        // Converts the pointer x to timeline time. Example: Centro 640, x 740, needle 10, 20 px/s
        // gives 15. Outside the strip, the project or any clip, the result is -1.
        if (!Faixa.Contains(p)) return -1;
        float linha = _agulha + (p.x - Centro) / _pxPorS;
        if (linha < 0f || linha > _e.P.Duracao) return -1;
        return _e.P.ClipeEm(linha);
    }

    // No gráfico, subir na faixa = zoom maior.
    private static float YDoZoom(float z)
    {
        // Log scale: zoom 2 sits 8U above the strip bottom and 14 sits 8U below its top. The
        // geometric middle, about 5.29, lands halfway up.
        return Faixa.yMax - 8f * U - (Faixa.height - 16f * U)
            * Mathf.InverseLerp(Mathf.Log(ZOOM_BAIXO), Mathf.Log(ZOOM_ALTO), Mathf.Log(Mathf.Max(0.1f, z)));
    }
    private static float ZoomDoY(float y)
    {
        // Inverse of YDoZoom. InverseLerp clamps, so heights beyond the band give zoom 2 or 14.
        return Mathf.Exp(Mathf.Lerp(Mathf.Log(ZOOM_BAIXO), Mathf.Log(ZOOM_ALTO),
            Mathf.InverseLerp(Faixa.yMax - 8f * U, Faixa.y + 8f * U, y)));
    }

    // O y da casinha de uma chave: com o gráfico aberto vai junto do zoom, senão a faixa das chaves.
    private static float YDaChave(ChaveEd k) => _grafico ? YDoZoom(k.Zoom) : FaixaDasChaves.center.y;

    // A casinha mais perto, no eixo dos tempos e no do zoom.
    private static bool AcharChave(Vector2 p, out int clipe, out ChaveEd achada)
    {
        // Searches every key's diamond and keeps the closest within 40U.
        clipe = -1;
        achada = null;
        float raio = 40f * U;
        ProjetoEd p2 = _e.P;
        for (int c = 0; c < p2.Clipes.Count; c++)
            foreach (ChaveEd k in p2.Clipes[c].Chaves)
            {
                float d = Vector2.Distance(p, new Vector2(XDe(LinhaDoClipe(c, k.T)), YDaChave(k)));
                if (d < raio) { raio = d; clipe = c; achada = k; }
            }
        return achada != null;
    }

    private static void Comecar(Vector2 p)
    {
            // Decides what a press is, in priority order: stick, zoom bar, video, key, selected
            // clip's edge handles, then a pending press on a clip.
            _pIni = p;
            _tIni = Time.unscaledTime;
            _agulhaIni = _agulha;
            _clipeDoGesto = -1; _destino = -1;
            // A visão livre (v1.24.0): o analógico da esquerda e a barra do zoom da direita, por cima.
            if (Olhos.Livre)
            {
                // With the free camera, the stick accepts presses up to 1.2 times its radius and
                // moves at once.
                if ((p - CentroAnalogico).magnitude <= RaioAnalogico * 1.2f)
                { _gesto = Gesto.Analogico; _analogico = Vector2.zero; MoverPeloAnalogico(p); return; }
                Rect z = TrilhoZoom;
                // The zoom bar's hit area is widened by 16U on every side.
                if (new Rect(z.x - 16f * U, z.y - 16f * U, z.width + 32f * U, z.height + 32f * U).Contains(p))
                { _gesto = Gesto.ZoomDedo; _zoomIni = CameraAgora[3]; return; }
            }
            // No reprodutor (v1.20.0): arrastar mexe na câmera do mapa.
            _noReprodutor = Reprodutor.Contains(p);
            // Over the video the press stays pending; movement later makes it a camera pan.
            if (_noReprodutor) { _gesto = Gesto.Indefinido; return; }
            if (!Linha.Contains(p)) { _gesto = Gesto.Nada; return; }
            // Keys can be picked in the key strip, or anywhere on the timeline while the graph is
            // open.
            if (FaixaDasChaves.Contains(p) || _grafico)
                if (AcharChave(p, out int c, out ChaveEd k))
                {
                    _kClipe = c;
                    _kT = k.T;
                    _kProvT = k.T;
                    _kProvZoom = k.Zoom;
                    _mexeuChave = false;
                    _gesto = Gesto.Chave;
                    return;
                }
            // Edge handles exist only on the selected clip, within 64U of either edge. When both
            // are in reach, the nearer edge wins.
            if (_escolhido >= 0 && Faixa.Contains(p))
            {
                float xI = XDe(_e.P.InicioNaLinha(_escolhido));
                float xF = xI + _e.P.Clipes[_escolhido].NaLinha * _pxPorS;
                float raio = 64f * U;
                bool pegaI = Mathf.Abs(p.x - xI) < raio, pegaF = Mathf.Abs(p.x - xF) < raio;
                if (pegaI || pegaF)
                {
                    _alcaDoInicio = pegaI && (!pegaF || Mathf.Abs(p.x - xI) <= Mathf.Abs(p.x - xF));
                    _clipeDoGesto = _escolhido;
                    _bordaProvisoria = _alcaDoInicio ? _e.P.Clipes[_escolhido].Ini : _e.P.Clipes[_escolhido].Fim;
                    _gesto = Gesto.Alca;
                    return;
                }
            }
            _clipeDoGesto = ClipeNaFaixa(p);
            _gesto = Gesto.Indefinido;
    }

    private static void Continuar(Vector2 p)
    {
        // A pending press moves on when it travels past Limiar (moving the selected clip, panning
        // the video, or scrolling) or is held 0.3 s on a clip. Moving needs more than one clip.
        if (_gesto == Gesto.Indefinido)
        {
            bool andou = (p - _pIni).magnitude > Limiar;
            bool pode = !_noReprodutor && _clipeDoGesto >= 0 && _e.P.Clipes.Count > 1;
            if (andou && pode && _clipeDoGesto == _escolhido) _gesto = Gesto.Mover;
            else if (andou) _gesto = _noReprodutor ? Gesto.Camera : Gesto.Rolar;
            else if (pode && Time.unscaledTime - _tIni >= SEGURAR) _gesto = Gesto.Mover;
            else return;
        }
        switch (_gesto)
        {
            case Gesto.Rolar:
                Tocador.Tocando = false;
                // Scrolling is inverted: dragging right by 40 px at 20 px/s moves the needle 2 s
                // back.
                IrPara(_agulhaIni - (p.x - _pIni.x) / _pxPorS, arrastando: true);
                break;
            case Gesto.Alca:
                ClipeEd c = _e.P.Clipes[_clipeDoGesto];
                // Pixel offset to match seconds through the clip speed. Example: 40 px at 20 px/s
                // and 2x gives 4 s. The edge stays at least 0.2 s from the other edge and inside
                // the match.
                float dt = (p.x - _pIni.x) / _pxPorS * c.Vel;
                _bordaProvisoria = _alcaDoInicio
                    ? Mathf.Clamp(c.Ini + dt, 0f, c.Fim - 0.2f)
                    : Mathf.Clamp(c.Fim + dt, c.Ini + 0.2f, _e.P.DuracaoDaPartida);
                Arrastar(_bordaProvisoria);
                break;
            case Gesto.Mover:
                // The target slot is the clip under the pointer; a gap maps to the nearest valid
                // index by clamping.
                float t = _agulha + (p.x - Centro) / _pxPorS;
                _destino = Mathf.Clamp(_e.P.ClipeEm(Mathf.Clamp(t, 0f, _e.P.Duracao)), 0, _e.P.Clipes.Count - 1);
                break;
            case Gesto.Camera:
                MoverCamera(p - _pAnt);
                break;
            case Gesto.Analogico:
                MoverPeloAnalogico(p);                              // o toque segura: anda enquanto o dedo está ali
                break;
            case Gesto.ZoomDedo:
                ZoomPeloTrilho(p);
                break;
            case Gesto.Chave:                                          // arraste: a chave segue o dedo
                // The key starts moving only after the finger travels past Limiar, so a tap just
                // jumps to it.
                if ((p - _pIni).magnitude > Limiar) _mexeuChave = true;
                if (_mexeuChave)
                {
                    ClipeEd ck = _e.P.Clipes[_kClipe];
                    // A dragged key stays within its own clip.
                    _kProvT = Mathf.Clamp(_kT + (p.x - _pIni.x) / _pxPorS * ck.Vel, ck.Ini, ck.Fim);
                    if (_grafico) _kProvZoom = ZoomDoY(p.y);             // o eixo y do gráfico troca o valor da chave
                    Arrastar(_kProvT);
                }
                break;
        }
    }

    private static void Soltar(Vector2 p)
    {
        // Clears the gesture before acting, so the edits below see no drag in progress.
        Gesto gesto = _gesto;
        _gesto = Gesto.Nada;
        switch (gesto)
        {
            case Gesto.Indefinido:
                if (!_noReprodutor)
                {
                    int c = ClipeNaFaixa(p);
                    // A tap on the selected clip deselects it; a tap elsewhere selects that clip,
                    // or none in a gap.
                    _escolhido = (c == _escolhido) ? -1 : c;                  // tocar o clipe escolhido de novo desescolhe (v1.20.0)
                }
                break;
            case Gesto.Rolar:
                Tocador.SoltarArrasto(_e.P.NaPartida(_agulha));
                break;
            case Gesto.Alca:
                Tocador.SoltarArrasto(_bordaProvisoria);
                // A committed trim puts the needle on the edge just edited.
                if (_e.Aparar(_clipeDoGesto, _alcaDoInicio, _bordaProvisoria))
                {
                    _agulha = _e.P.InicioNaLinha(_clipeDoGesto) + (_alcaDoInicio ? 0f : _e.P.Clipes[_clipeDoGesto].NaLinha);
                    AposEdicao();
                }
                break;
            case Gesto.Mover:
                // After a move, the moved clip stays selected and the needle goes to its new
                // start.
                if (_destino >= 0 && _e.Mover(_clipeDoGesto, _destino))
                {
                    _escolhido = _destino;
                    _agulha = _e.P.InicioNaLinha(_destino);
                    AposEdicao();
                }
                break;
            case Gesto.Camera:
            case Gesto.ZoomDedo:
                ChaveDepoisDeMexer();
                break;
            case Gesto.Analogico:
                _analogico = Vector2.zero;                          // o manche solta e para
                ChaveDepoisDeMexer();
                break;
            case Gesto.Chave:
                // If the key moved, it is committed, with its zoom only while the graph is open. A
                // tap without movement only jumps the needle to the key.
                if (_mexeuChave)
                {
                    Tocador.SoltarArrasto(_kProvT);
                    if (_e.MoverChave(_kClipe, _kT, _kProvT, _grafico ? _kProvZoom : -1f))
                    {
                        _kT = _kProvT;
                        _agulha = LinhaDoClipe(_kClipe, _kT);
                        AposEdicao();
                    }
                }
                else IrPara(LinhaDoClipe(_kClipe, _kT), arrastando: false);
                break;
        }
    }

    // Arrastar por cima do reprodutor leva a visão livre junto do dedo.
    private static void MoverCamera(Vector2 delta)
    {
        // Pans the free camera with the finger. One pixel is zoom*2/height world units, e.g. zoom
        // 4 over 364 px gives about 0.022. Screen y points down, hence the opposite signs.
        if (!Olhos.Livre) return;
        if (delta != Vector2.zero) LargarSeguir();
        float[] cam = CameraAgora;
        float skala = cam[3] * 2f / Reprodutor.height;
        Olhos.DefinirCameraLivre(new Vector2(cam[1] - delta.x * skala, cam[2] + delta.y * skala), cam[3]);
    }

    // O seguir virou livre (v1.24.0), e o clipe não pode mais mandar seguir ninguém.
    private static void LargarSeguir()
    {
        // When following, it drops the follow and clears the clip's camera so playback does not
        // snap back to that player.
        if (!Olhos.Seguir) return;
        Olhos.Selecionar(-1);
        Olhos.Seguir = false;
        if (_e.TrocarCamera(Mathf.Clamp(_e.P.ClipeEm(_agulha), 0, _e.P.Clipes.Count - 1), -1, -1)) Guardar();
    }

    // No teclado (v1.21.0): WASD ou as setinhas andam, - e = mexem no zoom.
    private static void TecladoDoPc()
    {
        // WASD or arrows pan at zoom*1.3 per second, diagonals normalised. The =/+ keys lower the
        // zoom value and -/minus raise it by a factor of e^1.2 per second. Letting go stores the
        // view into the key at the needle.
        if (Toque.Celular || _painelCamera || !Olhos.Livre) return;
        Vector2 anda = Vector2.zero;
        if (Entrada.Segura(KeyCode.W) || Entrada.Segura(KeyCode.UpArrow)) anda.y += 1f;
        if (Entrada.Segura(KeyCode.S) || Entrada.Segura(KeyCode.DownArrow)) anda.y -= 1f;
        if (Entrada.Segura(KeyCode.A) || Entrada.Segura(KeyCode.LeftArrow)) anda.x -= 1f;
        if (Entrada.Segura(KeyCode.D) || Entrada.Segura(KeyCode.RightArrow)) anda.x += 1f;
        float z = 0f;
        if (Entrada.Segura(KeyCode.Equals) || Entrada.Segura(KeyCode.KeypadPlus)) z -= 1f;
        if (Entrada.Segura(KeyCode.Minus) || Entrada.Segura(KeyCode.KeypadMinus)) z += 1f;
        if (anda == Vector2.zero && z == 0f)
        {
            if (_teclouCamera) { _teclouCamera = false; ChaveDepoisDeMexer(); }
            return;
        }
        _teclouCamera = true;
        if (anda != Vector2.zero) LargarSeguir();
        float[] cam = CameraAgora;
        float dt = Time.unscaledDeltaTime;
        Olhos.DefinirCameraLivre(
            new Vector2(cam[1], cam[2]) + (anda == Vector2.zero ? Vector2.zero : anda.normalized) * cam[3] * 1.3f * dt,
            cam[3] * Mathf.Exp(z * 1.2f * dt));
    }

    /// <summary>
    /// The offset is clamped to the stick radius and normalised. Below 0.12 of the radius nothing
    /// moves. Above it, speed is zoom*1.5*magnitude^1.4 per second, with y inverted because screen
    /// y points down.
    /// </summary>
    private static void MoverPeloAnalogico(Vector2 p)
    {
        if (!Olhos.Livre) return;
        float raio = RaioAnalogico;
        Vector2 disco = p - CentroAnalogico;
        if (disco.magnitude > raio) disco = disco.normalized * raio;
        _analogico = disco / raio;
        float mag = _analogico.magnitude;
        if (mag < 0.12f) return;                         // deadzone estreita
        LargarSeguir();
        float[] cam = CameraAgora;
        float passo = cam[3] * 1.5f * Mathf.Pow(mag, 1.4f) * Time.unscaledDeltaTime;
        Vector2 dir = _analogico / mag;
        Olhos.DefinirCameraLivre(new Vector2(cam[1] + dir.x * passo, cam[2] - dir.y * passo), cam[3]);
    }

    // A barra do zoom: o arrasto do dedo troca o zoom a partir do que estava no toque.
    private static void ZoomPeloTrilho(Vector2 p)
    {
        // Moves along a log scale from 2.2 to 24, starting from the zoom at press time. Dragging
        // one CursoDoZoom spans the whole range, and dragging down raises the value.
        if (!Olhos.Livre) return;
        float a = Mathf.Log(2.2f), b = Mathf.Log(24f);
        float z = Mathf.Exp(Mathf.Clamp(Mathf.Log(Mathf.Max(0.1f, _zoomIni))
            + (p.y - _pIni.y) / CursoDoZoom * (b - a), a, b));
        float[] cam = CameraAgora;
        Olhos.DefinirCameraLivre(new Vector2(cam[1], cam[2]), z);
    }

    // Pinça por cima do reprodutor quer dizer zoom no mapa (v1.19.0).
    private static void ZoomDoReprodutor(float pinca)
    {
        // A pinch spreading by 1.25 divides the zoom value by 1.25, and the result is written into
        // the key at the needle.
        if (!Olhos.Livre) return;
        float[] cam = CameraAgora;
        Olhos.DefinirCameraLivre(new Vector2(cam[1], cam[2]), cam[3] / pinca);
        ChaveDepoisDeMexer();
    }

    /// <summary>
    /// Set once a key drag passes Limiar; it tells Soltar and the drawing code that the key is
    /// being moved.
    /// </summary>
    private static bool _mexeuChave;

    private static void ChaveDepoisDeMexer()
    {
        // Updates camera keys only in clips that already have keys, so plain camera moves do not
        // create a first key.
        int c = _e.P.ClipeEm(_agulha);
        if (c < 0 || _e.P.Clipes[c].Chaves.Count == 0) return;
        float[] cam = CameraAgora;
        _e.PorChave(c, _e.P.NaPartida(_agulha), cam[3], cam[1], cam[2]);   // o zoom, o centro X e o centro Y (v1.34.0)
        Guardar();
    }

    private static void UpdateSalvar()
    {
        // An empty or blank name becomes "Replay de" plus the current day and time.
        _campo.Tratar();
        if (_mCancelar.Clicou()) { _salvando = false; return; }
        if (!_mSalvar.Clicou()) return;
        string nome = _campo.Texto;
        if (string.IsNullOrWhiteSpace(nome)) nome = "Replay de " + DateTime.Now.ToString("dd/MM HH:mm");
        _e.Renomear(nome);
        Guardar();
        _salvando = false;
        Plugin.Registro.LogInfo("[editor] salvo: " + _e.P.Clipes.Count + " clipe(s), " + _e.P.Duracao.ToString("0.0") + " s");
    }

    // --- Desenhar ---

    private static string Relogio(float s)
    {
        // Whole seconds as m:ss, e.g. 125.7 becomes "2:05". Negative values show 0:00.
        int x = Mathf.Max(0, Mathf.FloorToInt(s));
        return (x / 60) + ":" + (x % 60).ToString("00");
    }

    private static void PorFerr(Ferr f, Rect r, string icone, string texto = null, bool ativo = false, bool visivel = true,
                                 Sprite desenho = null, float corpo = 17f)
    {
        // The icon takes 66% of the height when there is no caption, or 52% with one, and never
        // more than 66% of the width. The caption fills the bottom 32%, scaled smaller on PC.
        f.B.Por(r, "", ativo, visivel, 16f);
        if (!visivel) return;
        bool tem = !string.IsNullOrEmpty(texto);
        float lado = Mathf.Min(r.height * (tem ? 0.52f : 0.66f), r.width * 0.66f);
        f.I.Por(new Rect(r.center.x - lado / 2f, r.y + (tem ? r.height * 0.10f : (r.height - lado) / 2f), lado, lado),
            desenho != null ? desenho : IconesEditor.De(icone), Color.white, true);
        if (tem) f.T.Por(new Rect(r.x + 2, r.yMax - r.height * 0.36f, r.width - 4, r.height * 0.32f),
                          texto, corpo * U * KPc, Color.white, TextAlignmentOptions.Center, true);
    }

    public static void Desenhar()
    {
        // Draws nothing while closed. It prepares the layer each call and then places widgets for
        // the current mode.
        if (!Aberto || _e == null) return;
        Criar();
        if (!_c.Preparar()) return;
        _c.NascerSePendente();
        _c.Mostrar(true);
        // Transparente: o jogo aparece no quadro (a tela de carregamento, enquanto visível, decide).
        if (!Carregando.Visivel) Ui.CameraPropriaOpaca(false);
        // During export only the "saving" notice is drawn, while the output is closing.
        if (_exportando)
        {
            // O fecho do ffmpeg é lento no celular: avisa que o vídeo está sendo salvo.
            if (SaidaDeVideo.Etapa == EtapaDaSaida.Fechando) _modalTitulo.Por(new Rect(0, H / 2f - 30f * U, W, 60f * U), "SALVANDO O VÍDEO", 34f * U, Color.white, TextAlignmentOptions.Center, true);
            _c.Varrer();
            return;
        }
        if (_assistindo)
        {
            DesenharAssistindo();
            _c.Varrer();
            return;
        }

        // Four background boxes cover everything around the video rectangle.
        Rect lugar = Reprodutor;
        _cimaFundo.Por(new Rect(0, 0, W, lugar.y), CorFundo);
        _baixoFundo.Por(new Rect(0, lugar.yMax, W, H - lugar.yMax), CorFundo);
        _esqFundo.Por(new Rect(0, lugar.y, lugar.x, lugar.height), CorFundo);
        _dirFundo.Por(new Rect(lugar.xMax, lugar.y, W - lugar.xMax, lugar.height), CorFundo);

        float lado = 80f * U, barra = 48f * U, topo = 4f * U;
        PorFerr(_voltar, new Rect(lado, topo, 76f * U, barra), "voltar");
        PorFerr(_salvar, new Rect(W - lado - 96f * U, topo, 96f * U, barra), "ok", "", true);
        PorFerr(_refazer, new Rect(W - lado - 180f * U, topo, 76f * U, barra), "refazer", "", false, _e.PodeRefazer);
        PorFerr(_desfazer, new Rect(W - lado - 264f * U, topo, 76f * U, barra), "desfazer", "", false, _e.PodeDesfazer);
        _bNome.Por(new Rect(Centro - 180f * U, topo, 360f * U, barra), string.IsNullOrEmpty(_e.P.Nome) ? "SEM NOME" : _e.P.Nome, false, true, 20f * U);

        // Clip and match time under the needle, clamped to clip 0 in a gap, shared by the side
        // panel and the tools.
        int atual = Mathf.Clamp(_e.P.ClipeEm(_agulha), 0, _e.P.Clipes.Count - 1);
        float tAqui = _e.P.NaPartida(_agulha);
        DesenharEsquerda(lugar, atual, tAqui);          // a câmera do replay e o analógico (v1.21.0)
        DesenharControle();
        _tempo.Por(new Rect(Centro - 340f * U, 424f * U, 280f * U, 42f * U),
            Relogio(_agulha) + " / " + Relogio(_e.P.Duracao), 24f * U, Color.white, TextAlignmentOptions.Right, true);
        PorFerr(_play, new Rect(Centro - 44f * U, 414f * U, 88f * U, 54f * U), Tocador.Tocando ? "pausa" : "play", "", Tocador.Tocando);

        DesenharRegua();
        DesenharClipes(atual);
        DesenharFerramentas(atual, tAqui);
        if (Tocador.ReuniaoEsperandoSoltar)
            _aviso.Por(new Rect(lugar.x, lugar.y + 8 * U, lugar.width, 40 * U),
                "REUNIÃO: SOLTE PARA ABRIR", 26f * U, CorChave, TextAlignmentOptions.Center, true);
        if (_painelCamera) DesenharPainelCamera(atual);
        if (_salvando) DesenharSalvar();
        if (_videoPronto) DesenharVideoPronto();
        if (Time.unscaledTime < _recadoAte) DesenharRecado();

        _c.Varrer();
    }

    private static void DesenharVideoPronto()
    {
        // Shows where the video was saved and any note from the output, with close and send
        // buttons.
        _modalVeu.Por(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.7f));
        Rect cx = new Rect(Centro - 320f * U, H / 2f - 150f * U, 640f * U, 300f * U);
        _modalFundo.Por(cx, CorRegua);
        _modalTitulo.Por(new Rect(cx.x + 30f * U, cx.y + 20f * U, cx.width - 60f * U, 44f * U),
            "VÍDEO SALVO", 30f * U, Color.white, TextAlignmentOptions.Center, true);
        // Onde o vídeo ficou e, embaixo, o aviso do ffmpeg, se houver.
        string caminho = SaidaDeVideo.OndeFicou + (string.IsNullOrEmpty(_videoAviso) ? "" : "\n" + _videoAviso);
        _modalTexto.Por(new Rect(cx.x + 30f * U, cx.y + 76f * U, cx.width - 60f * U, 110f * U),
            caminho, 24f * U, CorApagado, TextAlignmentOptions.Center, true);
        _mCancelar.Por(new Rect(cx.x + 40f * U, cx.yMax - 96f * U, 250f * U, 72f * U), "FECHAR", false, true, 24f * U);
        _mSalvar.Por(new Rect(cx.xMax - 290f * U, cx.yMax - 96f * U, 250f * U, 72f * U), SaidaDeVideo.TextoDeMandar, true, true, 24f * U);
    }

    private static void DesenharRecado()
    {
        Rect cx = new Rect(Centro - 400f * U, 64f * U, 800f * U, 84f * U);
        _recadoFundo.Por(cx, new Color(0, 0, 0, 0.82f));
        _recado.Por(new Rect(cx.x + 20f * U, cx.y + 6f * U, cx.width - 40f * U, cx.height - 12f * U),
            _recadoTexto, 24f * U, Color.white, TextAlignmentOptions.Center, true);
    }

    // O assistir: a imagem inteira, controle no canto.
    private static void DesenharAssistindo()
    {
        // A progress bar on the bottom edge fills in proportion to needle / duration; the divisor
        // is floored at 0.01 s.
        float m = 24f * U;
        float b = 64f * U;
        PorFerr(_voltar, new Rect(m, m, b * 1.4f, b), "voltar");
        PorFerr(_play, new Rect(W - m - b * 1.4f, H - m - b, b * 1.4f, b), Tocador.Tocando ? "pausa" : "play", "", Tocador.Tocando);
        float fatia = Mathf.Clamp01(_agulha / Mathf.Max(0.01f, _e.P.Duracao));
        _reguaFundo.Por(new Rect(0, H - 6 * U, W, 6 * U), new Color(1, 1, 1, 0.25f));
        _agulhaLinha.Por(new Rect(0, H - 6 * U, W * fatia, 6 * U), Color.white);
    }

    /// <summary>
    /// Width of each side margin beside a 364U-tall video at screen aspect (half of it is
    /// 182U*W/H). The camera card and the controls are sized from it.
    /// </summary>
    private static float Lateral => Centro - 182f * U * W / H;
    // No PC o controle é menor que no celular.
    private static float KPc => Toque.Celular ? 1f : 0.62f;
    /// <summary>
    /// Control scale: margin over 386U, clamped to 0.55 to 1, times the PC factor. Example: a 200U
    /// margin gives 0.518, clamped to 0.55.
    /// </summary>
    private static float EscalaControle => Mathf.Clamp(Lateral / (386f * U), 0.55f, 1f) * KPc;
    private static float RaioAnalogico => 115f * U * EscalaControle;
    /// <summary>
    /// The zoom bar sits at the right with its bottom at y = 412U. The stick is placed just left of
    /// it.
    /// </summary>
    private static Rect TrilhoZoom { get { float larg = 76f * U * EscalaControle, alt = 320f * U * KPc; return new Rect(W - 44f * U * EscalaControle - larg, 412f * U - alt, larg, alt); } }
    private static float CursoDoZoom => TrilhoZoom.height * 0.62f;
    private static Vector2 CentroAnalogico => new Vector2(TrilhoZoom.x - 20f * U * EscalaControle - RaioAnalogico, 412f * U - RaioAnalogico);

    private static void DesenharEsquerda(Rect r, int atual, float tAqui)
    {
        // The camera card shows the clip's Visao player, otherwise its Seguir player, otherwise a
        // map icon. The key button shows whether the needle sits on a key.
        ClipeEd cl = _e.P.Clipes[atual];
        int id = cl.Visao >= 0 ? cl.Visao : cl.Seguir;
        Palco.Ator a = id >= 0 ? Palco.Achar(id) : null;
        float ladoCx = Mathf.Clamp(Lateral - 72f * U, 90f * U, 280f * U) * KPc;
        float xCx = (Lateral - ladoCx) / 2f;
        Rect cx = new Rect(xCx, r.y + 16f * U, ladoCx, 170f * U * KPc);
        _camera.B.Por(cx, "", a != null, true, 16f);
        float ladoBoneco = Mathf.Min(cx.height * 0.56f, cx.width * 0.6f);
        Rect dBoneco = new Rect(cx.center.x - ladoBoneco / 2f, cx.y + cx.height * 0.08f, ladoBoneco, ladoBoneco);
        if (a != null) _cameraBoneco.Por(dBoneco, a);
        else _camera.I.Por(dBoneco, IconesEditor.De("mapa"), Color.white, true);
        string legenda = a != null ? Textos.Limpo(a.P.Nome, 12).ToUpperInvariant() : "CÂMERA";
        _camera.T.Por(new Rect(cx.x + 4f * U, cx.yMax - cx.height * 0.34f, cx.width - 8f * U, cx.height * 0.3f),
            legenda, 26f * U * KPc, Color.white, TextAlignmentOptions.Center, true);

        bool ponto = TemChave(atual, tAqui);
        PorFerr(_kPonto, new Rect(xCx, cx.yMax + 16f * U, ladoCx, 140f * U * KPc),
            ponto ? "losangoCheio" : "losango", ponto ? "MARCADO" : "MARCAR", ponto, Olhos.Livre, null, 24f);
    }

    // O analógico da esquerda e o trilho do zoom da direita (v1.21.0), por cima da faixa.
    private static void DesenharControle()
    {
        // The stick and zoom bar dim to 30% opacity and show a hint when the camera is not free.
        bool vivo = Olhos.Livre;
        float opa = vivo ? 1f : 0.3f;
        Vector2 c = CentroAnalogico;
        float raio = RaioAnalogico;
        Rect dReg = new Rect(c.x - raio, c.y - raio, raio * 2, raio * 2);
        Color aro = new Color(CorDestaque.r, CorDestaque.g, CorDestaque.b, opa);
        _anFundo.Por(dReg, IconesEditor.De("analogicoFundo"), new Color(0.07f, 0.14f, 0.16f, 0.95f * opa));
        _anAro.Por(dReg, IconesEditor.De("analogicoAro"), aro);
        Vector2 pino = c + _analogico * raio * 0.6f;            // o pino segue o toque
        float lado = raio * 0.42f;
        _anPino.Por(new Rect(pino.x - lado, pino.y - lado, lado * 2, lado * 2), IconesEditor.De("analogicoPino"), aro);
        float mira = lado * 1.15f;
        _anGlifo.Por(new Rect(pino.x - mira / 2f, pino.y - mira / 2f, mira, mira),
            IconesEditor.De("mapa"), new Color(0.05f, 0.1f, 0.12f, opa));
        _anMover.Por(new Rect(dReg.x, dReg.y - 36f * U * KPc, dReg.width, 32f * U * KPc),
            "MOVER", 26f * U * KPc, new Color(1, 1, 1, opa), TextAlignmentOptions.Center, true);

        Rect trilho = TrilhoZoom;
        if (Ui.TemBotoesDoJogo) _zTrilho.UsarSprite(Ui.BotaoJogo);
        _zTrilho.Por(trilho, Ui.TemBotoesDoJogo ? new Color(1, 1, 1, opa) : new Color(0.18f, 0.24f, 0.34f, opa));
        float lado2 = Mathf.Min(trilho.width * 0.6f, 40f * U);
        _zMais.Por(new Rect(trilho.center.x - lado2 / 2f, trilho.y + 10f * U, lado2, lado2),
            IconesEditor.De("zoomMais"), new Color(1, 1, 1, opa));
        _zMenos.Por(new Rect(trilho.center.x - lado2 / 2f, trilho.yMax - 10f * U - lado2, lado2, lado2),
            IconesEditor.De("zoomMenos"), new Color(1, 1, 1, opa));
        // The zoom bar thumb uses the same 2.2 to 24 log range as ZoomPeloTrilho. Its centre is
        // the middle of the bar, so drags and the thumb move together.
        float pz = Mathf.InverseLerp(Mathf.Log(2.2f), Mathf.Log(24f), Mathf.Log(Mathf.Max(0.1f, CameraAgora[3])));
        float ypz = trilho.center.y + (pz - 0.5f) * CursoDoZoom;
        float altp = 40f * U * KPc;
        if (Ui.TemBotoesDoJogo) _zPino.UsarSprite(Ui.BotaoJogoAceso);
        _zPino.Por(new Rect(trilho.x + 6f * U, ypz - altp / 2f, trilho.width - 12f * U, altp),
            Ui.TemBotoesDoJogo ? new Color(1, 1, 1, opa) : new Color(CorDestaque.r, CorDestaque.g, CorDestaque.b, opa));
        _anZoom.Por(new Rect(trilho.x - 20f * U, trilho.y - 34f * U * KPc, trilho.width + 40f * U, 32f * U * KPc),
            "ZOOM", 26f * U * KPc, new Color(1, 1, 1, opa), TextAlignmentOptions.Center, true);
        _anAviso.Por(new Rect(dReg.x + 12f * U, dReg.y - 110f * U, dReg.width - 24f * U, 70f * U),
            "Para mexer aqui, escolha LIVRE em CÂMERA", 21f * U, CorApagado, TextAlignmentOptions.Center, !vivo);
    }

    // A caixa do painel da câmera, no meio da tela.
    private static Rect CaixaDaCamera
    {
        get
        {
            // Panel width is at most 1180U with a 24U margin each side, and height 600U, centred.
            float larg = Mathf.Min(1180f * U, W - 48f * U);
            float alt = 600f * U;
            return new Rect(Centro - larg / 2f, (H - alt) / 2f, larg, alt);
        }
    }

    // O painel da câmera (v1.24.0): o modo em cima, o mapa e as pessoas em grade, oito por linha.
    private static void DesenharPainelCamera(int atual)
    {
        ClipeEd cl = _e.P.Clipes[Mathf.Clamp(ClipeDaFerramenta, 0, _e.P.Clipes.Count - 1)];
        _camVeu.Por(new Rect(0, 0, W, H), new Color(0f, 0f, 0f, 0.72f));
        Rect cx = CaixaDaCamera;
        _camFundo.Por(cx, CorRegua);
        _camTitulo.Por(new Rect(cx.x + 90f * U, cx.y + 14f * U, cx.width - 180f * U, 56f * U),
            "QUEM A CÂMERA SEGUE?", 36f * U, Color.white, TextAlignmentOptions.Center, true);
        PorFerr(_camFechar, new Rect(cx.xMax - 88f * U, cx.y + 12f * U, 76f * U, 60f * U), "fechar");
        float meio = 310f * U, yB = cx.y + 82f * U, altB = 66f * U;
        _camSoSeguir.Por(new Rect(Centro - meio - 8f * U, yB, meio, altB),
            "SEGUIR", !_comHud, true, 24f * U);
        _camComHud.Por(new Rect(Centro + 8f * U, yB, meio, altB),
            "VISÃO COM HUD", _comHud, true, 24f * U);

        int n = Mathf.Min(PESSOAS, Palco.Lista.Count);
        int total = n + 1, cols = 8;
        // Cell 0 is LIVRE and cells 1 to n are players, eight per row. Example: 10 players give 11
        // cells and 2 rows. Row height shrinks to fit the box, capped at 190U.
        int filas = Mathf.CeilToInt(total / (float)cols);
        float y0 = yB + altB + 14f * U;
        float cw = (cx.width - 32f * U) / cols;
        float ch = Mathf.Min(190f * U, (cx.yMax - y0 - 14f * U) / filas);
        Rect Celula(int i) => new Rect(cx.x + 16f * U + (i % cols) * cw + 4f * U, y0 + (i / cols) * ch + 4f * U,
                                    cw - 8f * U, ch - 8f * U);
        PorFerr(_mapa, Celula(0), "mapa", "LIVRE", cl.Visao < 0 && cl.Seguir < 0, true, null, 24f);
        for (int i = 0; i < n; i++)
        {
            Rect m = Celula(i + 1);
            Palco.Ator ator = Palco.Lista[i];
            _pessoa[i].Por(m, "", cl.Visao == ator.Id || cl.Seguir == ator.Id, true, 14f);
            float lado = Mathf.Min(m.width, m.height) * 0.62f;
            _boneco[i].Por(new Rect(m.center.x - lado / 2f, m.y + m.height * 0.06f, lado, lado), ator);
            // O nome cortado em 12 pro cartão (v1.24.0)
            _nomePessoa[i].Por(new Rect(m.x + 2f * U, m.yMax - m.height * 0.3f, m.width - 4f * U, m.height * 0.27f),
                Textos.Limpo(ator.P.Nome, 12), 19f * U, Color.white, TextAlignmentOptions.Center, true);
        }
    }

    // Os botões de baixo, centrados numa fila de n.
    private static Rect Cel(int i, int n)
    {
        // Centres n buttons with 12U gaps, each at most 140U wide (scaled on PC) or narrower to
        // fit within W minus 160U.
        float gap = 12f * U;
        float w = Mathf.Min(140f * U * KPc, (W - 160f * U - gap * (n - 1)) / n);
        float x0 = Centro - (w * n + gap * (n - 1)) / 2f;
        float cel = 88f * U * KPc;
        return new Rect(x0 + i * (w + gap), 626f * U + (88f * U - cel) / 2f, w, cel);
    }

    private static void DesenharFerramentas(int atual, float tAqui)
    {
        // One tool row depends on the mode: speed panel, graph, "more" panel, or the main tools.
        // Delete is left out when only one clip exists.
        if (_painelVel)
        {
            int c = ClipeDaFerramenta;
            int n = _vel.Length + 2;
            for (int i = 0; i < _vel.Length; i++)
                _vel[i].Por(Cel(i, n), VELOCIDADES[i].ToString("0.##") + "x",
                    Mathf.Abs(_e.P.Clipes[c].Vel - VELOCIDADES[i]) < 0.01f, true, 24f * U);
            PorFerr(_suave, Cel(_vel.Length, n), "curva0", "SUAVE", _e.P.Clipes[c].VelSuave);
            PorFerr(_fecharVel, Cel(_vel.Length + 1, n), "ok", "PRONTO");
            return;
        }
        if (_grafico)
        {
            DesenharLinhaDoGrafico();
            return;
        }
        if (_painelMais)
        {
            PorFerr(_bGrafico, Cel(0, 5), "grafico", "GRÁFICO");
            PorFerr(_capa, Cel(1, 5), "capa", "CAPA", _e.P.CapaT >= 0f && Mathf.Abs(_e.P.CapaT - tAqui) < 0.05f);
            PorFerr(_qualidade, Cel(2, 5), "qualidade", NOMES_QUALIDADE[_qualidadeAtual]);
            PorFerr(_proporcao, Cel(3, 5), "proporcao", NOMES_PROPORCAO[_e.P.Proporcao]);
            PorFerr(_fecharMais, Cel(4, 5), "ok", "PRONTO");
            return;
        }
        bool temApagar = _e.P.Clipes.Count > 1;
        int n2 = temApagar ? 5 : 4;
        int i2 = 0;
        PorFerr(_dividir, Cel(i2++, n2), "dividir", "DIVIDIR");
        if (temApagar) PorFerr(_apagar, Cel(i2++, n2), "lixo", "APAGAR");
        PorFerr(_velocidade, Cel(i2++, n2), "velocidade", "VELOCIDADE", Mathf.Abs(_e.P.Clipes[atual].Vel - 1f) > 0.01f);
        PorFerr(_maisF, Cel(i2++, n2), "mais", "MAIS");
        PorFerr(_exportar, Cel(i2++, n2), "", "EXPORTAR", false, true, SaidaDeVideo.Icone());
    }

    // O editor de curva, no lugar das ferramentas (v1.24.0): ponto anterior/próximo,
    // cinco traçados e o ok.
    private static void DesenharLinhaDoGrafico()
    {
        // With no selected key, it shows a hint and PRONTO only. Otherwise it shows previous, the
        // five curves with the key's curve lit, next and PRONTO.
        int i = _kClipe >= 0 ? _e.P.Clipes[_kClipe].Chaves.FindIndex(c => Mathf.Abs(c.T - _kT) < 0.05f) : -1;
        if (i < 0)
        {
            Rect dica = Cel(1, 2);
            _dica.Por(new Rect(40f * U, dica.y, dica.x - 64f * U, dica.height),
                "Toque em MARCAR para criar um ponto da câmera", 24f * U, CorApagado, TextAlignmentOptions.Right, true);
            PorFerr(_fecharGrafico, dica, "ok", "PRONTO");
            return;
        }
        int n = 8, curva = _e.P.Clipes[_kClipe].Chaves[i].Curva;
        PorFerr(_kAnt, Cel(0, n), "anterior");
        for (int k = 0; k < 5; k++) PorFerr(_curva[k], Cel(k + 1, n), "curva" + k, Curvas.Nomes[k], curva == k);
        PorFerr(_kProx, Cel(6, n), "proximo");
        PorFerr(_fecharGrafico, Cel(7, n), "ok", "PRONTO");
    }

    // A régua: o passo entre as marcas cresce com o zoom da linha.
    private static void DesenharRegua()
    {
        // Uses the smallest step whose tick spacing is at least 90U. Example at U = 1 and 20 px/s:
        // 2 s gives 40 px, 5 s gives 100 px, so 5 s.
        Rect rr = Regua;
        _reguaFundo.Por(rr, CorRegua);
        float[] PASSO = { 1f, 2f, 5f, 10f, 15f, 30f, 60f, 120f, 300f, 600f };
        float passo = PASSO[PASSO.Length - 1];
        foreach (float p in PASSO)
            if (p * _pxPorS >= 90f * U) { passo = p; break; }
        // First tick: the time at the screen's left edge, floored to the step and never below 0.
        // Ticks off screen are skipped without using the pool.
        float t = Mathf.Max(0f, Mathf.Floor((_agulha - Centro / _pxPorS) / passo) * passo);   // o primeiro tick pra fora
        int i = 0;
        while (i < MARCAS && t <= _e.P.Duracao)
        {
            float x = XDe(t);
            if (x >= -40f && x <= W + 40f)
            {
                _tick[i].Por(new Rect(x, rr.y + 16 * U, 2f, rr.height - 16 * U), CorApagado);
                _rotTick[i].Por(new Rect(x + 4, rr.y, 70 * U, 18 * U),
                    Relogio(t), 14f * U, CorApagado, TextAlignmentOptions.Left, true);
                i++;
            }
            t += passo;
        }
    }

    /// <summary>
    /// Index of the selected clip in the strip, -1 for none. Handles, the outline, the tools and
    /// deletion use it.
    /// </summary>
    private static int _escolhido = -1;                  // o clipe escolhido na faixa

    // Os clipes na faixa, com as chaves, os pontos do gráfico, as mortes e reuniões e a agulha.
    private static void DesenharClipes(int atual)
    {
        // Clips are laid end to end from timeline 0. Keys, graph dots and kill and meeting markers
        // are placed by their match time inside each clip.
        ProjetoEd p = _e.P;
        Rect faixa = Faixa;
        float inicio = 0f;
        int nClipe = 0, nEvento = 0, nChave = 0, nPonto = 0;
        float brilho = _grafico ? 0.4f : 1f;
        for (int i = 0; i < p.Clipes.Count; i++)
        {
            ClipeEd cl = p.Clipes[i];
            float ini = inicio;
            float dur = cl.NaLinha;
            inicio += dur;
            // While an edge is dragged, that clip is drawn at its provisional length.
            if (_gesto == Gesto.Alca && i == _clipeDoGesto)
                dur = (_alcaDoInicio ? cl.Fim - _bordaProvisoria : _bordaProvisoria - cl.Ini) / cl.Vel;
            float x = XDe(ini);
            float larg = dur * _pxPorS;
            // Clips outside the screen are skipped. The timeline start still advances, so later
            // clips keep their position.
            if (x + larg < 0f || x > W || nClipe >= CLIPES) continue;
            Rect r = new Rect(x + 1f, faixa.y + 2f, Mathf.Max(3f, larg - 2f), faixa.height - 4f);
            if (Ui.TemBotoesDoJogo) _clipe[nClipe].UsarSprite(Ui.BotaoJogo);
            float tom = (i == atual ? 1f : 0.8f) * brilho;
            _clipe[nClipe].Por(r, Ui.TemBotoesDoJogo ? new Color(tom, tom, tom, 1f) : new Color(0.3f * tom, 0.47f * tom, 0.46f * tom, 1f));
            float xTexto = r.x + 10f * U;
            if (cl.Visao >= 0 && larg > 80f * U)
            {
                Palco.Ator a = Palco.Achar(cl.Visao);
                float ladoBoneco = 56f * U;
                if (a != null)
                {
                    _cBoneco[nClipe].Por(new Rect(xTexto, r.center.y - ladoBoneco / 2f, ladoBoneco, ladoBoneco), a);
                    xTexto += ladoBoneco + 6f * U;
                }
            }
            string texto = larg > 70f * U
                ? Relogio(cl.NaLinha) + (Mathf.Abs(cl.Vel - 1f) > 0.01f ? "  " + cl.Vel.ToString("0.##") + "x" : "")
                : "";
            _rotClipe[nClipe].Por(new Rect(xTexto, r.y, Mathf.Max(0f, r.xMax - xTexto - 6f * U), r.height),
                texto, 20f * U, Color.white, TextAlignmentOptions.Left, texto.Length > 0);
            nClipe++;
            if (i == _escolhido)
            {
                float borda = 3f;
                _contorno.Por(new Rect(r.x - borda, r.y - borda, r.width + borda * 2f, r.height + borda * 2f), Color.white);
                _alcaI.Por(new Rect(r.x - 14f * U, r.y, 14f * U, r.height), Color.white);
                _alcaF.Por(new Rect(r.xMax, r.y, 14f * U, r.height), Color.white);
            }
            foreach (ChaveEd k in cl.Chaves)
            {
                if (nChave >= CHAVES) break;
                bool mirada = i == _kClipe && Mathf.Abs(k.T - _kT) < 0.05f;
                bool arrastada = mirada && _gesto == Gesto.Chave && _mexeuChave;
                float tk = arrastada ? _kProvT : k.T;
                float yk = _grafico ? YDoZoom(arrastada ? _kProvZoom : k.Zoom) : FaixaDasChaves.center.y;
                float xk = XDe(ini + (tk - cl.Ini) / cl.Vel);
                float ladoChave = (mirada ? 26f : 20f) * U;
                _chave[nChave++].Por(new Rect(xk - ladoChave / 2f, yk - ladoChave / 2f, ladoChave, ladoChave),
                    IconesEditor.De("losangoCheio"), mirada ? Color.white : CorChave, true);
            }
            // With two or more keys, the graph samples the clip's camera zoom every 10U across the
            // visible part and draws it as dots.
            if (_grafico && cl.Chaves.Count > 1)
                for (float xp = Mathf.Max(r.x, 0f); xp < Mathf.Min(r.xMax, W) && nPonto < PONTOS; xp += 10f * U)
                {
                    float tp = cl.Ini + (xp - x) / _pxPorS * cl.Vel;
                    ProjetoEd.CameraEm(cl, tp, out float zp, out _, out _);
                    float yp = YDoZoom(zp);
                    _ponto[nPonto++].Por(new Rect(xp - 2f * U, yp - 2f * U, 4f * U, 4f * U), CorChave);
                }
            List<Ato> atos = Tocador.G != null ? Tocador.G.Atos : null;
            if (atos != null && !_grafico)
                foreach (Ato ev in atos)
                {
                    if (nEvento >= EVENTOS) break;
                    if (ev.T < cl.Ini || ev.T > cl.Fim) continue;
                    if (ev.Tipo != TipoAto.Kill && ev.Tipo != TipoAto.ReuniaoOn) continue;
                    float xe = XDe(ini + (ev.T - cl.Ini) / cl.Vel);
                    if (xe < 0f || xe > W) continue;
                    _evento[nEvento++].Por(new Rect(xe - 2f * U, faixa.y + 2f, 4f * U, 16f * U),
                        ev.Tipo == TipoAto.Kill ? CorKill : CorReuniao);
                }
        }
        _agulhaLinha.Por(new Rect(Centro - 1.5f * U, Linha.y - 4f * U, 3f * U, Linha.height + 4f * U), Color.white);
        if (_gesto == Gesto.Alca)
        {
            ClipeEd c = p.Clipes[_clipeDoGesto];
            float d = (_alcaDoInicio ? c.Fim - _bordaProvisoria : _bordaProvisoria - c.Ini) / c.Vel;
            _balao.Por(new Rect(Centro - 100f * U, faixa.y - 40f * U, 200f * U, 34f * U),
                Relogio(d) + "." + (Mathf.FloorToInt(d * 10f) % 10), 24f * U, CorChave, TextAlignmentOptions.Center, true);
        }
        if (_gesto == Gesto.Mover && _clipeDoGesto >= 0)
        {
            Vector2 m = Camada.Mouse;
            if (Ui.TemBotoesDoJogo) _erguido.UsarSprite(Ui.BotaoJogoAceso);
            _erguido.Por(new Rect(m.x - 70f * U, faixa.y - 14f * U, 140f * U, faixa.height), Ui.TemBotoesDoJogo ? Color.white : CorDestaque);
            if (_destino >= 0)
            {
                // The drop marker goes at the target clip's end when moving right and at its start
                // when moving left.
                float xd = XDe(p.InicioNaLinha(_destino) + (_destino > _clipeDoGesto ? p.Clipes[_destino].NaLinha : 0f));
                _marcaDestino.Por(new Rect(xd - 3f * U, faixa.y - 8f * U, 6f * U, faixa.height + 16f * U), CorChave);
            }
        }
    }

    // A caixa de salvar: o nome do replay e, ao lado, a capa se houver.
    private static void DesenharSalvar()
    {
        // The cover sits left of the box at 230U wide, with height from the texture's aspect; the
        // width divisor is floored at 1.
        _modalVeu.Por(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.7f));
        Rect cx = new Rect(Centro - 300f * U, H / 2f - 150f * U, 600f * U, 300f * U);
        _modalFundo.Por(cx, CorRegua);
        if (_capaTex != null)
            _capaFoto.Por(new Rect(cx.x - 250f * U, cx.y + 40f * U, 230f * U,
                230f * U * _capaTex.height / Mathf.Max(1, _capaTex.width)), _capaTex, true);
        _modalTitulo.Por(new Rect(cx.x + 30f * U, cx.y + 20f * U, cx.width - 60f * U, 44f * U),
            "SALVAR REPLAY", 30f * U, Color.white, TextAlignmentOptions.Center, true);
        _campo.Por(new Rect(cx.x + 40f * U, cx.y + 86f * U, cx.width - 80f * U, 70f * U), true, 26f * U);
        _mCancelar.Por(new Rect(cx.x + 40f * U, cx.yMax - 96f * U, 240f * U, 72f * U), "CANCELAR", false, true, 24f * U);
        _mSalvar.Por(new Rect(cx.xMax - 280f * U, cx.yMax - 96f * U, 240f * U, 72f * U), "SALVAR", true, true, 24f * U);
    }
}
