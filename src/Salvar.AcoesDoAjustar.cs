using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;
using TMPro;

namespace PribeTia
{
    public static partial class Salvar
    {
        // ---- recortes: tirar o corte selecionado (sempre 1 fica) ----------------------------------------
        private static void TirarCorte()
        {
            // At least one cut always remains, and an invalid selection does nothing.
            if (_cortes.Count <= 1 || _sel < 0 || _sel >= _cortes.Count) return;
            Empilhar("TIRAR ESTE CORTE");
            float[] c = _cortes[_sel];

            // Tirar o corte arrasta os pontos de câmera gravados dentro dele também.
            if (_comCamera[_sel])
                _camera.RemoveAll(a => a != null && a.Length > 0 && a[0] >= c[0] - 0.05f && a[0] <= c[1] + 0.05f);
            _cortes.RemoveAt(_sel);
            _comCamera.RemoveAt(_sel);
            // Because one cut always remains, the clamp's upper bound is never negative.
            _sel = Mathf.Clamp(_sel, 0, _cortes.Count - 1);
            RefazerNome();
            FocarNoCorte();
            Plugin.Registro.LogInfo("[salvar] AJUSTAR: TIRAR ESTE CORTE → " + DescreverCortes(_cortes));
        }

        /// <summary>Escolhe um corte: vira o selecionado, enquadra a linha nele, pausa o tocar e vai pro
        /// começo dele.</summary>
        private static void EscolherCorte(int i)
        {
            if (i < 0 || i >= _cortes.Count) return;
            _sel = i;
            FocarNoCorte();
            // Choosing a cut always pauses before seeking to its start.
            if (Tocador.Tocando) Tocador.AlternarPlay();
            Tocador.Pular(_cortes[i][0]);
        }

        /// <summary>Centraliza a linha do tempo no corte selecionado, com uma folga em torno (metade do
        /// corte, no mínimo 5 s), sem passar dos limites do replay.</summary>
        private static void FocarNoCorte()
        {
            if (G == null || _cortes.Count == 0) return;
            float[] c = _cortes[Mathf.Clamp(_sel, 0, _cortes.Count - 1)];
            // For example, a cut from 10 to 30 s gives a margin of 10 s and a view from 0 to 40. A
            // 2 s cut still gets 5 s on each side.
            float folga = Mathf.Max(5f, (c[1] - c[0]) * 0.5f);
            try
            {
                TelaReplay.FocarLinha(Mathf.Max(Tocador.Inicio, c[0] - folga), Mathf.Min(Tocador.Fim, c[1] + folga));
            }
            catch (Exception e) { Plugin.Avisar("[salvar] focar a linha: " + e.Message); }
        }

        // ---- câmera: quem assistir, gravar o que eu vejo --------------------------------------------------
        /// <summary>Tem câmera gravada agora: há pontos em _camera e algum corte marcado com câmera.</summary>
        private static bool TemCameraGravadaAgora => _camera.Count > 0 && _comCamera.Contains(true);

        /// <summary>Quantas chaves dirigidas caem DENTRO dos cortes atuais.</summary>
        private static int ChavesNosCortes()
        {
            if (_chaves.Count == 0) return 0;
            return Direcao.DosCortes(_chaves, Trecho.NormalizarCortes(_cortes)).Count;
        }

        /// <summary>Há alguma câmera pra "o que ela vê" do clipe atual (a gravada agora, as chaves
        /// dirigidas, ou a câmera do replay que cabe nos cortes).</summary>
        private static bool TemCamera()
        {
            var gr = G;
            if (TemCameraGravadaAgora || ChavesNosCortes() > 0) return true;
            // A synthetic replay camera does not count as a camera.
            return gr != null && gr.Camera.Count > 0 && !gr.CameraSintetica &&
                   Trecho.CameraDosCortes(gr.Camera, Trecho.NormalizarCortes(_cortes)).Count > 0;
        }

        /// <summary>Liga (true, "COMO EU VEJO") ou desliga (false) a câmera dos cortes. Ligar exige haver
        /// câmera.</summary>
        private static void MudarQuemAssistir(bool comoEuVi)
        {
            // Turning it off is always allowed, but turning it on needs some camera.
            if (comoEuVi && !TemCamera()) { AvisoBorda("Grave ou edite a câmera primeiro.", 6f); return; }
            // When nothing changes, no undo step is pushed.
            if (_travar == comoEuVi) return;
            Empilhar("quem assistir");
            _travar = comoEuVi;
            Plugin.Registro.LogInfo("[salvar] AJUSTAR: quem assistir " +
                (_travar ? "VÊ COMO VOCÊ VIU" : "PODE MEXER NA CÂMERA"));
        }

        // ---- pré-visualizar, só como os cortes saem ---------------------------------------------------------
        /// <summary>ASSISTIR: toca o RECORTADO, só os cortes, pulando os buracos, pra você ver o video final
        /// antes de salvar. Na câmera gravada quando há (troca a da gravação pela gravada, mostra e
        /// devolve ao parar); senão, a câmera que estiver agora. Para no fim.</summary>
        private static void ComecarAssistir()
        {
            var gr = G;
            if (gr == null) return;
            // Any swapped camera is restored before starting again. Otherwise a second ASSISTIR
            // would save the already-swapped recorded camera as the "original".
            PararAssistir(false);                            // (re)começa do primeiro corte
            var cs = Trecho.NormalizarCortes(_cortes);
            if (cs.Count == 0) return;
            if (TemCameraGravadaAgora)
            {
                // Troca a câmera da gravação pela gravada dentro dos cortes, guardando a de antes.
                var emb = Trecho.CameraDosCortes(_camera, cs);
                if (emb.Count > 0)
                {
                    // The copy is taken before Clear, because Clear empties this same list.
                    // PararAssistir puts it and the saved view state back.
                    _cameraOriginal = new System.Collections.Generic.List<float[]>(gr.Camera);
                    _camAntes = Olhos.Estado(); _autorAntes = Olhos.CameraDoAutor;
                    _hudAntes = HudPessoa.Ligado; _seguirAntes = Olhos.Seguir;
                    gr.Camera.Clear(); gr.Camera.AddRange(emb);
                    _trocouCamera = true;
                    // O diretor fica suspenso enquanto a câmera gravada toca.
                    Diretor.Suspender(true, "ASSISTIR com a câmera gravada");
                    Olhos.CameraDoAutor = true;
                }
            }
            _assistindo = true;
            _assistirLista = cs;
            _assistirSeg = 0;
            Tocador.Pular(cs[0][0]);
            if (!Tocador.Tocando) Tocador.AlternarPlay();
            Plugin.Registro.LogInfo("[salvar] ASSISTIR: " + cs.Count + " corte(s), " +
                                     Gravacao.Relogio(Trecho.DuracaoDosCortes(cs)) +
                                     (_trocouCamera ? ", com a câmera gravada" : ""));
        }

        /// <summary>Pula os buracos entre os cortes do preview, avança o segmento ao atingir o fim e para
        /// ao acabar a lista.</summary>
        private static void TickAssistir()
        {
            if (!_assistindo) return;
            var gr = G;
            if (gr == null || _assistirLista == null || _assistirLista.Count == 0) { PararAssistir(false); return; }
            if (Tocador.MenuDoJogoAberto()) return;          // menu do jogo aberto: espera
            // If the segment index is past the list, the preview has ended and playback pauses.
            if (_assistirSeg >= _assistirLista.Count) { PararAssistir(true); return; }
            var c = _assistirLista[_assistirSeg];
            float t = Tocador.T;
            // A tolerance of 0.6 s before the cut avoids repeated jumps when a seek lands slightly
            // early.
            if (t < c[0] - 0.6f) { Tocador.Pular(c[0]); return; }      // antes do corte: pula pra ele
            // The segment ends within 0.02 s of the cut's end. It also ends if the player stopped
            // on its own within 0.06 s of the replay's end, since it cannot reach a cut end past
            // Fim.
            if (t >= c[1] - 0.02f || (!Tocador.Tocando && t >= Tocador.Fim - 0.06f))
            {
                _assistirSeg++;
                if (_assistirSeg >= _assistirLista.Count) { PararAssistir(true); return; }
                Tocador.Pular(_assistirLista[_assistirSeg][0]);
                if (!Tocador.Tocando) Tocador.AlternarPlay();
            }
            else if (!Tocador.Tocando) Tocador.AlternarPlay();   // relógio do player travado no meio: retoma
        }

        /// <summary>Para o ASSISTIR: pausa (se pedido) e devolve a câmera da gravação pra o que era.</summary>
        private static void PararAssistir(bool pausar)
        {
            // This also runs when only the camera swap is pending, so the swap is always undone.
            if (!_assistindo && !_trocouCamera) return;
            _assistindo = false;
            _assistirLista = null;
            if (pausar && Tocador.Tocando) Tocador.AlternarPlay();
            if (_trocouCamera)
            {
                _trocouCamera = false;
                var gr = G;
                // The original points are put back into the same list object, not a new one.
                if (gr != null && _cameraOriginal != null) { gr.Camera.Clear(); gr.Camera.AddRange(_cameraOriginal); }
                _cameraOriginal = null;
                Diretor.Suspender(false, "ASSISTIR parou");
                if (gr != null)
                {
                    Olhos.CameraDoAutor = _autorAntes; HudPessoa.Ligado = _hudAntes;
                    // Se não era a câmera do autor, volta a câmera de antes "na mão".
                    if (!_autorAntes) VoltarCamera(_camAntes, _seguirAntes);
                }
            }
            Plugin.Registro.LogInfo("[salvar] ASSISTIR: parou");
        }

        /// <summary>Quanto do preview já correu + o total, em segundos.</summary>
        private static float AssistidoAgora(out float total)
        {
            total = 0f; float feito = 0f;
            if (_assistirLista == null) return 0f;
            for (int i = 0; i < _assistirLista.Count; i++)
            {
                var c = _assistirLista[i];
                float len = c[1] - c[0];
                total += len;
                // Finished segments count whole and the current one counts up to where the clock
                // is. For example, with cuts 0–10 and 20–25, segment 1 and T=22, the result is 12
                // of a total of 15.
                if (i < _assistirSeg) feito += len;
                else if (i == _assistirSeg) feito += Mathf.Clamp(Tocador.T - c[0], 0f, len);
            }
            return feito;
        }

        /// <summary>GRAVAR O QUE EU VEJO: toca o corte selecionado desde o começo a 1x e grava a SUA
        /// câmera (AmostrarCamera) até o fim dele.</summary>
        private static void ComecarGravacao()
        {
            if (G == null || _sel < 0 || _sel >= _cortes.Count) return;
            // The bounds are copied, so later changes to _cortes do not move the recording window.
            _corteGravando = new[] { _cortes[_sel][0], _cortes[_sel][1] };
            _gravando.Clear();
            _proxCam = float.NegativeInfinity;
            _velAntes = Tocador.Vel;                          // a velocidade que tinha (volta ao parar)
            // Recording is always at 1x. VoltarVelocidade restores the previous speed on finish or
            // cancel.
            if (Mathf.Abs(Tocador.Vel - 1f) > 0.001f) { Tocador.Vel = 1f; Tocador.AplicarTempo(); }
            Tocador.Pular(_corteGravando[0]);
            if (!Tocador.Tocando) Tocador.AlternarPlay();
            E = Etapa.Gravando;
            Plugin.Registro.LogInfo("[salvar] GRAVAR O QUE EU VEJO: corte " + (_sel + 1) + " " +
                                    RelD(_corteGravando[0]) + "–" + RelD(_corteGravando[1]) + " a 1x");
        }

        /// <summary>Devolve a velocidade que o usuário tinha antes de gravar.</summary>
        private static void VoltarVelocidade()
        {
            if (Mathf.Abs(Tocador.Vel - _velAntes) > 0.001f) { Tocador.Vel = _velAntes; Tocador.AplicarTempo(); }
        }

        /// <summary>Acompanha a gravação: segue tocando, recomeça se o relógio travou pelo caminho, e para
        /// ao entrar no fim do corte. Com o menu do jogo aberto, espera.</summary>
        private static void TickGravando()
        {
            if (E != Etapa.Gravando || G == null || _corteGravando == null) return;
            if (Tocador.MenuDoJogoAberto()) return;
            float t = Tocador.T, ate = _corteGravando[1];
            // The clock is more than 0.5 s before the cut, so it jumps back to the start.
            if (t < _corteGravando[0] - 0.5f) { Tocador.Pular(_corteGravando[0]); return; }
            // This uses the same end test as the preview: near the cut's end, or stopped at the
            // end of the replay.
            if (t >= ate - 0.02f || (!Tocador.Tocando && t >= Tocador.Fim - 0.06f)) { TerminarGravacao(); return; }
            if (!Tocador.Tocando) Tocador.AlternarPlay();
        }

        /// <summary>Para a gravação: os pontos gravados substituem os da câmera dentro do corte e quem
        /// assistir passa a ver como você viu. Se nada foi gravado, avisa e deixa a câmera de antes.</summary>
        private static void TerminarGravacao()
        {
            if (Tocador.Tocando) Tocador.AlternarPlay();
            VoltarVelocidade();
            E = Etapa.Ajustar;
            var cortou = _corteGravando;
            _corteGravando = null;
            // If nothing was recorded, no undo step is pushed and _camera is left untouched.
            if (_gravando.Count == 0 || cortou == null)
            {
                AvisoBorda("A câmera não foi gravada (nada mudou).", 6f);
                return;
            }
            // The undo step is pushed before any change below.
            Empilhar("GRAVAR O QUE EU VEJO");
            // Old points inside the recorded cut, widened by 0.05 s on each side, are replaced by
            // the new samples.
            _camera.RemoveAll(a => a != null && a.Length > 0 && a[0] >= cortou[0] - 0.05f && a[0] <= cortou[1] + 0.05f);
            _camera.AddRange(_gravando);
            // The list is sorted after appending, so _camera stays in time order.
            _camera.Sort((a, b) => a[0].CompareTo(b[0]));
            for (int i = 0; i < _cortes.Count; i++)
                if (_cortes[i][0] <= cortou[1] && _cortes[i][1] >= cortou[0]) _comCamera[i] = true;
            _travar = true;
            Plugin.Registro.LogInfo("[salvar] GRAVAR O QUE EU VEJO: " + _gravando.Count + " amostra(s) no corte " +
                                    RelD(cortou[0]) + "–" + RelD(cortou[1]) + " (quem assistir vê como você viu)");
            _gravando.Clear();
            AvisoBorda("Câmera gravada. Quem assistir vê como você viu (MUDAR no alto).", 7f);
        }

        /// <summary>Cancela a gravação: para, devolve a velocidade e a tela ao começo do corte, a câmera de
        /// antes intacta.</summary>
        private static void CancelarGravacao(string porque)
        {
            if (E != Etapa.Gravando) return;
            if (Tocador.Tocando) Tocador.AlternarPlay();
            VoltarVelocidade();
            _gravando.Clear();
            var cortou = _corteGravando;
            _corteGravando = null;
            E = Etapa.Ajustar;
            if (cortou != null && G != null) Tocador.Pular(cortou[0]);
            Plugin.Registro.LogInfo("[salvar] GRAVAR O QUE EU VEJO cancelado (" + porque + "): o corte e a câmera de antes ficaram");
        }

        /// <summary>Amostra a câmera a cada quadro: durante a gravação, guarda um ponto a cada
        /// PASSO_DA_CAMERA; tocando fora do editor e do ASSISTIR, anota a câmera no histórico.</summary>
        public static void AmostrarCamera()
        {
            // No sampling happens while an automatic cover is counting frames or the screen is
            // being recorded. That keeps the cover's staged camera out of the recording and the
            // history.
            if (G == null || _capaAutoQuadros > 0 || GravarTela.Ativo) return;
            float t = Tocador.T;
            if (!float.IsFinite(t)) return;
            if (E == Etapa.Gravando && Tocador.Tocando && _corteGravando != null && t >= _corteGravando[0] - 0.02f)
            {
                // O relógio pulou (pra trás ou longe pra frente): recomeça a contagem daqui.
                if (!float.IsFinite(_proxCam) || t < _proxCam - 0.25f || t > _proxCam + 1f) _proxCam = t;
                if (t >= _proxCam)
                {
                    // Advances the next due time in PASSO_DA_CAMERA steps until it is past t, so a
                    // long frame still yields one sample and the next one is strictly later. For
                    // example, with a step of 0.1, a due time of 1.0 and t at 1.23, one sample is
                    // taken and the next is due at 1.3.
                    do { _proxCam += PASSO_DA_CAMERA; } while (_proxCam <= t);
                    float[] est = Olhos.Estado();
                    // Each sample holds eight floats: t, then the six values of Olhos.Estado, then
                    // the HUD as 1 or 0. A sample index is therefore its Estado index plus one,
                    // which is how ComecarCapaAutomatica reads [1], [2..4], [5] and [7].
                    _gravando.Add(new[] { t, est[0], est[1], est[2], est[3], est[4], est[5], HudPessoa.Ligado ? 1f : 0f });
                }
            }
            if (Tocador.Tocando && E != Etapa.Camera && !_assistindo)
            {
                try { _hist.Anotar(CameraAgora()); }
                catch { }
            }
        }

        // ---- capa ------------------------------------------------------------------------------------------
        /// <summary>Refaz a textura da capa: a escolhida agora ou, sem ela, a do arquivo do salvo.</summary>
        private static void AtualizarCapaTex()
        {
            // The old texture is destroyed before each rebuild, so textures do not pile up.
            LimparCapaTex();
            byte[] bytes = _capa;
            // The saved file's cover is used only when no cover was chosen now. A read error
            // leaves no texture.
            if (bytes == null && _alvo != null)
            {
                try
                {
                    if (File.Exists(_alvo.ArquivoCapa)) bytes = File.ReadAllBytes(_alvo.ArquivoCapa);
                }
                catch { bytes = null; }
            }
            if (bytes != null) _capaTex = Midia.TexturaDe(bytes, 921600);
        }

        private static void LimparCapaTex()
        {
            try
            {
                if (_capaTex != null) UnityEngine.Object.Destroy(_capaTex);
            }
            catch { }
            _capaTex = null;
        }

        /// <summary>Fotografa a tela do mundo (sem as camadas do salvar e do replay) e a versão sem nomes.
        /// Falso se a foto falhou.</summary>
        private static bool Fotografar(string como, out byte[] capa, out byte[] semNomes)
        {
            capa = null;
            semNomes = null;
            Camera cam = null;
            try { cam = CameraDoMundo.Atual; }
            catch { }
            // Camera.main is the fallback when no world camera is available.
            if (cam == null)
            {
                try { cam = Camera.main; }
                catch { }
            }
            // The save screen's layer and the replay screen's layer stay out of the photo.
            Camada[] esconder = { _c, TelaReplay.CamadaTela };
            try
            {
                capa = Midia.Fotografar(cam, esconder, 640, 360);
            }
            catch (Exception e)
            {
                Plugin.Avisar("[salvar] foto da capa: " + e.Message);
                capa = null;
            }
            if (capa == null)
            {
                Plugin.Registro.LogWarning("[salvar] capa (" + como + "): a foto falhou");
                return false;
            }
            try
            {
                // The nameless copy uses the same camera and hidden layers. If it fails, the cover
                // still counts as taken, with no nameless copy.
                semNomes = Comunidade.FotografarSemNomes(() => Midia.Fotografar(cam, esconder, 640, 360));
            }
            catch (Exception e)
            {
                Plugin.Avisar("[salvar] capa sem nomes: " + e.Message);
                semNomes = null;
            }
            Plugin.Registro.LogInfo("[salvar] capa fotografada (" + como + "): " + capa.Length + " bytes · sem nomes: " +
                                    (semNomes != null ? "saiu" : "NÃO saiu"));
            return true;
        }

        /// <summary>A TELA DE AGORA vira a capa.</summary>
        private static void CapaDaTela(string como)
        {
            if (!Fotografar(como, out byte[] capa, out byte[] semNomes))
            {
                AvisoBorda("Não consegui fotografar — tente de novo.", 6f);
                return;
            }
            Empilhar("capa: " + como);
            _capaCrua = capa;
            _semNomesCrua = semNomes;
            _capaEscolhida = true;
            AplicarDestaque();
        }

        /// <summary>Põe a fala em destaque sobre a capa crua (e, na sem nomes, a fala anonimizada).</summary>
        private static void AplicarDestaque()
        {
            if (_capaCrua == null) return;
            byte[] capa = _capaCrua;
            byte[] semNomes = _semNomesCrua;
            Ato ato = _destaque;
            var gr = G;
            if (ato != null && gr != null)
            {
                Color cor = Textos.CorDoJogador(gr.Gente.TryGetValue(ato.A, out Pessoa pessoa) ? pessoa.Cor : -1);
                // If the highlight cannot be drawn, the raw cover is used.
                capa = Midia.ComDestaque(_capaCrua, gr.NomeDe(ato.A), cor, ato.Texto, ato.Flag) ?? _capaCrua;
                if (_semNomesCrua != null)
                {
                    var gente = new List<(int, string, int)>();
                    foreach (KeyValuePair<int, Pessoa> kv in gr.Gente)
                        gente.Add((kv.Key, kv.Value.Nome, kv.Value.Cor));
                    // If the line cannot be anonymized, there is no nameless copy at all, rather
                    // than the raw shot.
                    semNomes = Anonimato.FalaSemNomes(gente, ato.A, ato.Texto, out string nome, out string texto)
                        ? Midia.ComDestaque(_semNomesCrua, nome, cor, texto, ato.Flag)
                        : null;
                }
            }
            // The result is always rebuilt from the raw shots, so changing the highlighted line
            // never stacks one on another.
            _capa = capa;
            _semNomes = semNomes;
            AtualizarCapaTex();
        }

        /// <summary>As falas (com texto) que caem dentro dos cortes.</summary>
        private static List<Ato> FalasDoClipe()
        {
            var falas = new List<Ato>();
            var gr = G;
            if (gr == null) return falas;
            var cs = Trecho.NormalizarCortes(_cortes);
            foreach (Ato ato in gr.Atos)
            {
                if (ato.Tipo == TipoAto.Fala && !string.IsNullOrWhiteSpace(ato.Texto))
                {
                    foreach (float[] c in cs)
                    {
                        // A 0.05 s tolerance applies at the cut ends. The break adds each line
                        // once even when cuts touch.
                        if (ato.T >= c[0] - 0.05f && ato.T <= c[1] + 0.05f)
                        {
                            falas.Add(ato);
                            break;
                        }
                    }
                }
            }
            return falas;
        }

        /// <summary>Passa pra próxima (dir &gt; 0) ou anterior fala em destaque na capa; além das pontas,
        /// fica sem destaque.</summary>
        private static void TrocarFala(int dir)
        {
            var falas = FalasDoClipe();
            if (falas.Count == 0 || _capaCrua == null) return;
            int i = _destaque != null ? falas.IndexOf(_destaque) : -1;
            // With no current highlight, or one no longer in the clip, forward picks the first
            // line and back picks the last. Stepping past either end clears the highlight. For
            // example, with 3 lines, +1 from the third gives none, and +1 again gives the first.
            if (i < 0) i = dir > 0 ? 0 : falas.Count - 1;
            else
            {
                i += dir;
                if (i < 0 || i >= falas.Count) i = -1;
            }
            Empilhar("fala na capa");
            _destaque = i >= 0 ? falas[i] : null;
            AplicarDestaque();
        }

        /// <summary>ENQUADRAR A CAPA: pausa e solta a câmera onde ela está, sem contorno, guardando a de
        /// antes.</summary>
        private static void ComecarEdicaoCapa()
        {
            if (_editandoCapa) return;
            _camAntesCapa = Olhos.Estado();
            _autorAntesCapa = Olhos.CameraDoAutor;
            _seguirAntesCapa = Olhos.Seguir;
            _semContornoAntesCapa = Olhos.SemContorno;
            if (Tocador.Tocando) Tocador.AlternarPlay();
            float zoom = -1f;
            Vector2 pos = Vector2.zero;
            try
            {
                Camera cam = CameraDoMundo.Atual;
                if (cam != null)
                {
                    zoom = cam.orthographicSize;
                    pos = cam.transform.position;
                }
            }
            catch { }
            Olhos.CameraLivre();
            Olhos.Seguir = false;
            // The free camera is placed where the world camera was, with zoom clamped to 2.2–24.
            // This happens only if a positive orthographic size was read.
            if (zoom > 0f) CameraLivreDoOlhos.Escrever(pos, Mathf.Clamp(zoom, 2.2f, 24f));
            Olhos.SemContorno = true;
            _editandoCapa = true;
            Plugin.Registro.LogInfo("[salvar] ENQUADRAR A CAPA: câmera livre com a moldura 16:9");
        }

        /// <summary>Sai do enquadramento da capa; com restaurar, devolve a câmera de antes.</summary>
        private static void SairEdicaoCapa(bool restaurar)
        {
            if (!_editandoCapa) return;
            _editandoCapa = false;
            // The contour is restored even when the camera is not.
            Olhos.SemContorno = _semContornoAntesCapa;
            if (!restaurar || G == null) return;
            // When the author camera was on, turning it back on is enough.
            if (_autorAntesCapa) { Olhos.CameraDoAutor = true; return; }
            VoltarCamera(_camAntesCapa, _seguirAntesCapa);
        }

        /// <summary>Zoom da câmera livre, por um fator.</summary>
        private static void Zoom(float fator)
        {
            float[] est = Olhos.Estado();
            if (!Olhos.Livre) return;
            // The zoom factor is kept within the same 2.2–24 range as the cover framing.
            float zoom = Mathf.Clamp(est[3] * fator, 2.2f, 24f);
            CameraLivreDoOlhos.Escrever(new Vector2(est[1], est[2]), zoom);
        }

        /// <summary>Volta a câmera a um estado de Olhos.Estado(): a visão do jogador (se ele ainda está no
        /// palco) ou a câmera livre naquele lugar e zoom, com o selecionado e o seguir de antes.</summary>
        private static void VoltarCamera(float[] estado, bool seguir)
        {
            // Six values are needed: mode, x, y, zoom, POV and selected.
            if (estado == null || estado.Length < 6) return;
            try
            {
                int pov = (int)estado[4];
                // The player's view is restored only if it was in view mode and that player is
                // still on stage. Otherwise the free camera goes to the saved position and zoom.
                if (estado[0] >= 0.5f && Palco.Achar(pov) != null) Olhos.VerJogador(pov);
                else
                {
                    Olhos.CameraLivre();
                    CameraLivreDoOlhos.Escrever(new Vector2(estado[1], estado[2]), estado[3]);
                }
                int selecionado = (int)estado[5];
                if (Olhos.Selecionado != selecionado) Olhos.Selecionar(selecionado);
                Olhos.Seguir = seguir;
            }
            catch (Exception e) { Plugin.Avisar("[salvar] voltar a câmera: " + e.Message); }
        }

        /// <summary>Capa AUTOMÁTICA: vai ao instante da capa, enquadra (o corpo, a câmera dirigida ou a
        /// gravada) e fotografa alguns quadros depois (TickCapaAutomatica), voltando ao que era.</summary>
        private static void ComecarCapaAutomatica(List<float[]> cs, bool salvar)
        {
            var gr = G;
            // Only one automatic cover can run at a time.
            if (gr == null || _capaAutoQuadros > 0 || cs == null || cs.Count == 0) return;
            string como = "a câmera de agora";
            float t = Direcao.InstanteDaCapa(gr, cs, out Ato ato, out string porque);
            // Time, play state, camera, HUD and contour are all saved before anything is changed.
            // RestaurarDaCapaAutomatica puts them back.
            _caT = Tocador.T;
            _caTocava = Tocador.Tocando;
            _caAutor = Olhos.CameraDoAutor;
            _caSeguir = Olhos.Seguir;
            _caHud = HudPessoa.Ligado;
            _caCam = Olhos.Estado();
            _caSemContorno = Olhos.SemContorno;
            try
            {
                if (Tocador.Tocando) Tocador.AlternarPlay();
                Tocador.Pular(t);
                ChaveDeCamera chave = null;
                if (ato != null)
                {
                    float x = ato.X, y = ato.Y;
                    // An act without its own position uses where B was at the act's time, if
                    // known.
                    if (!ato.TemXY && gr.PosicaoEm(ato.B, ato.T, out float px, out float py)) { x = px; y = py; }
                    chave = new ChaveDeCamera { Modo = 0, X = x, Y = y, Zoom = 3.2f };
                    como = "câmera livre no corpo";
                }
                else
                {
                    // Saving uses the replay's directed camera, while the preview uses the keys
                    // being edited now.
                    var dirigida = Direcao.DosCortes(salvar ? gr.CameraDirigida : _chaves, cs);
                    if (dirigida.Count > 0 && Direcao.Avaliar(dirigida, t, Diretor.Gravada, Olhos.ZoomDaVisao, out QuadroDeCamera q))
                    {
                        chave = new ChaveDeCamera { Modo = q.Visao ? 1 : 0, Alvo = q.Visao ? q.Pov : -1, X = q.X, Y = q.Y, Zoom = q.Zoom, Hud = q.Hud };
                        como = "câmera dirigida";
                    }
                    else
                    {
                        float[] amostra = Direcao.AmostraEm(
                            !salvar && TemCameraGravadaAgora ? Trecho.CameraDosCortes(_camera, cs) : gr.CameraSintetica ? null : gr.Camera, t);
                        // At least seven values are needed. The HUD at index 7 is optional and
                        // counts as off when absent.
                        if (amostra != null && amostra.Length >= 7)
                        {
                            bool visao = amostra[1] >= 0.5f;
                            chave = new ChaveDeCamera
                            {
                                Modo = visao ? 1 : 0, Alvo = visao ? (int)amostra[5] : -1,
                                X = amostra[2], Y = amostra[3], Zoom = amostra[4],
                                Hud = amostra.Length > 7 && amostra[7] >= 0.5f
                            };
                            como = "câmera gravada";
                        }
                    }
                }
                if (chave != null) Diretor.Mostrar(chave);
                else Olhos.Encaixar();
                Olhos.SemContorno = true;
            }
            catch (Exception e)
            {
                como = "erro no enquadramento: " + e.Message;
                Plugin.Avisar("[salvar] capa automática: " + e.Message);
            }
            // This runs after the try, so the countdown starts even if framing failed.
            // TickCapaAutomatica still photographs and restores the state saved above.
            _capaAutoPorque = porque + " em " + TextosDoSalvar.RelogioDecimo(Mathf.Max(0f, Direcao.ParaClipe(cs, t))) + " do corte, " + como;
            _capaAutoSalva = salvar;
            _capaAutoQuadros = 8;
            Plugin.Registro.LogInfo("[salvar] capa automática: " + _capaAutoPorque + " — fotografa em 8 quadros e volta pra " +
                                    RelD(_caT) + (_caTocava ? " (tocando)" : ""));
        }

        /// <summary>Conta os quadros da capa automática; no último fotografa, volta ao que era e entrega a
        /// foto ao salvo, ao PRONTO ou à capa do AJUSTAR.</summary>
        private static void TickCapaAutomatica()
        {
            // If the stage is gone, the cover is abandoned: the pending request is dropped and
            // nothing is restored or saved.
            if (G == null || !Palco.Montado)
            {
                _capaAutoQuadros = 0;
                _pedido = null;
                return;
            }
            if (Tocador.MenuDoJogoAberto()) return;
            if (Tocador.Tocando) Tocador.AlternarPlay();
            // The value is decremented before the test. Starting from 8, the photo is taken on the
            // eighth tick and not before.
            if (--_capaAutoQuadros > 0) return;
            bool ok = Fotografar("automática: " + _capaAutoPorque, out byte[] capa, out byte[] semNomes);
            // The previous time and camera are restored before the photo is delivered, whatever
            // the result.
            RestaurarDaCapaAutomatica(ok ? "fotografada" : "falhou");
            // Destinations are checked in order: the save in progress, then the PRONTO cover, then
            // the AJUSTAR cover.
            if (_capaAutoSalva)
            {
                Pedido pedido = _pedido;
                _pedido = null;
                if (!ok) Plugin.Registro.LogWarning("[salvar] a capa automática falhou: o salvo sai SEM capa");
                // The save goes ahead even when the photo failed, just without a cover.
                TerminarSalvo(pedido, ok ? capa : null, ok ? semNomes : null);
                return;
            }
            if (_capaDoPronto != null)
            {
                string nome = _capaDoPronto;
                if (ok)
                {
                    _capaCrua = capa;
                    _semNomesCrua = semNomes;
                    _capaEscolhida = true;
                    AplicarDestaque();
                }
                else Plugin.Registro.LogWarning("[salvar] a capa nova do PRONTO falhou: fica a do salvo de antes");
                // Pronto is called only if the screen is still in AJUSTAR.
                if (E == Etapa.Ajustar) Pronto(nome, false, true);
                _capaDoPronto = null;
                return;
            }
            if (!ok)
            {
                AvisoBorda("Não consegui gerar a capa automática — tente A TELA DE AGORA.", 6f);
                return;
            }
            Empilhar("capa AUTOMÁTICA");
            _capaCrua = capa;
            _semNomesCrua = semNomes;
            _capaEscolhida = true;
            AplicarDestaque();
            AvisoBorda("Capa automática pronta.", 4f);
        }

        /// <summary>Volta o tempo, a câmera, o HUD, o contorno e o tocar de antes da capa automática.</summary>
        private static void RestaurarDaCapaAutomatica(string como)
        {
            try
            {
                if (G == null || !Palco.Montado) return;
                Tocador.Pular(_caT);
                if (_caAutor) Olhos.CameraDoAutor = true;
                else
                {
                    VoltarCamera(_caCam, _caSeguir);
                    Olhos.Encaixar();
                }
                HudPessoa.Ligado = _caHud;
                Olhos.SemContorno = _caSemContorno;
                if (_caTocava && !Tocador.Tocando) Tocador.AlternarPlay();
                Plugin.Registro.LogInfo("[salvar] capa automática " + como + ": voltei pra " + RelD(_caT) +
                                        (_caTocava ? ", tocando de novo" : ""));
            }
            catch (Exception e) { Plugin.Avisar("[salvar] capa automática, voltar: " + e.Message); }
        }

        // ---- o editor de câmera ("EDITAR CÂMERA") ----------------------------------------------------------
        private static List<ChaveDeCamera> CopiaDasChaves()
        {
            var copia = new List<ChaveDeCamera>(_chaves.Count);
            foreach (ChaveDeCamera chave in _chaves) copia.Add(chave.Copia());
            return copia;
        }

        private static void EmpilharDesfazer(List<ChaveDeCamera> copia)
        {
            if (copia == null) return;
            _desfazerPontos.Add(copia);
            // Only the newest MAX_DESFAZER copies are kept, and the oldest is dropped.
            if (_desfazerPontos.Count > MAX_DESFAZER) _desfazerPontos.RemoveAt(0);
        }

        /// <summary>Abre o editor de câmera: para o ASSISTIR, sai do enquadramento da capa, guarda a foto
        /// pro desfazer, suspende o diretor e desliga a câmera do autor; ficam só as chaves que caem dentro
        /// dos cortes.</summary>
        private static void AbrirEditorDeCamera()
        {
            var gr = G;
            if (gr == null) return;
            var cs = Trecho.NormalizarCortes(_cortes);
            if (cs.Count == 0) return;
            PararAssistir(false);
            SairEdicaoCapa(true);
            _fotoAntesDoEditor = Fotografia("EDITAR CÂMERA");
            _cortesEditor = cs;
            _autorAntesEditor = Olhos.CameraDoAutor;
            Diretor.Suspender(true, "editor de câmera aberto");
            Olhos.CameraDoAutor = false;
            if (Tocador.Tocando) Tocador.AlternarPlay();
            // If the clock is outside the cuts, it jumps to the start of the first one.
            if (Direcao.ParaClipe(cs, Tocador.T) < 0f) Tocador.Pular(cs[0][0]);
            var doc = Direcao.DosCortes(_chaves, cs);
            if (doc.Count != _chaves.Count) { EmpilharDesfazer(CopiaDasChaves()); _chaves.Clear(); _chaves.AddRange(doc); }
            else Direcao.Normalizar(_chaves);
            _selPonto = null; _arrastoPonto = null; _previaDirecao = false;
            _desfazerPontos.Clear();
            // New points start in view mode when the camera is on a player, and in free mode
            // otherwise.
            _modoNovo = !Olhos.Livre ? 1 : 0;
            // The target is the player being watched, else the user, else the first on stage, else
            // -1.
            _quem = !Olhos.Livre && Palco.Achar(Olhos.Pov) != null ? Olhos.Pov
                  : Palco.Achar(gr.Eu) != null ? gr.Eu
                  : (Palco.Lista.Count > 0 ? Palco.Lista[0].Id : -1);
            E = Etapa.Camera;
            Diretor.MudouPontos();
            Plugin.Registro.LogInfo("[diretor] EDITAR CÂMERA aberto: " + _chaves.Count + " ponto(s), " + cs.Count + " corte(s)");
        }

        /// <summary>Fecha o editor: cancela o arrasto, para a prévia, pausa, devolve o diretor e a câmera
        /// do autor. Se as chaves mudaram, a foto de antes vira um passo de desfazer do AJUSTAR.</summary>
        private static void SairDoEditorDeCamera(string porque)
        {
            if (E != Etapa.Camera) return;
            if (_arrastoPonto != null) CancelarArrastoDoPonto();   // o mouse não segue movendo um ponto órfão
            PararPreviaDirecao(porque);
            if (G != null && Tocador.Tocando) Tocador.AlternarPlay();
            Diretor.Suspender(false, porque);
            Olhos.CameraDoAutor = _autorAntesEditor;
            // Só empilha o passo de desfazer se as chaves mudaram.
            if (_fotoAntesDoEditor != null && !MesmasChaves(_fotoAntesDoEditor.Chaves, _chaves))
            {
                _pilha.Add(_fotoAntesDoEditor);
                if (_pilha.Count > MAX_PILHA) _pilha.RemoveAt(0);
            }
            _fotoAntesDoEditor = null;
            E = Etapa.Ajustar;
            Plugin.Registro.LogInfo("[diretor] EDITAR CÂMERA fechado (" + porque + "): " + _chaves.Count + " ponto(s)");
        }

        /// <summary>Igualdade dos pontos de câmera, com tolerância nos números.</summary>
        private static bool MesmasChaves(System.Collections.Generic.List<ChaveDeCamera> a, System.Collections.Generic.List<ChaveDeCamera> b)
        {
            // The comparison depends on order, with a tolerance of 0.0005 on times, positions and
            // zoom.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (Mathf.Abs(a[i].T - b[i].T) > 0.0005f || a[i].Modo != b[i].Modo || a[i].Alvo != b[i].Alvo ||
                    Mathf.Abs(a[i].X - b[i].X) > 0.0005f || Mathf.Abs(a[i].Y - b[i].Y) > 0.0005f ||
                    Mathf.Abs(a[i].Zoom - b[i].Zoom) > 0.0005f || a[i].Chegada != b[i].Chegada || a[i].Hud != b[i].Hud) return false;
            return true;
        }

        /// <summary>Esc no editor, por camada: cancela o arrasto do ponto na mão → para a prévia → fecha
        /// o editor. Devolve o que fez.</summary>
        private static string EscNoEditor()
        {
            if (_arrastoPonto != null) { CancelarArrastoDoPonto(); return "cancelou o arrasto do ponto"; }
            if (_previaDirecao)
            {
                PararPreviaDirecao("Esc");
                if (Tocador.Tocando) Tocador.AlternarPlay();
                return "parou a prévia da direção";
            }
            SairDoEditorDeCamera("Esc");
            return "EDITAR CÂMERA: PRONTO";
        }

        /// <summary>Cancela o arrasto do ponto: a marca volta pro tempo de antes do arrasto.</summary>
        private static void CancelarArrastoDoPonto()
        {
            if (_arrastoPonto != null) _arrastoPonto.T = _arrastoTAntes;
            _arrastoPonto = null; _antesDoArrasto = null; _moveuPonto = false;
        }

        /// <summary>Tique do editor tocando: pula os buracos entre os cortes e pausa ao passar do último.</summary>
        private static void TickEditor()
        {
            var gr = G;
            if (gr == null || _cortesEditor.Count == 0 || !Tocador.Tocando) return;
            if (Tocador.MenuDoJogoAberto()) return;
            float t = Tocador.T;
            foreach (var c in _cortesEditor)
            {
                // The cuts are in order, and the checks run from first to last. More than 0.05 s
                // before a cut jumps to it, inside a cut does nothing, and past the last cut
                // pauses.
                if (t < c[0] - 0.05f) { Tocador.Pular(c[0]); return; }
                if (t <= c[1]) return;
            }
            Tocador.AlternarPlay();
        }

        /// <summary>Play/pause no editor: ao dar play fora dos cortes ou já no fim, volta pro começo do
        /// primeiro corte.</summary>
        private static void AlternarPlayEditor()
        {
            var cs = _cortesEditor;
            if (G == null || cs.Count == 0) return;
            if (!Tocador.Tocando)
            {
                // Play restarts from the first cut when outside the cuts or within 0.05 s of the
                // last cut's end.
                if (Direcao.ParaClipe(cs, Tocador.T) < 0f || Tocador.T >= cs[cs.Count - 1][1] - 0.05f)
                    Tocador.Pular(cs[0][0]);
            }
            Tocador.AlternarPlay();
        }
    }
}
