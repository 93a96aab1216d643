/*
 * Builds the hover and row texts for the replay list's history, saved and community tabs, and runs
 * slow disk jobs such as saving a whole match, preparing an anonymous match to send, and
 * importing. Texts are built as pairs: a rich version with TextMeshPro tags for display and a
 * plain version for measuring. Both are cached per item. Trabalhar allows one job at a time
 * through _trabalho and runs its body on a background thread. The body returns a continuation,
 * which is queued in _prontos and run on the game thread by PollTrabalhos. Recado routes messages
 * to the status line or keeps one for later. The disk panel toggles retention cleanup and its keep
 * count, and PerguntarLimpezaSePrecisar gives a single warning once a fresh catalogue read
 * arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PribeTia;

public static partial class TelaLista
{
    /// <summary>
    /// Returns the history tooltip as a pair: Key is the tagged text that gets drawn, and Value
    /// holds the same words without tags. The pair is cached in _textoDica per item, so it is built
    /// only on the first hover.
    /// </summary>
    private static KeyValuePair<string, string> TextoDica(ItemReplay it)
    {
        if (_textoDica.TryGetValue(it, out var pronto)) return pronto;
        var c = CultureInfo.InvariantCulture;
        var rico = new StringBuilder(512);
        var liso = new StringBuilder(512);
        // Appends to both builders together so the plain text always has the same words and line
        // breaks as the rich one, which keeps the measured height matching what is shown.
        void Por(string comCor, string semCor) { rico.Append(comCor); liso.Append(semCor); }
        // InvariantCulture keeps the dd/MM/yyyy HH:mm output independent of the machine's regional
        // settings.
        var data = it.Quando.ToString("dd/MM/yyyy HH:mm", c);
        // A size of zero or less shows "?" instead of calling Catalogo.Megas.
        var megasTxt = it.Bytes > 0 ? Catalogo.Megas(it.Bytes) : "?";
        Por($"<b>{data}</b>   ·   ", $"{data}   ·   ");
        var mapaTxt = $"{Gravacao.NomeDoMapa(it.MapId)}   ·   {Gravacao.Relogio(it.Duracao)}   ·   ";
        Por(mapaTxt, mapaTxt);
        Por($"<b>{megasTxt}</b> no disco", $"{megasTxt} no disco");
        // The host only gets a segment when it is non-empty. It goes through SemControle and then
        // Textos.Limpo with 18.
        if (!string.IsNullOrEmpty(it.Host)) { var t = $"   ·   host {Textos.Limpo(SemControle(it.Host), 18)}"; Por(t, t); }
        if (it.DoOlho) Por("   ·   <color=#8FA0BD>BelreRen Olho (antiga)</color>", "   ·   BelreRen Olho (antiga)");
        // When an item is both anonymous and imported, only the anonymous label appears because of
        // the else.
        if (it.Anonima) Por("   ·   <color=#8FA0BD>anônima, do BELREREN BR</color>", "   ·   anônima, do BELREREN BR");
        else if (it.Importada) Por("   ·   <color=#8FA0BD>importada de outro PC</color>", "   ·   importada de outro PC");
        // Any non-null Problema adds a red line, even an empty string.
        if (it.Problema != null) { var p = Textos.Limpo(it.Problema, 60); Por($"\n<color=#FF8FA3>{p}</color>", $"\n{p}"); }
        Por($"\n<color=#8FA0BD>{it.Jogadores} jogadores:</color>  ", $"\n{it.Jogadores} jogadores:  ");
        for (int i = 0; i < it.Nomes.Length; i++)
        {
            // Each name goes through SemMarcas, then SemControle, then Textos.Limpo with OPCOES.
            var n = Textos.Limpo(SemControle(SemMarcas(it.Nomes[i])), OPCOES);
            if (i > 0) Por(", ", ", ");
            // The recorder's name at EuIndice is bold and is followed by "(gravou)" for imported
            // matches or "(você)" otherwise. An EuIndice outside 0..Length-1 marks nobody. Other
            // names that match a non-empty search are yellow in the rich text only.
            if (i == it.EuIndice) Por($"<b>{n}</b>{(it.Importada ? " (gravou)" : " (você)")}", $"{n}{(it.Importada ? " (gravou)" : " (você)")}");
            else if (!_buscaAtual.Vazia && _buscaAtual.CasaNome(it, i)) Por($"<color=#FFD166><b>{n}</b></color>", n);
            else Por(n, n);
        }
        // An empty name array still shows the "N jogadores:" header, followed by this placeholder.
        if (it.Nomes.Length == 0) Por("<color=#8FA0BD>(sem nomes gravados)</color>", "(sem nomes gravados)");
        Por($"\n<color=#8FA0BD>{it.Id}</color>", $"\n{it.Id}");
        // The pair is stored before it is returned, so later hovers skip the builders entirely.
        var par = new KeyValuePair<string, string>(rico.ToString(), liso.ToString());
        _textoDica[it] = par;
        return par;
    }

    /// <summary>
    /// Null becomes "", empty stays as it is, and otherwise every match of Marca is replaced with
    /// nothing.
    /// </summary>
    private static string SemMarcas(string s) => string.IsNullOrEmpty(s) ? s ?? "" : Marca.Replace(s, "");
    // Zera o cache ao chegar Salvos novo.
    private static void ConferirTextosSalvos() { if (!ReferenceEquals(_salvos, _salvosDosTextos)) { _salvosDosTextos = _salvos; _textoSalvo.Clear(); _textoDicaSalvo.Clear(); } }

    /// <summary>
    /// Returns the saved-tab row texts: Key is the title cleaned with 60, and Value is the meta
    /// line. Both are cached per Salvo.
    /// </summary>
    private static KeyValuePair<string, string> TextosSalvo(Salvo s)
    {
        // Runs before the lookup so that entries keyed by objects from an older _salvos list are
        // dropped instead of returned.
        ConferirTextosSalvos();
        if (_textoSalvo.TryGetValue(s, out var pronto)) return pronto;
        // Map, clock and kind are joined by SEP. A green "publicado" appears only when PublicadoId
        // is non-empty, and "importado" is appended for imported saves.
        var meta = Gravacao.NomeDoMapa(s.MapId) + SEP + Gravacao.Relogio(s.Duracao) + SEP +
                   (s.PartidaInteira ? "partida inteira" : "momento") +
                   (string.IsNullOrEmpty(s.PublicadoId) ? "" : "  ·  <color=#4ADE80>publicado</color>") +
                   (s.Importado ? "  ·  importado" : "");
        var par = new KeyValuePair<string, string>(Textos.Limpo(s.Titulo, 60), meta);
        _textoSalvo[s] = par;
        return par;
    }

    /// <summary>
    /// Returns the saved-item tooltip as the same rich/plain pair that DesenharDica expects, cached
    /// in _textoDicaSalvo.
    /// </summary>
    private static KeyValuePair<string, string> TextoDicaSalvo(Salvo s)
    {
        ConferirTextosSalvos();
        if (_textoDicaSalvo.TryGetValue(s, out var pronto)) return pronto;
        var c = CultureInfo.InvariantCulture;
        var nome = Textos.Limpo(s.Titulo, 80);
        // The size segment is left out when Bytes is zero or less.
        var data = s.Criado.ToString("dd/MM/yyyy HH:mm", c) + "   ·   " + Gravacao.NomeDoMapa(s.MapId) + "   ·   " + Gravacao.Relogio(s.Duracao) +
                   (s.Bytes > 0 ? "   ·   " + Catalogo.Megas(s.Bytes) + " no disco" : "");
        var detalhe = (string.IsNullOrEmpty(s.PublicadoId) ? "só neste PC" : "publicado na Comunidade") + "   ·   " +
                      (s.PartidaInteira ? "partida inteira" : "momento") +
                      (s.NomesVermelhos ? "" : "   ·   sem nome vermelho") + (s.Travado ? "   ·   visão travada" : "") +
                      (s.Importado ? "   ·   importado" : "");
        // The rich version bolds the title and greys the detail line. The plain version keeps the
        // same three lines for measuring.
        var par = new KeyValuePair<string, string>(
            $"<b>{nome}</b>\n{data}\n<color=#8FA0BD>{detalhe}</color>",
            $"{nome}\n{data}\n{detalhe}");
        _textoDicaSalvo[s] = par;
        return par;
    }

    /// <summary>
    /// Returns the cached TextosCom for a community item, creating it on first sight. The object is
    /// mutated in place when counts change.
    /// </summary>
    private static TextosCom TextosDe(ItemComunidade it)
    {
        if (!_textoCom.TryGetValue(it, out var txt))
        {
            // Dropping every entry past 400 caps the cache. Rows still on screen simply rebuild on
            // their next lookup.
            if (_textoCom.Count > 400) _textoCom.Clear();    // linhas que sumiram de vista (a lista refeita troca os objetos)
            txt = new TextosCom { Titulo = Textos.Limpo(it.Titulo, 60) };
            // RoundtripKind makes a timestamp marked as UTC parse with Kind Utc, so it is
            // converted to local time. Other timestamps are kept as parsed. A missing or
            // unparsable value leaves TemData false.
            if (!string.IsNullOrEmpty(it.CriadoEm) && DateTime.TryParse(it.CriadoEm, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d))
            { txt.Quando = d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d; txt.TemData = true; }
            _textoCom[it] = txt;
        }
        // The author, place and number lines are rebuilt only when likes or comments differ from
        // the values stored with them.
        if (txt.Curtidas != it.Curtidas || txt.Comentarios != it.Comentarios)   // muda quando alguém mexe
        {
            txt.Curtidas = it.Curtidas; txt.Comentarios = it.Comentarios;
            // A null Autor is replaced by a fresh one, so its Nome and Admin are read from
            // defaults.
            var a = it.Autor ?? new Autor();
            txt.Autor = $"<b>{Textos.Limpo(a.Nome, OPCOES)}</b>" + (a.Admin ? $" <color=#4fc3ff>{Glifo('✔', false, "admin")}</color>" : "");
            txt.Onde = Gravacao.NomeDoMapa(it.MapId) + SEP + Gravacao.Relogio(it.Duracao) + (it.Anonimizado ? "  ·  sem nomes" : "");
            // Singular and plural are chosen per count. For example, 1 view, 3 likes and 0
            // comments gives "1 visualização · ♥ 3" with no comment part.
            txt.Numeros = $"{it.Vistas}" + (it.Vistas == 1 ? " visualização" : " visualizações") + $"   ·   <color=#ff8fa3>{Glifo('♥', false, "<3")} {it.Curtidas}</color>" + (it.Comentarios > 0 ? $"   {it.Comentarios}" + (it.Comentarios == 1 ? " coment." : " coments.") : "");
            txt.Meta = txt.Autor + SEP + txt.Onde;
        }
        return txt;
    }

    /// <summary>
    /// Draws the tooltip for the hovered row of the history or saved tab, or hides both of its
    /// pieces.
    /// </summary>
    private static void DesenharDica()
    {
        // && binds tighter than ||, so each index check applies only to its own tab's list.
        bool temDica = _aba == Aba.Historico && _dicaIdx < _hist.Count || _aba == Aba.Salvos && _dicaIdx < _salvos.Count;
        // The tooltip stays hidden on phones, under a modal, popup or open disk panel, with no
        // hovered row, or until the row has been hovered 0.6 s of unscaled time, so a paused game
        // still counts.
        bool mostrar = !Toque.Celular && !_modal && _pop == Pop.Nada && !_discoAberto && _dicaIdx >= 0 && temDica && Time.unscaledTime - _dicaDesde >= 0.6f;
        if (!mostrar) { _dicaFundo.Esconder(); _dicaTxt.Esconder(); return; }
        var par = _aba == Aba.Historico ? TextoDica(_hist[_dicaIdx]) : TextoDicaSalvo(_salvos[_dicaIdx]);   // texto rico / liso (medir não leva tag)
        var texto = par.Key;
        const float w = 700f, pad = 14f;
        // Height is measured from the plain text at size 19 and width 672, plus 28.
        float h = AlturaDoRecado(par.Value, 19f, w - 2 * pad) + 28f;   // mede a versão SEM tags
        var m = Camada.Mouse;
        // With Camada.W 1920 and the mouse at x 1500, the position 1520 clamps to 1212. The outer
        // Max keeps the upper bound at least 8 on screens narrower than 716.
        float x = Mathf.Clamp(m.x + 20f, 8f, Mathf.Max(8f, Camada.W - w - 8f));
        float y = m.y + 28f;
        // With H 1080, h 200 and mouse y 900, y is 928, and 928+200 exceeds 1072. So y becomes
        // Max(8, 900−200−14) = 686.
        if (y + h > Camada.H - 8f) y = Mathf.Max(8f, m.y - h - 14f);   // sem espaço embaixo, abre em cima do cursor
        var r = new Rect(x, y, w, h);
        _dicaFundo.Por(r, new Color(0.03f, 0.05f, 0.09f, 0.97f), true);
        // The text rectangle is inset by pad, nudged up 2 and made 4 taller than the inner box.
        _dicaTxt.Por(new Rect(r.x + pad, r.y + pad - 2f, w - 2 * pad, h - 2 * pad + 4f), texto, 19f, Ui.CorTexto,
            TextAlignmentOptions.Left, true);
    }

    // Já tem disco rodando?
    private static bool EsperandoDisco()
    {
        // Reads _trabalho once. When a job is running, this names it in the status line and
        // reports busy.
        var t = _trabalho;
        if (t == null) return false;
        Controle.Status = $"Espere terminar: {t}…";
        return true;
    }

    // Roda o trabalho pesado em segundo plano; o que volta dele roda na thread do jogo (PollTrabalhos).
    private static bool Trabalhar(string nome, Func<Action> corpo, Action<string> aoFalhar = null)
    {
        // Only one job runs at a time. A second request is refused and shows the running job's
        // name.
        if (_trabalho != null) { Controle.Status = $"Espere terminar: {_trabalho}…"; return false; }
        _trabalho = nome;
        try
        {
            // The body runs off the game thread and returns the continuation to run afterwards. An
            // exception turns into a continuation that logs the full exception and then calls
            // aoFalhar with the message, or Recado when aoFalhar is null.
            new Thread(() =>
            {
                Action fim;
                try { fim = corpo(); }
                catch (Exception e)
                {
                    var msg = e.Message;
                    var tudo = e.ToString();
                    fim = () =>
                    {
                        Plugin.Registro.LogWarning($"[replay] {nome}: {tudo}");
                        if (aoFalhar != null) { aoFalhar(msg); return; }
                        Recado($"Falhou ({nome}): {msg}");
                    };
                }
                // Something is always queued, so _trabalho is cleared after a failure or a null
                // continuation too. It is cleared on the game thread before fim runs, so fim may
                // start another job.
                _prontos.Enqueue(() => { _trabalho = null; fim?.Invoke(); });
            }) { IsBackground = true, Name = "PribeTia-disco", Priority = ThreadPriority.BelowNormal }.Start();
            return true;
        }
        catch (Exception e)
        {
            // If creating or starting the thread throws, the slot is released so later jobs can
            // run.
            _trabalho = null;
            Plugin.Avisar($"[replay] {nome}: não abri a thread: {e.Message}");
            return false;
        }
    }

    private static void PollTrabalhos()
    {
        // Runs at most 8 continuations per call and leaves the rest for the next call. A throwing
        // continuation is reported and the loop goes on.
        for (int n = 0; n < 8 && _prontos.TryDequeue(out var pronto); n++)
        {
            try { pronto(); }
            catch (Exception e) { Plugin.Avisar($"[replay] disco: {e.Message}"); }
        }
    }

    private static void Recado(string msg)
    {
        // While the list is closed or busy, the message is kept in _recadoGuardado, replacing any
        // message already kept there.
        if (Aberta && !Controle.Ocupado) { Controle.Status = msg; return; }
        _recadoGuardado = msg;
    }

    private static void LogarErroDaLimpeza()
    {
        // Takes UltimoErro and clears it before logging, so each cleanup error is reported once.
        var erro = Retencao.UltimoErro;
        if (erro == null) return;
        Retencao.UltimoErro = null;
        Plugin.Avisar($"[replay] limpeza: {erro}");
    }

    private static string NomeSugerido(ItemReplay it)
    {
        // The name reads "Partida de <role> no <map> — dd/MM HH:mm", and "de <role>" is dropped
        // when MeuPapel is null.
        var papel = it.MeuPapel != null ? Textos.NomeDoPapel(it.MeuPapel) : null;
        return (papel != null ? "Partida de " + papel : "Partida") + " no " + Gravacao.NomeDoMapa(it.MapId) + " — " +
               it.Quando.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks run in this order: disk busy, Problema, BELREREN BR item, and whole match already
    /// saved. Only then is the confirmation shown, prefilled with NomeSugerido.
    /// </summary>
    private static void PedirSalvarInteira(ItemReplay it)
    {
        if (it == null || EsperandoDisco()) return;
        if (it.Problema != null) { Controle.Status = $"Não dá pra salvar: {it.Problema}"; return; }
        if (it.DoBelrerenBr) { Controle.Status = "Partida do BELREREN BR não se salva: ela some em 30 dias."; return; }
        var espaco = Catalogo.Espaco;
        if (espaco != null && espaco.JaSalvaInteira(it))
        {
            Controle.Status = "Esta partida inteira já está na aba SALVOS.";
            Plugin.Registro.LogInfo($"[replay] histórico: SALVAR INTEIRA de {it.Id} — já existe um salvo 'partida inteira' dela");
            return;
        }
        Confirmar("SALVAR A PARTIDA INTEIRA?",
            it.Quando.ToString("dd/MM HH:mm") + " · " + Gravacao.NomeDoMapa(it.MapId) + " · " + Gravacao.Relogio(it.Duracao) +
            (it.Bytes > 0 ? " · " + Catalogo.Megas(it.Bytes) : "") +
            "\nVai pra aba SALVOS sem abrir o Freeplay (leva uns segundos).",
            "SALVAR", () => ComecarSalvarInteira(it, _mCampo != null ? _mCampo.Texto : ""), true, NomeSugerido(it));
    }

    private static void ComecarSalvarInteira(ItemReplay it, string nome)
    {
        // Checks again, because a job may have started while the confirmation was open.
        if (EsperandoDisco() || AvisarSeOcupado()) return;
        nome = (nome ?? "").Trim();
        // Folder, id and time are copied into locals so the worker thread never reads the item.
        var pasta = it.Pasta;
        var id = it.Id;
        var quando = it.Quando.ToString("dd/MM HH:mm");
        // Marks the match as opened for retention before the job starts. Any error this leaves in
        // Retencao is logged right after.
        Retencao.MarcarAberta(id);
        LogarErroDaLimpeza();
        if (!Trabalhar(T_INTEIRA, () =>
        {
            // GuardarInteira runs on the worker thread. Everything in the returned lambda runs
            // later on the game thread.
            var r = Salvos.GuardarInteira(pasta, nome);
            return () =>
            {
                _inteiraId = null;
                var s = r.Salvo;
                if (r.JaExistia)
                {
                    Plugin.Registro.LogInfo($"[replay] histórico: SALVAR INTEIRA de {id} — o mesmo momento já estava salvo: \"{s.Titulo}\" em {s.Pasta} (nada regravado)");
                    Recado($"Esta partida inteira já estava salva como \"{Textos.Limpo(s.Titulo, 50)}\".");
                }
                else
                {
                    Plugin.Registro.LogInfo($"[replay] histórico: SALVAR INTEIRA pronto — \"{s.Titulo}\" em {s.Pasta} ({r.Quadros} quadros, {Gravacao.Relogio(s.Duracao)}, {Catalogo.Megas(s.Bytes)}, leitura {r.MsLeitura} ms + gravação {r.MsGravacao} ms, sem Freeplay)");
                    Recado($"Salvo! \"{Textos.Limpo(s.Titulo, 50)}\" está na aba SALVOS ({Gravacao.Relogio(s.Duracao)} · {Catalogo.Megas(s.Bytes)}).");
                }
                // The saved list is reloaded only while that tab is showing, and its covers are
                // released first. The catalogue is reloaded either way.
                if (Aberta && _aba == Aba.Salvos) { LiberarCapasSalvos(); _salvos = Salvos.Listar(); }
                Catalogo.Recarregar();
            };
        }, msg =>
        {
            _inteiraId = null;
            Recado($"Não consegui salvar a partida inteira: {msg}");
        }))
            return;
        // Set only after the job has really started. Both the success and failure continuations
        // clear it again.
        _inteiraId = id;
        Controle.Status = $"Salvando a partida inteira de {quando}… (sem abrir o Freeplay)";
        Plugin.Registro.LogInfo($"[replay] histórico: SALVAR INTEIRA de {id} como \"{nome}\" — lendo {pasta} numa thread (sem Freeplay)");
    }

    /// <summary>
    /// O filme anônimo baixado vai pros Downloads do Android, fica anotado no mandados.json (o
    /// ApagarAntigos tira a cópia depois) e o compartilhar abre; a pasta de trabalho some.
    /// </summary>
    private static void DepoisDeBaixarParaMandar(MandarPartida.Preparo p)
    {
        // Cleared first, so every exit below leaves no send marked as running.
        _mandandoId = null;
        // A null result or any state other than Pronto shows the preparer's own text, or a generic
        // message.
        if (p == null || p.Situacao != MandarPartida.Situacao.Pronto) { Recado(p?.Texto ?? "Não consegui preparar a partida."); return; }
        // The finally removes the prepared file on every path past the readiness check, including
        // the early returns.
        try
        {
            var destino = CompartilharNoAndroid.Criar(Path.GetFileName(p.Arquivo), out string erro);
            if (destino == null) { Recado(erro ?? "Não consegui preparar o compartilhar."); return; }
            // If the copy fails, the half-written entry in Downloads is deleted before reporting.
            try { CompartilharNoAndroid.Copiar(p.Arquivo, destino.Descritor); }
            catch (Exception e)
            {
                // A cópia fecha o descritor ao sair; o que ficou pela metade em Downloads sai.
                CompartilharNoAndroid.Apagar(destino.Uri);
                Recado("Não consegui copiar a partida pra Downloads (" + e.Message + ").");
                return;
            }
            // The Uri is recorded only after a successful copy.
            MandarPartida.Anotar(PartidasDoServidor.ArquivoMandados, destino.Uri, DateTime.UtcNow);
            string falha = CompartilharNoAndroid.Abrir(destino.Uri, "Mandar a partida anônima");
            // A non-null return from Abrir is a failure text and is shown in place of the prompt.
            Recado(falha ?? "Escolha pra onde mandar a partida anônima.");
            Plugin.Registro.LogInfo("[belreren-br] MANDAR: " + Path.GetFileName(p.Arquivo) + " em " + destino.Uri + (falha != null ? " — " + falha : " — compartilhar aberto"));
        }
        finally { MandarPartida.Limpar(p.Arquivo); }
    }

    /// <summary>
    /// Prepares the anonymous file on a worker thread, then DepoisDeBaixarParaMandar copies and
    /// shares it on the game thread.
    /// </summary>
    private static void PedirMandar(ItemReplay it, string idDoServidor)
    {
        if (it == null || EsperandoDisco() || AvisarSeOcupado()) return;
        var pasta = it.Pasta;
        var id = it.Id;
        if (!Trabalhar(T_MANDAR, () =>
        {
            var p = PartidasDoServidor.PrepararMandar(pasta, idDoServidor);
            return () => DepoisDeBaixarParaMandar(p);
        }, msg =>
        {
            _mandandoId = null;
            Recado($"Não consegui preparar a partida: {msg}");
        }))
            return;
        _mandandoId = id;
        Controle.Status = "Preparando a partida anônima…";
    }

    private static void ImportarAnonimas()
    {
        // Returns silently while busy, and also when the import folder is missing or cannot be
        // checked.
        if (_trabalho != null) return;
        try { if (!Directory.Exists(Salvos.PastaImportar)) return; } catch { return; }
        Trabalhar(T_IMPORTAR, () =>
        {
            // The result is read only on the game thread, where its log lines, message and
            // catalogue reload are applied.
            var r = ImportarPartidas.SoAnonimas();
            return () =>
            {
                foreach (var l in r.Linhas) Plugin.Registro.LogInfo($"[replay] importar: {l}");
                if (r.Partidas > 0)
                    Recado(r.Partidas == 1 ? "Uma partida anônima chegou no HISTÓRICO." : $"{r.Partidas} partidas anônimas chegaram no HISTÓRICO.");
                else if (r.PrimeiroMotivo != null)
                    Recado($"Não importei: {r.PrimeiroMotivo}");
                if (r.Mexeu) Catalogo.Recarregar();
            };
        });
    }

    /// <summary>
    /// pedido is true for the button. A button press while busy shows the waiting message.
    /// Automatic visits skip when the folder is missing, while a button press goes ahead anyway.
    /// </summary>
    private static void Importar(bool pedido)
    {
        if (_trabalho != null) { if (pedido) EsperandoDisco(); return; }
        if (!pedido) { try { if (!Directory.Exists(Salvos.PastaImportar)) return; } catch { return; } }

        string deOnde = pedido ? "botão IMPORTAR" : (_aba == Aba.Historico ? "visita ao HISTÓRICO" : "visita à aba SALVOS");
        if (Trabalhar(T_IMPORTAR, () =>
        {
            var r = Salvos.Importar(pedido);
            var abriuPasta = false;
            // When a button press finds nothing on a platform with Explorer, the import folder is
            // opened from the worker thread. Errors there are ignored and leave abriuPasta false.
            if (pedido && r.Achados == 0 && Plataforma.TemExplorer)
            {
                try { Process.Start("explorer.exe", "\"" + r.Pasta + "\"")?.Dispose(); abriuPasta = true; } catch { }
            }
            return () =>
            {
                foreach (var l in r.Linhas) Plugin.Registro.LogInfo($"[replay] importar: {l}");
                // Only whole matches arrived and no .belreren, while SALVOS was showing, so the
                // list moves to the tab where they landed.
                var levou = r.Partidas > 0 && r.Importados == 0 && Aberta && _aba == Aba.Salvos;
                // The flag is raised only for the duration of IrPara, and finally restores it even
                // if IrPara throws.
                if (levou) { _semImportarNaVisita = true; try { IrPara(Aba.Historico); } finally { _semImportarNaVisita = false; } }
                // Automatic visits that find nothing stay silent. Button presses always report.
                if (pedido || r.Achados > 0)
                {
                    Plugin.Registro.LogInfo($"[replay] importar: .belreren {r.Importados} importado(s), {r.Repetidos} repetido(s), {r.Recusados} recusado(s) · partidas inteiras {r.Partidas} pro HISTÓRICO, {r.PartidasRepetidas} repetida(s), {r.PartidasRecusadas} recusada(s), {r.Ignorados} ignorada(s) · {r.Esperando} ainda copiando, {r.ProximaVez} pra próxima rodada, {r.Falhas} falha(s) — {r.Pasta} ({deOnde})" + (abriuPasta ? " · pasta aberta no Explorer" : "") + (levou ? " · lista levada pro HISTÓRICO" : ""));
                    // semBotao is true when the list is closed or not on SALVOS, so the hint says
                    // to revisit the tab instead of pressing IMPORTAR.
                    Recado(TextoDaImportacao(r, abriuPasta, !Aberta || _aba != Aba.Salvos));
                }
                if (r.Mexeu)
                {
                    if (Aberta && _aba == Aba.Salvos) { LiberarCapasSalvos(); _salvos = Salvos.Listar(); }
                    Catalogo.Recarregar();
                }
            };
        }) && pedido)
            Controle.Status = "Procurando .belreren e partidas inteiras em BelreRen Replay\\importar…";
    }

    /// <summary>
    /// With 2 whole matches, 0 repeated and 1 .belreren imported, this gives "2 partidas inteiras
    /// foram pro HISTÓRICO · 0 repetidas · 1 .belreren importado(s) pros SALVOS.".
    /// </summary>
    private static string TextoDaImportacao(Salvos.ResultadoImportacao r, bool abriuPasta, bool semBotao = false)
    {
        var deNovo = semBotao ? "volte a esta aba em uns segundos" : "IMPORTAR de novo";
        if (r.Achados == 0)
        {
            // When nothing was found, the first ignored item's reason takes priority over the
            // folder hint.
            if (r.Ignorados > 0) return $"Nada pra importar: {Textos.Limpo(r.PrimeiroIgnorado ?? "?", 120)}.";
            return abriuPasta
                ? "Solte na pasta que abriu (BelreRen Replay\\importar) um .belreren ou uma partida inteira (a pasta com a data ou o .zip) e clique IMPORTAR de novo."
                : "Nada em BelreRen Replay\\importar — ela aceita .belreren e partida inteira (a pasta com a data ou o .zip).";
        }
        var partes = new List<string>();
        // The whole-match section appears if any of its three counts is positive, and then it
        // states the repeated count even when it is 0.
        if (r.Partidas + r.PartidasRepetidas + r.PartidasRecusadas > 0)
        {
            partes.Add($"{r.Partidas} {(r.Partidas == 1 ? "partida inteira foi" : "partidas inteiras foram")} pro HISTÓRICO" +
                       (r.PartidasOutroPov > 0 ? $" ({r.PartidasOutroPov} como outro ponto de vista de uma que já estava aqui)" : ""));
            partes.Add(r.PartidasRepetidas == 0 ? "0 repetidas" : $"{r.PartidasRepetidas} {(r.PartidasRepetidas == 1 ? "repetida (já estava no HISTÓRICO)" : "repetidas (já estavam no HISTÓRICO)")}");
            if (r.PartidasRecusadas > 0)
                partes.Add($"{r.PartidasRecusadas} {(r.PartidasRecusadas == 1 ? "recusada" : "recusadas")}");
        }
        if (r.Importados > 0) partes.Add($"{r.Importados} .belreren importado(s) pros SALVOS");
        if (r.Repetidos > 0) partes.Add($"{r.Repetidos} .belreren já estava(m) nos salvos");
        if (r.Recusados > 0) partes.Add($"{r.Recusados} .belreren recusado(s)");
        // One reason covers both rejected .belreren files and rejected whole matches.
        if (r.Recusados + r.PartidasRecusadas > 0) partes.Add($"motivo: {Textos.Limpo(r.PrimeiroMotivo ?? "?", 130)} (foi pra importar\\recusados)");
        if (r.Esperando > 0) partes.Add($"{r.Esperando} ainda copiando — {deNovo}");
        if (r.ProximaVez > 0) partes.Add($"mais {r.ProximaVez} na próxima (até 50 por vez) — {deNovo}");
        if (r.Falhas > 0) partes.Add($"{r.Falhas} falha(s) (veja o log)");
        return string.Join(" · ", partes) + ".";
    }

    /// <summary>
    /// On desktop this selects trecho.belreren when it exists, otherwise opens the save's folder,
    /// otherwise reports the folder as gone. Without Explorer it shows the path instead.
    /// </summary>
    private static void AbrirPastaDoSalvo(Salvo s)
    {
        if (!Plataforma.TemExplorer)
        {
            Controle.Status = $"No celular não há Explorer. O momento está em: {s.Pasta}";
            return;
        }
        try
        {
            Process? p;
            string alvo;
            if (File.Exists(s.ArquivoTrecho)) { p = Process.Start("explorer.exe", "/select,\"" + s.ArquivoTrecho + "\""); alvo = "/select," + s.ArquivoTrecho; }
            else if (Directory.Exists(s.Pasta)) { p = Process.Start("explorer.exe", "\"" + s.Pasta + "\""); alvo = s.Pasta; }
            else { Controle.Status = "A pasta deste momento sumiu."; return; }
            p?.Dispose();
            Controle.Status = "Abri a pasta no Explorer (o trecho.belreren já vem selecionado).";
            Plugin.Registro.LogInfo($"[replay] salvos: ABRIR PASTA → explorer {alvo}");
        }
        catch (Exception e) { Controle.Status = $"Não consegui abrir o Explorer: {e.Message}"; Plugin.Avisar($"[replay] salvos: abrir pasta: {e.Message}"); }
    }

    /// <summary>
    /// Opens the parent of Catalogo.Pasta, creating it if needed. Status text is written only while
    /// Controle is not busy, but the log is written always.
    /// </summary>
    private static void AbrirPastaDeDados()
    {
        if (!Plataforma.TemExplorer)
        {
            if (!Controle.Ocupado) Controle.Status = $"No celular não há Explorer. Pasta: {Path.GetDirectoryName(Catalogo.Pasta)}";
            return;
        }
        try
        {
            var pasta = Path.GetDirectoryName(Catalogo.Pasta);
            if (string.IsNullOrEmpty(pasta)) { if (!Controle.Ocupado) Controle.Status = "Não achei a pasta do BelreRen Replay."; return; }
            Directory.CreateDirectory(pasta);
            Process.Start("explorer.exe", $"\"{pasta}\"")?.Dispose();
            if (!Controle.Ocupado) Controle.Status = $"Abri a pasta no Explorer: {pasta}";
            Plugin.Registro.LogInfo($"[replay] lista: ABRIR PASTA → explorer {pasta}");
        }
        catch (Exception e) { if (!Controle.Ocupado) Controle.Status = $"Não consegui abrir o Explorer: {e.Message}"; Plugin.Avisar($"[replay] lista: abrir pasta: {e.Message}"); }
    }

    // — DISCO: limpeza automática + manter as N mais recentes —
    private static bool CliqueNoDisco()
    {
        // Returns true when a disk-panel button was handled this frame. Without the cleanup
        // button, nothing is handled.
        if (_bLimpeza == null) return false;
        if (Apertou(_bLimpeza))
        {
            // Turning cleanup on arms the one-time question and records Catalogo.Leituras, so only
            // a catalogue read after this point can answer it.
            var ligar = !Retencao.Ligada;
            Retencao.Ligar(ligar);
            LogarErroDaLimpeza();
            if (ligar)
            {
                _perguntarLimpeza = true;
                _perguntouNestaSessao = true;
                _perguntarDesde = Catalogo.Leituras;
                Catalogo.Recarregar();
                Controle.Status = $"Limpeza ligada: conferindo o que passa das {Retencao.Manter} mais novas…";
            }
            else
            {
                _perguntarLimpeza = false;
                Controle.Status = "Limpeza desligada: nenhuma partida é apagada.";
            }
            Plugin.Registro.LogInfo($"[replay] limpeza {(ligar ? $"LIGADA (manter as {Retencao.Manter} mais novas de {Catalogo.Pasta})" : "DESLIGADA")} — gravado em {Retencao.Arquivo}");
            return true;
        }
        // If both buttons register, plus wins.
        int passo = Apertou(_bMais) ? +1 : Apertou(_bMenos) ? -1 : 0;
        if (passo != 0)
        {
            // MudarManter returns the new count. When it is unchanged, for example at a limit,
            // nothing reloads, but the click still counts as handled.
            int antes = Retencao.Manter, depois = Retencao.MudarManter(passo);
            LogarErroDaLimpeza();
            if (depois != antes)
            {
                Catalogo.Recarregar();
                Controle.Status = $"Limpeza: manter as {depois} mais novas (conferindo quantas passam…)";
                Plugin.Registro.LogInfo($"[replay] limpeza: manter {antes} → {depois}");
            }
            return true;
        }
        if (Apertou(_bLimpar)) { PedirLimpeza(); return true; }
        return false;
    }

    // Ao chegar uma leitura do catálogo feita depois de ligar a limpeza, avisa uma vez se há partidas além do limite.
    private static void PerguntarLimpezaSePrecisar()
    {
        // Waits until the question is armed, no job runs, Controle is idle and
        // _soltouDepoisDeAbrir is set.
        if (!_perguntarLimpeza || _trabalho != null || Controle.Ocupado || !_soltouDepoisDeAbrir) return;
        if (!Retencao.Ligada) { _perguntarLimpeza = false; return; }   // desligada no meio: nada a perguntar
        var p = Retencao.Previa;
        // The preview must come from a read newer than _perguntarDesde, with cleanup on and the
        // same keep count. Otherwise the flag stays set and it retries later.
        if (p == null || p.Leitura <= _perguntarDesde || !p.Ligada || p.Manter != Retencao.Manter) return;
        // Cleared before deciding, so any outcome below happens only once per arming.
        _perguntarLimpeza = false;
        if (p.Candidatas.Count > 0)
        {
            // When a save could not be read, the warning gives no count and nothing is proposed
            // for deletion.
            if (!p.SalvosCompletos)
            {
                Recado("Limpeza: um salvo não pôde ser lido — por segurança nada é apagado.");
                return;
            }
            var total = p.Candidatas.Count;
            Recado($"Limpeza: {total} {(total == 1 ? "partida antiga passa" : "partidas antigas passam")} do limite ({Catalogo.Megas(p.Bytes)}) — abra DISCO e clique LIMPAR… pra conferir antes de apagar.");
            Plugin.Registro.LogInfo($"[replay] limpeza: {total} partida(s) passam do limite ({Catalogo.Megas(p.Bytes)}, manter {p.Manter}) — só AVISEI; o modal só abre com o clique em LIMPAR…");
        }
        else
        {
            // With nothing past the limit, the result is only logged, with the per-reason counts
            // of kept folders.
            Plugin.Registro.LogInfo($"[replay] limpeza: nada passa do limite ({p.NaPasta} pasta(s) em BelreRen Replay\\partidas, manter {p.Manter}; além das mais novas ficaram {p.PorSalvo} por salvo, {p.PorAberta} abertas há < 7 dias, {p.PorRecente} escritas há < 30 min, {p.PorEstranha} estranhas; {p.PorImportada} importada(s) fora da conta)");
        }
    }
}
