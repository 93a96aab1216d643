/*
 * Holds the replay "save" flow: a stage machine (Etapa), the camera-key editor panel, the 16:9
 * cover-framing overlay, and the teardown routines that leave the replay or reset everything. Each
 * drawing method recomputes its layout from the screen size on every call and repositions widgets
 * that live in static fields on the layer _c, appending the panel rects it draws to _areas.
 * GuardarAntesDeSair and Esquecer read E to decide which stage exits to run. Esquecer then resets
 * every static field. The file also defines the snapshot and request records, a guarded
 * free-camera setter, and the Salvo metadata record read and written with System.Text.Json.
 */
#pragma warning disable CS0169,CS0649

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PribeTia
{
    public static partial class Salvar
    {
        /// <summary>
        /// Shared layer for the widgets below; Esquecer destroys it only after resetting all state
        /// and setting E back to Nada.
        /// </summary>
        static readonly Camada _c = new Camada("salvar", 1700, false) { Escala = Nativo.EscalaDaInterface, NascerEmOrdem = true };

        /// <summary>
        /// Only this class can change the stage; both exit routines branch on it, and Esquecer
        /// always ends with it at Nada.
        /// </summary>
        public static Etapa E { get; private set; } = Etapa.Nada;

        /// <summary>
        /// Each drawing pass appends the rects of the panels it draws: the editor panel, the cover
        /// pill, the optional note and the cover bar.
        /// </summary>
        static readonly List<Rect> _areas = new List<Rect>();
        static string _aviso = "";
        /// <summary>
        /// Esquecer assigns a new list instead of clearing this one, so a reference taken earlier
        /// keeps its contents.
        /// </summary>
        static List<float[]> _origem = new List<float[]>();   // partida inteira de onde veio
        static readonly Dictionary<int, string> _glifosNativos = new Dictionary<int, string>();

        static readonly AnelDaCamera _hist = new AnelDaCamera();

        static int _campoErro = -1;
        static float _previsaoT = float.NaN;
        static float _previsaoEm = -10f;
        static int _previsaoQuadro = -10;
        static readonly Botao[] _bChip = new Botao[8];
        static readonly Caixa[] _faixa = new Caixa[8];
        static List<float[]> _cortesDoAlvo = new List<float[]>();
        static string _nomeDoAlvo = "";

        static readonly List<float[]> _cortes = new List<float[]>();
        static readonly List<bool> _comCamera = new List<bool>();
        static readonly List<float[]> _camera = new List<float[]>();
        static readonly List<ChaveDeCamera> _chaves = new List<ChaveDeCamera>();
        static readonly List<Foto> _pilha = new List<Foto>();
        static readonly List<float[]> _gravando = new List<float[]>();
        static float _proxCam = float.NegativeInfinity;
        static float _velAntes = 1f;

        /// <summary>
        /// Lists of ChaveDeCamera; Esquecer clears it together with _chaves.
        /// </summary>
        static readonly List<List<ChaveDeCamera>> _desfazerPontos = new List<List<ChaveDeCamera>>();
        /// <summary>
        /// The cuts the editor timeline is drawn against; each float[] has its start at index 0 and
        /// its end at index 1, since DesenharEditor measures a cut as [1] - [0].
        /// </summary>
        static List<float[]> _cortesEditor = new List<float[]>();
        static int _modoNovo = 0; static int _quem = -1;
        /// <summary>
        /// Parallel to COR_EV: index i gives the name and the color of the same entry, six in each
        /// array.
        /// </summary>
        static readonly string[] NOME_EV = { "kill", "reunião", "sabotagem", "duto", "marcador", "ejeção" };
        static readonly Color[] COR_EV = { new Color(1.00f, 0.33f, 0.33f), new Color(0.98f, 0.80f, 0.18f),
            new Color(0.71f, 0.55f, 1.00f), new Color(0.22f, 0.74f, 0.97f), new Color(0.55f, 0.97f, 1.00f), new Color(1.00f, 0.60f, 0.20f) };

        static readonly List<KeyValuePair<float, int>> _eventosLupa = new List<KeyValuePair<float, int>>();
        static readonly Rotulo[] _lupaTempo = new Rotulo[4];
        static readonly Rotulo[] _rotulosMais = new Rotulo[4];
        static readonly Caixa[] _lupaEv = new Caixa[72];
        static readonly Caixa[] _lupaOutro = new Caixa[8];
        static readonly Caixa[] _pegaBarra = new Caixa[2];
        static readonly Caixa[] _pegaAba = new Caixa[2];
        static readonly Rotulo[] _pegaTxt = new Rotulo[2];
        static List<float> _ima = new List<float>();
        static readonly Rect[] _pegaR = new Rect[2];
        /// <summary>
        /// DesenharEditor indexes these up to MAX_MARCAS and MAX_EMENDAS, so those limits must not
        /// exceed 96 and 16.
        /// </summary>
        static readonly Caixa[] _eMarca = new Caixa[96], _eEmenda = new Caixa[16];
        static int _arrastoPega = -1;
        /// <summary>
        /// Index 0 is drawn on top, 1 on the bottom, 2 on the left and 3 on the right.
        /// </summary>
        static readonly Caixa[] _moldura = new Caixa[4];    // a borda do enquadramento da capa, um por lado
        /// <summary>
        /// The dimmed bands left and right of the 16:9 frame.
        /// </summary>
        static readonly Caixa[] _sombra = new Caixa[2];
        /// <summary>
        /// Indices 0 and 1 are the vertical thirds lines; 2 and 3 are the horizontal ones.
        /// </summary>
        static readonly Caixa[] _guia = new Caixa[4];

        static int _escQuadro = -1;
        static int _painelQuadro = -10;

        /// <summary>
        /// Lays out a panel pinned 18 px above the bottom edge. Its width is min(W - 32, 1500) and
        /// its height is 244. A scale ap shrinks button widths on narrow screens. Example: at W =
        /// 1920, h = 1500 and ap = 1. At W = 1280, h = 1248 and ap = 1208 / 1380 ≈ 0.875, which
        /// also drops the font size to 16.
        /// </summary>
        static void DesenharEditor(float W, float H)
        {
            List<float[]> cortes = _cortesEditor;
            float h = Mathf.Min(W - 32f, 1500f), hh = 244f;
            Rect painel = new Rect(W / 2f - h / 2f, H - hh - 18f, h, hh);
            _ePainelR = painel;
            _eFundo.Por(painel, new Color(0.05f, 0.07f, 0.12f, 0.95f), true); _areas.Add(painel);
            // Clamping dur to 0.001 keeps the x = width * t / dur divisions below finite when
            // there are no cuts. A negative ParaClipe result means the time falls outside the
            // cuts: the needle is pinned to 0, and the marker loop skips such keys.
            float dur = Mathf.Max(0.001f, Trecho.DuracaoDosCortes(cortes)), ag = Mathf.Max(0f, Direcao.ParaClipe(cortes, Tocador.T));
            int sems = 0; foreach (var ck in _chaves) if (ck.Automatica) sems++;
            float ap = Mathf.Min(1f, (h - 40f) / 1380f);
            float tp = ap < 0.92f ? 16f : 18f;
            _eBAuto.Por(new Rect(painel.xMax - 20f - 290f * ap, painel.y + 10f, 290f * ap, 40f),
                "DIRETOR AUTOMÁTICO", false, true, tp);
            _eBDesfazer.Por(new Rect(painel.xMax - 20f - 290f * ap - 10f - 150f * ap, painel.y + 10f, 150f * ap, 40f),
                "DESFAZER", false, true, tp);
            // The title width subtracts 440 * ap, which is the 290 + 150 of the two buttons to its
            // right.
            _eTitulo.Por(new Rect(painel.x + 20f, painel.y + 10f, h - 60f - 440f * ap, 40f),
                "<b>EDITAR CÂMERA</b>  <size=72%><color=#aab6cc>" + _chaves.Count + " ponto(s)" + (sems > 0 ? " (" + sems + " auto)" : "") + " · "
                + TextosDoSalvar.RelogioDecimo(ag) + " / " + TextosDoSalvar.RelogioDecimo(dur) + (_previaDirecao ? "</color> · <color=#4ade80>PRÉVIA</color>" : "</color>") + "</size>", 26f, Color.white, TextAlignmentOptions.Left, true);
            // a linha do tempo
            Rect r = new Rect(painel.x + 20f, painel.y + 58f, h - 40f, 46f);
            _eLinhaR = r;
            _eLinha.Por(r, Ui.CorLinha, true);
            float acc = 0f;
            // acc is the running length of the cuts so far, so the seam after cut q sits at acc /
            // dur of the width. For example, with cuts of 4 s and 6 s and dur = 10, a single seam
            // is drawn at 40 % of the width. Only Count - 1 seams exist, and any beyond
            // MAX_EMENDAS are not drawn.
            for (int q = 0; q < MAX_EMENDAS; q++)
                if (q >= cortes.Count - 1) _eEmenda[q].Esconder(); else { acc += cortes[q][1] - cortes[q][0]; float ex = r.x + r.width * acc / dur; _eEmenda[q].Por(new Rect(ex - 1f, r.y, 2f, r.height), new Color(1f, 0.76f, 0.42f, 0.75f), true); }
            int m = 0;
            foreach (var ck in _chaves)
            {
                // Keys after the MAX_MARCAS-th one get no marker.
                if (m >= MAX_MARCAS) break;
                float cp = Direcao.ParaClipe(cortes, ck.T); if (cp < 0f) continue;
                float x = r.x + r.width * cp / dur;
                bool sel = ck == _selPonto || ck == _arrastoPonto;
                // Visão keys are green, Seguir keys are amber and free keys are blue. Automatic
                // keys keep the hue at 60 % alpha, and a selected or dragged key is drawn white
                // and larger.
                Color cor = ck.Modo == (int)Modo.Ancorada ? Ui.CorVerde : ck.Modo == (int)Modo.Seguir ? new Color(1f, 0.8f, 0.3f, 1f) : Ui.CorAzul;
                if (ck.Automatica) cor.a = 0.6f;
                float lar = sel ? 16f : 10f, alt = sel ? 44f : 32f;
                // Markers are centered vertically in the 46 px row: a 44 px selected marker starts
                // 1 px down, a 32 px one starts 7 px down.
                _eMarca[m++].Por(new Rect(x - lar / 2f, r.y + (r.height - alt) / 2f, lar, alt), sel ? Color.white : cor, true);
            }
            // Hides markers left over from a previous frame that had more keys.
            for (int q = m; q < MAX_MARCAS; q++) _eMarca[q].Esconder();
            // The needle extends 6 px above and below the timeline row.
            _eAgulha.Por(new Rect(r.x + r.width * ag / dur - 1.5f, r.y - 6f, 3f, r.height + 12f), new Color(1f, 0.32f, 0.36f, 1f), true);
            // os comandos
            float bx = painel.x + 20f, by = painel.y + 116f, bh = 50f;
            // Returns the next button rect at bx and advances bx by the scaled width plus a 10 px
            // gap. Both command rows share it, and bx is reset before the second row.
            Rect Prox(float larg) { Rect rr = new Rect(bx, by, larg * ap, bh); bx += larg * ap + 10f; return rr; }
            _eBPlay.Por(Prox(120f), Tocador.Tocando ? "PAUSA" : "PLAY", false, true, tp);
            _eBPrevia.Por(Prox(250f), "PRÉVIA DA DIREÇÃO", _previaDirecao, true, tp);
            _eBAdd.Por(Prox(210f), "+ PONTO AQUI", true, true, tp);
            // A selected key that is no longer in _chaves counts as no selection, so its buttons
            // are hidden.
            bool selv = _selPonto != null && _chaves.Contains(_selPonto);
            if (selv)
            {
                bx += 20f * ap;                         // a separação do que mexe no selecionado do que adiciona
                _eBAtualizar.Por(Prox(160f), "ATUALIZAR", false, true, tp);
                _eBApagar.Por(Prox(130f), "APAGAR", false, true, tp);
                // Chegada 2 shows CORTE, 0 shows LINEAR, and any other value shows SUAVE.
                string ch = _selPonto.Chegada == 2 ? "CORTE" : _selPonto.Chegada == 0 ? "LINEAR" : "SUAVE";
                _eBChegada.Por(Prox(230f), "CHEGADA: " + ch, false, true, tp);
                // The HUD toggle exists only for Visão (Ancorada) keys.
                if (_selPonto.Modo == (int)Modo.Ancorada) _eBHud.Por(Prox(160f), _selPonto.Hud ? "HUD: SIM" : "HUD: NÃO", _selPonto.Hud, true, tp); else _eBHud.Esconder();
            }
            else { _eBAtualizar.Esconder(); _eBApagar.Esconder(); _eBChegada.Esconder(); _eBHud.Esconder(); }
            bx = painel.x + 20f; by = painel.y + 178f;
            string mn = _modoNovo == (int)Modo.Ancorada ? "VISÃO" : _modoNovo == (int)Modo.Seguir ? "SEGUIR" : "CÂMERA LIVRE";
            _eBModo.Por(Prox(300f), "PONTO NOVO: " + mn, false, true, tp);
            // The previous/next picker for Diretor.NomeDe(_quem) is shown only when new keys are
            // not free-camera.
            if (_modoNovo != (int)Modo.Livre)
            {
                _eBQuemAnt.Por(Prox(50f), "<", false, true, 22f);
                _eQuem.Por(Prox(220f), Textos.Limpo(Diretor.NomeDe(_quem), 18), 20f, Color.white, TextAlignmentOptions.Center, true);
                _eBQuemProx.Por(Prox(50f), ">", false, true, 22f);
            }
            else { _eBQuemAnt.Esconder(); _eQuem.Esconder(); _eBQuemProx.Esconder(); }
            // PRONTO is right-aligned on the second row. libre is the gap between the last button
            // placed and PRONTO, and the hint line is drawn only when that gap is over 80 px.
            Rect fin = new Rect(painel.xMax - 20f - 180f * ap, by, 180f * ap, bh);
            _eBPronto.Por(fin, "PRONTO", true, true, tp + 2f);
            float libre = fin.x - 14f - bx;
            if (libre > 80f)
            {
                // The key number is 1-based. The time comes from TempoNaEdicao, and the
                // description is cut to 70 characters.
                string leg = selv ? "ponto " + (_chaves.IndexOf(_selPonto) + 1) + " · " + TextosDoSalvar.RelogioDecimo(TempoNaEdicao(_selPonto.T)) + " · " + Textos.Limpo(Diretor.Descrever(_selPonto), 70)
                                       : "clique na linha pra andar · arraste um ponto · Espaço, setas, vírgula/ponto · Esc = PRONTO";
                _eDica.Por(new Rect(bx + 4f, by, libre, bh), "<color=#aab6cc>" + leg + "</color>", 15f, Color.white, TextAlignmentOptions.Left, true);
            }
            else _eDica.Esconder();
        }

        /// <summary>
        /// Frames a full-height 16:9 region centered on the screen. Example: at 2560×1080, larg =
        /// 1920 and x0 = 320, so 320 px shadows appear on both sides. At 1280×1024, larg ≈ 1820 and
        /// x0 ≈ -270, so the frame overflows, the border is clamped to the screen and the note is
        /// shown.
        /// </summary>
        static void DesenharEdicaoCapa(float W, float H)
        {
            float larg = H * 16f / 9f, x0 = (W - larg) / 2f;
            Color borda = new Color(1f, 1f, 1f, 0.9f);
            // The shadows are drawn only when the side bands are wider than 1 px; at an exact 16:9
            // screen they are skipped.
            if (x0 > 1f)
            {
                _sombra[0].Por(new Rect(0f, 0f, x0, H), new Color(0f, 0f, 0f, 0.6f), true);
                _sombra[1].Por(new Rect(x0 + larg, 0f, W - x0 - larg, H), new Color(0f, 0f, 0f, 0.6f), true);
            }
            // Clamps the border and the horizontal guides to the visible part of the frame.
            float esq = Mathf.Max(0f, x0), dir = Mathf.Min(W, x0 + larg);
            _moldura[0].Por(new Rect(esq, 0f, dir - esq, 4f), borda, true);
            _moldura[1].Por(new Rect(esq, H - 4f, dir - esq, 4f), borda, true);
            _moldura[2].Por(new Rect(esq, 0f, 4f, H), borda, true);
            _moldura[3].Por(new Rect(dir - 4f, 0f, 4f, H), borda, true);
            // as linhas dos terços
            Color tenue = new Color(1f, 1f, 1f, 0.18f);
            for (int q = 0; q < 2; q++)
            {
                float gx = x0 + larg * (q + 1) / 3f;
                // Vertical thirds lines can fall off-screen when the frame is wider than the
                // screen; they are hidden then. The horizontal ones are always drawn.
                if (gx > 0f && gx < W) _guia[q].Por(new Rect(gx - 1f, 0f, 2f, H), tenue, true); else _guia[q].Esconder();
                _guia[2 + q].Por(new Rect(esq, H * (q + 1) / 3f - 1f, dir - esq, 2f), tenue, true);
            }
            // Half the pill width equals min(520, W / 2 - 20), so the pill stays centered with at
            // least 20 px margins.
            Rect pilula = new Rect(W / 2f - Mathf.Min(520f, W / 2f - 20f), 22f, Mathf.Min(1040f, W - 40f), 56f);
            _capaPilula.Por(pilula, new Color(0.05f, 0.07f, 0.12f, 0.92f), true); _areas.Add(pilula);
            _capaPilulaTxt.Por(pilula, "<b>ENQUADRAR A CAPA</b>  ·  arraste o mapa pra mover  ·  roda, + e - pra aproximar  ·  WASD", 20f, Color.white, TextAlignmentOptions.Center, true);
            // The 1 px tolerance keeps the note hidden when the frame width matches the screen
            // except for rounding.
            if (larg > W + 1f)
            {
                Rect nota = new Rect(pilula.x + 80f, pilula.yMax + 6f, pilula.width - 160f, 34f);
                _capaNota.Por(nota, new Color(0.05f, 0.07f, 0.12f, 0.92f), true); _areas.Add(nota);
                _capaNotaTxt.Por(nota, "<color=#ffc36b>nesta tela a capa pega um pouco além das laterais</color>", 18f, Color.white, TextAlignmentOptions.Center, true);
            }
            else { _capaNota.Esconder(); _capaNotaTxt.Esconder(); }
            Rect barra = new Rect(W / 2f - 400f, H - 118f, 800f, 84f);
            _capaBarra.Por(barra, new Color(0.05f, 0.07f, 0.12f, 0.95f), true); _areas.Add(barra);
            float by = barra.y + 14f, bh = 56f;
            _bZoomMenos.Por(new Rect(barra.x + 16f, by, 64f, bh), "-", false, true, 34f);
            _bZoomMais.Por(new Rect(barra.x + 88f, by, 64f, bh), "+", false, true, 34f);
            // Index 3 of Olhos.Estado() is shown as the zoom, formatted with the invariant culture
            // so the decimal separator does not change with the system locale.
            float zoom = Olhos.Estado()[3];
            _capaZoom.Por(new Rect(barra.x + 160f, by, 120f, bh), "ZOOM " + zoom.ToString("0.0", CultureInfo.InvariantCulture), 20f, Ui.CorApagado, TextAlignmentOptions.Center, true);
            _bConfirmarCapa.Por(new Rect(barra.x + 290f, by, 330f, bh), "USAR ESTE ENQUADRAMENTO", true, true, 20f);
            _bCancelarCapa.Por(new Rect(barra.xMax - 16f - 160f, by, 160f, bh), "CANCELAR", false, true, 20f);
        }

        /// <summary>
        /// Closes whatever stage is open when the replay is left. E is re-read after each call, so
        /// a step that changes the stage lets a later check run. An exception in any step skips the
        /// remaining steps and is reported through Plugin.Avisar.
        /// </summary>
        public static void GuardarAntesDeSair()
        {
            try
            {
                // A pending automatic cover with a request means that request's save is lost, so a
                // warning naming its title is logged.
                if (_capaAutoQuadros > 0 && _pedido != null)
                    Plugin.Registro.LogWarning("[salvar] saiu do replay no meio da capa automática: o SALVAR de \"" + _pedido.Titulo + "\" não foi gravado");
                if (E == Etapa.Gravando) CancelarGravacao("saiu do replay");
                if (E == Etapa.Camera) SairDoEditorDeCamera("saiu do replay");
                PararCapaDoAjustar("saiu do replay");
                if (E == Etapa.Ajustar && G != null) Pronto("saiu do replay", false, false);
            }
            catch (Exception e) { Plugin.Avisar("[salvar] guardar ao sair: " + e.Message); }
        }

        /// <summary>
        /// Resets the whole save flow. Stage exits run first with _esquecendo set, and each is
        /// wrapped so one failure cannot stop the reset. The finally block clears the flag even if
        /// something escapes. All fields are then reset unconditionally, E is set to Nada and the
        /// layer is destroyed.
        /// </summary>
        public static void Esquecer()
        {
            _esquecendo = true;
            try
            {
                // Recorded frames are dropped without saving. The stage moves to Ajustar so the E
                // != Nada check below also closes the adjust stage.
                if (E == Etapa.Gravando) { _gravando.Clear(); _corteGravando = null; E = Etapa.Ajustar; }
                if (E == Etapa.Camera) { try { SairDoEditorDeCamera("palco desmontou"); } catch { } }
                if (E != Etapa.Nada) { try { FecharAjustar("palco desmontou"); } catch { } }
            }
            finally { _esquecendo = false; }
            // The publish box is reset only when it was opened inside the replay.
            if (CaixaPublicar.AbertaDentroDoReplay) CaixaPublicar.Esquecer();
            _assistindo = false; _trocouCamera = false; _cameraOriginal = null;
            _capaAutoQuadros = 0; _pedido = null; _previaDirecao = false;
            _chaves.Clear(); _desfazerPontos.Clear();
            _selPonto = null; _arrastoPonto = null; _antesDoArrasto = null;
            _cortes.Clear(); _comCamera.Clear(); _camera.Clear(); _pilha.Clear();
            _capa = null; _capaCrua = null; _semNomes = null; _semNomesCrua = null; _destaque = null;
            _alvo = null;
            // New lists are assigned instead of clearing, so references handed out earlier are
            // left untouched.
            _cortesEditor = new List<float[]>();
            _eLinhaR = default(Rect); _ePainelR = default(Rect);
            _arrastoPega = -1; _arrastoComecou = false; _fotoDoArrasto = null;
            _eventosDe = null; _eventosLupa.Clear(); _ima = new List<float>();
            _hist.Limpar();
            _cartao = null; _previsao = null; _abrirEditarDe = null;
            _origemDe = null; _origem = new List<float[]>();
            _ultimo = null; _ultimoCortes = null; _ultimoEditar = false;
            _capaDoPronto = null;
            _painelR = default(Rect); _lupaR = default(Rect);
            // Errors from Diretor.Esquecer are ignored so that the cover texture and the layer are
            // still cleaned up.
            try { Diretor.Esquecer(); } catch { }
            LimparCapaTex();
            _aviso = ""; _avisoAte = 0f; _avisoBorda = null;
            E = Etapa.Nada;
            _c.Destruir();
        }

        /// <summary>
        /// Plain data bag; Borda starts as true.
        /// </summary>
        sealed class Cartao { public string Titulo, Linha2, Linha3; public bool Ajustar, Publicar, Desfazer, VoltarAntes; public Salvo Salvo; public string Antes; public List<float[]> CortesAntes; public List<float[]> Cortes; public List<float[]> Faixa; public string SemNicks; public float Ate; public bool Borda = true; }

        /// <summary>
        /// A save request. GuardarAntesDeSair reads its Titulo when warning about an interrupted
        /// automatic cover.
        /// </summary>
        sealed class Pedido
        {
            public List<float[]> Cortes;
            public string Titulo, Pegou, SemNicks, Porque;
            public bool Inteira, ComecaNoComeco, Travar, NomesVermelhos;
            public List<ChaveDeCamera> Chaves;
        }

        /// <summary>
        /// A snapshot whose fields have the same types as _cortes, _comCamera, _camera and _chaves
        /// plus the cover images; _pilha holds these, and Esquecer clears it.
        /// </summary>
        sealed class Foto
        {
            public List<float[]> Cortes;
            public List<bool> ComCamera;
            public List<float[]> Camera;
            public List<ChaveDeCamera> Chaves;
            public int Sel;
            public bool Inteira, NomesVermelhos, Travar, CapaEscolhida;
            public float TetoLongo;
            public byte[] Capa, CapaCrua, SemNomes, SemNomesCrua;
            public Ato Destaque;
            public string Porque;
        }

        /// <summary>
        /// Nada is the stage Esquecer always returns to.
        /// </summary>
        public enum Etapa { Nada = 0, Ajustar = 1, Gravando = 2, Camera = 3 }

        /// <summary>Os modos das chaves de câmera, com os números de ChaveDeCamera.</summary>
        enum Modo { Livre = ChaveDeCamera.LIVRE, Ancorada = ChaveDeCamera.VISAO, Seguir = ChaveDeCamera.SEGUIR }
    }

    public static class Configuracao
    {
        public static bool NomesVermelhos = true;
    }

    internal static class CameraLivreDoOlhos
    {
        /// <summary>
        /// Wraps Olhos.DefinirCameraLivre: a thrown exception is logged through Plugin.Avisar and
        /// turned into false, so callers only ever see a bool.
        /// </summary>
        public static bool Escrever(Vector2 pos, float zoom)
        {
            try { return Olhos.DefinirCameraLivre(pos, zoom); }
            catch (System.Exception e) { Plugin.Avisar("[replay] câmera livre do Olhos: " + e.Message); return false; }
        }
    }

    /// <summary>
    /// Metadata of a saved clip read and written with System.Text.Json. Pasta and Bytes are not
    /// written to the JSON, and the two file paths are built from Pasta. Travado and NomesVermelhos
    /// keep their true initializers when the JSON lacks them, and ComecaNoComecoDaPartida stays
    /// null in that case.
    /// </summary>
    public sealed class Salvo
    {
        public string Id { get; set; }
        public string Titulo { get; set; }
        public string Momento { get; set; }
        public string Origem { get; set; }
        public int MapId { get; set; }
        public float Duracao { get; set; }
        public DateTime Criado { get; set; }
        public bool PartidaInteira { get; set; }
        public bool? ComecaNoComecoDaPartida { get; set; }
        public bool Travado { get; set; } = true;
        public bool NomesVermelhos { get; set; } = true;
        public string PublicadoId { get; set; }
        public bool Importado { get; set; }
        [JsonIgnore] public string Pasta;
        [JsonIgnore] public long Bytes;
        /// <summary>
        /// Path.Combine throws on a null Pasta, so Pasta must be set before either path is read.
        /// </summary>
        [JsonIgnore] public string ArquivoTrecho { get { return Path.Combine(Pasta, "trecho.belreren"); } }
        [JsonIgnore] public string ArquivoCapa { get { return Path.Combine(Pasta, "capa.png"); } }
    }
}
