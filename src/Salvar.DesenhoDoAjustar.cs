/*
 * Lays out and draws the clip-trim panel on each call. DesenharAjustar sizes the panel and places
 * it above the line given in L, or above TopoDaBarra(H). It then fills the panel row by row:
 * title, zoomed timeline, cut chips, start and end fields, action buttons and a hint row, hiding
 * the widgets the current mode does not use. DesenharLupa draws the timeline and stores the handle
 * hit areas in _pegaR. DesenharMais adds extra rows when _mais is on outside phone mode, and
 * EsconderMais hides them otherwise. XNaLupaPreso maps times into _lupaR, so DesenharLupa sets
 * _lupaR before it calls XNaLupaPreso.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace PribeTia
{
    public static partial class Salvar
    {
        /// <summary>
        /// Panel width is the space between the margins, capped at 1100 on phone or 1500 otherwise,
        /// then at W-32. esc scales fixed widths against 1440 of content. Example on desktop with
        /// W=1200: lar=min(1168,1500)=1168, esc=1128/1440≈0.78, so the font size px is 15. With
        /// W=1920, lar=1500 and esc=1, so px is 18.
        /// </summary>
        private static void DesenharAjustar(Gravacao g, float W, float H, bool linha, Rect L)
        {
            bool cel = Toque.Celular;
            float esqCanvas = 16f;
            float dirCanvas = W - 16f;
            float alvoCanvasB = 8f;
            if (cel)
            {
                // On phone the margins come from the safe area divided by _c.E, and the bottom
                // target never drops below 8.
                Rect seg = Toque.AreaSegura;
                float e = _c.E;
                esqCanvas = seg.xMin / e;
                dirCanvas = seg.xMax / e;
                alvoCanvasB = Mathf.Max(8f, seg.yMin / e);
            }
            float lar = Mathf.Min(dirCanvas - esqCanvas, cel ? 1100f : 1500f);
            lar = Mathf.Min(lar, W - 32f);
            float esc = Mathf.Min(1f, (lar - 40f) / 1440f);
            float px = cel ? 20f : esc < 0.85f ? 15f : esc < 0.95f ? 17f : 18f;
            // Row height is 44 on desktop. On phone it is at least 52 and at least Toque.Alvo
            // divided by _c.E, with a 0.0001 floor on the divisor.
            float alt = cel ? Mathf.Max(52f, Toque.Alvo / Mathf.Max(0.0001f, _c.E)) : 44f;
            // soLupa holds the expanded MAIS mode, which exists only off phone. In that mode
            // DesenharMais draws the chips, so placas is false. vArray gives the chips their own
            // row on desktop when there are more than three cuts.
            bool soLupa = _mais && !cel;
            List<float[]> cs = _cortes;
            bool placas = cs.Count > 1 && !soLupa;
            bool vArray = placas && !cel && cs.Count > 3;
            float baixoPainel = linha ? L.y - 18f : (TopoDaBarra(H) - 12f);
            // No celular, se o painel passa do fundo: primeiro encolhe ALT; se ainda
            // assim não couber, tira a dica do rodapé (o aviso dela vai pro toast).
            bool dicaLonge = true;
            float altP = AlturaDoAjustar(cel, alt, soLupa, vArray, dicaLonge);
            // ganho is the room down to the target. fixoSemDica is the height with alt set to
            // zero, and half of what remains becomes the new alt, kept between 52 and the old alt.
            // Example: ganho=400 and fixo=320 give 40, raised to 52. With fixo=250 the result is
            // 75, so an alt of 60 is kept.
            if (cel && baixoPainel - altP < alvoCanvasB)
            {
                float ganho = baixoPainel - alvoCanvasB;
                float fixoSemDica = AlturaDoAjustar(cel, 0f, false, false, dicaLonge);
                alt = Mathf.Max(52f, Mathf.Min(alt, (ganho - fixoSemDica) / 2f));
                altP = AlturaDoAjustar(cel, alt, soLupa, vArray, dicaLonge);
                if (baixoPainel - altP < alvoCanvasB)
                {
                    dicaLonge = false;
                    altP = AlturaDoAjustar(cel, alt, soLupa, vArray, dicaLonge);
                }
            }
            // The panel is centred on W. Its y is baixoPainel minus its height, but never less
            // than alvoCanvasB.
            Rect P = new Rect(W / 2f - lar / 2f, Mathf.Max(alvoCanvasB, baixoPainel - altP), lar, altP);
            // The Max keeps the range valid when the panel is wider than the safe area; the panel
            // is then pinned to the left edge.
            if (cel) P.x = Mathf.Clamp(P.x, esqCanvas, Mathf.Max(esqCanvas, dirCanvas - lar));
            // The rect is kept together with the frame it was drawn in, and added to _areas.
            _painelR = P;
            _painelUnico = P; _painelQuadro = Time.frameCount;
            _painel.Por(P, Nativo.PainelForte);
            _areas.Add(P);
            JanelaDaLupa();

            // _sel can be -1 or past the end after cuts are removed, so every selection-dependent
            // widget checks temSel.
            bool temSel = _sel >= 0 && _sel < cs.Count;
            float dur = Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(cs));
            float x = P.x + 20f;
            float y = P.y + 12f;
            // Hands out consecutive cells on the current row by advancing the captured x by the
            // scaled width plus an 8 gap. Example: with x=100 and esc=0.8, Prox(130,…) is 104 wide
            // and leaves x at 212.
            Rect Prox(float larg, float alt2)
            {
                Rect r = new Rect(x, y, larg * esc, alt2);
                x += larg * esc + 8f;
                return r;
            }

            string t = "<b>AJUSTAR</b>  <size=80%><color=#c9cedb>" + Gravacao.Relogio(dur)
                       + (cs.Count > 1 ? " · " + cs.Count + " cortes" : "");
            // The former duration and the change summary are added only while editing with undo
            // history, and only if OQueMudou returns text.
            if (_editar && _pilha.Count > 0)
            {
                string mudou = TextosDoSalvar.OQueMudou(_cortesDoAlvo, cs);
                if (mudou.Length > 0)
                    t += " · era " + Gravacao.Relogio(Trecho.DuracaoDosCortes(_cortesDoAlvo)) + ", " + mudou;
            }
            t += " · " + (_editar ? "editando " : "") + "\"" + Textos.Limpo(_nome.Texto, 40) + "\"</color></size>";
            bool temCam = TemCamera();
            // On desktop with a camera, 470*esc is reserved at the right for MUDAR and the viewer
            // label. The title width shrinks by that amount.
            float largQuem = !cel && temCam ? 470f * esc : 0f;
            _titulo.Por(new Rect(x, y, lar - 40f - largQuem, 40f), t, 22f * Mathf.Max(0.85f, esc), Color.white);
            if (largQuem > 0f)
            {
                // The label is 352*esc wide and ends 8*esc before the button (360-352), so its
                // right-aligned text sits next to MUDAR.
                Rect qr = new Rect(P.xMax - 20f - 110f * esc, y, 110f * esc, 40f);
                _bMudar.Por(qr, "MUDAR", false, true, px - 1f);
                _quemTxt.Por(new Rect(qr.x - 360f * esc, y, 352f * esc, 40f),
                    "<color=#ffd166>Quem assistir: " + (_travar ? "vê como você viu" : "pode mexer na câmera") + "</color>",
                    16f, Color.white, TextAlignmentOptions.MidlineRight);
            }
            else { _bMudar.Esconder(); _quemTxt.Esconder(); }
            y += 46f;

            // Barra do tempo maior: dá pra acertar o corte com folga.
            DesenharLupa(g, new Rect(P.x + 20f, y, lar - 40f, 96f), cel);
            y += 104f;

            x = P.x + 20f;
            int i;
            // All 8 chip slots are visited each call, so chips beyond the cut count are hidden.
            // Afterwards x returns to the left edge and y moves down a row.
            if (vArray)
            {
                for (i = 0; i < 8; i++)
                {
                    if (i >= cs.Count) _bChip[i].Esconder();
                    else _bChip[i].Por(Prox(48f, alt), (i + 1).ToString(CultureInfo.InvariantCulture),
                                      i == _sel, true, px + 2f);
                }
                x = P.x + 20f;
                y += alt + 8f;
            }
            else
            {
                // In soLupa mode chips are left untouched here, because DesenharMais places them
                // in the same call; hiding them would fight that.
                for (int i2 = 0; i2 < 8; i2++)
                {
                    if (placas && i2 < cs.Count)
                        _bChip[i2].Por(Prox(48f, alt), (i2 + 1).ToString(CultureInfo.InvariantCulture),
                                      i2 == _sel, true, px + 2f);
                    else if (!soLupa) _bChip[i2].Esconder();
                }
                if (placas) x += 10f * esc;
            }

            _rotIni.Por(Prox(cel ? 120f : 96f, alt), "<color=#6ee7a0><b>COMEÇA</b></color>", px, Color.white);
            Rect csIni = Prox(cel ? 180f : 130f, alt);
            // The start field is hidden without a selection. Its red frame shows when _campoErro
            // is 0; 1 marks the end field.
            DesenharCampo(_campoIni, csIni, _campoErro == 0, px + 2f, temSel);
            _bAquiIni.Por(Prox(cel ? 130f : 190f, alt), cel ? "AQUI" : "COMEÇAR AQUI", false, temSel, px);
            // On phone, ASSISTIR sits at the right of the start row and the end controls wrap to
            // the next row. On desktop they continue the same row after a 16*esc gap.
            if (cel)
            {
                _bAssistir.Por(new Rect(P.xMax - 20f - 170f * esc, y, 170f * esc, alt), "ASSISTIR",
                              false, cs.Count > 0, px);
                x = P.x + 20f;
                y += alt + 8f;
            }
            else x += 16f * esc;

            _rotFim.Por(Prox(cel ? 120f : 96f, alt), "<color=#ffb45c><b>TERMINA</b></color>", px, Color.white);
            Rect csFim = Prox(cel ? 180f : 130f, alt);
            DesenharCampo(_campoFim, csFim, _campoErro == 1, px + 2f, temSel);
            _bAquiFim.Por(Prox(cel ? 130f : 200f, alt), cel ? "AQUI" : "TERMINAR AQUI", false, temSel, px);

            // A published target is saved as a new one; an edited one replaces the old save.
            string txtPronto = _alvoPublicado ? "SALVAR COMO OUTRO"
                : _editar ? "PRONTO (TROCA O ANTIGO)" : "PRONTO";
            if (!cel)
            {
                // PARTIDA INTEIRA is enabled only when the cut is not already whole and the
                // recording is not itself a clip. It then pushes PRONTO to a new row. On phone it
                // is hidden, so PRONTO shares the TERMINA row.
                _bInteira.Por(new Rect(P.xMax - 20f - 220f * esc, y, 220f * esc, alt),
                             "PARTIDA INTEIRA", false, !_inteira && !g.EhTrecho, px);
                y += alt + 8f;
            }
            else _bInteira.Esconder();

            // PRONTO grows to 290 for its longer labels. DESFAZER sits 8 to its left and is
            // enabled only when the undo stack has entries.
            float largPronto = (_alvoPublicado || _editar ? 290f : 150f) * esc;
            Rect rPronto = new Rect(P.xMax - 20f - largPronto, y, largPronto, alt);
            Rect rDesfazer = new Rect(rPronto.x - 8f - 150f * esc, y, 150f * esc, alt);
            _bPronto.Por(rPronto, txtPronto, true, true, px);
            _bDesfazer.Por(rDesfazer, "DESFAZER", false, _pilha.Count > 0, px);

            if (!cel)
            {
                x = P.x + 20f;
                _rotNome.Por(Prox(70f, alt), "NOME", px - 1f, Ui.CorApagado);
                // The name field fills the room up to DESFAZER minus 270*esc, which is the 130 of
                // ASSISTIR plus the 140 of MAIS, and the gaps. It is never narrower than 160.
                float nomeLarg = Mathf.Max(160f, rDesfazer.x - 16f - x - 270f * esc - 16f);
                _nome.Por(new Rect(x, y, nomeLarg, alt), true, px + 1f);
                x += nomeLarg + 8f;
                _bAssistir.Por(Prox(130f, alt), "ASSISTIR", false, cs.Count > 0, px);
                // MAIS is shown pressed while the extra rows are open.
                _bMais.Por(Prox(140f, alt), "MAIS", soLupa, true, px);
            }
            else { _rotNome.Esconder(); _nome.Esconder(); _bMais.Esconder(); }

            y += alt + 8f;
            if (soLupa)
            {
                // DesenharMais returns the y below its last row, and the hint row goes there.
                y = DesenharMais(g, P, y, alt, px, esc);
            }
            else EsconderMais();

            // A border warning lasts until _avisoBordaAte in unscaled time and replaces the normal
            // hint text while it lasts.
            bool temAvisoBorda = _avisoBorda != null && Time.unscaledTime < _avisoBordaAte;
            string txtDica = temAvisoBorda ? "<color=#ffd166>" + _avisoBorda + "</color>"
                : "<color=#aab6cc>" + (cel
                    ? "Ande com a barra de baixo e toque em AQUI, arraste [ e ] ou digite o tempo."
                    : "Ande com a barra de baixo e aperte COMEÇAR AQUI / TERMINAR AQUI, arraste [ e ] ou digite o tempo.") + "</color>";
            string txtEd = _alvoPublicado
                ? "Já está na Comunidade: o publicado fica igual."
                : _editar
                    ? "O de antes (" + Gravacao.Relogio(Trecho.DuracaoDosCortes(_cortesDoAlvo)) +
                      ") fica guardado 7 dias (DESFAZER traz)."
                    : null;
            // The edit note appears only on desktop and is at most 460*esc wide or 34% of the
            // panel. largDez makes room for an undo button beside a live warning when there is
            // something to undo.
            float largEd = txtEd != null && !cel ? Mathf.Min(460f * esc, lar * 0.34f) : 0f;
            float largDez = temAvisoBorda && _pilha.Count > 0 ? 130f * esc : 0f;
            // When the hint row was dropped to fit the panel, the border warning moves to the
            // toast. This happens only if no other toast is still showing.
            if (!dicaLonge & temAvisoBorda)
            {
                if (string.IsNullOrEmpty(_aviso) || Time.unscaledTime >= _avisoAte)
                {
                    _aviso = _avisoBorda;
                    _avisoAte = _avisoBordaAte;
                }
            }
            if (dicaLonge)
            {
                float yd = y;
                // The hint takes whatever width is left after the undo button and the edit note.
                // The extra 8 gap is subtracted only when the button is shown.
                _dica.Por(new Rect(P.x + 20f, yd, lar - 40f - largEd - largDez - (largDez > 0f ? 8f : 0f), 30f),
                         txtDica, cel ? 17f : 15f, Color.white);
                if (largDez > 0f)
                    _bDesfazerAviso.Por(new Rect(P.x + 20f + (lar - 40f - largEd - largDez), yd, largDez, 30f),
                                       "DESFAZER", false, true, px - 3f);
                else _bDesfazerAviso.Esconder();
                if (largEd > 0f)
                    _linhaEditar.Por(new Rect(P.xMax - 20f - largEd, yd, largEd, 30f),
                                    "<color=#9aa0ad>" + txtEd + "</color>", 13f, Color.white, TextAlignmentOptions.MidlineRight);
                else _linhaEditar.Esconder();
            }
            else { _dica.Esconder(); _bDesfazerAviso.Esconder(); _linhaEditar.Esconder(); }
            DesenharToast(W, P.y - 60f);
        }
        /// <summary>
        /// The single _erroCampo frame is drawn 3 units outside the erroneous field. It is hidden
        /// only when no field is in error, so the other field's call does not hide the frame drawn
        /// for the first.
        /// </summary>
        private static void DesenharCampo(CampoTexto c, Rect r, bool erro, float px, bool visivel)
        {
            if (!visivel)
            {
                c.Esconder();
                return;
            }
            if (erro) _erroCampo.Por(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f),
                                    new Color(1f, 0.3f, 0.3f, 0.95f));
            else if (_campoErro < 0) _erroCampo.Esconder();
            c.Por(r, true, px);
        }
        /// <summary>
        /// Hides every widget of the extra rows. The chips are left out because DesenharAjustar
        /// decides their state itself.
        /// </summary>
        private static void EsconderMais()
        {
            foreach (Rotulo r in _rotulosMais) r.Esconder();
            foreach (Botao b in new Botao[] { _bOutro, _bTirar, _bGravar, _bEditarCamera, _bPodeMexer,
                _bComoEuVi, _bCapaAuto, _bCapaTela, _bEnquadrar, _bFalaAnt, _bFalaProx,
                _bImpostor, _bComoOutro }) b.Esconder();
            _capaMold.Esconder(); _capaImg.Esconder(); _capaSem.Esconder();
            _falaTxt.Esconder(); _impTxt.Esconder(); _outroTxt.Esconder(); _quemMaisTxt.Esconder();
        }
        /// <summary>
        /// Each row has a 124*esc label at the left, with controls starting at rx, 130*esc in.
        /// Returns y after the last row plus 30 extra.
        /// </summary>
        private static float DesenharMais(Gravacao g, Rect P, float y0, float alt, float px, float esc)
        {
            float y = y0;
            float rx = P.x + 20f + 130f * esc;
            float x = P.x + 20f;
            Rect Prox(float larg)
            {
                Rect r = new Rect(x, y, larg * esc, alt);
                x += larg * esc + 8f;
                return r;
            }
            // Linha de CORTES.
            _rotulosMais[0].Por(new Rect(x, y, 124f * esc, alt), "<color=#9aa0ad>CORTES</color>", px - 2f, Color.white);
            x = rx;
            for (int i = 0; i < 8; i++)
            {
                if (i >= _cortes.Count) _bChip[i].Esconder();
                else _bChip[i].Por(Prox(48f), (i + 1).ToString(CultureInfo.InvariantCulture), i == _sel, true, px + 2f);
            }
            // Adding a cut is limited to 8, the size of the chip pool, and is disabled for the
            // whole match. Removing a cut needs at least two.
            _bOutro.Por(Prox(200f), "+ OUTRO CORTE", false, !_inteira && _cortes.Count < 8, px);
            _bTirar.Por(Prox(230f), "TIRAR ESTE CORTE", false, _cortes.Count > 1, px);
            y += alt + 8f;

            // Linha de CÂMERA.
            x = P.x + 20f;
            _rotulosMais[1].Por(new Rect(x, y, 124f * esc, alt), "<color=#9aa0ad>CÂMERA</color>", px - 2f, Color.white);
            x = rx;
            _bGravar.Por(Prox(290f), "GRAVAR O QUE EU VEJO", false, _cortes.Count > 0, px);
            // EDITAR CÂMERA is shown pressed when ChavesNosCortes reports keys in the cuts.
            _bEditarCamera.Por(Prox(220f), "EDITAR CÂMERA", ChavesNosCortes() > 0, _cortes.Count > 0, px);
            x += 16f * esc;
            bool temCam = TemCamera();
            const string txtQuem = "<color=#ffd166>Quem assistir:</color>";
            _quemMaisTxt.Por(new Rect(x, y, 160f * esc, alt), txtQuem, px - 2f, Color.white, TextAlignmentOptions.MidlineRight);
            x += 168f * esc;
            // PODE MEXER shows as chosen when the view is unlocked or there is no camera. VÊ COMO
            // EU VI is enabled only with a camera.
            _bPodeMexer.Por(Prox(170f), "PODE MEXER", !_travar || !temCam, true, px - 1f);
            Rect rVi = Prox(200f);
            _bComoEuVi.Por(rVi, "VÊ COMO EU VI", _travar && temCam, temCam, px - 1f);
            y += alt + 8f;
            // Dica do botão que está cinza: passar o ponteiro em cima mostra o aviso.
            if (!temCam && rVi.Contains(_c.MouseAqui) && Toque.TemPonteiro)
                AvisoBorda("Grave ou edite a câmera primeiro.", 1.5f);

            // Linha de CAPA.
            x = P.x + 20f;
            _rotulosMais[2].Por(new Rect(x, y, 124f * esc, alt), "<color=#9aa0ad>CAPA</color>", px - 2f, Color.white);
            x = rx;
            // The cover preview is 16:9 at row height; alt=44 gives about 78 wide.
            Rect rImg = new Rect(x, y, alt * 16f / 9f, alt);
            _capaMold.Por(new Rect(rImg.x - 1f, rImg.y - 1f, rImg.width + 2f, rImg.height + 2f),
                         new Color(1f, 1f, 1f, 0.2f));
            _capaImg.Por(rImg, _capaTex);
            if (_capaTex == null)
                _capaSem.Por(rImg, "<color=#9aa0ad>sem capa</color>", 13f, Color.white, TextAlignmentOptions.Center);
            else _capaSem.Esconder();
            x = rImg.xMax + 10f;
            _bCapaAuto.Por(Prox(170f), "AUTOMÁTICA", false, _cortes.Count > 0, px);
            _bCapaTela.Por(Prox(210f), "A TELA DE AGORA", false, true, px);
            _bEnquadrar.Por(Prox(160f), "ENQUADRAR", false, true, px);
            x += 12f * esc;
            List<Ato> falas = FalasDoClipe();
            // Both arrows need lines in the clip and an existing raw cover.
            bool temFalas = falas.Count > 0 && _capaCrua != null;
            _bFalaAnt.Por(Prox(48f), GlifoNativo('◀', "<"), false, temFalas, px);
            // The line text leaves 56*esc at the right for the ▶ button and is at least 120 wide.
            float largFala = Mathf.Max(120f, P.xMax - 20f - 56f * esc - x);
            // The messages are checked in order: no raw cover, then no lines, then no highlight,
            // then the chosen line with the speaker's name cut to 16 and the text cut to 60.
            string falaTxt = _capaCrua == null && falas.Count > 0
                ? "<color=#9aa0ad>Pra pôr uma fala, escolha AUTOMÁTICA ou A TELA DE AGORA primeiro.</color>"
                : falas.Count == 0
                    ? "<color=#9aa0ad>Fala na capa: ninguém falou no chat neste corte.</color>"
                    : _destaque == null
                        ? "<color=#9aa0ad>Fala na capa:</color> Nenhuma"
                        : "<color=#9aa0ad>Fala na capa:</color> <b>" + Textos.Limpo(g.NomeDe(_destaque.A), 16) +
                          ":</b> " + Textos.Limpo(_destaque.Texto, 60);
            _falaTxt.Por(new Rect(x, y, largFala, alt), falaTxt,
                        15f, Color.white);
            x += largFala + 8f;
            _bFalaProx.Por(new Rect(x, y, 48f * esc, alt), GlifoNativo('▶', ">"), false, temFalas, px);
            y += alt + 8f;

            // Linha de NOMES.
            x = P.x + 20f;
            _rotulosMais[3].Por(new Rect(x, y, 124f * esc, alt), "<color=#9aa0ad>NOMES</color>", px - 2f, Color.white);
            x = rx;
            _bImpostor.Por(Prox(390f), "MOSTRAR QUEM É IMPOSTOR: " + (_nomesVermelhos ? "SIM" : "NÃO"), _nomesVermelhos, true, px);
            _impTxt.Por(new Rect(x, y, P.xMax - 20f - x, alt),
                       "<color=#9aa0ad>" + (_nomesVermelhos ? "quem assistir vê o nome vermelho" : "quem assistir não vê quem é impostor") + "</color>",
                       15f, Color.white);
            y += alt + 8f;

            // Saída para mexer numa partida só pra criar uma NOVA (não mexe na que já está salva).
            x = rx;
            _bComoOutro.Por(Prox(260f), "SALVAR COMO OUTRO", false, _cortes.Count > 0, px);
            Rect rOutro = new Rect(x, y, P.xMax - 20f - x, alt);
            _outroTxt.Por(rOutro, "<color=#9aa0ad>guarda estas bordas num salvo novo e deixa o de antes como estava</color>",
                         15f, Color.white);
            y += alt + 8f + 30f;
            return y;
        }
        /// <summary>
        /// The bar L is 40 high and starts 30 below the area top; the handle tabs, 28 high, sit in
        /// that strip. _lupaR is set before any XNaLupaPreso call, since that method maps into it.
        /// </summary>
        private static void DesenharLupa(Gravacao g, Rect area, bool cel)
        {
            List<float[]> orig = Origem;
            Rect L = new Rect(area.x, area.y + 30f, area.width, 40f);
            _lupaR = L;
            _lupaFundo.Por(L, new Color(1f, 1f, 1f, 0.07f));

            // Outros cortes em tom mais apagado; o escolhido em destaque claro.
            for (int i = 0; i < 8; i++)
            {
                // The selected cut is drawn separately. Other cuts narrower than 1 unit on the bar
                // are hidden rather than drawn as slivers.
                if (i >= _cortes.Count || i == _sel) { _lupaOutro[i].Esconder(); continue; }
                float a = XNaLupaPreso(_cortes[i][0]);
                float b = XNaLupaPreso(_cortes[i][1]);
                if (b - a < 1f) { _lupaOutro[i].Esconder(); continue; }
                _lupaOutro[i].Por(new Rect(a, L.y, b - a, L.height), new Color(1f, 1f, 1f, 0.14f));
            }
            bool temSel = _sel >= 0 && _sel < _cortes.Count;
            if (temSel)
            {
                float a = XNaLupaPreso(_cortes[_sel][0]);
                float b = XNaLupaPreso(_cortes[_sel][1]);
                // The selected band is at least 1 wide, so a zero-length cut stays visible.
                _lupaFaixa.Por(new Rect(a, L.y, Mathf.Max(1f, b - a), L.height),
                              new Color(0.30f, 0.90f, 0.78f, 0.35f));
            }
            else _lupaFaixa.Esconder();

            // Marcas de evento dentro da lupa.
            int ev = 0;
            // At most MAX_EVENTOS_LUPA marks are drawn. A negative x from XNaLupa is skipped. Type
            // 0 is full height and the others 60%. Unused mark slots are hidden after the loop.
            foreach (KeyValuePair<float, int> m in _eventosLupa)
            {
                if (ev >= MAX_EVENTOS_LUPA) break;
                float x = XNaLupa(m.Key);
                if (x < 0f) continue;
                float altE = m.Value == 0 ? L.height : L.height * 0.6f;
                _lupaEv[ev++].Por(new Rect(x - 1.5f, L.y + (L.height - altE) / 2f, 3f, altE), COR_EV[m.Value]);
            }
            for (int i = ev; i < MAX_EVENTOS_LUPA; i++) _lupaEv[i].Esconder();

            // Agulha: onde o trecho que está tocando está.
            float agX = XNaLupa(Tocador.T);
            // The needle shows only when XNaLupa gives a non-negative x.
            if (agX >= 0f)
                _lupaAgulha.Por(new Rect(agX - 1.5f, L.y - 4f, 3f, L.height + 8f), new Color(1f, 0.32f, 0.36f, 1f));
            else _lupaAgulha.Esconder();

            // Pegadores do corte escolhido: barra, aba e área de toque.
            float larg = cel ? 30f : 20f;
            // k=0 is the start handle, with its tab left of its line; k=1 is the end, with its tab
            // to the right, so the two tabs do not overlap on a short cut. The hit area pads the
            // tab by 8 on each side and reaches down past the bar. Without a selection, _pegaR is
            // reset so no area remains from an earlier call.
            for (int k = 0; k < 2; k++)
            {
                if (!temSel)
                {
                    _pegaBarra[k].Esconder(); _pegaAba[k].Esconder(); _pegaTxt[k].Esconder();
                    _pegaR[k] = default(Rect);
                    continue;
                }
                float px = XNaLupaPreso(_cortes[_sel][k]);
                bool ativo = _arrastoPega == k;
                Color cor = ativo ? Color.white
                    : k == 0 ? new Color(0.35f, 0.95f, 0.6f, 1f) : new Color(1f, 0.7f, 0.3f, 1f);
                Rect r = new Rect(px - (k == 0 ? larg : 0f), area.y, larg, 28f);
                Rect area2 = new Rect(r.x - 8f, r.y - 4f, r.width + 16f, L.yMax - r.y + 8f);
                if (cel)
                {
                    // On phone a narrow hit area is widened to Toque.Alvo divided by _c.E, keeping
                    // it centred on the tab.
                    float alvo = Toque.Alvo / Mathf.Max(0.0001f, _c.E);
                    if (area2.width < alvo) { area2.x -= (alvo - area2.width) / 2f; area2.width = alvo; }
                }
                // Hovering lightens the handle 40% toward white, only with a pointer and not while
                // that handle is being dragged.
                if (area2.Contains(_c.MouseAqui) && !ativo && Toque.TemPonteiro)
                    cor = Color.Lerp(cor, Color.white, 0.4f);
                _pegaBarra[k].Por(new Rect(px - 1.5f, area.y + 24f, 3f, L.yMax - area.y - 20f), cor);
                _pegaAba[k].Por(r, cor);
                _pegaTxt[k].Por(r, k == 0 ? "[" : "]", 20f, new Color(0.05f, 0.07f, 0.12f, 1f), TextAlignmentOptions.Center);
                _pegaR[k] = area2;
            }

            // Tempos das pontas e o do corte escolhido, embaixo dos pegadores.
            float yt = L.yMax + 2f;
            // Slots 0 and 3 show the window ends. Slots 1 and 2 sit just left of the start handle
            // and just right of the end handle.
            _lupaTempo[0].Por(new Rect(L.x, yt, 120f, 24f), "<color=#8a90a0>" + Gravacao.Relogio(_lupaIni) + "</color>", 15f, Color.white);
            _lupaTempo[3].Por(new Rect(L.xMax - 120f, yt, 120f, 24f), "<color=#8a90a0>" + Gravacao.Relogio(_lupaFim) + "</color>",
                             15f, Color.white, TextAlignmentOptions.MidlineRight);
            if (temSel)
            {
                float a = XNaLupaPreso(_cortes[_sel][0]), b = XNaLupaPreso(_cortes[_sel][1]);
                _lupaTempo[1].Por(new Rect(a - 110f, yt, 104f, 24f), RelD(_cortes[_sel][0]), 16f, new Color(0.55f, 1f, 0.7f, 1f), TextAlignmentOptions.MidlineRight);
                _lupaTempo[2].Por(new Rect(b + 6f, yt, 104f, 24f), RelD(_cortes[_sel][1]), 16f, new Color(1f, 0.78f, 0.45f, 1f));
            }
            else { _lupaTempo[1].Esconder(); _lupaTempo[2].Esconder(); }

            // Arrastando: mostra em que tempo solta e, se a borda grudou em algo, onde.
            if (_arrastoPega >= 0 && _arrastoComecou && temSel)
            {
                // The balloon is 240 wide, centred on the dragged handle and clamped inside the
                // area. It turns gold when the edge snapped to something.
                float bx = _cortes[_sel][_arrastoPega];
                float px = XNaLupaPreso(bx);
                string txt = RelD(bx) + (_grudouEm != null ? " · grudou na " + _grudouEm : "");
                Rect bal = new Rect(Mathf.Clamp(px - 120f, area.x, area.xMax - 240f), area.y - 36f, 240f, 30f);
                _balaoFundo.Por(bal, new Color(0.05f, 0.07f, 0.12f, 0.96f));
                _balao.Por(bal, txt, 17f, _grudouEm != null ? new Color(1f, 0.85f, 0.4f, 1f) : Color.white, TextAlignmentOptions.Center);
            }
            else { _balaoFundo.Esconder(); _balao.Esconder(); }
        }
        /// <summary>
        /// The time goes through NoClipe, then becomes a fraction of the window from _lupaIni to
        /// _lupaFim, clamped to 0..1 so outside times stick to the ends. The 0.001 floor avoids
        /// dividing by zero on an empty window. Example: window 10–30 and a clip time of 25 give
        /// f=0.75.
        /// </summary>
        private static float XNaLupaPreso(float t)
        {
            float f = Mathf.Clamp01((TextosDoSalvar.NoClipe(Origem, t) - _lupaIni) / Mathf.Max(0.001f, _lupaFim - _lupaIni));
            return _lupaR.x + f * _lupaR.width;
        }
    }
}
