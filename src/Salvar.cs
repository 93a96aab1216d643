/*
 * Saves a moment of the replay being watched, in three ways: a quick save whose window is picked
 * automatically, a whole-match save that copies every origin cut, and a highlight save built
 * around a chosen moment. Each entry point builds a Pedido and passes it to ComecarSalvo.
 * ComecarSalvo either reports an existing save with the same origin and cuts on a confirmation
 * card, or parks the request in _pedido and starts the automatic cover capture. TerminarSalvo
 * takes a request plus cover bytes and writes the save through GravarSalvo, then shows a card
 * offering undo, adjust and publish. Lembrar keeps the last save and its cuts so AjustarOUltimo
 * can reopen it. All state is static and shared with the rest of the partial class, which reads it
 * each frame through the public properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;

namespace PribeTia
{
    public static partial class Salvar
    {
        /// <summary>
        /// Last panel rectangle on screen; PainelNaTela only returns it while _painelQuadro is at
        /// most one frame old.
        /// </summary>
        private static Rect _painelUnico;
        private static bool _criado;

        // um aviso rapido no tocador (ex.: "nao tem o que salvar aqui") - some sozinho em poucos segundos
        private static float _avisoAte;

        // a partida de onde a janela foi tirada (recalculada so quando a partida trocar)
        private static Gravacao _origemDe;

        // o cartao de confirmacao que sobe em cima do botao SALVAR - "SALVO" ou "JA ESTAVA SALVO".
        // Some sozinho daqui a pouco
        private static Cartao _cartao;

        /// <summary>
        /// Request parked by ComecarSalvo just before the automatic cover capture starts, so the
        /// save can be finished once the cover exists.
        /// </summary>
        private static Pedido _pedido;
        /// <summary>
        /// Result of the last GravarSalvo: the trimmed directed camera keys, the camera samples
        /// written with the save, and whether those samples were baked from the keys.
        /// </summary>
        private static KeyValuePair<List<ChaveDeCamera>, KeyValuePair<List<float[]>, bool>> _ultimoGravado;
        /// <summary>
        /// Last save remembered by Lembrar; it is dropped when its cuts normalize to nothing, when
        /// the card's undo removes it, or when AjustarOUltimo finds its folder gone.
        /// </summary>
        private static Salvo _ultimo;
        /// <summary>
        /// Own copy of the remembered save's normalized cuts, one fresh two-element array per cut.
        /// </summary>
        private static List<float[]> _ultimoCortes;
        /// <summary>
        /// Whether AjustarOUltimo should open the remembered save in edit mode; true only when it
        /// lives in the folder currently being edited.
        /// </summary>
        private static bool _ultimoEditar;
        private static Salvo _alvo;
        private static bool _editar;
        private static bool _alvoPublicado;
        private static int _sel;
        private static bool _inteira;
        private static bool _nomesVermelhos;
        private static bool _travar;
        private static float _tetoLongo;
        private static string _capaDoPronto;
        private static byte[] _capa;
        private static byte[] _capaCrua;
        private static byte[] _semNomes;
        private static byte[] _semNomesCrua;

        private static Ato _destaque;            // o destaque marcado agora (Null = nao tem nenhum aqui)

        private static bool _capaEscolhida;
        private static Texture2D _capaTex;
        private static string _nomeSugerido;
        private static bool _mais;
        private static bool _maisLembrado;
        private static Salvo _abrirEditarDe;
        private const int MAX_PILHA = 60;

        private static string _avisoBorda;       // a borda que esta piscando (null se nao esta)
        private static float _avisoBordaAte;     // ate quando pisca (tempo sem pausa)

        private static CampoTexto _campoIni;
        private static CampoTexto _campoFim;
        private static bool _focoIni;   // qual dos dois campos esta com o foco na digitacao/selecao
        private static bool _focoFim;

        private const int MAX_CORTES = 8;

        private static bool _assistindo;
        private static List<float[]> _assistirLista;
        private static int _assistirSeg;
        private static bool _trocouCamera;
        private static bool _autorAntes;
        private static bool _hudAntes;
        private static bool _seguirAntes;
        private static List<float[]> _cameraOriginal;
        private static float[] _camAntes;
        internal const float PASSO_DA_CAMERA = 0.1f;
        private static float[] _corteGravando;
        private static bool _editandoCapa;
        private static float[] _camAntesCapa;
        private static bool _autorAntesCapa;
        private static bool _seguirAntesCapa;
        private static bool _semContornoAntesCapa;
        private static int _capaAutoQuadros;
        private static bool _capaAutoSalva;
        private static bool _caTocava;
        private static bool _caAutor;
        private static bool _caSeguir;
        private static bool _caHud;
        private static bool _caSemContorno;
        private static float _caT;
        private static float[] _caCam;
        private static string _capaAutoPorque;
        private const int MAX_DESFAZER = 30;
        private const int MAX_MARCAS = 96;
        private const int MAX_EMENDAS = 16;
        private static ChaveDeCamera _selPonto;
        private static ChaveDeCamera _arrastoPonto;
        private static List<ChaveDeCamera> _antesDoArrasto;
        private static bool _moveuPonto;
        private static bool _previaDirecao;
        private static bool _autorAntesEditor;
        private static float _arrastoMouseX;
        private static float _arrastoTAntes;
        private static Rect _eLinhaR;
        private static Rect _ePainelR;
        private static Foto _fotoAntesDoEditor;
        private static float _lupaIni;
        private static float _lupaFim;
        private static Rect _lupaR;
        private static bool _arrastoComecou;
        private static float _arrastoX0;
        private static Foto _fotoDoArrasto;
        private static string _grudouEm;
        private static Gravacao _eventosDe;
        private const int EV_KILL = 0;
        private const int EV_REUNIAO = 1;
        private const int EV_SABOTAGEM = 2;
        private const int EV_DUTO = 3;
        private const int EV_MARCADOR = 4;
        private const int EV_EJECAO = 5;
        private static ResultadoDaJanela _previsao;       // Null = nao e o momento de desenhar.
        private static Rect _previsaoBotao;
        private static Caixa _painel;
        private static Caixa _lupaFundo;
        private static Caixa _lupaFaixa;
        private static Caixa _lupaAgulha;
        private static Caixa _veu;
        private static Caixa _faixaTopo;
        private static Caixa _pontoRec;
        private static Caixa _erroCampo;
        private static Caixa _capaMold;
        private static Rotulo _titulo;
        private static Rotulo _quemTxt;
        private static Rotulo _quemMaisTxt;
        private static Rotulo _dica;
        private static Rotulo _rotIni;
        private static Rotulo _rotFim;
        private static Rotulo _rotNome;
        private static Rotulo _falaTxt;
        private static Rotulo _capaSem;
        private static Rotulo _impTxt;
        private static Rotulo _outroTxt;
        private static Rotulo _topoTxt;
        private static Rotulo _linhaEditar;
        private static Rotulo _toast;
        private static Botao _bAquiIni;
        private static Botao _bAquiFim;
        private static Botao _bInteira;
        private static Botao _bAssistir;
        private static Botao _bMais;
        private static Botao _bDesfazer;
        private static Botao _bPronto;
        private static Botao _bMudar;
        private static Botao _bDesfazerAviso;
        private static Botao _bOutro;
        private static Botao _bTirar;
        private static Botao _bGravar;
        private static Botao _bEditarCamera;
        private static Botao _bPodeMexer;
        private static Botao _bComoEuVi;
        private static Botao _bCapaAuto;
        private static Botao _bCapaTela;
        private static Botao _bEnquadrar;
        private static Botao _bFalaAnt;
        private static Botao _bFalaProx;
        private static Botao _bImpostor;
        private static Botao _bComoOutro;
        private static Botao _bCancelarGravacao;
        private static Botao _bPararAssistir;
        private static CampoTexto _nome;
        private static Imagem _capaImg;
        private static Rect _painelR;
        private const int MAX_EVENTOS_LUPA = 72;
        private static Caixa _balaoFundo;
        private static Rotulo _balao;
        private static Caixa _kFundo;
        private static Caixa _kBorda;
        private static Rotulo _kT1;
        private static Rotulo _kT2;
        private static Rotulo _kT3;
        private static Botao _kAjustar;
        private static Botao _kPublicar;
        private static Botao _kDesfazer;
        private static Botao _kVoltarAntes;
        private static Botao _kFechar;
        private static Caixa _pvFundo;
        private static Caixa _toastFundo;
        private static Rotulo _pvTxt;
        private static Caixa _eFundo;
        private static Caixa _eLinha;
        private static Caixa _eAgulha;
        private static Rotulo _eTitulo;
        private static Rotulo _eQuem;
        private static Rotulo _eDica;
        private static Botao _eBPlay;
        private static Botao _eBPrevia;
        private static Botao _eBAdd;
        private static Botao _eBAtualizar;
        private static Botao _eBApagar;
        private static Botao _eBChegada;
        private static Botao _eBHud;
        private static Botao _eBDesfazer;
        private static Botao _eBAuto;
        private static Botao _eBModo;
        private static Botao _eBQuemAnt;
        private static Botao _eBQuemProx;
        private static Botao _eBPronto;
        private static Botao _bZoomMenos;
        private static Botao _bZoomMais;
        private static Botao _bConfirmarCapa;
        private static Botao _bCancelarCapa;
        private static Caixa _capaBarra;
        private static Caixa _capaPilula;
        private static Caixa _capaNota;
        private static Rotulo _capaPilulaTxt;
        private static Rotulo _capaZoom;
        private static Rotulo _capaNotaTxt;
        private static Caixa _autoVeu;
        private static Rotulo _autoTxt;
        private static bool _esquecendo;

        public static bool Ativo
        {
            // True whenever E differs from its default value.
            get { return E != default(Etapa); }
        }

        public static bool AjustarAberto
        {
            // Same test as Ativo.
            get { return E != default(Etapa); }
        }

        public static bool Ocupado
        {
            // Wider than Ativo: automatic cover frames still pending, or the publish box open
            // inside the replay, also count as busy.
            get { return Ativo || _capaAutoQuadros > 0 || CaixaPublicar.AbertaDentroDoReplay; }
        }

        public static bool DeixaOReplayMexer
        {
            get
            {
                // The replay may take input only when no cover frames are pending and the publish
                // box is closed. On top of that, either no stage is active, or the stage is
                // Ajustar with neither the watch preview nor the cover editor running.
                return _capaAutoQuadros == 0 && !CaixaPublicar.AbertaDentroDoReplay
                    && (E == default(Etapa) || (E == Etapa.Ajustar && !_assistindo && !_editandoCapa));
            }
        }

        public static bool EditandoCapa
        {
            get { return E == Etapa.Ajustar && _editandoCapa; }
        }

        public static bool PreviaAtiva
        {
            get
            {
                // Preview counts as running while watching inside Ajustar, during the Camera and
                // Gravando stages, and while automatic cover frames remain.
                return (E == Etapa.Ajustar && _assistindo) || E == Etapa.Camera || E == Etapa.Gravando || _capaAutoQuadros > 0;
            }
        }

        public static float FundoDaFaixaDeCima
        {
            get
            {
                // Clean captures and automatic cover frames reserve no top band, so the band stays
                // out of the picture. Otherwise the band is 112 while recording, 80 while watching
                // in Ajustar, and 0 in every other case.
                if (TelaReplay.CapturaLimpa || _capaAutoQuadros > 0)
                    return 0f;
                if (E == Etapa.Gravando)
                    return 112f;
                if (E == Etapa.Ajustar && _assistindo)
                    return 80f;
                return 0f;
            }
        }

        public static bool ComeuEscNesteQuadro
        {
            // True only during the exact frame in which _escQuadro was stamped.
            get { return _escQuadro == Time.frameCount; }
        }

        public static Rect PainelNaTela
        {
            get
            {
                // Example: panel stamped at frame 100 is returned at frames 100 and 101; at frame
                // 102 an empty Rect comes back, so a panel that stopped drawing no longer counts.
                if (Time.frameCount - _painelQuadro > 1)
                    return default(Rect);
                return _painelUnico;
            }
        }

        public static bool NomesVermelhosPadrao
        {
            // Red names need the configuration switch; when a recording is loaded, that recording
            // must allow them too.
            get { return Configuracao.NomesVermelhos && (Tocador.G == null || Tocador.G.NomesVermelhos); }
        }

        /// <summary>
        /// Checks the publish box first, then every registered area against the current mouse
        /// position from _c.
        /// </summary>
        public static bool MouseNaInterface()
        {
            if (CaixaPublicar.MouseNaCaixa())
                return true;
            Vector2 mouse = _c.MouseAqui;
            foreach (Rect area in _areas)
            {
                if (area.Contains(mouse))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Overwrites any notice still showing. The expiry uses unscaled time, so pausing or
        /// slowing the replay does not stretch it.
        /// </summary>
        private static void Aviso(string t, float segundos = 4f)
        {
            _aviso = t;
            _avisoAte = Time.unscaledTime + segundos;
        }

        private static Gravacao G
        {
            get { return Tocador.G; }
        }

        private static List<float[]> Origem
        {
            // Cached per recording object: the origin list is recomputed only when Tocador.G
            // becomes a different reference. Changing a loaded recording in place therefore keeps
            // the old list.
            get
            {
                Gravacao g = Tocador.G;
                if (!ReferenceEquals(g, _origemDe))
                {
                    _origemDe = g;
                    _origem = JanelaAutomatica.Origem(g);
                }
                return _origem;
            }
        }

        private static float Tela(float t)
        {
            // Converts a recording time into clip time through the origin cuts; Rel and RelD
            // format the result as clock text.
            return TextosDoSalvar.NoClipe(Origem, t);
        }

        private static string Rel(float t)
        {
            return TextosDoSalvar.Relogio(Tela(t));
        }

        private static string RelD(float t)
        {
            return TextosDoSalvar.RelogioDecimo(Tela(t));
        }

        private static string Ok
        {
            // Check mark if the game's own font has it, otherwise the text fallback.
            get { return GlifoNativo('✔', "OK"); }
        }

        private static string Seta
        {
            get { return TelaLista.Glifo('→', false, "->"); }
        }

        private static string GlifoNativo(char c, string reserva)
        {
            // Answers come from _glifosNativos once known, so the font lookup and the log line
            // happen at most once per character.
            string texto;
            if (_glifosNativos.TryGetValue(c, out texto))
                return texto;
            TMP_FontAsset fonte = null;
            try
            {
                // A failure while fetching the font is swallowed; a null font returns the fallback
                // without caching it, so the lookup is retried on the next call.
                fonte = Ui.FonteNativa(true);
            }
            catch
            {
            }
            if (fonte == null)
                return reserva;
            bool tem = false;
            try
            {
                // A failure here is treated as the glyph being absent, and that answer is cached.
                tem = fonte.HasCharacter(c, true, true);
            }
            catch
            {
            }
            texto = tem ? c.ToString() : reserva;
            _glifosNativos[c] = texto;
            Plugin.Registro.LogInfo("[salvar] glifo U+" + ((int)c).ToString("X4") + " na letra do jogo: "
                + (tem ? "tem" : "FALTA → \"" + reserva + "\""));
            return texto;
        }

        private static AmostraCamera CameraAgora()
        {
            // Builds a camera sample for the current replay time from the raw view state:
            // estado[1] and estado[2] give the position and estado[3] the half-height.
            Gravacao g = G;
            float[] estado = Olhos.Estado();
            AmostraCamera amostra = new AmostraCamera
            {
                T = Tocador.T,
                X = estado[1],
                Y = estado[2],
                MeiaAltura = estado[3],
                Aspecto = (float)Screen.width / Mathf.Max(1, Screen.height),
                Seguido = -1
            };
            // When estado[0] is at least 0.5, estado[4] is read as the followed index. The view
            // zoom then replaces the half-height, and that index's position at Tocador.T replaces
            // X and Y; if PosicaoEm fails, the raw position stays.
            if (estado[0] >= 0.5f)
            {
                int seguido = (int)estado[4];
                amostra.Seguido = seguido;
                amostra.MeiaAltura = Olhos.ZoomDaVisao;
                float x, y;
                if (g != null && g.PosicaoEm(seguido, Tocador.T, out x, out y))
                {
                    amostra.X = x;
                    amostra.Y = y;
                }
            }
            else if (Olhos.Seguir && Olhos.Selecionado >= 0)
            {
                amostra.Seguido = Olhos.Selecionado;
            }
            return amostra;
        }

        private static void MostrarCartao(Cartao c, float segundos = 12f)
        {
            // Replaces any card already shown; the expiry uses unscaled time.
            c.Ate = Time.unscaledTime + segundos;
            _cartao = c;
        }

        private static void FecharCartao()
        {
            _cartao = null;
        }

        private static string LinhaDoCorte(List<float[]> cortes)
        {
            // Example: normalized cuts [10,20] and [30,40] give the total duration of both cuts,
            // then "de Rel(10) a Rel(40)". Gaps between cuts are not listed. No cuts gives an
            // empty string.
            List<float[]> normais = Trecho.NormalizarCortes(cortes);
            if (normais.Count == 0)
                return "";
            return Gravacao.Relogio(Trecho.DuracaoDosCortes(normais)) + " · de " + Rel(normais[0][0]) + " a " + Rel(normais[normais.Count - 1][1]);
        }

        private static List<ChaveDeCamera> ChavesDoReplay(List<float[]> cortes)
        {
            // Keys come from the recording's directed camera, limited to the normalized cuts. Each
            // key is copied, so later edits to the request's keys leave the recording untouched;
            // null entries are skipped.
            List<ChaveDeCamera> chaves = new List<ChaveDeCamera>();
            Gravacao g = G;
            if (g == null)
                return chaves;
            foreach (ChaveDeCamera chave in Direcao.DosCortes(g.CameraDirigida, Trecho.NormalizarCortes(cortes)))
            {
                if (chave != null)
                    chaves.Add(chave.Copia());
            }
            return chaves;
        }

        private static string TituloDoAberto
        {
            get
            {
                // Only a loaded recording that is a clip with a non-blank title counts. The title
                // is used to prefix or shape the new save's name.
                if (G == null || !G.EhTrecho || string.IsNullOrWhiteSpace(G.Titulo))
                    return null;
                return G.Titulo;
            }
        }

        private static ResultadoDaJanela JanelaAgora(bool nomeVermelho)
        {
            Gravacao g = G;
            if (g == null)
                return null;
            // The history is passed as a copy, so Escolher cannot change the live one.
            return JanelaAutomatica.Escolher(g, Tocador.T, _hist.Copia(), CameraAgora(), nomeVermelho, TituloDoAberto);
        }

        public static void SalvarRapido(string origem)
        {
            Gravacao g = G;
            // Does nothing without a recording or a mounted stage, or while a stage, cover capture
            // or publish box is active.
            if (g == null || !Palco.Montado || Ativo || _capaAutoQuadros > 0 || CaixaPublicar.Aberta)
                return;
            if (!Recursos.SalvarRapido)
                return;
            bool nomesVermelhos = NomesVermelhosPadrao;
            ResultadoDaJanela janela = JanelaAgora(nomesVermelhos);
            // A missing window, or one with zero cuts, only shows a short notice and saves
            // nothing.
            if (janela == null || janela.Cortes.Count == 0)
            {
                Aviso("Não achei o que salvar aqui.", 4f);
                return;
            }
            // Name variant built with the false flag, kept as SemNicks so the publish flow can
            // offer it.
            string semNicks = JanelaAutomatica.Nome(g, janela, false, TituloDoAberto, Origem);
            StringBuilder vistas = new StringBuilder();
            // Each kill the window saw is listed with its clock time, for the log line only.
            foreach (KeyValuePair<Ato, string> visto in janela.ComoViu)
            {
                if (vistas.Length > 0)
                    vistas.Append(", ");
                vistas.Append(Rel(visto.Key.T)).Append(' ').Append(visto.Value);
            }
            Plugin.Registro.LogInfo("[salvar] janela (" + origem + "): agulha " + RelD(janela.Agulha) + ", "
                + janela.Candidatas + " kill(s) candidata(s), " + janela.ComoViu.Count + " vista(s)"
                + (vistas.Length > 0 ? " [" + vistas + "]" : "")
                + ", histórico " + _hist.Contagem + " amostra(s) → " + janela.Tipo + ": " + DescreverCortes(janela.Cortes)
                + " (" + Gravacao.Relogio(janela.Duracao) + ") pegou " + janela.Pegou + " · nome \"" + janela.Nome + "\"");
            ComecarSalvo(new Pedido
            {
                Cortes = janela.Cortes,
                Titulo = janela.Nome,
                Pegou = janela.Pegou,
                SemNicks = semNicks,
                Porque = origem,
                Inteira = false,
                ComecaNoComeco = false,
                Travar = !g.EhTrecho || g.Travado,
                NomesVermelhos = nomesVermelhos,
                Chaves = ChavesDoReplay(janela.Cortes)
            });
        }

        public static void SalvarInteira()
        {
            Gravacao g = G;
            // Refuses when the loaded recording is already a clip, on top of the usual busy
            // checks.
            if (g == null || !Palco.Montado || Ativo || _capaAutoQuadros > 0 || g.EhTrecho)
                return;
            List<float[]> cortes = new List<float[]>();
            // Copies each origin cut into its own array, so the request never shares arrays with
            // the cached Origem list.
            foreach (float[] corte in Origem)
                cortes.Add(new float[] { corte[0], corte[1] });
            string titulo = JanelaAutomatica.NomeDaPartidaInteira(g);
            Plugin.Registro.LogInfo("[salvar] SALVAR A PARTIDA INTEIRA: " + DescreverCortes(cortes) + " (" + Gravacao.Relogio(Trecho.DuracaoDosCortes(cortes)) + ")");
            ComecarSalvo(new Pedido
            {
                Cortes = cortes,
                Titulo = titulo,
                Pegou = "a partida inteira",
                Porque = "SALVAR A PARTIDA INTEIRA",
                Inteira = true,
                ComecaNoComeco = g.Cortes.Count == 0,
                Travar = false,
                NomesVermelhos = NomesVermelhosPadrao,
                Chaves = ChavesDoReplay(cortes)
            });
        }

        public static void SalvarTrecho(float t0, float t1, float momento, string nome)
        {
            Gravacao g = G;
            if (g == null || !Palco.Montado || Ativo || _capaAutoQuadros > 0)
                return;
            // Min and Max let t0 and t1 come in either order; the cuts are built from the origin
            // around momento.
            List<float[]> cortes = JanelaAutomatica.Montar(g, Origem, Mathf.Min(t0, t1), Mathf.Max(t0, t1), momento);
            // Empty cuts mean the highlight lies outside what this replay covers, so only a notice
            // is shown.
            if (cortes.Count == 0)
            {
                Aviso("Esse destaque fica fora deste momento.", 4f);
                return;
            }
            // A blank name becomes "Destaque · " plus the moment's clock. Otherwise the name is
            // cleaned to 60 characters, and both forms are capped at 60.
            string titulo = TextosDoSalvar.Cortar(string.IsNullOrWhiteSpace(nome) ? "Destaque · " + Rel(momento) : Textos.Limpo(nome, 60), 60);
            if (TituloDoAberto != null)
                titulo = TextosDoSalvar.Cortar(TituloDoAberto + " — " + titulo, 60);
            Plugin.Registro.LogInfo("[salvar] SALVAR de um destaque (\"" + Textos.Limpo(nome, 60) + "\"): " + DescreverCortes(cortes));
            ComecarSalvo(new Pedido
            {
                Cortes = cortes,
                Titulo = titulo,
                Pegou = "pegou o destaque (" + Rel(momento) + ")",
                Porque = "DESTAQUES",
                Inteira = false,
                Travar = !g.EhTrecho || g.Travado,
                NomesVermelhos = NomesVermelhosPadrao,
                Chaves = ChavesDoReplay(cortes)
            });
        }

        private static string OrigemId
        {
            get
            {
                if (G == null)
                    return "";
                // Falls back to the recording's own Id when it has no Origem; with no recording,
                // an empty string.
                return G.Origem ?? G.Id;
            }
        }

        private static void ComecarSalvo(Pedido p)
        {
            // Server recordings are never saved; the notice wording depends on whether the match
            // is live.
            if (G != null && G.Servidor != null)
            {
                Aviso(G.AoVivo
                    ? "Partida do servidor (ao vivo) não se salva."
                    : "Partida do BELREREN BR: fica no HISTÓRICO, mas não se salva nem vai pra Comunidade.", 4f);
                return;
            }
            FecharCartao();
            // The duplicate check runs before any cover capture, so re-saving the same origin and
            // cuts only brings back the existing save.
            Salvo existente = Salvos.Achar(OrigemId, p.Cortes);
            if (existente != null)
            {
                Plugin.Registro.LogInfo("[salvar] " + p.Porque + ": JÁ ESTAVA SALVO como \"" + existente.Titulo + "\" — nada gravado");
                // Remembered in edit mode only if that save is the one currently open for editing.
                Lembrar(existente, p.Cortes, Palco.Editando != null && MesmaPasta(Palco.Editando, existente));
                MostrarCartao(new Cartao
                {
                    Titulo = Ok + " JÁ ESTAVA SALVO  \"" + Textos.Limpo(existente.Titulo, 48) + "\"",
                    Linha2 = LinhaDoCorte(p.Cortes) + (p.Pegou != null ? " · " + p.Pegou : ""),
                    Linha3 = "Está na aba SALVOS.",
                    Ajustar = Recursos.Ajustar,
                    Publicar = PodePublicar(existente),
                    Salvo = existente,
                    Cortes = Trecho.NormalizarCortes(p.Cortes),
                    Faixa = Trecho.NormalizarCortes(p.Cortes),
                    SemNicks = p.SemNicks
                }, 12f);
                return;
            }
            _pedido = p;
            // The cuts are normalized before the capture; the save itself is written later, from
            // the parked request.
            ComecarCapaAutomatica(Trecho.NormalizarCortes(p.Cortes), true);
        }

        private static bool PodePublicar(Salvo s)
        {
            // Publishing needs the feature on, the community configured, no previous publication
            // id, and no publish of this save already running.
            return s != null && Recursos.Publicar && Comunidade.Configurada && string.IsNullOrEmpty(s.PublicadoId) && !CaixaPublicar.Publicando(s.Id);
        }

        private static void TerminarSalvo(Pedido p, byte[] capa, byte[] semNomes)
        {
            Gravacao g = G;
            if (g == null || p == null)
                return;
            try
            {
                // NomeUnico checks against the current list, so a repeated title gets a name that
                // does not clash.
                string titulo = Salvos.NomeUnico(p.Titulo, Salvos.Listar());
                List<float[]> cortes = Trecho.NormalizarCortes(p.Cortes);
                // Clip time zero follows the request's ComecaNoComeco; the recorded-camera
                // argument is null, leaving the camera choice to GravarSalvo.
                Salvo salvo = GravarSalvo(g, cortes, p.Chaves, null, titulo, p.NomesVermelhos, p.Inteira, capa, semNomes, p.Travar, p.ComecaNoComeco);
                Plugin.Registro.LogInfo("[salvar] " + p.Porque + ": salvo \"" + salvo.Titulo + "\" " + DescreverCortes(cortes) + " (" + Gravacao.Relogio(salvo.Duracao) + ") → " + salvo.Pasta
                    + (capa == null ? " · SEM capa (a foto falhou)" : ""));
                Lembrar(salvo, cortes, false);
                MostrarCartao(new Cartao
                {
                    Titulo = Ok + " SALVO  \"" + Textos.Limpo(salvo.Titulo, 48) + "\"",
                    Linha2 = p.Inteira ? Gravacao.Relogio(salvo.Duracao) + " · a partida inteira" : LinhaDoCorte(cortes) + " · " + p.Pegou,
                    Linha3 = "Está na aba SALVOS.",
                    Ajustar = Recursos.Ajustar,
                    Publicar = PodePublicar(salvo),
                    Desfazer = true,
                    Salvo = salvo,
                    Cortes = cortes,
                    Faixa = cortes,
                    SemNicks = CaixaPublicar.SemNicks(salvo.Titulo, p.Titulo, p.SemNicks) ?? p.SemNicks
                }, 12f);
            }
            catch (Exception e)
            {
                // Any failure while writing ends here: it is logged and shown for 7 seconds, and
                // nothing is remembered.
                Plugin.Registro.LogWarning("[salvar] " + p.Porque + ": " + e.Message + "\n" + e.StackTrace);
                Aviso("Não consegui salvar: " + e.Message, 7f);
            }
        }

        private static Salvo GravarSalvo(Gravacao g, List<float[]> cortes, List<ChaveDeCamera> chaves, List<float[]> gravada, string titulo,
            bool nomesVermelhos, bool inteira, byte[] capa, byte[] semNomes, bool travar, bool? comecaNoComeco)
        {
            // Takes a recording, cuts and camera keys and writes a save with its camera track,
            // covers and options; comecaNoComeco is passed through unchanged, null included.
            cortes = Trecho.NormalizarCortes(cortes);
            List<ChaveDeCamera> pontos = Direcao.DosCortes(chaves ?? new List<ChaveDeCamera>(), cortes);
            bool assada;
            // Picks the camera samples from the given recorded track, the recording and the keys.
            // assada reports that samples had to be baked from the keys because no recorded camera
            // covered the cuts.
            List<float[]> camera = Direcao.CameraDoSalvamento(gravada, g, pontos, cortes, Diretor.Gravada, Olhos.ZoomDaVisao, out assada);
            if (assada)
                Plugin.Registro.LogInfo("[diretor] sem câmera gravada nos cortes: câmera ASSADA dos " + pontos.Count + " ponto(s) (" + camera.Count + " amostras)");

            List<ChaveDeCamera> dirigidaAntes = new List<ChaveDeCamera>(g.CameraDirigida);
            bool assadaAntes = g.CameraAssada;
            Salvo salvo;
            try
            {
                // The recording's directed keys and baked flag are swapped for the trimmed ones
                // only while Salvos.Guardar runs. The finally block restores them, so the loaded
                // recording is unchanged even if Guardar throws.
                g.CameraDirigida.Clear();
                g.CameraDirigida.AddRange(pontos);
                g.CameraAssada = assada;
                salvo = Salvos.Guardar(g, cortes, camera, titulo, nomesVermelhos, inteira, capa, travar, comecaNoComeco);
            }
            finally
            {
                g.CameraDirigida.Clear();
                g.CameraDirigida.AddRange(dirigidaAntes);
                g.CameraAssada = assadaAntes;
            }

            try
            {
                // The nameless cover is stored after the save exists. A failure only warns,
                // because publishing with hidden names later refuses or asks for the automatic
                // cover.
                if (semNomes != null && semNomes.Length != 0)
                {
                    if (!Comunidade.GuardarCapaSemNomes(salvo, semNomes))
                        Plugin.Registro.LogWarning("[salvar] a capa sem nomes não ficou no disco: publicar com ESCONDER NOMES vai recusar");
                }
                else
                {
                    Plugin.Registro.LogInfo("[salvar] salvo sem capa sem nomes (publicar com ESCONDER NOMES vai pedir a capa AUTOMÁTICA)");
                }
            }
            catch (Exception e)
            {
                Plugin.Avisar("[salvar] capa sem nomes: " + e.Message);
            }

            // Reached only when Guardar succeeded; an exception from it propagates before this
            // line.
            _ultimoGravado = new KeyValuePair<List<ChaveDeCamera>, KeyValuePair<List<float[]>, bool>>(
                pontos, new KeyValuePair<List<float[]>, bool>(camera, assada));
            return salvo;
        }

        private static string DescreverCortes(List<float[]> cs)
        {
            StringBuilder sb = new StringBuilder();
            // A null list is treated as empty, and then the result is "nenhum".
            foreach (float[] corte in Trecho.NormalizarCortes(cs ?? new List<float[]>()))
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(RelD(corte[0])).Append("–").Append(RelD(corte[1]));
            }
            if (sb.Length <= 0)
                return "nenhum";
            return sb.ToString();
        }

        private static void DesfazerDoCartao(Cartao c)
        {
            if (c == null || c.Salvo == null)
                return;
            // A save in use by a running publish is left alone.
            if (Salvos.EmUso(c.Salvo.Id))
            {
                Aviso("Publicando este momento… espere terminar pra desfazer.", 4f);
                return;
            }
            string destino;
            try
            {
                // Moves the save into the replaced area; a failure here is assumed to be another
                // program holding the file, and the user is asked to retry.
                destino = Salvos.Substituir(c.Salvo);
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning("[salvar] DESFAZER do cartão: " + e.GetType().Name + " " + e.Message);
                Aviso("Não consegui desfazer agora: outro programa está usando o arquivo. Tente de novo.", 7f);
                return;
            }
            if (destino == null)
            {
                Aviso("Não consegui desfazer (o salvo sumiu da pasta?).", 4f);
                return;
            }
            // Forgets the remembered save if it is this one, so AjustarOUltimo cannot reopen a
            // save that was just removed.
            if (_ultimo != null && MesmaPasta(_ultimo, c.Salvo))
                _ultimo = null;
            Plugin.Registro.LogInfo("[salvar] DESFAZER do cartão: \"" + c.Salvo.Titulo + "\" foi pros substituídos (" + destino + ")");
            MostrarCartao(new Cartao { Titulo = "Desfeito — não ficou salvo.", Borda = false }, 3f);
        }

        private static void VoltarOAntigo(Cartao c)
        {
            // Needs the previous version recorded on the card; without it there is nothing to
            // bring back.
            if (c == null || c.Salvo == null || c.Antes == null)
                return;
            if (Salvos.EmUso(c.Salvo.Id))
            {
                Aviso("Publicando este momento… espere terminar pra desfazer.", 4f);
                return;
            }
            string destino = null;
            Salvo devolvido = null;
            try
            {
                // Two steps: the new save is moved out, then the previous one is restored. An
                // exception in either step leaves devolvido null.
                destino = Salvos.Substituir(c.Salvo);
                devolvido = Salvos.Restaurar(c.Antes);
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning("[salvar] DESFAZER (VOLTA O DE ANTES): " + e.GetType().Name + " " + e.Message);
            }
            if (devolvido == null)
            {
                try
                {
                    // If the new save was already moved but the old one did not come back, the new
                    // one is restored, so neither version is lost. If the move itself failed,
                    // destino stays null and nothing is restored.
                    if (destino != null)
                        Salvos.Restaurar(destino);
                }
                catch (Exception e)
                {
                    Plugin.Registro.LogWarning("[salvar] DESFAZER (VOLTA O DE ANTES), devolver o novo: " + e.Message);
                }
                Aviso("Não consegui trazer o de antes de volta agora (outro programa usando o arquivo?). Tente de novo.", 7f);
                return;
            }
            bool editando = Palco.Editando != null && MesmaPasta(Palco.Editando, c.Salvo);
            // If the replaced save was open for editing, the editor and the pending reopen now
            // point at the restored one.
            if (editando)
            {
                Palco.Editando = devolvido;
                _abrirEditarDe = devolvido;
            }
            // Remembers the restored save with the cuts it had before, keeping edit mode only when
            // it was open in the editor.
            Lembrar(devolvido, c.CortesAntes, editando);
            Plugin.Registro.LogInfo("[salvar] DESFAZER (VOLTA O DE ANTES): \"" + devolvido.Titulo + "\" de volta, \"" + c.Salvo.Titulo + "\" nos substituídos (" + destino + ")");
            MostrarCartao(new Cartao
            {
                Titulo = "Voltou o de antes: \"" + Textos.Limpo(devolvido.Titulo, 48) + "\" (" + Gravacao.Relogio(devolvido.Duracao) + ").",
                Borda = false
            }, 4f);
        }

        private static void Lembrar(Salvo s, List<float[]> cortes, bool editar)
        {
            _ultimo = s;
            _ultimoEditar = editar;
            _ultimoCortes = new List<float[]>();
            if (cortes != null)
            {
                // Stores copies of the normalized cuts, so later changes to the caller's arrays do
                // not reach the remembered ones.
                foreach (float[] corte in Trecho.NormalizarCortes(cortes))
                    _ultimoCortes.Add(new float[] { corte[0], corte[1] });
            }
            // A save whose cuts normalize to nothing is not kept as the last one.
            if (s != null && _ultimoCortes.Count == 0)
                _ultimo = null;
        }

        public static bool TemUltimo
        {
            // True with the adjust feature on and a loaded recording, when there is a remembered
            // save or a save open for editing.
            get { return Recursos.Ajustar && G != null && (_ultimo != null || Palco.Editando != null); }
        }

        public static string NomeDoUltimo
        {
            get
            {
                // The remembered save wins over the one being edited; the name is cleaned to 26
                // characters.
                Salvo s = _ultimo ?? Palco.Editando;
                if (s != null && G != null)
                    return Textos.Limpo(s.Titulo, 26);
                return null;
            }
        }

        public static void AjustarOUltimo()
        {
            if (G == null || Ativo || _capaAutoQuadros > 0 || CaixaPublicar.Aberta)
                return;
            Salvo ultimo = _ultimo;
            // A remembered save whose folder no longer exists is ignored.
            if (ultimo != null && !Directory.Exists(ultimo.Pasta))
                ultimo = null;
            if (ultimo != null)
            {
                AbrirAjustar(ultimo, _ultimoCortes, _ultimoEditar);
                return;
            }
            Salvo editando = Palco.Editando;
            // Fallback: the save open for editing is reopened with the whole origin as its cuts,
            // in edit mode.
            if (editando != null && Directory.Exists(editando.Pasta))
            {
                AbrirAjustar(editando, Origem, true);
                return;
            }
            // With neither save available, the memory is cleared and a notice explains it.
            _ultimo = null;
            Aviso("O último salvo não está mais na aba SALVOS.", 4f);
        }

        private static void PublicarDoCartao(Cartao c)
        {
            if (c == null || c.Salvo == null || !PodePublicar(c.Salvo))
                return;
            // The card is closed before the publish box opens. The callback puts up a 30-second
            // card for the save being published, without a border.
            FecharCartao();
            CaixaPublicar.Abrir(c.Salvo, true, c.SemNicks, (Salvo s, string t) =>
            {
                MostrarCartao(new Cartao
                {
                    Titulo = "Publicando \"" + Textos.Limpo(t, 48) + "\"…",
                    Linha2 = "Pode continuar assistindo.",
                    Borda = false,
                    Salvo = s
                }, 30f);
            });
        }
    }
}
