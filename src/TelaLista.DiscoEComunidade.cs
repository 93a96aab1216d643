/*
 * Runs the replay list's disk panel, its confirmation modal and the Community tab from per-frame
 * code. The Update methods read input and either act or close; the Desenhar methods lay widgets
 * out every frame, but rebuild their strings only when the values behind them change. A cleanup
 * goes through PedirLimpeza, then Confirmar, then ComecarLimpeza, which hands the deletion to
 * Trabalhar along with an action that logs the result and reloads Catalogo. Community requests
 * start with Task.Run and are stored in fields (_tLogin, _tLista, _tDet, _tCapas). PollComunidade
 * collects the finished tasks, so their results reach the shared list and detail state only from
 * there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PribeTia;

/// <summary>
/// A lista de replays e o detalhe de um deles — aba SALVOS e aba COMUNIDADE.
/// </summary>
public static partial class TelaLista
{
        // ---- limpeza do disco -------------------------------------------------

        private static void UpdateDisco()
        {
            // Escape closes the panel and ends the frame before any click is looked at.
            if (Input.GetKeyDown(KeyCode.Escape)) { _discoAberto = false; return; }
            // Clicks are handled only after _soltouDepoisDeAbrir is set, so a press that has not
            // yet been released after opening is not processed here.
            if (!_soltouDepoisDeAbrir || !Entrada.Clique) return;

            // On phones the four panel buttons are queued into _disputa in the same order they are
            // drawn, and Disputar settles between them before the click is handled.
            if (Toque.Celular)
            {
                _disputa.Add(_bLimpeza);
                _disputa.Add(_bMenos);
                _disputa.Add(_bMais);
                _disputa.Add(_bLimpar);
                Disputar();
            }

            // A click anywhere outside PainelDisco closes the panel instead of reaching its
            // controls.
            if (PainelDisco.Contains(Ponteiro)) CliqueNoDisco();
            else _discoAberto = false;
        }

        private static void DesenharDisco()
        {
            // Ligada, Manter and Previa are read once, so the whole draw works from one consistent
            // snapshot.
            bool ligada = Retencao.Ligada;
            int manter = Retencao.Manter;
            Retencao.PreviaLimpeza pv = Retencao.Previa;
            // The preview is trusted only if it was computed with the current settings. For
            // example, after Manter goes from 50 to 51, a preview built with 50 is ignored until a
            // new one arrives.
            bool previaOk = pv != null && pv.Ligada == ligada && pv.Manter == manter;
            // later is the number of files that would be deleted. It stays 0 when the preview is
            // stale or a save could not be read (SalvosCompletos false), which keeps the LIMPAR
            // button disabled.
            int later = previaOk && pv.SalvosCompletos ? pv.Candidatas.Count : 0;
            AtualizarTextosDoDisco(Catalogo.Espaco, ligada ? later : 0);
            // On a phone with the side bar compressed, the toggle shows only "DISCO" instead of
            // the cached summary.
            _bDisco.Por(BDisco, Toque.Celular && LateralApertada ? "DISCO" : _textoDisco, _discoAberto, true, 18f);
            // When the panel is closed, its widgets are hidden and no layout is done.
            if (!_discoAberto) { EsconderPainelDisco(); return; }

            // texto da tela de disco só é remontado quando muda
            if (ligada != _limpTxtLig || manter != _limpTxtManter || !ReferenceEquals(pv, _limpTxtPrevia) || _limpTxt == null)
            {
                // These fields are the cache keys. Because pv is compared with ReferenceEquals,
                // any new preview object triggers a rebuild, even one with the same numbers.
                _limpTxtLig = ligada; _limpTxtManter = manter; _limpTxtPrevia = pv;
                _limpTxtManterRot = "manter <b>" + manter + "</b>";
                if (!ligada)
                {
                    _limpTxt = "Desligada: nenhuma partida é apagada. Ligada, guarda só as mais novas de "
                        + "BelreRen Replay\\partidas — e sempre pergunta antes de apagar.";
                }
                else
                {
                    _limpTxt = "Guarda as " + manter + " mais novas GRAVADAS AQUI. Nunca apaga salvos, partida "
                        + "usada num salvo, aberta há < 7 dias, o BelreRen Olho nem "
                        + "importada (essa só sai à mão).\n";
                    if (!previaOk) _limpTxt += "<color=#8FA0BD>conferindo…</color>";
                    else if (!pv.SalvosCompletos) _limpTxt += "<color=#FF8FA3>um salvo ilegível: não apaga nada</color>";
                    else if (pv.Candidatas.Count == 0) _limpTxt += "<color=#4ADE80>nada passa do limite</color>";
                    else _limpTxt += "passam do limite: <b>" + pv.Candidatas.Count + "</b> (" + Catalogo.Megas(pv.Bytes) + ")";
                }
                // The button shows the count and size only when there is something to delete.
                // Otherwise pv is not touched, so a null preview is fine here.
                _limpTxtBotao = later > 0 ? "LIMPAR " + later + " (" + Catalogo.Megas(pv.Bytes) + ")…" : "LIMPAR…";
            }

            Rect painel = PainelDisco;
            _discoFundo.Por(painel, CorFlutuante);
            // Content is inset 20 px on each side and 16 px from the top. The 100 px size block
            // starts 34 px below the title, and y then jumps 146 px past both.
            float x = painel.x + 20f, largura = painel.width - 40f;
            float y = painel.y + 16f;
            _lDiscoTitulo.Por(new Rect(x, y, largura, 30f), "ESPAÇO EM DISCO", 19f, Ui.CorApagado, TextAlignmentOptions.Left);
            _lDiscoTxt.Por(new Rect(x, y + 34f, largura, 100f), _textoDiscoLateral, 18f, Ui.CorTexto, TextAlignmentOptions.Left);
            y += 146f;

            // ligadaOk is true only while no background job is stored in _trabalho. It is used to
            // disable LIMPAR during any job.
            bool ligadaOk = _trabalho == null;
            // While the T_LIMPAR job is running, the toggle reads "APAGANDO…" whatever the setting
            // is.
            _bLimpeza.Por(new Rect(x, y, largura, 46f), _trabalho == T_LIMPAR ? "APAGANDO…" : ligada ? "LIMPEZA: LIGADA" : "LIMPEZA: DESLIGADA", ligada, true, PX_CHIP);
            y += 58f;
            // The minus, plus and count widgets are only visible when cleanup is on. y advances 56
            // px only in that case, so the preview text moves up when cleanup is off.
            _bMenos.Por(new Rect(x, y, 46f, 44f), "-", visivel: ligada, px: 24f);
            _lManter.Por(new Rect(x + 54f, y, largura - 108f, 44f), _limpTxtManterRot, 19f, Color.white, TextAlignmentOptions.Center, ligada);
            _bMais.Por(new Rect(x + largura - 46f, y, 46f, 44f), "+", visivel: ligada, px: 24f);
            if (ligada) y += 56f;
            // The button is anchored to the bottom: panel bottom minus a 16 px margin minus its
            // own 46 px height.
            float botaoY = painel.yMax - 16f - 46f;
            // texto da previsão: até onde cabe antes do botão
            _lLimpezaTxt.Por(new Rect(x, y, largura, Mathf.Max(30f, (ligada ? botaoY - 10f : painel.yMax - 16f) - y)), _limpTxt, 16f, Ui.CorApagado, TextAlignmentOptions.Left);
            // LIMPAR is clickable only when cleanup is on, at least one file is over the limit,
            // and no job is running.
            _bLimpar.Por(new Rect(x, botaoY, largura, 46f), _limpTxtBotao, false, ligada && later > 0 && ligadaOk, PX_CHIP);
        }

        /// <summary>
        /// The cache is keyed by the identity of the EspacoEmDisco object and by the count. A null
        /// e means the disk is still being measured, and only placeholder text is set.
        /// </summary>
        private static void AtualizarTextosDoDisco(Catalogo.EspacoEmDisco e, int limpar)
        {
            // o texto do disco só é remontado quando o número MUDA
            if (_textoDiscoPronto && ReferenceEquals(e, _espacoDoTexto) && limpar == _limparDoTexto) return;
            _textoDiscoPronto = true; _espacoDoTexto = e; _limparDoTexto = limpar;
            if (e == null)
            {
                _textoDisco = "DISCO";
                _textoDiscoLateral = "<color=#8FA0BD>medindo o disco…</color>";
                return;
            }
            // The header shows an orange "limpar N" when N > 0. Otherwise it shows the combined
            // size of match files and saves.
            _textoDisco = "DISCO   " + (limpar > 0 ? "<color=#FFB86B>limpar " + limpar + "</color>"
                : "<color=#8FA0BD>" + Catalogo.Megas(e.BytesPartidas + e.BytesSalvos) + "</color>");
            _textoDiscoLateral = "Partidas  <b>" + e.Partidas + "</b> · <b>" + Catalogo.Megas(e.BytesPartidas) + "</b>"
                + "\n<color=#8FA0BD>   replay " + e.PartidasReplay + " · " + Catalogo.Megas(e.BytesReplay)
                + "\n   BelreRen Olho " + e.PartidasOlho + " · " + Catalogo.Megas(e.BytesOlho) + "</color>"
                + "\nSalvos  <b>" + e.Salvos + "</b> · <b>" + Catalogo.Megas(e.BytesSalvos) + "</b>";
        }

        private static void AbrirDisco()
        {
            // Opening the panel dismisses any popup and drops keyboard focus, so keys are no
            // longer routed to a text field.
            _discoAberto = true;
            _pop = Pop.Nada;
            Teclado.Foco = null;
            Plugin.Registro.LogInfo("[replay] lista: painel DISCO aberto (limpeza "
                + (Retencao.Ligada ? "ligada, manter " + Retencao.Manter : "desligada") + ")");
        }

        private static void PedirLimpeza()
        {
            // The checks run in this order: disk busy, cleanup off, stale preview, unreadable
            // save, nothing to delete. Confirmation is asked for only when all of them pass.
            if (EsperandoDisco()) return;
            if (!Retencao.Ligada)
            {
                Controle.Status = "Ligue a LIMPEZA primeiro.";
                return;
            }
            Retencao.PreviaLimpeza p = Retencao.Previa;
            // A missing preview, or one built with other settings, starts a catalogue reload. The
            // player then has to click again once the new preview exists.
            if (p == null || !p.Ligada || p.Manter != Retencao.Manter)
            {
                Controle.Status = "Conferindo as partidas… clique de novo em um instante.";
                Catalogo.Recarregar();
                return;
            }
            // If any save could not be read, the whole cleanup is refused rather than done in
            // part.
            if (!p.SalvosCompletos)
            {
                Controle.Status = "Um salvo não pôde ser lido — por segurança a limpeza não apaga nada.";
                Plugin.Avisar("[replay] limpeza: um salvo com origem ilegível — não apago nada");
                return;
            }
            if (p.Candidatas.Count == 0)
            {
                Controle.Status = "Nada pra limpar: são " + p.NaPasta + " partida(s) e as protegidas ficam.";
                return;
            }

            // The candidates are copied, and the confirm action captures this copy, so a preview
            // that changes while the dialog is open does not change what gets deleted.
            List<Retencao.CandidataLimpeza> lista = new List<Retencao.CandidataLimpeza>(p.Candidatas);
            // The invariant culture keeps the "/" and ":" in the date formats as literal
            // characters, whatever the machine's locale is.
            System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
            // Candidatas is non-empty here. Retencao lists the newest first, so the last entry is
            // the oldest.
            Retencao.CandidataLimpeza maisVelha = lista[^1], maisNova = lista[0];
            int n = lista.Count;
            string msg = n + (n == 1 ? " partida" : " partidas") + " de BelreRen Replay\\partidas · " + Catalogo.Megas(p.Bytes)
                + "\nda " + maisNova.Quando.ToString("dd/MM/yy HH:mm", CI) + " até a " + maisVelha.Quando.ToString("dd/MM/yy HH:mm", CI)
                + "\nFicam: as " + p.Manter + " mais novas gravadas aqui, as usadas em salvos, as abertas nos "
                + "últimos 7 dias, as importadas e todo o BelreRen Olho." + AvisoAbertasSemRegistro(CI)
                + "\nApaga de vez deste PC.";
            Plugin.Registro.LogInfo("[replay] limpeza: perguntando — apagar " + n + " partida(s), "
                + Catalogo.Megas(p.Bytes) + " (" + maisNova.Id + " … " + maisVelha.Id + "), manter " + p.Manter);
            // The title switches between singular and plural. ComecarLimpeza runs only if the
            // player presses APAGAR.
            Confirmar((n == 1 ? "APAGAR " + n + " PARTIDA ANTIGA?" : "APAGAR " + n + " PARTIDAS ANTIGAS?"),
                msg, "APAGAR", () => ComecarLimpeza(lista));
        }

        // aviso quando o registro de aberturas ainda não cobre os últimos 7 dias
        private static string AvisoAbertasSemRegistro(System.Globalization.CultureInfo CI)
        {
            try
            {
                // If opens have been recorded for less than 7 days, the 7-day protection cannot
                // cover the whole window. For example, a log started 3 days ago gives faixa = 3
                // days, so the warning with that local start time is added. Any exception leaves
                // the message without it.
                DateTime desde = Retencao.AbertasDesdeUtc;
                TimeSpan faixa = DateTime.UtcNow - desde;
                if (faixa.TotalDays >= 7d) return "";
                return "\n<color=#FFB86B>Aberturas só são anotadas desde " + desde.ToLocalTime().ToString("dd/MM HH:mm", CI)
                     + " — confira as datas acima.</color>";
            }
            catch { return ""; }
        }

        // a remoção vai pro fundo (numa thread)
        private static void ComecarLimpeza(List<Retencao.CandidataLimpeza> lista)
        {
            // The busy checks are repeated at confirm time, because state can change while the
            // dialog is open.
            if (EsperandoDisco() || AvisarSeOcupado()) return;
            long total = 0;
            // total is only used in the log line below.
            foreach (var c in lista) total += c.Bytes;
            // The work runs Retencao.Apagar and returns an action that logs each line, shows the
            // summary and reloads the catalogue. If Trabalhar returns false, nothing was started,
            // so no status or log is written.
            if (!Trabalhar(T_LIMPAR, () =>
                {
                    Retencao.ResultadoLimpeza r = Retencao.Apagar(lista);
                    return () =>
                    {
                        foreach (string linha in r.Linhas) Plugin.Registro.LogInfo("[replay] limpeza: " + linha);
                        Plugin.Registro.LogInfo("[replay] limpeza: fim — " + r.Apagadas + " apagada(s), " + r.Puladas
                            + " ficaram, " + r.Falhas + " falha(s), " + Catalogo.Megas(r.Bytes) + " liberados");
                        Recado(r.Recado);
                        // The reload refreshes the disk sizes and the preview after the files are
                        // gone.
                        Catalogo.Recarregar();
                    };
                }))
                return;
            Controle.Status = "Apagando " + lista.Count + " partida(s) antiga(s)…";
            Plugin.Registro.LogInfo("[replay] limpeza: CONFIRMADA — apagando " + lista.Count + " partida(s), "
                + Catalogo.Megas(total) + " (numa thread)");
        }

        private static void EsconderPainelDisco()
        {
            // Each panel widget is hidden one by one. EsconderDisco also hides the toggle button
            // that opens the panel.
            _discoFundo.Esconder();
            _lDiscoTitulo.Esconder();
            _lDiscoTxt.Esconder();
            _bLimpeza.Esconder();
            _bMenos.Esconder();
            _lManter.Esconder();
            _bMais.Esconder();
            _lLimpezaTxt.Esconder();
            _bLimpar.Esconder();
        }
        private static void EsconderDisco()
        {
            _bDisco.Esconder();
            EsconderPainelDisco();
        }

        // ---- modal ----------------------------------------------------------

        private static void UpdateModal()
        {
            // On phones, a modal with a non-zero _mTipo is handled entirely by
            // UpdateCaixaDoCelular.
            if (Toque.Celular && _mTipo != 0) { UpdateCaixaDoCelular(); return; }
            // digitando is read before the field handles this frame's input. Escape closes the
            // modal only when no text is being typed.
            bool digitando = Teclado.Digitando;
            if (_mComCampo && _mCampo != null) _mCampo.Tratar();

            if (Input.GetKeyDown(KeyCode.Escape) && !digitando)
            {
                _modal = false;
                return;
            }

            // Enter counts as OK only while the modal's own field has focus.
            bool ok = _mComCampo && ReferenceEquals(Teclado.Foco, _mCampo)
                      && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter));
            // no celular o OK também chega pelo "feito" do teclado
            if (Toque.Celular) { ok = ok || (_mComCampo && _mDone); _mDone = false; }
            // Until the opening press is released, only a keyboard OK gets past this point.
            if (!_soltouDepoisDeAbrir && !ok) return;

            // opções e os dois botões, na ordem do desenho
            if (Toque.Celular)
            {
                for (int i = 0; i < _mOpN; i++) _disputa.Add(_mBOp[i]);
                _disputa.Add(_mBSim);
                _disputa.Add(_mBNao);
                Disputar();
            }
            // An option toggle flips its value and returns, so the same click cannot also reach
            // Yes or No. Options are checked before the 0.6 s delay, so they respond immediately.
            for (int i = 0; i < _mOpN; i++)
                if (_mBOp[i] != null && Apertou(_mBOp[i]))
                {
                    _mOpValor[i] = !_mOpValor[i];
                    Plugin.Registro.LogInfo("[replay] lista: " + _mOpNome[i] + " = " + (_mOpValor[i] ? "SIM" : "NÃO") + " (caixa \"" + _mTitulo + "\")");
                    return;
                }

            // Yes and No react only once 0.6 s of unscaled time has passed since _modalDesde.
            if (Time.unscaledTime - _modalDesde < 0.6f) return;

            if (_mBNao != null && Apertou(_mBNao))
            {
                _modal = false;
                Teclado.Foco = null;
            }
            else if ((_mBSim != null && Apertou(_mBSim)) | ok)
            {
                // A name needs at least 3 characters after trimming. For example, " ab " trims to
                // "ab", length 2, so it is refused and the modal stays open.
                if (_mComCampo && (_mCampo.Texto ?? "").Trim().Length < 3)
                {
                    Controle.Status = "O nome precisa de pelo menos 3 letras.";
                    return;
                }
                // The modal is closed and focus cleared before the callback runs. Exceptions from
                // the callback are reported through Plugin.Avisar and do not leave the frame.
                _modal = false;
                Teclado.Foco = null;
                try { _mAoSim?.Invoke(); }
                catch (Exception e) { Plugin.Avisar("[replay] ação: " + e.Message); }
            }
        }

        // ---- Comunidade -----------------------------------------------------

        private static string MeuNome()
        {
            // Any failure while reaching the player's customization name gives an empty string.
            try { return (AmongUs.Data.DataManager.Player.Customization.Name ?? "").Trim(); }
            catch { return ""; }
        }

        private static void Entrar()
        {
            // Nothing happens when the Community is not configured, the player is already logged
            // in, or a login task is still running. This allows only one pending login at a time.
            if (!Comunidade.Configurada || Comunidade.Logado) return;
            if (_tLogin != null && !_tLogin.IsCompleted) return;
            // token e nome são lidos aqui, na thread do jogo
            string token = null;
            string nome = "";
            try
            {
                // Without an EOSManager instance the token stays null and is passed to Entrar as
                // null.
                if (DestroyableSingleton<EOSManager>.InstanceExists)
                    token = DestroyableSingleton<EOSManager>.Instance.UserIDToken;
            }
            catch { }
            try { nome = AmongUs.Data.DataManager.Player.Customization.Name; } catch { }
            _msgCom = "Entrando na Comunidade…";
            // The result is picked up and cleared by PollComunidade.
            _tLogin = Task.Run(() => Comunidade.Entrar(token, nome));
        }

        private static void PedirLista(bool acrescentar = false)
        {
            // Without configuration or network, the reason is shown and the list is emptied
            // instead of sending a request.
            if (!Comunidade.Configurada) { _msgCom = "A Comunidade ainda não está no ar."; _itensCom.Clear(); return; }
            string porqueSemRede = Comunidade.PorqueSemRede;
            if (porqueSemRede != null) { _msgCom = porqueSemRede; _itensCom.Clear(); return; }
            // When logged out, a login is started and the list request still goes out.
            if (!Comunidade.Logado) Entrar();
            // Appending asks for the next page. A fresh request clears the list and starts at page
            // 0. _pagina itself changes only when the response succeeds. For example, on page 2 a
            // failed append leaves _pagina at 2, so a retry asks for page 3 again.
            int pagina = acrescentar ? _pagina + 1 : 0;
            if (!acrescentar) { _itensCom.Clear(); _pagina = 0; }
            _paginaPedida = pagina;
            // ordem and jogador are copied to locals on the game thread, so the task uses the
            // values from the moment of the request.
            string ordem = _ordem;
            string jogador = _comigo ? MeuNome() : null;
            _msgCom = "Carregando…";
            _tLista = Task.Run(() => Comunidade.Listar(ordem, pagina, jogador));
        }

        // Task com falha ou sem resposta vira uma Resposta de erro em vez de exceção
        private static Comunidade.Resposta<T> Resultado<T>(Task<Comunidade.Resposta<T>> t)
            => t.IsFaulted || t.IsCanceled || t.Result == null
                ? new Comunidade.Resposta<T>() { Erro = "A Comunidade respondeu algo que não entendi." }
                : t.Result;

        private static void PollComunidade()
        {
            // Each task field is set to null before its result is read, so every completion is
            // handled exactly once.
            if (_tLogin != null && _tLogin.IsCompleted)
            {
                Task<Comunidade.Resposta<bool>> t = _tLogin;
                _tLogin = null;
                Comunidade.Resposta<bool> r = Resultado(t);
                _msgCom = r.Ok ? "" : r.Erro;
                if (r.Ok)
                {
                    Plugin.Registro.LogInfo("[replay] comunidade: entrou (admin=" + Comunidade.Admin + ")");
                    // After a login, the list is requested automatically only if the Community tab
                    // is showing and no detail is open or loading.
                    if (_aba == Aba.Comunidade && _det == null && _tDet == null)
                    {
                        _rolagem = 0f;
                        PedirLista();
                    }
                }
            }

            if (_tLista != null && _tLista.IsCompleted)
            {
                Task<Comunidade.Resposta<KeyValuePair<List<ItemComunidade>, bool>>> t = _tLista;
                _tLista = null;
                Comunidade.Resposta<KeyValuePair<List<ItemComunidade>, bool>> r = Resultado(t);
                if (r.Ok)
                {
                    _pagina = _paginaPedida;
                    // Pages are appended. _temMais says whether another page can be asked for.
                    _itensCom.AddRange(r.Valor.Key);
                    _temMais = r.Valor.Value;
                    // An empty result gets a message that depends on whether the "with me" filter
                    // (_comigo) is on.
                    _msgCom = _itensCom.Count == 0
                        ? (_comigo ? "Ninguém publicou (ainda) um replay com você na partida."
                                   : "Ainda não tem replay nessa ordem.")
                        : "";
                }
                else _msgCom = r.Erro;
            }

            if (_tDet != null && _tDet.IsCompleted)
            {
                Task<Comunidade.Resposta<DetalheComunidade>> t = _tDet;
                _tDet = null;
                Comunidade.Resposta<DetalheComunidade> r = Resultado(t);
                // A detail is accepted only when the response succeeded and carries an Item.
                // Otherwise the detail is cleared and an error is shown.
                if (r.Ok && r.Valor != null && r.Valor.Item != null)
                {
                    DetalheComunidade d = r.Valor;
                    // o detalhe passa a usar o mesmo item da lista, atualizado
                    ItemComunidade apontado = _itensCom.Find(x => x.Id == d.Item.Id);
                    if (apontado != null)
                    {
                        // The list entry is updated in place and the detail points to that same
                        // object, so later changes to the detail's item also show in its list row.
                        CopiarItem(d.Item, apontado);
                        d.Item = apontado;
                    }
                    _det = d;
                    _rolComent = 0;
                }
                else
                {
                    _det = null;
                    _msgCom = r.Ok ? "A Comunidade respondeu algo que não entendi." : r.Erro;
                }
            }

            // IDs queued in _apagados are drained here, and every list entry with that ID is
            // removed.
            while (_apagados.TryDequeue(out string apagado))
                _itensCom.RemoveAll(x => x.Id == apagado);

            // Interlocked.Exchange takes and clears the returned comment in one step, so it is
            // applied once. It goes back into the field only if the field is empty.
            if (Interlocked.Exchange(ref _comentarioDevolvido, null) is string voltou
                    && _dCampo != null && string.IsNullOrEmpty(_dCampo.Texto))
                _dCampo.Texto = voltou;          // não apaga o que o jogador digitou

            // Publish results are only drained while Palco is not mounted.
            if (!Palco.Montado)
                while (CaixaPublicar.Tirar(out CaixaPublicar.Resultado pub))
                    AplicarPublicacao(pub);

            if (_tCapas.Count > 0)
            {
                // Finished IDs are collected first and removed afterwards, because a Dictionary
                // cannot be modified while it is being enumerated.
                List<string> prontas = new List<string>();
                foreach (var par in _tCapas)
                    if (par.Value.IsCompleted) prontas.Add(par.Key);
                foreach (string id in prontas)
                {
                    Task<Comunidade.Resposta<byte[]>> t = _tCapas[id];
                    _tCapas.Remove(id);
                    Comunidade.Resposta<byte[]> r = Resultado(t);
                    Texture2D cap = r.Ok ? Midia.TexturaDe(r.Valor, 1600 * 576) : null;   // 1600x576
                    if (cap != null) GuardarCapa(id, cap);
                    else _capaDeNovoEm[id] = r.Ok ? float.PositiveInfinity : Time.unscaledTime + 30f;
                }
            }
        }

        private static void CopiarItem(ItemComunidade de, ItemComunidade para)
        {
            // Nullable fields keep their old value when the new one is null. Autor is replaced
            // only when the new one has a Puid. All other fields are always overwritten.
            para.Titulo = de.Titulo ?? para.Titulo;
            para.CriadoEm = de.CriadoEm ?? para.CriadoEm;
            if (de.Autor != null && de.Autor.Puid != null) para.Autor = de.Autor;
            para.MapId = de.MapId;
            para.Duracao = de.Duracao;
            para.Curtidas = de.Curtidas;
            para.Comentarios = de.Comentarios;
            para.Vistas = de.Vistas;
            para.CurtidoPorAdmin = de.CurtidoPorAdmin ?? para.CurtidoPorAdmin;
            para.EuCurti = de.EuCurti;
            para.NomesVermelhos = de.NomesVermelhos;
            para.Anonimizado = de.Anonimizado;
        }

        // até 4 capas baixando ao mesmo tempo; a que falhou só é pedida de novo depois do prazo
        private static UnityEngine.Texture2D CapaCom(string id)
        {
            // Empty IDs return no cover and start no download.
            if (string.IsNullOrEmpty(id)) return null;
            // A cache hit records the time of use in _capaUsada.
            if (_capasCom.TryGetValue(id, out Texture2D ja)) { _capaUsada[id] = Time.unscaledTime; return ja; }
            if (_capaDeNovoEm.TryGetValue(id, out float nova) && Time.unscaledTime < nova) return null;
            // Callers get null until the download is done and ask again on later frames. A new
            // download starts only when fewer than 4 are running.
            if (!_tCapas.ContainsKey(id) && _tCapas.Count < 4)
                _tCapas[id] = Task.Run(() => Comunidade.BaixarCapa(id));
            return null;
        }

        // limpa o estado antigo: nunca mostra o detalhe velho no replay novo
        private static void AbrirDetalhe(ItemComunidade it)
        {
            _det = null;
            _soltouDepoisDeAbrir = false;   // abriu: não é pra fechar no MESMO clique
            // The status line is cleared unless Controle is busy, so its progress text stays.
            if (!Controle.Ocupado) Controle.Status = "";
            _tDet = Task.Run(() => Comunidade.Abrir(it.Id));
            // The comment field is emptied so text typed for the previous replay is not carried
            // over.
            if (_dCampo != null) _dCampo.Texto = "";
        }

        private static void ConfirmarGravarTela(Salvo s, bool refazer)
        {
            // Nothing starts if the file is missing or the disk is busy.
            if (EsperandoDisco()) return;
            if (!File.Exists(s.ArquivoTrecho))
            {
                Controle.Status = "O arquivo deste momento sumiu.";
                return;
            }
            bool podeRefazerVideo = PodeRefazerVideo(s);
            // A redo request is honoured only when PodeRefazerVideo allows it.
            refazer &= podeRefazerVideo;
            if (refazer)
                Confirmar("REFAZER O VÍDEO DA COMUNIDADE?",
                    Textos.Limpo(s.Titulo, 60) + " · " + Gravacao.Relogio(s.Duracao)
                    + "\nO jogo abre este momento em tela cheia e grava o vídeo de novo, sozinho, em tempo real (leva "
                    + Gravacao.Relogio(s.Duracao) + ").\nEle grava a cópia que está na Comunidade (com os nomes e o "
                    + "chat como foram publicados), e o vídeo novo\nfica no lugar do que está no site. Nada é salvo "
                    + "neste PC.",
                    "REFAZER VÍDEO", () => { if (!EsperandoDisco()) PedirRefazerVideo(s); });
            else
                Confirmar("GRAVAR TELA?",
                    Textos.Limpo(s.Titulo, 60) + " · " + Gravacao.Relogio(s.Duracao) + "\n"
                    + GravarTela.TextoDaCaixaPara(s.Duracao, false) + (podeRefazerVideo
                        ? "\n\nEste momento está na Comunidade. Com MANDAR PRA COMUNIDADE: SIM eu REFAÇO o vídeo de lá\n"
                        + "(gravo a cópia publicada, não esta, e o vídeo novo cobre o que está no site)."
                        : ""),
                    "GRAVAR TELA", () =>
                    {
                        // The disk check is repeated at confirm time. Slot 0 of _mOpValor holds
                        // the option added after Confirmar, and its value is read when GRAVAR TELA
                        // is pressed.
                        if (EsperandoDisco()) return;
                        if (podeRefazerVideo && _mOpValor[0])
                            PedirRefazerVideo(s);
                        else
                        {
                            // A local recording first asks for a video file named after the title,
                            // then opens the moment for playback.
                            GravarTela.PedirVideo(GravadorDeVideo.ArquivoPara(s.Titulo), null);
                            Controle.AbrirArquivo(s.ArquivoTrecho, s.Titulo, true, null, s);
                        }
                    });
            // The option is offered only in the plain record dialog, and only for a moment that
            // can be redone.
            if (podeRefazerVideo && !refazer)
                OpcaoNoModal("MANDAR PRA COMUNIDADE (REFAZ O VÍDEO DE LÁ)", false);
        }

        private static void PedirRefazerVideo(Salvo s)
        {
            // The save's values are copied before Task.Run. ClipeComecaNoComecoDaPartida(s) is
            // evaluated inside the task, and any exception is only logged as a warning.
            string idCom = s.PublicadoId;
            string nome = s.Titulo;
            float dur = s.Duracao;
            Plugin.Registro.LogInfo("[replay] lista: REFAZER o vídeo do replay " + idCom + " (\"" + Textos.Limpo(nome, 60) + "\")");
            Controle.Status = "Vou refazer o vídeo deste momento pra Comunidade…";
            Task.Run(() => { try { GravadorDeVideo.PedirParaComunidade(idCom, nome, dur, GravadorDeVideo.ClipeComecaNoComecoDaPartida(s)); }
                catch (Exception e) { Plugin.Registro.LogWarning("[replay] refazer o vídeo do " + idCom + " (lista): " + e.Message); } });
        }

        private static void AplicarPublicacao(CaixaPublicar.Resultado r)
        {
            if (r == null) return;
            if (r.Ok)
            {
                // Fila == 2 appends the full-queue notice to the status.
                string cheio = r.Fila == 2 ? " " + GravadorDeVideo.RECADO_FILA_CHEIA : "";
                Controle.Status = (r.Ressalva != null ? "Publicado — atenção: " + r.Ressalva : "Publicado na Comunidade!") + cheio;
            }
            else Controle.Status = "Não publiquei: " + r.Erro;
            // If the list is open on the Salvos tab, the saves are reloaded so the published state
            // shows.
            if (Aberta && _aba == Aba.Salvos) _salvos = Salvos.Listar();
        }

        /// <summary>
        /// A redo needs a real publish ID (not empty and not "ja-publicado") and a duration of at
        /// most 1800.5. For example, 1800 passes and 1801 does not.
        /// </summary>
        private static bool PodeRefazerVideo(Salvo s)
            => s != null && !string.IsNullOrEmpty(s.PublicadoId) && s.PublicadoId != "ja-publicado"
               && s.Duracao <= 1800.5f;
}
