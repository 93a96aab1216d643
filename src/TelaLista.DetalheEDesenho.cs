/*
 * Runs the replays screen's per-frame input and drawing, with a focus on the Community replay
 * detail view. UpdateDetalhe reads keys and clicks and starts background tasks for watching,
 * liking, deleting, commenting and listing viewers. Their continuations run off the main thread
 * and write results into shared fields such as _msgCom, _quemViuTexto, _apagados,
 * _comentarioDevolvido and the detail's comment list, which later frames read; the comment list is
 * guarded by _travaComent. Criar builds every piece once, NascerNaOrdem hides them in draw order
 * once per new root, and Desenhar then shows either the lone reserve button or the full screen
 * each frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace PribeTia
{
    /// <summary>
    /// A LISTA DE GRAVAÇÕES: a tela que abre com o botão REPLAYS (Histórico, Salvos e
    /// Comunidade) e o detalhe de cada replay da Comunidade, com os comentários.
    /// </summary>
    public static partial class TelaLista
    {
        /// <summary>Atualiza a tela de detalhe do replay da Comunidade: rolagem e cliques
        /// nos comentários, assistir, curtir, apagar e voltar.</summary>
        private static void UpdateDetalhe()
        {
            // While only the load task _tDet exists, Escape or Voltar cancels the pending open by
            // nulling _tDet. Desenhar then stops showing the detail, because it needs _det or
            // _tDet to be set.
            if (_det == null)
            {
                if (Input.GetKeyDown(KeyCode.Escape)
                    || (_soltouDepoisDeAbrir && _dVoltar != null && _dVoltar.Clicou()))
                    _tDet = null;
                return;
            }
            // Read before the field handles this frame's keys, so the Escape test below sees the
            // typing state as it was when the frame began.
            bool digitando = Teclado.Digitando;
            if (_dCampo != null) _dCampo.Tratar();
            if (Input.GetKeyDown(KeyCode.Escape) && !digitando) { _det = null; return; }
            float roda = Entrada.Roda;
            // The wheel moves the 7-row comment window one row per frame, clamped to 0..Count-7.
            // With 10 comments the offset stays within 0..3. With 7 or fewer it is pinned at 0. A
            // positive wheel value lowers the offset.
            lock (_travaComent)
                if (Mathf.Abs(roda) > 0.01f)
                    _rolComent = Mathf.Clamp(_rolComent - (int)Mathf.Sign(roda),
                        0, Mathf.Max(0, _det.Comentarios.Count - 7));
            if (Toque.Celular) RolarComentariosPorArrasto(); // o dedo na lista dos comentários
            // Enter in the comment field sends the comment and returns, so the same frame's click
            // handling cannot also fire a button.
            if (Teclado.Foco == _dCampo && (Input.GetKeyDown(KeyCode.Return) ||
                Input.GetKeyDown(KeyCode.KeypadEnter))) { Comentar(); return; }
            // A lista de quem assistiu abre no quadro em que chega, sem esperar outro clique.
            string quemViu = Interlocked.Exchange(ref _quemViuTexto, null);
            if (quemViu != null) Confirmar("QUEM ASSISTIU", quemViu, "OK", () => { });
            // Clicks count only once _soltouDepoisDeAbrir is set and a click happened this frame;
            // key handling above runs either way.
            if (!_soltouDepoisDeAbrir || !Entrada.Clique) return;
            if (_dEnviar.Clicou()) { Comentar(); return; }
            if (_dVoltar.Clicou()) { _det = null; Teclado.Foco = null; return; }
            // Kept as a local because the confirm callbacks and continuations below run later,
            // when _det may already be null or point to another replay.
            var det = _det;
            if (CliquesSociaisDoDetalhe()) return;
            // Watching asks for confirmation first. On confirm, MarcarVisto is started on the pool
            // without being awaited, and the replay opens at once through
            // Controle.AbrirComunidade.
            if (_dAssistir.Clicou())
            {
                if (AvisarSeOcupado()) return;
                var it = det.Item;
                Confirmar("ASSISTIR ESTE REPLAY?",
                    Textos.Limpo(it.Titulo, 60) + "\npor " + Textos.Limpo(it.Autor.Nome, OPCOES),
                    "ASSISTIR", () =>
                    {
                        Task.Run(() => Comunidade.MarcarVisto(it.Id));
                        Controle.AbrirComunidade(it);
                    });
            }
            else if (_dCurtir.Clicou())
            {
                if (!Comunidade.Logado) { Entrar(); return; }
                // _tAcao is the single in-flight slot for this action; a click while it is still
                // running is ignored.
                if (_tAcao != null && !_tAcao.IsCompleted) return;
                var it = det.Item;
                // Only a failure leaves a trace here, as the error text in _msgCom.
                _tAcao = Task.Run(() => Comunidade.Curtir(it))
                    .ContinueWith(x => { var r = Resultado(x); if (!r.Ok) _msgCom = r.Erro; });
            }
            else if (_dApagar.Clicou() && det.PodeApagar)
            {
                var it = det.Item;
                // True when an admin deletes a replay whose author Puid is not their own; the
                // dialog then adds the admin note.
                bool deNinguem = Comunidade.Admin && it.Autor.Puid != Comunidade.Puid;
                Confirmar("APAGAR DA COMUNIDADE?",
                    Textos.Limpo(it.Titulo, 60)
                    + (deNinguem ? "\n(você está apagando como admin)" : ""),
                    "APAGAR", () =>
                    {
                    var id = it.Id;
                    // _det is cleared as soon as the dialog is confirmed, without waiting for the
                    // server. The id is queued in _apagados only when the delete succeeds, and
                    // _msgCom reports either outcome.
                    _tAcao = Task.Run(() => Comunidade.ApagarReplay(id))
                        .ContinueWith(x =>
                        {
                            var r = Resultado(x);
                            if (r.Ok) _apagados.Enqueue(id);
                            _msgCom = r.Ok ? "Apagado." : r.Erro;
                        });
                    // a tela do replay apagado vai embora na hora
                    _det = null;
                }, false);
            }
            else
            {
                // Screen row i shows comment _rolComent + i; for example, offset 3 and row 2 give
                // comment 5. The loop stops at the first clicked button. It holds the lock because
                // a delete continuation may remove items from the same list.
                lock (_travaComent)
                for (int i = 0; i < 7; i++)
                {
                    int k = _rolComent + i;
                    if (k >= det.Comentarios.Count) break;
                    // Liking a comment needs a login and a free _tAcao; otherwise the loop just
                    // stops.
                    if (_cmCurtir[i] != null && _cmCurtir[i].Clicou())
                    {
                        if (!Comunidade.Logado) { Entrar(); break; }
                        if (_tAcao != null && !_tAcao.IsCompleted) break;
                        var cm = det.Comentarios[k];
                        _tAcao = Task.Run(() => Comunidade.CurtirComentario(cm))
                            .ContinueWith(x => { var r = Resultado(x); if (!r.Ok) _msgCom = r.Erro; });
                        break;
                    }
                    if (_cmResponder[i] != null && _cmResponder[i].Clicou())
                    {
                        if (!Comunidade.Logado) { Entrar(); break; }
                        // Only records the reply target; Comentar reads it and clears it when the
                        // comment is sent.
                        _respondendoA = det.Comentarios[k];
                        break;
                    }
                    if (_cmApagar[i] != null && _cmApagar[i].Clicou())
                    {
                        var cm = det.Comentarios[k];
                        // On success the comment is removed under the lock and the replay's count
                        // drops by one, floored at 0; on failure only the error is shown.
                        _tAcao = Task.Run(() => Comunidade.ApagarComentario(cm.Id))
                            .ContinueWith(x =>
                            {
                                var r = Resultado(x);
                                if (r.Ok) lock (_travaComent)
                                {
                                    det.Comentarios.Remove(cm);
                                    det.Item.Comentarios = Math.Max(0, det.Item.Comentarios - 1);
                                }
                                else _msgCom = r.Erro;
                            });
                        break;
                    }
                }
            }
        }

        /// <summary>Cliques sociais no detalhe: copiar o link, quem assistiu,
        /// e desistir da resposta em curso. True = algo foi tratado.</summary>
        private static bool CliquesSociaisDoDetalhe()
        {
            // Returns true whenever a click was consumed, even one that did nothing because a task
            // was busy, so UpdateDetalhe stops handling that frame.
            var det = _det;
            if (det == null) return false;
            if (_dCancelarResposta != null && _dCancelarResposta.Clicou()) { _respondendoA = null; return true; }
            if (_dCopiarLink != null && _dCopiarLink.Clicou())
            {
                var link = Comunidade.LinkDoReplay(det.Item.Id);
                bool copiado = false;
                // A null link skips the clipboard. A failed clipboard write is logged, and copiado
                // stays false.
                if (link != null) try
                {
                    GUIUtility.systemCopyBuffer = link;
                    copiado = true;
                }
                catch (Exception ex) { Plugin.Avisar("[comunidade] copiar link: " + ex.Message); }
                if (copiado)
                {
                    // o link que acabou de ser copiado não vira convite pra abrir o mesmo replay
                    _linkJaAberto = det.Item.Id;
                    // Clearing _idDoLink hides the open-link chip at once. LerLinkCopiado keeps it
                    // hidden, because the copied id now equals _linkJaAberto.
                    _idDoLink = null;
                }
                Controle.Status = copiado ? "Link copiado! Cole no WhatsApp, no Discord ou onde quiser — abre a página do replay."
                                          : "Não consegui copiar o link" + (link != null ? ": " + link : ".");
                Plugin.Registro.LogInfo("[comunidade] COPIAR LINK: " + (copiado ? "copiado" : "falhou"));
                return true;
            }
            if (_dQuemViu != null && _dQuemViu.Clicou())
            {
                // Busy still counts as handled, so a click here never falls through to the other
                // detail buttons.
                if (_tAcao != null && !_tAcao.IsCompleted) return true;
                var it = det.Item;
                _msgCom = "Buscando quem assistiu…";
                _tAcao = Task.Run(() => Comunidade.QuemViu(it.Id)).ContinueWith(x =>
                {
                    var r = Resultado(x);
                    _msgCom = "";
                    // The text is handed over through _quemViuTexto, and UpdateDetalhe shows it on
                    // a later frame. An error with no message gets a fixed fallback.
                    _quemViuTexto = r.Ok ? r.Valor : (r.Erro ?? "Não consegui ver quem assistiu.");
                });
                return true;
            }
            return false;
        }

        /// <summary>Quando o link de entrar no site chega: abre no navegador do sistema.</summary>
        private static void OlharSite()
        {
            // Polled each frame from DesenharOrdens. Nothing happens until the task finishes.
            // _tSite is cleared before the result is read, so each result opens the browser at
            // most once.
            if (_tSite == null || !_tSite.IsCompleted) return;
            var t = _tSite;
            _tSite = null;
            var r = Resultado(t);
            if (r.Ok && r.Valor != null)
            {
                try
                {
                    Application.OpenURL(r.Valor);
                    Controle.Status = "Abri o site no navegador: confirme lá que é você (o link vale 5 minutos).";
                    Plugin.Registro.LogInfo("[comunidade] ENTRAR NO SITE: link aberto no navegador");
                }
                catch (Exception ex) { Controle.Status = "Não consegui abrir o navegador: " + ex.Message; }
            }
            else Controle.Status = "Não consegui abrir o site: " + (r.Erro ?? "?");
        }

        /// <summary>
        /// Lê a área de transferência (no máximo uma vez a cada PISCA_RECADO) atrás de um
        /// link de replay ainda não aberto. Se a leitura falhar, não há link.
        /// </summary>
        private static void LerLinkCopiado()
        {
            // Throttled on unscaled time, so the clipboard is read at most once every PISCA_RECADO
            // seconds, whatever the time scale is.
            if (Time.unscaledTime < _proxLeituraLink) return;
            _proxLeituraLink = Time.unscaledTime + PISCA_RECADO;
            string texto = null;
            try { texto = GUIUtility.systemCopyBuffer; } catch { }
            string achado = LinkDoReplay.IdDe(texto, Comunidade.Url);
            // If the clipboard holds a link to replay X and X is not _linkJaAberto, X becomes
            // _idDoLink. A failed read, text without a replay link, or the id already opened all
            // leave it null.
            _idDoLink = achado != null && achado != _linkJaAberto ? achado : null;
        }

        /// <summary> Manda o comentário que está na caixa do detalhe (como resposta,
        /// se houver uma em curso). </summary>
        private static void Comentar()
        {
            var det = _det;
            // Nothing is sent when there is no detail, no field, or only whitespace. When logged
            // out, a login starts and the text stays in the field so it can be sent again.
            if (det == null || _dCampo == null) return;
            string texto = (_dCampo.Texto ?? "").Trim();
            if (texto.Length == 0) return;
            if (!Comunidade.Logado)
            {
                // comentar pede conta: entra antes
                Entrar();
                _msgCom = "Entrando… envie de novo em alguns segundos.";
                return;
            }
            // Returns before the field is cleared, so a comment typed during another send is kept.
            if (_tAcao != null && !_tAcao.IsCompleted) return; // espera o envio em curso
            _dCampo.Texto = "";
            // Replies always point at a thread root. Replying to comment C, which itself answers
            // A, sends A's id, so threads stay one level deep.
            string respondeA = _respondendoA != null ? (_respondendoA.RespondeA ?? _respondendoA.Id) : null;
            _respondendoA = null;
            _tAcao = Task.Run(() => Comunidade.Comentar(det.Item.Id, texto, respondeA)).ContinueWith(x =>
            {
                var r = Resultado(x);
                if (r.Ok && r.Valor != null)
                {
                    var novo = r.Valor;
                    lock (_travaComent)
                    {
                        // Insert position: an admin comment goes first. A non-admin top-level
                        // comment goes after the leading admin block, so in [Adm, Adm, U] it lands
                        // at 2. A reply goes right after its parent and that parent's run of
                        // replies, or at the end if the parent is not in the list.
                        int pos = 0;
                        if (!novo.Autor.Admin)
                            while (pos < det.Comentarios.Count && det.Comentarios[pos].Autor.Admin) pos++;
                        if (!string.IsNullOrEmpty(novo.RespondeA))
                        {
                            int pai = det.Comentarios.FindIndex(m => m.Id == novo.RespondeA);
                            if (pai >= 0)
                            {
                                // a resposta entra logo depois da cadeia do seu pai
                                pos = pai + 1;
                                while (pos < det.Comentarios.Count && det.Comentarios[pos].RespondeA == novo.RespondeA) pos++;
                            }
                            else pos = det.Comentarios.Count;
                        }
                        det.Comentarios.Insert(pos, novo);
                        // The replay's comment count grows together with the list, under the same
                        // lock.
                        det.Item.Comentarios++;
                    }
                }
                else
                {
                    // Falls back to a fixed message when the server gave no error text. The unsent
                    // text is handed back through _comentarioDevolvido.
                    _msgCom = r.Erro ?? "A Comunidade respondeu algo que não entendi.";
                    // o texto que não foi pro ar volta pra caixa — nunca se perde um comentário
                    Interlocked.Exchange(ref _comentarioDevolvido, texto);
                }
            });
        }

        // ==================================================================== LISTA: UMA VEZ SÓ

        /// <summary>Cria as peças da tela, uma vez só.</summary>
        private static void Criar()
        {
            // _criado makes every later call a no-op. The phone-only pieces (_selo, _bDiag, _fB,
            // the diag controls) exist only when Toque.Celular is true, so any code that touches
            // them must check it too, as NascerNaOrdem does.
            if (_criado) return;
            _criado = true;
            _fundo = _c.NovaCaixa();
            _painel = _c.NovaCaixa(true);
            _lateral = _c.NovaCaixa(true);
            _status = _c.NovoRotulo();
            _vazio = _c.NovoRotulo();
            _status.Quebrar = true;
            _fechar = _c.NovoBotao();
            _bDisco = _c.NovoBotao();
            _bPasta = _c.NovoBotao();
            _bTelaCheia = _c.NovoBotao();
            for (int i = 0; i < _cantoTela.Length; i++) _cantoTela[i] = _c.NovaCaixa();
            for (int i = 0; i < 3; i++)
            {
                _abaFundo[i] = _c.NovaCaixa(true); _abaMarca[i] = _c.NovaCaixa();
                _abaNome[i] = _c.NovoRotulo(true); _abaNome[i].FonteDoMenu = Ui.TemBotoesDoJogo;
                _abaConta[i] = _c.NovoRotulo();
            }
            for (int i = 0; i < 4; i++) _ordens[i] = _c.NovoBotao();
            _soComigo = _c.NovoBotao();
            _bAtualizar = _c.NovoBotao();
            _bPublicarVersao = _c.NovoBotao(); _bAbrirLink = _c.NovoBotao();
            _bSite = _c.NovoBotao();
            _maisCom = _c.NovoBotao();
            _entrar = _c.NovoBotao();
            _conectado = _c.NovoRotulo();
            // LINHAS list rows, each with a background, strip, cover, icon, dot, two text lines,
            // badge, date, numbers and six buttons.
            for (int i = 0; i < LINHAS; i++)
            {
                _lFundo[i] = _c.NovaCaixa(true); _lFaixa[i] = _c.NovaCaixa();
                _lCapa[i] = _c.NovaImagem(); _lIcone[i] = new Icone(_c); _lPonto[i] = _c.NovaCaixa(true);
                _l1[i] = _c.NovoRotulo(true); _l2[i] = _c.NovoRotulo();
                _lSeloFundo[i] = _c.NovaCaixa(true); _lSelo[i] = _c.NovoRotulo();
                _lData[i] = _c.NovoRotulo();
                _lNumeros[i] = _c.NovoRotulo(true);
                _lB1[i] = _c.NovoBotao(); _lB2[i] = _c.NovoBotao(); _lB3[i] = _c.NovoBotao();
                _lB4[i] = _c.NovoBotao(); _lB5[i] = _c.NovoBotao(); _lB6[i] = _c.NovoBotao();
            }
            _busca = _c.NovoCampo(); _busca.Limite = 60;
            _busca.Dica = "Buscar jogador";
            _busca.AoConfirmar = _ => { Teclado.Foco = null; };
            _fPapel = _c.NovoBotao(); _fMapa = _c.NovoBotao(); _fRoupa = _c.NovoBotao(); _fLimpar = _c.NovoBotao();
            _maisHist = _c.NovoBotao(); _maisResto = _c.NovoRotulo(); _importar = _c.NovoBotao();
            _popFundo = _c.NovaCaixa(true);
            for (int i = 0; i < OPCOES; i++) _popBotao[i] = _c.NovoBotao();
            _dCapa = _c.NovaImagem();
            _dTitulo = _c.NovoRotulo(true); _dAutor = _c.NovoRotulo(); _dInfo = _c.NovoRotulo(); _dInfo.Quebrar = true;
            _dAssistir = _c.NovoBotao(); _dCurtir = _c.NovoBotao(); _dApagar = _c.NovoBotao(); _dVoltar = _c.NovoBotao();
            _dEnviar = _c.NovoBotao();
            _dCampo = _c.NovoCampo(); _dCampo.Limite = 300;
            _dCampo.Dica = "Escreva um comentário e aperte Enter";
            // Seven comment rows, matching the 7-row window that UpdateDetalhe scrolls and
            // hit-tests.
            for (int i = 0; i < 7; i++)
            {
                _cmFundo[i] = _c.NovaCaixa(true); _cmTxt[i] = _c.NovoRotulo();
                _cmApagar[i] = _c.NovoBotao(); _cmCurtir[i] = _c.NovoBotao(); _cmResponder[i] = _c.NovoBotao();
            }
            _dQuemViu = _c.NovoBotao(); _dCancelarResposta = _c.NovoBotao();
            _dRespondendo = _c.NovoRotulo(); _dCopiarLink = _c.NovoBotao();
            _reserva = _c.NovoBotao();
            _discoFundo = _c.NovaCaixa(true);
            _lDiscoTitulo = _c.NovoRotulo(true); _lDiscoTxt = _c.NovoRotulo();
            _lManter = _c.NovoRotulo();
            _lLimpezaTxt = _c.NovoRotulo();
            _lDiscoTxt.Quebrar = true; _lLimpezaTxt.Quebrar = true;
            _bLimpeza = _c.NovoBotao(); _bMenos = _c.NovoBotao(); _bMais = _c.NovoBotao(); _bLimpar = _c.NovoBotao();
            _dicaFundo = _c.NovaCaixa(true); _dicaTxt = _c.NovoRotulo(); _dicaTxt.Quebrar = true;
            _mVeu = _c.NovaCaixa(); _mCaixa = _c.NovaCaixa(true);
            _mT = _c.NovoRotulo(true); _mX = _c.NovoRotulo(); _mX.Quebrar = true;
            _mBSim = _c.NovoBotao(); _mBNao = _c.NovoBotao();
            _mCampo = _c.NovoCampo(); _mCampo.Limite = 60; _mCampo.Dica = "Nome do momento";
            for (int i = 0; i < 2; i++) _mBOp[i] = _c.NovoBotao();
            if (Toque.Celular)
            {
                _selo = _c.NovoRotulo(); _selo.Quebrar = true;
                _bDiag = _c.NovoBotao(); _bReligar = _c.NovoBotao();
                _fB = new Botao[4];
                for (int i = 0; i < 4; i++) _fB[i] = _c.NovoBotao();
                _diagTxt = _c.NovoRotulo(); _diagFechar = _c.NovoBotao();
                _diagCopiar = _c.NovoBotao(); _diagReligar = _c.NovoBotao();
                // On phones, the on-screen keyboard's OK sets _mDone, which confirms the modal.
                _mCampo.AoConfirmar = _ => _mDone = true; // o OK do teclado confirma o modal
            }
        }

        /// <summary>Uma vez por raiz nova: passa por todas as peças na ordem de desenho,
        /// escondidas, pra que nasçam nessa ordem.</summary>
        private static void NascerNaOrdem()
        {
            // The root's instance id identifies a new root. A null root or any failure gives 0,
            // and the method skips. _raizAquecida records the last root handled, so the pass runs
            // again only when the root object changes.
            int raiz;
            try
            {
                var t = _c.Raiz;
                raiz = t != null ? t.gameObject.GetInstanceID() : 0;
            }
            catch { raiz = 0; }
            if (raiz == 0 || raiz == _raizAquecida) return;
            // Set before the work, so if the pass throws, the same root is not retried.
            _raizAquecida = raiz;
            try
            {
                var textura = Ui.SpriteQuadrado().texture;
                var fora = new Rect(-20, -20, 4, 4);
                _fundo.Esconder();
                _painel.Esconder();
                _lateral.Esconder();
                for (int i = 0; i < 3; i++)
                {
                    _abaFundo[i].Esconder(); _abaMarca[i].Esconder();
                    _abaNome[i].Esconder(); _abaConta[i].Esconder();
                }
                _bDisco.Esconder();
                _bPasta.Esconder();
                _fechar.Esconder();
                _bTelaCheia.Esconder();
                foreach (var canto in _cantoTela) canto.Esconder();
                if (Toque.Celular)
                {
                    _selo.Esconder(); _bDiag.Esconder(); _bReligar.Esconder();
                }
                _busca.Esconder();
                _fPapel.Esconder(); _fMapa.Esconder(); _fRoupa.Esconder(); _fLimpar.Esconder();
                for (int i = 0; i < 4; i++) _ordens[i].Esconder();
                _soComigo.Esconder();
                _entrar.Esconder();
                _conectado.Esconder();
                _importar.Esconder();
                for (int i = 0; i < LINHAS; i++)
                {
                    _lFundo[i].Esconder(); _lFaixa[i].Esconder();
                    // Covers get an off-screen 4x4 rect with the square sprite's texture before
                    // being hidden.
                    _lCapa[i].Por(fora, textura, true); _lCapa[i].Esconder();
                    _lIcone[i].Esconder(); _lPonto[i].Esconder();
                    _l1[i].Esconder(); _lSeloFundo[i].Esconder(); _lSelo[i].Esconder();
                    _l2[i].Esconder(); _lData[i].Esconder(); _lNumeros[i].Esconder();
                    _lB1[i].Esconder(); _lB2[i].Esconder(); _lB3[i].Esconder();
                    _lB4[i].Esconder(); _lB5[i].Esconder(); _lB6[i].Esconder();
                }
                _vazio.Esconder();
                _maisHist.Esconder(); _maisResto.Esconder(); _maisCom.Esconder();
                _status.Esconder();
                _dCapa.Por(fora, textura, true); _dCapa.Esconder();
                EsconderDetalhe();
                EsconderPop();
                EsconderPainelDisco();
                _dicaFundo.Esconder(); _dicaTxt.Esconder();
                _mVeu.Esconder(); _mCaixa.Esconder(); _mT.Esconder(); _mX.Esconder();
                _mCampo.Esconder(); _mBSim.Esconder(); _mBNao.Esconder();
                for (int i = 0; i < 2; i++) _mBOp[i].Esconder();
                // Phone-only pieces are touched only under Toque.Celular, because Criar builds
                // them only there.
                if (Toque.Celular) EsconderCaixaDoCelular();
                _reserva.Esconder();
                Plugin.Registro.LogInfo("[replay] lista: peças criadas na ordem de desenho (raiz nova " + raiz + ")");
            }
            catch (Exception ex) { Plugin.Avisar("[replay] lista: criar na ordem: " + ex.Message); }
        }

        /// <summary>Desenha a tela: fechada, só o botão REPLAYS da reserva; aberta,
        /// abas, lista (ou o detalhe da Comunidade), rodapé, dica e modal.</summary>
        public static void Desenhar()
        {
            // Fully closed with no reserve button means hide everything and stop. If _c.Preparar
            // fails, the whole frame is skipped. Criar must run before NascerNaOrdem, because the
            // latter touches the pieces.
            bool reserva = BotaoMenu.ReservaVisivel;
            if (!Aberta && !reserva) { _c.Mostrar(false); return; }
            if (!_c.Preparar()) return;
            Criar();
            NascerNaOrdem();
            _c.Mostrar(true);
            // Closed but with the reserve visible, only the REPLAYS button is drawn; everything
            // else is hidden.
            if (!Aberta)
            {
                EsconderTudo();
                _reserva.Por(Reserva, "REPLAYS", false, true, 22f);
                return;
            }
            _reserva.Esconder();
            var painel = Painel; var lateral = Lateral;
            // In window mode the full-screen backdrop is hidden; otherwise it covers Camada.W x
            // Camada.H.
            if (NaJanela) _fundo.Esconder();
            else _fundo.Por(new Rect(0, 0, Camada.W, Camada.H), Ui.CorFundo, true);
            _painel.Por(painel, Ui.CorPainel, true);
            _lateral.Por(lateral, Ui.CorLateral, true);
            _fechar.Por(BFechar, Glifo('×', true, "X"), false, true, CURTA); // ícone × do jogo, ou um X
            DesenharTelaCheia();
            // The history is refreshed only while its tab is showing.
            if (_aba == Aba.Historico) AtualizarHistorico();
            DesenharAbas();
            // abrir a pasta dos replays, nas três abas
            _bPasta.Por(BPasta, "ABRIR PASTA", false, Recursos.AbrirPasta, BORDA_DIREITA);
            DesenharDisco();
            if (Toque.Celular) DesenharLateralDoCelular();

            // a tela de DETALHE do replay da Comunidade
            bool detalheAberto = _aba == Aba.Comunidade && (_det != null || _tDet != null);
            // The detail replaces the list and the order chips. _textoDoVazio and _dicaIdx are
            // reset so no empty-list text or hover tip carries over.
            if (detalheAberto)
            {
                EsconderLinhas();
                EsconderOrdens();
                _vazio.Esconder();
                _textoDoVazio = null;
                DesenharDetalhe();
                _dicaIdx = -1;
            }
            else
            {
                EsconderDetalhe();
                if (_aba == Aba.Comunidade) DesenharOrdens(); else EsconderOrdens();
                DesenharLinhas();
            }
            var conteudo = Conteudo;
            // IMPORTAR só na aba dos Salvos
            if (_aba == Aba.Salvos && !detalheAberto && Recursos.Importar)
                _importar.Por(new Rect(conteudo.x, conteudo.y, CARTAO_COM, 44),
                    _trabalho == T_IMPORTAR ? "IMPORTANDO…" : "IMPORTAR", _trabalho == T_IMPORTAR, true, PX_CHIP);
            else _importar.Esconder();
            // as linhas de filtros só existem na aba do Histórico
            if (_aba == Aba.Historico && !detalheAberto) DesenharFiltros(); else EsconderFiltros();
            // The footer is told whether the detail is open. The tip and the modal come last in
            // the frame.
            DesenharRodape(detalheAberto);
            DesenharDica();
            DesenharModal();
        }

        /// <summary>Número em texto, guardado pra não alocar a cada quadro; zero ou menos
        /// vira vazio.</summary>
        private static string Num(int n)
        {
            // Caches each positive number's text so a repeated count allocates no string. The
            // whole cache is dropped past 2000 entries. For example, Num(0) gives "" and Num(12)
            // gives "12", which is then cached.
            if (n <= 0) return "";
            if (_numeros.TryGetValue(n, out string s)) return s;
            if (_numeros.Count > 2000) _numeros.Clear();
            s = n.ToString(CultureInfo.InvariantCulture);
            _numeros[n] = s;
            return s;
        }

        // ---------------------------------------------------------------- abas

        private static void DesenharAbas()
        {
            var mouse = Camada.Mouse;
            // A hover mark shows only when no modal and no disk summary are open, and never on the
            // active tab. On phones the finger must also be held down.
            bool interativo = !_modal && !_discoAberto; // o modal e o resumo do disco roubam o mouse
            // O nome de cada aba junto do número; a Comunidade fica sem número.
            var disco = Catalogo.Espaco;
            for (int i = 0; i < 3; i++)
            {
                var r = RetAba(i);
                bool ativa = _aba == (Aba)i;
                bool marcado = false;
                if (Toque.Celular)
                    marcado = interativo && !ativa && Toque.Segurando && r.Contains(mouse);
                else
                    marcado = interativo && !ativa && r.Contains(mouse);
                if (Toque.Celular) Toque.RegistrarAlvo(r);
                // Tab 0 shows the full catalog count. Tab 1 shows the loaded saved list while it
                // is active, and otherwise the disk summary's Salvos count, or 0 without a
                // summary. Tab 2 gets no count, and zero shows as blank through Num.
                string conta = i == 0 ? Num(Catalogo.Todas.Count)
                             : i == 1 ? Num(_aba == Aba.Salvos ? _salvos.Count : (disco != null ? disco.Salvos : 0))
                             : "";
                // With the game's button sprites, the tab shows the lit sprite when active or
                // hovered, and its count and side mark are hidden.
                if (Ui.TemBotoesDoJogo)
                {
                    // botão do jogo: apagado por padrão, aceso na hover e na aba selecionada
                    _abaFundo[i].UsarSprite(ativa || marcado ? Ui.BotaoJogoAceso : Ui.BotaoJogo);
                    _abaFundo[i].Por(r, Color.white, true);
                    _abaMarca[i].Esconder();
                    _abaNome[i].Por(new Rect(r.x + 8, r.y, r.width - 16, r.height),
                        ABAS[i], 26f, Color.white, TextAlignmentOptions.Center, true);
                    _abaConta[i].Esconder();
                }
                else
                {
                    _abaFundo[i].Por(r, ativa ? Ui.CorLinhaHover : Ui.CorLinha, ativa || marcado);
                    _abaMarca[i].Por(new Rect(r.x, r.y + 12, 4f, r.height - 24), Ui.CorAtivo, ativa);
                    // The name leaves 84 px for the count when there is one, and 26 px otherwise.
                    _abaNome[i].Por(new Rect(r.x + BORDA_DIREITA, r.y, r.width - (conta.Length > 0 ? 84 : 26), r.height),
                        ABAS[i], 21f, ativa ? Color.white : Ui.CorApagado, TextAlignmentOptions.Left, true);
                    _abaConta[i].Por(new Rect(r.xMax - 76, r.y, 62, r.height),
                        conta, PX_CHIP, CorMudo, TextAlignmentOptions.Right, conta.Length > 0);
                }
            }
        }

        // ------------------------------------------------ comunidade: toolbar

        /// <summary> O nome do jogador logado (e ADMIN, se for), refeito só quando o nome
        /// ou o admin mudam. </summary>
        private static string TextoConectado()
        {
            string nome = Comunidade.Nome;
            bool adm = Comunidade.Admin;
            // ReferenceEquals compares string instances, so the text is rebuilt only when
            // Comunidade.Nome returns a different instance or the admin flag flips, not on every
            // frame.
            if (!ReferenceEquals(nome, _nomeDoConectado) || adm != _adminDoConectado)
            {
                _nomeDoConectado = nome; _adminDoConectado = adm;
                _textoConectado = Textos.Limpo(nome, OPCOES)
                    + (adm ? "  <color=#4fc3ff><b>ADMIN</b></color>" : "");
            }
            return _textoConectado;
        }

        /// <summary>A linha de cima da Comunidade: os quatro chips de ordem, SÓ COM VOCÊ,
        /// ABRIR REPLAY DO LINK, ENTRAR NO SITE, PUBLICAR (admin) e, à direita, ENTRAR
        /// ou o jogador conectado.</summary>
        private static void DesenharOrdens()
        {
            // Chips are laid left to right, and x advances by each width plus 8. Widths 100 and
            // 120 put the second chip at x+108 and the next at x+236. Window mode uses the short
            // names.
            var r = Conteudo;
            float x = r.x;
            bool logado = ComunidadeNoAr();
            bool janela = NaJanela;
            string[] nomes = janela ? ORDENS_CURTOS : ORDENS_NOME;
            float limiteDoTopo = LimiteDoTopo;
            for (int i = 0; i < 4; i++)
            {
                float w = LarguraChip(nomes[i]);
                _ordens[i].Por(new Rect(x, r.y, w, 44), nomes[i], _ordem == ORDENS[i], logado, PX_CHIP);
                x += w + 8;
            }
            string eu = MeuNome();
            // "SÓ COM VOCÊ" needs a name of at least 2 characters and, in window mode, room before
            // LimiteDoTopo. When it is hidden, _comigo is reset so the filter cannot stay on
            // invisibly.
            if (logado && eu.Length >= 2 && (!janela || x + LarguraChip("SÓ COM VOCÊ") <= limiteDoTopo))
            {
                float ws = LarguraChip("SÓ COM VOCÊ");
                _soComigo.Por(new Rect(x, r.y, ws, 44), "SÓ COM VOCÊ", _comigo, true, PX_CHIP);
                x += ws + 8;
            }
            else { _soComigo.Esconder(); _comigo = false; }
            // "ABRIR REPLAY DO LINK": aparece só com um link de replay copiado que
            // ainda não foi aberto (lido por LerLinkCopiado).
            if (Recursos.Social) LerLinkCopiado();
            if (logado && _idDoLink != null)
            {
                float wl = LarguraChip("ABRIR REPLAY DO LINK");
                _bAbrirLink.Por(new Rect(x, r.y, wl, 44), "ABRIR REPLAY DO LINK", true, true, PX_CHIP);
                x += wl + 8;
            }
            else _bAbrirLink.Esconder();
            // logado (ComunidadeNoAr) and Comunidade.Logado are separate checks; the site chip
            // needs both. The chip reads ABRINDO… while _tSite runs, and its flag is then passed
            // false.
            if (logado && Comunidade.Logado && Recursos.Social)
            {
                bool comSite = _tSite != null && !_tSite.IsCompleted;
                float ws = LarguraChip("ENTRAR NO SITE");
                _bSite.Por(new Rect(x, r.y, ws, 44),
                    comSite ? "ABRINDO…" : "ENTRAR NO SITE", false, !comSite, PX_CHIP);
                x += ws + 8;
            }
            else _bSite.Esconder();
            // These pollers run every frame the toolbar is drawn, whether or not their chips are
            // shown.
            OlharSite();
            if (logado && Comunidade.Logado && Comunidade.Admin && Recursos.Social)
            {
                // The publish chip shows PUBLICANDO… while its task runs, and its flag is passed
                // false until the task finishes.
                bool publicando = _tPublicarVersao != null && !_tPublicarVersao.IsCompleted;
                string txtPV = publicando ? "PUBLICANDO…" : "PUBLICAR v" + AvisoDeVersao.Minha;
                float wpv = LarguraChip(txtPV);
                _bPublicarVersao.Por(new Rect(x, r.y, wpv, 44), txtPV, false, !publicando, PX_CHIP);
                x += wpv + 8;
            }
            else _bPublicarVersao.Esconder();
            OlharPublicarVersao();
            // ENTRAR no canto direito; logado, o nome do jogador no lugar
            float lim = LimiteDoTopo;
            // ENTRAR gets a true flag only when the Community is reachable, the player is not
            // logged in, no login task is running, and the social features are on.
            bool entrar = logado && !Comunidade.Logado && (_tLogin == null || _tLogin.IsCompleted)
                && Recursos.Social;
            _entrar.Por(new Rect(lim - 130, r.y, 130, 44), "ENTRAR", false, entrar, PX_CHIP);
            bool mostrarConectado = Comunidade.Logado;
            // The connected name fills the gap between the last chip and the right limit,
            // right-aligned, with its width floored at 10 px.
            _conectado.Por(new Rect(x + 8, r.y, Mathf.Max(10, lim - x - 8), 44),
                mostrarConectado ? TextoConectado() : "", PX_CHIP, CorMudo, TextAlignmentOptions.Right, mostrarConectado);
        }

    }
}
