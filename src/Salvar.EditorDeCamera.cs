/*
 * Drives the per-frame input of the save flow: the camera editor, where camera points (_chaves)
 * sit on a timeline built from the editor cuts, and the trim lupa, a zoomed timeline whose two
 * handles drag the selected cut's edges. Update sends Esc down a fixed priority chain and then
 * hands the frame to the handler for the current Etapa. Tick runs the frame work that needs no
 * input, such as applying publish results and opening AJUSTAR. Times move between recording time
 * and clip time through ParaClipe/DoClipe, where a negative clip time means outside every cut.
 * Every edit to the points first pushes a CopiaDasChaves snapshot with EmpilharDesfazer so
 * DESFAZER can restore it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using BepInEx.Logging;
using UnityEngine;
using InnerNet;
using BepInEx;

namespace PribeTia
{
    public static partial class Salvar
    {
        private static void PularNoClipeEditor(float delta)  // salta delta segundos dentro dos cortes do editor
        {
            // With no cuts there is no clip timeline to move along, so the jump is ignored.
            List<float[]> cortes = _cortesEditor; if (cortes.Count == 0) { return; }
            // A time outside the cuts counts as clip time 0. Example: cuts total 30 s and the
            // player is at clip 28 s; +5 clamps to 30, the end of the last cut, and DoClipe maps
            // that back to recording time.
            float t = Mathf.Clamp(Mathf.Max(0f, Direcao.ParaClipe(cortes, Tocador.T)) + delta, 0f, Trecho.DuracaoDosCortes(cortes));
            Tocador.Pular(Direcao.DoClipe(cortes, t));
        }

        /// <summary>
        /// Turns a pixel x on the editor timeline into recording time through the clip timeline.
        /// </summary>
        private static float TempoDaLinhaDoEditor(float x)
        {
            List<float[]> cortes = _cortesEditor;
            // If there are no cuts or the line has no width yet (not laid out), the current player
            // time is returned, so a drag leaves the point where it is.
            if (cortes.Count == 0 || _eLinhaR.width <= 0f) { return Tocador.T; }
            // Example: line at x=100 with width 400, and the mouse at 300, gives 0.5; with 20 s of
            // cuts that is clip 10 s. A mouse past either end clamps to 0 or 1.
            float fracao = Mathf.Clamp01((x - _eLinhaR.x) / _eLinhaR.width);
            return Direcao.DoClipe(cortes, fracao * Trecho.DuracaoDosCortes(cortes));
        }

        /// <summary>O ponto da linha do editor mais perto do mouse (até 10px), ou null.</summary>
        private static ChaveDeCamera PontoNoMouse(Vector2 mouse)
        {
            Rect linha = _eLinhaR;
            // The pointer must lie within 8 px above or below the line; only the horizontal
            // distance picks the point.
            if (linha.width <= 0f || mouse.y < linha.y - 8f || mouse.y > linha.yMax + 8f) { return null; }
            List<float[]> cortes = _cortesEditor;
            float duracao = Trecho.DuracaoDosCortes(cortes);
            float melhor = 10f;
            ChaveDeCamera achado = null;
            // Checked before the loop because the pixel position below divides by the duration.
            if (duracao <= 0f) { return null; }
            foreach (ChaveDeCamera c in _chaves)
            {
                float noClipe = Direcao.ParaClipe(cortes, c.T);
                // Points whose time falls outside every cut have no place on the line and cannot
                // be picked.
                if (noClipe < 0f) { continue; }
                float dist = Mathf.Abs(linha.x + linha.width * noClipe / duracao - mouse.x);
                // Uses <=, so when two points are the same distance away, the later one in the
                // list wins. Example: a point at clip 5 s of 20 s on a 400 px line starting at 100
                // sits at x=200; a mouse at 207 is 7 px away and is picked.
                if (dist <= melhor) { melhor = dist; achado = c; }
            }
            return achado;
        }

        /// <summary>
        /// Runs each frame in Etapa.Camera: keyboard shortcuts (only when no text field is
        /// focused), then any point drag, then clicks, then the free camera update.
        /// </summary>
        private static void UpdateEditor(Gravacao g)
        {
            Vector2 mouse = _c.MouseAqui;
            if (!Teclado.Digitando)
            {
                if (Entrada.Tecla(KeyCode.Space)) { AlternarPlayEditor(); }
                if (Entrada.Tecla(KeyCode.LeftArrow)) { PularNoClipeEditor(-5f); }
                if (Entrada.Tecla(KeyCode.RightArrow)) { PularNoClipeEditor(5f); }
                if (Entrada.Tecla(KeyCode.Comma)) { IrParaPonto(-1); }
                if (Entrada.Tecla(KeyCode.Period)) { IrParaPonto(1); }
            }
            // While a point is held, the frame does nothing else. Releasing the button ends the
            // drag through SoltarPonto.
            if (_arrastoPonto != null)
            {
                if (Entrada.Segurando)
                {
                    // The 4 px threshold lets a plain click select a point without moving it. Once
                    // passed, _moveuPonto stays true until release, even if the pointer comes
                    // back.
                    if (Mathf.Abs(mouse.x - _arrastoMouseX) > 4f) { _moveuPonto = true; }
                    if (_moveuPonto) { _arrastoPonto.T = TempoDaLinhaDoEditor(mouse.x); }
                }
                else { SoltarPonto(); }
                return;
            }
            if (Entrada.Clique)
            {
                if (CliqueNoEditor(g, mouse)) { return; }
                // A click that the editor UI did not take can pick a player in the world. This
                // only changes who the new point targets when the mode is not 0.
                if (!MouseNaInterface() && Olhos.CliqueNoMundo() && Olhos.Selecionado >= 0 && _modoNovo != 0)
                {
                    _quem = Olhos.Selecionado;
                    AplicarSeletores("clicou em " + Diretor.NomeDe(_quem));
                }
            }
            // Olhos.Update runs every frame; any exception is reported and not rethrown, so one
            // bad frame does not stop the editor.
            try { Olhos.Update(); }
            catch (Exception e) { Plugin.Avisar("[diretor] câmera no editor: " + e.Message); }
            // The preview gives the camera to the author mode. If anything takes that away, the
            // preview is ended so its state stays consistent.
            if (_previaDirecao && !Olhos.CameraDoAutor) { PararPreviaDirecao("mexeu na câmera"); }
        }

        /// <summary>
        /// Returns true when the click was used by the editor. The order of the checks sets which
        /// control wins.
        /// </summary>
        private static bool CliqueNoEditor(Gravacao g, Vector2 mouse)
        {
            if (_eBPlay.Clicou()) { AlternarPlayEditor(); return true; }
            if (_eBPrevia.Clicou())
            {
                if (_previaDirecao)
                {
                    PararPreviaDirecao("botão PRÉVIA");
                    if (Tocador.Tocando) { Tocador.AlternarPlay(); }
                }
                else { LigarPreviaDirecao(); }
                return true;
            }
            if (_eBAdd.Clicou()) { AdicionarPonto(); return true; }
            // Point buttons only act while the selected point is still in the list, since undo,
            // delete or the automatic director can remove it.
            if (_selPonto != null && _chaves.Contains(_selPonto))
            {
                if (_eBAtualizar.Clicou()) { AtualizarPonto(); return true; }
                if (_eBApagar.Clicou()) { ApagarPonto(); return true; }
                if (_eBChegada.Clicou()) { TrocarChegada(); return true; }
                if (_eBHud.Clicou()) { TrocarHud(); return true; }
            }
            if (_eBDesfazer.Clicou()) { DesfazerPontos(); return true; }
            if (_eBAuto.Clicou()) { DiretorAutomatico(g); return true; }
            // Cycles the new-point mode 0→1→2→0 and applies it to the camera right away.
            if (_eBModo.Clicou()) { _modoNovo = (_modoNovo + 1) % 3; AplicarSeletores("modo do ponto novo"); return true; }
            if (_eBQuemAnt.Clicou()) { TrocarQuem(-1); return true; }
            if (_eBQuemProx.Clicou()) { TrocarQuem(1); return true; }
            if (_eBPronto.Clicou()) { SairDoEditorDeCamera("PRONTO"); return true; }
            Rect linha = _eLinhaR;
            // The timeline hitbox is 8 px larger than the line on every side, matching
            // PontoNoMouse.
            if (linha.width > 0f && mouse.x >= linha.x - 8f && mouse.x <= linha.xMax + 8f && mouse.y >= linha.y - 8f && mouse.y <= linha.yMax + 8f)
            {
                ChaveDeCamera ponto = PontoNoMouse(mouse);
                if (ponto != null)
                {
                    PararPreviaDirecao("pegou um ponto");
                    // The snapshot is taken when the point is grabbed; SoltarPonto only pushes it
                    // if the point actually moved.
                    _antesDoArrasto = CopiaDasChaves();
                    _arrastoPonto = ponto;
                    _arrastoTAntes = ponto.T;
                    _arrastoMouseX = mouse.x;
                    _moveuPonto = false;
                }
                else { Tocador.Pular(TempoDaLinhaDoEditor(mouse.x)); }
                return true;
            }
            // Clicks anywhere on the panel are used up, so they never reach world selection in
            // UpdateEditor.
            return _ePainelR.Contains(mouse);
        }

        /// <summary>
        /// Ends a point drag. A moved point is kept as a hand edit; an unmoved one is treated as a
        /// click that selects it.
        /// </summary>
        private static void SoltarPonto()
        {
            ChaveDeCamera p = _arrastoPonto;
            // Cleared before anything else, so the drag is over even if p is null.
            _arrastoPonto = null;
            if (p == null) { return; }
            if (_moveuPonto)
            {
                EmpilharDesfazer(_antesDoArrasto);
                // A point that was dragged is marked "mao" like every other hand edit.
                p.De = "mao";
                Direcao.Normalizar(_chaves);
                // Normalizar may remove the dragged point, so it stays selected only if it is
                // still in the list.
                _selPonto = _chaves.Contains(p) ? p : null;
                Diretor.MudouPontos();
                Tocador.Pular(p.T);
            }
            else
            {
                _selPonto = p;
                Tocador.Pular(p.T);
                Diretor.Mostrar(p);
                // Selecting a point copies its mode and target into the new-point selectors. A
                // target below 0 leaves _quem unchanged.
                _modoNovo = p.Modo;
                if (p.Alvo >= 0) { _quem = p.Alvo; }
            }
            _antesDoArrasto = null;
            _moveuPonto = false;
        }

        private static float TempoNaEdicao(float t)
        {
            // Clip time of t, with times outside the cuts counted as 0.
            return Mathf.Max(0f, Direcao.ParaClipe(_cortesEditor, t));
        }

        /// <summary>
        /// Steps to the next (dir&gt;0) or previous point. It takes the first match in list order,
        /// scanning forward or backward.
        /// </summary>
        private static void IrParaPonto(int dir)
        {
            float t = Tocador.T;
            ChaveDeCamera alvo = null;
            if (dir > 0)
            {
                foreach (ChaveDeCamera c in _chaves)
                {
                    // The 0.05 s margin keeps the point the player is standing on from being
                    // picked again.
                    if (c.T > t + 0.05f) { alvo = c; break; }
                }
            }
            else
            {
                for (int i = _chaves.Count - 1; i >= 0; i--)
                {
                    if (_chaves[i].T < t - 0.05f) { alvo = _chaves[i]; break; }
                }
            }
            if (alvo == null) { return; }
            PararPreviaDirecao("pulou pro ponto");
            _selPonto = alvo;
            Tocador.Pular(alvo.T);
            Diretor.Mostrar(alvo);
            _modoNovo = alvo.Modo;
            if (alvo.Alvo >= 0) { _quem = alvo.Alvo; }
        }

        private static void LigarPreviaDirecao()
        {
            // A preview needs at least one point; otherwise only a 4 s notice is shown.
            if (_chaves.Count == 0) { Aviso("Ponha um ponto (+ PONTO AQUI) ou use o DIRETOR AUTOMÁTICO.", 4f); return; }
            // The selection is cleared and Diretor gets the whole point list. The camera is set to
            // author mode and playback starts if it was paused.
            _selPonto = null;
            _previaDirecao = true;
            Diretor.DefinirPrevia(_chaves, "PRÉVIA DA DIREÇÃO no editor");
            Olhos.CameraDoAutor = true;
            if (!Tocador.Tocando) { AlternarPlayEditor(); }
        }

        private static void PararPreviaDirecao(string porque)
        {
            // Does nothing when no preview is running, so callers can call it without checking.
            if (!_previaDirecao) { return; }
            _previaDirecao = false;
            Diretor.DefinirPrevia(null, porque);
            if (Olhos.CameraDoAutor) { Olhos.CameraDoAutor = false; }
        }

        /// <summary>
        /// Applies _modoNovo and _quem to the live camera. Mode 1 views the player; mode 2 uses the
        /// free camera selecting and following the player; mode 0 uses the free camera with no
        /// follow. Modes 1 and 2 fall back to the free camera without follow when Palco.Achar finds
        /// no player for _quem.
        /// </summary>
        private static void AplicarSeletores(string porque)
        {
            PararPreviaDirecao(porque); // a prévia controla a câmera: mexer no seletor desliga
            try { bool replay = Palco.Achar(_quem) != null; if (_modoNovo == 1 && replay) Olhos.VerJogador(_quem); else { Olhos.CameraLivre(); if (_modoNovo == 2 && replay) { Olhos.Selecionar(_quem); Olhos.Seguir = true; } else Olhos.Seguir = false; } }
            catch (Exception e) { Plugin.Avisar("[diretor] seletor do ponto: " + e.Message); }
        }

        private static void TrocarQuem(int dir)
        {
            // Steps _quem through Palco.Lista, wrapping at both ends.
            int n = Palco.Lista.Count;
            if (n == 0) { return; }
            // If _quem is not in the list, the step starts from index 0.
            int atual = 0;
            for (int i = 0; i < n; i++)
            {
                if (Palco.Lista[i].Id == _quem) { atual = i; break; }
            }
            // The double modulo keeps negative steps in range. Example: n=5, atual=0, dir=-1 gives
            // ((-1%5)+5)%5 = 4, the last player.
            _quem = Palco.Lista[((atual + dir) % n + n) % n].Id;
            // Mode 0 would ignore the chosen player, so picking one switches to mode 1.
            if (_modoNovo == 0) { _modoNovo = 1; }
            AplicarSeletores("trocou pra " + Diretor.NomeDe(_quem));
        }

        private static void AdicionarPonto()
        {
            PararPreviaDirecao("ponto novo");
            float t = Tocador.T;
            // A point must fall inside a cut; otherwise it could not appear on the clip timeline.
            if (Direcao.ParaClipe(_cortesEditor, t) < 0f)
            {
                Aviso("Ande pra dentro de um corte antes de pôr o ponto.", 4f);
                return;
            }
            // Capped at 256 points. The refused add pushes no undo snapshot.
            if (_chaves.Count >= 256) { Aviso("Chegou em " + 256 + " pontos — apague algum.", 4f); return; }
            EmpilharDesfazer(CopiaDasChaves());
            ChaveDeCamera p = Diretor.Capturar(t, _modoNovo, _quem);
            // Ponto já marcado quase no mesmo tempo: o novo assume o lugar — herda a chegada dele, e o antigo sai.
            ChaveDeCamera velho = null;
            foreach (ChaveDeCamera c in _chaves)
            {
                // Points closer than 0.05 s count as the same moment. The first such point in the
                // list is replaced.
                if (Mathf.Abs(c.T - t) < 0.05f) { velho = c; break; }
            }
            if (velho != null) { p.Chegada = velho.Chegada; _chaves.Remove(velho); }
            // The new point is added, the list normalized and the new point selected; Diretor is
            // then told that the points changed.
            _chaves.Add(p); Direcao.Normalizar(_chaves); _selPonto = p;
            Diretor.MudouPontos();
        }

        /// <summary>
        /// Only reachable from CliqueNoEditor while _selPonto is in the list, so _selPonto is not
        /// null here.
        /// </summary>
        private static void AtualizarPonto()
        {
            PararPreviaDirecao("atualizar ponto");
            EmpilharDesfazer(CopiaDasChaves());
            // Só o quadro / foco / zoom trocam — o TEMPO do ponto fica (um ponto novo é EM OUTRO t).
            ChaveDeCamera p = Diretor.Capturar(_selPonto.T, _modoNovo, _quem);
            // Every captured framing field is copied over, and the point is marked "mao" as a hand
            // edit.
            _selPonto.Modo = p.Modo; _selPonto.X = p.X; _selPonto.Y = p.Y; _selPonto.Zoom = p.Zoom; _selPonto.Alvo = p.Alvo; _selPonto.Hud = p.Hud; _selPonto.De = "mao";
            Diretor.MudouPontos();
        }

        private static void ApagarPonto()
        {
            EmpilharDesfazer(CopiaDasChaves());
            // Also only reachable with a valid selection. The selection is dropped with the point.
            _chaves.Remove(_selPonto); _selPonto = null; Diretor.MudouPontos();
        }

        private static void TrocarChegada()
        {
            EmpilharDesfazer(CopiaDasChaves());
            // Chegada cycles 0→1→2→0.
            _selPonto.Chegada = (_selPonto.Chegada + 1) % 3; _selPonto.De = "mao"; Diretor.MudouPontos();
        }

        private static void TrocarHud()
        {
            EmpilharDesfazer(CopiaDasChaves());
            _selPonto.Hud = !_selPonto.Hud; _selPonto.De = "mao";
            // Se a câmera está na visão do alvo do ponto, o HUD troca na hora.
            if (!Olhos.Livre && Olhos.Pov == _selPonto.Alvo) HudPessoa.Ligado = _selPonto.Hud;
            Diretor.MudouPontos();
        }

        /// <summary>
        /// Undo is last in, first out: the newest snapshot is popped and replaces the contents of
        /// _chaves in place.
        /// </summary>
        private static void DesfazerPontos()
        {
            // An empty stack only shows a notice and leaves the preview running.
            if (_desfazerPontos.Count == 0) { Aviso("Nada pra desfazer.", 4f); return; }
            PararPreviaDirecao("desfazer");
            List<ChaveDeCamera> fotografia = _desfazerPontos[_desfazerPontos.Count - 1];
            // The selection is cleared because the restored list may not contain the selected
            // object.
            _desfazerPontos.RemoveAt(_desfazerPontos.Count - 1); _chaves.Clear(); _chaves.AddRange(fotografia); _selPonto = null;
            Diretor.MudouPontos();
        }

        /// <summary>
        /// O DIRETOR AUTOMÁTICO: monta pontos de câmera sozinho pros cortes do editor
        /// e mescla com os que já existem. DESFAZER volta.
        /// </summary>
        private static void DiretorAutomatico(Gravacao g)
        {
            PararPreviaDirecao("diretor automático");
            string pedido;
            List<ChaveDeCamera> novos;
            // The current HUD state is passed in and the request text comes back in pedido for the
            // log.
            try { novos = Direcao.Automatico(g, _cortesEditor, HudPessoa.Ligado, out pedido); }
            catch (Exception e)
            {
                // On failure the points stay as they were and no undo snapshot is pushed.
                Plugin.Registro.LogWarning("[diretor] DIRETOR AUTOMÁTICO falhou: " + e);
                Aviso("O diretor automático falhou: " + e.Message, 4f);
                return;
            }
            if (novos.Count == 0) { Aviso("O diretor automático não achou o que dirigir.", 4f); return; }
            // The undo snapshot is pushed only after a non-empty result, so an empty or failed run
            // adds nothing to the stack.
            EmpilharDesfazer(CopiaDasChaves());
            List<ChaveDeCamera> final = Direcao.Mesclar(_chaves, novos, out int mantidos, out int descartados);
            _chaves.Clear(); _chaves.AddRange(final); _selPonto = null;
            Diretor.MudouPontos();
            // Counts shown: new points minus those the merge dropped, plus how many existing
            // points were kept.
            Aviso("Diretor automático: " + (novos.Count - descartados) + " ponto(s)" + (mantidos > 0 ? " · seus " + mantidos + " ficaram" : "") + " — PRÉVIA mostra, DESFAZER volta.", 6f);
            Plugin.Registro.LogInfo("[diretor] DIRETOR AUTOMÁTICO: " + pedido + " → " + _chaves.Count + " ponto(s)");
        }

        // EVENTOS DA LUPA: reconstruídos só quando a gravação muda; TipoDoEvento lê o nome deles.
        private static void EventosDaLupa(Gravacao g)
        {
            // The cache is keyed on the recording object's reference. A null recording is cached
            // too, leaving only the empty list.
            if (ReferenceEquals(_eventosDe, g)) { return; }
            _eventosDe = g;
            _eventosLupa.Clear();
            // The magnet times are rebuilt even for a null recording; any exception gives an empty
            // list.
            try { _ima = AlcasDoCorte.EventosDoIma(g); }
            catch { _ima = new List<float>(); }
            if (g == null) { return; }
            foreach (Ato ato in g.Atos)
            {
                // Times that are not finite are skipped everywhere below, since they could not be
                // placed or sorted.
                if (ato == null || !float.IsFinite(ato.T)) { continue; }
                // The int is the event type and indexes NOME_EV: 0 Morte, 1 ReuniaoOn/ReuniaoOff,
                // 2 sabotage or system, 3 Dutos, 4 Marcadores, 5 Ejetado.
                if (ato.Tipo == TipoAto.Morte) { _eventosLupa.Add(new KeyValuePair<float, int>(ato.T, 0)); }
                else if (ato.Tipo == TipoAto.ReuniaoOn || ato.Tipo == TipoAto.ReuniaoOff) { _eventosLupa.Add(new KeyValuePair<float, int>(ato.T, 1)); }
                else if (ato.Tipo == TipoAto.Ejetado) { _eventosLupa.Add(new KeyValuePair<float, int>(ato.T, 5)); }
            }
            foreach (Ato sab in g.Sabotagens)
            {
                if (sab != null && float.IsFinite(sab.T)) { _eventosLupa.Add(new KeyValuePair<float, int>(sab.T, 2)); }
            }
            HashSet<string> ativos = new HashSet<string>(StringComparer.Ordinal);
            // Each Sistemas entry lists the names active at its time. An event is added only when
            // a name becomes active. Example: 10:[A], 12:[A,B], 15:[B], 20:[A,B] gives events at
            // 10, 12 and 20, because A was dropped at 15 and counts again at 20.
            foreach (KeyValuePair<float, string[]> par in g.Sistemas)
            {
                string[] agora = par.Value ?? new string[0];
                foreach (string s in agora)
                {
                    if (!string.IsNullOrEmpty(s) && ativos.Add(s)) { _eventosLupa.Add(new KeyValuePair<float, int>(par.Key, 2)); }
                }
                // Names missing from this entry are dropped, so their next appearance counts as
                // new.
                ativos.RemoveWhere(s => Array.IndexOf(agora, s) < 0);
            }
            foreach (Ato duto in g.Dutos)
            {
                if (duto != null && float.IsFinite(duto.T)) { _eventosLupa.Add(new KeyValuePair<float, int>(duto.T, 3)); }
            }
            foreach (Ato marca in g.Marcadores)
            {
                if (marca != null && float.IsFinite(marca.T)) { _eventosLupa.Add(new KeyValuePair<float, int>(marca.T, 4)); }
            }
            // Sorted by time so TipoDoEvento returns the earliest match.
            _eventosLupa.Sort((x, y) => x.Key.CompareTo(y.Key));
        }

        private static string TipoDoEvento(float t)
        {
            foreach (KeyValuePair<float, int> ev in _eventosLupa)
            {
                // 0.002 s tolerance: the time passed in is an event time taken from the magnet
                // snap, not a free pointer time.
                if (Mathf.Abs(ev.Key - t) < 0.002f) { return NOME_EV[ev.Value]; }
            }
            return "evento";
        }

        private static void JanelaDaLupa()
        {
            // The window is not moved while a handle is held, so the timeline does not shift under
            // the pointer.
            if (_arrastoPega >= 0 || _cortes.Count == 0) { return; }
            float[] corte = _cortes[Mathf.Clamp(_sel, 0, _cortes.Count - 1)];
            List<float[]> origem = Origem;
            float ini = TextosDoSalvar.NoClipe(origem, corte[0]);
            float fim = TextosDoSalvar.NoClipe(origem, corte[1]);
            // Margin on each side is half the cut length, but at least 5 s. Example: cut at clip
            // 20–30 s gives 15–35; cut 20–40 s gives 10–50.
            float margem = Mathf.Max(5f, (fim - ini) * 0.5f);
            float duracao = Trecho.DuracaoDosCortes(origem);
            _lupaIni = Mathf.Max(0f, ini - margem);
            _lupaFim = Mathf.Min(duracao, fim + margem);
            // The window is kept at least 1 s wide, so the divisions in XNaLupa and TempoNaLupa
            // stay bounded.
            if (_lupaFim - _lupaIni < 1f) { _lupaFim = _lupaIni + 1f; }
        }

        /// <summary>
        /// Returns the pixel x for recording time t, or -1 when the lupa has no width or t falls
        /// outside its window by more than 0.001 s.
        /// </summary>
        private static float XNaLupa(float t)
        {
            if (_lupaR.width <= 0f) { return -1f; }
            float noClipe = TextosDoSalvar.NoClipe(Origem, t);
            if (noClipe < _lupaIni - 0.001f || noClipe > _lupaFim + 0.001f) { return -1f; }
            return _lupaR.x + (noClipe - _lupaIni) / Mathf.Max(0.001f, _lupaFim - _lupaIni) * _lupaR.width;
        }

        private static float TempoNaLupa(float x)
        {
            // The width floor of 1 avoids dividing by zero before layout. The fraction is clamped,
            // so the result stays inside the window.
            float fracao = Mathf.Clamp01((x - _lupaR.x) / Mathf.Max(1f, _lupaR.width));
            return TextosDoSalvar.DoClipe(Origem, _lupaIni + fracao * (_lupaFim - _lupaIni));
        }

        private static bool DesceuAgora
        {
            // On touch devices a finger press counts as a click.
            get { return Toque.Celular ? Toque.Desceu : Entrada.Clique; }
        }

        /// <summary>
        /// Returns true when the lupa used the input. A drag in progress takes every frame until it
        /// ends.
        /// </summary>
        private static bool UpdateLupa(Gravacao g, Vector2 mouse)
        {
            if (_arrastoPega >= 0) { ContinuarArrastoDaPega(g, mouse); return true; }
            if (!DesceuAgora || _lupaR.width <= 0f) { return false; }
            // Index 0 is the start handle and 1 the end handle, matching corte[0] and corte[1].
            for (int i = 0; i < 2; i++)
            {
                if (_pegaR[i].width > 0f && _pegaR[i].Contains(mouse))
                {
                    _arrastoPega = i;
                    _arrastoComecou = false;
                    _arrastoX0 = mouse.x;
                    // The snapshot is taken at grab time; it goes on the undo stack only if the
                    // drag passes the threshold.
                    _fotoDoArrasto = Fotografia(i == 0 ? "arrastou o COMEÇA" : "arrastou o TERMINA");
                    _grudouEm = null;
                    return true;
                }
            }
            // The clickable strip reaches 26 px above the lupa, besides the lupa itself.
            Rect area = new Rect(_lupaR.x, _lupaR.y - 26f, _lupaR.width, _lupaR.height + 26f);
            if (area.Contains(mouse))
            {
                if (Tocador.Tocando) { Tocador.AlternarPlay(); }
                // Seeking pauses playback first, and the target time is snapped to a frame.
                Tocador.Pular(AlcasDoCorte.NoQuadro(g.T, TempoNaLupa(mouse.x), 0));
                return true;
            }
            return false;
        }

        /// <summary>
        /// A pega segurada: passado o limiar, a borda anda com o ponteiro (no quadro, grudando
        /// num evento perto, dentro do trecho de origem, meio segundo da outra borda e o teto) e o
        /// mundo vai junto; ao soltar, o passo entra na pilha do DESFAZER.
        /// </summary>
        private static void ContinuarArrastoDaPega(Gravacao g, Vector2 mouse)
        {
            // If the selected cut no longer exists, the drag is cancelled instead of writing to a
            // missing array.
            if (_sel < 0 || _sel >= _cortes.Count) { CancelarArrastoDaPega("corte sumiu"); return; }
            bool entrada = _arrastoPega == 0;
            float[] corte = _cortes[_sel];
            if (!Entrada.Segurando)
            {
                // A release before the threshold changes nothing and leaves no undo entry.
                if (_arrastoComecou)
                {
                    Tocador.SoltarArrasto(corte[_arrastoPega]);
                    if (_fotoDoArrasto != null)
                    {
                        _pilha.Add(_fotoDoArrasto);
                        // The undo stack is capped at MAX_PILHA by dropping the oldest entry.
                        if (_pilha.Count > MAX_PILHA) { _pilha.RemoveAt(0); }
                    }
                    if (_inteira) { SairDaInteira(); }
                    RefazerNome();
                    Plugin.Registro.LogInfo("[salvar] AJUSTAR: " + (entrada ? "COMEÇA" : "TERMINA") + " arrastado → "
                        + RelD(corte[0]) + "–" + RelD(corte[1]) + (_grudouEm != null ? " (grudou na " + _grudouEm + ")" : ""));
                }
                _arrastoPega = -1;
                _arrastoComecou = false;
                _fotoDoArrasto = null;
                _grudouEm = null;
                return;
            }
            if (!_arrastoComecou)
            {
                // The 12 dp finger tolerance is divided by the canvas scale _c.E, turning it into
                // the same units as mouse.x.
                float tolDedo = Toque.Dp(12f) / Mathf.Max(0.0001f, _c.E);
                if (!ArrastoDaLinha.PassouDoLimiar(mouse.x - _arrastoX0, Toque.Celular, tolDedo)) { return; }
                _arrastoComecou = true;
                Tocador.ComecarArrasto();
            }
            // The order matters: magnet snap first, then the origin limits and the other edge,
            // then the ceiling. The later limits can override a snap, so the final time always
            // respects them.
            float t = AlcasDoCorte.Prender(TempoNaLupa(mouse.x), entrada, g.T, _ima, XNaLupa, mouse.x, true, out float evento);
            // The snapped event's name is kept only for the log written on release.
            _grudouEm = evento >= 0f ? TipoDoEvento(evento) : null;
            AlcasDoCorte.LimitesNaOrigem(Origem, corte, out float min, out float max);
            t = AlcasDoCorte.Limitar(t, entrada, corte[entrada ? 1 : 0], min, max, g.T);
            t = AlcasDoCorte.PrenderNoTeto(_cortes, _sel, entrada, t, Teto);
            // corte is the same array as _cortes[_sel], so the edge is changed in place each frame
            // and the player follows it.
            corte[_arrastoPega] = t;
            Tocador.Arrastar(t);
        }

        /// <summary>
        /// Undoes a handle drag without an undo entry, putting both edges back from the grab-time
        /// snapshot.
        /// </summary>
        private static void CancelarArrastoDaPega(string porque)
        {
            if (_arrastoPega < 0) { return; }
            // Bounds are checked against both the snapshot and the live list, since either may
            // have fewer cuts than _sel.
            if (_fotoDoArrasto != null && _sel < _fotoDoArrasto.Cortes.Count && _sel < _cortes.Count)
            {
                float[] antes = _fotoDoArrasto.Cortes[_sel];
                _cortes[_sel][0] = antes[0];
                _cortes[_sel][1] = antes[1];
            }
            // The player drag is released only if it was started, the recording still exists and
            // _esquecendo is not set.
            if (_arrastoComecou && !_esquecendo && G != null)
            {
                try { Tocador.SoltarArrasto(_cortes[_sel][_arrastoPega]); }
                catch (Exception e) { Plugin.Avisar("[salvar] cancelar o arrasto: " + e.Message); }
            }
            _arrastoPega = -1;
            _arrastoComecou = false;
            _fotoDoArrasto = null;
            _grudouEm = null;
            Plugin.Registro.LogInfo("[salvar] arrasto da pega cancelado (" + porque + ")");
        }

        /// <summary>
        /// Per-frame work that needs no input. Auto cover, the camera editor, recording and
        /// ASSISTIR each take the whole frame.
        /// </summary>
        public static void Tick()
        {
            // Publish results are only applied once the stage is mounted; until then they stay in
            // CaixaPublicar.
            if (Palco.Montado && CaixaPublicar.Tirar(out CaixaPublicar.Resultado publicado)) { AplicarPublicado(publicado); }
            if (_capaAutoQuadros > 0) { TickCapaAutomatica(); return; }
            if (E == Etapa.Camera) { TickEditor(); return; }
            if (E == Etapa.Gravando) { TickGravando(); return; }
            if (E == Etapa.Ajustar && _assistindo) { TickAssistir(); return; }
            Salvo editando = Palco.Editando;
            // Opens AJUSTAR once for each new Palco.Editando object. _abrirEditarDe keeps the same
            // save from reopening every frame, and loading screens or screen recording hold the
            // opening back.
            if (E == Etapa.Nada && editando != null && !ReferenceEquals(editando, _abrirEditarDe) && Palco.Montado && G != null && !Carregando.Visivel && !GravarTela.Ativo)
            {
                _abrirEditarDe = editando;
                AbrirAjustar(editando, Origem, true);
            }
            // The card expires by unscaled time, so pausing the replay does not keep it open.
            if (_cartao != null && Time.unscaledTime > _cartao.Ate) { _cartao = null; }
        }

        /// <summary>
        /// Per-frame input. Esc is handled first, in priority order, then the frame goes to the
        /// handler for the current stage.
        /// </summary>
        public static void Update()
        {
            Gravacao g = G;
            if (g == null) { return; }
            // While the publish box is open it gets all the input. An Esc that closes it is
            // reported as handled.
            if (CaixaPublicar.AbertaDentroDoReplay)
            {
                bool fechou = Entrada.Voltar && !Teclado.Digitando;
                CaixaPublicar.Update();
                if (fechou)
                {
                    _escQuadro = Time.frameCount;
                    Controle.EscDoReplay("salvar: fechou a caixa PUBLICAR");
                }
                return;
            }
            bool esc = Entrada.Voltar;
            // Esc is ours only if the game menu was not open the frame before, so the Esc that
            // closes that menu is not handled here too.
            bool escNosso = esc && !Controle.MenuDoJogoNoQuadroAnterior;
            if (Tocador.MenuDoJogoAberto() && !escNosso) { return; }
            if (_capaAutoQuadros > 0)
            {
                // Esc is swallowed during auto cover generation but still reported, so it goes no
                // further.
                if (esc)
                {
                    _escQuadro = Time.frameCount;
                    Controle.EscDoReplay("salvar: gerando a capa (Esc ignorado)");
                }
                return;
            }
            bool digitando = Teclado.Digitando;
            if (E == Etapa.Ajustar && !_assistindo && !_editandoCapa && !TelaReplay.CapturaLimpa)
            {
                // The AJUSTAR text fields are handled before the Esc chain so they can see the Esc
                // themselves.
                _nome.Tratar();
                TratarCamposDeTempo(esc);
            }
            // Esc while typing only leaves the field.
            if (esc && digitando)
            {
                _escQuadro = Time.frameCount;
                Controle.EscDoReplay("salvar: soltou o campo");
                return;
            }
            if (esc)
            {
                string feito = null;
                if (_assistindo) { PararAssistir(true); feito = "parou o ASSISTIR"; }
                else if (E == Etapa.Gravando) { CancelarGravacao("Esc"); feito = "cancelou só a gravação da câmera"; }
                else if (E == Etapa.Camera) { feito = EscNoEditor(); }
                else if (_editandoCapa) { SairEdicaoCapa(true); feito = "saiu do ENQUADRAR (a capa de antes fica)"; }
                else if (_arrastoPega >= 0) { CancelarArrastoDaPega("Esc"); feito = "cancelou o arrasto"; }
                else if (E == Etapa.Ajustar && _mais) { _mais = false; feito = "fechou o MAIS"; }
                else if (E == Etapa.Ajustar) { Pronto("Esc", false, true); feito = "AJUSTAR: PRONTO"; }
                else if (_cartao != null) { FecharCartao(); feito = "fechou o cartão (o salvo continua)"; }
                // Only the first matching state gets the Esc. Each handled Esc records the frame
                // and reports it.
                if (feito != null)
                {
                    _escQuadro = Time.frameCount;
                    Controle.EscDoReplay("salvar: " + feito);
                    return;
                }
            }
            if (Tocador.MenuDoJogoAberto()) { return; }
            if (TelaReplay.CapturaLimpa)
            {
                // A clean capture ends any handle drag and blocks all other input.
                if (_arrastoPega >= 0) { CancelarArrastoDaPega("captura limpa"); }
                return;
            }
            if (E == Etapa.Camera) { UpdateEditor(g); return; }
            if (E == Etapa.Gravando)
            {
                if (Entrada.Clique && _bCancelarGravacao.Clicou()) { CancelarGravacao("CANCELAR GRAVAÇÃO"); return; }
                try { Olhos.Update(); }
                catch (Exception e) { Plugin.Avisar("[salvar] câmera gravando: " + e.Message); }
                return;
            }
            if (E == Etapa.Ajustar && _assistindo)
            {
                if (Entrada.Clique && _bPararAssistir.Clicou()) { PararAssistir(true); }
                return;
            }
            if (E == Etapa.Ajustar && _editandoCapa)
            {
                // The keys mirror the zoom buttons, and they work without a click.
                if (Entrada.Tecla(KeyCode.Minus)) { Zoom(1.15f); }
                if (Entrada.Tecla(KeyCode.Equals)) { Zoom(0.87f); }
                if (!Entrada.Clique) { return; }
                if (_bZoomMenos.Clicou()) { Zoom(1.15f); return; }
                if (_bZoomMais.Clicou()) { Zoom(0.87f); return; }
                if (_bConfirmarCapa.Clicou()) { CapaDaTela("enquadramento"); SairEdicaoCapa(true); return; }
                if (_bCancelarCapa.Clicou()) { SairEdicaoCapa(true); }
                return;
            }
            if (E == Etapa.Ajustar) { UpdateAjustar(g); return; }
            if (_cartao != null && Entrada.Clique) { CliqueNoCartao(); }
        }

        private static void CliqueNoCartao()
        {
            Cartao cartao = _cartao;
            if (cartao == null) { return; }
            if (_kFechar.Clicou()) { FecharCartao(); return; }
            // Salvo and cortes are read before FecharCartao runs. mesmo tells AbrirAjustar whether
            // this save is the one already being edited.
            if (cartao.Ajustar && _kAjustar.Clicou())
            {
                Salvo salvo = cartao.Salvo;
                List<float[]> cortes = cartao.Cortes;
                bool mesmo = Palco.Editando != null && MesmaPasta(Palco.Editando, salvo);
                FecharCartao();
                AbrirAjustar(salvo, cortes, mesmo);
                return;
            }
            if (cartao.Publicar && _kPublicar.Clicou()) { PublicarDoCartao(cartao); return; }
            if (cartao.Desfazer && _kDesfazer.Clicou()) { DesfazerDoCartao(cartao); return; }
            if (cartao.VoltarAntes && _kVoltarAntes.Clicou()) { VoltarOAntigo(cartao); return; }
        }

        private static void UpdateAjustar(Gravacao g)
        {
            // The event cache is refreshed first, since lupa snapping and names depend on it.
            EventosDaLupa(g);
            Vector2 mouse = _c.MouseAqui;
            if (UpdateLupa(g, mouse)) { return; }
            if (!Entrada.Clique) { return; }
            // Clicks outside the panel are ignored here; the lupa strip was handled above.
            if (!_painelR.Contains(mouse)) { return; }
            // Only the first 8 cuts have chip buttons.
            for (int i = 0; i < 8 && i < _cortes.Count; i++)
            {
                if (_bChip[i].Clicou()) { EscolherCorte(i); return; }
            }
            if (_bAquiIni.Clicou()) { Aqui(true); return; }
            if (_bAquiFim.Clicou()) { Aqui(false); return; }
            if (_bInteira.Clicou()) { PartidaInteira(); return; }
            if (_bAssistir.Clicou()) { ComecarAssistir(); return; }
            if (_bMais.Clicou()) { _mais = !_mais; return; }
            if (_bDesfazer.Clicou() || _bDesfazerAviso.Clicou()) { Desfazer(); return; }
            if (_bPronto.Clicou()) { Pronto("PRONTO", true, true); return; }
            if (_bMudar.Clicou()) { MudarQuemAssistir(!_travar); return; }
            // The buttons below are only live while the MAIS section is open.
            if (!_mais) { return; }
            if (_bOutro.Clicou()) { OutroCorte(); return; }
            if (_bTirar.Clicou()) { TirarCorte(); return; }
            if (_bGravar.Clicou()) { ComecarGravacao(); return; }
            if (_bEditarCamera.Clicou()) { AbrirEditorDeCamera(); return; }
            if (_bPodeMexer.Clicou()) { MudarQuemAssistir(false); return; }
            if (_bComoEuVi.Clicou()) { MudarQuemAssistir(true); return; }
            if (_bCapaAuto.Clicou()) { ComecarCapaAutomatica(Trecho.NormalizarCortes(_cortes), false); return; }
            if (_bCapaTela.Clicou()) { CapaDaTela("a tela de agora"); return; }
            if (_bEnquadrar.Clicou()) { ComecarEdicaoCapa(); return; }
            if (_bFalaAnt.Clicou()) { TrocarFala(-1); return; }
            if (_bFalaProx.Clicou()) { TrocarFala(1); return; }
            if (_bImpostor.Clicou())
            {
                // The toggle is pushed onto the undo stack before it changes.
                Empilhar("MOSTRAR QUEM É IMPOSTOR");
                _nomesVermelhos = !_nomesVermelhos;
                RefazerNome();
                Plugin.Registro.LogInfo("[salvar] AJUSTAR: MOSTRAR QUEM É IMPOSTOR " + (_nomesVermelhos ? "SIM" : "NÃO"));
                return;
            }
            if (_bComoOutro.Clicou()) { SalvarComoOutro("SALVAR COMO OUTRO", true); return; }
        }

        /// <summary>
        /// Called by the replay screen with a button rect in its own scale. The rect is rescaled by
        /// the ratio of the two canvas scales. Example: replay scale 2 and ours 1 doubles the rect.
        /// </summary>
        public static void Previsao(Rect botaoNaTelaReplay)
        {
            if (G == null || Ocupado) { return; }
            _previsaoQuadro = Time.frameCount;
            float escala = TelaReplay.CamadaTela.E / Mathf.Max(0.0001f, _c.E);
            _previsaoBotao = new Rect(botaoNaTelaReplay.x * escala, botaoNaTelaReplay.y * escala, botaoNaTelaReplay.width * escala, botaoNaTelaReplay.height * escala);
            // The preview is rebuilt only after the player moves more than 0.05 s or 0.3 s have
            // passed, which caps the cost. A failure leaves it null.
            if (_previsao == null || Mathf.Abs(Tocador.T - _previsaoT) > 0.05f || Time.unscaledTime - _previsaoEm > 0.3f)
            {
                try { _previsao = JanelaAgora(NomesVermelhosPadrao); }
                catch { _previsao = null; }
                _previsaoT = Tocador.T;
                _previsaoEm = Time.unscaledTime;
            }
        }

        private static bool PrevisaoNaTela
        {
            // True only if Previsao ran this frame or the one before and produced cuts. It turns
            // false as soon as the replay screen stops calling.
            get { return Time.frameCount - _previsaoQuadro <= 1 && _previsao != null && _previsao.Cortes.Count > 0; }
        }
    }
}
