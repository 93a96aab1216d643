/*
 * Draws the replay overlay on top of the map each frame and turns mouse, touch and keys into
 * replay commands. The parts are the bottom timeline bar with its event marks, the options,
 * highlights, shortcut and filter panels, the selected person's card, the meeting panel and the
 * free-camera zoom buttons. Update handles input and Desenhar draws. Desenhar rebuilds the
 * rectangles (_areasUi, _pjCelula, _dLinhaR, _replayR and others) that the next Update uses for
 * hit tests, so a click is always tested against what was drawn in the previous frame. The
 * timeline marks, F9 markers, highlights and statistics are built once per recording and cached by
 * reference to the current Gravacao. The slow parts run on pool threads and are picked up by later
 * frames. Esquecer clears all of this state when the replay closes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using TMPro;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// A tela em cima do mapa durante o replay: barra do vídeo, opções, a
    /// visão da pessoa, o filtro "De quem?", os destaques e os atalhos —
    /// tudo proporcional ao tamanho da janela.
    /// </summary>
    public static class TelaReplay
    {
        /// <summary>
        /// Toggled only by the PULAR REUNIÕES row of the options panel. This file never reads it,
        /// so it is exposed for the playback code to consult.
        /// </summary>
        public static bool PularReunioes;

        /// <summary>
        /// True from the press on the timeline until release; while set, the needle follows the
        /// pointer and wheel, zoom buttons and panel scrolling are ignored.
        /// </summary>
        private static bool _arrastando;
        /// <summary>
        /// Recording time under the pointer during a timeline drag, recomputed every frame from the
        /// pointer x.
        /// </summary>
        private static float _agulhaArrasto;
        /// <summary>
        /// Next unscaledTime at which Desenhar may call Palco.EsconderPecasDoFreeplay again, which
        /// limits that call to once per second.
        /// </summary>
        private static float _proximoHud;
        /// <summary>
        /// Set once a timeline drag has moved at least LimiarDaLinha away from the press point.
        /// From then on the world follows the needle through Tocador.Arrastar, and only
        /// Tocador.SoltarArrasto ends it.
        /// </summary>
        private static bool _arrastoAoVivo;
        private static bool _avisouArrastoAoVivo;
        /// <summary>
        /// True while a two-finger pinch that began on the timeline is zooming the line; cleared
        /// when the fingers lift.
        /// </summary>
        private static bool _pincaNaLinha;
        /// <summary>
        /// Olhos.SemNomes as it was before clean capture was turned on, restored when it is turned
        /// off or the replay closes.
        /// </summary>
        private static bool _semNomesAntes;
        private static bool _semContornoAntes;
        /// <summary>
        /// unscaledTime until which the CAPTURA LIMPA hint is still drawn; its last 0.4 s fade out.
        /// </summary>
        private static float _dicaLimpaAte;
        private static bool _criado;
        /// <summary>
        /// The recording _marcasDados was built from; set to null to force MontarMarcas to rebuild.
        /// </summary>
        private static Gravacao _marcasDe;
        /// <summary>
        /// Recording whose statistics were requested; compared by reference, so loading another
        /// recording restarts the calculation.
        /// </summary>
        private static Gravacao _estDe;
        /// <summary>
        /// Result of the background statistics calculation. It is volatile because a pool thread
        /// writes it and the main thread reads it.
        /// </summary>
        private static volatile EstatisticaPartida _est;

        /// <summary>
        /// Read by code outside this class so that a pinch already zooming the timeline is not also
        /// applied to the world camera.
        /// </summary>
        public static bool PincaNaLinhaAtiva
        {
            get { return _pincaNaLinha; }
        }

        /// Desligada; a assinatura fica pros outros chamadores.
        public static void Flash(string texto) { }

        /// Nome vermelho LIGADO (configuração) E o replay permitir (quem
        /// salvou pode ter escondido).
        public static bool Revelar
        {
            // When no recording is loaded, only the user setting counts. Otherwise both the
            // setting and the recording's own NomesVermelhos flag must be on.
            get { return Configuracao.NomesVermelhos && (Tocador.G == null || Tocador.G.NomesVermelhos); }
        }

        /// <summary>
        /// Toggled by clicking empty map space. It hides the replay UI but, unlike CapturaLimpa,
        /// keeps names and outlines and still allows a floating person card.
        /// </summary>
        public static bool InterfaceEscondida { get; private set; }

        /// ESCONDE TUDO que o replay desenha (botões, barra, nomes, contorno,
        /// engrenagem/mapa, botão REPLAY) pra gravar um vídeo sem interface.
        /// A tecla H alterna.
        public static bool CapturaLimpa { get; private set; }

        /// A interface do replay só aparece sem captura limpa, sem editor
        /// aberto e sem a interface escondida.
        private static bool InterfaceVisivel
        {
            // Every draw of bar, lists and filters and every click routed to them depends on this;
            // any one of the five conditions hides the whole interactive layer.
            get { return !InterfaceEscondida && !CapturaLimpa && !Salvar.EditandoCapa && !Salvar.PreviaAtiva && !TelaEditor.Aberto; }
        }

        /// <summary>
        /// The layer holding every box, label and button made here, exposed so other screens can
        /// place themselves relative to it.
        /// </summary>
        public static Camada CamadaTela
        {
            get { return _c; }
        }

        /// <summary>
        /// Width of the layer in its own units. Every rectangle in this class is in these units,
        /// and screen pixels are divided by _c.E to reach them.
        /// </summary>
        private static float W
        {
            get { return _c.Largura; }
        }

        private static float H
        {
            get { return _c.Altura; }
        }

        /// <summary>
        /// The first read after the recording changes starts Estatisticas.Calcular on a pool thread
        /// and returns null. Later reads return the result once the worker has stored it. The
        /// worker stores it only if _estDe still points at the same recording, so a slow result for
        /// an old recording never replaces the new one. A calculation that throws leaves the value
        /// null for good, because _estDe already matches and no new task is started.
        /// </summary>
        public static EstatisticaPartida EstatisticasDaPartida
        {
            get
            {
                Gravacao g = Tocador.G;
                if (g == null)
                {
                    return null;
                }
                if (!object.ReferenceEquals(_estDe, g))
                {
                    // The recording is marked as requested before the task starts, so reads in the
                    // following frames do not queue a second calculation.
                    _estDe = g;
                    _est = null;
                    Gravacao gg = g;
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            EstatisticaPartida e = Estatisticas.Calcular(gg);
                            // Só grava se a gravação da tela ainda é a mesma.
                            if (object.ReferenceEquals(_estDe, gg))
                            {
                                _est = e;
                            }
                        }
                        catch { /* sem estatística: fica null */ }
                    });
                }
                // Null while the worker is still running, and stays null if it failed.
                return _est;
            }
        }

        /// <summary>
        /// Bar frame pieces: border, body, translucent line background, green progress strip and
        /// the white needle. Criar makes them once; DesenharBarra repositions them every frame.
        /// </summary>
        private static Caixa _barraBorda;
        private static Caixa _barra;
        private static Caixa _linhaFundo;
        private static Caixa _linhaProgresso;
        private static Caixa _agulha;

        /// <summary>Barrinha do zoom: a parte do clipe que a linha está
        /// mostrando.</summary>
        private static Caixa _mapaZoom;
        /// <summary>
        /// Bright segment drawn on the zoom track, sized to DurJanela and placed at _janIni as
        /// fractions of the whole clip.
        /// </summary>
        private static Caixa _mapaJanela;

        /// Uma caixa por marca, todas numa reserva só; o que passar do teto
        /// fica sem marca na linha.
        private static ReservaDeOrdem _reservaMarcas;
        /// <summary>
        /// Limit on mark boxes. MontarMarcas drops whole kinds of marks before cutting the list to
        /// this size.
        /// </summary>
        private const int MAX_MARCAS = 1500;
        private static bool _avisouMarcas;

        /// <summary>
        /// Current time and total clip length next to the buttons; _dicaAgulha is the time bubble
        /// above the needle while hovering or dragging.
        /// </summary>
        private static Rotulo _tempo;
        private static Rotulo _dicaAgulha;

        /// <summary>
        /// Bottom bar buttons, left to right: back, previous event, play, next event, forward,
        /// frame back, frame forward and speed. The right side holds help, MARCAS, author camera,
        /// free camera, minimize, ZOOM reset and EDITAR.
        /// </summary>
        private static Botao _bV10;
        private static Botao _bEvAnt;
        private static Botao _bPlay;
        private static Botao _bEvProx;
        private static Botao _bA10;
        private static Botao _bQAnt;
        private static Botao _bQProx;
        private static Botao _bVel;
        private static Botao _bAjuda;
        private static Botao _bMarcas;
        private static Botao _bAutor;
        private static Botao _bModo;
        private static Botao _bMinimizar;
        private static Botao _bZoom;
        private static Botao _bSalvar;
        private static Botao _bZoomMais;          // zoom da câmera livre:
        private static Botao _bZoomMenos;         // + − e MAPA, na direita
        private static Botao _bZoomMapa;
        private static Icone _iZoomMais;
        private static Icone _iZoomMenos;
        private static int _zoomSegurado;         // -1 ou +1, o botão apertado
        private static int _teclaZoom;            // -1 ou +1, a tecla = e -
        private static float _zoomSeguradoDesde;
        private static float _teclaZoomDesde;
        private static bool _zoomAndouSegurando;  // apertou e segurou
                                                  // (toque): não conta o solto
        private static bool _avisouZoomBotao;

        // Cartão da pessoa selecionada na tela.
        private static Rect _cartaoR;

        private static Icone _iEvAnt;
        private static Icone _iPlay;
        private static Icone _iEvProx;
        private static Icone _iQAnt;
        private static Icone _iQProx;
        private static Icone _iMarcas;
        private static Icone _iMinimizar;

        /// Faixinha de cima quando a reunião minimiza a barra.
        private static Caixa _fxBorda;
        private static Caixa _fxFundo;
        private static Botao _fxPlay;
        private static Botao _fxAbrir;
        private static Icone _fxIPlay;
        private static Icone _fxIAbrir;
        private static Rotulo _fxTempo;

        // Cartão da pessoa escolhida.
        private const int MAX_LINHAS_CARTAO = 6;
        private static Caixa _cBorda;
        private static Caixa _cFundo;
        private static Caixa _cFaixa;
        private static Rotulo _cTitulo;
        private static Rotulo _cSub;
        /// <summary>
        /// Fixed pool of card lines; only as many as Recargas.De returns, capped at
        /// MAX_LINHAS_CARTAO, are drawn.
        /// </summary>
        private static readonly Rotulo[] _cLinha = new Rotulo[MAX_LINHAS_CARTAO];
        private static Rotulo _cNumeros;
        private static Rotulo _cViu;
        private static Botao _bVerVisao;
        private static Botao _bSeguir;
        private static Botao _bHud;
        private static Botao _bFecharSel;
        private static Icone _iFecharSel;

        // Painel da reunião (falas e votos) e o ACABAR VOTAÇÃO.
        private const int MAX_LINHAS_REUNIAO = 12;
        private static Caixa _rFundo;
        private static Caixa _rFaixa;
        private static Rotulo _rTitulo;
        /// <summary>
        /// Meeting panel lines. At most six speeches and then votes fill the twelve slots.
        /// </summary>
        private static readonly Rotulo[] _rLinha = new Rotulo[MAX_LINHAS_REUNIAO];
        private static Botao _bPularReuniao;
        private static Botao _bAcabar;

        // Aviso do palco no centro de cima.
        private static Caixa _avisoFundo;
        private static Rotulo _aviso;

        // "De quem?" — o jogador clicado vira filtro das marcas da linha do
        // tempo. A grade é por colunas pela largura da tela.
        private const int MAX_CEL = 60;
        private static Caixa _pjBorda;
        private static Caixa _pjFundo;
        private static Rotulo _pjTitulo;
        private static Rotulo _pjTituloJog;
        private static readonly Caixa[] _pjLinha = new Caixa[MAX_CEL];
        private static readonly Caixa[] _pjCor = new Caixa[MAX_CEL];
        private static readonly Rotulo[] _pjNome = new Rotulo[MAX_CEL];
        /// <summary>
        /// Cell rectangles and player ids from the last DesenharFiltros, index for index; Update
        /// finds the clicked cell here and toggles that id in _filtroJog.
        /// </summary>
        private static readonly Rect[] _pjCelula = new Rect[MAX_CEL];
        private static readonly int[] _pjId = new int[MAX_CEL];
        private static Botao _pjTodos;
        private static Rect _pjR;
        /// <summary>
        /// Whether the MARCAS filter panel is open; _pjRolagem is the index of the first visible
        /// grid row, clamped when the panel is drawn.
        /// </summary>
        private static bool _painelJogAberto;
        private static int _pjRolagem;

        // Dica em cima da linha do tempo.
        private static Caixa _dicaFundo;
        private static Rotulo _dicaTxt;

        // Painel de DESTAQUES da partida. O cálculo custa, por isso roda numa
        // thread do pool na primeira vez que o painel abre e depois fica
        // guardado por gravação.
        private const int MAX_DEST = 8;
        private static Caixa _dBorda;
        private static Caixa _dFundo;
        private static Rotulo _dTitulo;
        private static Rotulo _dVazio;
        private static Botao _dFechar;
        private static Icone _dIFechar;
        /// <summary>
        /// Pools for at most MAX_DEST visible highlight rows. _dLinhaR and _dIdx store each row's
        /// rectangle and its index into _destaques for the click handler, and -1 marks an empty
        /// slot.
        /// </summary>
        private static readonly Caixa[] _dLinha = new Caixa[MAX_DEST];
        private static readonly Icone[] _dEstrela = new Icone[MAX_DEST];
        private static readonly Rotulo[] _dNome = new Rotulo[MAX_DEST];
        private static readonly Rotulo[] _dDetalhe = new Rotulo[MAX_DEST];
        private static readonly Rotulo[] _dTempo = new Rotulo[MAX_DEST];
        private static readonly Botao[] _dSalvar = new Botao[MAX_DEST];
        private static readonly Rect[] _dLinhaR = new Rect[MAX_DEST];
        private static readonly int[] _dIdx = new int[MAX_DEST];
        private static Rect _dR;

        // Painel de OPÇÕES (abre pelo botão REPLAY).
        private static Caixa _oBorda;
        private static Caixa _oFundo;
        private static Rotulo _oTitulo;
        private static Botao _oFechar;
        private static Icone _oIFechar;
        /// <summary>
        /// Must equal the number of Op members; _op is indexed by (int)Op, so the enum order is
        /// also the row order in the panel.
        /// </summary>
        private const int OPCOES = 15;
        private enum Op
        {
            SalvarMomento, SalvarInteira, AjustarUltimo, NomeVermelho, Fantasmas, HudPessoa,
            SimularTarefas, ChatAberto, PularReunioes, CapturaLimpa, Destaques, FotoBonecos,
            Tamanho, Atalhos, Sair
        }
        /// <summary>
        /// One row object per Op, created in Criar; rows that OpcaoNaTela rejects are hidden and
        /// leave no gap.
        /// </summary>
        private static readonly LinhaDeOpcao[] _op = new LinhaDeOpcao[OPCOES];
        private static Rect _oR;

        // Botão REPLAY (abre as opções).
        private static Icone _iReplay;
        private static Botao _bReplayReserva;
        private static Caixa _replayRealce;
        private static Rotulo _replayDica;

        /// <summary>
        /// Option rows whose state lives outside this class. When Existe is false the row is drawn
        /// greyed with "em breve", and a click only flips Valor.
        /// </summary>
        private static readonly OpcaoDeFora _simularTarefas = new OpcaoDeFora(
            "SIMULAR TAREFAS DOS OUTROS",
            new[] { "TelaDaPessoa", "HudPessoa", "Olhos", "CameraDoMundo" },
            new[] { "SimularTarefas", "SimularTarefasDosOutros" });

        private static readonly OpcaoDeFora _chatAberto = new OpcaoDeFora(
            "CHAT ABERTO",
            new[] { "ReuniaoNativa", "Tocador", "ChatDoReplay", "Sons" },
            new[] { "ChatAberto", "ChatSempreAberto", "MostrarChat" });

        /// <summary>
        /// Where the REPLAY button was drawn last frame; a click inside it opens or closes the
        /// options before any other click handling.
        /// </summary>
        private static Rect _replayR;

        // Folha dos ATALHOS: um véu que pega o clique e o painel por cima.
        private static Caixa _aVeu;
        private static Caixa _aBorda;
        private static Caixa _aFundo;
        private static Rotulo _aTitulo;
        private static Rotulo _aTexto;

        // Aviso da captura limpa.
        private static Caixa _limpaFundo;
        private static Rotulo _limpaTxt;

        // Replay travado e o fim do replay: "Assistir de novo" volta pro
        // começo tocando.
        private static Caixa _fimBorda;
        private static Caixa _fimFundo;
        private static Rotulo _fimTitulo;
        private static Botao _bDeNovo;
        private static Botao _bSairFim;
        private static Botao _bDestravar;
        private static Botao _bDestravarFim;
        /// <summary>
        /// Last mouse position that counted as a move in the locked replay. The -99 start makes
        /// unscaledTime minus it larger than 2.5 s, so DESTRAVAR starts hidden.
        /// </summary>
        private static Vector3 _mouseTravado;
        private static float _mouseMexeuEm = -99f;

        /// <summary>
        /// _opcoesAntes is the options-open state PausaDasOpcoes saw last. _pausouNasOpcoes records
        /// that opening the panel is what paused playback, so closing it may resume.
        /// </summary>
        private static bool _opcoesAntes;
        private static bool _pausouNasOpcoes;
        private static bool _opcoesAbertas;
        private static bool _destaquesAbertos;
        private static bool _ajudaAberta;
        private static bool _barraNaReuniao;

        // Marcas da linha do tempo.
        private const int TIPOS = 6;
        /// <summary>
        /// Mark nearest to the press on the timeline. A release within LimiarDaLinha of _xNoClique
        /// jumps to this mark instead of to the raw pointer time.
        /// </summary>
        private static Marca _marcaNoClique;
        private static float _xNoClique;
        /// <summary>
        /// Seconds before an event where a mark jump lands, so the lead-up is visible. A kill at
        /// clip 1:00 jumps to 0:58.
        /// </summary>
        private const float ANTES_DO_EVENTO = 2f;
        /// <summary>
        /// _dicaN is the tooltip's line count for this frame (0 means no tooltip). _dicaNGuardado
        /// keeps the count of the cached text, and _dicaMx is the pointer x the tooltip sort
        /// compares against.
        /// </summary>
        private static int _dicaN;
        private static float _dicaLargura;
        private static int _dicaNGuardado;
        private static float _dicaMx;
        private static float _dicaX;
        /// <summary>
        /// Desktop bar height; on phones AlturaBarra grows past this to fit finger-sized controls.
        /// </summary>
        private const float ALTURA_BARRA = 128f;
        private const float MARGEM = 16f;
        private const float _reservaAoVivo = 0f;
        /// <summary>
        /// Rectangle of the meeting strip last frame; DesenharCentro uses it to tell whether the
        /// game's ACABAR VOTAÇÃO is covered.
        /// </summary>
        private static Rect _faixaR;
        private static string _tempoTxt;
        /// <summary>
        /// Clip second at the left edge of the timeline window; always 0 while _zoom is 1.
        /// </summary>
        private static float _janIni;
        /// <summary>
        /// Whether a game meeting screen was open at the last AcompanharReuniao check. While true,
        /// the bar shrinks to the top strip unless _barraNaReuniao is set.
        /// </summary>
        private static bool _reuniaoNaTela;
        /// <summary>
        /// Set when a meeting opens during drawing with a live drag in progress, so the drag is
        /// released at the start of the next Update instead of in the middle of drawing.
        /// </summary>
        private static bool _largarNoUpdate;
        /// <summary>
        /// Largest scroll offsets in screen pixels for the phone drag scrolling of the filter and
        /// highlight panels, set while those panels are drawn.
        /// </summary>
        private static float _maxRolFiltros;
        private static float _maxRolDestaques;

        // SAIR DO REPLAY? (celular: o VOLTAR pergunta antes de fechar).
        private static bool _sairAberto;
        private static Caixa _sVeu;
        private static Caixa _sBorda;
        private static Caixa _sFundo;
        private static Rotulo _sTitulo;
        private static Rotulo _sTexto;
        private static Botao _bSairSim;
        private static Botao _bSairNao;
        private static Rect _sR;

        private static int _passosAvisados;  // avisos: a tecla ] AUTO-REPETE

        // Destaques calculados (invalida quando troca a gravação da tela).
        private static Gravacao _destDe;
        /// <summary>
        /// Pending highlight calculation; PollDestaques moves its result into _destaques and clears
        /// it.
        /// </summary>
        private static System.Threading.Tasks.Task<System.Collections.Generic.List<Destaque>> _tDestaques;
        private static System.Collections.Generic.List<Destaque> _destaques;
        private static int _destRol;   // índice do 1º destaque na tela

        /// <summary>
        /// Phone only: whether DESTRAVAR was already visible when the finger went down, so the
        /// first tap only reveals the button.
        /// </summary>
        private static bool _destravarJaEstava;
        /// <summary>
        /// unscaledTime until which a second M press in the locked replay unlocks and saves; after
        /// that, M only shows the preview again.
        /// </summary>
        private static float _mTravadoAte;
        private static bool _avisouSalvarSemLugar;
        private static bool _anotouAvisoTravado;
        private static Gravacao _marcDe;
        private static volatile System.Collections.Generic.List<Ato> _marcadoresLidos;  // marcadores F9 do filme (no .sp: campos do próprio Ato)
        private static bool _marcadoresAplicados;  // a lista virou marcas da barra
        private static string _marcadoresDeOnde;   // anotado no log
        private static string _resumoDasMarcas;
        private static float _replayTam;
        private static bool _anotouReplay;
        private static string _pjTituloTxt;
        private static bool _anotouCartaoTarefas;
        private static float _numerosAte;
        private static float _viuAte;
        private static Ato _viuKill;
        private static bool _anotouAcabarNaBarra;
        private static string _avisoMedido;
        private static float _avisoMedidoW;

        /// <summary>
        /// Shortcut sheet text with TextMeshPro rich text tags, drawn as-is by DesenharAjuda.
        /// </summary>
        private const string ATALHOS = "<b>Espaço</b>   play / pausa\n<b>Setas esquerda/direita</b>   5 s pra trás / pra frente\n<b>Setas cima/baixo</b>   velocidade\n<b>,  .</b>   evento anterior / próximo (marcas da linha do tempo)\n<b>[  ]</b>   um pouquinho (0,1 s) pra trás / pra frente\n<b>H</b>   captura limpa (some tudo do replay)\n<b>?</b>   estes atalhos\n<b>M</b>   salvar o momento (o que você acabou de ver)\n<b>Shift, arrastando [ ou ] no AJUSTAR</b>   não grudar nas kills\n<b>Esc</b>   fecha o que está por cima · no AJUSTAR, guarda as mudanças (como o PRONTO)\n<b>Roda em cima da linha do tempo</b>   zoom na linha\n<b>Clique no mapa</b>   esconde / mostra os controles\n<b>Clique num boneco</b>   seleciona · <b>2º clique na lista</b>   VER VISÃO\n<b>Câmera livre</b>   arrastar ou WASD move, roda = zoom\n<b>=  -</b>   aproxima / afasta a câmera livre (botões + − e MAPA na direita)\n<color=#8a90a0>Digitando (nome do momento ou chat do jogo) nenhuma tecla dispara.</color>";

        /// <summary>
        /// Selection as it stood at the end of the previous Desenhar. A click on empty map with a
        /// selection in free camera is treated as a deselect, not as a show/hide toggle.
        /// </summary>
        private static int _selQuadroAnterior = -1;
        /// <summary>
        /// One delegate instance kept so Update can assign it to Olhos.AoClicarNoVazio every frame
        /// and Esquecer can remove it only if it is still this one.
        /// </summary>
        private static readonly System.Action _aoClicarNoVazio = AoClicarNoVazio;
        /// <summary>
        /// The layer's Escala comes from Nativo.EscalaDaInterface; _c.E is the factor between
        /// screen pixels and the layer units used everywhere here.
        /// </summary>
        private static readonly Camada _c = new Camada("replay", 700, false) { Escala = Nativo.EscalaDaInterface, NascerEmOrdem = true };
        /// <summary>
        /// Every rectangle drawn in the frame that should swallow clicks. It is cleared at the
        /// start of Desenhar and read by MouseNaInterface until the next Desenhar.
        /// </summary>
        private static readonly List<Rect> _areasUi = new List<Rect>();
        /// <summary>
        /// Mark boxes parallel to _marcasDados: box i shows mark i. The pool only grows, up to
        /// MAX_MARCAS.
        /// </summary>
        private static readonly List<Caixa> _marcas = new List<Caixa>();
        private static readonly Caixa[] _chipFundo = new Caixa[TIPOS];
        private static readonly Caixa[] _chipCor = new Caixa[TIPOS];
        private static readonly Rotulo[] _chipTxt = new Rotulo[TIPOS];
        private static readonly Rect[] _chipR = new Rect[TIPOS];
        /// <summary>
        /// Names and colours of the mark kinds, indexed by (int)TipoMarca.
        /// </summary>
        private static readonly string[] NOMES_TIPO = { "KILLS", "REUNIÕES", "SABOTAGENS", "DUTOS", "HABILIDADES", "MARCADORES" };
        private static readonly Color[] CORES_TIPO =
        {
            new Color(1f, 0.33f, 0.33f), new Color(0.98f, 0.8f, 0.18f), new Color(0.71f, 0.55f, 1f),
            new Color(0.22f, 0.74f, 0.97f), new Color(0.29f, 0.87f, 0.5f), new Color(0.55f, 0.97f, 1f)
        };
        /// <summary>
        /// Sort key for _marcasDados, indexed by TipoMarca. Marks end up ordered reunião,
        /// sabotagem, duto, habilidade, kill, marcador, and by start time within a kind.
        /// </summary>
        private static readonly int[] PRIORIDADE_DESENHO = { 4, 0, 1, 2, 3, 5 };
        /// <summary>
        /// Tooltip and hit priority, indexed by TipoMarca: kill, marcador, reunião, sabotagem,
        /// habilidade, duto. A lower number is listed first and wins near-ties in MarcaNoPonto.
        /// </summary>
        private static readonly int[] PRIORIDADE_DICA = { 0, 2, 3, 5, 4, 1 };
        private static readonly List<Marca> _marcasDados = new List<Marca>();
        private static readonly bool[] _filtroTipo = { true, true, true, true, true, true };
        private static readonly int[] _contaTipo = new int[TIPOS];
        /// <summary>
        /// Player ids chosen in the "De quem?" grid. When empty there is no player filter;
        /// otherwise a mark must involve at least one of them.
        /// </summary>
        private static readonly HashSet<int> _filtroJog = new HashSet<int>();
        private static string _dicaTexto = "";
        /// <summary>
        /// Hash of the marks and mode behind the cached tooltip text. long.MinValue forces a
        /// rebuild and is set whenever marks, zoom or window change.
        /// </summary>
        private static long _dicaChave = long.MinValue;
        private static readonly List<Marca> _dicaAchadas = new List<Marca>();
        private static readonly System.Text.StringBuilder _dicaSb = new System.Text.StringBuilder();
        /// <summary>
        /// Sorts tooltip marks by kind priority, then by distance of their X0 from _dicaMx.
        /// MontarDica sets that static before sorting because a comparison delegate takes no extra
        /// argument.
        /// </summary>
        private static readonly System.Comparison<Marca> _ordemDaDica = (a, b) =>
        {
            int c = PRIORIDADE_DICA[(int)a.Tipo].CompareTo(PRIORIDADE_DICA[(int)b.Tipo]);
            if (c == 0)
            {
                return Mathf.Abs(a.X0 - _dicaMx).CompareTo(Mathf.Abs(b.X0 - _dicaMx));
            }
            return c;
        };
        /// <summary>
        /// Starting bar rectangle for a 1920×1080 layer; CalcularBarra replaces it on every drawn
        /// frame.
        /// </summary>
        private static Rect _barraR = new Rect(16f, 936f, 1888f, 128f);
        private static readonly float[] _larguraChip = new float[TIPOS];
        private static int _tempoChave = int.MinValue;
        /// <summary>
        /// Timeline zoom: 1 shows the whole clip, and 4 shows a quarter of it in a window starting
        /// at _janIni.
        /// </summary>
        private static float _zoom = 1f;
        /// <summary>
        /// Names already logged: game buttons under a click, and screen-sized colliders that were
        /// ignored. Each is logged only once per replay.
        /// </summary>
        private static readonly HashSet<string> _botoesAnotados = new HashSet<string>();
        /// <summary>
        /// Id of the person whose card stays visible while the interface is hidden, or -1. The card
        /// is dropped when the selection changes or the interface returns.
        /// </summary>
        private static int _cartaoSoltoDe = -1;
        private static readonly Rolagem _rolFiltros = new Rolagem();
        private static readonly Rolagem _rolDestaques = new Rolagem();
        /// <summary>
        /// Screen pixels per scroll row for phone dragging, replaced when the panels are drawn with
        /// the row height times _c.E.
        /// </summary>
        private static float _passoRolFiltros = 46f;
        private static float _passoRolDestaques = 76f;
        /// <summary>
        /// Smoothed top-left of the REPLAY button in screen pixels; the negative x tells
        /// DesenharBotaoReplay to place it directly without gliding.
        /// </summary>
        private static Vector2 _replayPos = new Vector2(-1f, -1f);
        /// <summary>
        /// Caches for the filter title, the card numbers and the "who saw" text. The MinValue keys
        /// force the first build.
        /// </summary>
        private static int _pjTituloChave = int.MinValue;
        private static int _numerosDe = int.MinValue;
        private static int _viuDe = int.MinValue;
        private static string _numerosTxt = "";
        private static string _viuTxt = "";
        private static int _avisoLinhas = 1;

        /// <summary>
        /// One event on the timeline. T0 and T1 are recording times; T1 is never below T0. Faixa
        /// marks draw as bands from T0 to T1, others as ticks at T0. Texto is shown with names on
        /// and TextoAnonimo with names off; a null TextoAnonimo hides the mark while names are off.
        /// Quem lists every involved player id and QuemPublico only those whose part is public, and
        /// the player filter picks the list by the same mode. X0, X1 and Visivel are written by
        /// DesenharMarcas and read by hit tests and tooltips until the next draw.
        /// </summary>
        private sealed class Marca
        {
            public TipoMarca Tipo;
            public float T0;
            public float T1;
            public bool Faixa;
            public string Texto;
            public string TextoAnonimo;
            public bool DeQuemGravou;
            public int Indice;
            public float X0;
            public float X1;
            public bool Visivel;
            public readonly List<int> Quem = new List<int>();
            public readonly List<int> QuemPublico = new List<int>();
        }

        /// <summary>
        /// Order must match NOMES_TIPO, CORES_TIPO, the priority arrays and _filtroTipo, which are
        /// all indexed by (int)TipoMarca.
        /// </summary>
        private enum TipoMarca
        {
            Kill, Reuniao, Sabotagem, Duto, Habilidade, Marcador
        }

        // ------------------------------------------------------------- //
        // Geometria da barra
        // ------------------------------------------------------------- //

        private static Rect Barra
        {
            // The bar rectangle computed by CalcularBarra for the current frame.
            get { return _barraR; }
        }

        /// <summary>
        /// The track inside the bar: inset 22 units on each side, 26 units tall. On phones it sits
        /// lower so its touch target fits above the buttons.
        /// </summary>
        private static Rect Linha
        {
            get
            {
                Rect b = _barraR;
                return new Rect(b.x + 22f, b.y + (Toque.Celular ? YLinhaCelular : 18f), b.width - 44f - _reservaAoVivo, 26f);
            }
        }

        /// <summary>
        /// Hit area for timeline presses and wheel zoom, larger than the track. On desktop it adds
        /// 6 units on each side, 12 above and 10 below, which gives a 48-unit tall band. On phones
        /// it is at least one finger target tall and up to 20 units wider on each side.
        /// </summary>
        private static Rect AreaDaLinha
        {
            get
            {
                Rect L = Linha;
                if (!Toque.Celular)
                {
                    return new Rect(L.x - 6f, L.y - 12f, L.width + 12f, L.height + 22f);
                }
                float alto = Mathf.Max(L.height + 22f, AlvoAqui);
                float lado = Mathf.Min(20f, TolDedo);
                return new Rect(L.x - lado, L.center.y - alto / 2f, L.width + 2f * lado, alto);
            }
        }

        /// <summary>
        /// Top of the control row. On desktop it is 62 units below the bar top; on phones it is
        /// placed under the track's finger target plus a gap.
        /// </summary>
        private static float YControles
        {
            get
            {
                if (!Toque.Celular)
                {
                    return _barraR.y + 62f;
                }
                return _barraR.y + YLinhaCelular + 13f + AlvoAqui / 2f + VaoLinhaBotoes;
            }
        }

        private static float VaoLinhaBotoes
        {
            get { return Mathf.Max(6f, Toque.Dp(12f) / _c.E); }
        }

        /// <summary>
        /// Toque.Alvo is a touch target in screen pixels; dividing by _c.E gives layer units. Every
        /// phone size below is derived the same way.
        /// </summary>
        private static float AlvoAqui
        {
            get { return Toque.Alvo / _c.E; }
        }

        private static float TolDedo
        {
            get { return Toque.Dp(12f) / _c.E; }
        }

        private static float LimiarDaLinha
        {
            get { return Toque.Celular ? TolDedo : 5f; }
        }

        /// <summary>
        /// On phones the track moves down so half a finger target fits above it. With a 96-unit
        /// target it sits 39 units below the bar top instead of 18.
        /// </summary>
        private static float YLinhaCelular
        {
            get { return Mathf.Max(18f, AlvoAqui / 2f - 9f); }
        }

        private static float AcimaDoDedo
        {
            get { return Toque.Dp(16f) / _c.E; }
        }

        private static float AlturaControles
        {
            get { return Toque.Celular ? Mathf.Max(50f, AlvoAqui) : 50f; }
        }

        /// <summary>
        /// On phones the height adds up track offset, half target, gap, control height and 12 units
        /// of margin, and is never below the desktop 128.
        /// </summary>
        private static float AlturaBarra
        {
            get
            {
                if (!Toque.Celular)
                {
                    return ALTURA_BARRA;
                }
                return Mathf.Max(ALTURA_BARRA, YLinhaCelular + 13f + AlvoAqui / 2f + VaoLinhaBotoes + AlturaControles + 12f);
            }
        }

        /// <summary>
        /// The device safe area converted from screen pixels to layer units, so notches and rounded
        /// corners can be avoided.
        /// </summary>
        private static Rect Segura
        {
            get
            {
                Rect r = Toque.AreaSegura;
                float e = _c.E;
                return new Rect(r.x / e, r.y / e, r.width / e, r.height / e);
            }
        }

        /// <summary>
        /// Left edge of usable space: the margin, pushed right by the safe area on phones only.
        /// XDireita and YTopo do the same for the right and top edges.
        /// </summary>
        private static float XEsquerda
        {
            get { return Toque.Celular ? Mathf.Max(MARGEM, Segura.xMin) : MARGEM; }
        }

        private static float XDireita
        {
            get { return Toque.Celular ? Mathf.Min(W - MARGEM, Segura.xMax) : W - MARGEM; }
        }

        private static float YTopo
        {
            get { return Toque.Celular ? Mathf.Max(MARGEM, Segura.yMin) : MARGEM; }
        }

        /// <summary>
        /// Converts a layer rectangle back to screen pixels for Rolagem, which works in screen
        /// units.
        /// </summary>
        private static Rect NaCamada(Rect r)
        {
            float e = _c.E;
            return new Rect(r.x * e, r.y * e, r.width * e, r.height * e);
        }

        /// <summary>
        /// Places the bar at the bottom, full width minus margins, clipped to the safe area on
        /// phones. When the person HUD shows the game's action buttons above the bar's bottom edge,
        /// there are two cases. If at least 900 units are left of those buttons, the bar shortens
        /// to end before them. Otherwise it keeps full width and moves up to end 12 units above
        /// them. Example: actions start at x 1500 with x0 at 16, which leaves 1468 units, so the
        /// bar ends at 1484.
        /// </summary>
        private static Rect CalcularBarra()
        {
            float e = _c.E;
            float x0 = MARGEM;
            float x1 = W - MARGEM;
            float baixo = H - MARGEM;
            float alto = AlturaBarra;
            if (Toque.Celular)
            {
                Rect s = Segura;
                x0 = Mathf.Max(x0, s.xMin);
                x1 = Mathf.Min(x1, s.xMax);
                baixo = Mathf.Min(baixo, s.yMax);
            }
            try
            {
                // Os botões de ação do jogo na tela: a barra encolhe pro lado
                // ou sobe por cima deles.
                if (HudPessoa.AtivoAgora && HudDoJogo.TemAcoes)
                {
                    Rect acoes = HudDoJogo.Acoes;
                    float ax = acoes.xMin / e;
                    float ay = acoes.yMin / e;
                    if (ay < baixo)
                    {
                        if (ax - MARGEM - x0 >= 900f)
                        {
                            x1 = Mathf.Min(x1, ax - MARGEM);
                        }
                        else
                        {
                            // The lifted bar keeps at least 200 units of room above its top. If
                            // the action buttons sit very high, the bar stays lower and overlaps
                            // them.
                            baixo = Mathf.Max(alto + 200f, ay - 12f);
                        }
                    }
                }
            }
            catch { }
            return new Rect(x0, baixo - alto, x1 - x0, alto);
        }

        /// <summary>
        /// True when the pointer is over the save screens or over any rectangle drawn by this class
        /// in the last frame. World clicks, game buttons and the empty-map toggle are skipped in
        /// that case.
        /// </summary>
        public static bool MouseNaInterface()
        {
            if (Salvar.MouseNaInterface())
            {
                return true;
            }
            Vector2 mouse = _c.MouseAqui;
            foreach (Rect r in _areasUi)
            {
                if (r.Contains(mouse))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a width already cached in guardada. Otherwise it measures; only a positive
        /// result is cached, so a failed measurement is tried again next call. Resetting guardada
        /// to 0 forces a new measurement.
        /// </summary>
        private static float Medir(Rotulo r, string texto, float px, ref float guardada)
        {
            if (guardada > 0f)
            {
                return guardada;
            }
            if (r.TentarLargura(texto, px, out float largura) && largura > 0f)
            {
                guardada = largura;
            }
            return largura;
        }

        // ------------------------------------------------------------- //
        // Tempo do clipe e zoom da linha
        // ------------------------------------------------------------- //

        private static float ClipePreso(float t)
        {
            Gravacao g = Tocador.G;
            if (g == null)
            {
                return 0f;
            }
            if (g.Cortes.Count == 0)
            {
                return Mathf.Clamp(t - Tocador.Inicio, 0f, Tocador.DuracaoClipe);
            }
            float antes = 0f;
            foreach (float[] corte in g.Cortes)
            {
                if (t < corte[0])
                {
                    return antes;
                }
                if (t <= corte[1])
                {
                    return antes + (t - corte[0]);
                }
                antes += corte[1] - corte[0];
            }
            return antes;
        }

        /// <summary>
        /// Steps by delta seconds of clip time, not recording time, so a 5 s skip across a cut
        /// lands 5 s of kept footage later.
        /// </summary>
        private static void PularNoClipe(float delta)
        {
            Tocador.Pular(Tocador.DoClipe(Mathf.Clamp(ClipePreso(Tocador.T) + delta, 0f, Tocador.DuracaoClipe)));
        }

        /// <summary>
        /// Clip seconds visible across the track. A 600 s clip at zoom 4 shows 150 s. It never
        /// drops below 0.5 s, and a zoom under 1 counts as 1.
        /// </summary>
        private static float DurJanela
        {
            get { return Mathf.Max(0.5f, Tocador.DuracaoClipe / Mathf.Max(1f, _zoom)); }
        }

        /// <summary>
        /// Keeps the window inside the clip: _janIni goes from 0 up to the clip length minus the
        /// window, and is 0 when the window covers everything.
        /// </summary>
        private static void PrenderJanela()
        {
            _janIni = Mathf.Clamp(_janIni, 0f, Mathf.Max(0f, Tocador.DuracaoClipe - DurJanela));
        }

        /// <summary>
        /// Maps clip seconds to track x; values outside the window give x off the track, which
        /// callers clamp or test.
        /// </summary>
        private static float XDoClipe(float c)
        {
            Rect L = Linha;
            return L.x + (c - _janIni) / DurJanela * L.width;
        }

        /// <summary>
        /// Maps a track x to clip seconds. The pointer is clamped to the track ends, and the max(1)
        /// avoids dividing by zero on a collapsed track.
        /// </summary>
        private static float ClipeDoX(float x)
        {
            Rect L = Linha;
            return _janIni + Mathf.Clamp01((x - L.x) / Mathf.Max(1f, L.width)) * DurJanela;
        }

        private static float TempoNaLinha(float x)
        {
            return Tocador.DoClipe(ClipeDoX(x));
        }

        /// <summary>
        /// Returns -1 when the time is not in the clip (ParaClipe negative) or falls outside the
        /// zoom window by more than half a unit. DesenharMarcas hides tick marks that get -1.
        /// </summary>
        private static float XNaLinha(float t)
        {
            float c = Tocador.ParaClipe(t);
            if (c < 0f)
            {
                return -1f;
            }
            Rect L = Linha;
            float x = XDoClipe(c);
            if (x < L.x - 0.5f || x > L.xMax + 0.5f)
            {
                return -1f;
            }
            return x;
        }

        /// <summary>
        /// Like XNaLinha but never fails: times outside the clip snap via ClipePreso and x is
        /// clamped to the track. Bands use it so a band that starts off-window is cut at the edge.
        /// </summary>
        private static float XPreso(float t)
        {
            Rect L = Linha;
            return Mathf.Clamp(XDoClipe(ClipePreso(t)), L.x, L.xMax);
        }

        /// <summary>
        /// Wheel zoom on the track by ×1.5 or ÷1.5 per notch, capped at a quarter of the clip
        /// length in the range 1 to 64. The clip second under the pointer stays under the pointer.
        /// Example: clip 600 s, zoom 1, pointer at 25% of the track (second 150). Zoom becomes 1.5
        /// and the window 400 s, so _janIni = 150 − 0.25×400 = 50.
        /// </summary>
        private static void ZoomNaLinha(float roda, float mx)
        {
            float dur = Tocador.DuracaoClipe;
            // Clips of half a second or less cannot be zoomed.
            if (dur <= 0.5f)
            {
                return;
            }
            float maximo = Mathf.Clamp(dur / 4f, 1f, 64f);
            float antes = _zoom;
            float sob = ClipeDoX(mx);
            _zoom = Mathf.Clamp(_zoom * (roda > 0f ? 1.5f : 1f / 1.5f), 1f, maximo);
            // Already at a limit: nothing changes and nothing is logged.
            if (Mathf.Abs(_zoom - antes) < 0.001f)
            {
                return;
            }
            Rect L = Linha;
            _janIni = sob - Mathf.Clamp01((mx - L.x) / Mathf.Max(1f, L.width)) * DurJanela;
            PrenderJanela();
            _dicaChave = long.MinValue;
            // Back at zoom 1 the window snaps to the whole clip, so float drift cannot leave a
            // small offset.
            if (_zoom <= 1.001f)
            {
                _zoom = 1f;
                _janIni = 0f;
            }
            Plugin.Registro.LogInfo("[replay] linha do tempo: zoom " + _zoom.ToString("0.#", CultureInfo.InvariantCulture)
                + "× (janela " + Gravacao.Relogio(_janIni) + "–" + Gravacao.Relogio(_janIni + DurJanela) + ")");
        }

        /// <summary>
        /// Pinch version of ZoomNaLinha: same anchoring under the pinch centre, but with a
        /// continuous factor and the cap from LinhaECamera.ZoomMaximoDaLinha. Non-positive, NaN and
        /// infinite factors are ignored.
        /// </summary>
        private static void ZoomNaLinhaPorFator(float fator, float mx)
        {
            float dur = Tocador.DuracaoClipe;
            if (dur <= 0.5f || !(fator > 0f) || !float.IsFinite(fator))
            {
                return;
            }
            float maximo = LinhaECamera.ZoomMaximoDaLinha(dur);
            float antes = _zoom;
            float sob = ClipeDoX(mx);
            _zoom = Mathf.Clamp(_zoom * fator, 1f, maximo);
            if (Mathf.Abs(_zoom - antes) < 0.0001f)
            {
                return;
            }
            Rect L = Linha;
            _janIni = sob - Mathf.Clamp01((mx - L.x) / Mathf.Max(1f, L.width)) * DurJanela;
            PrenderJanela();
            _dicaChave = long.MinValue;
            if (_zoom <= 1.001f)
            {
                _zoom = 1f;
                _janIni = 0f;
            }
        }

        /// <summary>
        /// The track rectangle for code outside this class, or an empty rect whenever the bar is
        /// not on screen. That covers no recording, screen recording, clean capture, a locked
        /// replay, a hidden UI, the meeting strip, and the game menu or map.
        /// </summary>
        public static Rect LinhaDoTempo
        {
            get
            {
                if (Tocador.G == null || GravarTela.Ativo || CapturaLimpa || Palco.Travado || !InterfaceVisivel)
                {
                    return default(Rect);
                }
                if (_reuniaoNaTela && !_barraNaReuniao)
                {
                    return default(Rect);
                }
                if (Tocador.MenuDoJogoAberto() || MapaDoJogoAberto())
                {
                    return default(Rect);
                }
                return Linha;
            }
        }

        /// <summary>
        /// Public bridge to the track mapping: x to recording time, and recording time to x.
        /// </summary>
        public static float TempoNoX(float x)
        {
            return TempoNaLinha(x);
        }

        public static float XNoTempo(float t)
        {
            return XDoClipe(ClipePreso(t));
        }

        /// <summary>
        /// Zooms and scrolls the track so the span t0..t1 (in either order) fills the window. Zoom
        /// and start come from LinhaECamera.JanelaQueMostra and are then clamped.
        /// </summary>
        public static void FocarLinha(float t0, float t1)
        {
            if (Tocador.G == null)
            {
                return;
            }
            float c0 = ClipePreso(Mathf.Min(t0, t1));
            float c1 = ClipePreso(Mathf.Max(t0, t1));
            LinhaECamera.JanelaQueMostra(Tocador.DuracaoClipe, c0, c1, out float zoom, out float ini);
            _zoom = zoom;
            _janIni = ini;
            PrenderJanela();
            // Window changed, so cached tooltip text and mark positions must be rebuilt.
            _dicaChave = long.MinValue;
            Plugin.Registro.LogInfo("[replay] linha do tempo focada em " + Gravacao.Relogio(c0) + "–" + Gravacao.Relogio(c1)
                + ": zoom " + _zoom.ToString("0.#", CultureInfo.InvariantCulture)
                + "× (janela " + Gravacao.Relogio(_janIni) + "–" + Gravacao.Relogio(_janIni + DurJanela) + ")");
        }

        /// <summary>
        /// While zoomed and not dragging, keeps the playhead visible. When it leaves the window,
        /// the window jumps so the playhead sits 10% in from the left. Example: a 60 s window and
        /// playhead at 130 give _janIni 124.
        /// </summary>
        private static void AcompanharJanela()
        {
            if (_zoom <= 1.001f || _arrastando)
            {
                return;
            }
            float c = ClipePreso(Tocador.T);
            float dur = DurJanela;
            if (c < _janIni || c > _janIni + dur)
            {
                _janIni = c - dur * 0.1f;
                PrenderJanela();
            }
        }

        // ------------------------------------------------------------- //
        // Interface escondida, reunião, captura limpa
        // ------------------------------------------------------------- //

        private static void AoClicarNoVazio()
        {
            if (CapturaLimpa && Toque.Celular && !Carregando.Visivel && Tocador.G != null && !GravarTela.Ativo)
            {
                AlternarCapturaLimpa();
                Plugin.Registro.LogInfo("[replay] captura limpa desligada por toque no mapa (celular)");
                return;
            }
            if (CapturaLimpa || Palco.Travado || Salvar.EditandoCapa || Carregando.Visivel || Tocador.G == null || GravarTela.Ativo)
            {
                return;
            }
            if (Salvar.Ocupado)
            {
                return;
            }
            if (Tocador.MenuDoJogoAberto() || MapaDoJogoAberto())
            {
                return;
            }
            if (InterfaceEscondida && _cartaoSoltoDe >= 0)
            {
                Plugin.Registro.LogInfo("[replay] cartão fechado (clique no vazio; a interface continua escondida)");
                _cartaoSoltoDe = -1;
                return;
            }
            if (Olhos.Livre && _selQuadroAnterior >= 0 && !InterfaceEscondida && !Olhos.CameraDoAutor)
            {
                return;
            }
            InterfaceEscondida = !InterfaceEscondida;
            _cartaoSoltoDe = -1;
            if (InterfaceEscondida)
            {
                FecharPaineis();
            }
            Plugin.Registro.LogInfo("[replay] interface " + (InterfaceEscondida ? "escondida" : "de volta") + " (clique no vazio do mapa)");
        }

        /// <summary>
        /// Brings the hidden interface back, for other screens; the reason only goes to the log.
        /// </summary>
        public static void MostrarInterface(string porque)
        {
            if (!InterfaceEscondida)
            {
                return;
            }
            InterfaceEscondida = false;
            _cartaoSoltoDe = -1;
            Plugin.Registro.LogInfo("[replay] interface de volta (" + porque + ")");
        }

        public static Rect BarraNaTela
        {
            get { return Barra; }
        }

        /// <summary>
        /// Closes every panel and ends any drag. _opcoesAntes and _pausouNasOpcoes are cleared too,
        /// so PausaDasOpcoes sees no closing edge and a replay paused by the options stays paused.
        /// </summary>
        private static void FecharPaineis()
        {
            _painelJogAberto = false;
            LargarArrasto();
            _opcoesAbertas = false;
            _destaquesAbertos = false;
            _ajudaAberta = false;
            _opcoesAntes = false;
            _pausouNasOpcoes = false;
        }

        /// <summary>
        /// Ends a press or drag. A live drag must be finished through Tocador.SoltarArrasto with
        /// the last needle time; an exception there is only reported.
        /// </summary>
        private static void LargarArrasto()
        {
            _arrastando = false;
            _marcaNoClique = null;
            if (!_arrastoAoVivo)
            {
                return;
            }
            _arrastoAoVivo = false;
            try
            {
                Tocador.SoltarArrasto(_agulhaArrasto);
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] soltar o arrasto da linha: " + e.Message);
            }
        }

        /// <summary>
        /// Watches the game meeting screen and acts only when it opens or closes. Opening closes
        /// the filters, the floating card and highlights, ends any drag and drops the bar to the
        /// top strip. When called from Desenhar (noUpdate false) during a live drag, the release
        /// waits for the next Update through _largarNoUpdate.
        /// </summary>
        private static void AcompanharReuniao(bool noUpdate = true)
        {
            bool aberta = ReuniaoNativa.TelaAberta;
            if (aberta == _reuniaoNaTela)
            {
                return;
            }
            _reuniaoNaTela = aberta;
            _barraNaReuniao = false;
            if (aberta)
            {
                _painelJogAberto = false;
                _cartaoSoltoDe = -1;
                _destaquesAbertos = false;
                if (noUpdate || !_arrastoAoVivo)
                {
                    LargarArrasto();
                }
                else
                {
                    // no desenho: o arrasto ao vivo só solta no próximo Update
                    _arrastando = false;
                    _marcaNoClique = null;
                    _largarNoUpdate = true;
                }
                Plugin.Registro.LogInfo("[replay] reunião do jogo na tela: linha do tempo minimizada na faixa de cima à esquerda (LINHA DO TEMPO abre)");
                return;
            }
            Plugin.Registro.LogInfo("[replay] reunião saiu da tela: linha do tempo inteira de volta");
        }

        /// <summary>
        /// Shows or hides the interface on a click inside the meeting screen that hit none of its
        /// buttons. Unlike AoClicarNoVazio, there is no floating card or free-camera exception
        /// here.
        /// </summary>
        private static void AlternarInterfaceNaReuniao()
        {
            if (CapturaLimpa || Palco.Travado || Salvar.EditandoCapa || Carregando.Visivel || Tocador.G == null)
            {
                return;
            }
            if (Salvar.Ocupado)
            {
                return;
            }
            InterfaceEscondida = !InterfaceEscondida;
            _cartaoSoltoDe = -1;
            if (InterfaceEscondida)
            {
                FecharPaineis();
            }
            Plugin.Registro.LogInfo("[replay] interface " + (InterfaceEscondida ? "escondida" : "de volta") + " (clique na reunião, fora dos botões dela)");
        }

        /// <summary>
        /// True when the game chat is open or opening; any failure while reading the HUD counts as
        /// closed.
        /// </summary>
        private static bool ChatDoJogoAberto()
        {
            try
            {
                return DestroyableSingleton<HudManager>.InstanceExists
                    && DestroyableSingleton<HudManager>.Instance.Chat != null
                    && DestroyableSingleton<HudManager>.Instance.Chat.IsOpenOrOpening;
            }
            catch { return false; }
        }

        /// Nome do botão do jogo debaixo do mouse (nas câmeras do mundo e da
        /// interface); botões do tamanho da tela não contam.
        private static string BotaoDoJogoNoMouse()
        {
            try
            {
                Camera principal = Camera.main;
                Camera daUi = null;
                if (DestroyableSingleton<HudManager>.InstanceExists)
                {
                    try
                    {
                        daUi = DestroyableSingleton<HudManager>.Instance.UICamera;
                    }
                    catch
                    {
                        daUi = null;
                    }
                }
                for (int i = 0; i < 2; i++)
                {
                    Camera cam = i == 0 ? principal : daUi;
                    if (cam == null)
                    {
                        continue;
                    }
                    if (i == 1 && principal != null && cam == principal)
                    {
                        continue;
                    }
                    Vector3 w = cam.ScreenToWorldPoint(Entrada.Tela);
                    var todos = Compat.TodosEm(new Vector2(w.x, w.y));
                    if (todos == null)
                    {
                        continue;
                    }
                    float altoTela = cam.orthographicSize * 2f;
                    float largoTela = altoTela * cam.aspect;
                    foreach (Collider2D col in todos)
                    {
                        if (col == null || !col.enabled || !col.gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        PassiveButton pb = col.GetComponent<PassiveButton>();
                        if (pb == null || !pb.enabled)
                        {
                            continue;
                        }
                        Vector3 tam = col.bounds.size;
                        if (cam.orthographic && tam.y > altoTela * 0.6f && tam.x > largoTela * 0.6f)
                        {
                            if (_botoesAnotados.Add("(bloqueador) " + col.gameObject.name))
                            {
                                Plugin.Registro.LogInfo("[replay] botão do jogo do tamanho da tela ignorado no clique: '" + col.gameObject.name + "'");
                            }
                            continue;
                        }
                        return col.gameObject.name;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] botão do jogo debaixo do mouse: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The person card may still be drawn with the interface hidden only for the person it was
        /// opened for, and only while that person stays selected.
        /// </summary>
        private static bool CartaoSolto
        {
            get
            {
                return InterfaceEscondida && !CapturaLimpa && !Salvar.EditandoCapa && !Salvar.PreviaAtiva && !Palco.Travado
                    && _cartaoSoltoDe >= 0 && Olhos.Selecionado == _cartaoSoltoDe;
            }
        }

        /// <summary>
        /// Toggles clean capture. Turning it on saves Olhos.SemNomes and SemContorno and then
        /// forces both on, closes panels, and shows the hint for 3 s on phones or 1.1 s on desktop.
        /// Turning it off restores the saved flags, clears InterfaceEscondida, and asks
        /// Palco.EsconderPecasDoFreeplay to run again right away instead of waiting for the
        /// once-per-second call in Desenhar.
        /// </summary>
        private static void AlternarCapturaLimpa()
        {
            CapturaLimpa = !CapturaLimpa;
            if (CapturaLimpa)
            {
                _semNomesAntes = Olhos.SemNomes;
                _semContornoAntes = Olhos.SemContorno;
                Olhos.SemNomes = true;
                Olhos.SemContorno = true;
                FecharPaineis();
                _dicaLimpaAte = Time.unscaledTime + (Toque.Celular ? 3f : 1.1f);
            }
            else
            {
                Olhos.SemNomes = _semNomesAntes;
                Olhos.SemContorno = _semContornoAntes;
                InterfaceEscondida = false;
                try
                {
                    if (DestroyableSingleton<HudManager>.InstanceExists && ShipStatus.Instance != null)
                    {
                        Palco.EsconderPecasDoFreeplay(DestroyableSingleton<HudManager>.Instance, true);
                    }
                }
                catch { }
            }
            Plugin.Registro.LogInfo("[replay] captura limpa: " + (CapturaLimpa
                ? "LIGADA — sem interface, sem nomes, sem contorno, sem engrenagem/mapa, sem botão REPLAY"
                : "desligada"));
        }

        /// <summary>
        /// H key entry point, called from outside. It is ignored without a recording, during screen
        /// recording, while typing or editing the cover, with either Ctrl held, or with the game
        /// menu or map open.
        /// </summary>
        public static void TeclaDaCapturaLimpa()
        {
            if (Tocador.G == null || GravarTela.Ativo || !Entrada.Tecla(KeyCode.H))
            {
                return;
            }
            if (Teclado.Digitando || Salvar.EditandoCapa)
            {
                return;
            }
            if (Entrada.Segura(KeyCode.LeftControl) || Entrada.Segura(KeyCode.RightControl))
            {
                return;
            }
            if (Tocador.MenuDoJogoAberto() || MapaDoJogoAberto())
            {
                return;
            }
            AlternarCapturaLimpa();
        }

        private static bool AlgumPainelAberto
        {
            get { return _opcoesAbertas || _destaquesAbertos || _ajudaAberta || _painelJogAberto; }
        }

        /// <summary>
        /// True for a plain M press on desktop only. Any Ctrl, Alt, AltGr or Shift blocks it, as do
        /// typing, a busy save, the game chat, the menu and the map.
        /// </summary>
        private static bool TeclaM()
        {
            if (Toque.Celular || !Entrada.Tecla(KeyCode.M) || Teclado.Digitando || Salvar.Ocupado)
            {
                return false;
            }
            if (Entrada.Segura(KeyCode.LeftControl) || Entrada.Segura(KeyCode.RightControl)
                || Entrada.Segura(KeyCode.LeftAlt) || Entrada.Segura(KeyCode.RightAlt)
                || Entrada.Segura(KeyCode.LeftShift) || Entrada.Segura(KeyCode.RightShift)
                || Entrada.Segura(KeyCode.AltGr))
            {
                return false;
            }
            if (ChatDoJogoAberto() || Tocador.MenuDoJogoAberto() || MapaDoJogoAberto())
            {
                return false;
            }
            return true;
        }

        /// [ e ] pelo texto digitado (teclados onde a tecla muda) ou pela tecla.
        private static int PassoDeQuadroNoTeclado()
        {
            bool tras = false;
            bool frente = false;
            string digitado = Compat.TextoDigitado;
            if (!string.IsNullOrEmpty(digitado))
            {
                tras = digitado.IndexOf('[') >= 0;
                frente = digitado.IndexOf(']') >= 0;
            }
            if (!tras && !frente)
            {
                tras = Entrada.Tecla(KeyCode.LeftBracket);
                frente = Entrada.Tecla(KeyCode.RightBracket);
            }
            if (tras == frente)
            {
                return 0;
            }
            return tras ? -1 : 1;
        }

        // ------------------------------------------------------------- //
        // Update
        // ------------------------------------------------------------- //

        public static void Update()
        {
            Gravacao g = Tocador.G;
            if (g == null || GravarTela.Ativo)
            {
                return;
            }
            // Assigned every frame so the empty-map callback is always this class's while a replay
            // runs; Esquecer removes it.
            Olhos.AoClicarNoVazio = _aoClicarNoVazio;
            AcompanharReuniao(true);
            // A live drag that had to wait because the meeting opened during drawing is released
            // here.
            if (_largarNoUpdate)
            {
                _largarNoUpdate = false;
                LargarArrasto();
            }
            PausaDasOpcoes();

            // An Esc already consumed by the save screens this frame is not treated as Back again.
            bool voltar = Entrada.Voltar && !Salvar.ComeuEscNesteQuadro;
            // Phone Back is ignored while typing, and also when the game menu is open and was
            // already open in the previous frame.
            bool voltarCelular = Toque.Celular && voltar && !Teclado.Digitando
                && (!Tocador.MenuDoJogoAberto() || !Controle.MenuDoJogoNoQuadroAnterior);
            if (voltarCelular)
            {
                if (_sairAberto)
                {
                    _sairAberto = false;
                    Controle.EscDoReplay("replay: VOLTAR fechou o SAIR DO REPLAY?");
                    return;
                }
                if (CapturaLimpa)
                {
                    AlternarCapturaLimpa();
                    Controle.EscDoReplay("replay: VOLTAR tirou a captura limpa");
                    return;
                }
            }
            // One Back press closes one panel, topmost first: shortcuts, then highlights, then
            // options, then filters.
            if (voltar && AlgumPainelAberto && !Teclado.Digitando
                && (!Tocador.MenuDoJogoAberto() || !Controle.MenuDoJogoNoQuadroAnterior))
            {
                string qual = _ajudaAberta ? "atalhos" : _destaquesAbertos ? "destaques" : _opcoesAbertas ? "opções" : "filtros";
                if (_ajudaAberta)
                {
                    _ajudaAberta = false;
                }
                else if (_destaquesAbertos)
                {
                    _destaquesAbertos = false;
                }
                else if (_opcoesAbertas)
                {
                    _opcoesAbertas = false;
                }
                else
                {
                    _painelJogAberto = false;
                }
                Controle.EscDoReplay("replay: fechou " + qual);
                return;
            }
            // Phone Back, outside the author camera, first leaves a person's view for free camera;
            // in free camera with a selection, it deselects.
            if (voltarCelular && !Olhos.CameraDoAutor && (!Olhos.Livre || Olhos.Selecionado >= 0))
            {
                if (!Olhos.Livre)
                {
                    Olhos.CameraLivre();
                    Controle.EscDoReplay("replay: VOLTAR saiu da VER VISÃO");
                    Plugin.Registro.LogInfo("[replay] VOLTAR: saiu da VER VISÃO (câmera livre)");
                    return;
                }
                Olhos.Selecionar(-1);
                _cartaoSoltoDe = -1;
                Controle.EscDoReplay("replay: VOLTAR soltou o boneco");
                Plugin.Registro.LogInfo("[replay] VOLTAR: boneco solto");
                return;
            }
            // Only a phone Back that nothing else handled opens the exit confirmation.
            if (voltarCelular)
            {
                _sairAberto = true;
                LargarArrasto();
                Controle.EscDoReplay("replay: VOLTAR abriu o SAIR DO REPLAY?");
                Plugin.Registro.LogInfo("[replay] VOLTAR sem painel aberto: pergunta SAIR DO REPLAY?");
                return;
            }
            // With the game menu or map over the replay, every replay panel is closed and no other
            // input is handled.
            if (Tocador.MenuDoJogoAberto() || MapaDoJogoAberto())
            {
                LargarArrasto();
                FecharPaineis();
                return;
            }
            if (_sairAberto)
            {
                UpdateSair();
                return;
            }
            if (Palco.Travado)
            {
                UpdateTravado();
                return;
            }
            // Clicks on the save screens belong to them.
            if (Entrada.Clique && Salvar.MouseNaInterface())
            {
                return;
            }
            bool digitando = Teclado.Digitando;
            // ACABAR VOTAÇÃO is checked before the editor and panel checks so it works in every
            // state that reaches here. That includes the drawn copy and, when the pointer is off
            // the replay UI, the game's own button.
            if (Entrada.Clique
                && (Clicou(_bAcabar) || (!MouseNaInterface() && ReuniaoNativa.MouseNoAcabar())))
            {
                ReuniaoNativa.AcabarVotacao();
                return;
            }
            // While the cover is being edited, only world clicks that miss the replay UI and game
            // buttons get through, so a person can be picked.
            if (Salvar.EditandoCapa)
            {
                if (Entrada.Clique && !MouseNaInterface() && BotaoDoJogoNoMouse() == null)
                {
                    Olhos.CliqueNoMundo();
                }
                return;
            }

            bool ui = InterfaceVisivel;
            Vector2 mouse = _c.MouseAqui;
            // Keyboard shortcuts run only on desktop, not while typing, and not during a live
            // drag, where a jump would fight the needle.
            if (!digitando && !Toque.Celular && !_arrastoAoVivo)
            {
                TeclasDoZoom();
                if (Entrada.Tecla(KeyCode.Space))
                {
                    Tocador.AlternarPlay();
                }
                if (Entrada.Tecla(KeyCode.LeftArrow))
                {
                    PularNoClipe(-5f);
                }
                if (Entrada.Tecla(KeyCode.RightArrow))
                {
                    PularNoClipe(5f);
                }
                if (Entrada.Tecla(KeyCode.UpArrow))
                {
                    Tocador.TrocarVelocidade(1);
                }
                if (Entrada.Tecla(KeyCode.DownArrow))
                {
                    Tocador.TrocarVelocidade(-1);
                }
                if (Entrada.Tecla(KeyCode.Comma))
                {
                    PularEvento(-1);
                }
                if (Entrada.Tecla(KeyCode.Period))
                {
                    PularEvento(1);
                }
                int passo = PassoDeQuadroNoTeclado();
                if (passo != 0)
                {
                    PassoDeQuadro(passo);
                }
                if (TeclaM())
                {
                    Salvar.SalvarRapido("tecla M");
                }
                // ? is read from the typed text, not a key code, because it needs Shift on many
                // layouts.
                string digitado = Compat.TextoDigitado;
                if (!string.IsNullOrEmpty(digitado) && digitado.IndexOf('?') >= 0)
                {
                    _ajudaAberta = !_ajudaAberta;
                    if (_ajudaAberta)
                    {
                        Plugin.Registro.LogInfo("[replay] atalhos abertos (tecla ?)");
                    }
                }
            }
            else
            {
                // Releases any held = or - zoom when keys are not being read this frame.
                _teclaZoom = 0;
            }

            bool noChat = false;
            try
            {
                noChat = ReuniaoNativa.MouseNoChat();
            }
            catch { }
            // A handled zoom button press ends the frame so the same click does not also reach the
            // map or the timeline.
            if (!_arrastando && BotoesDoZoom())
            {
                return;
            }
            // On phones a finger drag scrolls the open filter or highlight panel, unless the
            // finger is over the meeting chat.
            if (Toque.Celular && !_arrastando && !noChat)
            {
                RolarPorArrasto(ui);
            }
            if (Toque.Celular)
            {
                PincaNaLinha(ui, noChat);
            }
            // On phones the timeline press starts on finger down, not on the click, so the needle
            // follows right away. The touch must be on the track and not on the REPLAY button,
            // with no panel open, and the bar must be fully shown.
            if (Toque.Celular && Toque.Desceu && !_arrastando && ui && !AlgumPainelAberto && !noChat
                && (!_reuniaoNaTela || _barraNaReuniao)
                && !(_replayR.width > 0f && _replayR.Contains(mouse))
                && AreaDaLinha.Contains(mouse))
            {
                _arrastando = true;
                _agulhaArrasto = TempoNaLinha(mouse.x);
                _marcaNoClique = MarcaNoPonto(mouse.x);
                _xNoClique = mouse.x;
                return;
            }

            // Wheel goes to the first matching target: highlight list, filter grid, timeline zoom,
            // or the player list when no meeting is on screen.
            float roda = Entrada.Roda;
            if (Mathf.Abs(roda) > 0.01f && !_arrastando && !noChat)
            {
                if (_destaquesAbertos && _dR.Contains(mouse))
                {
                    // Only the lower bound is kept here; DesenharDestaques clamps the top against
                    // the list length.
                    _destRol = Mathf.Max(0, _destRol + (roda > 0f ? -1 : 1));
                }
                else if (_painelJogAberto && _pjR.Contains(mouse))
                {
                    _pjRolagem += roda > 0f ? -1 : 1;
                }
                else if (ui && (!_reuniaoNaTela || _barraNaReuniao) && AreaDaLinha.Contains(mouse))
                {
                    ZoomNaLinha(roda, mouse.x);
                }
                else if (ui && !_reuniaoNaTela)
                {
                    PainelJogadores.Rolar(mouse, roda);
                }
            }

            // Drag in progress. On release there are three cases. A live drag is finished by
            // Tocador.SoltarArrasto. A release within LimiarDaLinha of the press point on a mark
            // jumps 2 s before that mark. Anything else jumps to the pointer time. While still
            // held, moving at least LimiarDaLinha (5 units on desktop, 12 dp on phones) switches
            // to live dragging and drops the pressed mark.
            if (_arrastando)
            {
                _agulhaArrasto = TempoNaLinha(mouse.x);
                if (!Entrada.Segurando)
                {
                    _arrastando = false;
                    if (_arrastoAoVivo)
                    {
                        _arrastoAoVivo = false;
                        Tocador.SoltarArrasto(_agulhaArrasto);
                    }
                    else if (_marcaNoClique != null && Mathf.Abs(mouse.x - _xNoClique) < LimiarDaLinha)
                    {
                        IrParaMarca(_marcaNoClique);
                    }
                    else
                    {
                        Tocador.Pular(_agulhaArrasto);
                    }
                    _marcaNoClique = null;
                    return;
                }
                if (!_arrastoAoVivo && Mathf.Abs(mouse.x - _xNoClique) >= LimiarDaLinha)
                {
                    _arrastoAoVivo = true;
                    _marcaNoClique = null;
                    Tocador.ComecarArrasto();
                    if (!_avisouArrastoAoVivo)
                    {
                        _avisouArrastoAoVivo = true;
                        Plugin.Registro.LogInfo("[replay] arrastando a linha do tempo AO VIVO (o mundo anda junto; a reunião só abre ao soltar)");
                    }
                }
                if (_arrastoAoVivo)
                {
                    // Live drag: playback follows the needle every frame, and
                    // Tocador.SoltarArrasto at release commits the position.
                    Tocador.Arrastar(_agulhaArrasto);
                }
                return;
            }

            // Everything below handles a single click.
            if (!Entrada.Clique)
            {
                return;
            }
            // The shortcut sheet closes on any click, wherever it lands.
            if (_ajudaAberta)
            {
                _ajudaAberta = false;
                return;
            }
            // REPLAY toggles the options; opening them closes highlights and filters so only one
            // panel is on screen.
            if (_replayR.width > 0f && _replayR.Contains(mouse))
            {
                _opcoesAbertas = !_opcoesAbertas;
                if (_opcoesAbertas)
                {
                    _destaquesAbertos = false;
                    _painelJogAberto = false;
                }
                Nativo.Clique();
                Plugin.Registro.LogInfo("[replay] botão REPLAY: opções " + (_opcoesAbertas ? "abertas" : "fechadas"));
                return;
            }
            // With options open, a click inside goes to CliqueNasOpcoes and any click outside just
            // closes them.
            if (_opcoesAbertas)
            {
                if (_oR.Contains(mouse))
                {
                    CliqueNasOpcoes(g);
                    return;
                }
                _opcoesAbertas = false;
                return;
            }
            if (_destaquesAbertos)
            {
                if (_dR.Contains(mouse))
                {
                    CliqueNosDestaques(g, mouse);
                    return;
                }
                _destaquesAbertos = false;
                return;
            }
            // With the interface hidden, the floating card's buttons still take clicks.
            if (!ui && CartaoSolto && CliqueNoCartao())
            {
                return;
            }
            if (ui)
            {
                if (_painelJogAberto)
                {
                    if (_pjTodos != null && _pjTodos.Clicou())
                    {
                        _filtroJog.Clear();
                        return;
                    }
                    // Inside the filter panel, kind chips toggle a kind and player cells toggle an
                    // id. Clicks on empty parts of the panel are swallowed.
                    if (_pjR.Contains(mouse))
                    {
                        for (int t = 0; t < TIPOS; t++)
                        {
                            if (_chipR[t].width > 0f && _chipR[t].Contains(mouse))
                            {
                                _filtroTipo[t] = !_filtroTipo[t];
                                return;
                            }
                        }
                        for (int i = 0; i < MAX_CEL; i++)
                        {
                            if (_pjCelula[i].width > 0f && _pjCelula[i].Contains(mouse))
                            {
                                int id = _pjId[i];
                                if (!_filtroJog.Remove(id))
                                {
                                    _filtroJog.Add(id);
                                }
                                return;
                            }
                        }
                        return;
                    }
                    // A click outside the panel closes it. The exception is a desktop click on
                    // MARCAS, which falls through to the MARCAS toggle below so the panel is not
                    // closed and reopened by one click.
                    if (Toque.Celular || !_bMarcas.Hover)
                    {
                        _painelJogAberto = false;
                        return;
                    }
                }
                // With the bar shrunk to the meeting strip, only play and LINHA DO TEMPO are live.
                if (_reuniaoNaTela && !_barraNaReuniao)
                {
                    if (Clicou(_fxPlay))
                    {
                        Tocador.AlternarPlay();
                        return;
                    }
                    if (Clicou(_fxAbrir))
                    {
                        _barraNaReuniao = true;
                        Nativo.Clique();
                        Plugin.Registro.LogInfo("[replay] reunião: linha do tempo aberta inteira");
                        return;
                    }
                }
                else
                {
                    // Desktop timeline press: the drag starts on the click and is finished by the
                    // drag branch in later frames.
                    if (AreaDaLinha.Contains(mouse))
                    {
                        _arrastando = true;
                        _agulhaArrasto = TempoNaLinha(mouse.x);
                        _marcaNoClique = MarcaNoPonto(mouse.x);
                        _xNoClique = mouse.x;
                        return;
                    }
                    if (Clicou(_bV10))
                    {
                        PularNoClipe(Toque.Celular ? -5f : -10f);
                        return;
                    }
                    if (Clicou(_bEvAnt))
                    {
                        PularEvento(-1);
                        return;
                    }
                    if (Clicou(_bPlay))
                    {
                        Tocador.AlternarPlay();
                        return;
                    }
                    if (Clicou(_bEvProx))
                    {
                        PularEvento(1);
                        return;
                    }
                    if (Clicou(_bA10))
                    {
                        PularNoClipe(Toque.Celular ? 5f : 10f);
                        return;
                    }
                    if (Clicou(_bQAnt))
                    {
                        PassoDeQuadro(-1);
                        return;
                    }
                    if (Clicou(_bQProx))
                    {
                        PassoDeQuadro(1);
                        return;
                    }
                    if (Clicou(_bVel))
                    {
                        // Desktop: +1 step, except at 8x or more it goes back 5 steps. Phones
                        // cycle 1x, 2x, 0.5x through PassoDaVelocidadeNoCelular.
                        Tocador.TrocarVelocidade(Toque.Celular ? PassoDaVelocidadeNoCelular() : Tocador.Vel >= 8f ? -5 : 1);
                        return;
                    }
                    if (Clicou(_bAjuda))
                    {
                        _ajudaAberta = true;
                        return;
                    }
                    if (Clicou(_bMarcas))
                    {
                        _painelJogAberto = !_painelJogAberto;
                        return;
                    }
                    if (Clicou(_bSalvar))
                    {
                        if (!Salvar.Ocupado)
                        {
                            Nativo.Clique();
                            TelaEditor.Abrir(false);
                        }
                        return;
                    }
                    if (Clicou(_bModo))
                    {
                        Olhos.CameraLivre();
                        return;
                    }
                    if (Clicou(_bAutor))
                    {
                        Olhos.CameraDoAutor = true;
                        return;
                    }
                    // The ZOOM button resets to the whole clip.
                    if (Clicou(_bZoom))
                    {
                        _zoom = 1f;
                        _janIni = 0f;
                        _dicaChave = long.MinValue;
                        return;
                    }
                    if (Clicou(_bMinimizar))
                    {
                        _barraNaReuniao = false;
                        return;
                    }
                }
                // Card and player list only take clicks when no meeting is on screen.
                if (!_reuniaoNaTela)
                {
                    if (CliqueNoCartao())
                    {
                        return;
                    }
                    if (PainelJogadores.Clique(mouse))
                    {
                        return;
                    }
                }
            }
            // Jumps 0.05 s past the end reported by FimDaReuniao, converted through clip time so
            // the target stays inside the clip.
            if (Clicou(_bPularReuniao))
            {
                Ato reuniao = g.ReuniaoEm(Tocador.T);
                if (reuniao != null)
                {
                    Tocador.Pular(Tocador.DoClipe(ClipePreso(g.FimDaReuniao(reuniao) + 0.05f)));
                }
                return;
            }
            // From here on the click is aimed at the world. Anything over the replay UI or the
            // meeting chat stops here.
            if (MouseNaInterface() || noChat)
            {
                return;
            }
            // A click on a game button is left to the game, and each button name is logged once.
            string botaoDoJogo = BotaoDoJogoNoMouse();
            if (botaoDoJogo != null)
            {
                if (_botoesAnotados.Add(botaoDoJogo))
                {
                    Plugin.Registro.LogInfo("[replay] clique no botão do jogo '" + botaoDoJogo + "': fica com ele (não é clique no mundo)");
                }
                return;
            }
            // In a meeting, a click that hit nothing toggles the interface unless the game chat is
            // open.
            if (ReuniaoNativa.TelaAberta)
            {
                if (!ChatDoJogoAberto())
                {
                    AlternarInterfaceNaReuniao();
                }
                return;
            }
            // A world click that selects someone while the interface is hidden keeps that person's
            // card on screen as a floating card.
            if (Olhos.CliqueNoMundo() && InterfaceEscondida && !ui && !CapturaLimpa && Olhos.Selecionado >= 0)
            {
                if (_cartaoSoltoDe != Olhos.Selecionado)
                {
                    Plugin.Registro.LogInfo("[replay] cartão de " + g.NomeDe(Olhos.Selecionado) + " aberto com a interface escondida");
                }
                _cartaoSoltoDe = Olhos.Selecionado;
            }
        }

        /// <summary>
        /// Null-safe click test for buttons that are created only on some platforms.
        /// </summary>
        private static bool Clicou(Botao b)
        {
            return b != null && b.Clicou();
        }

        // ------------------------------------------------------------- //
        // Zoom da câmera livre
        // ------------------------------------------------------------- //

        private static bool ZoomDoMapaNaTela
        {
            get
            {
                return Olhos.Livre && InterfaceVisivel && !_reuniaoNaTela && !AlgumPainelAberto
                    && (!Salvar.Ativo || Salvar.DeixaOReplayMexer);
            }
        }

        /// <summary>
        /// Logs the first zoom by button, key or touch once per replay.
        /// </summary>
        private static void AnotarZoomBotao(string como)
        {
            if (_avisouZoomBotao)
            {
                return;
            }
            _avisouZoomBotao = true;
            Plugin.Registro.LogInfo("[replay] zoom da câmera livre por " + como + " (botões + − MAPA na direita"
                + (Toque.Celular ? "" : ", teclas = e -") + ")");
        }

        /// <summary>
        /// = zooms in by 0.8 and - zooms out by 1.25 on the press. Holding the same key for more
        /// than 0.35 s then zooms smoothly every frame with LinhaECamera.FatorSegurando. Letting go
        /// or changing camera mode stops it.
        /// </summary>
        private static void TeclasDoZoom()
        {
            if (!Olhos.Livre || (Salvar.Ativo && !Salvar.DeixaOReplayMexer))
            {
                _teclaZoom = 0;
                return;
            }
            int dir = Entrada.Tecla(KeyCode.Equals) ? -1 : Entrada.Tecla(KeyCode.Minus) ? 1 : 0;
            if (dir != 0)
            {
                Olhos.ZoomPorBotao(dir < 0 ? 0.8f : 1.25f);
                _teclaZoom = dir;
                _teclaZoomDesde = Time.unscaledTime;
                AnotarZoomBotao("tecla");
                return;
            }
            if (_teclaZoom == 0)
            {
                return;
            }
            if (!Entrada.Segura(_teclaZoom < 0 ? KeyCode.Equals : KeyCode.Minus))
            {
                _teclaZoom = 0;
                return;
            }
            if (Time.unscaledTime - _teclaZoomDesde > 0.35f)
            {
                Olhos.ZoomPorBotao(LinhaECamera.FatorSegurando(_teclaZoom, Time.unscaledDeltaTime));
            }
        }

        /// <summary>
        /// Handles the + − MAPA column and returns true when a click was used. On desktop, a click
        /// makes one step and arms hold-to-repeat while the button stays held and hovered. On
        /// phones, finger down records which button is under it. Holding past 0.35 s zooms
        /// continuously, and the release click adds one step only if the hold never zoomed, so a
        /// long press does not end with an extra jump.
        /// </summary>
        private static bool BotoesDoZoom()
        {
            if (_bZoomMais == null || !_bZoomMais.Visivel || !Olhos.Livre)
            {
                _zoomSegurado = 0;
                _zoomAndouSegurando = false;
                return false;
            }
            float agora = Time.unscaledTime;
            if (Toque.Celular && Toque.Desceu)
            {
                _zoomAndouSegurando = false;
                _zoomSegurado = ToqueNaUi.Apertando(_bZoomMais.R, _c) ? -1 : ToqueNaUi.Apertando(_bZoomMenos.R, _c) ? 1 : 0;
                _zoomSeguradoDesde = agora;
            }
            if (_zoomSegurado != 0)
            {
                Botao b = _zoomSegurado < 0 ? _bZoomMais : _bZoomMenos;
                bool segurando = Toque.Celular ? Toque.Segurando : Entrada.Segurando;
                bool emCima = Toque.Celular ? ToqueNaUi.Apertando(b.R, _c) : b.R.Contains(_c.MouseAqui);
                if (!segurando)
                {
                    if (!Toque.Celular)
                    {
                        _zoomSegurado = 0;
                    }
                }
                else if (emCima && agora - _zoomSeguradoDesde > 0.35f)
                {
                    Olhos.ZoomPorBotao(LinhaECamera.FatorSegurando(_zoomSegurado, Time.unscaledDeltaTime));
                    _zoomAndouSegurando = true;
                }
            }
            if (!Entrada.Clique)
            {
                if (Toque.Celular && !Toque.Segurando)
                {
                    _zoomSegurado = 0;
                    _zoomAndouSegurando = false;
                }
                return false;
            }
            int dir = Clicou(_bZoomMais) ? -1 : Clicou(_bZoomMenos) ? 1 : 0;
            if (dir != 0)
            {
                // The single step is skipped when the camera is already at its limit in that
                // direction.
                if (dir < 0 ? Olhos.PodeAproximar : Olhos.PodeAfastar)
                {
                    if (!Toque.Celular || !_zoomAndouSegurando)
                    {
                        Olhos.ZoomPorBotao(dir < 0 ? 0.8f : 1.25f);
                    }
                }
                if (Toque.Celular)
                {
                    _zoomSegurado = 0;
                    _zoomAndouSegurando = false;
                }
                else
                {
                    _zoomSegurado = dir;
                    _zoomSeguradoDesde = agora;
                }
                AnotarZoomBotao(Toque.Celular ? "toque" : "clique");
                return true;
            }
            if (Clicou(_bZoomMapa))
            {
                _zoomSegurado = 0;
                _zoomAndouSegurando = false;
                Nativo.Clique();
                Olhos.EncaixarMapa();
                return true;
            }
            if (Toque.Celular)
            {
                _zoomSegurado = 0;
                _zoomAndouSegurando = false;
            }
            return false;
        }

        /// <summary>
        /// Two-finger pinch zoom on the timeline for phones. It engages only when the pinch centre
        /// starts on the track with the bar fully shown and Olhos not already using the gesture.
        /// Once engaged it keeps zooming even if the fingers drift off the track, until they lift.
        /// A pending one-finger press on the track is cancelled so it does not become a seek.
        /// </summary>
        private static void PincaNaLinha(bool ui, bool noChat)
        {
            if (!Toque.Segurando)
            {
                if (_pincaNaLinha)
                {
                    _pincaNaLinha = false;
                    Plugin.Registro.LogInfo("[replay] linha do tempo: zoom " + _zoom.ToString("0.#", CultureInfo.InvariantCulture)
                        + "× pela pinça (janela " + Gravacao.Relogio(_janIni) + "–" + Gravacao.Relogio(_janIni + DurJanela) + ")");
                }
                return;
            }
            float fator = Toque.Pinca;
            if (fator == 1f || !(fator > 0f) || !float.IsFinite(fator) || _arrastoAoVivo)
            {
                return;
            }
            // The pinch centre arrives in screen pixels and is converted to layer units to compare
            // with the track.
            Vector2 centro = Toque.CentroDaPinca / Mathf.Max(0.0001f, _c.E);
            if (!_pincaNaLinha)
            {
                bool naLinha = ui && !AlgumPainelAberto && !noChat && (!_reuniaoNaTela || _barraNaReuniao)
                    && AreaDaLinha.Contains(centro);
                if (!naLinha || Olhos.GestoDoDedoNoMundo)
                {
                    return;
                }
                _pincaNaLinha = true;
                if (_arrastando)
                {
                    _arrastando = false;
                    _marcaNoClique = null;
                }
            }
            ZoomNaLinhaPorFator(fator, centro.x);
        }

        /// <summary>
        /// Stacks + − MAPA at the right, 12 units above the bar. The column moves left of the
        /// person card if they overlap, and above the save panel if that overlaps. It is not drawn
        /// at all when the save panel leaves no room below the top edge. On phones the buttons grow
        /// to the finger target and keep clear of the screen edge gesture zone.
        /// </summary>
        private static void DesenharZoomDoMapa()
        {
            bool celular = Toque.Celular;
            float lado = celular ? Mathf.Max(56f, AlvoAqui) : 56f;
            float vao = celular ? Mathf.Max(8f, VaoLinhaBotoes) : 8f;
            float direita = Barra.xMax;
            if (celular)
            {
                direita = Mathf.Min(direita, Mathf.Min(XDireita, W - Toque.BordaDoGesto / Mathf.Max(0.0001f, _c.E)));
            }
            float alto = 3f * lado + 2f * vao;
            float y = Barra.y - 12f - alto;
            Rect coluna = new Rect(direita - lado, y, lado, alto);
            if (_cartaoR.width > 0f && _cartaoR.Overlaps(coluna))
            {
                coluna.x = Mathf.Max(XEsquerda, _cartaoR.x - 12f - lado);
            }
            Rect painelSalvar = Salvar.PainelNaTela;
            if (painelSalvar.width > 0f && painelSalvar.Overlaps(coluna))
            {
                y = painelSalvar.y - 12f - alto;
                if (y < YTopo)
                {
                    return;
                }
                coluna.y = y;
            }
            Rect rMais = new Rect(coluna.x, y, lado, lado);
            Rect rMenos = new Rect(coluna.x, y + lado + vao, lado, lado);
            Rect rMapa = new Rect(coluna.x, y + 2f * (lado + vao), lado, lado);
            _areasUi.Add(coluna);
            bool podeAproximar = Olhos.PodeAproximar;
            bool podeAfastar = Olhos.PodeAfastar;
            Color apagado = new Color(1f, 1f, 1f, 0.28f);
            _bZoomMais.Por(rMais, "", false, true, 22f);
            _iZoomMais.Por(new Rect(rMais.center.x - 14f, rMais.center.y - 14f, 28f, 28f), Nativo.SpriteDe(Nativo.Glifo.Mais),
                podeAproximar ? Color.white : apagado, true);
            _bZoomMenos.Por(rMenos, "", false, true, 22f);
            _iZoomMenos.Por(new Rect(rMenos.center.x - 14f, rMenos.center.y - 14f, 28f, 28f), Nativo.SpriteDe(Nativo.Glifo.Menos),
                podeAfastar ? Color.white : apagado, true);
            _bZoomMapa.Por(rMapa, "MAPA", false, true, 15f);
        }

        /// No celular a velocidade gira 1x → 2x → 0,5x → 1x.
        private static int PassoDaVelocidadeNoCelular()
        {
            int agora = System.Array.IndexOf(Tocador.VELOCIDADES, Tocador.Vel);
            if (agora < 0)
            {
                agora = System.Array.IndexOf(Tocador.VELOCIDADES, 1f);
            }
            int i1 = System.Array.IndexOf(Tocador.VELOCIDADES, 1f);
            int i2 = System.Array.IndexOf(Tocador.VELOCIDADES, 2f);
            int iMeia = System.Array.IndexOf(Tocador.VELOCIDADES, 0.5f);
            if (i1 < 0 || i2 < 0 || iMeia < 0)
            {
                return 1;
            }
            // Example: with 1x at index 3 and 2x at index 5, from 1x the step is +2.
            return (agora == i1 ? i2 : agora == i2 ? iMeia : i1) - agora;
        }

        /// <summary>
        /// Lets the phone Rolagem turn a finger drag on an open panel into a row offset: the pixel
        /// value divided by the row height in pixels and rounded. Example: 46-unit rows at _c.E 1.5
        /// are 69 px, so 150 px becomes row 2. Panels that are closed stop their scroll.
        /// </summary>
        private static void RolarPorArrasto(bool ui)
        {
            if (_painelJogAberto && _pjR.width > 0f)
            {
                _rolFiltros.Atualizar(NaCamada(_pjR), _maxRolFiltros);
                _pjRolagem = Mathf.RoundToInt(_rolFiltros.Valor / Mathf.Max(1f, _passoRolFiltros));
            }
            else
            {
                _rolFiltros.Parar();
            }
            if (_destaquesAbertos && _dR.width > 0f)
            {
                _rolDestaques.Atualizar(NaCamada(_dR), _maxRolDestaques);
                _destRol = Mathf.RoundToInt(_rolDestaques.Valor / Mathf.Max(1f, _passoRolDestaques));
                return;
            }
            _rolDestaques.Parar();
        }

        // ------------------------------------------------------------- //
        // SAIR DO REPLAY?
        // ------------------------------------------------------------- //

        private static void UpdateSair()
        {
            if (!Entrada.Clique)
            {
                return;
            }
            if (Clicou(_bSairSim))
            {
                _sairAberto = false;
                Nativo.Clique();
                Plugin.Registro.LogInfo("[replay] SAIR DO REPLAY? → SAIR");
                Palco.Sair();
                return;
            }
            if (Clicou(_bSairNao) || !_sR.Contains(_c.MouseAqui))
            {
                _sairAberto = false;
                Plugin.Registro.LogInfo("[replay] SAIR DO REPLAY? → continuar");
            }
        }

        /// <summary>
        /// The dialog parts exist only on phones. Without them the open flag is cleared, so the
        /// dialog never blocks input on desktop.
        /// </summary>
        private static void DesenharSair(Gravacao g)
        {
            if (_sVeu == null)
            {
                _sairAberto = false;
                return;
            }
            // The veil spans the whole screen and enters _areasUi, so a click anywhere is taken by
            // the dialog instead of the map.
            Rect veu = new Rect(-10f, -10f, W + 20f, H + 20f);
            _sVeu.Por(veu, new Color(0f, 0f, 0f, 0.55f), true);
            _areasUi.Add(veu);
            float alvo = Mathf.Max(56f, AlvoAqui);
            float largura = Mathf.Min(620f, W - 32f);
            float altura = 150f + alvo;
            Rect r = new Rect((W - largura) / 2f, (H - altura) / 2f, largura, altura);
            _sR = r;
            Painel(_sBorda, _sFundo, r, true);
            _sTitulo.Por(new Rect(r.x + 24f, r.y + 16f, largura - 48f, 50f), "SAIR DO REPLAY?", 32f, Color.white, TextAlignmentOptions.Center, true);
            _sTexto.Por(new Rect(r.x + 24f, r.y + 66f, largura - 48f, 40f), Textos.Limpo(g.Titulo ?? "", 40), 20f, Nativo.Apagado, TextAlignmentOptions.Center, true);
            float lb = (largura - 48f - 16f) / 2f;
            float yb = r.yMax - 20f - alvo;
            _bSairNao.Por(new Rect(r.x + 24f, yb, lb, alvo), "CONTINUAR", false, true, 22f);
            _bSairSim.Por(new Rect(r.x + 24f + lb + 16f, yb, lb, alvo), "SAIR", false, true, 22f);
        }

        /// Abrir as opções pausa o replay; fechar volta a tocar se foi a
        /// abertura que pausou.
        private static void PausaDasOpcoes()
        {
            if (_opcoesAbertas == _opcoesAntes)
            {
                return;
            }
            _opcoesAntes = _opcoesAbertas;
            if (_opcoesAbertas)
            {
                if (Tocador.Tocando)
                {
                    Tocador.AlternarPlay();
                    _pausouNasOpcoes = true;
                    Plugin.Registro.LogInfo("[replay] opções abertas: replay pausado");
                }
                return;
            }
            if (!_pausouNasOpcoes)
            {
                return;
            }
            _pausouNasOpcoes = false;
            if (Tocador.G != null && !Tocador.Tocando && !Salvar.Ativo && !_destaquesAbertos && !_ajudaAberta && !ExportaBonecos.Ocupado)
            {
                Tocador.AlternarPlay();
                Plugin.Registro.LogInfo("[replay] opções fechadas: replay voltou a tocar");
            }
        }

        /// <summary>Cliques nos botões do cartão da pessoa.</summary>
        private static bool CliqueNoCartao()
        {
            if (Clicou(_bVerVisao))
            {
                // "Ver visão" de quem a câmera JÁ segue volta pra câmera livre
                if (!Olhos.Livre && Olhos.Pov == Olhos.Selecionado)
                {
                    Olhos.CameraLivre();
                }
                else Olhos.VerJogador(Olhos.Selecionado);
                Nativo.Clique();
                return true;
            }
            if (Clicou(_bSeguir))
            {
                Olhos.Seguir = !Olhos.Seguir;
                Nativo.Clique();
                return true;
            }
            if (Clicou(_bHud))
            {
                HudPessoa.Ligado = !HudPessoa.Ligado;
                Nativo.Clique();
                return true;
            }
            if (Clicou(_bFecharSel))
            {
                Olhos.Selecionar(-1);
                // com a interface escondida, fechar o cartão solto também
                if (_cartaoSoltoDe >= 0)
                {
                    _cartaoSoltoDe = -1;
                    Plugin.Registro.LogInfo("[replay] cartão fechado (X; a interface continua escondida)");
                }
                return true;
            }
            return false;
        }

        /// <summary>Um quadro pra trás/frente (teclas [ e ], e os botões da
        /// linha do tempo).</summary>
        private static void PassoDeQuadro(int passos)
        {
            try
            {
                float tg = Tocador.PassoQuadro(passos);
                if (++_passosAvisados <= 3)
                {
                    Plugin.Registro.LogInfo("[replay] quadro a quadro " + (passos > 0 ? "]" : "[")
                        + ": " + Gravacao.Relogio(Mathf.Max(0f, Tocador.ParaClipe(tg)))
                        + " (teclas [ e ] ou os botões da linha do tempo)");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] quadro a quadro: " + e.Message);
            }
        }

        /// <summary>
        /// Routes a click inside the options panel by row index, which is the Op value. TAMANHO is
        /// a segmented row: a segment sets the interface size and the panel stays open. For the
        /// other rows, each case checks again the conditions that draw the row greyed, so a click
        /// on a disabled row does nothing.
        /// </summary>
        private static void CliqueNasOpcoes(Gravacao g)
        {
            if (Clicou(_oFechar)) { _opcoesAbertas = false; return; }
            for (int i = 0; i < OPCOES; i++)
            {
                LinhaDeOpcao L = _op[i];
                if (L == null)
                {
                    continue;
                }
                // TAMANHO é uma linha de segmentos: o clique escolhe o tamanho
                // (não fecha o painel).
                if (i == (int)Op.Tamanho)
                {
                    int giro = L.SegmentoClicado();
                    if (giro >= 0)
                    {
                        ConfigDaInterface.Definir(giro);
                        Nativo.Clique();
                        return;
                    }
                    continue;
                }
                if (!L.Clicou())
                {
                    continue;
                }
                Nativo.Clique();
                switch ((Op)i)
                {
                    case Op.SalvarMomento:
                        if (!Recursos.SalvarRapido || Salvar.Ocupado)
                        {
                            return;
                        }
                        _opcoesAbertas = false;
                        Plugin.Registro.LogInfo("[replay] opções: SALVAR MOMENTO");
                        // The closing edge is processed right away, before the save starts,
                        // instead of on the next Update.
                        PausaDasOpcoes();
                        Salvar.SalvarRapido("painel REPLAY");
                        return;
                    case Op.SalvarInteira:
                        if (!OpcaoNaTela(Op.SalvarInteira) || Salvar.Ocupado || g.EhTrecho)
                        {
                            return;
                        }
                        _opcoesAbertas = false;
                        Plugin.Registro.LogInfo("[replay] opções: SALVAR A PARTIDA INTEIRA");
                        PausaDasOpcoes();
                        Salvar.SalvarInteira();
                        return;
                    case Op.FotoBonecos:
                        if (!Recursos.Bonecos)
                        {
                            return;
                        }
                        if (!ExportaBonecos.Ocupado)
                        {
                            _opcoesAbertas = false;
                            ExportaBonecos.PedirPeloBotao();
                        }
                        return;
                    case Op.AjustarUltimo:
                        if (!Salvar.TemUltimo || Salvar.Ocupado)
                        {
                            return;
                        }
                        _opcoesAbertas = false;
                        Plugin.Registro.LogInfo("[replay] opções: AJUSTAR O ÚLTIMO SALVO");
                        PausaDasOpcoes();
                        Salvar.AjustarOUltimo();
                        return;
                    case Op.NomeVermelho:
                        Configuracao.NomesVermelhos = !Configuracao.NomesVermelhos;
                        Plugin.Registro.LogInfo("[replay] opções: NOME VERMELHO "
                            + (Configuracao.NomesVermelhos ? "SIM" : "NÃO"));
                        return;
                    case Op.Fantasmas:
                        Olhos.Fantasmas = !Olhos.Fantasmas;
                        Plugin.Registro.LogInfo("[replay] opções: FANTASMAS " + (Olhos.Fantasmas ? "SIM" : "NÃO"));
                        return;
                    case Op.HudPessoa:
                        HudPessoa.Ligado = !HudPessoa.Ligado;
                        Plugin.Registro.LogInfo("[replay] opções: HUD DA PESSOA "
                            + (HudPessoa.Ligado ? "SIM" : "NÃO"));
                        return;
                    case Op.SimularTarefas:
                        _simularTarefas.Valor = !_simularTarefas.Valor;
                        return;
                    case Op.ChatAberto:
                        _chatAberto.Valor = !_chatAberto.Valor;
                        return;
                    case Op.PularReunioes:
                        PularReunioes = !PularReunioes;
                        Plugin.Registro.LogInfo("[replay] opções: PULAR REUNIÕES "
                            + (PularReunioes ? "SIM" : "NÃO"));
                        return;
                    case Op.CapturaLimpa:
                        _opcoesAbertas = false;
                        AlternarCapturaLimpa();
                        return;
                    case Op.Destaques:
                        // Highlights, shortcuts and exit clear _pausouNasOpcoes, so closing the
                        // options does not resume playback under the panel that opens next.
                        _pausouNasOpcoes = false;
                        _opcoesAbertas = false;
                        AbrirDestaques(g);
                        return;
                    case Op.Atalhos:
                        if (!Recursos.Atalhos)
                        {
                            return;
                        }
                        _pausouNasOpcoes = false;
                        _opcoesAbertas = false;
                        _ajudaAberta = true;
                        return;
                    case Op.Sair:
                        _pausouNasOpcoes = false;
                        _opcoesAbertas = false;
                        Plugin.Registro.LogInfo("[replay] opções: SAIR DO REPLAY");
                        Palco.Sair();
                        return;
                }
            }
        }

        /// Abre o painel de DESTAQUES (o cálculo roda numa thread, uma vez por gravação).
        private static void AbrirDestaques(Gravacao g)
        {
            _destaquesAbertos = true;
            _destRol = 0;
            if (!object.ReferenceEquals(_destDe, g))
            {
                _destDe = g;
                _destaques = null;
                Gravacao gg = g;
                _tDestaques = System.Threading.Tasks.Task.Run(() => Destaques.Calcular(gg));
            }
            Plugin.Registro.LogInfo("[replay] destaques abertos"
                + (_destaques != null ? " (" + _destaques.Count + ")" : " (calculando numa thread)"));
        }

        /// Quando o cálculo termina, os destaques chegam na variável e o
        /// painel passa a desenhar (Task.IsCompleted é barato).
        private static void PollDestaques()
        {
            System.Threading.Tasks.Task<System.Collections.Generic.List<Destaque>> t = _tDestaques;
            if (t == null || !t.IsCompleted)
            {
                return;
            }
            _tDestaques = null;
            try
            {
                _destaques = t.IsFaulted || t.IsCanceled ? new System.Collections.Generic.List<Destaque>() : t.Result;
            }
            catch
            {
                _destaques = new System.Collections.Generic.List<Destaque>();
            }
            Plugin.Registro.LogInfo("[replay] destaques prontos: " + _destaques.Count + " momento(s)"
                + (_destaques.Count > 0 ? " — o melhor: " + _destaques[0].Titulo + " (" + _destaques[0].Pontos + " pts)" : ""));
        }

        /// <summary>Clique no painel de destaques: fecha (X); numa LINHA pula
        /// o replay pro momento; "SALVAR" abre o salvar com o trecho certo.</summary>
        private static void CliqueNosDestaques(Gravacao g, Vector2 mouse)
        {
            if (Clicou(_dFechar)) { _destaquesAbertos = false; return; }
            System.Collections.Generic.List<Destaque> ds = _destaques;
            if (ds == null)
            {
                return;
            }
            for (int i = 0; i < MAX_DEST; i++)
            {
                if (_dLinhaR[i].width <= 0f || _dIdx[i] < 0 || _dIdx[i] >= ds.Count)
                {
                    continue;
                }
                Destaque d = ds[_dIdx[i]];
                if (Clicou(_dSalvar[i]))
                {
                    _destaquesAbertos = false;
                    Nativo.Clique();
                    Salvar.SalvarTrecho(d.T0, d.T1, d.Momento, d.Titulo);
                    return;
                }
                if (_dLinhaR[i].Contains(mouse))
                {
                    Nativo.Clique();
                    IrParaDestaque(g, d);
                    return;
                }
            }
        }

        /// O replay pula pro momento do destaque, põe a visão sugerida (ou a
        /// câmera livre no lugar) e volta a tocar se estava parado.
        private static void IrParaDestaque(Gravacao g, Destaque d)
        {
            try
            {
                Tocador.Pular(Tocador.DoClipe(ClipePreso(d.T0)));
                string quem = "câmera como estava";
                if (d.PovSugerido >= 0 && Palco.Achar(d.PovSugerido) != null)
                {
                    Olhos.VerJogador(d.PovSugerido);
                    quem = "visão de " + g.NomeDe(d.PovSugerido);
                }
                else if (d.TemFoco)
                {
                    Olhos.CameraLivre();
                    Olhos.Seguir = false;
                    CameraLivreDoOlhos.Escrever(
                        new Vector2(d.FocoX, d.FocoY + 0.36f),
                        Mathf.Max(3.5f, Olhos.Estado()[3]));
                    quem = "câmera livre no lugar";
                }
                if (!Tocador.Tocando)
                {
                    Tocador.AlternarPlay();
                }
                Plugin.Registro.LogInfo("[replay] destaque: " + d.Titulo + " — pulei pra "
                    + Gravacao.Relogio(Mathf.Max(0f, Tocador.ParaClipe(Tocador.T))) + " (" + quem + ")");
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] ir pro destaque: " + e.Message);
            }
        }

        /// <summary>
        /// True only when paused within 0.05 s of the end, so a replay still playing into its last
        /// moment does not show the end box.
        /// </summary>
        private static bool NoFim
        {
            get { return !Tocador.Tocando && Tocador.T >= Tocador.Fim - 0.05f; }
        }

        /// <summary>
        /// Replay travado: só DESTRAVAR, a tecla M e, no fim, ASSISTIR DE NOVO
        /// ou SAIR.
        /// </summary>
        private static void UpdateTravado()
        {
            // CELULAR: o 1º toque só faz o DESTRAVAR aparecer; o clique só
            // vale se ele já estava na tela.
            if (Toque.Celular && Toque.Desceu)
            {
                // Captured on finger down, before DesenharTravado's touch handling makes the
                // button visible.
                _destravarJaEstava = _bDestravar != null && _bDestravar.Visivel;
            }

            // 1º M mostra o que vai salvar; o 2º M em até 5 s destrava e salva.
            if (TeclaM())
            {
                // First M, or an M after the 5 s window: shows what would be saved and opens the
                // window. A second M inside it unlocks this replay and saves.
                if (Time.unscaledTime > _mTravadoAte)
                {
                    string previsao = Salvar.DescreverSalvarAgora();
                    _mTravadoAte = Time.unscaledTime + 5f;
                    Salvar.Recado((previsao ?? "<b>Vai salvar</b> o que acabou de passar")
                        + " — aperte M de novo pra salvar.", 5f);
                    Plugin.Registro.LogInfo("[replay] tecla M no replay travado: mostrei o que vai salvar ("
                        + (previsao ?? "sem previsão") + "); o 2º M salva");
                    return;
                }
                _mTravadoAte = 0f;
                Palco.DestravadoPeloUsuario = true;  // só neste replay
                Plugin.Registro.LogInfo("[replay] tecla M no replay travado: destravei (só neste replay) e salvei");
                Salvar.SalvarRapido("tecla M (replay travado)");
                return;
            }
            if (!Entrada.Clique)
            {
                return;
            }

            if (NoFim && Clicou(_bDestravarFim))
            {
                Palco.DestravadoPeloUsuario = true;
                _bDestravar.Esconder();
                _bDestravarFim.Esconder();
                Nativo.Clique();
                Plugin.Registro.LogInfo("[replay] visão DESTRAVADA por ele pra SALVAR UM PEDAÇO (só neste replay)");
                Salvar.SalvarRapido("SALVAR UM PEDAÇO");
                return;
            }
            if (Clicou(_bDestravar))
            {
                // On phones the tap unlocks only if the button was already on screen when the
                // finger went down; the first tap merely reveals it.
                if (!Toque.Celular || _destravarJaEstava)
                {
                    Palco.DestravadoPeloUsuario = true;
                    _bDestravar.Esconder();
                    _bDestravarFim.Esconder();
                    Nativo.Clique();
                    Plugin.Registro.LogInfo("[replay] visão DESTRAVADA por ele (só neste replay): linha do tempo, lista e SALVAR de volta");
                    return;
                }
            }

            // ASSISTIR DE NOVO and SAIR exist only at the real end.
            if (!NoFim)
            {
                return;
            }
            if (Clicou(_bDeNovo))
            {
                Tocador.Pular(Tocador.Inicio);
                if (!Tocador.Tocando)
                {
                    Tocador.AlternarPlay();
                }
                return;
            }
            if (Clicou(_bSairFim))
            {
                Palco.Sair();
                return;
            }
        }

        /// <summary>Desenho do replay travado: o DESTRAVAR aparece quando o
        /// mouse mexe (por 2,5 s) e, no fim, a caixa com as escolhas.</summary>
        private static void DesenharTravado(Gravacao g)
        {
            // o aviso não vai pra tela no replay travado; fica no log uma vez
            if (!string.IsNullOrEmpty(Palco.AvisoNaTela) && !_anotouAvisoTravado)
            {
                _anotouAvisoTravado = true;
                Plugin.Registro.LogWarning("[replay] visão travada: aviso NÃO mostrado na tela (regra do reproduzir): "
                    + Palco.AvisoNaTela);
            }

            if (Toque.Celular)
            {
                if (Toque.Desceu || Toque.Segurando)
                {
                    _mouseMexeuEm = Time.unscaledTime;  // mexeu no celular = tocou
                }
            }
            else
            {
                Vector3 mouse = Entrada.Tela;
                if ((mouse - _mouseTravado).sqrMagnitude > 16f)
                {
                    _mouseTravado = mouse;
                    _mouseMexeuEm = Time.unscaledTime;
                }
            }
            if (!NoFim && Time.unscaledTime - _mouseMexeuEm < 2.5f)
            {
                Rect caixa = Toque.Celular
                    ? new Rect(W / 2f - 95f, YTopo, 190f, Mathf.Max(46f, AlvoAqui))
                    : new Rect(W / 2f - 95f, MARGEM, 190f, 46f);
                _areasUi.Add(caixa);
                _bDestravar.Por(caixa, "DESTRAVAR", false, true, 17f);
            }
            else
            {
                _bDestravar.Esconder();
            }

            if (!NoFim)
            {
                _bDestravarFim.Esconder();
                // Without the end box, the end's unlock button is hidden so a stale rectangle
                // cannot take the click in UpdateTravado.
                return; // os botões do fim são só do fim de verdade
            }

            Rect fim = new Rect(W / 2f - 320f, H / 2f - 155f, 640f, 310f);
            _areasUi.Add(fim);
            _fimBorda.Por(new Rect(fim.x - 2f, fim.y - 2f, fim.width + 4f, fim.height + 4f), Nativo.BordaPainel, true);
            _fimFundo.Por(fim, Nativo.PainelForte, true);
            _fimTitulo.Por(new Rect(fim.x + 24f, fim.y + 24f, fim.width - 48f, 60f),
                Textos.Limpo(g.Titulo ?? "Fim", 40), 34f, Color.white, TextAlignmentOptions.Center, true);
            // The top button's label depends on whether quick save is available, but either way a
            // click unlocks this replay and calls Salvar.SalvarRapido.
            _bDestravarFim.Por(new Rect(fim.x + 40f, fim.yMax - 166f, fim.width - 80f, 56f),
                Recursos.SalvarRapido ? "SALVAR UM PEDAÇO" : "DESTRAVAR", false, true, 20f);
            _bDeNovo.Por(new Rect(fim.x + 40f, fim.yMax - 96f, 320f, 64f),
                "ASSISTIR DE NOVO", false, true, 24f);
            _bSairFim.Por(new Rect(fim.xMax - 40f - 220f, fim.yMax - 96f, 220f, 64f),
                "SAIR", false, true, 24f);
        }

        /// <summary>
        /// O mapa do jogo aberto por cima do replay (não o da tela da pessoa):
        /// a interface do replay some enquanto ele está aberto.
        /// </summary>
        private static bool MapaDoJogoAberto()
        {
            try
            {
                return MapBehaviour.Instance != null
                    && MapBehaviour.Instance.IsOpen
                    && !TelaDaPessoa.MapaEhDaTela;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------- //
        // Marcadores F9
        // ------------------------------------------------------------- //
        // O filme.ndjson da partida (ou, num momento salvo, o da partida de
        // origem) guarda os marcadores F9; a leitura roda numa thread e a
        // lista vira marcas na próxima montagem.
        private static string ArquivoDosMarcadores(Gravacao g)
        {
            try
            {
                if (!g.EhTrecho)
                {
                    if (string.IsNullOrEmpty(g.Pasta))
                    {
                        return null;  // partida sem pasta: sem filme
                    }
                    string arq = System.IO.Path.Combine(g.Pasta, "filme.ndjson");
                    return System.IO.File.Exists(arq) ? arq : null;
                }
                // Momento salvo: procura o filme da PARTIDA de origem.
                string origem = g.Origem;
                if (string.IsNullOrEmpty(origem) || origem.Length > 64)
                {
                    return null;
                }
                if (origem.IndexOf('/') >= 0 || origem.IndexOf('\\') >= 0
                    || origem.IndexOf(':') >= 0 || origem.IndexOf("..", System.StringComparison.Ordinal) >= 0
                    || origem.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                {
                    return null;  // não é nome de pasta de replay
                }
                foreach (string raiz in new[] { Catalogo.Pasta, Catalogo.PastaOlho })
                {
                    if (string.IsNullOrEmpty(raiz))
                    {
                        continue;
                    }
                    string arq = System.IO.Path.Combine(raiz, origem, "filme.ndjson");
                    if (System.IO.File.Exists(arq))
                    {
                        return arq;
                    }
                }
                return null;  // a partida de origem não está no disco
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] marcadores, achar o filme: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Pede os marcadores da gravação uma vez por gravação: do próprio
        /// arquivo (.sp) ou do filme.ndjson, lido numa thread.
        /// </summary>
        private static void PedirMarcadores(Gravacao g)
        {
            if (object.ReferenceEquals(_marcDe, g))
            {
                return;
            }
            _marcDe = g;
            // Cleared before the new request so a list belonging to the previous recording is
            // never applied.
            _marcadoresLidos = null;
            _marcadoresAplicados = false;
            _marcadoresDeOnde = null;

            try
            {
                // Os marcadores moram DENTRO do .sp: passam direto.
                if (g.Marcadores.Count > 0)
                {
                    var semArq = new System.Collections.Generic.List<Ato>(g.Marcadores.Count);
                    foreach (Ato m in g.Marcadores)
                    {
                        semArq.Add(new Ato { T = m.T, A = m.A, Texto = Textos.Limpo(m.Texto, 30) });
                        if (semArq.Count >= 200)
                        {
                            break;
                        }
                    }
                    _marcadoresDeOnde = "o próprio arquivo";
                    _marcadoresLidos = semArq;
                    return;
                }
                string arq = ArquivoDosMarcadores(g);
                if (arq == null)
                {
                    return;
                }
                // Only the source of the markers, for the log.
                _marcadoresDeOnde = g.EhTrecho ? "partida de origem \"" + g.Origem + "\"" : "a partida aberta";
                // Num momento salvo, só entram os marcadores dentro dos cortes.
                float[][] cortes = null;
                if (g.EhTrecho)
                {
                    try
                    {
                        System.Collections.Generic.List<float[]> todos = Trecho.NormalizarCortes(g.Cortes);
                        cortes = new float[todos.Count][];
                        for (int ci = 0; ci < todos.Count; ci++)
                        {
                            // Each normalized cut is copied into a fresh two-element array before
                            // the worker starts, so the thread uses only its own snapshot.
                            cortes[ci] = new[] { todos[ci][0], todos[ci][1] };
                        }
                    }
                    catch
                    {
                        cortes = null;  // cortes ilegíveis: as marcas entram inteiras
                    }
                }
                Gravacao gg = g;
                System.Threading.Tasks.Task.Run(() =>
                {
                    var lista = new System.Collections.Generic.List<Ato>();
                    try
                    {
                        foreach (string linha in System.IO.File.ReadLines(arq))
                        {
                            if (linha.IndexOf("\"marcador\"", System.StringComparison.Ordinal) < 0)
                            {
                                continue;
                            }
                            try
                            {
                                using (JsonDocument doc = JsonDocument.Parse(linha))
                                {
                                    JsonElement el = doc.RootElement;
                                    if (!el.TryGetProperty("e", out JsonElement ev) || ev.GetString() != "marcador")
                                    {
                                        continue;
                                    }
                                    float t = el.TryGetProperty("t", out JsonElement te) && te.TryGetSingle(out float tf) ? tf : -1f;
                                    if (t < 0f || !float.IsFinite(t))
                                    {
                                        continue;
                                    }
                                    if (cortes != null)
                                    {
                                        bool dentro = false;
                                        for (int ci = 0; ci < cortes.Length && !dentro; ci++)
                                        {
                                            dentro = t >= cortes[ci][0] - 0.01f && t <= cortes[ci][1] + 0.01f;
                                        }
                                        if (!dentro)
                                        {
                                            continue;
                                        }
                                    }

                                    int id = el.TryGetProperty("i", out JsonElement ie) && ie.TryGetInt32(out int iv) ? iv : -1;
                                    string nome = el.TryGetProperty("nome", out JsonElement ne) && ne.ValueKind == JsonValueKind.String
                                        ? ne.GetString()
                                        : "Marcador";
                                    lista.Add(new Ato { T = t, A = id, Texto = Textos.Limpo(nome, 30) });
                                    if (lista.Count >= 200)
                                    {
                                        break;
                                    }
                                }
                            }
                            catch { /* linha torta — pula */ }
                        }
                    }
                    catch { /* arquivo sumiu no meio da leitura: a lista fica como está */ }
                    // A read that finishes after the recording changed is dropped; the newer
                    // request owns _marcadoresLidos.
                    if (object.ReferenceEquals(_marcDe, gg))
                    {
                        _marcadoresLidos = lista;
                    }
                });
            }
            catch { }
        }

        // ------------------------------------------------------------- //
        // Marcas da linha do tempo
        // ------------------------------------------------------------- //

        private static string N(Gravacao g, int id)
        {
            return Textos.Limpo(g.NomeDe(id), 18);
        }

        /// <summary>
        /// Returns the id only if it is within 0 to 199 and is a person in the recording, otherwise
        /// -1. Ids 200 and above, such as the 253 vote target, are never treated as people.
        /// </summary>
        private static int Valido(Gravacao g, int id)
        {
            if (id < 0 || id >= 200 || !g.Gente.ContainsKey(id))
            {
                return -1;
            }
            return id;
        }

        /// <summary>
        /// Adds a mark to _marcasDados and returns it for filling. T1 is raised to T0 when given
        /// earlier.
        /// </summary>
        private static Marca NovaMarca(TipoMarca tipo, float t0, float t1, bool faixa)
        {
            Marca m = new Marca { Tipo = tipo, T0 = t0, T1 = Mathf.Max(t0, t1), Faixa = faixa };
            _marcasDados.Add(m);
            return m;
        }

        /// <summary>
        /// Adds an id to Quem, and also to QuemPublico when its part is public, without duplicates.
        /// Negative ids from Valido are ignored, so callers can pass failed lookups directly.
        /// </summary>
        private static void Quem(Marca m, int id, bool publico)
        {
            if (id < 0)
            {
                return;
            }
            if (!m.Quem.Contains(id))
            {
                m.Quem.Add(id);
            }
            if (publico && !m.QuemPublico.Contains(id))
            {
                m.QuemPublico.Add(id);
            }
        }

        /// <summary>
        /// Whole seconds, at least 1: 0.4 gives "1 s" and 4.6 gives "5 s".
        /// </summary>
        private static string Segundos(float s)
        {
            return Mathf.Max(1, Mathf.RoundToInt(s)) + " s";
        }

        /// <summary>
        /// Builds the timeline marks for a recording once. It rebuilds a single extra time when the
        /// F9 markers arrive. Each kind is built in its own try, so one broken data set only loses
        /// that kind. When over MAX_MARCAS, all vents are dropped first, then all abilities, then
        /// all sabotages, and only then is the list cut. After that the marks are sorted by draw
        /// priority and start time, numbered, counted per kind, and the box pool grows to match.
        /// The summary is logged only when its text changes.
        /// </summary>
        private static void MontarMarcas(Gravacao g)
        {
            PedirMarcadores(g);
            // The markers have just arrived: clearing _marcasDe forces the rebuild below, and
            // _marcadoresAplicados makes sure this happens once.
            if (!_marcadoresAplicados && _marcadoresLidos != null)
            {
                _marcadoresAplicados = true;
                _marcasDe = null;  // os marcadores chegaram: refaz
            }
            if (object.ReferenceEquals(_marcasDe, g))
            {
                return;
            }
            _marcasDe = g;
            _marcasDados.Clear();
            int comAutor = 0;
            int sabotagens = 0;
            try
            {
                MarcasDeReuniao(g);
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] marcas de reunião: " + e.Message);
            }
            try
            {
                MarcasDeSabotagem(g, out comAutor, out sabotagens);
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] marcas de sabotagem: " + e.Message);
            }
            try
            {
                MarcasDeKill(g);
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] marcas de kill: " + e.Message);
            }
            try
            {
                MarcasDeDuto(g);
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] marcas de duto: " + e.Message);
            }
            try
            {
                MarcasDeHabilidade(g);
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] marcas de habilidade: " + e.Message);
            }
            int marcadores = 0;
            try
            {
                // Markers are used only once flagged as applied, so the list is read together with
                // the flag that caused this rebuild.
                List<Ato> lidos = _marcadoresAplicados ? _marcadoresLidos : null;
                if (lidos != null)
                {
                    foreach (Ato a in lidos)
                    {
                        Marca m = NovaMarca(TipoMarca.Marcador, a.T, a.T, false);
                        int id = Valido(g, a.A);
                        m.Texto = (a.Texto ?? "Marcador") + (id >= 0 ? " (" + N(g, id) + ")" : "");
                        m.TextoAnonimo = m.Texto;
                        Quem(m, id, true);
                        marcadores++;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] marcas de marcador: " + e.Message);
            }

            // Teto: saem primeiro os dutos, depois as habilidades, depois as sabotagens.
            int total = _marcasDados.Count;
            // Whole kinds are removed at once. Example: 1700 marks with 300 vents drop to 1400 and
            // stop there.
            if (_marcasDados.Count > MAX_MARCAS)
            {
                _marcasDados.RemoveAll(m => m.Tipo == TipoMarca.Duto);
            }
            if (_marcasDados.Count > MAX_MARCAS)
            {
                _marcasDados.RemoveAll(m => m.Tipo == TipoMarca.Habilidade);
            }
            if (_marcasDados.Count > MAX_MARCAS)
            {
                _marcasDados.RemoveAll(m => m.Tipo == TipoMarca.Sabotagem);
            }
            if (_marcasDados.Count > MAX_MARCAS)
            {
                _marcasDados.RemoveRange(MAX_MARCAS, _marcasDados.Count - MAX_MARCAS);
            }
            if (total != _marcasDados.Count)
            {
                Plugin.Registro.LogWarning("[replay] marcas: " + total + " passam do teto de " + MAX_MARCAS
                    + " peças — saíram " + (total - _marcasDados.Count) + " (dutos, depois habilidades, depois sabotagens)");
            }
            // The order sets each mark's Indice and which box shows it, and it is the order the
            // tooltip hash mixes in.
            _marcasDados.Sort((a, b) =>
            {
                int p = PRIORIDADE_DESENHO[(int)a.Tipo].CompareTo(PRIORIDADE_DESENHO[(int)b.Tipo]);
                return p == 0 ? a.T0.CompareTo(b.T0) : p;
            });
            for (int t = 0; t < TIPOS; t++)
            {
                _contaTipo[t] = 0;
            }
            for (int i = 0; i < _marcasDados.Count; i++)
            {
                _marcasDados[i].Indice = i;
                _contaTipo[(int)_marcasDados[i].Tipo]++;
            }
            _dicaChave = long.MinValue;
            // Boxes are never freed during a replay; extra boxes beyond the current marks are
            // hidden by DesenharMarcas.
            while (_marcas.Count < _marcasDados.Count && _marcas.Count < MAX_MARCAS)
            {
                Caixa cx = _c.NovaCaixa(false);
                cx.Reserva = _reservaMarcas;
                cx.IndiceNaReserva = _marcas.Count;
                _marcas.Add(cx);
            }
            if (_marcasDados.Count > MAX_MARCAS && !_avisouMarcas)
            {
                _avisouMarcas = true;
                Plugin.Registro.LogWarning("[replay] marcas: " + _marcasDados.Count + " — só as " + MAX_MARCAS
                    + " primeiras (por tipo) aparecem na linha do tempo");
            }
            string resumo = "[replay] marcas: " + _contaTipo[0] + " kill(s), " + _contaTipo[1] + " reunião(ões), "
                + _contaTipo[2] + " sabotagem(ns) (" + comAutor + "/" + sabotagens + " com autor), "
                + _contaTipo[3] + " duto(s)" + (g.Dutos.Count > 0 ? " [gravados]" : " [dos quadros]") + ", "
                + _contaTipo[4] + " habilidade(s), " + marcadores + " marcador(es) F9"
                + (_marcadoresAplicados
                    ? " (de " + (_marcadoresDeOnde ?? "?") + ")"
                    : _marcadoresDeOnde != null
                        ? " (lendo " + _marcadoresDeOnde + "…)"
                        : g.EhTrecho
                            ? " (momento salvo sem a partida de origem no disco: o trecho ainda não leva marcador)"
                            : " (esta partida não tem filme.ndjson)");
            if (resumo != _resumoDasMarcas)
            {
                _resumoDasMarcas = resumo;
                Plugin.Registro.LogInfo(resumo);
            }
        }

        /// <summary>
        /// Pairs ReuniaoOn with ReuniaoOff into bands. An On that comes while another meeting is
        /// still open closes the earlier one at the new start. An Off with no open meeting is
        /// ignored, and a meeting still open at the end lasts until the recording's Duracao.
        /// </summary>
        private static void MarcasDeReuniao(Gravacao g)
        {
            Ato aberta = null;
            foreach (Ato a in g.Atos)
            {
                if (a.Tipo == TipoAto.ReuniaoOn)
                {
                    if (aberta != null)
                    {
                        FecharReuniao(g, aberta, a.T);
                    }
                    aberta = a;
                }
                else if (a.Tipo == TipoAto.ReuniaoOff && aberta != null)
                {
                    FecharReuniao(g, aberta, a.T);
                    aberta = null;
                }
            }
            if (aberta != null)
            {
                FecharReuniao(g, aberta, g.Duracao);
            }
        }

        /// <summary>
        /// Builds one meeting band and its text. The title depends on who reported which body, or
        /// on whether it was an emergency button. The result is looked for from the meeting start
        /// up to 12 s after its end, but no later than the next meeting start. The first vote
        /// record in that range decides: ejected person, tie or nobody. Without any, the first
        /// Ejetado act in range is used. Every named person counts as public for the player filter.
        /// </summary>
        private static void FecharReuniao(Gravacao g, Ato on, float fim)
        {
            Marca m = NovaMarca(TipoMarca.Reuniao, on.T, fim, true);
            int quem = Valido(g, on.A);
            int corpo = Valido(g, on.B);
            string titulo;
            if (corpo >= 0 && quem >= 0)
            {
                titulo = "Reunião — " + N(g, quem) + " reportou o corpo de " + N(g, corpo);
            }
            else if (corpo >= 0)
            {
                titulo = "Reunião — corpo de " + N(g, corpo) + " reportado";
            }
            else if (on.Flag)
            {
                titulo = "Botão de emergência" + (quem >= 0 ? " — " + N(g, quem) : "");
            }
            else
            {
                titulo = "Reunião" + (quem >= 0 ? " — chamada por " + N(g, quem) : "");
            }
            Quem(m, quem, true);
            Quem(m, corpo, true);

            // Example: a meeting from 100 to 160 with the next one at 165 gives a limit of 165
            // instead of 172.
            float limite = fim + 12f;
            foreach (Ato a in g.Atos)
            {
                if (a.Tipo == TipoAto.ReuniaoOn && a.T > on.T)
                {
                    limite = Mathf.Min(limite, a.T);
                    break;
                }
            }
            string resultado = null;
            foreach (Votacao v in g.Votacoes)
            {
                if (v.T < on.T || v.T > limite)
                {
                    continue;
                }
                int ejetado = Valido(g, v.Ejetado);
                if (ejetado >= 0)
                {
                    resultado = N(g, ejetado) + " foi ejetado";
                    Quem(m, ejetado, true);
                    break;
                }
                resultado = v.Empate ? "Empate — ninguém foi ejetado" : "Ninguém foi ejetado";
                break;
            }
            if (resultado == null)
            {
                foreach (Ato a in g.Atos)
                {
                    if (a.Tipo != TipoAto.Ejetado || a.T < on.T || a.T > limite)
                    {
                        continue;
                    }
                    int ejetado = Valido(g, a.A);
                    if (ejetado >= 0)
                    {
                        resultado = N(g, ejetado) + " foi ejetado";
                        Quem(m, ejetado, true);
                    }
                    break;
                }
            }
            m.Texto = titulo + (resultado != null ? "\n" + resultado : "");
            m.TextoAnonimo = m.Texto;
        }

        /// <summary>
        /// Turns a system name from the recording into a sentence; unknown names fall back to a
        /// generic sentence with Textos.NomeDaSabotagem.
        /// </summary>
        private static string FraseDaSabotagem(string sis)
        {
            switch (sis)
            {
                case "Electrical":
                    return "Luzes sabotadas";
                case "Comms":
                    return "Comunicação sabotada";
                case "Reactor":
                    return "Reator sabotado";
                case "Laboratory":
                    return "Sismógrafo sabotado";
                case "LifeSupp":
                    return "Oxigênio sabotado";
                case "HeliSabotage":
                    return "Colisão sabotada";
                case "MushroomMixupSabotage":
                    return "Cogumelos sabotados";
                case "Doors":
                    return "Portas fechadas";
                default:
                    return "Sabotagem: " + Textos.NomeDaSabotagem(sis);
            }
        }

        /// <summary>
        /// Builds sabotage bands from g.Sistemas, which lists the active systems per time. A
        /// system's band starts at the first frame listing it and ends at the first frame where it
        /// is missing. Example: Reactor listed from 100 to 130 and gone at 131 gives a band from
        /// 100 to 131. Systems still active at the end run to Duracao. Each band takes an author
        /// from the nearest matching sabotage act. Acts that matched no band become point marks.
        /// comAutor and total feed the summary log.
        /// </summary>
        private static void MarcasDeSabotagem(Gravacao g, out int comAutor, out int total)
        {
            comAutor = 0;
            total = 0;
            HashSet<Ato> usadas = new HashSet<Ato>();
            Dictionary<string, float> ativas = new Dictionary<string, float>();
            foreach (KeyValuePair<float, string[]> quadro in g.Sistemas)
            {
                string[] agora = quadro.Value ?? new string[0];
                foreach (string sis in agora)
                {
                    if (!string.IsNullOrEmpty(sis) && !ativas.ContainsKey(sis))
                    {
                        ativas[sis] = quadro.Key;
                    }
                }
                // Ended systems are collected first and removed afterwards, because a Dictionary
                // cannot be changed while its Keys are being enumerated.
                List<string> acabaram = new List<string>();
                foreach (string sis in ativas.Keys)
                {
                    if (System.Array.IndexOf(agora, sis) < 0)
                    {
                        acabaram.Add(sis);
                    }
                }
                foreach (string sis in acabaram)
                {
                    if (NovaSabotagem(g, sis, ativas[sis], quadro.Key, usadas))
                    {
                        comAutor++;
                    }
                    total++;
                    ativas.Remove(sis);
                }
            }
            foreach (KeyValuePair<string, float> resto in ativas)
            {
                if (NovaSabotagem(g, resto.Key, resto.Value, g.Duracao, usadas))
                {
                    comAutor++;
                }
                total++;
            }
            // sabotagens sem faixa nos sistemas (portas etc.): marca pontual
            foreach (Ato a in g.Sabotagens)
            {
                if (usadas.Contains(a) || string.IsNullOrEmpty(a.Texto))
                {
                    continue;
                }
                Marca m = NovaMarca(TipoMarca.Sabotagem, a.T, a.T, false);
                int autor = Valido(g, a.A);
                m.Texto = FraseDaSabotagem(a.Texto) + (autor >= 0 ? " por " + N(g, autor) : "");
                m.TextoAnonimo = FraseDaSabotagem(a.Texto);
                Quem(m, autor, false);
                total++;
                if (autor >= 0)
                {
                    comAutor++;
                }
            }
        }

        /// <summary>
        /// Adds one sabotage band and looks for its author. The candidate is the unused act with
        /// the same system text whose time is within 3 s of the band start. On equal distance the
        /// later act wins, because of the &lt;=. The chosen act is marked used even when its author
        /// id is invalid. Returns whether an author was named.
        /// </summary>
        private static bool NovaSabotagem(Gravacao g, string sis, float t0, float t1, HashSet<Ato> usadas)
        {
            Marca m = NovaMarca(TipoMarca.Sabotagem, t0, t1, true);
            Ato melhor = null;
            float dist = 3f;
            foreach (Ato a in g.Sabotagens)
            {
                if (usadas.Contains(a) || a.Texto != sis)
                {
                    continue;
                }
                float d = Mathf.Abs(a.T - t0);
                if (d <= dist)
                {
                    dist = d;
                    melhor = a;
                }
            }
            int autor = melhor != null ? Valido(g, melhor.A) : -1;
            if (melhor != null)
            {
                usadas.Add(melhor);
            }
            m.Texto = FraseDaSabotagem(sis) + (autor >= 0 ? " por " + N(g, autor) : "");
            m.TextoAnonimo = FraseDaSabotagem(sis);
            Quem(m, autor, false);
            return autor >= 0;
        }

        /// <summary>
        /// Kill ticks. The text with names says who killed whom. The anonymous text only says who
        /// died, and only the victim is public for the filter. DeQuemGravou flags kills made by the
        /// recording's own player for a separate colour. Blocked kills that g.EscudoSalvou confirms
        /// become ability ticks with no anonymous text, so they are hidden while names are off.
        /// </summary>
        private static void MarcasDeKill(Gravacao g)
        {
            foreach (Ato a in g.Atos)
            {
                if (a.Tipo != TipoAto.Kill)
                {
                    continue;
                }
                Marca m = NovaMarca(TipoMarca.Kill, a.T, a.T, false);
                int matador = Valido(g, a.A);
                int morto = Valido(g, a.B);
                string nomeMorto = morto >= 0 ? N(g, morto) : "alguém";
                m.Texto = matador >= 0 ? N(g, matador) + " matou " + nomeMorto : morto >= 0 ? nomeMorto + " morreu" : "Alguém morreu";
                m.TextoAnonimo = morto >= 0 ? nomeMorto + " morreu" : "Alguém morreu";
                m.DeQuemGravou = g.Eu >= 0 && a.A == g.Eu;
                Quem(m, matador, false);
                Quem(m, morto, true);
            }
            foreach (Ato a in g.KillsBloqueadas)
            {
                int matador = Valido(g, a.A);
                int alvo = Valido(g, a.B);
                if (alvo < 0 || !g.EscudoSalvou(a))
                {
                    continue;
                }
                Marca m = NovaMarca(TipoMarca.Habilidade, a.T, a.T, false);
                EscudoReal escudo = LinhaECamera.EscudoDo(g, a);
                int anjo = escudo != null ? Valido(g, escudo.Anjo) : -1;
                m.Texto = LinhaECamera.FraseDoEscudo(anjo >= 0 ? N(g, anjo) : null, N(g, alvo), matador >= 0 ? N(g, matador) : null);
                m.TextoAnonimo = null;
                Quem(m, matador, false);
                Quem(m, alvo, false);
                Quem(m, anjo, false);
            }
        }

        /// <summary>
        /// Vent bands. When vent acts were recorded, Flag marks an entry and a later exit of the
        /// same person closes the band. A second entry keeps the first time, and an exit with no
        /// entry is ignored. An entry never closed becomes a 0.5 s band. Without recorded vent
        /// acts, the bands come from each person's per-frame flags, where missing frames count as
        /// not in a vent and an open band runs to Duracao.
        /// </summary>
        private static void MarcasDeDuto(Gravacao g)
        {
            if (g.Dutos.Count > 0)
            {
                Dictionary<int, float> entrou = new Dictionary<int, float>();
                foreach (Ato a in g.Dutos)
                {
                    int id = Valido(g, a.A);
                    if (id < 0)
                    {
                        continue;
                    }
                    if (a.Flag)
                    {
                        if (!entrou.ContainsKey(id))
                        {
                            entrou[id] = a.T;
                        }
                    }
                    else if (entrou.TryGetValue(id, out float t0))
                    {
                        NovoDuto(g, id, t0, a.T);
                        entrou.Remove(id);
                    }
                }
                foreach (KeyValuePair<int, float> resto in entrou)
                {
                    NovoDuto(g, resto.Key, resto.Value, resto.Value + 0.5f);
                }
                return;
            }
            // sem dutos gravados: tira dos quadros (bit 2 = no duto)
            foreach (KeyValuePair<int, int> col in g.Coluna)
            {
                int id = Valido(g, col.Key);
                if (id < 0)
                {
                    continue;
                }
                float desde = -1f;
                for (int q = 0; q < g.T.Length; q++)
                {
                    byte f = g.F[q, col.Value];
                    bool noDuto = f != Gravacao.AUSENTE && (f & Gravacao.F_DUTO) != 0;
                    if (noDuto && desde < 0f)
                    {
                        desde = g.T[q];
                    }
                    else if (!noDuto && desde >= 0f)
                    {
                        NovoDuto(g, id, desde, g.T[q]);
                        desde = -1f;
                    }
                }
                if (desde >= 0f)
                {
                    NovoDuto(g, id, desde, g.Duracao);
                }
            }
        }

        /// <summary>
        /// Vent band text; the duration is added only from 1.5 s up. There is no anonymous text, so
        /// vents are hidden while names are off.
        /// </summary>
        private static void NovoDuto(Gravacao g, int id, float t0, float t1)
        {
            Marca m = NovaMarca(TipoMarca.Duto, t0, t1, true);
            float dur = t1 - t0;
            m.Texto = N(g, id) + " usou o duto" + (dur >= 1.5f ? " (" + Segundos(dur) + ")" : "");
            m.TextoAnonimo = null;
            Quem(m, id, false);
        }

        /// <summary>
        /// Ability marks. Shapeshifts become ticks: transformed into someone, or back to normal
        /// when the target is invalid or is the person. Ability acts have the form "papel:acao",
        /// split at the first colon. Escudo-acabou, fechar-vitais and parar-rastreio are skipped.
        /// Sumir and aparecer pair up into invisibility bands. Known actions get fixed sentences,
        /// and any other action gets a generic one with the role name. All are hidden while names
        /// are off.
        /// </summary>
        private static void MarcasDeHabilidade(Gravacao g)
        {
            foreach (Ato a in g.Atos)
            {
                if (a.Tipo != TipoAto.Metamorfo)
                {
                    continue;
                }
                int id = Valido(g, a.A);
                if (id < 0)
                {
                    continue;
                }
                int em = Valido(g, a.B);
                Marca m = NovaMarca(TipoMarca.Habilidade, a.T, a.T, false);
                m.Texto = em >= 0 && em != id ? N(g, id) + " se transformou em " + N(g, em) : N(g, id) + " voltou ao normal";
                m.TextoAnonimo = null;
                Quem(m, id, false);
            }

            bool temInvisivel = false;
            Dictionary<int, float> sumiu = new Dictionary<int, float>();
            foreach (Ato a in g.Habilidades)
            {
                int id = Valido(g, a.A);
                if (id < 0)
                {
                    continue;
                }
                int alvo = Valido(g, a.B);
                string papel = "";
                string acao = a.Texto ?? "";
                int doisPontos = acao.IndexOf(':');
                if (doisPontos >= 0)
                {
                    papel = acao.Substring(0, doisPontos);
                    acao = acao.Substring(doisPontos + 1);
                }
                string texto;
                switch (acao)
                {
                    case "escudo-acabou":
                    case "fechar-vitais":
                    case "parar-rastreio":
                        continue;
                    case "sumir":
                        temInvisivel = true;
                        if (!sumiu.ContainsKey(id))
                        {
                            sumiu[id] = a.T;
                        }
                        continue;
                    case "aparecer":
                        temInvisivel = true;
                        if (sumiu.TryGetValue(id, out float t0))
                        {
                            NovaInvisibilidade(g, id, t0, a.T);
                            sumiu.Remove(id);
                        }
                        continue;
                    case "proteger":
                        texto = N(g, id) + " protegeu " + (alvo >= 0 ? N(g, alvo) : "alguém") + " com o escudo";
                        break;
                    case "rastrear":
                        texto = N(g, id) + " começou a rastrear " + (alvo >= 0 ? N(g, alvo) : "alguém");
                        break;
                    case "vitais":
                        texto = N(g, id) + " abriu os sinais vitais";
                        break;
                    case "interrogar":
                        texto = N(g, id) + " interrogou " + (alvo >= 0 ? N(g, alvo) : "alguém");
                        break;
                    default:
                        texto = N(g, id) + " usou " + Textos.Limpo(acao, 24)
                            + (papel.Length > 0 ? " (" + Textos.NomeDoPapel(papel) + ")" : "")
                            + (alvo >= 0 ? " em " + N(g, alvo) : "");
                        break;
                }
                Marca m = NovaMarca(TipoMarca.Habilidade, a.T, a.T, false);
                m.Texto = texto;
                m.TextoAnonimo = null;
                Quem(m, id, false);
                Quem(m, alvo, false);
            }
            foreach (KeyValuePair<int, float> resto in sumiu)
            {
                NovaInvisibilidade(g, resto.Key, resto.Value, resto.Value + 0.5f);
            }
            // Invisibility from the per-frame flags is used only when the recording has no sumir
            // or aparecer acts, so the two sources are never mixed.
            if (temInvisivel)
            {
                return;
            }
            // sem habilidade de sumir gravada: tira dos quadros (bit 8 = invisível)
            foreach (KeyValuePair<int, int> col in g.Coluna)
            {
                int id = Valido(g, col.Key);
                if (id < 0)
                {
                    continue;
                }
                float desde = -1f;
                for (int q = 0; q < g.T.Length; q++)
                {
                    byte f = g.F[q, col.Value];
                    bool invisivel = f != Gravacao.AUSENTE && (f & Gravacao.F_INVISIVEL) != 0;
                    if (invisivel && desde < 0f)
                    {
                        desde = g.T[q];
                    }
                    else if (!invisivel && desde >= 0f)
                    {
                        NovaInvisibilidade(g, id, desde, g.T[q]);
                        desde = -1f;
                    }
                }
                if (desde >= 0f)
                {
                    NovaInvisibilidade(g, id, desde, g.Duracao);
                }
            }
        }

        /// <summary>
        /// Invisibility band; the duration is shown from 1.5 s up, and there is no anonymous text.
        /// </summary>
        private static void NovaInvisibilidade(Gravacao g, int id, float t0, float t1)
        {
            Marca m = NovaMarca(TipoMarca.Habilidade, t0, t1, true);
            float dur = t1 - t0;
            m.Texto = N(g, id) + " ficou invisível" + (dur >= 1.5f ? " (" + Segundos(dur) + ")" : "");
            m.TextoAnonimo = null;
            Quem(m, id, false);
        }

        /// <summary>
        /// A mark is shown when its kind is on, it has a text for the current name mode, and, with
        /// a player filter set, it lists one of the chosen ids. With names off the list checked is
        /// QuemPublico. So filtering by a killer then finds only kills where that person is public,
        /// which is never as the killer.
        /// </summary>
        private static bool MarcaVale(Marca m, bool revelar)
        {
            if (!_filtroTipo[(int)m.Tipo])
            {
                return false;
            }
            if ((revelar ? m.Texto : m.TextoAnonimo) == null)
            {
                return false;
            }
            if (_filtroJog.Count > 0)
            {
                List<int> quem = revelar ? m.Quem : m.QuemPublico;
                bool achou = false;
                foreach (int id in quem)
                {
                    if (_filtroJog.Contains(id))
                    {
                        achou = true;
                        break;
                    }
                }
                if (!achou)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clip second where a jump to the mark should aim, or -1 when the mark is not in the clip.
        /// A tick must be in the clip itself. A band starting in a cut gap but reaching into the
        /// clip aims at its clamped start. A band whose clamped span is at most 0.05 s, with its
        /// end also outside the clip, counts as absent.
        /// </summary>
        private static float ClipeDaMarca(Marca m)
        {
            float c = Tocador.ParaClipe(m.T0);
            if (c >= 0f)
            {
                return c;
            }
            if (!m.Faixa)
            {
                return -1f;
            }
            float fimNoClipe = Tocador.ParaClipe(m.T1);
            float c0 = ClipePreso(m.T0);
            float c1 = ClipePreso(m.T1);
            if (fimNoClipe < 0f && c1 - c0 <= 0.05f)
            {
                return -1f;
            }
            return c0;
        }

        /// <summary>
        /// Jumps 2 s before the mark, never below the clip start.
        /// </summary>
        private static void IrParaMarca(Marca m)
        {
            float c = ClipeDaMarca(m);
            if (c < 0f)
            {
                return;
            }
            Tocador.Pular(Tocador.DoClipe(Mathf.Max(0f, c - ANTES_DO_EVENTO)));
        }

        /// <summary>
        /// Jumps to the nearest visible event in the given direction, landing 2 s before it.
        /// Forward needs the landing point more than 0.5 s ahead. Backward needs it more than 1.5 s
        /// behind, so pressing , right after a jump skips the event just reached. Example: playhead
        /// at clip 100. A mark at 103 lands at 101 and counts as next. A mark at 101 would land at
        /// 99, which is not below 98.5, so the previous event is an earlier one.
        /// </summary>
        private static void PularEvento(int dir)
        {
            if (Tocador.G == null)
            {
                return;
            }
            bool revelar = Revelar;
            float agora = ClipePreso(Tocador.T);
            float melhor = dir > 0 ? float.MaxValue : float.MinValue;
            Marca achada = null;
            foreach (Marca m in _marcasDados)
            {
                if (!MarcaVale(m, revelar))
                {
                    continue;
                }
                float c = ClipeDaMarca(m);
                if (c < 0f)
                {
                    continue;
                }
                float alvo = Mathf.Max(0f, c - ANTES_DO_EVENTO);
                if (dir > 0 ? alvo > agora + 0.5f && alvo < melhor : alvo < agora - 1.5f && alvo > melhor)
                {
                    melhor = alvo;
                    achada = m;
                }
            }
            if (achada == null)
            {
                Plugin.Registro.LogInfo("[replay] evento " + (dir > 0 ? "próximo" : "anterior") + ": nenhum (filtro: " + FiltroNoLog() + ")");
                return;
            }
            Tocador.Pular(Tocador.DoClipe(melhor));
            string texto = revelar ? achada.Texto : achada.TextoAnonimo;
            int quebra = texto.IndexOf('\n');
            Plugin.Registro.LogInfo("[replay] evento " + (dir > 0 ? "próximo" : "anterior") + ": "
                + (quebra >= 0 ? texto.Substring(0, quebra) : texto)
                + " em " + Gravacao.Relogio(melhor + ANTES_DO_EVENTO) + " (pulei pra " + Gravacao.Relogio(melhor) + ")");
        }

        /// <summary>
        /// Enabled kinds in lower case and the number of chosen players, for the log.
        /// </summary>
        private static string FiltroNoLog()
        {
            List<string> tipos = new List<string>();
            for (int t = 0; t < TIPOS; t++)
            {
                if (_filtroTipo[t])
                {
                    tipos.Add(NOMES_TIPO[t].ToLowerInvariant());
                }
            }
            return string.Join(",", tipos) + (_filtroJog.Count > 0 ? " · " + _filtroJog.Count + " jogador(es)" : "");
        }

        /// <summary>
        /// Nearest visible mark to x within 7 units, or the finger tolerance on phones, measured to
        /// X0 (a band's left edge). When two are equally close within 0.01, the lower
        /// PRIORIDADE_DICA value wins, so a kill beats a vent on the same spot.
        /// </summary>
        private static Marca MarcaNoPonto(float mx)
        {
            Marca achada = null;
            float dist = Toque.Celular ? TolDedo : 7f;
            foreach (Marca m in _marcasDados)
            {
                if (!m.Visivel)
                {
                    continue;
                }
                float d = Mathf.Abs(m.X0 - mx);
                if (d < dist || (d <= dist + 0.01f && achada != null && PRIORIDADE_DICA[(int)m.Tipo] < PRIORIDADE_DICA[(int)achada.Tipo]))
                {
                    dist = d;
                    achada = m;
                }
            }
            return achada;
        }

        // ------------------------------------------------------------- //
        // Criação e desenho
        // ------------------------------------------------------------- //

        private static Botao B(int estilo = 1)
        {
            Botao b = _c.NovoBotao();
            b.Estilo = estilo;
            return b;
        }

        /// <summary>
        /// Label from the replay layer using the game's font.
        /// </summary>
        private static Rotulo R(bool titulo = false)
        {
            Rotulo r = _c.NovoRotulo(titulo);
            r.FonteNativa = true;
            return r;
        }

        /// <summary>
        /// Creates every element once per layer lifetime; _criado is cleared only when Esquecer
        /// destroys the layer. The mark reserve is made right after the track background and before
        /// the progress strip and needle. The exit dialog parts are created only on phones, and the
        /// code that uses them checks for that.
        /// </summary>
        private static void Criar()
        {
            if (_criado)
            {
                return;
            }
            _criado = true;
            _barraBorda = _c.NovaCaixa(true);
            _barra = _c.NovaCaixa(true);
            _linhaFundo = _c.NovaCaixa(true);
            _reservaMarcas = _c.NovaReserva(MAX_MARCAS);
            _linhaProgresso = _c.NovaCaixa(true);
            _mapaZoom = _c.NovaCaixa(false);
            _mapaJanela = _c.NovaCaixa(false);
            _bV10 = B(1);
            _bEvAnt = B(1);
            _iEvAnt = new Icone(_c);
            _bPlay = B(2);
            _iPlay = new Icone(_c);
            _bEvProx = B(1);
            _iEvProx = new Icone(_c);
            _bA10 = B(1);
            _bQAnt = B(1);
            _iQAnt = new Icone(_c);
            _bQProx = B(1);
            _iQProx = new Icone(_c);
            _bVel = B(1);
            _tempo = R(true);
            _bAjuda = B(1);
            _bMarcas = B(1);
            _iMarcas = new Icone(_c);
            _bAutor = B(1);
            _bModo = B(1);
            _bMinimizar = B(1);
            _iMinimizar = new Icone(_c);
            _bZoom = B(1);
            _bSalvar = B(2);
            _bZoomMais = B(1);
            _iZoomMais = new Icone(_c);
            _bZoomMenos = B(1);
            _iZoomMenos = new Icone(_c);
            _bZoomMapa = B(1);
            _dicaAgulha = R(true);
            _agulha = _c.NovaCaixa(false);
            _fxBorda = _c.NovaCaixa(true);
            _fxFundo = _c.NovaCaixa(true);
            _fxPlay = B(2);
            _fxIPlay = new Icone(_c);
            _fxTempo = R(true);
            _fxAbrir = B(1);
            _fxIAbrir = new Icone(_c);
            PainelJogadores.Criar(_c);
            _cBorda = _c.NovaCaixa(true);
            _cFundo = _c.NovaCaixa(true);
            _cFaixa = _c.NovaCaixa(false);
            _cTitulo = R(true);
            _cSub = R(false);
            for (int i = 0; i < MAX_LINHAS_CARTAO; i++)
            {
                _cLinha[i] = R(false);
            }
            _cNumeros = R(false);
            _cViu = R(false);
            _cViu.Quebrar = true;
            _bVerVisao = B(2);
            _bSeguir = B(1);
            _bHud = B(1);
            _bFecharSel = B(1);
            _iFecharSel = new Icone(_c);
            _rFundo = _c.NovaCaixa(true);
            _rFaixa = _c.NovaCaixa(false);
            _rTitulo = R(true);
            for (int i = 0; i < MAX_LINHAS_REUNIAO; i++)
            {
                _rLinha[i] = R(false);
            }
            _bPularReuniao = B(1);
            _bAcabar = B(3);
            _avisoFundo = _c.NovaCaixa(true);
            _aviso = R(false);
            _aviso.Quebrar = true;
            _pjBorda = _c.NovaCaixa(true);
            _pjFundo = _c.NovaCaixa(true);
            _pjTitulo = R(true);
            _pjTituloJog = R(true);
            _pjTodos = B(1);
            for (int t = 0; t < TIPOS; t++)
            {
                _chipFundo[t] = _c.NovaCaixa(true);
                _chipCor[t] = _c.NovaCaixa(true);
                _chipTxt[t] = R(true);
            }
            for (int i = 0; i < MAX_CEL; i++)
            {
                _pjLinha[i] = _c.NovaCaixa(true);
                _pjCor[i] = _c.NovaCaixa(true);
                _pjNome[i] = R(false);
            }
            _dicaFundo = _c.NovaCaixa(true);
            _dicaTxt = _c.NovoRotulo(false);
            _dBorda = _c.NovaCaixa(true);
            _dFundo = _c.NovaCaixa(true);
            _dTitulo = R(true);
            _dVazio = R(false);
            _dVazio.Quebrar = true;
            _dFechar = B(1);
            _dIFechar = new Icone(_c);
            for (int i = 0; i < MAX_DEST; i++)
            {
                _dLinha[i] = _c.NovaCaixa(true);
                _dEstrela[i] = new Icone(_c);
                _dNome[i] = R(true);
                _dDetalhe[i] = R(false);
                _dTempo[i] = R(true);
                _dSalvar[i] = B(2);
            }
            _oBorda = _c.NovaCaixa(true);
            _oFundo = _c.NovaCaixa(true);
            _oTitulo = R(true);
            _oFechar = B(1);
            _oIFechar = new Icone(_c);
            for (int i = 0; i < OPCOES; i++)
            {
                _op[i] = new LinhaDeOpcao(_c);
            }
            _replayRealce = _c.NovaCaixa(true);
            _iReplay = new Icone(_c);
            _bReplayReserva = B(1);
            _replayDica = R(true);
            _aVeu = _c.NovaCaixa(false);
            _aBorda = _c.NovaCaixa(true);
            _aFundo = _c.NovaCaixa(true);
            _aTitulo = R(true);
            _aTexto = R(false);
            _aTexto.Quebrar = true;
            _limpaFundo = _c.NovaCaixa(true);
            _limpaTxt = R(true);
            _fimBorda = _c.NovaCaixa(true);
            _fimFundo = _c.NovaCaixa(true);
            _fimTitulo = R(true);
            _bDeNovo = B(2);
            _bSairFim = B(1);
            _bDestravar = B(1);
            _bDestravarFim = B(1);
            if (Toque.Celular)
            {
                _sVeu = _c.NovaCaixa(false);
                _sBorda = _c.NovaCaixa(true);
                _sFundo = _c.NovaCaixa(true);
                _sTitulo = R(true);
                _sTexto = R(false);
                _bSairNao = B(1);
                _bSairSim = B(3);
            }
        }

        /// <summary>
        /// Per-frame drawing. It hides everything without a recording, during screen recording, in
        /// the editor, or under the game menu or map. It resets the per-frame rectangles, rebuilds
        /// marks and picks up highlights, then recomputes the bar. Then it draws, by state, the
        /// exit dialog, the clean capture hint or the locked screen. Otherwise it draws the bar or
        /// meeting strip, the player list, card, zoom column, centre panel, filters, tooltip,
        /// REPLAY button and the open panels. The layer is swept and the selection saved even when
        /// drawing throws.
        /// </summary>
        public static void Desenhar()
        {
            Gravacao g = Tocador.G;
            if (g == null || GravarTela.Ativo || TelaEditor.Aberto)
            {
                _c.Mostrar(false);
                _areasUi.Clear();
                return;
            }
            if (Tocador.MenuDoJogoAberto() || MapaDoJogoAberto())
            {
                _c.Mostrar(false);
                _areasUi.Clear();
                return;
            }
            Criar();
            // The layer is not ready this frame; nothing is drawn and _areasUi keeps last frame's
            // rectangles.
            if (!_c.Preparar())
            {
                return;
            }
            _c.NascerSePendente();
            MontarMarcas(g);
            PollDestaques();
            _c.Mostrar(true);
            // Cleared here and refilled by each draw below, so MouseNaInterface describes this
            // frame.
            _areasUi.Clear();
            _dicaN = 0;
            for (int t = 0; t < TIPOS; t++)
            {
                _chipR[t] = default(Rect);
            }
            _pjR = default(Rect);
            _dR = default(Rect);
            _oR = default(Rect);
            _replayR = default(Rect);
            _faixaR = default(Rect);
            _cartaoR = default(Rect);
            for (int i = 0; i < MAX_DEST; i++)
            {
                _dLinhaR[i] = default(Rect);
                _dIdx[i] = -1;
            }
            Vector2 mouse = _c.MouseAqui;
            HudDoJogo.Medir();
            _barraR = CalcularBarra();
            if (DestroyableSingleton<HudManager>.InstanceExists)
            {
                // In clean capture the game's settings and map buttons are turned off every frame,
                // since the game may turn them back on.
                if (CapturaLimpa)
                {
                    try
                    {
                        HudManager hud = DestroyableSingleton<HudManager>.Instance;
                        if (hud.SettingsButton != null && hud.SettingsButton.activeSelf)
                        {
                            hud.SettingsButton.SetActive(false);
                        }
                        if (hud.MapButton != null && hud.MapButton.gameObject.activeSelf)
                        {
                            hud.MapButton.gameObject.SetActive(false);
                        }
                    }
                    catch { }
                }
                // At most once per second, and not during a meeting or the person's own map view,
                // Palco.EsconderPecasDoFreeplay is called again, with !CapturaLimpa as its flag.
                if (Time.unscaledTime >= _proximoHud && !ReuniaoNativa.TelaAberta && !TelaDaPessoa.MapaEhDaTela)
                {
                    _proximoHud = Time.unscaledTime + 1f;
                    try
                    {
                        Palco.EsconderPecasDoFreeplay(DestroyableSingleton<HudManager>.Instance, !CapturaLimpa);
                    }
                    catch { }
                }
            }
            try
            {
                if (_sairAberto)
                {
                    DesenharSair(g);
                }
                // Clean capture draws only its fading hint; everything else stays hidden, though
                // the exit dialog above may still appear.
                if (CapturaLimpa)
                {
                    DesenharDicaLimpa();
                    return;
                }
                if (Palco.Travado)
                {
                    DesenharTravado(g);
                    return;
                }
                // Called from drawing, so a live drag interrupted by a meeting is released in the
                // next Update.
                AcompanharReuniao(false);
                AcompanharJanela();
                bool ui = InterfaceVisivel;
                bool reuniao = _reuniaoNaTela;
                if (ui)
                {
                    if (reuniao && !_barraNaReuniao)
                    {
                        DesenharFaixaDaReuniao(mouse);
                    }
                    else
                    {
                        DesenharBarra(g, mouse, reuniao);
                    }
                    bool vitoriaNoCelular = Toque.Celular && TelaVitoria.Visivel;
                    if (!reuniao && !vitoriaNoCelular)
                    {
                        DesenharJogadores(g, mouse);
                        if (!_opcoesAbertas && !_destaquesAbertos)
                        {
                            DesenharCartao(g);
                        }
                    }
                    if (ZoomDoMapaNaTela && !vitoriaNoCelular)
                    {
                        DesenharZoomDoMapa();
                    }
                }
                else if (CartaoSolto && !reuniao)
                {
                    DesenharCartao(g);
                }
                else if (_cartaoSoltoDe >= 0)
                {
                    if (!InterfaceEscondida || Olhos.Selecionado != _cartaoSoltoDe)
                    {
                        _cartaoSoltoDe = -1;
                    }
                }
                if (!Salvar.EditandoCapa)
                {
                    DesenharCentro(g);
                }
                if (ui)
                {
                    DesenharFiltros(g, mouse);
                    DesenharDica();
                }
                bool semEditor = !Salvar.EditandoCapa && !Salvar.PreviaAtiva;
                if (semEditor)
                {
                    DesenharBotaoReplay(mouse);
                }
                if (_destaquesAbertos && semEditor)
                {
                    DesenharDestaques(g, mouse);
                }
                else
                {
                    // A panel that cannot be drawn because an editor is open is closed, not left
                    // open behind it.
                    _destaquesAbertos &= semEditor;
                }
                if (_opcoesAbertas && semEditor)
                {
                    DesenharOpcoes(mouse);
                }
                else
                {
                    _opcoesAbertas &= semEditor;
                }
                if (_ajudaAberta)
                {
                    DesenharAjuda();
                }
            }
            finally
            {
                // Elements not placed this frame are hidden by the layer sweep, which is why each
                // draw only calls Por on what it shows.
                _c.Varrer();
                _selQuadroAnterior = Olhos.Selecionado;
            }
        }

        /// <summary>
        /// Border box two units larger on every side, with the body on top.
        /// </summary>
        private static void Painel(Caixa borda, Caixa fundo, Rect r, bool forte = false)
        {
            borda.Por(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Nativo.BordaPainel, true);
            fundo.Por(r, forte ? Nativo.PainelForte : Nativo.Painel, true);
        }

        /// <summary>
        /// Shows the clean capture hint until _dicaLimpaAte, fading over the last 0.4 s. Example:
        /// 0.2 s left gives alpha 0.5.
        /// </summary>
        private static void DesenharDicaLimpa()
        {
            float resta = _dicaLimpaAte - Time.unscaledTime;
            if (resta <= 0f)
            {
                return;
            }
            float alfa = Mathf.Clamp01(resta / 0.4f);
            Rect r = new Rect(W / 2f - 280f, 24f, 560f, 52f);
            _limpaFundo.Por(r, new Color(0.03f, 0.05f, 0.09f, 0.85f * alfa), true);
            _limpaTxt.Por(r, Toque.Celular ? "CAPTURA LIMPA  ·  toque no mapa ou VOLTAR mostra tudo" : "CAPTURA LIMPA  ·  H mostra tudo de novo",
                22f, new Color(1f, 1f, 1f, alfa), TextAlignmentOptions.Center, true);
        }

        /// <summary>
        /// Places box i for mark i and stores X0, X1 and Visivel for hit tests and tooltips. Ticks
        /// outside the clip or window are hidden. Their shape depends on kind: kills are a
        /// full-height 4-unit bar, markers taller and wider, sabotages on the lower half, others a
        /// thin upper tick. Bands are clipped to the window and are at least 3 units wide. A band
        /// is hidden when it is outside the window, or when it shrinks below 0.5 units with neither
        /// end inside the clip. The recording player's own kills turn orange while names are on.
        /// </summary>
        private static void DesenharMarcas(Rect L, bool revelar)
        {
            float dur = DurJanela;
            for (int i = 0; i < _marcas.Count; i++)
            {
                if (i >= _marcasDados.Count)
                {
                    _marcas[i].Esconder();
                    continue;
                }
                Marca m = _marcasDados[i];
                m.Visivel = false;
                if (!MarcaVale(m, revelar))
                {
                    _marcas[i].Esconder();
                    continue;
                }
                Color cor = CORES_TIPO[(int)m.Tipo];
                if (m.Tipo == TipoMarca.Kill && m.DeQuemGravou && revelar)
                {
                    cor = new Color(1f, 0.7f, 0.28f);
                }
                if (!m.Faixa)
                {
                    float x = XNaLinha(m.T0);
                    if (x < 0f)
                    {
                        _marcas[i].Esconder();
                        continue;
                    }
                    m.X0 = m.X1 = x;
                    m.Visivel = true;
                    switch (m.Tipo)
                    {
                        case TipoMarca.Kill:
                            _marcas[i].Por(new Rect(x - 2f, L.y - 6f, 4f, L.height + 12f), cor, true);
                            break;
                        case TipoMarca.Marcador:
                            _marcas[i].Por(new Rect(x - 2.5f, L.y - 10f, 5f, L.height + 16f), cor, true);
                            break;
                        case TipoMarca.Sabotagem:
                            _marcas[i].Por(new Rect(x - 2f, L.y + L.height * 0.5f, 4f, L.height * 0.5f + 6f), cor, true);
                            break;
                        default:
                            _marcas[i].Por(new Rect(x - 1.5f, L.y - 6f, 3f, L.height * 0.5f + 6f), cor, true);
                            break;
                    }
                    continue;
                }
                float c0 = ClipePreso(m.T0);
                float c1 = ClipePreso(m.T1);
                float x0 = XPreso(m.T0);
                float x1 = XPreso(m.T1);
                bool naJanela = c1 >= _janIni - 0.01f && c0 <= _janIni + dur + 0.01f;
                // A band that exists only in a cut gap clamps to a sliver at the segment boundary;
                // this hides it unless one of its ends really lies in the clip.
                if (!naJanela || !(x1 - x0 >= 0.5f || Tocador.ParaClipe(m.T0) >= 0f || Tocador.ParaClipe(m.T1) >= 0f))
                {
                    _marcas[i].Esconder();
                    continue;
                }
                m.X0 = x0;
                m.X1 = Mathf.Max(x1, x0 + 3f);
                m.Visivel = true;
                float w = m.X1 - m.X0;
                switch (m.Tipo)
                {
                    case TipoMarca.Reuniao:
                        _marcas[i].Por(new Rect(x0, L.y, w, L.height), new Color(cor.r, cor.g, cor.b, 0.55f), true);
                        break;
                    case TipoMarca.Sabotagem:
                        _marcas[i].Por(new Rect(x0, L.y + L.height * 0.55f, w, L.height * 0.45f), new Color(cor.r, cor.g, cor.b, 0.75f), true);
                        break;
                    case TipoMarca.Duto:
                        _marcas[i].Por(new Rect(x0, L.y, w, L.height * 0.28f), new Color(cor.r, cor.g, cor.b, 0.9f), true);
                        break;
                    default:
                        _marcas[i].Por(new Rect(x0, L.y + L.height * 0.3f, w, L.height * 0.22f), new Color(cor.r, cor.g, cor.b, 0.85f), true);
                        break;
                }
            }
        }

        /// Monta o texto da dica das marcas debaixo do mouse; só refaz quando
        /// o conjunto de marcas (ou o filtro) muda.
        private static void MontarDica(float mx, bool revelar)
        {
            _dicaN = 0;
            _dicaAchadas.Clear();
            foreach (Marca m in _marcasDados)
            {
                if (!m.Visivel)
                {
                    continue;
                }
                bool perto;
                if (Toque.Celular)
                {
                    perto = m.Faixa
                        ? mx >= m.X0 - TolDedo * 0.5f && mx <= m.X1 + TolDedo * 0.5f
                        : Mathf.Abs(m.X0 - mx) <= TolDedo;
                }
                else
                {
                    perto = m.Faixa
                        ? mx >= m.X0 - 3f && mx <= m.X1 + 3f
                        : Mathf.Abs(m.X0 - mx) <= 6f;
                }
                if (perto)
                {
                    _dicaAchadas.Add(m);
                }
            }
            if (_dicaAchadas.Count == 0)
            {
                return;
            }
            _dicaMx = mx;
            _dicaAchadas.Sort(_ordemDaDica);
            // The cache key starts from a seed that depends on the name mode. Each found mark's
            // Indice+1 is multiplied in, then the player filter count is mixed in. The same marks,
            // order, mode and filter count reuse the previous text and line count.
            long chave = revelar ? 1469598103934665603L : 1099511628211L;
            foreach (Marca m in _dicaAchadas)
            {
                chave = chave * 1099511628211L + m.Indice + 1L;
            }
            chave = chave * 31L + _filtroJog.Count;
            if (chave == _dicaChave)
            {
                _dicaN = _dicaNGuardado;
                return;
            }
            _dicaSb.Clear();
            int linhas = 0;
            foreach (Marca m in _dicaAchadas)
            {
                string texto = revelar ? m.Texto : m.TextoAnonimo;
                if (texto == null)
                {
                    continue;
                }
                int ini = 0;
                int daMarca = 0;
                // Walks the text line by line. The <= lets a text ending in a line break add one
                // empty last line.
                while (ini <= texto.Length && linhas < 5)
                {
                    int quebra = texto.IndexOf('\n', ini);
                    int fim = quebra < 0 ? texto.Length : quebra;
                    if (linhas > 0)
                    {
                        _dicaSb.Append('\n');
                    }
                    if (daMarca == 0)
                    {
                        _dicaSb.Append("<color=#").Append(Ui.Hex(CORES_TIPO[(int)m.Tipo])).Append(">•</color> ")
                            .Append(texto, ini, fim - ini)
                            .Append("  <color=#aab6cc>— ").Append(Gravacao.Relogio(Mathf.Max(0f, ClipeDaMarca(m)))).Append("</color>");
                    }
                    else
                    {
                        _dicaSb.Append("<color=#aab6cc>").Append(texto, ini, fim - ini).Append("</color>");
                    }
                    linhas++;
                    daMarca++;
                    if (quebra < 0)
                    {
                        break;
                    }
                    ini = quebra + 1;
                }
                if (linhas >= 5)
                {
                    break;
                }
            }
            _dicaChave = chave;
            _dicaNGuardado = linhas;
            _dicaN = linhas;
            _dicaTexto = _dicaSb.ToString();
            // A new text needs a new width, so the cached measurement is reset for DesenharDica.
            _dicaLargura = 0f;
        }

        /// <summary>
        /// Centres an icon on its button, or hides it when the button is missing or hidden this
        /// frame.
        /// </summary>
        private static void PorIcone(Icone ic, Botao b, Nativo.Glifo glifo, float lado = 26f)
        {
            if (b == null || !b.Visivel)
            {
                ic.Esconder();
                return;
            }
            Rect r = b.R;
            ic.Por(new Rect(r.center.x - lado / 2f, r.center.y - lado / 2f, lado, lado), Nativo.SpriteDe(glifo), Color.white, true);
        }

        /// <summary>
        /// Rebuilds the time string only when the whole second or the clip length changes. The key
        /// is seconds×100000 plus length. Example: 75.4 s of 600 gives 7500600, so it stays unique
        /// while the clip is under 100000 s.
        /// </summary>
        private static string TextoDoTempo(float tc)
        {
            int chave = Mathf.FloorToInt(Mathf.Max(0f, tc)) * 100000 + Mathf.FloorToInt(Mathf.Max(0f, Tocador.DuracaoClipe));
            if (chave != _tempoChave || _tempoTxt == null)
            {
                _tempoChave = chave;
                _tempoTxt = Gravacao.Relogio(tc) + "  <color=#b6bed0><size=80%>/ " + Gravacao.Relogio(Tocador.DuracaoClipe) + "</size></color>";
            }
            return _tempoTxt;
        }

        /// <summary>
        /// Draws the full bar: track, marks, progress and needle, the zoom track, the tooltip or
        /// the time bubble, then the controls. Left-side buttons come from Prox and right-side ones
        /// from Dir, and whatever space is left between them holds the time and the ZOOM button.
        /// Bars under 1400 units shrink left buttons to 86% and use shorter labels. On phones every
        /// button is at least one finger target wide.
        /// </summary>
        private static void DesenharBarra(Gravacao g, Vector2 mouse, bool naReuniao)
        {
            Rect barra = Barra;
            _areasUi.Add(barra);
            Painel(_barraBorda, _barra, barra, false);
            bool revelar = Revelar;
            Rect L = Linha;
            float tAgulha = _arrastando ? _agulhaArrasto : Tocador.T;
            _linhaFundo.Por(L, new Color(1f, 1f, 1f, 0.1f), true);
            DesenharMarcas(L, revelar);
            // While zoomed the needle can be off-window. It is then drawn hidden, while the
            // progress strip is clamped to the track ends.
            float xAgulha = XDoClipe(ClipePreso(tAgulha));
            bool agulhaNaJanela = xAgulha >= L.x - 1f && xAgulha <= L.xMax + 1f;
            float xPreso = Mathf.Clamp(xAgulha, L.x, L.xMax);
            _linhaProgresso.Por(new Rect(L.x, L.yMax - 5f, Mathf.Max(1f, xPreso - L.x), 5f), Nativo.Verde, true);
            _agulha.Por(new Rect(xAgulha - 3f, L.y - 9f, 6f, L.height + 18f), Color.white, agulhaNaJanela);

            // Zoom track under the line: a bright segment for the window, at least 6 units wide,
            // over the whole clip.
            if (_zoom > 1.001f)
            {
                Rect trilho = new Rect(L.x, L.yMax + 7f, L.width, 4f);
                float dur = Mathf.Max(0.001f, Tocador.DuracaoClipe);
                _mapaZoom.Por(trilho, new Color(1f, 1f, 1f, 0.12f), true);
                _mapaJanela.Por(new Rect(L.x + L.width * _janIni / dur, trilho.y - 1f, Mathf.Max(6f, L.width * DurJanela / dur), 6f), Nativo.Amarelo, true);
            }
            else
            {
                _mapaZoom.Esconder();
                _mapaJanela.Esconder();
            }

            // The tooltip needs a pointer over the track with no panel open; on phones it also
            // follows the finger during a drag.
            bool sobreLinha = AreaDaLinha.Contains(mouse) && !_painelJogAberto && !_opcoesAbertas && !_destaquesAbertos && Toque.TemPonteiro;
            if (sobreLinha && (!_arrastando || Toque.Celular))
            {
                MontarDica(mouse.x, revelar);
                _dicaX = mouse.x;
            }
            // During a live drag that reached a meeting, the mark tooltip gives way to a wider
            // bubble saying the meeting opens on release.
            bool reuniaoEsperando = _arrastoAoVivo && Tocador.ReuniaoEsperandoSoltar;
            if (reuniaoEsperando)
            {
                _dicaN = 0;
            }
            // Without mark lines, a plain time bubble follows the pointer, or the needle while
            // dragging, kept inside the track.
            if (_dicaN == 0 && (sobreLinha || _arrastando))
            {
                float xDica = _arrastando ? xPreso : mouse.x;
                float clipe = _arrastando ? ClipePreso(tAgulha) : ClipeDoX(mouse.x);
                float largura = reuniaoEsperando ? 470f : 120f;
                string texto = reuniaoEsperando
                    ? Gravacao.Relogio(clipe) + "  <color=#ffe24d>REUNIÃO — solte pra abrir</color>"
                    : Gravacao.Relogio(clipe);
                Rect r = new Rect(Mathf.Clamp(xDica - largura / 2f, L.x, L.xMax - largura),
                    L.y - 46f - (Toque.Celular ? AcimaDoDedo : 0f), largura, 34f);
                _dicaAgulha.Por(r, texto, 22f, Color.white, TextAlignmentOptions.Center, true);
            }

            bool celular = Toque.Celular;
            bool estreita = barra.width < 1400f;
            float escala = estreita ? 0.86f : 1f;
            float x = barra.x + 22f;
            float y = YControles;
            float h = AlturaControles;
            float minW = celular ? AlvoAqui : 0f;
            float xd;

            // Local helper: places a control at the running left x and moves x past it plus an
            // 8-unit gap, so call order is screen order.
            Rect Prox(float largura)
            {
                float w = Mathf.Max(largura * escala, minW);
                Rect r = new Rect(x, y, w, h);
                x += w + 8f;
                return r;
            }

            // Local helper: places a control ending at the running right edge xd and moves xd left
            // by its width plus 8. xd must be set before the first call.
            Rect Dir(float largura)
            {
                largura = Mathf.Max(largura, minW);
                xd -= largura;
                Rect r = new Rect(xd, y, largura, h);
                xd -= 8f;
                return r;
            }

            _bV10.Por(Prox(80f), celular ? "-5s" : "-10s", false, true, 20f);
            _bEvAnt.Por(Prox(60f), "", false, true, 22f);
            PorIcone(_iEvAnt, _bEvAnt, Nativo.Glifo.Anterior, 26f);
            _bPlay.Por(Prox(84f), "", false, true, 22f);
            PorIcone(_iPlay, _bPlay, Tocador.Tocando ? Nativo.Glifo.Pausa : Nativo.Glifo.Play, 30f);
            _bEvProx.Por(Prox(60f), "", false, true, 22f);
            PorIcone(_iEvProx, _bEvProx, Nativo.Glifo.Proximo, 26f);
            _bA10.Por(Prox(80f), celular ? "+5s" : "+10s", false, true, 20f);
            // Frame-step buttons are desktop only; on phones they are hidden with their icons.
            if (!celular)
            {
                x += 6f;
                _bQAnt.Por(Prox(52f), "", false, true, 22f);
                PorIcone(_iQAnt, _bQAnt, Nativo.Glifo.QuadroAnt, 24f);
                _bQProx.Por(Prox(52f), "", false, true, 22f);
                PorIcone(_iQProx, _bQProx, Nativo.Glifo.QuadroProx, 24f);
            }
            else
            {
                _bQAnt.Esconder();
                _iQAnt.Esconder();
                _bQProx.Esconder();
                _iQProx.Esconder();
            }
            float vel = Tocador.Vel;
            _bVel.Por(Prox(70f), (vel < 1f ? vel.ToString("0.##", CultureInfo.InvariantCulture) : vel.ToString("0")) + "x",
                Mathf.Abs(vel - 1f) > 0.01f, true, 20f);

            float clipeAgora = ClipePreso(tAgulha);
            float xTempo = x + 8f;
            float lTempo = estreita ? 170f : 230f;
            float pxTempo = estreita ? 24f : 28f;
            if (!celular)
            {
                _tempo.Por(new Rect(xTempo, y, lTempo, h), TextoDoTempo(clipeAgora), pxTempo, Color.white, TextAlignmentOptions.Left, true);
            }

            xd = barra.xMax - 22f;
            if (naReuniao)
            {
                _bMinimizar.Por(Dir(56f), "", false, true, 22f);
                PorIcone(_iMinimizar, _bMinimizar, Nativo.Glifo.SetaBaixo, 26f);
            }
            else
            {
                _bMinimizar.Esconder();
                _iMinimizar.Esconder();
            }
            if (Recursos.Atalhos)
            {
                _bAjuda.Por(Dir(50f), "?", _ajudaAberta, true, 24f);
            }
            else
            {
                _bAjuda.Esconder();
            }
            // MARCAS gets an asterisk and looks pressed while any present kind is filtered out or
            // any player is chosen.
            int tiposFora = 0;
            for (int t = 0; t < TIPOS; t++)
            {
                if (_contaTipo[t] > 0 && !_filtroTipo[t])
                {
                    tiposFora++;
                }
            }
            bool filtrando = tiposFora > 0 || _filtroJog.Count > 0;
            Rect rMarcas = Dir(estreita ? 120f : 140f);
            _bMarcas.Por(rMarcas, filtrando ? "MARCAS *" : "MARCAS", _painelJogAberto || filtrando, true, 19f);
            _iMarcas.Esconder();

            bool temAutor = g.Camera.Count > 0 || g.CameraDirigida.Count > 0;
            bool cabeSalvar = true;
            // On phones EDITAR is kept only if it still fits after free camera and, when present,
            // author camera. Example, narrow bar with author camera and a 60-unit target: the
            // other two need 236 units, so xd − 118 − 236 must stay at or right of x. When it does
            // not fit, this is logged once.
            if (celular && Recursos.SalvarRapido)
            {
                float resto = Mathf.Max(estreita ? 110f : 190f, minW) + 8f
                    + (temAutor ? Mathf.Max(estreita ? 110f : 230f, minW) + 8f : 0f);
                cabeSalvar = xd - (Mathf.Max(110f, minW) + 8f) - resto >= x;
                if (!cabeSalvar && !_avisouSalvarSemLugar)
                {
                    _avisouSalvarSemLugar = true;
                    Plugin.Registro.LogInfo("[replay] celular: a barra de baixo não tem lugar pro SALVAR nesta tela/tamanho — ele fica no painel REPLAY (SALVAR MOMENTO)");
                }
            }
            if (Recursos.SalvarRapido && cabeSalvar)
            {
                bool livre = !Salvar.Ocupado;
                Rect rSalvar = Dir(celular ? Mathf.Max(110f, AlvoAqui) : estreita ? 130f : 150f);
                _bSalvar.Por(rSalvar, livre ? "EDITAR" : "<color=#6b7080>EDITAR</color>", livre, true, 21f);
                // Hovering EDITAR on desktop asks the save screen to preview what it would save.
                if (livre && _bSalvar.Hover && !celular)
                {
                    Salvar.Previsao(rSalvar);
                }
            }
            else
            {
                _bSalvar.Esconder();
            }
            _bModo.Por(Dir(estreita ? 110f : 190f), estreita ? "LIVRE" : "CÂMERA LIVRE",
                Olhos.Livre && !Olhos.CameraDoAutor, !Olhos.Livre || Olhos.CameraDoAutor, 19f);
            if (temAutor)
            {
                _bAutor.Por(Dir(estreita ? 110f : 230f),
                    estreita ? "AUTOR" : Olhos.CameraDoAutor ? "CÂMERA DO AUTOR" : "VOLTAR PRO AUTOR",
                    Olhos.CameraDoAutor, true, 19f);
            }
            else
            {
                _bAutor.Esconder();
            }
            // On phones the time uses the gap left between the button groups: the full time with
            // length, then only the current time, or nothing.
            if (celular)
            {
                // o tempo entra no que sobrou entre os botões
                string inteiro = TextoDoTempo(clipeAgora);
                string curto = Gravacao.Relogio(clipeAgora);
                float sobra = xd - xTempo;
                string cabe = _tempo.Largura(inteiro, pxTempo) <= sobra ? inteiro : _tempo.Largura(curto, pxTempo) <= sobra ? curto : null;
                if (cabe != null)
                {
                    lTempo = Mathf.Min(lTempo, Mathf.Max(0f, sobra));
                    _tempo.Por(new Rect(xTempo, y, lTempo, h), cabe, pxTempo, Color.white, TextAlignmentOptions.Left, true);
                }
                else
                {
                    lTempo = 0f;
                    _tempo.Esconder();
                }
            }
            // ZOOM appears after the time only while zoomed and only if it ends at least 4 units
            // before the right-side buttons.
            Rect rZoom = new Rect(xTempo + lTempo + 6f, y + 7f, 124f, 36f);
            if (_zoom > 1.001f && rZoom.xMax < xd - 4f)
            {
                _bZoom.Por(rZoom, "ZOOM " + _zoom.ToString("0.#", CultureInfo.InvariantCulture) + "x", true, true, 17f);
                return;
            }
            _bZoom.Esconder();
        }

        /// <summary>
        /// Compact top-left strip during meetings, which keeps play and time reachable and offers
        /// LINHA DO TEMPO to restore the full bar.
        /// </summary>
        private static void DesenharFaixaDaReuniao(Vector2 mouse)
        {
            float alto = Toque.Celular ? Mathf.Max(46f, AlvoAqui) : 46f;
            Rect r = Toque.Celular
                ? new Rect(XEsquerda, YTopo, 440f + (alto - 46f), alto + 16f)
                : new Rect(MARGEM, MARGEM, 440f, 62f);
            _faixaR = r;
            _areasUi.Add(r);
            Painel(_fxBorda, _fxFundo, r, false);
            float lPlay = Toque.Celular ? Mathf.Max(60f, alto) : 60f;
            _fxPlay.Por(new Rect(r.x + 8f, r.y + 8f, lPlay, alto), "", false, true, 22f);
            PorIcone(_fxIPlay, _fxPlay, Tocador.Tocando ? Nativo.Glifo.Pausa : Nativo.Glifo.Play, 26f);
            _fxTempo.Por(new Rect(Toque.Celular ? r.x + 18f + lPlay : r.x + 78f, r.y, 170f, r.height),
                TextoDoTempo(ClipePreso(Tocador.T)), 24f, Color.white, TextAlignmentOptions.Left, true);
            Rect rAbrir = new Rect(r.xMax - 8f - 180f, r.y + 8f, 180f, alto);
            _fxAbrir.Por(rAbrir, "LINHA DO TEMPO", false, true, 17f);
            _fxIAbrir.Esconder();
        }

        /// <summary>
        /// The player list fills the left side between the top and the bar. It starts below the
        /// game's task list when the person HUD shows it. It also starts below the save strip when
        /// the screen is too narrow for both side by side, that is when (W−780)/2 is under 416.
        /// </summary>
        private static void DesenharJogadores(Gravacao g, Vector2 mouse)
        {
            float e = _c.E;
            float topo = YTopo;
            if (HudPessoa.AtivoAgora && HudDoJogo.TemTarefas)
            {
                topo = Mathf.Max(topo, HudDoJogo.Tarefas.yMax / e + 12f);
            }
            float faixaSalvar = Salvar.FundoDaFaixaDeCima;
            if (faixaSalvar > 0f && (W - 780f) / 2f < 416f)
            {
                topo = Mathf.Max(topo, faixaSalvar + 8f);
            }
            float baixo = Barra.y - 12f;
            PainelJogadores.Desenhar(g, XEsquerda, topo, baixo, mouse, _areasUi);
        }

        /// Onde o botão REPLAY fica: à esquerda da fileira de botões do jogo,
        /// no lugar do "?" do Freeplay, ou numa reserva no canto.
        private static Rect AlvoDoBotaoReplay(out string como)
        {
            float tam = Mathf.Clamp(HudDoJogo.Tamanho, 40f, 200f);
            if (HudDoJogo.TemFileira)
            {
                Rect b = HudDoJogo.Fileira;
                como = "à esquerda da fileira do jogo";
                return new Rect(b.xMin - HudDoJogo.Vao - tam, b.center.y - tam / 2f, tam, tam);
            }
            Rect f = Palco.LugarDoBotaoReplay;
            if (f.x >= 0f && f.y >= 0f && f.x <= Camada.W && f.y <= Camada.H)
            {
                como = "no lugar do \"?\" do Freeplay";
                return new Rect(f.center.x - tam / 2f, f.center.y - tam / 2f, tam, tam);
            }
            como = "reserva (HUD do jogo não medido)";
            return new Rect(Camada.W - 3f * (tam + 14f) - 20f, 20f, tam, tam);
        }

        /// <summary>
        /// Glides the REPLAY button toward its target, frame-rate independent, and jumps instantly
        /// on first use or when the target is more than 260 px away. Example: at 60 fps each frame
        /// covers 1−e^(−14/60), about 21% of the remaining distance. The sprite shrinks 4% on each
        /// side while pressed, and a text button is used when the sprite is missing.
        /// </summary>
        private static void DesenharBotaoReplay(Vector2 mouse)
        {
            Rect alvo = AlvoDoBotaoReplay(out string como);
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            if (_replayPos.x < 0f || Vector2.Distance(_replayPos, alvo.position) > 260f)
            {
                _replayPos = alvo.position;
            }
            else
            {
                _replayPos = Vector2.Lerp(_replayPos, alvo.position, 1f - Mathf.Exp(-14f * dt));
            }
            _replayTam = alvo.width;
            if (!_anotouReplay)
            {
                _anotouReplay = true;
                Plugin.Registro.LogInfo("[replay] botão REPLAY nativo " + como + ": x " + alvo.x.ToString("0") + " y " + alvo.y.ToString("0")
                    + ", " + alvo.width.ToString("0") + " px (tamanho medido dos botões do jogo), tamanho da interface "
                    + ConfigDaInterface.NOMES[ConfigDaInterface.Tamanho]);
            }
            float e = _c.E;
            Rect r = new Rect(_replayPos.x / e, _replayPos.y / e, _replayTam / e, _replayTam / e);
            _replayR = r;
            _areasUi.Add(r);
            bool hover = r.Contains(mouse) && Toque.TemPonteiro;
            bool apertado = hover && Entrada.Segurando;
            Sprite sprite = Nativo.BotaoReplay();
            Rect desenho = apertado
                ? new Rect(r.x + r.width * 0.04f, r.y + r.height * 0.04f, r.width * 0.92f, r.height * 0.92f)
                : r;
            _replayRealce.Por(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), new Color(1f, 0.88f, 0.3f, 0.35f), _opcoesAbertas);
            if (sprite != null)
            {
                _iReplay.Por(desenho, sprite, hover || _opcoesAbertas ? Color.white : new Color(0.88f, 0.88f, 0.88f, 1f), true);
                _bReplayReserva.Esconder();
            }
            else
            {
                _iReplay.Esconder();
                _bReplayReserva.Por(desenho, "REPLAY", _opcoesAbertas, true, 20f);
            }
            _replayDica.Por(new Rect(r.center.x - 110f, r.yMax + 4f, 220f, 30f), "OPÇÕES DO REPLAY", 17f, Color.white,
                TextAlignmentOptions.Center, hover && !_opcoesAbertas && !Toque.Celular);
        }

        /// <summary>
        /// Options panel under the REPLAY button, right-aligned to the game's button row. On
        /// desktop it is one column whose row height fits the space, between 38 and 52. Example:
        /// 900 units free and 13 rows give 63, which is held at 52. On phones, rows become at least
        /// one finger target tall, and two columns are used when one would not fit.
        /// </summary>
        private static void DesenharOpcoes(Vector2 mouse)
        {
            float largura = 560f;
            float topo = _replayR.width > 0f ? _replayR.yMax + 14f : 100f;
            float direita = W - MARGEM;
            if (HudDoJogo.TemFileira)
            {
                direita = Mathf.Min(direita, HudDoJogo.Fileira.xMax / _c.E);
            }
            float disponivel = H - MARGEM - topo;
            int visiveis = 0;
            for (int i = 0; i < OPCOES; i++)
            {
                if (OpcaoNaTela((Op)i))
                {
                    visiveis++;
                }
            }
            float alturaLinha = Mathf.Clamp((disponivel - 76f) / Mathf.Max(1, visiveis), 38f, 52f);
            float altura = 70f + visiveis * alturaLinha + 10f;
            int colunas = 1;
            int porColuna = OPCOES;
            float larguraLinha = largura - 24f;
            if (Toque.Celular)
            {
                int n = 0;
                for (int i = 0; i < OPCOES; i++)
                {
                    if (OpcaoNaTela((Op)i))
                    {
                        n++;
                    }
                }
                float alvo = Mathf.Max(52f, AlvoAqui);
                if (CabecaDasOpcoesCelular + n * alvo + 10f > H - 32f)
                {
                    colunas = 2;
                }
                porColuna = Mathf.Max(1, Mathf.CeilToInt((float)n / colunas));
                largura = colunas == 1 ? 560f : Mathf.Min(1100f, XDireita - XEsquerda);
                larguraLinha = (largura - 24f - 12f * (colunas - 1)) / colunas;
                alturaLinha = Mathf.Clamp((H - 32f - CabecaDasOpcoesCelular - 10f) / porColuna, 38f, alvo);
                altura = CabecaDasOpcoesCelular + porColuna * alturaLinha + 10f;
                direita = Mathf.Min(direita, XDireita);
            }
            // A panel taller than the space below its top is moved up, but never above the margin.
            if (topo + altura > H - MARGEM)
            {
                topo = Mathf.Max(MARGEM, H - MARGEM - altura);
            }
            Rect r = new Rect(Mathf.Max(MARGEM, direita - largura), topo, largura, altura);
            _oR = r;
            _areasUi.Add(r);
            Painel(_oBorda, _oFundo, r, true);
            _oTitulo.Por(new Rect(r.x + 22f, r.y + 10f, r.width - 100f, 50f), "OPÇÕES DO REPLAY", 30f, Color.white, TextAlignmentOptions.Left, true);
            if (Toque.Celular)
            {
                float lado = Mathf.Max(46f, AlvoAqui);
                _oFechar.Por(new Rect(r.xMax - MARGEM - lado, r.y + 12f, lado, lado), "", false, true, 22f);
            }
            else
            {
                _oFechar.Por(new Rect(r.xMax - 62f, r.y + 12f, 46f, 46f), "", false, true, 22f);
            }
            PorIcone(_oIFechar, _oFechar, Nativo.Glifo.Fechar, 22f);
            float y0 = Toque.Celular ? r.y + CabecaDasOpcoesCelular : r.y + 70f;
            int pos = 0;
            for (int i = 0; i < OPCOES; i++)
            {
                LinhaDeOpcao L = _op[i];
                if (!OpcaoNaTela((Op)i))
                {
                    L.Esconder();
                    continue;
                }
                Rect lr;
                if (!Toque.Celular)
                {
                    lr = new Rect(r.x + 12f, y0 + pos * alturaLinha, r.width - 24f, alturaLinha - 4f);
                }
                else
                {
                    int col = pos / porColuna;
                    int lin = pos % porColuna;
                    lr = new Rect(r.x + 12f + col * (larguraLinha + 12f), y0 + lin * alturaLinha, larguraLinha, alturaLinha - 4f);
                }
                pos++;
                switch ((Op)i)
                {
                    case Op.SalvarMomento:
                        L.Por(lr, 1, "SALVAR MOMENTO", false, !Salvar.Ocupado, Toque.Celular ? null : "M", 1);
                        break;
                    case Op.SalvarInteira:
                        L.Por(lr, 1, "SALVAR A PARTIDA INTEIRA", false, !Salvar.Ocupado, null, 1);
                        break;
                    case Op.AjustarUltimo:
                        L.Por(lr, 1, "AJUSTAR O ÚLTIMO SALVO", false, Salvar.TemUltimo && !Salvar.Ocupado,
                            Toque.Celular ? null : Salvar.NomeDoUltimo, 1);
                        break;
                    case Op.FotoBonecos:
                        L.Por(lr, 1, ExportaBonecos.Ocupado ? ExportaBonecos.TextoDoBotao(false) : "FOTO DOS BONECOS (PRO STUDIO)",
                            ExportaBonecos.Ocupado, !ExportaBonecos.Ocupado, null, 1);
                        break;
                    case Op.NomeVermelho:
                        L.Por(lr, 0, "NOME VERMELHO", Configuracao.NomesVermelhos, true,
                            Tocador.G != null && !Tocador.G.NomesVermelhos ? "quem salvou escondeu" : null, 1);
                        break;
                    case Op.Fantasmas:
                        L.Por(lr, 0, "FANTASMAS", Olhos.Fantasmas, true, null, 1);
                        break;
                    case Op.HudPessoa:
                        L.Por(lr, 0, "HUD DA PESSOA", HudPessoa.Ligado, true, null, 1);
                        break;
                    case Op.SimularTarefas:
                        {
                            bool existe = _simularTarefas.Existe;
                            L.Por(lr, 0, "SIMULAR TAREFAS DOS OUTROS", existe && _simularTarefas.Valor, existe, existe ? "simulação" : "em breve", 1);
                            break;
                        }
                    case Op.ChatAberto:
                        {
                            bool existe = _chatAberto.Existe;
                            L.Por(lr, 0, "CHAT ABERTO", existe && _chatAberto.Valor, existe, existe ? null : "em breve", 1);
                            break;
                        }
                    case Op.PularReunioes:
                        if (ReuniaoNativa.PularForcado)
                        {
                            L.Por(lr, 0, "PULAR REUNIÕES", true, false, "sem reunião aqui", 1);
                        }
                        else
                        {
                            L.Por(lr, 0, "PULAR REUNIÕES", PularReunioes, true, null, 1);
                        }
                        break;
                    case Op.CapturaLimpa:
                        L.Por(lr, 0, "CAPTURA LIMPA", CapturaLimpa, true, Toque.Celular ? "VOLTAR tira" : "H", 1);
                        break;
                    case Op.Destaques:
                        L.Por(lr, 1, "DESTAQUES DA PARTIDA", false, true, null, 1);
                        break;
                    case Op.Tamanho:
                        L.Por(lr, 3, "TAMANHO DA INTERFACE", false, true, null, ConfigDaInterface.Tamanho);
                        break;
                    case Op.Atalhos:
                        L.Por(lr, 1, "ATALHOS DO TECLADO", false, true, "?", 1);
                        break;
                    case Op.Sair:
                        L.Por(lr, 2, "SAIR DO REPLAY", false, true, null, 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Phone panel header height: enough for a finger-sized close button plus 20, and at least
        /// 70.
        /// </summary>
        private static float CabecaDasOpcoesCelular
        {
            get { return Mathf.Max(70f, Mathf.Max(46f, AlvoAqui) + 20f); }
        }

        /// <summary>
        /// Which option rows exist. Save whole match only on desktop for full matches. Mannequin
        /// photos and adjust-last depend on Recursos. On phones, save moment and shortcuts also
        /// depend on Recursos, and the two outside options are never shown.
        /// </summary>
        private static bool OpcaoNaTela(Op o)
        {
            if (o == Op.SalvarInteira)
            {
                return !Toque.Celular && Tocador.G != null && !Tocador.G.EhTrecho;
            }
            if (o == Op.FotoBonecos)
            {
                return Recursos.Bonecos;
            }
            if (o == Op.AjustarUltimo)
            {
                return Recursos.Ajustar;
            }
            if (!Toque.Celular)
            {
                return true;
            }
            switch (o)
            {
                case Op.SalvarMomento:
                    return Recursos.SalvarRapido;
                case Op.SimularTarefas:
                case Op.ChatAberto:
                    return false;
                case Op.Atalhos:
                    return Recursos.Atalhos;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Highlight panel under the REPLAY button, at the right edge. It shows as many 76-unit
        /// rows as fit above the bar, from one to MAX_DEST, starting at _destRol. With names off no
        /// rows are drawn, only an explanation, because highlights name killers. It also explains a
        /// list that is still being computed or empty. Each row has a star coloured by points,
        /// title, detail, clip time and an optional SALVAR.
        /// </summary>
        private static void DesenharDestaques(Gravacao g, Vector2 mouse)
        {
            float largura = Mathf.Min(760f, W - 32f);
            float topo = _replayR.width > 0f ? _replayR.yMax + 14f : 100f;
            float baixo = Barra.y - 12f;
            float alturaLinha = 76f;
            List<Destaque> ds = _destaques;
            bool revelar = Revelar;
            int total = ds != null ? ds.Count : 0;
            int cabem = Mathf.Clamp(Mathf.FloorToInt((baixo - topo - 80f) / alturaLinha), 1, MAX_DEST);
            int linhas = revelar ? Mathf.Min(cabem, total) : 0;
            // Scroll is clamped so the last page is full; with names off the range is 0..total.
            _destRol = Mathf.Clamp(_destRol, 0, Mathf.Max(0, total - linhas));
            if (Toque.Celular)
            {
                _passoRolDestaques = alturaLinha * _c.E;
                _maxRolDestaques = Mathf.Max(0, total - linhas) * _passoRolDestaques;
            }
            float altura = 76f + Mathf.Max(1, linhas) * alturaLinha + (linhas == 0 ? 40f : 10f);
            Rect r = new Rect(XDireita - largura, topo, largura, altura);
            _dR = r;
            _areasUi.Add(r);
            Painel(_dBorda, _dFundo, r, true);
            string titulo = "DESTAQUES" + (total > 0
                ? "  <color=#b6bed0><size=75%>" + total
                    + (total > linhas && linhas > 0
                        ? " · " + (_destRol + 1) + "-" + (_destRol + linhas) + (Toque.Celular ? " · arraste" : " · roda do mouse")
                        : "")
                    + "</size></color>"
                : "");
            _dTitulo.Por(new Rect(r.x + 22f, r.y + 10f, r.width - 100f, 54f), titulo, 30f, Color.white, TextAlignmentOptions.Left, true);
            if (Toque.Celular)
            {
                float lado = Mathf.Max(46f, AlvoAqui);
                _dFechar.Por(new Rect(r.xMax - MARGEM - lado, r.y + 14f, lado, Mathf.Min(lado, 58f)), "", false, true, 22f);
            }
            else
            {
                _dFechar.Por(new Rect(r.xMax - 62f, r.y + 14f, 46f, 46f), "", false, true, 22f);
            }
            PorIcone(_dIFechar, _dFechar, Nativo.Glifo.Fechar, 22f);
            string vazio = null;
            if (!revelar)
            {
                vazio = "Os destaques dizem quem matou quem — ligue NOME VERMELHO nas opções pra ver.";
            }
            else if (ds == null)
            {
                vazio = "Procurando os melhores momentos...";
            }
            else if (total == 0)
            {
                vazio = "Nenhum destaque nesta partida (sem kills ou ejeções que chamem atenção).";
            }
            _dVazio.Por(new Rect(r.x + 24f, r.y + 76f, r.width - 48f, Mathf.Max(40f, altura - 86f)), vazio ?? "", 21f, Nativo.Apagado,
                TextAlignmentOptions.TopLeft, vazio != null);
            for (int i = 0; i < MAX_DEST; i++)
            {
                int idx = _destRol + i;
                if (i >= linhas || ds == null || idx >= total)
                {
                    _dLinha[i].Esconder();
                    _dEstrela[i].Esconder();
                    _dNome[i].Esconder();
                    _dDetalhe[i].Esconder();
                    _dTempo[i].Esconder();
                    _dSalvar[i].Esconder();
                    continue;
                }
                Destaque d = ds[idx];
                Rect lr = new Rect(r.x + 12f, r.y + 76f + i * alturaLinha, r.width - 24f, alturaLinha - 6f);
                _dLinhaR[i] = lr;
                _dIdx[i] = idx;
                bool hover = lr.Contains(mouse) && Toque.TemPonteiro;
                _dLinha[i].Por(lr, hover ? Nativo.LinhaHover : Nativo.Linha, true);
                // Stars: 70 points or more are yellow, 45 or more pale orange, the rest grey.
                Color corEstrela = d.Pontos >= 70 ? Nativo.Amarelo : d.Pontos >= 45 ? new Color(1f, 0.8f, 0.45f, 1f) : Nativo.Apagado;
                _dEstrela[i].Por(new Rect(lr.x + 12f, lr.y + (lr.height - 34f) / 2f, 34f, 34f), Nativo.SpriteDe(Nativo.Glifo.Estrela), corEstrela, true);
                Rect rSalvar = Recursos.SalvarRapido
                    ? new Rect(lr.xMax - 12f - 120f, lr.y + (lr.height - 44f) / 2f, 120f, 44f)
                    : new Rect(lr.xMax - 12f, lr.y + (lr.height - 44f) / 2f, 0f, 44f);
                if (Recursos.SalvarRapido)
                {
                    _dSalvar[i].Por(rSalvar, "SALVAR", false, !Salvar.Ocupado, 18f);
                }
                else
                {
                    _dSalvar[i].Esconder();
                }
                // A highlight moment inside a cut gap shows the clamped clip time instead.
                float noClipe = Tocador.ParaClipe(d.Momento);
                string quando = noClipe >= 0f ? Gravacao.Relogio(noClipe) : Gravacao.Relogio(Mathf.Max(0f, ClipePreso(d.Momento)));
                _dTempo[i].Por(new Rect(rSalvar.x - 90f, lr.y, 80f, lr.height), quando, 22f, Nativo.Apagado, TextAlignmentOptions.Right, true);
                float xTexto = lr.x + 58f;
                float lTexto = rSalvar.x - 100f - xTexto;
                _dNome[i].Por(new Rect(xTexto, lr.y + 6f, lTexto, 34f),
                    Textos.Limpo(d.Titulo, 60) + (d.Aproximado ? "  <color=#8a90a0><size=70%>aprox.</size></color>" : ""),
                    23f, Color.white, TextAlignmentOptions.Left, true);
                _dDetalhe[i].Por(new Rect(xTexto, lr.y + 38f, lTexto, 28f), Textos.Limpo(d.Detalhe, 90), 17f, Nativo.Apagado, TextAlignmentOptions.Left, true);
            }
        }

        /// <summary>
        /// Filter panel above MARCAS. Kind chips come in two rows of three, then the "De quem?"
        /// grid of players. Up to 15 players use 3 columns; more use as many 224-unit columns as
        /// fit the width, from 3 to 6. Rows are capped by the space above the bar and by MAX_CEL.
        /// Cell rectangles are cleared first, so clicks never hit cells from a frame where the
        /// panel was closed.
        /// </summary>
        private static void DesenharFiltros(Gravacao g, Vector2 mouse)
        {
            for (int i = 0; i < MAX_CEL; i++)
            {
                _pjCelula[i] = default(Rect);
            }
            if (!_painelJogAberto)
            {
                return;
            }
            bool revelar = Revelar;
            int n = Palco.Lista.Count;
            int colunas = n <= 15 ? 3 : Mathf.Clamp(Mathf.FloorToInt((W - 56f) / 224f), 3, 6);
            int linhasTotal = Mathf.Max(1, Mathf.CeilToInt((float)n / colunas));
            float largura = Mathf.Max(colunas * 224f + 24f, 700f);
            float altChips = 104f;
            // Example: bar top at 936 gives (936−290)/46 = 14 rows that fit, and with 6 columns
            // MAX_CEL limits that to 10.
            int cabem = Mathf.Max(1, Mathf.Min(Mathf.FloorToInt((Barra.y - 10f - 100f - 76f - altChips) / 46f), MAX_CEL / colunas));
            int linhas = Mathf.Min(linhasTotal, cabem);
            _pjRolagem = Mathf.Clamp(_pjRolagem, 0, linhasTotal - linhas);
            if (Toque.Celular)
            {
                _passoRolFiltros = 46f * _c.E;
                _maxRolFiltros = Mathf.Max(0, linhasTotal - linhas) * _passoRolFiltros;
            }
            int primeiro = _pjRolagem * colunas;
            int naTela = Mathf.Min(n - primeiro, linhas * colunas);
            float altura = 60f + altChips + 58f + linhas * 46f + 10f;
            Rect rMarcas = _bMarcas.R;
            Rect r = new Rect(Mathf.Clamp(rMarcas.xMax - largura, MARGEM, W - largura - MARGEM), Barra.y - 10f - altura, largura, altura);
            _pjR = r;
            _areasUi.Add(r);
            Painel(_pjBorda, _pjFundo, r, true);
            _pjTitulo.Por(new Rect(r.x + 20f, r.y + 8f, largura - 40f, 46f), "MARCAS NA LINHA DO TEMPO", 26f, Color.white, TextAlignmentOptions.Left, true);
            float lChip = (largura - 40f - 16f) / 3f;
            for (int t = 0; t < TIPOS; t++)
            {
                // A chip appears only for kinds with marks. With names off, only kills, meetings,
                // sabotages and markers get chips, because the other kinds have no anonymous text.
                bool mostra = _contaTipo[t] > 0 && (revelar || t <= 2 || t == 5);
                int col = t % 3;
                int lin = t / 3;
                Rect cr = new Rect(r.x + 20f + col * (lChip + 8f), r.y + 60f + lin * 48f, lChip, 42f);
                if (!mostra)
                {
                    _chipFundo[t].Esconder();
                    _chipCor[t].Esconder();
                    _chipTxt[t].Esconder();
                    continue;
                }
                _chipR[t] = cr;
                bool ligado = _filtroTipo[t];
                bool hover = cr.Contains(mouse) && Toque.TemPonteiro;
                _chipFundo[t].Por(cr, ligado
                    ? hover ? new Color(0.2f, 0.24f, 0.33f, 0.98f) : new Color(0.13f, 0.16f, 0.23f, 0.98f)
                    : hover ? Nativo.LinhaHover : Nativo.Linha, true);
                Color cor = CORES_TIPO[t];
                _chipCor[t].Por(new Rect(cr.x + 12f, cr.y + cr.height / 2f - 8f, 16f, 16f), ligado ? cor : new Color(cor.r, cor.g, cor.b, 0.25f), true);
                _chipTxt[t].Por(new Rect(cr.x + 38f, cr.y, cr.width - 44f, cr.height),
                    NOMES_TIPO[t] + " <color=#8a90a0><size=80%>" + _contaTipo[t] + "</size></color>",
                    18f, ligado ? Color.white : Nativo.Mudo, TextAlignmentOptions.Left, true);
            }
            float yJog = r.y + 60f + altChips;
            // The title is rebuilt only when the first shown player, the count on screen or the
            // total changes; -1 means there is no scrolling and the title is plain.
            int chave = linhasTotal > linhas ? (primeiro + 1) * 1000000 + naTela * 1000 + n : -1;
            if (chave != _pjTituloChave || _pjTituloTxt == null)
            {
                _pjTituloChave = chave;
                _pjTituloTxt = chave >= 0
                    ? "DE QUEM?  <size=75%><color=#aab6cc>" + (primeiro + 1) + "-" + (primeiro + naTela) + " de " + n
                        + (Toque.Celular ? " · arraste" : " · roda do mouse") + "</color></size>"
                    : "DE QUEM?";
            }
            _pjTituloJog.Por(new Rect(r.x + 20f, yJog, largura - 200f, 46f), _pjTituloTxt, 22f, Color.white, TextAlignmentOptions.Left, true);
            _pjTodos.Por(new Rect(r.xMax - MARGEM - 150f, yJog + 4f, 150f, 40f), "TODOS", _filtroJog.Count == 0, true, 18f);
            for (int i = 0; i < MAX_CEL; i++)
            {
                if (i >= naTela)
                {
                    _pjLinha[i].Esconder();
                    _pjCor[i].Esconder();
                    _pjNome[i].Esconder();
                    continue;
                }
                Palco.Ator ator = Palco.Lista[primeiro + i];
                int col = i % colunas;
                int lin = i / colunas;
                Rect cel = new Rect(r.x + 12f + col * 224f, yJog + 54f + lin * 46f, 216f, 40f);
                _pjCelula[i] = cel;
                _pjId[i] = ator.Id;
                bool filtrado = _filtroJog.Contains(ator.Id);
                _pjLinha[i].Por(cel, filtrado
                    ? new Color(0.13f, 0.42f, 0.28f, 0.95f)
                    : cel.Contains(mouse) && Toque.TemPonteiro ? Nativo.LinhaHover : Nativo.Linha, true);
                _pjCor[i].Por(new Rect(cel.x + 10f, cel.y + cel.height / 2f - 9f, 18f, 18f), Textos.CorDoJogador(ator.P.Cor), true);
                string nome = Textos.Limpo(ator.P.Nome, 16);
                // Impostor names turn red only with names on, and not on cells already chosen,
                // whose green background would clash.
                if (ator.P.Imp && revelar && !filtrado)
                {
                    nome = "<color=#ff5050>" + nome + "</color>";
                }
                _pjNome[i].Por(new Rect(cel.x + 36f, cel.y, cel.width - 42f, cel.height), nome, 19f, Color.white, TextAlignmentOptions.Left, true);
            }
        }

        /// <summary>
        /// Draws the mark tooltip above the track, centred on the pointer, kept inside the margins
        /// and raised on phones to clear the finger. The width is measured once per text and capped
        /// at W−40.
        /// </summary>
        private static void DesenharDica()
        {
            if (_dicaN == 0)
            {
                return;
            }
            string texto = _dicaTexto;
            float largura = Mathf.Min(W - 40f, Medir(_dicaTxt, texto, 20f, ref _dicaLargura) + 32f);
            float altura = _dicaN * 28f + 18f;
            Rect L = Linha;
            Rect r = new Rect(Mathf.Clamp(_dicaX - largura / 2f, MARGEM, W - largura - MARGEM),
                L.y - 16f - altura - (Toque.Celular ? AcimaDoDedo : 0f), largura, altura);
            _dicaFundo.Por(r, new Color(0.02f, 0.03f, 0.05f, 0.96f), true);
            _dicaTxt.Por(new Rect(r.x + 16f, r.y + 8f, r.width - 24f, r.height - 16f), texto, 20f, Color.white, TextAlignmentOptions.Left, true);
        }

        /// <summary>
        /// Card for the selected person, or, when no one is selected, for the person being viewed
        /// unless their task panel is showing. Role, recharges and role-based numbers appear only
        /// with names on or inside that person's own view. Otherwise one line says the role is
        /// hidden. The height adds header, lines, numbers, the "who saw" text and buttons. Example
        /// on desktop with 3 lines and numbers: 100+90+34+72 = 296. The card sits under the REPLAY
        /// button and the save strip, and moves up if it would reach the bar.
        /// </summary>
        private static void DesenharCartao(Gravacao g)
        {
            int id = Olhos.Selecionado;
            if (id < 0 && !Olhos.Livre && !TelaDaPessoa.MostrandoPainelDeTarefas)
            {
                id = Olhos.Pov;
            }
            if (id < 0 && !Olhos.Livre && TelaDaPessoa.MostrandoPainelDeTarefas && !_anotouCartaoTarefas)
            {
                _anotouCartaoTarefas = true;
                Plugin.Registro.LogInfo("[replay] cartão da visão não desenhado: a lista de tarefas da pessoa (TaskPanel) está na tela");
            }
            Palco.Ator ator = Palco.Achar(id);
            if (ator == null)
            {
                return;
            }
            bool naVisao = !Olhos.Livre && Olhos.Pov == ator.Id;
            bool revelar = Revelar;
            bool mostraPapel = revelar || naVisao;
            List<Recargas.Linha> recargas = mostraPapel ? Recargas.De(ator, Tocador.T) : null;
            int nLinhas = recargas != null ? Mathf.Min(MAX_LINHAS_CARTAO, recargas.Count) : 1;
            string numeros = NumerosDe(g, ator, mostraPapel);
            string viu = revelar ? QuemViuDe(g, ator) : "";
            float largura = 470f;
            float altBotao = Toque.Celular ? Mathf.Max(48f, AlvoAqui) : 48f;
            float altura = 100f + nLinhas * 30f + (numeros.Length > 0 ? 34f : 0f) + (viu.Length > 0 ? 58f : 0f)
                + (Toque.Celular ? altBotao + 24f : 72f);
            float topo = _replayR.width > 0f ? _replayR.yMax + 14f : 110f;
            topo = Mathf.Max(topo, Salvar.FundoDaFaixaDeCima + 8f);
            float x = XDireita - largura;
            if (HudDoJogo.TemFileira)
            {
                x = Mathf.Min(x, HudDoJogo.Fileira.xMax / _c.E - largura);
            }
            Rect r = new Rect(Mathf.Max(MARGEM, x), topo, largura, altura);
            if (r.yMax > Barra.y - 10f && InterfaceVisivel)
            {
                r.y = Mathf.Max(MARGEM, Barra.y - 10f - altura);
            }
            _areasUi.Add(r);
            _cartaoR = r;
            Painel(_cBorda, _cFundo, r, false);
            _cFaixa.Por(new Rect(r.x, r.y + 12f, 7f, altura - 24f), Textos.CorDoJogador(ator.P.Cor), true);
            string nome = Textos.Limpo(ator.P.Nome, 22);
            if (ator.P.Imp && mostraPapel)
            {
                nome = "<color=#ff5050>" + nome + "</color>";
            }
            _cTitulo.Por(new Rect(r.x + 24f, r.y + 12f, largura - 90f, 44f),
                (naVisao ? "<color=#b6bed0><size=70%>VISÃO DE</size></color> " : "") + nome, 32f, Color.white, TextAlignmentOptions.Left, true);
            string estado = ator.Morto ? "morto"
                : !ator.Presente ? "saiu da partida"
                : ator.NoDuto ? "no duto"
                : ator.Invisivel ? "invisível"
                : ator.Transformado >= 0 ? "transformado em " + Textos.Limpo(g.NomeDe(ator.Transformado), 16)
                : "vivo";
            string sub = mostraPapel
                ? Textos.NomeDoPapel(ator.P.Papel) + (ator.P.Imp ? " · <color=#ff5050>impostor</color>" : " · tripulante") + " · " + estado
                : estado;
            _cSub.Por(new Rect(r.x + 24f, r.y + 56f, largura - 44f, 32f), sub, 21f, Nativo.Apagado, TextAlignmentOptions.Left, true);
            float y = r.y + 94f;
            for (int i = 0; i < MAX_LINHAS_CARTAO; i++)
            {
                if (i >= nLinhas)
                {
                    continue;
                }
                string linha;
                if (recargas == null)
                {
                    linha = "<color=#aab6cc>Função:</color>  escondida (nome vermelho: não)";
                }
                else
                {
                    Recargas.Linha rl = recargas[i];
                    string valor = rl.Pronto ? "<color=#5ee39a>" + rl.Valor + "</color>" : "<color=#ffc36b>" + rl.Valor + "</color>";
                    linha = "<color=#aab6cc>" + rl.Nome + ":</color>  " + valor;
                }
                _cLinha[i].Por(new Rect(r.x + 26f, y, largura - 44f, 28f), linha, 19f, Color.white, TextAlignmentOptions.Left, true);
                y += 30f;
            }
            if (numeros.Length > 0)
            {
                _cNumeros.Por(new Rect(r.x + 26f, y + 2f, largura - 44f, 30f), numeros, 18f, Nativo.Apagado, TextAlignmentOptions.Left, true);
                y += 34f;
            }
            if (viu.Length > 0)
            {
                _cViu.Por(new Rect(r.x + 26f, y + 2f, largura - 44f, 54f), viu, 17f, Color.white, TextAlignmentOptions.Left, true);
                y += 58f;
            }
            // Buttons depend on the view. Inside the person's view: back to free camera and the
            // HUD toggle. Otherwise: VER VISÃO, enabled for present or dead people, and SEGUIR.
            float yBotoes = Toque.Celular ? r.yMax - 14f - altBotao : r.yMax - 62f;
            if (naVisao)
            {
                _bVerVisao.Por(new Rect(r.x + 24f, yBotoes, 200f, altBotao), "CÂMERA LIVRE", false, true, 19f);
                _bHud.Por(new Rect(r.x + 232f, yBotoes, 210f, altBotao), HudPessoa.Ligado ? "HUD DA PESSOA" : "VER HUD DA PESSOA",
                    HudPessoa.Ligado, !ator.Morto, 18f);
            }
            else
            {
                _bVerVisao.Por(new Rect(r.x + 24f, yBotoes, 180f, altBotao), "VER VISÃO", false, ator.Presente || ator.Morto, 19f);
                _bSeguir.Por(new Rect(r.x + 212f, yBotoes, 160f, altBotao), Olhos.Seguir ? "SEGUINDO" : "SEGUIR", Olhos.Seguir, true, 19f);
            }
            if (Olhos.Selecionado >= 0)
            {
                if (Toque.Celular)
                {
                    float lado = Mathf.Max(44f, AlvoAqui);
                    _bFecharSel.Por(new Rect(r.xMax - MARGEM - lado, r.y + 8f, lado, lado), "", false, true, 22f);
                }
                else
                {
                    _bFecharSel.Por(new Rect(r.xMax - 60f, r.y + 14f, 44f, 42f), "", false, true, 22f);
                }
                PorIcone(_iFecharSel, _bFecharSel, Nativo.Glifo.Fechar, 20f);
            }
        }

        /// Números da pessoa na partida (refeitos no máximo uma vez por segundo).
        private static string NumerosDe(Gravacao g, Palco.Ator ator, bool mostrarPapel)
        {
            float agora = Time.unscaledTime;
            int chave = ator.Id * 2 + (mostrarPapel ? 1 : 0);
            if (chave == _numerosDe && agora < _numerosAte)
            {
                return _numerosTxt;
            }
            _numerosDe = chave;
            _numerosAte = agora + 1f;
            EstatisticaPartida est = EstatisticasDaPartida;
            EstatisticaJogador ej = est != null ? est.Jogador(ator.Id) : null;
            if (ej == null)
            {
                _numerosTxt = "";
                return _numerosTxt;
            }
            List<string> partes = new List<string>(6);
            if (mostrarPapel && ej.Kills > 0)
            {
                partes.Add(ej.Kills + (ej.Kills == 1 ? " kill" : " kills"));
            }
            if (ej.TarefasTotal > 0)
            {
                partes.Add("tarefas " + Mathf.Max(0, ej.TarefasFeitas) + "/" + ej.TarefasTotal);
            }
            if (ej.Votos > 0)
            {
                partes.Add("votou " + ej.Votos + "x" + (mostrarPapel && Revelar ? " (" + ej.VotosEmImpostor + " em impostor)" : ""));
            }
            if (mostrarPapel && ej.Dutos > 0)
            {
                partes.Add(ej.Dutos + (ej.Dutos == 1 ? " duto" : " dutos"));
            }
            if (ej.ReunioesChamadas > 0)
            {
                partes.Add("chamou " + ej.ReunioesChamadas + (ej.ReunioesChamadas == 1 ? " reunião" : " reuniões"));
            }
            if (!ej.VivoNoFim && ej.TempoVivo > 0f)
            {
                partes.Add("vivo " + Gravacao.Relogio(ej.TempoVivo));
            }
            _numerosTxt = string.Join("  ·  ", partes);
            return _numerosTxt;
        }

        /// Quem viu a última kill (ou morte) da pessoa até agora.
        private static string QuemViuDe(Gravacao g, Palco.Ator ator)
        {
            float agora = Time.unscaledTime;
            if (ator.Id == _viuDe && agora < _viuAte)
            {
                return _viuTxt;
            }
            if (ator.Id != _viuDe) _viuKill = null;      // a mesma kill se lê de outro jeito no cartão do outro
            _viuDe = ator.Id;
            _viuAte = agora + 0.5f;
            Ato kill = null;
            float t = Tocador.T;
            foreach (Ato a in g.Atos)
            {
                // Stops at the first act after now, so it expects g.Atos in time order.
                if (a.T > t + 0.01f)
                {
                    break;
                }
                if (a.Tipo == TipoAto.Kill && (a.A == ator.Id || a.B == ator.Id) && a.A != a.B)
                {
                    kill = a;
                }
            }
            if (kill == null)
            {
                _viuKill = null;
                _viuTxt = "";
                return _viuTxt;
            }
            if (object.ReferenceEquals(kill, _viuKill))
            {
                return _viuTxt;
            }
            _viuKill = kill;
            try
            {
                VisaoDaKill visao = Testemunhas.QuemViu(g, kill);
                if (visao == null)
                {
                    _viuTxt = "";
                    return _viuTxt;
                }
                List<string> viram = new List<string>();
                foreach (Testemunha te in visao.Viram)
                {
                    if (te.Id != kill.A && te.Id != kill.B)
                    {
                        viram.Add(Textos.Limpo(g.NomeDe(te.Id), 14) + (te.Impostor ? "<color=#ff5050>*</color>" : ""));
                    }
                }
                List<string> parede = new List<string>();
                foreach (Testemunha te in visao.AtrasDaParede)
                {
                    parede.Add(Textos.Limpo(g.NomeDe(te.Id), 14));
                }
                string oQue = kill.A == ator.Id
                    ? "a kill em " + Textos.Limpo(g.NomeDe(kill.B), 14)
                    : "a morte (" + Textos.Limpo(g.NomeDe(kill.A), 14) + ")";
                _viuTxt = "<color=#ffe24d>QUEM VIU</color> " + oQue + " <color=#8a90a0>"
                    + Gravacao.Relogio(Mathf.Max(0f, ClipePreso(kill.T))) + "</color>: "
                    + (viram.Count > 0 ? string.Join(", ", viram) : "ninguém")
                    + (parede.Count > 0 ? "  <color=#8a90a0>· atrás da parede: " + string.Join(", ", parede) + "</color>" : "")
                    + (visao.Aproximado ? "  <color=#8a90a0>(aprox.)</color>" : "");
            }
            catch (System.Exception e)
            {
                Plugin.Avisar("[replay] quem viu: " + e.Message);
                _viuTxt = "";
            }
            return _viuTxt;
        }

        /// Centro de cima: aviso do palco, ACABAR VOTAÇÃO e o painel da
        /// reunião (falas e votos até agora).
        private static void DesenharCentro(Gravacao g)
        {
            float largura = Mathf.Min(720f, W - 1000f);
            if (largura < 440f)
            {
                largura = 440f;
            }
            float x = (W - largura) / 2f;
            float y = 110f;
            if (!string.IsNullOrEmpty(Palco.AvisoNaTela))
            {
                // The warning is measured again only when its string instance or the width
                // changes, and gets 1 to 3 lines of 24 units.
                if (!object.ReferenceEquals(Palco.AvisoNaTela, _avisoMedido) || System.Math.Abs(largura - _avisoMedidoW) > 0.5f)
                {
                    _avisoMedido = Palco.AvisoNaTela;
                    _avisoMedidoW = largura;
                    _aviso.TentarLargura(Palco.AvisoNaTela, 19f, out float medida);
                    _avisoLinhas = Mathf.Clamp(Mathf.CeilToInt(medida / Mathf.Max(100f, largura - 24f)), 1, 3);
                }
                Rect ar = new Rect(x, y, largura, 44f + (_avisoLinhas - 1) * 24f);
                _avisoFundo.Por(ar, Nativo.PainelForte, true);
                _aviso.Por(new Rect(ar.x + 10f, ar.y, ar.width - 20f, ar.height), "<color=#ffc36b>" + Palco.AvisoNaTela + "</color>",
                    19f, Color.white, TextAlignmentOptions.Center, true);
                y += ar.height + 6f;
            }
            float t = Tocador.T;
            Ato reuniao = g.ReuniaoEm(t);
            float e = _c.E;
            Rect acabar = ReuniaoNativa.RetanguloAcabar;
            Rect rAcabar = new Rect(acabar.x / e, acabar.y / e, acabar.width / e, acabar.height / e);
            bool barraNaTela = InterfaceVisivel && (!_reuniaoNaTela || _barraNaReuniao);
            bool debaixoDaBarra = rAcabar.width > 0f
                && ((barraNaTela && rAcabar.Overlaps(Barra)) || (_faixaR.width > 0f && rAcabar.Overlaps(_faixaR)));
            // Our copy of ACABAR VOTAÇÃO sits exactly over the game's button. It is drawn when the
            // action is available and either the game's button is missing, or it is hidden under
            // the bar or the meeting strip.
            if (ReuniaoNativa.AcabarDisponivel && (!ReuniaoNativa.CloneNaTela || debaixoDaBarra) && rAcabar.width > 0f)
            {
                if (debaixoDaBarra && ReuniaoNativa.CloneNaTela && !_anotouAcabarNaBarra)
                {
                    _anotouAcabarNaBarra = true;
                    Plugin.Registro.LogInfo("[reunião] ACABAR VOTAÇÃO desenhado por cima da linha do tempo do replay (o clone do jogo ficava debaixo dela)");
                }
                _areasUi.Add(rAcabar);
                _bAcabar.Por(rAcabar, "ACABAR VOTAÇÃO", false, true, 22f);
            }
            // The meeting panel is shown only during a meeting, and only when ReuniaoNativa allows
            // it for that meeting.
            if (reuniao == null || !ReuniaoNativa.MostrarPainelReserva(reuniao))
            {
                return;
            }
            List<string> falas = new List<string>();
            List<string> votos = new List<string>();
            // Collects speeches and votes from the meeting start up to now. Target 253 is shown as
            // PULAR, other ids from 0 to 199 as names, anything else as nobody.
            foreach (Ato a in g.Atos)
            {
                if (a.T < reuniao.T)
                {
                    continue;
                }
                if (a.T > t)
                {
                    break;
                }
                if (a.Tipo == TipoAto.Voto)
                {
                    votos.Add(Textos.Limpo(g.NomeDe(a.A), 16) + " <color=#aab6cc>votou em</color> "
                        + (a.B == 253 ? "PULAR" : a.B >= 0 && a.B < 200 ? Textos.Limpo(g.NomeDe(a.B), 16) : "ninguém"));
                }
                else if (a.Tipo == TipoAto.Fala && !string.IsNullOrEmpty(a.Texto))
                {
                    falas.Add("<color=#aab6cc>" + Textos.Limpo(g.NomeDe(a.A), 16) + ":</color> " + Textos.Limpo(a.Texto, 70));
                }
            }
            // Keeps the latest 6 speeches and fills the rest of the 12 lines with the latest
            // votes.
            int nFalas = Mathf.Min(falas.Count, 6);
            int nVotos = Mathf.Min(votos.Count, MAX_LINHAS_REUNIAO - nFalas);
            List<string> linhas = new List<string>();
            for (int i = falas.Count - nFalas; i < falas.Count; i++)
            {
                linhas.Add(falas[i]);
            }
            for (int i = votos.Count - nVotos; i < votos.Count; i++)
            {
                linhas.Add(votos[i]);
            }
            float altBotao = Toque.Celular ? Mathf.Max(48f, AlvoAqui) : 48f;
            float altura = 62f + linhas.Count * 29f + (Toque.Celular ? altBotao + 18f : 66f);
            // The panel never reaches the bar; lines that would overlap the PULAR REUNIÃO button
            // are skipped.
            altura = Mathf.Min(altura, H - AlturaBarra - 32f - y);
            Rect r = new Rect(x, y, largura, altura);
            _areasUi.Add(r);
            _rFundo.Por(r, Nativo.PainelForte, true);
            _rFaixa.Por(new Rect(r.x, r.y, largura, 5f), new Color(0.98f, 0.8f, 0.18f), true);
            string chamada = reuniao.A >= 0 && reuniao.A < 200
                ? " <color=#aab6cc>— chamada por " + Textos.Limpo(g.NomeDe(reuniao.A), 18) + "</color>"
                : "";
            _rTitulo.Por(new Rect(r.x + 20f, r.y + 10f, largura - 40f, 44f), "REUNIÃO" + chamada, 28f, Color.white, TextAlignmentOptions.Left, true);
            float yl = r.y + 60f;
            for (int i = 0; i < MAX_LINHAS_REUNIAO; i++)
            {
                if (i >= linhas.Count)
                {
                    continue;
                }
                if (yl + 28f > r.yMax - (Toque.Celular ? altBotao + 12f : 60f))
                {
                    continue;
                }
                _rLinha[i].Por(new Rect(r.x + 22f, yl, largura - 44f, 28f), linhas[i], 19f, Ui.CorTexto, TextAlignmentOptions.Left, true);
                yl += 29f;
            }
            _bPularReuniao.Por(new Rect(r.x + largura / 2f - 125f, Toque.Celular ? r.yMax - 10f - altBotao : r.yMax - 58f, 250f, altBotao),
                "PULAR REUNIÃO", false, true, 20f);
        }

        /// <summary>
        /// Shortcut sheet over a dimming veil that covers the screen and takes every click; any
        /// click closes it in Update.
        /// </summary>
        private static void DesenharAjuda()
        {
            Rect veu = new Rect(-10f, -10f, W + 20f, H + 20f);
            _aVeu.Por(veu, new Color(0f, 0f, 0f, 0.45f), true);
            _areasUi.Add(veu);
            float largura = Mathf.Min(900f, W - 32f);
            float altura = Mathf.Min(660f, H - 32f);
            Rect r = new Rect((W - largura) / 2f, (H - altura) / 2f, largura, altura);
            Painel(_aBorda, _aFundo, r, true);
            _aTitulo.Por(new Rect(r.x + 30f, r.y + 18f, largura - 60f, 54f),
                "ATALHOS  <color=#8a90a0><size=60%>clique em qualquer lugar pra fechar</size></color>", 34f, Color.white, TextAlignmentOptions.Left, true);
            _aTexto.Por(new Rect(r.x + 34f, r.y + 84f, largura - 68f, altura - 104f), ATALHOS, 23f, Color.white, TextAlignmentOptions.TopLeft, true);
        }

        /// Solta tudo ao sair do replay.
        public static void Esquecer()
        {
            try
            {
                GravarTela.Esquecer();
            }
            catch { }
            if (CapturaLimpa)
            {
                CapturaLimpa = false;
                Olhos.SemNomes = _semNomesAntes;
                Olhos.SemContorno = _semContornoAntes;
            }
            InterfaceEscondida = false;
            _cartaoSoltoDe = -1;
            _arrastoAoVivo = false;
            _avisouArrastoAoVivo = false;
            _pincaNaLinha = false;
            _largarNoUpdate = false;
            _zoomSegurado = 0;
            _teclaZoom = 0;
            _zoomAndouSegurando = false;
            _avisouZoomBotao = false;
            _cartaoR = default(Rect);
            FecharPaineis();
            _filtroJog.Clear();
            for (int t = 0; t < TIPOS; t++)
            {
                _filtroTipo[t] = true;
            }
            _marcaNoClique = null;
            // After the layer is destroyed, the cached elements are created again on the next
            // Desenhar.
            _c.Destruir();
            _marcasDe = null;
            _resumoDasMarcas = null;
            _marcasDados.Clear();
            _marcDe = null;
            _marcadoresLidos = null;
            _marcadoresAplicados = false;
            _marcadoresDeOnde = null;
            _anotouAvisoTravado = false;
            _dicaN = 0;
            _dicaChave = long.MinValue;
            System.Array.Clear(_larguraChip, 0, _larguraChip.Length);
            _pjRolagem = 0;
            _pjTituloChave = int.MinValue;
            _pjTituloTxt = null;
            _reuniaoNaTela = false;
            _barraNaReuniao = false;
            _anotouAcabarNaBarra = false;
            _anotouCartaoTarefas = false;
            _anotouReplay = false;
            _zoom = 1f;
            _janIni = 0f;
            _replayPos = new Vector2(-1f, -1f);
            _numerosDe = int.MinValue;
            _viuDe = int.MinValue;
            _viuKill = null;
            _sairAberto = false;
            _destravarJaEstava = false;
            _rolFiltros.Parar();
            _rolFiltros.Valor = 0f;
            _rolDestaques.Parar();
            _rolDestaques.Valor = 0f;
            _maxRolFiltros = 0f;
            _maxRolDestaques = 0f;
            _destDe = null;
            _destaques = null;
            _tDestaques = null;
            _destRol = 0;
            _estDe = null;
            _est = null;
            _passosAvisados = 0;
            _botoesAnotados.Clear();
            PainelJogadores.Esquecer();
            if (Olhos.AoClicarNoVazio == _aoClicarNoVazio)
            {
                Olhos.AoClicarNoVazio = null;
            }
        }
    }
}
