/*
 * Handles clicks on list rows and drives the history tab's filters, counts and cached row texts.
 * CliqueNaLinha turns a click on a visible row into a confirmation modal, a status message or a
 * background action, depending on the tab and on which row button was hit. UpdateHistorico runs
 * for the history tab: it reloads the catalog on a timer and calls AtualizarHistorico. That method
 * rebuilds the filtered list only when the catalog version or a filter value in _filtro changed.
 * Chips and pop-ups write into _filtro through MontarOpcoes, RotuloOpcao, Escolher and LimparUm,
 * and the next AtualizarHistorico picks up those changes. The per-row text caches are cleared each
 * time the filtered list is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace PribeTia;

public static partial class TelaLista
{
    /// <summary>
    /// idx indexes the current tab's list, and slot is the on-screen row whose buttons are
    /// hit-tested. On phone, the history and saved tabs open a sheet instead of testing buttons.
    /// Otherwise buttons are checked in a fixed order, the first hit returns, and a click on no
    /// button falls through to the tab's default action.
    /// </summary>
    private static void CliqueNaLinha(int idx, int slot)
    {
        switch (_aba)
        {
            case Aba.Historico:
            {
                ItemReplay it = _hist[idx];
                if (Toque.Celular)
                {
                    FolhaDoHistorico(it, idx);
                    return;
                }
                if (_lB1[slot].Clicou())
                {
                    PedirSalvarInteira(it);
                    return;
                }
                if (EsperandoDisco())
                    return;

                // The relative day word is prefixed only when DiaRelativo returns one; otherwise
                // the summary starts with the date and time.
                string dia = DiaRelativo(it.Quando);
                string resumo = (dia.Length > 0 ? dia + " " : "") + it.Quando.ToString("dd/MM HH:mm")
                    + " · " + Gravacao.NomeDoMapa(it.MapId) + " · " + Gravacao.Relogio(it.Duracao);

                if (_lB4[slot].Clicou())
                {
                    // The confirm callback runs later, when the user accepts, so it checks
                    // EsperandoDisco again and reads _mOpValor[0] at that moment, after the option
                    // added below on this modal could be toggled.
                    Confirmar("GRAVAR TELA?",
                        resumo + " · na visão de quem gravou\nAbre em tela cheia, sem nada do mod na tela, e grava sozinho um vídeo .mp4 (60 fps, com o som do jogo) na pasta do usuário → BelreRen Replay\\videos. A tela mostra o progresso da gravação, e esse progresso não sai no vídeo.\n⚠\uFE0F A gravação é em TEMPO REAL: um replay de 15 min ocupa o jogo por 15 min. Não mexa até acabar — o Esc abre o menu do jogo e CANCELA o vídeo.",
                        "GRAVAR TELA",
                        () =>
                        {
                            if (EsperandoDisco())
                                return;
                            Plugin.Registro.LogInfo("[replay] histórico: GRAVAR TELA de " + it.Id + " (HUD da pessoa " + (_mOpValor[0] ? "SIM" : "NÃO") + ") — " + it.Pasta);
                            Retencao.MarcarAberta(it.Id);
                            // Unlike the watch path below, this passes true plus the HUD choice
                            // instead of false, false.
                            Controle.Abrir(it, true, _mOpValor[0]);
                        },
                        false, "");
                    OpcaoNoModal("COM O HUD DA PESSOA", false);
                    return;
                }

                // The role line is added only when the replay knows the recorder's role. Imported
                // replays name the recorder instead of saying "your role". Kills are shown only
                // for impostors and pluralised by count: 1 gives "1 kill", 3 gives "3 kills".
                string papel = "";
                if (it.MeuPapel != null)
                {
                    string dono = it.Importada
                        ? "\nfunção de " + Textos.Limpo(it.MeuNome ?? "quem gravou", OPCOES) + " (gravou): "
                        : "\nsua função: ";
                    string kills = it.EuImpostor
                        ? " · " + it.MinhasKills.ToString() + " kill" + (it.MinhasKills == 1 ? "" : "s")
                        : "";
                    papel = dono + Textos.NomeDoPapel(it.MeuPapel) + kills;
                }

                // Replays without TemFilme get a "SEM ROUPA" marker in the summary.
                Confirmar("ASSISTIR ESTE REPLAY?",
                    resumo + (it.TemFilme ? "" : " · SEM ROUPA") + papel + "\nO Freeplay abre no mapa da partida.",
                    "ASSISTIR",
                    () =>
                    {
                        if (EsperandoDisco())
                            return;
                        // The log records the 1-based position in the list, and whether that list
                        // was filtered.
                        Plugin.Registro.LogInfo("[replay] histórico: escolhida " + it.Id + " (" + (it.MeuPapel ?? "função ?") + ", "
                            + Gravacao.NomeDoMapa(it.MapId) + ", " + (it.TemFilme ? "com roupa" : "SEM ROUPA/antiga") + ", "
                            + (idx + 1).ToString() + "ª da lista" + (_filtro.Ativo ? " filtrada" : "") + ") — " + it.Pasta);
                        Retencao.MarcarAberta(it.Id);
                        LogarErroDaLimpeza();
                        Controle.Abrir(it, false, false);
                    },
                    false, "");
                return;
            }

            case Aba.Salvos:
            {
                Salvo s = _salvos[idx];
                if (Toque.Celular)
                {
                    FolhaDoSalvo(s);
                    return;
                }
                // Publishing is refused while this moment is already publishing, once it has a
                // PublicadoId, or while the community service is not configured. When the user is
                // not logged in, Entrar is called and the publish box still opens in the same
                // click.
                if (_lB2[slot].Clicou())
                {
                    if (Publicando(s))
                    {
                        Controle.Status = "Publicando este momento… espere terminar.";
                        return;
                    }
                    if (!string.IsNullOrEmpty(s.PublicadoId))
                    {
                        Controle.Status = "Este momento já está na Comunidade.";
                        return;
                    }
                    if (!Comunidade.Configurada)
                    {
                        Controle.Status = "A Comunidade ainda não está no ar.";
                        return;
                    }
                    if (!Comunidade.Logado)
                        Entrar();
                    // The callback only updates the status line, showing the chosen title cut to
                    // 50 characters.
                    CaixaPublicar.Abrir(s, false, null, (Salvo salvo, string titulo) =>
                    {
                        Controle.Status = "Publicando \"" + Textos.Limpo(titulo, 50) + "\"…";
                    });
                    return;
                }
                if (_lB6[slot].Clicou())
                {
                    AbrirPastaDoSalvo(s);
                    return;
                }
                // Editing needs the clip file on disk and no publish in progress; it opens the
                // file straight into adjustment with this Salvo attached.
                if (_lB5[slot].Clicou())
                {
                    if (EsperandoDisco())
                        return;
                    if (!System.IO.File.Exists(s.ArquivoTrecho))
                    {
                        Controle.Status = "O arquivo deste momento sumiu.";
                        return;
                    }
                    if (Publicando(s))
                    {
                        Controle.Status = "Espere a publicação terminar pra editar.";
                        return;
                    }
                    Plugin.Registro.LogInfo("[replay] lista: EDITAR \"" + Textos.Limpo(s.Titulo, 60) + "\" (abre direto no AJUSTAR)");
                    Controle.AbrirArquivo(s.ArquivoTrecho, s.Titulo, false, s, null);
                    return;
                }
                if (_lB4[slot].Clicou())
                {
                    ConfirmarGravarTela(s, false);
                    return;
                }
                // The redo-video button counts only when PodeRefazerVideo allows it; otherwise the
                // click falls through to the later checks.
                if (_lB1[slot].Clicou() && PodeRefazerVideo(s))
                {
                    ConfirmarGravarTela(s, true);
                    return;
                }
                if (_lB3[slot].Clicou())
                {
                    if (Publicando(s))
                    {
                        Controle.Status = "Espere a publicação terminar pra apagar.";
                        return;
                    }
                    if (EsperandoDisco())
                        return;
                    // The delete message tells the user whether a published copy stays on the
                    // community.
                    Confirmar("APAGAR ESTE MOMENTO?",
                        Textos.Limpo(s.Titulo, 60) + "\nApaga só deste PC" + (string.IsNullOrEmpty(s.PublicadoId) ? "." : " (o que está na Comunidade continua lá)."),
                        "APAGAR", () => ApagarSalvo(s), false, "");
                    return;
                }
                // A click on no button opens the watch confirmation.
                if (EsperandoDisco())
                    return;
                Confirmar("ASSISTIR ESTE MOMENTO?",
                    Textos.Limpo(s.Titulo, 60) + "\n" + Gravacao.Relogio(s.Duracao),
                    "ASSISTIR", () => AssistirSalvo(s), false, "");
                return;
            }

            case Aba.Comunidade:
            {
                ItemComunidade item = _itensCom[idx];
                // Liking requires login. Only one community action runs at a time: while _tAcao is
                // unfinished, further clicks are ignored.
                if (_lB1[slot].Clicou())
                {
                    if (!Comunidade.Logado)
                    {
                        Entrar();
                        return;
                    }
                    if (_tAcao != null && !_tAcao.IsCompleted)
                        return;
                    // Curtir runs on the thread pool. The continuation has no main-thread context,
                    // so it only stores the error text in _msgCom for the UI to show.
                    _tAcao = Task.Run<Comunidade.Resposta<ItemComunidade>>(() => Comunidade.Curtir(item))
                        .ContinueWith((Task<Comunidade.Resposta<ItemComunidade>> x) =>
                        {
                            Comunidade.Resposta<ItemComunidade> r = Resultado<ItemComunidade>(x);
                            if (!r.Ok)
                                _msgCom = r.Erro;
                        });
                    return;
                }
                AbrirDetalhe(item);
                return;
            }

            default:
                return;
        }
    }

    /// <summary>
    /// Returns true when the history UI consumed this frame's input, so the caller can tell.
    /// digitava says a text field had focus, and Escape is then swallowed here. The catalog reload
    /// is throttled to once every CURTA seconds and skipped while indexing runs.
    /// </summary>
    private static bool UpdateHistorico(bool digitava)
    {
        if (!Catalogo.Indexando && Time.unscaledTime >= _proximaRevisao)
        {
            _proximaRevisao = Time.unscaledTime + CURTA;
            Catalogo.Recarregar();
        }
        AtualizarHistorico();
        LogDoIndice();
        LogDoFiltro();
        // Before the screen is built, only the data refresh and logging above run.
        if (!_criado)
            return false;

        // While a pop-up is open it captures all input. Escape closes it, a click on an option
        // applies it, and a click on a chip goes to CliqueNosChips, which may clear a filter or
        // switch pop-ups. Any other click just closes the pop-up.
        if (_pop != Pop.Nada)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _pop = Pop.Nada;
                return true;
            }
            // _soltouDepoisDeAbrir keeps the click that opened the screen from also acting on it.
            if (_soltouDepoisDeAbrir && Entrada.Clique)
            {
                // On phone, the option buttons are added to _disputa and Disputar runs before the
                // hit tests below.
                if (Toque.Celular)
                {
                    // Options past OPCOES have no button, so both loops stop at whichever limit is
                    // smaller.
                    for (int i = 0; i < _popOpcoes.Count && i < OPCOES; i++)
                        _disputa.Add(_popBotao[i]);
                    Disputar();
                }
                for (int i = 0; i < _popOpcoes.Count && i < OPCOES; i++)
                {
                    if (Apertou(_popBotao[i]))
                    {
                        Escolher(_pop, _popOpcoes[i].Key);
                        _pop = Pop.Nada;
                        return true;
                    }
                }
                if (!CliqueNosChips(Ponteiro))
                    _pop = Pop.Nada;
            }
            return true;
        }

        if (_soltouDepoisDeAbrir)
            _busca.Tratar();
        if (digitava && Input.GetKeyDown(KeyCode.Escape))
            return true;

        if (_soltouDepoisDeAbrir && Entrada.Clique)
        {
            Vector2 m = Ponteiro;
            if (CliqueNosChips(m))
                return true;
            if (_fLimpar.Clicou())
            {
                LimparFiltros();
                return true;
            }
            if (_maisHist.Clicou())
            {
                CarregarMais();
                return true;
            }
            // A click inside the search box is consumed so nothing behind it reacts.
            if (_busca.R.Contains(m))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Copies the search text into the filter, then rebuilds the filtered list and counts only when
    /// something changed.
    /// </summary>
    private static void AtualizarHistorico()
    {
        if (_busca != null && (_busca.Texto ?? "") != _filtro.Busca)
            _filtro.Busca = _busca.Texto ?? "";

        // A cheap first check: string filters are compared by reference. A new string with equal
        // content fails here but is caught by the key comparison below.
        if (Catalogo.Versao == _versaoFiltro
            && object.ReferenceEquals(_filtro.Busca, _refBusca)
            && object.ReferenceEquals(_filtro.Papel, _refPapel)
            && _filtro.Mapa == _refMapa
            && _filtro.Roupa == _refRoupa)
            return;

        _refBusca = _filtro.Busca;
        _refPapel = _filtro.Papel;
        _refMapa = _filtro.Mapa;
        _refRoupa = _filtro.Roupa;

        string chave = _filtro.Busca.Trim() + "\u0001" + _filtro.Papel + "\u0001" + _filtro.Mapa.ToString() + "\u0001" + _filtro.Roupa.ToString();
        int versao = Catalogo.Versao;
        if (chave == _chaveFiltro && versao == _versaoFiltro)
            return;

        // mudouFiltro is false on the first build (no previous key) and when only the catalog
        // version changed. New replays arriving therefore keep the current scroll and row count.
        bool mudouFiltro = _chaveFiltro != null && chave != _chaveFiltro;
        _chaveFiltro = chave;
        _versaoFiltro = versao;

        List<ItemReplay> todas = Catalogo.Todas;
        // A filtering failure is logged and leaves an empty list instead of the old one.
        try
        {
            _hist = Catalogo.Filtrar(todas, _filtro);
            _buscaAtual = new Catalogo.Busca(_filtro.Busca);
        }
        catch (Exception e)
        {
            Plugin.Avisar("[replay] histórico: filtro: " + e.Message);
            _hist = new List<ItemReplay>();
        }
        // Cached row texts depend on the search (see ComQuem), so they are dropped whenever the
        // list is rebuilt.
        LimparTextosDasLinhas();

        // For example, "1 partida achada" or "7 partidas achadas"; the text is empty when nothing
        // matched.
        _textoAchadas = _hist.Count != 0
            ? _hist.Count.ToString() + (_hist.Count == 1 ? " partida achada" : " partidas achadas")
            : "";

        if (mudouFiltro)
        {
            // A real filter change shows the first 10 rows from the top. _filtroMudouEm starts the
            // delay that LogDoFiltro waits for.
            _mostrar = 10;
            _rolagem = 0f;
            _filtroMudouEm = Time.unscaledTime;
        }

        // Counts cover the whole catalog, not the filtered list, so they are rebuilt only when the
        // catalog version changes. _contaRoupa[0] serves as the overall total in labels. A failure
        // in Contar is ignored and leaves the counts cleared or partly filled.
        if (versao != _versaoContagem)
        {
            _versaoContagem = versao;
            _contaPapel.Clear();
            _ladoPapel.Clear();
            _contaMapa.Clear();
            _contaRoupa[0] = _contaRoupa[1] = _contaRoupa[2] = 0;
            try
            {
                Catalogo.Contar(todas, _contaPapel, _ladoPapel, _contaMapa, _contaRoupa);
            }
            catch
            {
            }
            // An open pop-up would otherwise keep showing the old counts.
            if (_pop != Pop.Nada)
                AtualizarRotulosDoPop(_pop);
        }
    }

    /// <summary>
    /// Shows 10 more rows and scrolls so the last row visible before is near the top. With 10 shown
    /// of 25, antes is 10 and _mostrar becomes 20. The scroll goes to row 9 times Passo, clamped
    /// between 0 and 20 rows' height minus the list height.
    /// </summary>
    private static void CarregarMais()
    {
        int antes = Math.Min(_mostrar, _hist.Count);
        if (antes >= _hist.Count)
            return;
        _mostrar = antes + 10;
        float maximo = Mathf.Max(0f, Math.Min(_mostrar, _hist.Count) * Passo - Lista.height);
        _rolagem = Mathf.Clamp((antes - 1) * Passo, 0f, maximo);
        Plugin.Registro.LogInfo("[replay] histórico: CARREGAR MAIS → mostrando " + Math.Min(_mostrar, _hist.Count).ToString()
            + " de " + _hist.Count.ToString() + (_filtro.Ativo ? " (filtradas)" : "")
            + (Catalogo.Indexando ? " · índice ainda lendo " + Catalogo.Lidas.ToString() + "/" + Catalogo.Total.ToString() : ""));
    }

    /// <summary>
    /// Resets every filter to its "any" value. The search box text is cleared and copied into
    /// _filtro on the next AtualizarHistorico.
    /// </summary>
    private static void LimparFiltros()
    {
        _filtro.Papel = "";
        _filtro.Mapa = -1;
        _filtro.Roupa = 0;
        if (_busca != null)
            _busca.Texto = "";
        Teclado.Foco = null;
        Plugin.Registro.LogInfo("[replay] histórico: filtros limpos");
    }

    /// <summary>
    /// Clicking the chip of the pop-up already open closes it; otherwise its options are rebuilt
    /// from the current counts before it opens.
    /// </summary>
    private static void AbrirPop(Pop p)
    {
        Teclado.Foco = null;
        if (_pop == p)
        {
            _pop = Pop.Nada;
            return;
        }
        MontarOpcoes(p);
        _pop = p;
    }

    private static string Contagem(int n) => SEP + n.ToString();

    /// <summary>
    /// Builds the label for an option key. An empty role, or a map that fails to parse or is
    /// negative, means "any" and shows the catalog total. Keys starting with # are role groups.
    /// "Impostor" and "Crewmate" are labelled as the plain variants. A key missing from the counts
    /// shows 0.
    /// </summary>
    private static string RotuloOpcao(Pop p, string valor)
    {
        valor = valor ?? "";
        int n;
        switch (p)
        {
            case Pop.Papel:
                if (valor == "")
                    return "QUALQUER FUNÇÃO" + Contagem(_contaRoupa[0]);
                _contaPapel.TryGetValue(valor, out n);
                if (valor == "#impostor")
                    return "IMPOSTOR (qualquer)" + Contagem(n);
                if (valor == "#tripulante")
                    return "TRIPULANTE (qualquer)" + Contagem(n);
                return (valor == "Impostor" ? "Impostor comum"
                        : valor == "Crewmate" ? "Tripulante comum"
                        : Textos.NomeDoPapel(valor)) + Contagem(n);
            case Pop.Mapa:
                if (!int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mapa) || mapa < 0)
                    return "TODOS OS MAPAS" + Contagem(_contaRoupa[0]);
                _contaMapa.TryGetValue(mapa, out n);
                return Gravacao.NomeDoMapa(mapa) + Contagem(n);
            case Pop.Roupa:
                if (valor == "1")
                    return "COM ROUPA (completas)" + Contagem(_contaRoupa[1]);
                if (valor == "2")
                    return "SEM ROUPA (antigas)" + Contagem(_contaRoupa[2]);
                return "COM E SEM ROUPA" + Contagem(_contaRoupa[0]);
            default:
                return valor;
        }
    }

    /// <summary>
    /// Keeps each option's key and only rewrites its label with fresh counts.
    /// </summary>
    private static void AtualizarRotulosDoPop(Pop p)
    {
        for (int i = 0; i < _popOpcoes.Count; i++)
            _popOpcoes[i] = new KeyValuePair<string, string>(_popOpcoes[i].Key, RotuloOpcao(p, _popOpcoes[i].Key));
    }

    /// <summary>
    /// Role options start with three fixed entries: any, any impostor and any crewmate. Then come
    /// roles with _ladoPapel true, then by descending count, with ties broken by ordinal name. Map
    /// options start with "-1" for all maps, then maps in ascending order. Both lists stop at
    /// OPCOES entries in total, fixed ones included.
    /// </summary>
    private static void MontarOpcoes(Pop p)
    {
        _popOpcoes.Clear();
        switch (p)
        {
            case Pop.Papel:
            {
                _popOpcoes.Add(new KeyValuePair<string, string>("", RotuloOpcao(p, "")));
                _popOpcoes.Add(new KeyValuePair<string, string>("#impostor", RotuloOpcao(p, "#impostor")));
                _popOpcoes.Add(new KeyValuePair<string, string>("#tripulante", RotuloOpcao(p, "#tripulante")));
                var papeis = new List<string>();
                foreach (KeyValuePair<string, int> par in _contaPapel)
                {
                    // Group keys starting with # are already covered by the fixed entries.
                    if (!par.Key.StartsWith("#", StringComparison.Ordinal))
                        papeis.Add(par.Key);
                }
                papeis.Sort((a, b) =>
                {
                    _ladoPapel.TryGetValue(a, out bool ladoA);
                    _ladoPapel.TryGetValue(b, out bool ladoB);
                    if (ladoA != ladoB)
                        return ladoA ? -1 : 1;
                    int ordem = _contaPapel[b].CompareTo(_contaPapel[a]);
                    return ordem == 0 ? string.CompareOrdinal(a, b) : ordem;
                });
                foreach (string papel in papeis)
                {
                    if (_popOpcoes.Count >= OPCOES)
                        return;
                    _popOpcoes.Add(new KeyValuePair<string, string>(papel, RotuloOpcao(p, papel)));
                }
                break;
            }
            case Pop.Mapa:
            {
                _popOpcoes.Add(new KeyValuePair<string, string>("-1", RotuloOpcao(p, "-1")));
                var mapas = new List<int>(_contaMapa.Keys);
                mapas.Sort();
                foreach (int mapa in mapas)
                {
                    if (_popOpcoes.Count >= OPCOES)
                        return;
                    string chave = mapa.ToString(CultureInfo.InvariantCulture);
                    _popOpcoes.Add(new KeyValuePair<string, string>(chave, RotuloOpcao(p, chave)));
                }
                break;
            }
            case Pop.Roupa:
                _popOpcoes.Add(new KeyValuePair<string, string>("0", RotuloOpcao(p, "0")));
                _popOpcoes.Add(new KeyValuePair<string, string>("1", RotuloOpcao(p, "1")));
                _popOpcoes.Add(new KeyValuePair<string, string>("2", RotuloOpcao(p, "2")));
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Returns the current filter value in the same string form as the option keys, or null for no
    /// pop-up.
    /// </summary>
    private static string ValorDoPop(Pop p)
    {
        switch (p)
        {
            case Pop.Papel:
                return _filtro.Papel;
            case Pop.Mapa:
                return _filtro.Mapa.ToString(CultureInfo.InvariantCulture);
            case Pop.Roupa:
                return _filtro.Roupa.ToString(CultureInfo.InvariantCulture);
            default:
                return null;
        }
    }

    /// <summary>
    /// An unparsable map key becomes -1 (all maps). Clothes are clamped to 0–2, so "5" gives 2 and
    /// junk gives 0.
    /// </summary>
    private static void Escolher(Pop p, string valor)
    {
        int n;
        switch (p)
        {
            case Pop.Papel:
                _filtro.Papel = valor ?? "";
                return;
            case Pop.Mapa:
                _filtro.Mapa = int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1;
                return;
            case Pop.Roupa:
                _filtro.Roupa = int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? Mathf.Clamp(n, 0, 2) : 0;
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Chip labels are rebuilt only when a filter value changed. An active chip gets a trailing ×
    /// (or "X" when the font lacks it), and CliqueNosChips treats that right-hand area as the clear
    /// button.
    /// </summary>
    private static void AtualizarChips()
    {
        string papel = _filtro.Papel ?? "";
        if (_chipsProntos && papel == _chipRefPapel && _filtro.Mapa == _chipRefMapa && _filtro.Roupa == _chipRefRoupa)
            return;
        _chipsProntos = true;
        _chipRefPapel = papel;
        _chipRefMapa = _filtro.Mapa;
        _chipRefRoupa = _filtro.Roupa;

        string fechar = "  " + Glifo('×', true, "X");
        _chipPapel = papel == ""
            ? "FUNÇÃO"
            : (papel == "#impostor" ? "IMPOSTOR"
                : papel == "#tripulante" ? "TRIPULANTE"
                : papel == "Impostor" ? "IMPOSTOR COMUM"
                : papel == "Crewmate" ? "TRIPULANTE COMUM"
                : TextoCurto.Maiusculas(Textos.NomeDoPapel(papel))) + fechar;
        _chipMapa = _filtro.Mapa < 0 ? "MAPA" : TextoCurto.Maiusculas(Gravacao.NomeDoMapa(_filtro.Mapa)) + fechar;
        _chipRoupa = _filtro.Roupa == 1 ? "COM ROUPA" + fechar : _filtro.Roupa == 2 ? "SEM ROUPA" + fechar : "ROUPA";
    }

    private static bool FiltroEscolhido(Pop p)
    {
        switch (p)
        {
            case Pop.Mapa:
                return _filtro.Mapa >= 0;
            case Pop.Papel:
                return !string.IsNullOrEmpty(_filtro.Papel);
            case Pop.Roupa:
                return _filtro.Roupa != 0;
            default:
                return false;
        }
    }

    private static void LimparUm(Pop p)
    {
        switch (p)
        {
            case Pop.Papel:
                _filtro.Papel = "";
                break;
            case Pop.Mapa:
                _filtro.Mapa = -1;
                break;
            case Pop.Roupa:
                _filtro.Roupa = 0;
                break;
        }
        Teclado.Foco = null;
        string qual = p == Pop.Mapa ? "mapa" : p == Pop.Papel ? "função" : "roupa";
        Plugin.Registro.LogInfo("[replay] histórico: filtro de " + qual + " limpo no × do chip");
    }

    /// <summary>
    /// Chips are tested in the order role, map, clothes. A click within CHIP_X of the right edge of
    /// an active chip clears only that filter. Any other click on a chip toggles its pop-up.
    /// </summary>
    private static bool CliqueNosChips(Vector2 m)
    {
        RetsFiltros(out Rect _, out Rect _, out Rect chipPapel, out Rect chipMapa, out Rect chipRoupa);
        Pop qual = Acertou(chipPapel, m) ? Pop.Papel
            : Acertou(chipMapa, m) ? Pop.Mapa
            : Acertou(chipRoupa, m) ? Pop.Roupa
            : Pop.Nada;
        if (qual == Pop.Nada)
            return false;

        Rect chip = qual == Pop.Mapa ? chipMapa : qual == Pop.Papel ? chipPapel : chipRoupa;
        if (FiltroEscolhido(qual) && m.x >= chip.xMax - CHIP_X)
        {
            LimparUm(qual);
            _pop = Pop.Nada;
            return true;
        }
        AbrirPop(qual);
        return true;
    }

    /// <summary>
    /// The cache key c*2 plus 1 for the title font keeps separate answers per font for the same
    /// character. When the font cannot be fetched, the fallback is returned without caching, so the
    /// lookup is retried on the next call. Otherwise each key is checked and logged once.
    /// </summary>
    internal static string Glifo(char c, bool titulo, string reserva)
    {
        int chave = c * 2 + (titulo ? 1 : 0);
        if (_glifos.TryGetValue(chave, out string pronto))
            return pronto;

        TMP_FontAsset fonte = null;
        try
        {
            fonte = Ui.Fonte(titulo);
        }
        catch
        {
        }
        if (fonte == null)
            return reserva;

        bool tem = false;
        try
        {
            tem = fonte.HasCharacter(c, true, true);
        }
        catch
        {
        }
        string texto = tem ? c.ToString() : reserva;
        _glifos[chave] = texto;
        Plugin.Registro.LogInfo("[replay] lista: glifo U+" + ((int)c).ToString("X4") + " na fonte "
            + (titulo ? "de título" : "de texto") + (tem ? ": tem" : ": FALTA → \"" + reserva + "\""));
        return texto;
    }

    private static string RotuloRoupa()
    {
        if (_filtro.Roupa == 1)
            return "SÓ COM ROUPA";
        if (_filtro.Roupa == 2)
            return "SÓ SEM ROUPA";
        return "COM E SEM ROUPA";
    }

    /// <summary>
    /// Logs when the catalog's read count changes: always on the first read, and later only when
    /// new replays were found.
    /// </summary>
    private static void LogDoIndice()
    {
        int leituras = Catalogo.Leituras;
        if (leituras == _leiturasLogadas)
            return;
        bool primeira = _leiturasLogadas == 0;
        _leiturasLogadas = leituras;
        if (primeira || Catalogo.UltimasNovas > 0)
            Plugin.Registro.LogInfo("[replay] histórico: índice pronto — " + Catalogo.UltimaLeitura);
    }

    /// <summary>
    /// Waits PISCA_RECADO seconds after the last filter change so typing produces one log line. A
    /// key already logged is skipped. Up to 3 replay ids are sampled, with "…" when there are more.
    /// </summary>
    private static void LogDoFiltro()
    {
        if (_filtroMudouEm < 0f || Time.unscaledTime - _filtroMudouEm < PISCA_RECADO)
            return;
        _filtroMudouEm = -1f;
        string chave = _chaveFiltro ?? "";
        if (chave == _filtroLogado)
            return;
        _filtroLogado = chave;

        var amostra = new StringBuilder();
        for (int i = 0; i < _hist.Count && i < 3; i++)
            amostra.Append(i == 0 ? "" : ", ").Append(_hist[i].Id);
        string exemplos = _hist.Count > 0
            ? " (" + amostra.ToString() + (_hist.Count > 3 ? ", …" : "") + ")"
            : "";

        Plugin.Registro.LogInfo("[replay] histórico: filtro busca=\"" + _filtro.Busca.Trim()
            + "\" função=" + (_filtro.Papel == "" ? "qualquer" : _filtro.Papel)
            + " mapa=" + (_filtro.Mapa < 0 ? "todos" : Gravacao.NomeDoMapa(_filtro.Mapa))
            + " roupa=" + RotuloRoupa()
            + " → " + _hist.Count.ToString() + " partida(s) de " + _contaRoupa[0].ToString()
            + exemplos
            + (Catalogo.Indexando ? " · índice ainda lendo " + Catalogo.Lidas.ToString() + "/" + Catalogo.Total.ToString() : ""));
    }

    /// <summary>
    /// Only with a non-empty search: lists up to 3 players, other than the recorder's own index,
    /// whose names match. The rest are counted, so 5 matches give "a, b, c +2". Names have control
    /// characters replaced, are cut to 16 characters and are wrapped in a rich-text color tag.
    /// </summary>
    private static string ComQuem(ItemReplay it)
    {
        if (_buscaAtual.Vazia)
            return "";
        var nomes = new StringBuilder();
        int mostrados = 0;
        int outros = 0;
        for (int i = 0; i < it.Nomes.Length; i++)
        {
            if (i == it.EuIndice || !_buscaAtual.CasaNome(it, i))
                continue;
            if (mostrados >= 3)
            {
                outros++;
            }
            else
            {
                if (mostrados++ > 0)
                    nomes.Append(", ");
                nomes.Append(Textos.Limpo(SemControle(it.Nomes[i]), 16));
            }
        }
        if (mostrados == 0)
            return "";
        return "  ·  com <color=#FFD166>" + nomes.ToString() + (outros > 0 ? " +" + outros.ToString() : "") + "</color>";
    }

    /// <summary>
    /// Compares calendar dates only: 0 gives "hoje", 1 "ontem", 2 "anteontem", and 3–6 the weekday
    /// name indexed by DayOfWeek. Future dates and 7 or more days return "".
    /// </summary>
    private static string DiaRelativo(DateTime quando)
    {
        int dias = (int)Math.Round((DateTime.Today - quando.Date).TotalDays);
        if (dias == 0)
            return "hoje";
        if (dias == 1)
            return "ontem";
        if (dias == 2)
            return "anteontem";
        if (dias > 2 && dias < 7)
            return DIAS_DA_SEMANA[(int)quando.DayOfWeek];
        return "";
    }

    /// <summary>
    /// Empty or null names become "?". Control characters are replaced with spaces, so the length
    /// is unchanged.
    /// </summary>
    private static string SemControle(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "?";
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
            sb.Append(char.IsControl(ch) ? ' ' : ch);
        return sb.ToString();
    }

    /// <summary>
    /// Status priority: an empty catalog still reading, then first-pass indexing progress, then the
    /// match count under an active filter, then the server's message. The progress text is rebuilt
    /// only when its numbers change.
    /// </summary>
    private static string StatusHistorico()
    {
        if (Catalogo.Todas.Count == 0 && (Catalogo.Lendo || Catalogo.Indexando))
            return "Lendo as suas partidas…";

        int lidas = Catalogo.Lidas;
        int total = Catalogo.Total;
        if (Catalogo.Leituras == 0 && Catalogo.Indexando && total > 0 && lidas < total)
        {
            if (lidas != _lidasDoTexto || total != _totalDoTexto)
            {
                _lidasDoTexto = lidas;
                _totalDoTexto = total;
                _textoLendo = "lendo " + lidas.ToString() + " de " + total.ToString() + "…";
            }
            return _textoLendo;
        }
        if (_filtro.Ativo)
            return _textoAchadas;
        return PartidasDoServidor.RecadoDaLista ?? "";
    }

    /// <summary>
    /// Cached per replay until LimparTextosDasLinhas runs on the next rebuild.
    /// </summary>
    private static string TextoLinha1(ItemReplay it)
    {
        if (_textoLinha1.TryGetValue(it, out string texto))
            return texto;
        texto = it.MeuPapel != null ? Textos.NomeDoPapel(it.MeuPapel) : "Função ?";
        _textoLinha1[it] = texto;
        return texto;
    }

    private static void LimparTextosDasLinhas()
    {
        _textoLinha1.Clear();
        _textoLinha2.Clear();
        _textoDica.Clear();
    }

    /// <summary>
    /// Builds map · duration, then kills if any, then "anônima" or the recorder's name for imported
    /// replays (anonymous wins), then the search matches from ComQuem.
    /// </summary>
    private static string TextoLinha2(ItemReplay it)
    {
        if (_textoLinha2.TryGetValue(it, out string texto))
            return texto;
        var sb = new StringBuilder(64);
        sb.Append(Gravacao.NomeDoMapa(it.MapId)).Append(SEP).Append(Gravacao.Relogio(it.Duracao));
        if (it.MinhasKills > 0)
            sb.Append(SEP).Append(it.MinhasKills).Append(it.MinhasKills == 1 ? " kill" : " kills");
        if (it.Anonima)
            sb.Append(SEP).Append("anônima");
        else if (it.Importada)
            sb.Append(SEP).Append("de ").Append(Textos.Limpo(it.MeuNome ?? "outro PC", 12));
        sb.Append(ComQuem(it));
        texto = sb.ToString();
        _textoLinha2[it] = texto;
        return texto;
    }

    /// <summary>
    /// Once per frame, checks whether the day changed and clears the cache, since relative date
    /// texts depend on today. The cache is also emptied whenever it grows past 3000 entries.
    /// </summary>
    private static string TextoData(DateTime quando)
    {
        if (Time.frameCount != _quadroDoHoje)
        {
            _quadroDoHoje = Time.frameCount;
            DateTime hoje = DateTime.Today;
            if (hoje != _hojeDosTextos)
            {
                _hojeDosTextos = hoje;
                _textoData.Clear();
            }
        }
        if (_textoData.TryGetValue(quando, out string texto))
            return texto;
        if (_textoData.Count > 3000)
            _textoData.Clear();
        texto = TextoCurto.Data(quando);
        _textoData[quando] = texto;
        return texto;
    }
}
