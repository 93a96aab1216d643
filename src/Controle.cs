using System;
using System.Threading;
using UnityEngine;

namespace PribeTia;

// Amarra o jogo novo: abrir a lista, carregar, abrir o Freeplay no mapa certo, montar o palco.
public static class Controle
{
    static Gravacao _pendente;             // carregado, esperando o mapa do Freeplay
    static float _naveDesde = -1f;          // quando a nave do Freeplay ficou pronta
    static float _abriuFreeplayEm = -1f;     // quando pedimos o Freeplay
    static volatile Gravacao _lida;          // a thread de leitura terminou
    static volatile string _erroLeitura;     // ou não deu
    public static string Status = "";        // mensagem quando algo não abre agora
    static volatile bool _lendo;             // lendo em outra thread
    static string _itemPedido;
    /// <summary>
    /// Once set, every AbrirCom is refused until Update sees a Freeplay actually open and clears
    /// the mark.
    /// </summary>
    static bool _freeplayJaFalhou;           // um "Abrir" já deixou o Freeplay não abrir nesta sessão

    public const string RECADO_CONEXAO_PRESA = "O jogo ficou com uma conexão presa (geralmente uma tentativa de entrar numa sala antes do login terminar). Nenhum replay abre até reiniciar: feche o Among Us e abra de novo.";

    /// <summary>True se já estamos dentro de um Freeplay — inclusive num replay meu.</summary>
    public static bool NoFreeplay()
    {
        // Any exception while reading the client counts as being outside Freeplay.
        try
        {
            var c = AmongUsClient.Instance;
            return c != null && c.NetworkMode == NetworkModes.FreePlay;
        }
        catch { return false; }
    }

    public static void Abrir(ItemReplay item, bool gravarTela = false, bool hud = false)
    {
        if (item == null) return;
        if (item.Problema != null) { Status = "Não dá pra abrir: " + item.Problema; return; }
        // This check runs before the recording and edit requests are touched, so a second click
        // while reading cannot cancel or replace what the first click asked for.
        if (_lendo) return;        // um clique duplo lançava duas threads e pulava na segunda
        if (gravarTela) GravarTela.PedirPartida(item, hud); else GravarTela.Cancelar("abriu outra partida pra assistir");
        Palco.EditarProximo = null;   // editar só vale pra *um* Abrir — este aqui é outra rota
        AbrirCom("a partida de " + item.Quando.ToString("dd/MM HH:mm"),
                 () => Gravacao.Carregar(item.Pasta));
    }

    /// <summary>Abre um arquivo fora da pasta da mod — um replay que o amigo mandou, em qualquer lugar do PC.</summary>
    public static void AbrirArquivo(string caminho, string titulo, bool gravarTela = false, Salvo editar = null, Salvo salvo = null)
    {
        // Unlike Abrir, this also refuses while a Freeplay is pending, so a request already
        // waiting for its map keeps its edit and recording settings.
        if (_lendo || _pendente != null) return;
        if (gravarTela) GravarTela.Pedir(salvo); else GravarTela.Cancelar("abriu um momento pra assistir/editar");
        // Editing is carried only when the screen is not being recorded. With recording, any edit
        // passed in is dropped.
        Palco.EditarProximo = gravarTela ? null : editar;
        AbrirCom("\"" + Textos.Limpo(titulo, 40) + "\"",
                 () => Gravacao.Carregar(caminho));
    }

    /// <summary>Um replay da Comunidade: baixa o trecho do servidor e abre igual a um pessoal.</summary>
    public static void AbrirComunidade(ItemComunidade item)
    {
        GravarTela.Cancelar("abriu um replay da Comunidade");
        Palco.EditarProximo = null;   // o trecho do servidor não tem caminho à mão — não há o que editar
        AbrirCom("\"" + Textos.Limpo(item.Titulo, 40) + "\"", () =>
        {
            // This runs on the reading thread, so blocking on the download here does not stall the
            // game. A failed download becomes _erroLeitura through the thrown message.
            var dados = Comunidade.BaixarTrecho(item.Id).GetAwaiter().GetResult();
            if (!dados.Ok) throw new Exception(dados.Erro);
            var g = Gravacao.CarregarTrecho(dados.Valor, item.Titulo);
            g.Titulo = item.Titulo;
            return g;
        });
    }

    private static void AbrirCom(string rotulo, Func<Gravacao> carregar)
    {
        if (_lendo) return;   // reabriu antes da leitura anterior terminar
        var porque = Recursos.PorqueNaoAssistir();
        if (porque != null)
        {
            GravarTela.Cancelar("sem proteção");
            Palco.EditarProximo = null;
            Status = porque;
            Plugin.Registro.LogWarning("[replay] pedido recusado (" + rotulo + "): " + porque);
            return;
        }
        if (_freeplayJaFalhou)
        {
            // Conexão presa é estado sem retorno: depois de uma falha, o pedido seguinte é recusado.
            GravarTela.Cancelar("conexão presa: o Freeplay já falhou nesta sessão");
            Palco.EditarProximo = null;
            Status = RECADO_CONEXAO_PRESA;
            Plugin.Registro.LogWarning("[replay] pedido barrado na hora (" + rotulo + "): o Freeplay já falhou nesta sessão — conexão presa, só reiniciando");
            return;
        }
        _itemPedido = rotulo;
        // The previous result and error are cleared before the thread starts, so Update cannot
        // take a stale result for this request. _lendo is set here on the main thread, so a second
        // call in the same frame is already refused.
        _lendo = true; _lida = null; _erroLeitura = null;
        Status = "Lendo " + rotulo + "...";
        Plugin.Registro.LogInfo("[replay] abrindo " + rotulo);
        // a lista recolhe ANTES da tela de carregamento
        TelaLista.FecharParaCarregar();
        Carregando.Comecar(rotulo);
        new Thread(() =>
        {
            // The result or error is written before _lendo goes false. Because these fields are
            // volatile, once Update sees _lendo false it also sees what the thread wrote.
            try { _lida = carregar(); }
            catch (Exception e) { _erroLeitura = e.Message; }
            _lendo = false;
        }) { IsBackground = true, Name = "PribeTia-leitura" }.Start();
    }

    /// <summary>Há uma leitura ou um Freeplay do replay em andamento.</summary>
    public static bool Ocupado => _lendo || _pendente != null;

    /// <summary>Calcula o estado do replay e o publica pelo SinalDoReplay.</summary>
    public static void SincronizarSinal()
    {
        bool nave = false;
        try { nave = ShipStatus.Instance != null; } catch { }
        bool montado = Palco.Montado;
        bool abrindo = _pendente != null;
        bool vivo = SinalDoReplay.Calcular(nave, nave && NoFreeplay(), montado, abrindo);
        SinalDoReplay.Publicar(vivo, vivo
            ? (montado ? "palco montado" : "Freeplay do replay abrindo")
            : (nave ? "fora do replay" : "sem nave: menu, cena trocada ou caiu"));
    }

    public static bool Lendo => _lendo;

    static void Desistir(string recado, string porque, bool cancelarPendente = true)
    {
        Carregando.Esconder(porque);
        if (BotaoMenu.NoMenu && !TelaLista.Aberta)
        {
            // se o menu está de pé, volta a lista de replays
            bool noFree = false;
            try { noFree = ShipStatus.Instance != null; } catch { }
            // The list is reopened only on the menu with no ship loaded. cancelarPendente is
            // passed on so the list knows whether to drop a pending Freeplay.
            if (!noFree) TelaLista.Abrir(cancelarPendente);
        }
        if (recado != null) Status = recado;
    }

    public static void Update()
    {
        bool noFree = false;
        try { noFree = ShipStatus.Instance != null; } catch { }
        // o Freeplay abriu: a marca de sessão perdida não vale mais
        if (noFree && _freeplayJaFalhou && NoFreeplay())
        {
            _freeplayJaFalhou = false;
            Plugin.Registro.LogInfo("[replay] o Freeplay abriu — apaguei a marca de sessão perdida");
        }
        // a própria tela de carregamento oferece a saída: Esc some com ela e devolve o controle
        Carregando.Update();
        if (Carregando.PodeCancelar && _itemPedido != null)
            if (Input.GetKeyDown(KeyCode.Escape) || Carregando.CancelarTocado())
            {
                CancelarLeitura();
                GravarTela.Cancelar("Esc na leitura");
                Palco.EditarProximo = null;   // o pedido morreu: o editar de carona não pode vazar pra outra partida
                // If the thread is still reading, _lendo stays true and new requests are refused
                // until it ends. That is why the message asks the user to wait.
                Desistir(_lendo ? "Terminando a leitura anterior… espere uns segundos." : "Cancelado.",
                         "Esc na leitura");
                return;
            }

        // leitura acabou: levanta o palco agora, se ainda faz sentido
        if (!_lendo && _itemPedido != null && (_lida != null || _erroLeitura != null))
        {
            if (_erroLeitura != null)
            {
                GravarTela.Cancelar("erro de leitura");
                Palco.EditarProximo = null;
                Plugin.Registro.LogWarning("[replay] leitura: " + _erroLeitura);
                Desistir("Não consegui ler: " + _erroLeitura, "erro de leitura");
            }
            else if (!BotaoMenu.NoMenu)
            {
                // saiu do menu enquanto lia (foi jogar numa sala)
                Plugin.Registro.LogInfo("[replay] leitura terminou fora do menu; descartada");
                Carregando.Esconder("leitura terminou fora do menu");
            }
            else
            {
                _pendente = _lida;
                Status = "Abrindo o Freeplay em " + Gravacao.NomeDoMapa(_pendente.MapId) + "...";

                Plugin.Registro.LogInfo("[replay] lida: " + _pendente.T.Length + " quadros, " +
                    _pendente.Gente.Count + " jogadores, " + _pendente.Atos.Count + " atos, mapa " +
                    _pendente.MapId + ", legado=" + _pendente.Legado);
                Carregando.IrPara(Carregando.Etapa.AbrindoFreeplay, Gravacao.NomeDoMapa(_pendente.MapId));
                // The timestamp is taken before asking for the Freeplay, so the 12 s and 60 s
                // limits count from the request. It is reset to -1 on failure because both limits
                // require a positive value.
                _abriuFreeplayEm = Time.unscaledTime;
                if (!BotaoMenu.AbrirFreeplay(_pendente.MapId))
                {
                    _abriuFreeplayEm = -1f;   // não ficou à espera de nada
                    // cancelarPendente is false here so the recording stays pending. If the user
                    // opens Freeplay on that map by hand, the mount below still picks it up.
                    Desistir("Não consegui abrir o Freeplay sozinho. Fecha esta lista, " +
                             "abre o Freeplay no mapa " + Gravacao.NomeDoMapa(_pendente.MapId) +
                             " e o replay começa.", "o Freeplay não abriu sozinho", false);
                }
            }
            _itemPedido = null; _lida = null; _erroLeitura = null;
        }

        // palco montado
        if (Palco.Montado)
        {
            if (!noFree || !NoFreeplay())
            {
                // saiu do Freeplay: solta o jogo
                Palco.Desmontar("saiu do Freeplay");
                // The hold is dropped so that the next mounted replay is not resumed by this one's
                // leftover flag.
                _naveDesde = -1; _seguraPlay = false;
                Carregando.Esconder("saiu do Freeplay");
                return;
            }
            if (GravarTela.Pedido && !GravarTela.Ativo) GravarTela.Comecar();
            if (GravarTela.Ativo)
            {
                _seguraPlay = false;     // gravação começou: o play volta a ser o do arquivo
                Tocador.Update();
                Olhos.ColarNoUpdate();
                GravarTela.Update();
            }
            else
            {
                SoltarPlaySeATelaSumiu();   // o replay ficou parado atrás da tela de carregamento
                Tocador.Update();
                // Olhos must run after Tocador has moved the players, or the camera lags one frame
                // behind.
                Olhos.ColarNoUpdate();   // depois do Tocador mover
                TelaEditor.TalvezAssistir();
                if (TelaEditor.Aberto)
                {
                    // o editor não reage por trás da tela de carregamento
                    if (!Carregando.Visivel) TelaEditor.Update();
                }
                else
                {
                    Salvar.Tick();
                    if (Carregando.Visivel) return;   // a tela de carregamento é soberana
                    TelaReplay.TeclaDaCapturaLimpa();
                    // While a save is busy and does not allow replay movement, only Salvar
                    // updates. The camera and replay screens stay frozen.
                    if (Salvar.Ocupado && !Salvar.DeixaOReplayMexer) { Salvar.Update(); return; }
                    Salvar.Update();
                    Olhos.Update();
                    TelaReplay.Update();
                }
            }
            return;
        }

        // monta quando a nave do Freeplay está pronta (mapa conferido)
        if (noFree && NoFreeplay() && _pendente != null)
        {
            if (_naveDesde < 0) { _naveDesde = Time.unscaledTime; ZerarRevelacao(); Carregando.IrPara(Carregando.Etapa.Preparando, Gravacao.NomeDoMapa(_pendente.MapId)); }
            bool pronto = false;
            try {
                var p = PlayerControl.LocalPlayer;
                // Mounting needs the local player, its data and GameData, and at least 1.5 s since
                // the ship appeared. Any exception in this block leaves pronto false and the check
                // is tried again next frame.
                pronto = p != null && p.Data != null && GameData.Instance != null && Time.unscaledTime - _naveDesde > 1.5f;
                if (EsperandoRevelacao()) pronto = false;
                var abas = Minigame.Instance;   // a escolha de onde nascer
                if (pronto && abas != null)
                {
                    Carregando.Detalhe("esperando a escolha de onde nascer fechar");
                    // After 6 s of ship time the spawn chooser is closed by force. pronto stays
                    // false this frame, so mounting happens on a later frame once
                    // Minigame.Instance is gone.
                    if (Time.unscaledTime - _naveDesde > 6f) try { abas.Close(); } catch { }
                    pronto = false;
                }
            } catch { }
            if (pronto)
            {
                // The pending recording is taken before the map check, so a wrong map is reported
                // once instead of being rechecked every frame.
                var g = _pendente; _pendente = null;
                if (!MapaConfere(g))
                {
                    GravarTela.Cancelar("mapa errado");
                    Plugin.Registro.LogWarning("[replay] o Freeplay abriu noutro mapa (esperado " + g.MapId + "); não montei");
                    Status = "O Freeplay abriu num mapa diferente do da partida (" + Gravacao.NomeDoMapa(g.MapId) + "). O replay não começou.";
                    Carregando.Esconder("mapa errado");
                    try {
                        if (DestroyableSingleton<HudManager>.InstanceExists)
                            DestroyableSingleton<HudManager>.Instance.Notifier.AddDisconnectMessage(
                                "Replay: este Freeplay não é no mapa da partida (" + Gravacao.NomeDoMapa(g.MapId) + ").");
                    } catch { }
                    return;
                }
                Plugin.Registro.LogInfo("[replay] montando " + (Time.unscaledTime - _naveDesde).ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture) + " s depois da nave (revelação do Freeplay " +
                    (_revelacaoVista ? "vista pelo " + _sinalRevelacao + " e já sumiu" : "não apareceu") + ")");
                Palco.Montar(g);
                if (GravarTela.Pedido && Palco.Montado) GravarTela.Comecar();
                // The recorded reveal is skipped first and play is held afterwards, so the hold
                // logs the position after the jump. Neither runs while recording.
                if (!GravarTela.Ativo) { PularRevelacaoGravada(g); SegurarPlayDebaixoDaTela(); }
                Carregando.Pronto();
                return;
            }
            // This limit counts only while the Preparando stage is showing. Waiting for the
            // Freeplay itself is covered by the 12 s and 60 s checks.
            if (Carregando.Visivel && Carregando.EtapaAtual == Carregando.Etapa.Preparando &&
                Carregando.SegundosNaEtapa > 30f)
            {
                // 30 s preparando e o replay não montou: a tela de carregamento não pode ficar no ar
                Plugin.Registro.LogWarning("[replay] 30 s preparando e o Freeplay ainda não ficou pronto; tirei a tela de carregamento");
                Carregando.Esconder("30 s preparando");
            }
            return;
        }
        // Leaving the ship resets the ship timer, so the 1.5 s, 2.5 s and 15 s waits restart on
        // the next ship.
        if (!noFree) _naveDesde = -1;
        if (noFree && !NoFreeplay() && _pendente != null)
        {
            _pendente = null;               // entrou numa sala online: o pedido não vale mais
            GravarTela.Cancelar("entrou numa sala online");
            Plugin.Registro.LogInfo("[replay] pedido esquecido: entrou numa sala online");
            Carregando.Esconder("entrou numa sala online");
        }
        // o Freeplay não abriu: dá uma mensagem em vez do aviso branco
        if (_pendente != null && !noFree && _abriuFreeplayEm > 0 && BotaoMenu.NoMenu &&
            Time.unscaledTime - _abriuFreeplayEm > 12f)
        {
            _pendente = null;
            GravarTela.Cancelar("Freeplay não abriu em 12 s");
            string presa = null;
            try { presa = BotaoMenu.RedePresaNoUltimoAbrir; } catch { }
            // The session counts as lost on the second 12 s failure, or on the first if the
            // network was already stuck before PlayMap. A first failure on a clean network only
            // sets the mark and shows the softer message.
            bool perdeu = presa != null || _freeplayJaFalhou;
            // The mark is set on every failure, so the next request is refused at once by
            // AbrirCom.
            _freeplayJaFalhou = true;
            Plugin.Registro.LogWarning("[replay] Freeplay não abriu em 12 s — rede antes do PlayMap: " +
                (presa ?? "limpa") + "; sessão " +
                (perdeu ? "PERDIDA (próximo pedido barrado na hora)" : "marcada após a 1ª falha"));
            Desistir(perdeu ? RECADO_CONEXAO_PRESA
                    : "O Freeplay não abriu em 12 s. Tente abrir o Freeplay pelo menu " +
                      "Jogar; se ele também não abrir, feche e abra o jogo.",
                "Freeplay não abriu em 12 s");
        }
        // mais de um minuto fora do menu e o pedido não casou: desiste
        if (_pendente != null && !noFree && !BotaoMenu.NoMenu && _abriuFreeplayEm > 0 &&
            Time.unscaledTime - _abriuFreeplayEm > 60f)
        {
            _pendente = null;
            GravarTela.Cancelar("60 s fora do menu sem Freeplay");
            Carregando.Esconder("60 s fora do menu sem Freeplay");
        }

        // nada em andamento (sem leitura, sem freeplay pedido, sem palco) mas a tela de
        // carregamento de pé: tira
        if (Carregando.Visivel && !Carregando.Saindo && !_lendo && _itemPedido == null && _pendente == null && !Palco.Montado)
        {
            Plugin.Registro.LogWarning("[replay] tela de carregamento sem pedido em andamento; tirei");
            Desistir(null, "vigia: nada em andamento");
        }

        // a lista fica quando o menu do jogo está de pé e sem partida embaixo
        if (!noFree)
        {
            BotaoMenu.ProcurarMenuSemGancho();   // se o gancho não achou ninguém, acha pelo menu
            // Token fields are noted only on the menu and only after 8 s of unscaled time.
            if (BotaoMenu.NoMenu && Time.unscaledTime > 8f) Plugin.AnotarCamposDoToken();
            // a tela de carregamento é soberana: com um replay carregando, a lista não aparece
            if (!Carregando.Visivel) TelaLista.Update();
        }
    }

    // Segura o play logo que a tela do Freeplay chega, sem recolher a tela de carregamento:
    // o replay fica parado atrás dela e volta a rodar só quando a tela começa a sumir
    // (SoltarPlaySeATelaSumiu)
    static bool _seguraPlay;

    static void SegurarPlayDebaixoDaTela()
    {
        // The hold flag is cleared first, so every early return below leaves play unheld and
        // SoltarPlaySeATelaSumiu does nothing.
        _seguraPlay = false;
        try
        {
            if (GravarTela.Pedido || GravarTela.Ativo || Tocador.G == null) return;
            if (!Carregando.Visivel || !Tocador.Tocando) return;
            Tocador.AlternarPlay();
            _seguraPlay = true;
            Plugin.Registro.LogInfo("[replay] começo: pausado em " +
                Gravacao.Relogio(Mathf.Max(0f, Tocador.T - Tocador.Inicio)) + " até a tela de carregamento começar a sumir");
        }
        catch (Exception e) { Plugin.Avisar("[replay] segurar o play: " + e.Message); }
    }

    static void SoltarPlaySeATelaSumiu()
    {
        if (!_seguraPlay) return;
        // Play is released on the first frame the loading screen starts fading, or is already
        // gone.
        if (Carregando.Visivel && !Carregando.Sumindo) return;   // tela ainda no lugar: segue parado
        _seguraPlay = false;
        try
        {
            // The flag is already cleared, so if recording took over in the meantime, play is left
            // as the recording set it.
            if (GravarTela.Pedido || GravarTela.Ativo || Tocador.G == null) return;
            if (!Tocador.Tocando) Tocador.AlternarPlay();
            Plugin.Registro.LogInfo("[replay] começo: play em " + Gravacao.Relogio(Mathf.Max(0f, Tocador.T - Tocador.Inicio)) +
                (Carregando.Visivel ? " (a tela começou a sumir)" : " (a tela já tinha saído)"));
        }
        catch (Exception e) { Plugin.Avisar("[replay] soltar o play: " + e.Message); }
    }

    // Ao assistir, o replay começa depois da revelação gravada (RevelacaoGravada.Inicio).
    static void PularRevelacaoGravada(Gravacao g)
    {
        try
        {
            // The skip applies only to the recording this call mounted, never to one the player
            // swapped in.
            if (GravarTela.Pedido || GravarTela.Ativo || Tocador.G == null || !ReferenceEquals(Tocador.G, g)) return;
            float momento = RevelacaoGravada.Inicio(g, out var motivo);
            // The skip happens only when a moment exists and it lies more than 0.5 s ahead. For
            // example, with T = 10 and momento = 10.4 there is no jump.
            if (momento < 0f || momento <= Tocador.T + 0.5f)
            {
                Plugin.Registro.LogInfo("[replay] revelação gravada: não pulei (" + motivo + ")");
                return;
            }
            float antes = Tocador.T;
            Tocador.Pular(momento);
            Plugin.Registro.LogInfo("[replay] revelação gravada: pulei de " +
                Gravacao.Relogio(antes - Tocador.Inicio) + " pra " +
                Gravacao.Relogio(Tocador.T - Tocador.Inicio) + " (" + motivo + ")");
        }
        catch (Exception e) { Plugin.Avisar("[replay] pular a revelação gravada: " + e.Message); }
    }

    private static bool _revelacaoVista, _avisouRevelacao, _anotouSemRevelacao;
    private static float _proximaBuscaRevelacao;
    private static float _revelacaoSumiuEm = -1f;
    private static IntroCutscene _revelacao;
    private static string _sinalRevelacao = "";     // qual dos dois sinais viu a revelação na tela

    private static void ZerarRevelacao()
    {
        _revelacaoVista = false; _avisouRevelacao = false; _anotouSemRevelacao = false;
        _revelacaoSumiuEm = -1f; _proximaBuscaRevelacao = 0f; _revelacao = null; _sinalRevelacao = "";
    }

    // A revelação de função do Freeplay é uma IntroCutscene: enquanto ela está na tela,
    // o palco espera, coberto pela tela de carregamento.
    private static bool EsperandoRevelacao()
    {
        float s = Time.unscaledTime;
        float nav = s - _naveDesde;
        var seg = nav.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        // Teto: se depois do tempo-limite ainda parecia na tela, desiste e monta
        if (nav > 15f)
        {
            if (!_avisouRevelacao)
            {
                _avisouRevelacao = true;
                Plugin.Registro.LogWarning("[replay] revelação: 15 s de nave e ainda parecia na tela (vista=" +
                    _revelacaoVista + ", sinal=" + _sinalRevelacao + ") — monto assim mesmo");
            }
            return false;
        }

        // A busca a cada 0,25 s limita o custo do FindObjectOfType
        var isNormal = false;
        try { isNormal = _revelacao != null && (bool)_revelacao; }
        catch { isNormal = false; }   // objeto já destruído
        // FindObjectOfType runs at most every 0.25 s. At 60 fps that is about once every 15 frames
        // while the cached object is missing.
        if (!isNormal && s >= _proximaBuscaRevelacao)
        {
            _proximaBuscaRevelacao = s + 0.25f;
            try
            {
                var ic = UnityEngine.Object.FindObjectOfType<IntroCutscene>();
                if (ic != null) { _revelacao = ic; isNormal = true; }
            }
            catch { }
        }
        bool isHud = false;
        // The HudManager flag is read only in the first 8 s of ship time and only until the reveal
        // has been seen vanishing, so a late flag cannot restart the wait.
        if (!isNormal && nav < 8f && _revelacaoSumiuEm < 0f)
        {
            try { isHud = DestroyableSingleton<HudManager>.InstanceExists && DestroyableSingleton<HudManager>.Instance.IsIntroDisplayed; }
            catch { isHud = false; }
        }

        if (isNormal || isHud)
        {
            if (!_revelacaoVista)
            {
                _revelacaoVista = true;
                _sinalRevelacao = isNormal ? "objeto IntroCutscene" : "HudManager.IsIntroDisplayed";
                Plugin.Registro.LogInfo("[replay] revelação de função na tela (" + _sinalRevelacao + ", " + seg +
                    " s de nave) — o palco espera ela sumir, coberto pela tela de carregamento");
            }
            // If the reveal shows up again, the disappearance time is cleared, so the 0.8 s wait
            // starts over.
            _revelacaoSumiuEm = -1f;   // voltou a aparecer: previne cortar cedo
            Carregando.Detalhe("esperando a revelação de função passar");
            return true;
        }

        if (_revelacaoVista)
        {
            if (_revelacaoSumiuEm < 0f)
            {
                _revelacaoSumiuEm = s;
                Plugin.Registro.LogInfo("[replay] revelação sumiu (" + seg + " s de nave)");
            }
            // The stage waits 0.8 s after the reveal vanishes. For example, if it vanished at 5.0
            // s of ship time, mounting can happen at 5.8 s at the earliest.
            return (s - _revelacaoSumiuEm) < 0.8f;
        }

        // Revelação não foi vista: espera só 2,5 s de nave antes de montar
        if (nav < 2.5f) return true;
        if (!_anotouSemRevelacao)
        {
            _anotouSemRevelacao = true;
            Plugin.Registro.LogInfo("[replay] revelação do Freeplay: não apareceu em 2,5 s de nave — sigo sem esperar");
        }
        return false;
    }

    // O mapa atual casa com o da gravação? (um Freeplay em outro mapa arruinaria o palco)
    private static bool MapaConfere(Gravacao g)
    {
        // Any exception while reading the map counts as a match, so the stage mounts anyway.
        try
        {
            var tipo = ShipStatus.Instance.Type;
            switch (g.MapId)
            {
                case 1: return tipo == ShipStatus.MapType.Hq;        // MIRA HQ
                case 2: return tipo == ShipStatus.MapType.Pb;        // Polus
                case 5: return tipo == ShipStatus.MapType.Fungle;    // Fungle
                case 4:                                   // Airship
                    return ShipStatus.Instance.TryCast<AirshipStatus>() != null;
                // Cases 0 and 3 both accept the Ship type. TutorialMapId must equal the recorded
                // id or be negative, and an Airship instance is rejected first.
                case 0: case 3:                           // Skeld
                    if (ShipStatus.Instance.TryCast<AirshipStatus>() != null) return false;
                    return tipo == ShipStatus.MapType.Ship
                        && (AmongUsClient.Instance.TutorialMapId == g.MapId || AmongUsClient.Instance.TutorialMapId < 0);
                default:
                    return AmongUsClient.Instance.TutorialMapId == g.MapId;
            }
        }
        catch { return true; }
    }

    // Esc na lista, com o arquivo ainda lendo: solta o estado de leitura (a thread
    // acaba sozinha e o resultado fica sem uso)
    public static void CancelarLeitura()
    {
        if (_itemPedido == null) return;
        // _lendo is left alone. The thread still finishes, but Update ignores its result because
        // _itemPedido is null. The stored result is cleared on the next AbrirCom.
        _itemPedido = null;     // a thread segue até o fim e o resultado não tem a quem ir
        Status = "";
        Plugin.Registro.LogInfo("[replay] leitura cancelada (lista fechada)");
    }

    // O jogador voltou pra lista: cancela o Freeplay pendente
    public static void CancelarPendente()
    {
        if (_pendente == null) return;
        _pendente = null;
        Plugin.Registro.LogInfo("[replay] pedido anterior cancelado (voltou pra lista)");
    }

    public static void LateUpdate()
    {
        try { FecharMenuQueOEscAbriu(); }
        catch { }
        // The finally block makes sure the loading screen and video screen are still drawn when a
        // stage screen throws.
        try { LateUpdateDasTelas(); }
        finally
        {
            try { Carregando.Desenhar(); }
            catch (Exception e) { Plugin.Avisar("[replay] carregando: " + e.Message); }
            try { GravarTela.DesenharTelaDoVideo(); }
            catch (Exception e) { Plugin.Avisar("[replay] tela do vídeo: " + e.Message); }
        }
    }

    private static int _escQuadro = -10;            // em que quadro o Esc do replay chegou
    private static string _escQuem = "";            // de quem era, para o log dizer por quê
    private static bool _menuAntesDoEsc;            // o menu do jogo já estava aberto antes do Esc

    /// <summary>Um menu do replay fechou com Esc: registra o quadro, para fechar o menu do jogo
    /// se o mesmo Esc o abriu.</summary>
    public static void EscDoReplay(string quem)
    {
        _escQuadro = Time.frameCount;
        _escQuem = quem ?? "";
        // The menu state is taken from the previous frame, so a pause menu that was already open
        // before this Esc is never closed.
        _menuAntesDoEsc = MenuDoJogoNoQuadroAnterior;
    }

    /// <summary>Se o Esc do replay abriu o menu do jogo (pausa), fecha esse menu no ato</summary>
    private static void FecharMenuQueOEscAbriu()
    {
        int dq = Time.frameCount - _escQuadro;
        bool aberto = Tocador.MenuDoJogoAberto();
        // Only the frame of the Esc and the next one count. The -10 starting value keeps the gap
        // large at startup and after each close.
        if (dq >= 0 && dq <= 1 && !_menuAntesDoEsc && aberto)
        {
            _escQuadro = -10;             // um Esc, um fechamento
            try {
                DestroyableSingleton<HudManager>.Instance.GameMenu.Close();
                aberto = Tocador.MenuDoJogoAberto();
                Plugin.Registro.LogInfo("[replay] Esc era do replay (" + _escQuem + "): o menu do jogo abriu junto e foi fechado" +
                    (dq == 1 ? " (no quadro seguinte)" : "") + (aberto ? " — ⚠\uFE0F mas ainda diz aberto" : ""));
            } catch (Exception e) { Plugin.Avisar("[replay] fechar o menu do jogo que o Esc abriu: " + e.Message); }
        }
        // This is updated on every LateUpdate, so the next EscDoReplay reads the state as it was
        // just before its key press.
        MenuDoJogoNoQuadroAnterior = aberto;
    }

    /// <summary>O menu do jogo (pausa) estava aberto no quadro anterior deste LateUpdate</summary>
    public static bool MenuDoJogoNoQuadroAnterior { get; private set; }

    // Telas do palco, desenhadas no LateUpdate
    static bool _telasDoPalco;

    static void LateUpdateDasTelas()
    {
        if (Palco.Montado)
        {
            Olhos.LateUpdate();
            Salvar.AmostrarCamera();
            try { TelaVitoria.Desenhar(); } catch (Exception e) { Plugin.Avisar("[replay] tela de vitória: " + e.Message); }
            _telasDoPalco = true;
            TelaReplay.Desenhar();
            Salvar.Desenhar();
            TelaEditor.Desenhar();
            try { CaixaPublicar.Desenhar(); } catch (Exception e) { Plugin.Avisar("[replay] caixa PUBLICAR: " + e.Message); }
            GravarTela.Desenhar();
        }
        else
        {
            // Forgetting the victory screen runs once, on the first frame after the stage is taken
            // down.
            if (_telasDoPalco)
            {
                _telasDoPalco = false;
                try { TelaVitoria.Esquecer(); } catch { }
            }
            bool noFree = false;
            try { noFree = ShipStatus.Instance != null; } catch { }
            if (!noFree && BotaoMenu.NoMenu)
            {
                TelaLista.Desenhar();
                try { CaixaPublicar.Desenhar(); } catch (Exception e) { Plugin.Avisar("[replay] caixa PUBLICAR: " + e.Message); }
            }
            // fora do menu, uma janela do PUBLICAR ainda aberta é fechada
            else if (CaixaPublicar.Aberta && !Palco.Montado) CaixaPublicar.Fechar("saiu do menu");
        }
    }
}
