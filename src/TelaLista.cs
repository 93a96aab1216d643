/*
 * Runs the replay list screen: Abrir and Fechar switch Aberta, and while the screen is open the
 * game's menu button colliders are disabled and remembered so they can be re-enabled later. Update
 * runs every frame and polls background work first, even while the screen is closed. It then sends
 * input to the top layer only: publish box, modal, disk panel, top buttons, community detail,
 * history, scrolling, then row clicks. Every rectangle is recomputed on each read from Painel
 * through a chain of properties. On phones, Disputar picks one winning button per tap and Apertou
 * compares against that winner.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PribeTia;

// A tela da lista de replays: menu lateral + 3 abas (Histórico, Salvos, Comunidade),
// busca com filtros e rolagem.

public static partial class TelaLista
{
    /// <summary>
    /// Changed only by Abrir, Fechar and FecharParaCarregar; Update reads it to choose between
    /// watching the reserve button and running the whole screen.
    /// </summary>
    public static bool Aberta { get; private set; }

    /// <summary>
    /// A null entry counts as not publishing; otherwise CaixaPublicar decides by the entry's Id.
    /// </summary>
    static bool Publicando(Salvo? s) => s != null && CaixaPublicar.Publicando(s.Id);

    const int N_ABAS = 3;
    /// <summary>
    /// Scroll offset in pixels from the top of the list. Update clamps it to 0..(rows × Passo −
    /// list height), and it is reset to 0 on tab changes, order changes and full-screen toggles.
    /// </summary>
    static float _rolagem;
    static bool _criado;
    static Caixa _fundo, _painel, _lateral;
    static Rotulo _status, _vazio;
    static Botao _fechar, _reserva;
    /// <summary>
    /// Number of rows tested per click, starting at the first visible one; at a desktop Passo of 76
    /// this covers 912 px of list.
    /// </summary>
    const int LINHAS = 12;

    // O botão que o dedo ganhou nesta disputa (celular).
    static Botao _dedoDaCaixa;
    // Busca e filtros
    static CampoTexto _busca;
    static Botao _fPapel, _fMapa, _fRoupa;
    static Botao _fLimpar;
    static Botao _maisHist;

    const int OPCOES = 20;

    static bool _limpTxtLig;

    static Caixa _popFundo;
    static string _chaveFiltro;
    static string _refBusca, _refPapel;

    static int _leiturasLogadas;
    /// <summary>
    /// Set to now + CURTA (30 s) each time the history tab is entered.
    /// </summary>
    static float _proximaRevisao;

    static DateTime _hojeDosTextos;
    static Rotulo _lDiscoTitulo, _lDiscoTxt, _lManter, _lLimpezaTxt, _dicaTxt;
    static Botao _bLimpeza, _bMenos, _bMais, _bLimpar, _importar;
    static Retencao.PreviaLimpeza _limpTxtPrevia;
    static string _limpTxt, _limpTxtManterRot, _limpTxtBotao;
    static string _quemViuTexto;

    static Caixa _dicaFundo;

    static List<Salvo>? _salvosDosTextos;
    static Catalogo.EspacoEmDisco _espacoDoTexto;
    static bool _textoDiscoPronto;
    static float _dicaDesde;
    static Vector2 _mouseDaDica;
    const float DICA_DEMORA = 0.6f;
    static Botao _bDisco, _bPasta;
    static Caixa _discoFundo;
    static bool _discoAberto;
    static Rotulo _maisResto, _conectado;

    /// <summary>
    /// Marked volatile so a value written on a worker thread is seen by the frame loop without
    /// caching.
    /// </summary>
    static volatile string? _trabalho;
    static string? _inteiraId, _recadoGuardado;
    static bool _perguntarLimpeza, _perguntouNestaSessao;
    const string T_INTEIRA = "salvando a partida inteira";
    const string T_IMPORTAR = "importando";
    const string T_LIMPAR = "apagando partidas antigas";
    const string T_MANDAR = "preparando a partida pra mandar";

    static string? _mandandoId;
    static bool _semImportarNaVisita;
    static Botao _soComigo, _bAtualizar, _bPublicarVersao;
    static Task<string?>? _tPublicarVersao;

    // Estado
    static bool _comigo;         // "só comigo": mostra só as partidas do nome do perfil

    // Lista da comunidade
    const int COMENT = 7;
    static string? _comentarioDevolvido;
    static int _pagina;
    static int _paginaPedida;
    static Task<Comunidade.Resposta<KeyValuePair<List<ItemComunidade>, bool>>>? _tLista;
    static Task<Comunidade.Resposta<bool>>? _tLogin;
    static bool _temMais;

    static DetalheComunidade? _det;
    static Task<Comunidade.Resposta<DetalheComunidade>>? _tDet;
    static Task? _tAcao;

    static Botao? _maisCom;
    static Botao? _entrar;
    /// <summary>
    /// Limit on the community cover cache; GuardarCapa evicts the least recently stored cover once
    /// the count passes 40.
    /// </summary>
    const int MAX_CAPAS = 40;

    // Detalhe
    static Imagem? _dCapa;
    static Rotulo _dTitulo, _dAutor, _dInfo;
    static Botao _dAssistir, _dCurtir, _dApagar, _dVoltar, _dEnviar;
    static Comentario? _respondendoA;
    static Botao _dQuemViu, _dCancelarResposta;
    static Botao _dCopiarLink;
    static Botao _bAbrirLink, _bSite;
    static Task<Comunidade.Resposta<string>>? _tSite;
    static string? _idDoLink;
    static string? _linkJaAberto;
    static float _proxLeituraLink;
    static Rotulo _dRespondendo;
    static CampoTexto _dCampo;
    static int _rolComent;

    // Confirmação e estado de ocupado.
    // Enquanto outro replay está sendo lido pelo jogo, nenhum botão da lista
    // responde; a mensagem avisa em vez de o clique cair surdo.
    internal const string ESPERANDO_LEITURA = "Terminando a leitura anterior… espere uns segundos.";

    /// <summary>
    /// False right after opening the screen or a modal; Update sets it once the press is released
    /// (desktop) or a new touch goes down (phone). Clicks are ignored until then, so the press that
    /// opened something cannot also hit what lies under it.
    /// </summary>
    static bool _soltouDepoisDeAbrir;
    static bool _modal;
    static string _mTitulo, _mTexto, _mSim;
    static System.Action? _mAoSim;
    static bool _mComCampo;
    static int _mOpN;
    /// <summary>
    /// OpcaoNoModal drops any option past the second without warning.
    /// </summary>
    const int MAX_OPCOES_MODAL = 2;
    const float ARMAR_MODAL = 0.6f;
    static Caixa _mVeu, _mCaixa;
    static Rotulo _mT, _mX;
    static Botao _mBSim, _mBNao;
    static CampoTexto? _mCampo;

    /// <summary>
    /// Kinds of modal; on phones Update resets _mTipo to M_CONFIRMAR on every frame with no modal
    /// open.
    /// </summary>
    const int M_CONFIRMAR = 0, M_FOLHA = 1, M_DIAG = 2;
    static int _mTipo;
    static bool _mDone;

    static int _folhaN;
    const int FOLHA_MAX = 3;
    static Botao[] _fB;
    static Rect _caixaCelular;
    static Botao _bDiag, _bReligar, _diagFechar, _diagCopiar, _diagReligar;
    /// <summary>
    /// Hook that returns name/action pairs; null while nothing has assigned it.
    /// </summary>
    public static Func<List<KeyValuePair<string, Action>>>? OpcoesDaOficina;
    static bool _diagComReligar;
    static Rotulo _selo, _diagTxt;
    static string? _textoSelo, _textoGravadorOff, _motivoDoTexto;
    static Rect _diagArea, _areaComent;

    static DetalheComunidade? _detDoArrasto;

    // Medidas
    const float LATERAL = 250f;
    const float BARRA = 44f;
    const float RODAPE = 44f;
    const float CARTAO = 68f;
    const float VAO_CARTAO = 8f;
    const float ICONE = 38f;
    const float X_TEXTO = 74f;
    const float DATA_W = 132f;
    const float BORDA_DIREITA = 18f;
    const float CHIP_X = 36f;
    const float PX_CHIP = 17f;
    const float CURTA = 30f;
    const string SEP = "  ·  ";

    static bool _telaCheia;
    static Botao _bTelaCheia;
    static int _chipRefRoupa;
    static bool _chipsProntos;
    static int _raizAquecida;
    static string? _nomeDoConectado;
    static bool _adminDoConectado;
    static string? _textoDoVazio;
    static string? _urlConferida;
    static bool _comunidadeNoAr;
    const string SEM_ROUPA = "sem roupa";
    const string PUBLICANDO = "publicando…";
    const float PISCA_RECADO = 1.5f;
    static string? _recadoVisto;
    static DetalheComunidade? _detDosTextos;

    /// <summary>
    /// Height is 470 when Retencao is on and 330 otherwise. The panel sits 10 px right of the side
    /// column with its bottom on the disk button's bottom, but never higher than Painel.y + 12.
    /// Example: BDisco.yMax 800 and H 470 give y 330; with yMax 300 the result −170 is raised to
    /// Painel.y + 12.
    /// </summary>
    static Rect PainelDisco {
        get {
            var r = BDisco;
            float H = Retencao.Ligada ? 470 : 330;
            return new(Lateral.xMax + 10, Mathf.Max(Painel.y + 12, r.yMax - H), 420, H);
        }
    }

    // ---------- helpers ----------

    // A ponta do dedo no celular, a seta do mouse na janela.
    static Vector2 Ponteiro => Toque.Celular ? Toque.PontoDoToque : Camada.Mouse;

    /// <summary>
    /// On a phone the hit test is left to Toque.GanhaOAlvo; on a desktop it is plain containment.
    /// Each hit plays the click sound, so test a target only once per click.
    /// </summary>
    static bool Acertou(Rect r, Vector2 p) {
        bool acertou = Toque.Celular ? Toque.GanhaOAlvo(r, p) : r.Contains(p);
        if (acertou) {
            Ui.TocarClique();
        }
        return acertou;
    }

    /// <summary>
    /// On a phone this only compares b with the winner Disputar chose this frame, so it must run
    /// after Disputar; a null b never wins.
    /// </summary>
    static bool Apertou(Botao b) {
        if (!Toque.Celular) {
            return b.Clicou();
        }
        bool ganhou = b != null && ReferenceEquals(b, _dedoDaCaixa);
        if (ganhou) {
            Ui.TocarClique();
        }
        return ganhou;
    }

    // Entre os botões que o dedo alcança, ganha o que tem a ponta do dedo dentro;
    // empatando nisso, o de centro mais perto.
    static void Disputar() {
        // Cleared on every call so a winner from an earlier tap never carries over.
        _dedoDaCaixa = null;
        if (Entrada.Clique) {
            var ponto = Toque.PontoDoToque;
            bool dentroDoMelhor = false;
            float distMelhor = float.MaxValue;
            // Candidates are read once and the list is emptied at the end whether or not there was
            // a tap.
            foreach (var b in _disputa) {
                if (b == null || !b.Visivel) {
                    continue;
                }
                bool dentro = b.R.Contains(ponto);
                // A button is a candidate if the touch point is inside its rectangle or inside its
                // enlarged touch area.
                if (!dentro && !Toque.AreaDeToque(b.R).Contains(ponto)) {
                    continue;
                }
                // Squared distance is enough because only the ordering matters.
                float dist = (b.R.center - ponto).sqrMagnitude;
                // The first candidate is taken, a button containing the point replaces one that
                // only has it in its touch area, and among equals the nearer centre wins. Example:
                // A reached only by touch area at distance² 100, then B containing the point at
                // 400, gives B.
                if (_dedoDaCaixa == null || (dentro && !dentroDoMelhor) || (dentro == dentroDoMelhor && dist < distMelhor)) {
                    _dedoDaCaixa = b;
                    dentroDoMelhor = dentro;
                    distMelhor = dist;
                }
            }
        }
        _disputa.Clear();
    }

    public static void Abrir(bool cancelarPendente = true) {
        // Returning early keeps a second call from disabling colliders again and losing the first
        // snapshot.
        if (Aberta) {
            return;
        }
        Aberta = true;
        // These side calls swallow their exceptions so a failure in them never keeps the screen
        // from opening.
        try {
            PartidasDoServidor.ListaAbriu();
        } catch {
        }
        if (Plataforma.Android) {
            try {
                CompartilharNoAndroid.ApagarAntigos();
            } catch {
            }
        }
        _soltouDepoisDeAbrir = false;
        _modal = false;
        _discoAberto = false;
        if (Toque.Celular) {
            _textoSelo = null;
        }
        Controle.Status = "";
        // Defaults to true; pass false to keep the pending request in Controle.
        if (cancelarPendente) {
            Controle.CancelarPendente();
        }
        try {
            Retencao.Carregar();
            LogarErroDaLimpeza();
            // The cleanup question is armed at most once per session, and the current read count
            // is recorded when it is armed.
            if (Retencao.Ligada && !_perguntouNestaSessao) {
                _perguntouNestaSessao = true;
                _perguntarLimpeza = true;
                _perguntarDesde = Catalogo.Leituras;
            }
        } catch (Exception e) {
            Plugin.Avisar("[replay] limpeza: " + e.Message);
        }
        // The history tab reloads inside IrPara, so only the other tabs reload here, which avoids
        // a double reload.
        if (_aba != Aba.Historico) {
            Catalogo.Recarregar();
        }
        IrPara(_aba);
        // Re-enabling first matters because DesligarMenu clears its list and collects only
        // colliders that are still enabled; any left disabled from before would otherwise never
        // come back.
        ReligarMenu();
        DesligarMenu();
        Plugin.Registro.LogInfo("[replay] menu de replays aberto");
    }

    /// <summary>
    /// Unlike FecharParaCarregar, this gives the menu colliders back and cancels the read in
    /// progress.
    /// </summary>
    public static void Fechar() {
        if (!Aberta) {
            return;
        }
        Aberta = false;
        _modal = false;
        _pop = Pop.Nada;
        _discoAberto = false;
        Teclado.Foco = null;
        ReligarMenu();
        Controle.CancelarLeitura();
        LiberarCapas();
    }

    /// <summary>
    /// Leaves the menu colliders disabled and the read running; SoltarMenu gives the colliders back
    /// later.
    /// </summary>
    public static void FecharParaCarregar() {
        if (!Aberta) {
            return;
        }
        Aberta = false;
        _modal = false;
        _pop = Pop.Nada;
        _discoAberto = false;
        Teclado.Foco = null;
        LiberarCapas();
    }

    public static void SoltarMenu() {
        // Acts only when the screen is closed and some colliders are still held.
        if (Aberta || _desligados.Count == 0) {
            return;
        }
        ReligarMenu();
    }

    /// <summary>
    /// Resets scroll, detail, popup and keyboard focus so each tab opens from its top.
    /// </summary>
    static void IrPara(Aba aba) {
        _aba = aba;
        _rolagem = 0f;
        _det = null;
        _tDet = null;
        _pop = Pop.Nada;
        Teclado.Foco = null;
        // A status left by busy work is kept, so its message survives the tab change.
        if (!Controle.Ocupado) {
            Controle.Status = "";
        }
        if (aba == Aba.Historico) {
            Catalogo.Recarregar();
            _proximaRevisao = Time.unscaledTime + CURTA;
            // History imports on each visit unless _semImportarNaVisita is set; without
            // Recursos.Importar it runs ImportarAnonimas instead.
            if (!_semImportarNaVisita && Recursos.Importar) {
                Importar(false);
            }
        }
        if (aba == Aba.Historico && !Recursos.Importar) {
            ImportarAnonimas();
        }
        if (aba == Aba.Salvos) {
            // Saved covers are freed before the list is rebuilt, so entries that are gone leave no
            // textures behind.
            LiberarCapasSalvos();
            _salvos = Salvos.Listar();
            if (Recursos.Importar) {
                Importar(false);
            }
        }
        if (aba == Aba.Comunidade) {
            Comunidade.LiberarRede();
            PedirLista(false);
        }
        if (Toque.Celular) {
            _arrastoLista.Parar();
        }
    }

    /// <summary>
    /// Null textures are skipped, and a failed Destroy is swallowed so cleanup loops keep going.
    /// </summary>
    static void Destruir(Texture2D t) {
        try {
            if (t != null) {
                UnityEngine.Object.Destroy(t);
            }
        } catch {
        }
    }

    static void LiberarCapasSalvos() {
        foreach (var t in _capasSalvos.Values) {
            Destruir(t);
        }
        _capasSalvos.Clear();
        _tCapasSalvos.Clear();
    }

    static void LiberarCapas() {
        LiberarCapasSalvos();
        foreach (var t in _capasCom.Values) {
            Destruir(t);
        }
        _capasCom.Clear();
        _capaUsada.Clear();
    }

    // Guarda a capa e, passando do limite, descarta a usada há mais tempo.
    static void GuardarCapa(string id, Texture2D tex) {
        // A different texture already stored under the same id is destroyed; storing the same
        // texture again keeps it alive.
        if (_capasCom.TryGetValue(id, out var antiga) && antiga != tex) {
            Destruir(antiga);
        }
        _capasCom[id] = tex;
        _capaUsada[id] = Time.unscaledTime;
        // Evicts the entry with the smallest timestamp and never the id just stored. Example: a
        // 41st cover removes the one touched earliest, leaving 40. The null check ends the loop if
        // only the new id is left.
        while (_capasCom.Count > MAX_CAPAS) {
            string? maisVelha = null;
            float quando = float.MaxValue;
            foreach (var par in _capaUsada) {
                if (par.Key != id && par.Value < quando) {
                    quando = par.Value;
                    maisVelha = par.Key;
                }
            }
            if (maisVelha == null) {
                break;
            }
            if (_capasCom.TryGetValue(maisVelha, out var velha)) {
                Destruir(velha);
            }
            _capasCom.Remove(maisVelha);
            _capaUsada.Remove(maisVelha);
        }
    }

    /// <summary>
    /// In windowed mode buttons that BotaoMenu.FicaLigado keeps stay usable, while in full screen
    /// every button is disabled. Only colliders that were enabled are recorded, so ReligarMenu
    /// turns back on exactly those.
    /// </summary>
    static void DesligarMenu() {
        _desligados.Clear();
        try {
            foreach (var botao in UnityEngine.Object.FindObjectsOfType<PassiveButton>()) {
                if (botao == null || botao.Colliders == null) {
                    continue;
                }
                if (!_telaCheia && BotaoMenu.FicaLigado(botao)) {
                    continue;
                }
                foreach (var c in botao.Colliders) {
                    if (c != null && c.enabled) {
                        c.enabled = false;
                        _desligados.Add(c);
                    }
                }
            }
        } catch (Exception e) {
            Plugin.Avisar("[replay] desligar menu: " + e.Message);
        }
    }

    static void ReligarMenu() {
        foreach (var c in _desligados) {
            // Each collider has its own try so one destroyed object does not stop the rest from
            // being re-enabled.
            try {
                if (c != null) {
                    c.enabled = true;
                }
            } catch {
            }
        }
        _desligados.Clear();
    }

    /// <summary>
    /// Only stores the modal's content; aoSim runs later from the modal's update. Resetting
    /// _soltouDepoisDeAbrir stops the click that opened the modal from answering it.
    /// </summary>
    static void Confirmar(string titulo, string texto, string sim, System.Action aoSim, bool comCampo = false, string valorCampo = "") {
        _modal = true;
        _modalDesde = Time.unscaledTime;
        _soltouDepoisDeAbrir = false;
        _mTitulo = titulo;
        _mTexto = texto;
        _mSim = sim;
        _mAoSim = aoSim;
        _mComCampo = comCampo;
        // Options start from zero here, so OpcaoNoModal must be called after Confirmar.
        _mOpN = 0;
        if (_mCampo != null) {
            _mCampo.Texto = valorCampo ?? "";
            Teclado.Foco = comCampo ? _mCampo : null;
        }
    }

    static void OpcaoNoModal(string nome, bool valor) {
        if (_mOpN >= MAX_OPCOES_MODAL) {
            return;
        }
        _mOpNome[_mOpN] = nome;
        _mOpValor[_mOpN] = valor;
        _mOpN++;
    }

    /// <summary>
    /// On a phone in windowed mode it uses the menu window; on a phone in full screen it is centred
    /// in the safe area; on a desktop it is centred with 36 px top and bottom. Example desktop: W
    /// 1920 gives width 1520 at x 200; W 1280 gives 1220 at x 30.
    /// </summary>
    static Rect Painel {
        get {
            if (Toque.Celular && !_telaCheia && BotaoMenu.JanelaDoMenu(out var janela)) {
                return janela;
            }
            if (Toque.Celular) {
                var segura = Toque.AreaSegura;
                float w = Mathf.Min(1520, segura.width);
                return new(segura.x + (segura.width - w) / 2, segura.y, w, segura.height);
            }
            float largura = Mathf.Min(1520, Camada.W - 60);
            return new((Camada.W - largura) / 2, 36, largura, Camada.H - 72);
        }
    }

    static Rect Lateral {
        get {
            var p = Painel;
            return new(p.x + 12, p.y + 12, LATERAL, p.height - 24);
        }
    }

    /// <summary>
    /// Starts right of the side column at p.x + 286 (12 + 250 + 24) and keeps 24 px at the right.
    /// Example: p.x 200 and p.xMax 1720 give x 486 and width 1210.
    /// </summary>
    static Rect Conteudo {
        get {
            var p = Painel;
            float x = p.x + 12 + LATERAL + 24;
            return new(x, p.y + 24, p.xMax - 24 - x, p.height - 48);
        }
    }

    static float AlturaDaAba => Toque.Celular ? Mathf.Max(54, Toque.Alvo) : 54;

    static float AlturaDoPe => Toque.Celular ? Mathf.Max(48, Toque.Alvo) : 48;

    /// <summary>
    /// Desktop tabs are 54 px tall on a 62 px step; phone tabs use AlturaDaAba plus an 8 px gap.
    /// Example desktop: i = 2 puts the tab at l.y + 136.
    /// </summary>
    static Rect RetAba(int i) {
        var l = Lateral;
        if (Toque.Celular) {
            float h = AlturaDaAba;
            return new(l.x + 12, l.y + 12 + i * (h + 8), l.width - 24, h);
        }
        return new(l.x + 12, l.y + 12 + i * 62, l.width - 24, 54);
    }

    static Rect Aba1 => RetAba(0);
    static Rect Aba2 => RetAba(1);
    static Rect Aba3 => RetAba(2);

    /// <summary>
    /// Pinned 12 px above the bottom of the side column; when LateralApertada is true its width is
    /// halved so BPasta fits beside it.
    /// </summary>
    static Rect BDisco {
        get {
            var l = Lateral;
            if (Toque.Celular) {
                float h = AlturaDoPe;
                if (LateralApertada) {
                    return new(l.x + 12, l.yMax - 12 - h, (l.width - 24 - 8) / 2, h);
                }
                return new(l.x + 12, l.yMax - 12 - h, l.width - 24, h);
            }
            return new(l.x + 12, l.yMax - 12 - 48, l.width - 24, 48);
        }
    }

    static float TopoLivreDaLateral => RetAba(2).yMax + 8;

    // Sem altura pros dois botões do pé um em cima do outro: ficam lado a lado.
    static bool LateralApertada {
        get {
            var l = Lateral;
            float h = AlturaDoPe;
            // Stacking needs 12 + h + 10 + h above the column bottom; if that top would rise above
            // the space below the third tab, the buttons go side by side. Example: h 48 needs 118
            // px.
            return l.yMax - 12 - h - 10 - h < TopoLivreDaLateral;
        }
    }

    /// <summary>
    /// Either 10 px above BDisco or 8 px to its right, at the same width.
    /// </summary>
    static Rect BPasta {
        get {
            var d = BDisco;
            if (Toque.Celular) {
                float h = AlturaDoPe;
                if (LateralApertada) {
                    return new(d.xMax + 8, d.y, d.width, h);
                }
                return new(d.x, d.y - 10 - h, d.width, h);
            }
            return new(d.x, d.y - 10 - 48, d.width, 48);
        }
    }

    static Rect BFechar {
        get {
            var c = Conteudo;
            return new(c.xMax - 44, c.y, 44, 44);
        }
    }

    /// <summary>
    /// True only on a phone whose menu window exists; NaJanela means that case while not in full
    /// screen.
    /// </summary>
    static bool TemTelaCheia => Toque.Celular && BotaoMenu.JanelaDoMenu(out _);

    static bool NaJanela => TemTelaCheia && !_telaCheia;

    static Rect BTelaCheia {
        get {
            var f = BFechar;
            return new(f.x - 44 - 8, f.y, 44, 44);
        }
    }

    /// <summary>
    /// Keeps 16 px clear to the left of the leftmost button at the top right.
    /// </summary>
    static float LimiteDoTopo => TemTelaCheia ? BTelaCheia.x - 16 : BFechar.x - 16;

    static void AlternarTelaCheia() {
        _telaCheia = !_telaCheia;
        _rolagem = 0f;              // a lista pode ter ficado mais longa/curta
        ReligarMenu();              // devolve os botões do menu...
        DesligarMenu();             // ...e desliga de novo conforme o modo novo
    }

    /// <summary>
    /// Draws the icon as four corner brackets from eight bars (_cantoTela 0–7), each corner a
    /// horizontal and a vertical bar 9 px long and 3 px thick, inset 14 px. sx flips which way the
    /// bars grow from each corner point, so the icon differs between full screen and windowed.
    /// </summary>
    static void DesenharTelaCheia() {
        if (!TemTelaCheia) {
            _bTelaCheia.Esconder();
            foreach (var c in _cantoTela) {
                c.Esconder();
            }
            return;
        }
        var r = BTelaCheia;
        _bTelaCheia.Por(r, "", _telaCheia, true, 20f);
        float m = 14, t = 9, w = 3;
        float l = r.x + m, b0 = r.y + m, ri = r.xMax - m, de = r.yMax - m;
        float sx = _telaCheia ? -1 : 1;
        void Canto(int c, float x, float y, float dx, float dy) {
            _cantoTela[c].Por(new(dx * sx > 0 ? x : x - t, y - w / 2, t, w), Color.white, true);
            _cantoTela[c + 1].Por(new(x - w / 2, dy * sx > 0 ? y : y - t, w, t), Color.white, true);
        }
        Canto(0, l, b0, 1, 1);
        Canto(2, ri, b0, -1, 1);
        Canto(4, l, de, 1, -1);
        Canto(6, ri, de, -1, -1);
    }

    static Rect Reserva {
        get {
            if (Toque.Celular) {
                var segura = Toque.AreaSegura;
                return new(segura.x, segura.y, 190, Mathf.Max(56, Toque.Alvo));
            }
            return new(24, 24, 190, 56);
        }
    }

    /// <summary>
    /// 60 px are kept at the top for the search row and 44 + 12 px at the bottom for Rodape.
    /// </summary>
    static Rect Lista {
        get {
            var c = Conteudo;
            float topo = 60;
            return new(c.x, c.y + topo, c.width, c.height - topo - 44 - 12);
        }
    }

    static Rect Rodape {
        get {
            var l = Lista;
            return new(l.x, l.yMax + 12, l.width, 44);
        }
    }

    /// <summary>
    /// Rows are 68 px, or 150 px in the community tab; Passo adds an 8 px gap.
    /// </summary>
    static float AlturaLinha => _aba != Aba.Comunidade ? CARTAO : CARTAO_COM;

    static float Passo => AlturaLinha + 8;

    static int ContagemDaAba() {
        switch (_aba) {
            case Aba.Historico:
                // History shows only the first _mostrar entries even when more are loaded.
                return Math.Min(_mostrar, _hist.Count);
            case Aba.Salvos:
                return _salvos.Count;
            case Aba.AoVivo:
                return 0;
            default:
                return _itensCom.Count;
        }
    }

    /// <summary>
    /// The search box gets whatever width is left after the close button, gaps, chips and the clear
    /// button, clamped to 200..400. Example: width 1210 with three 92 px chips and no clear button
    /// gives 838, clamped to 400. Chips follow 8 px apart.
    /// </summary>
    static void RetsFiltros(out Rect busca, out Rect limpar, out Rect papel, out Rect mapa, out Rect roupa) {
        AtualizarChips();
        var c = Conteudo;
        float wPapel = LarguraChip(_chipPapel);
        float wMapa = LarguraChip(_chipMapa);
        float wRoupa = LarguraChip(_chipRoupa);
        float wLimpar = _filtro.Ativo ? 92 : 0;
        float wBusca = Mathf.Clamp(c.width - 44 - 24 - (wPapel + wMapa + wRoupa + 24 + 4) - wLimpar, 200, 400);
        float x = c.x, y = c.y;
        busca = new(x, y, wBusca, 44);
        x += wBusca + 8 + 4;
        papel = new(x, y, wPapel, 44);
        x += wPapel + 8;
        mapa = new(x, y, wMapa, 44);
        x += wMapa + 8;
        roupa = new(x, y, wRoupa, 44);
        x += wRoupa + 8;
        // A width of at least 1 keeps the clear rectangle valid even while it is hidden.
        limpar = new(x, y, Mathf.Max(1, wLimpar), 44);
    }

    /// <summary>
    /// Measured text plus 34 px padding, never narrower than 92.
    /// </summary>
    static float LarguraChip(string rotulo) => Mathf.Max(92, _reguaChip.Medir(rotulo) + 34);

    public static void Update() {
        if (Toque.Celular && !_modal) {
            _mTipo = M_CONFIRMAR;
        }
        BotaoMenu.TickTexto();
        BotaoMenu.TickVisibilidade();
        // Polling runs before the Aberta check so background tasks finish even while the screen is
        // closed.
        PollComunidade();
        PollTrabalhos();
        PollCapasSalvos();
        if (!Aberta) {
            if (_reserva != null && _reserva.Clicou()) {
                Abrir();
            }
            return;
        }
        // Leaving the game menu also closes the list.
        if (!BotaoMenu.NoMenu) {
            Fechar();
            return;
        }
        if (Toque.Celular ? Toque.Desceu : !Entrada.Segurando) {
            _soltouDepoisDeAbrir = true;
        }
        // The waiting message is removed once the work has ended; a stored message is shown only
        // then.
        if (!Controle.Ocupado && Controle.Status == ESPERANDO_LEITURA) {
            Controle.Status = "";
        }
        if (_recadoGuardado != null && !Controle.Ocupado) {
            Controle.Status = _recadoGuardado;
            _recadoGuardado = null;
        }
        // Each layer that handles the frame returns, so only the top one sees input, in this
        // order: publish box, modal, disk panel.
        if (CaixaPublicar.Aberta) {
            CaixaPublicar.Update();
            return;
        }
        // The cleanup question may open a modal here, and it is handled in this same frame just
        // below.
        if (!_modal) {
            PerguntarLimpezaSePrecisar();
        }
        if (_modal) {
            UpdateModal();
            return;
        }
        if (_discoAberto) {
            UpdateDisco();
            return;
        }

        // Menu lateral e botões do topo
        if (_soltouDepoisDeAbrir && Entrada.Clique) {
            var p = Ponteiro;
            if (Acertou(BFechar, p)) {
                Fechar();
                return;
            }
            if (TemTelaCheia && Acertou(BTelaCheia, p)) {
                AlternarTelaCheia();
                return;
            }
            if (Acertou(Aba1, p)) {
                IrPara(Aba.Historico);
                return;
            }
            if (Acertou(Aba2, p)) {
                IrPara(Aba.Salvos);
                return;
            }
            if (Acertou(Aba3, p)) {
                IrPara(Aba.Comunidade);
                return;
            }
            if (Acertou(BDisco, p)) {
                AbrirDisco();
                return;
            }
            if (Recursos.AbrirPasta && Acertou(BPasta, p)) {
                AbrirPastaDeDados();
                return;
            }
            if (Toque.Celular && CliqueDoCelular(p)) {
                return;
            }
        }

        // While a community detail is loaded or loading, it takes over the rest of the frame.
        if (_aba == Aba.Comunidade && (_det != null || _tDet != null)) {
            UpdateDetalhe();
            return;
        }

        bool digitando = Teclado.Digitando;
        // UpdateHistorico returns true when it used the frame.
        if (_aba == Aba.Historico && UpdateHistorico(digitando)) {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape) && !digitando) {
            Fechar();
            return;
        }

        // Rolagem
        float maxRolagem = Mathf.Max(0, ContagemDaAba() * Passo - Lista.height);
        float roda = Entrada.Roda;
        if (Mathf.Abs(roda) > 0.01f) {
            // Each wheel unit moves 1.2 rows, and a positive wheel value scrolls up.
            _rolagem -= roda * Passo * 1.2f;
        }
        if (!Teclado.Digitando) {
            if (Entrada.Tecla(KeyCode.DownArrow)) {
                _rolagem += Passo;
            }
            if (Entrada.Tecla(KeyCode.UpArrow)) {
                _rolagem -= Passo;
            }
        }
        // The drag controller is given the current offset, applies the finger movement and hands
        // it back before the clamp.
        if (Toque.Celular) {
            _arrastoLista.Valor = _rolagem;
            _arrastoLista.Atualizar(Lista, maxRolagem);
            _rolagem = _arrastoLista.Valor;
        }
        _rolagem = Mathf.Clamp(_rolagem, 0, maxRolagem);

        if (!_soltouDepoisDeAbrir || !Entrada.Clique) {
            return;
        }
        var ponto = Ponteiro;
        // While Controle is busy every list click is used up here, showing a notice instead.
        if (AvisarSeOcupado()) {
            return;
        }

        if (_aba == Aba.Comunidade) {
            for (int i = 0; i < 4; i++) {
                if (_ordens[i] != null && _ordens[i].Clicou()) {
                    _ordem = ORDENS[i];
                    _rolagem = 0f;
                    PedirLista(false);
                    return;
                }
            }
            if (_bPublicarVersao != null && _bPublicarVersao.Clicou()) {
                PedirPublicarVersao();
                return;
            }
            if (_bSite != null && _bSite.Clicou()) {
                // Only one site-link task runs at a time; a click while one is running falls
                // through to the checks below.
                if (_tSite == null || _tSite.IsCompleted) {
                    _tSite = Task.Run(() => Comunidade.LinkDeEntrarNoSite());
                    Controle.Status = "Abrindo o site…";
                    return;
                }
            }
            if (_bAbrirLink != null && _idDoLink != null && _bAbrirLink.Clicou()) {
                // The link id is used once: it is cleared and remembered in _linkJaAberto before
                // the detail opens.
                string id = _idDoLink;
                _linkJaAberto = id;
                _idDoLink = null;
                Plugin.Registro.LogInfo("[comunidade] abrindo o replay do link copiado");
                AbrirDetalhe(new ItemComunidade { Id = id });
                return;
            }
            if (_soComigo != null && _soComigo.Clicou()) {
                _comigo = !_comigo;
                _rolagem = 0f;
                Plugin.Registro.LogInfo("[replay] comunidade: SÓ COM VOCÊ " + (_comigo ? "ligado" : "desligado") + " (nome do perfil)");
                PedirLista(false);
                return;
            }
            if (_maisCom != null && _maisCom.Clicou()) {
                PedirLista(true);
                return;
            }
            if (_entrar != null && _entrar.Clicou()) {
                Entrar();
                return;
            }
        }

        if (_aba == Aba.Salvos && _importar != null && _importar.Clicou()) {
            Importar(true);
            return;
        }

        // Clique numa linha da lista
        int primeira = Mathf.FloorToInt(_rolagem / Passo);
        int total = ContagemDaAba();
        for (int k = 0; k < LINHAS; k++) {
            int idx = primeira + k;
            if (idx >= total) {
                break;
            }
            var linha = RetLinha(idx);
            if (Cabe(linha) && linha.Contains(ponto)) {
                CliqueNaLinha(idx, k);
                return;
            }
        }
    }

    /// <summary>
    /// Returns true while busy. During a read it sets the waiting message if it is not already
    /// shown; otherwise it sets it only when the status is empty, so other busy messages are kept.
    /// The notice flashes on every blocked click.
    /// </summary>
    static bool AvisarSeOcupado() {
        if (!Controle.Ocupado) {
            return false;
        }
        bool avisar = Controle.Lendo
            ? Controle.Status != ESPERANDO_LEITURA
            : string.IsNullOrEmpty(Controle.Status);
        if (avisar) {
            Controle.Status = ESPERANDO_LEITURA;
            Plugin.Registro.LogInfo("[replay] lista: clique ignorado — a leitura anterior ainda está terminando");
        }
        PiscarRecado();
        return true;
    }

    /// <summary>
    /// A row's top is the list top plus idx × Passo minus the scroll offset.
    /// </summary>
    static Rect RetLinha(int idx) {
        var l = Lista;
        return new(l.x, l.y + idx * Passo - _rolagem, l.width, AlturaLinha);
    }

    // A linha está inteira dentro da área da lista.
    static bool Cabe(Rect r) => r.y >= Lista.y - 1 && r.yMax <= Lista.yMax + 1;

    static string[]? _diagCru;     // as linhas do texto do diagnóstico pra desenhar
    static bool _diagCopiado;      // se o texto do diagnóstico já foi copiado
    const float CARTAO_COM = 150f; // cartão da lista da comunidade
}
