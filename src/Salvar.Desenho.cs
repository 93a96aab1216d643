/*
 * Draws the save-moment overlay each frame: Desenhar decides whether anything should be visible,
 * hides the canvas when nothing is, builds every widget once through Criar, then hands off to
 * DesenharTudo. DesenharTudo picks a single screen from the current stage and flags: cover
 * generation, camera editor, recording, watching, cover editing, adjusting, or the idle preview,
 * card and toast. Widgets come from _c and are shown with Por or hidden with Esconder, and
 * _c.Varrer runs after each drawn frame. Rectangles read from TelaReplay are in screen-layer units
 * and are scaled to this canvas by K. Several panels add their rectangle to _areas, which is
 * cleared at the start of every frame.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PribeTia {
    public static partial class Salvar {
        /// <summary>
        /// Builds every box, label, field and button once. _criado is set before anything is
        /// created, so a repeated call returns at once. The array counts used here (2 shadows, 4
        /// guides, 4 frame pieces, 8 bands, 8 chips) must stay in step with the drawing loops;
        /// DesenharFaixasNaLinha, for example, walks exactly 8 _faixa entries.
        /// </summary>
        private static void Criar() {
            if (_criado) return;
            _criado = true;
            for (int i = 0; i < 2; i++) _sombra[i] = _c.NovaCaixa(false);
            for (int i = 0; i < 4; i++) _guia[i] = _c.NovaCaixa(false);
            for (int i = 0; i < 4; i++) _moldura[i] = _c.NovaCaixa(false);
            for (int i = 0; i < 8; i++) _faixa[i] = _c.NovaCaixa(false);
            _pvFundo = _c.NovaCaixa(true);
            _pvTxt = _c.NovoRotulo(false);
            _toastFundo = _c.NovaCaixa(true);
            _painel = _c.NovaCaixa(true);
            _titulo = _c.NovoRotulo(false);
            _quemTxt = _c.NovoRotulo(false);
            _dica = _c.NovoRotulo(false);
            _toast = _c.NovoRotulo(false);
            _lupaFundo = _c.NovaCaixa(false);
            _lupaFaixa = _c.NovaCaixa(false);
            for (int i = 0; i < 8; i++) _lupaOutro[i] = _c.NovaCaixa(false);
            for (int i = 0; i < MAX_EVENTOS_LUPA; i++) _lupaEv[i] = _c.NovaCaixa(false);
            _lupaAgulha = _c.NovaCaixa(false);
            for (int i = 0; i < 2; i++) {
                _pegaBarra[i] = _c.NovaCaixa(false);
                _pegaAba[i] = _c.NovaCaixa(true);
                _pegaTxt[i] = _c.NovoRotulo(true);
            }
            for (int i = 0; i < 4; i++) _lupaTempo[i] = _c.NovoRotulo(false);
            _balaoFundo = _c.NovaCaixa(true);
            _balao = _c.NovoRotulo(false);
            _rotIni = _c.NovoRotulo(false);
            _rotFim = _c.NovoRotulo(false);
            _rotNome = _c.NovoRotulo(false);
            _erroCampo = _c.NovaCaixa(true);
            _campoIni = _c.NovoCampo();
            // Both time fields take at most 12 numeric characters, with the hint 0:00,0.
            // Confirming either field calls AoConfirmarCampo with true for the start field and
            // false for the end field.
            _campoIni.Limite = 12;
            _campoIni.Dica = "0:00,0";
            _campoIni.Numerico = true;
            _campoIni.AoConfirmar = _ => AoConfirmarCampo(true);
            _campoFim = _c.NovoCampo();
            _campoFim.Limite = 12;
            _campoFim.Dica = "0:00,0";
            _campoFim.Numerico = true;
            _campoFim.AoConfirmar = _ => AoConfirmarCampo(false);
            _nome = _c.NovoCampo();
            // The name field uses the same MAX_PILHA limit that TextoDaPrevisao passes to
            // Textos.Limpo, so the name the user types and the name shown in the preview are cut
            // to the same length.
            _nome.Limite = MAX_PILHA;
            _nome.Dica = "Nome do momento";
            _bAquiIni = _c.NovoBotao();
            _bAquiFim = _c.NovoBotao();
            _bInteira = _c.NovoBotao();
            _bAssistir = _c.NovoBotao();
            _bMais = _c.NovoBotao();
            _bDesfazer = _c.NovoBotao();
            _bPronto = _c.NovoBotao();
            _bMudar = _c.NovoBotao();
            _bDesfazerAviso = _c.NovoBotao();
            for (int i = 0; i < 8; i++) _bChip[i] = _c.NovoBotao();
            for (int i = 0; i < 4; i++) _rotulosMais[i] = _c.NovoRotulo(false);
            _bOutro = _c.NovoBotao();
            _bTirar = _c.NovoBotao();
            _bGravar = _c.NovoBotao();
            _bEditarCamera = _c.NovoBotao();
            _bPodeMexer = _c.NovoBotao();
            _bComoEuVi = _c.NovoBotao();
            _capaMold = _c.NovaCaixa(true);
            _capaImg = _c.NovaImagem();
            _capaSem = _c.NovoRotulo(false);
            _bCapaAuto = _c.NovoBotao();
            _bCapaTela = _c.NovoBotao();
            _bEnquadrar = _c.NovoBotao();
            _bFalaAnt = _c.NovoBotao();
            _falaTxt = _c.NovoRotulo(false);
            _bFalaProx = _c.NovoBotao();
            _bImpostor = _c.NovoBotao();
            _impTxt = _c.NovoRotulo(false);
            _bComoOutro = _c.NovoBotao();
            _outroTxt = _c.NovoRotulo(false);
            _quemMaisTxt = _c.NovoRotulo(false);
            _linhaEditar = _c.NovoRotulo(false);
            _faixaTopo = _c.NovaCaixa(true);
            _pontoRec = _c.NovaCaixa(true);
            _topoTxt = _c.NovoRotulo(false);
            _bCancelarGravacao = _c.NovoBotao();
            _bPararAssistir = _c.NovoBotao();
            _kBorda = _c.NovaCaixa(true);
            _kFundo = _c.NovaCaixa(true);
            _kT1 = _c.NovoRotulo(false);
            _kT2 = _c.NovoRotulo(false);
            _kT3 = _c.NovoRotulo(false);
            _kAjustar = _c.NovoBotao();
            _kPublicar = _c.NovoBotao();
            _kDesfazer = _c.NovoBotao();
            _kVoltarAntes = _c.NovoBotao();
            _kFechar = _c.NovoBotao();
            _eFundo = _c.NovaCaixa(true);
            _eLinha = _c.NovaCaixa(false);
            for (int i = 0; i < MAX_EMENDAS; i++) _eEmenda[i] = _c.NovaCaixa(false);
            for (int i = 0; i < MAX_MARCAS; i++) _eMarca[i] = _c.NovaCaixa(false);
            _eAgulha = _c.NovaCaixa(false);
            _eTitulo = _c.NovoRotulo(false);
            _eQuem = _c.NovoRotulo(true);
            _eDica = _c.NovoRotulo(false);
            _eBPlay = _c.NovoBotao();
            _eBPrevia = _c.NovoBotao();
            _eBAdd = _c.NovoBotao();
            _eBAtualizar = _c.NovoBotao();
            _eBApagar = _c.NovoBotao();
            _eBChegada = _c.NovoBotao();
            _eBHud = _c.NovoBotao();
            _eBDesfazer = _c.NovoBotao();
            _eBAuto = _c.NovoBotao();
            _eBModo = _c.NovoBotao();
            _eBQuemAnt = _c.NovoBotao();
            _eBQuemProx = _c.NovoBotao();
            _eBPronto = _c.NovoBotao();
            _capaBarra = _c.NovaCaixa(true);
            _capaPilula = _c.NovaCaixa(true);
            _capaPilulaTxt = _c.NovoRotulo(false);
            _capaZoom = _c.NovoRotulo(true);
            _capaNota = _c.NovaCaixa(true);
            _capaNotaTxt = _c.NovoRotulo(false);
            _bZoomMenos = _c.NovoBotao();
            _bZoomMais = _c.NovoBotao();
            _bConfirmarCapa = _c.NovoBotao();
            _bCancelarCapa = _c.NovoBotao();
            _veu = _c.NovaCaixa(false);
            _autoVeu = _c.NovaCaixa(false);
            _autoTxt = _c.NovoRotulo(true);
            // Gives Estilo 1 to every button in this list. A new button gets that style only if it
            // is added here; the chips are styled separately just below.
            foreach (Botao botao in new Botao[] {
                _bAquiIni, _bAquiFim, _bInteira, _bAssistir, _bMais, _bDesfazer, _bPronto, _bMudar, _bDesfazerAviso,
                _bOutro, _bTirar, _bGravar, _bEditarCamera, _bPodeMexer, _bComoEuVi, _bCapaAuto, _bCapaTela, _bEnquadrar,
                _bFalaAnt, _bFalaProx, _bImpostor, _bComoOutro, _bCancelarGravacao, _bPararAssistir,
                _kAjustar, _kPublicar, _kDesfazer, _kVoltarAntes, _kFechar,
                _eBPlay, _eBPrevia, _eBAdd, _eBAtualizar, _eBApagar, _eBChegada, _eBHud, _eBDesfazer, _eBAuto, _eBModo,
                _eBQuemAnt, _eBQuemProx, _eBPronto, _bZoomMenos, _bZoomMais, _bConfirmarCapa, _bCancelarCapa }) {
                botao.Estilo = 1;
            }
            for (int i = 0; i < 8; i++) _bChip[i].Estilo = 1;
            // Only these three labels wrap their text; every other label stays on one line.
            _dica.Quebrar = true;
            _kT2.Quebrar = true;
            _falaTxt.Quebrar = true;
            _titulo.FonteNativa = true;
            _topoTxt.FonteNativa = true;
            _autoTxt.FonteNativa = true;
            _capaZoom.FonteNativa = true;
            _kT1.FonteNativa = true;
        }

        /// <summary>
        /// Clears the hit areas and the panel, magnifier and handle rectangles before any early
        /// return. Without this, rectangles from a frame that drew something would linger into a
        /// frame that draws nothing.
        /// </summary>
        public static void Desenhar() {
            _areas.Clear();
            _painelR = default(Rect);
            _lupaR = default(Rect);
            _pegaR[0] = default(Rect);
            _pegaR[1] = default(Rect);
            // The toast counts as visible only while unscaled time is before _avisoAte, so pausing
            // or slowing the game does not freeze its countdown.
            bool comAviso = !string.IsNullOrEmpty(_aviso) && Time.unscaledTime < _avisoAte;
            if (!(Ativo | comAviso || _cartao != null || _capaAutoQuadros > 0 || PrevisaoNaTela)) {
                // With nothing to show, the canvas is hidden, but only if it was already built, so
                // idle frames never create the widgets.
                if (_criado) _c.Mostrar(false);
                return;
            }
            if (Tocador.MenuDoJogoAberto() || GravarTela.Ativo) {
                _c.Mostrar(false);
                return;
            }
            // In clean-capture mode everything is swept and hidden, except while automatic cover
            // generation is counting frames, because its full-screen veil must still draw.
            if (TelaReplay.CapturaLimpa && _capaAutoQuadros == 0) {
                if (_criado) {
                    _c.Varrer();
                    _c.Mostrar(false);
                }
                return;
            }
            // Widgets are created on the first frame that actually needs them.
            Criar();
            // If the canvas cannot be prepared, the frame is skipped entirely and Varrer is not
            // called.
            if (!_c.Preparar()) return;
            _c.NascerSePendente();
            _c.Mostrar(true);
            // The finally block makes Varrer run even when a drawing step throws.
            try {
                DesenharTudo();
            } finally {
                _c.Varrer();
            }
        }

        /// <summary>
        /// The ratio of the screen layer's scale to this canvas's scale, with the divisor kept at
        /// 0.0001 or more to avoid division by zero. For example, a layer scale of 2 and a canvas
        /// scale of 1 give K = 2, so a timeline at x 100 is drawn at 200.
        /// </summary>
        private static float K => TelaReplay.CamadaTela.E / Mathf.Max(0.0001f, _c.E);

        /// <summary>
        /// Gives the timeline rectangle in canvas units. It returns false, leaving L at its
        /// default, when the line is 1 unit wide or less, has no height, or reading it throws.
        /// </summary>
        private static bool LinhaNaTela(out Rect L) {
            L = default(Rect);
            try {
                Rect linha = TelaReplay.LinhaDoTempo;
                if (linha.width <= 1f || linha.height <= 0f) return false;
                float k = K;
                L = new Rect(linha.x * k, linha.y * k, linha.width * k, linha.height * k);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when the time cannot be mapped or maps to a non-finite x. Callers clamp to
        /// the line's edges, so a failed start lands on L.x and a failed end gives a negative
        /// width.
        /// </summary>
        private static float XNaLinha(float t) {
            float x;
            try {
                x = TelaReplay.XNoTempo(t);
            } catch {
                return -1f;
            }
            if (!float.IsFinite(x)) return -1f;
            return x * K;
        }

        /// <summary>
        /// Falls back to 150 units above the bottom when the bar has no height or cannot be read;
        /// with H = 1080 that is 930.
        /// </summary>
        private static float TopoDaBarra(float H) {
            try {
                Rect barra = TelaReplay.BarraNaTela;
                if (barra.height > 0f) return barra.y * K;
            } catch {
            }
            return H - 150f;
        }

        /// <summary>
        /// The checks run in priority order and each screen returns after drawing. Cover generation
        /// covers the whole screen first and adds it to _areas, so nothing else draws or takes
        /// input. Within Ajustar, watching beats cover editing, which beats the normal adjust
        /// panel.
        /// </summary>
        private static void DesenharTudo() {
            float W = _c.Largura;
            float H = _c.Altura;
            Gravacao g = G;
            if (_capaAutoQuadros > 0) {
                Rect tela = new Rect(0f, 0f, W, H);
                _autoVeu.Por(tela, new Color(0.03f, 0.04f, 0.08f, 0.94f), true);
                _autoTxt.Por(new Rect(0f, H / 2f - 40f, W, 80f), "<b>GERANDO A CAPA…</b>", 36f, Color.white, TextAlignmentOptions.Center, true);
                _areas.Add(tela);
                return;
            }
            bool linha = LinhaNaTela(out Rect L);
            // Timeline bands are drawn before any screen is chosen, so every screen after cover
            // generation keeps them.
            DesenharFaixasNaLinha(linha, L);
            if (E == Etapa.Camera) {
                DesenharEditor(W, H);
                // Each screen places the toast differently: 330 units above the bottom here, 190
                // in cover editing, and 70 above the bar on the idle screen.
                DesenharToast(W, H - 330f);
                return;
            }
            if (E == Etapa.Gravando) {
                DesenharGravando(W);
                return;
            }
            if (E == Etapa.Ajustar && _assistindo) {
                DesenharAssistindo(W);
                return;
            }
            if (E == Etapa.Ajustar && _editandoCapa) {
                DesenharEdicaoCapa(W, H);
                DesenharToast(W, H - 190f);
                return;
            }
            if (E == Etapa.Ajustar && g != null) {
                DesenharAjustar(g, W, H, linha, L);
                return;
            }
            if (PrevisaoNaTela) DesenharPrevisao(W, linha, L);
            if (_cartao != null) DesenharCartao(W, H);
            DesenharToast(W, TopoDaBarra(H) - 70f);
        }

        /// <summary>
        /// The toast is hidden under the same condition Desenhar uses for comAviso. It is centred
        /// and 880 units wide, so at W = 1920 it starts at x 520, and it never sits higher than y
        /// 20.
        /// </summary>
        private static void DesenharToast(float W, float y) {
            if (string.IsNullOrEmpty(_aviso) || !(Time.unscaledTime < _avisoAte)) {
                _toast.Esconder();
                _toastFundo.Esconder();
                return;
            }
            Rect r = new Rect(W / 2f - 440f, Mathf.Max(20f, y), 880f, 52f);
            _toastFundo.Por(r, new Color(0.06f, 0.07f, 0.11f, 0.95f), true);
            _toast.Por(r, _aviso, 20f, Color.white, TextAlignmentOptions.Center, true);
        }

        /// <summary>
        /// Chooses which cuts to highlight and their colours. In Ajustar the band at index _sel
        /// uses corSel and the rest a faint white. The preview and the card use one colour for all
        /// bands. In any other state cortes stays null and every band is hidden.
        /// </summary>
        private static void DesenharFaixasNaLinha(bool linha, Rect L) {
            List<float[]> cortes = null;
            Color cor = Color.clear;
            Color corSel = Color.clear;
            if (E == Etapa.Ajustar && !_assistindo && !_editandoCapa) {
                cortes = _cortes;
                cor = new Color(1f, 1f, 1f, 0.16f);
                corSel = new Color(0.3f, 0.9f, 0.78f, 0.34f);
            } else if (E == Etapa.Nada && PrevisaoNaTela) {
                cortes = _previsao.Cortes;
                corSel = new Color(1f, 0.72f, 0.2f, 0.42f);
                cor = corSel;
            } else if (E == Etapa.Nada && _cartao != null && _cartao.Faixa != null) {
                cortes = _cartao.Faixa;
                corSel = new Color(0.3f, 0.9f, 0.45f, 0.4f);
                cor = corSel;
            }
            // Draws at most 8 bands and ignores any cuts beyond that. Each band reaches 3 units
            // above and below the line.
            for (int i = 0; i < 8; i++) {
                if (!linha || cortes == null || i >= cortes.Count) {
                    _faixa[i].Esconder();
                    continue;
                }
                float[] corte = cortes[i];
                float x0 = XNaLinha(corte[0]);
                float x1 = XNaLinha(corte[1]);
                if (x0 < L.x) x0 = L.x;
                if (x1 > L.xMax) x1 = L.xMax;
                // Hides bands narrower than 1 unit after clamping to the line. A cut with start
                // 5.0 and end 5.01 on a short clip may map below one unit and disappear, and so
                // does a cut whose end failed to map to -1.
                if (!(x1 - x0 >= 1f)) {
                    _faixa[i].Esconder();
                } else {
                    _faixa[i].Por(new Rect(x0, L.y - 3f, x1 - x0, L.height + 6f), E == Etapa.Ajustar && i == _sel ? corSel : cor, true);
                }
            }
        }

        /// <summary>
        /// The start shown is the first cut's start and the end is the last cut's end, while the
        /// duration comes from r.Duracao rather than from that span. r.Cortes must hold at least
        /// one cut, or indexing throws.
        /// </summary>
        private static string TextoDaPrevisao(ResultadoDaJanela r, bool comClique) {
            return "<b>Vai salvar:</b> " + Rel(r.Cortes[0][0]) + " " + Seta + " " + Rel(r.Cortes[r.Cortes.Count - 1][1])
                + " (" + Gravacao.Relogio(r.Duracao) + ") · " + Textos.Limpo(r.Nome, MAX_PILHA)
                + (comClique ? " · clique, ou tecla M" : "");
        }

        /// <summary>
        /// Returns null when there is no window, the window has no cuts, or any step throws. The
        /// Count check keeps TextoDaPrevisao from indexing an empty list.
        /// </summary>
        public static string DescreverSalvarAgora() {
            try {
                ResultadoDaJanela janela = JanelaAgora(NomesVermelhosPadrao);
                if (janela == null || janela.Cortes.Count == 0) return null;
                return TextoDaPrevisao(janela, false);
            } catch {
                return null;
            }
        }

        public static void Recado(string texto, float segundos) {
            Aviso(texto, segundos);
        }

        /// <summary>
        /// Places the preview strip above the timeline when it is visible (3 units of band overhang
        /// plus a 12-unit gap), otherwise 10 units above the preview button. The strip is
        /// right-aligned to the button and kept 16 units from both edges. At W = 1920 with the
        /// button ending at 1800, the width is 760 and x is 1040.
        /// </summary>
        private static void DesenharPrevisao(float W, bool linha, Rect L) {
            ResultadoDaJanela prev = _previsao;
            Rect botao = _previsaoBotao;
            string texto = TextoDaPrevisao(prev, true);
            float larg = Mathf.Min(760f, W - 32f);
            float alt = 44f;
            float y = linha ? L.y - 3f - alt - 12f : botao.y - alt - 10f;
            Rect r = new Rect(Mathf.Clamp(botao.xMax - larg, 16f, W - 16f - larg), Mathf.Max(8f, y), larg, alt);
            _pvFundo.Por(r, new Color(1f, 0.97f, 0.86f, 0.97f), true);
            // The text is wrapped in a dark colour tag because the strip's background is pale.
            _pvTxt.Por(new Rect(r.x + 14f, r.y, r.width - 28f, r.height), "<color=#1a1a1a>" + texto + "</color>", 17f, Color.white, TextAlignmentOptions.MidlineLeft, true);
        }

        /// <summary>
        /// Builds the card's height from its parts: 16 at the top, the title row, 50 for Linha2, 28
        /// for Linha3, the button row plus 12, and 10 at the bottom. On desktop with only Linha2
        /// and buttons, that is 16 + 36 + 50 + 56 + 10 = 168. The card hangs 12 units above the bar
        /// and 16 units from the right edge.
        /// </summary>
        private static void DesenharCartao(float W, float H) {
            Cartao cartao = _cartao;
            bool cel = Toque.Celular;
            float larg = Mathf.Min(cel ? 900f : 780f, W - 32f);
            bool temBotoes = cartao.Ajustar || cartao.Publicar || cartao.Desfazer || cartao.VoltarAntes;
            // On a phone the button height is the platform touch target converted into canvas
            // units, never less than 52.
            float bh = cel ? Mathf.Max(52f, Toque.Alvo / Mathf.Max(0.0001f, _c.E)) : 44f;
            float alt = 16f + (cel ? Mathf.Max(36f, Mathf.Min(bh, 64f) - 2f) : 36f)
                + (cartao.Linha2 != null ? 50f : 0f)
                + (cartao.Linha3 != null ? 28f : 0f)
                + (temBotoes ? bh + 12f : 0f) + 10f;
            float chao = TopoDaBarra(H) - 12f;
            Rect r = new Rect(W - 16f - larg, chao - alt, larg, alt);
            if (cel) {
                Rect segura = Toque.AreaSegura;
                float escala = _c.E;
                // On a phone the card is pulled left so its right edge stays inside the safe area,
                // converted to canvas units by dividing by the canvas scale.
                r.x = Mathf.Min(r.x, segura.xMax / escala - larg);
            }
            _painelUnico = r;
            _painelQuadro = Time.frameCount;
            _areas.Add(r);
            // While a pointer rests on the card, its expiry is pushed to at least 1.5 seconds from
            // now, so it does not close under the cursor.
            if (r.Contains(_c.MouseAqui) && Toque.TemPonteiro) {
                cartao.Ate = Mathf.Max(cartao.Ate, Time.unscaledTime + 1.5f);
            }
            _kBorda.Por(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), cartao.Borda ? new Color(0.3f, 0.9f, 0.45f, 0.9f) : Nativo.BordaPainel, true);
            _kFundo.Por(r, Nativo.PainelForte, true);
            float x = r.x + 18f;
            float y = r.y + 12f;
            float wTitulo = larg - 36f - (cel ? Mathf.Min(bh, 64f) + 10f : 56f);
            _kT1.Por(new Rect(x, y, wTitulo, 36f), "<b>" + cartao.Titulo + "</b>", 22f, cartao.Borda ? new Color(0.55f, 1f, 0.65f, 1f) : Color.white, TextAlignmentOptions.MidlineLeft, true);
            if (cel) y += Mathf.Max(0f, Mathf.Min(bh, 64f) - 38f);
            float lado = cel ? Mathf.Min(bh, 64f) : 46f;
            _kFechar.Por(new Rect(r.xMax - 12f - lado, r.y + 10f, lado, cel ? lado : 40f), GlifoNativo('✕', "X"), false, true, cel ? 24f : 20f);
            y += 38f;
            if (cartao.Linha2 != null) {
                _kT2.Por(new Rect(x, y, larg - 36f, 48f), "<color=#c9cedb>" + cartao.Linha2 + "</color>", 17f, Color.white, TextAlignmentOptions.TopLeft, true);
                y += 50f;
            } else {
                _kT2.Esconder();
            }
            if (cartao.Linha3 != null) {
                _kT3.Por(new Rect(x, y, larg - 36f, 26f), "<color=#9aa0ad>" + cartao.Linha3 + "</color>", 16f, Color.white, TextAlignmentOptions.MidlineLeft, true);
                y += 28f;
            } else {
                _kT3.Esconder();
            }
            float bx = x;
            // Lays out buttons from left to right, moving bx by the width plus a 10-unit gap. Only
            // buttons that are shown take up space, so hidden ones leave no hole.
            Rect B(float largura) {
                Rect n = new Rect(bx, y + 4f, largura, bh);
                bx += largura + 10f;
                return n;
            }
            if (cartao.Ajustar) _kAjustar.Por(B(150f), "AJUSTAR", false, true, 18f);
            else _kAjustar.Esconder();
            // Publishing is never offered on a phone. On desktop the button is drawn but enabled
            // only when PodePublicar allows the saved item.
            if (cartao.Publicar && !cel) _kPublicar.Por(B(160f), "PUBLICAR", false, PodePublicar(cartao.Salvo), 18f);
            else _kPublicar.Esconder();
            if (cartao.Desfazer) _kDesfazer.Por(B(150f), "DESFAZER", false, true, 18f);
            else _kDesfazer.Esconder();
            if (cartao.VoltarAntes) _kVoltarAntes.Por(B(330f), "DESFAZER (VOLTA O DE ANTES)", false, true, 18f);
            else _kVoltarAntes.Esconder();
        }

        /// <summary>
        /// The record dot switches between full and faint every half second, because the integer
        /// part of twice the time flips between even and odd. Elapsed time is clamped to the cut's
        /// length; with a cut of 10 to 40 and the player at 55, both numbers show 30.
        /// </summary>
        private static void DesenharGravando(float W) {
            Rect r = new Rect(W / 2f - 440f, 14f, 880f, 66f);
            _faixaTopo.Por(r, new Color(0.26f, 0.04f, 0.06f, 0.94f), true);
            _areas.Add(r);
            bool aceso = (int)(Time.unscaledTime * 2f) % 2 == 0;
            _pontoRec.Por(new Rect(r.x + 22f, r.y + r.height / 2f - 9f, 18f, 18f), new Color(1f, 0.3f, 0.3f, aceso ? 1f : 0.25f), true);
            float[] corte = _corteGravando;
            float passou = corte != null ? Mathf.Clamp(Tocador.T - corte[0], 0f, corte[1] - corte[0]) : 0f;
            float total = corte != null ? corte[1] - corte[0] : 0f;
            _topoTxt.Por(new Rect(r.x + 52f, r.y, r.width - 330f, r.height), "<b>GRAVANDO O QUE VOCÊ VÊ</b>  " + Gravacao.Relogio(passou) + " / " + Gravacao.Relogio(total), 22f, Color.white, TextAlignmentOptions.Left, true);
            _bCancelarGravacao.Por(new Rect(r.xMax - 270f, r.y + 8f, 256f, 50f), "CANCELAR GRAVAÇÃO", false, true, 18f);
            _dica.Por(new Rect(r.x, r.yMax + 4f, r.width, 28f), "<color=#c9cedb>Mexa a câmera como quiser. Para sozinho no fim do corte.</color>", 17f, Color.white, TextAlignmentOptions.Center, true);
        }

        /// <summary>
        /// The time shown and the total both come from AssistidoAgora.
        /// </summary>
        private static void DesenharAssistindo(float W) {
            Rect r = new Rect(W / 2f - 380f, 14f, 760f, 66f);
            _faixaTopo.Por(r, new Color(0.04f, 0.26f, 0.14f, 0.96f), true);
            _areas.Add(r);
            float agora = AssistidoAgora(out float total);
            _topoTxt.Por(new Rect(r.x + 24f, r.y, r.width - 230f, r.height), "<b>ASSISTINDO</b>  " + Gravacao.Relogio(agora) + " / " + Gravacao.Relogio(total), 22f, Color.white, TextAlignmentOptions.Left, true);
            _bPararAssistir.Por(new Rect(r.xMax - 200f, r.y + 8f, 186f, 50f), "PARAR", true, true, 20f);
        }

        /// <summary>
        /// Adds a 58-unit header, the 96-unit timeline, an 8-unit gap, two button rows of bh + 8
        /// (three with loose chips), five rows plus 30 for the extra section, 30 for the hint and
        /// 10 at the bottom. With bh = 44, a hint and no extras, that is 58 + 96 + 8 + 104 + 30 +
        /// 10 = 306.
        /// </summary>
        public static float AlturaDoAjustar(bool cel, float bh, bool mais, bool fichasSoltas, bool comDica) {
            float linhaDoTempo = 96f;
            float alturaMais = mais ? 5f * (bh + 8f) + 30f : 0f;
            float botoes = 2f * (bh + 8f);
            if (fichasSoltas) botoes += bh + 8f;
            return 58f + linhaDoTempo + 8f + botoes + alturaMais + (comDica ? 30f : 0f) + 10f;
        }
    }
}
