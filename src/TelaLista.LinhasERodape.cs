/*
 * Draws, each frame, the list screen's three tabs: the visible row cards, the empty-state message,
 * the filter chips with their option popup, and the footer with load-more, update button and
 * status text. DesenharLinhas turns the scroll offset into a first index, reuses a fixed pool of
 * LINHAS widget slots, and hands each slot to one card method per tab. Slow work, such as
 * publishing the installed version and reading saved-moment covers, runs as Tasks whose results
 * later frames collect through OlharPublicarVersao and PollCapasSalvos. Formatted rich text for
 * the community detail and its comments is cached and rebuilt only when its inputs change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PribeTia;

/// <summary>
/// A tela da lista de partidas: o histórico, os salvos e a comunidade, com os filtros e o rodapé.
/// </summary>
public static partial class TelaLista
{
    /// <summary>
    /// Asks for confirmation before sending the installed version to the server. The version is
    /// read before the dialog opens, so the value published is the one shown in the prompt.
    /// </summary>
    private static void PedirPublicarVersao()
    {
        // Only one publish runs at a time: a request is ignored while the previous task is still
        // running.
        if (_tPublicarVersao != null && !_tPublicarVersao.IsCompleted)
            return;
        string versao = AvisoDeVersao.Minha;
        Confirmar("PUBLICAR A v" + versao + " PRA TODO MUNDO?",
            "Manda o BelreRen Replay instalado AGORA neste PC pro servidor.\nQuem tem uma versão mais velha passa a ver o aviso ATUALIZAR ao abrir o jogo.",
            "PUBLICAR", () =>
            {
                // The task's string result is an error message that OlharPublicarVersao reads on a
                // later frame, where an empty or null result means success.
                _tPublicarVersao = Task.Run(() => Comunidade.PublicarVersao(versao, ""));
                Controle.Status = "Publicando a v" + versao + "…";
            }, false, "");
    }

    /// <summary>
    /// Polled each frame. It does nothing until the task finishes, then clears _tPublicarVersao
    /// before reading the result, so the outcome is reported once and a new publish can be
    /// requested.
    /// </summary>
    private static void OlharPublicarVersao()
    {
        Task<string> tarefa = _tPublicarVersao;
        if (tarefa == null || !tarefa.IsCompleted)
            return;
        _tPublicarVersao = null;
        string erro;
        // A faulted or canceled task becomes the generic failure text without touching Result. The
        // catch turns any exception thrown while reading it into the same text.
        try
        {
            erro = tarefa.Status != TaskStatus.RanToCompletion ? "Não consegui publicar." : tarefa.Result ?? "";
        }
        catch
        {
            erro = "Não consegui publicar.";
        }
        Controle.Status = erro.Length == 0
            ? "Versão v" + AvisoDeVersao.Minha + " publicada: quem tem a antiga vai ver ATUALIZAR."
            : erro;
    }

    /// <summary>
    /// Hides the header controls. The loop is fixed at 4, so _ordens must hold at least four
    /// buttons.
    /// </summary>
    private static void EsconderOrdens()
    {
        _bPublicarVersao.Esconder();
        _bAbrirLink.Esconder();
        _bSite.Esconder();
        _soComigo.Esconder();
        for (int i = 0; i < 4; i++)
            _ordens[i].Esconder();
        _entrar.Esconder();
        _conectado.Esconder();
    }

    /// <summary>
    /// Scales only the alpha channel and leaves RGB alone. For example, opaque white with alfa 0.45
    /// becomes white at alpha 0.45. Any alfa of 1 or more returns the colour unchanged.
    /// </summary>
    private static Color Esmaecer(Color cor, float alfa)
    {
        if (alfa >= 1f)
            return cor;
        return new Color(cor.r, cor.g, cor.b, cor.a * alfa);
    }

    /// <summary>
    /// Virtualised list: only LINHAS widget slots exist, and slot i shows item primeira + i. For
    /// example, with _rolagem 250 and Passo 100, primeira is 2, so slot 0 shows item 2. Slots past
    /// the tab's item count, or whose rect does not fit, are hidden. The tooltip target is the last
    /// row whose card method returned true.
    /// </summary>
    private static void DesenharLinhas()
    {
        Vector2 mouse = Camada.Mouse;
        // Rows react to the pointer only when no modal, filter popup or disc panel is open.
        bool livre = !_modal && _pop == Pop.Nada && !_discoAberto;
        int total = ContagemDaAba();
        int primeira = Mathf.FloorToInt(_rolagem / Passo);
        int dica = -1;
        // 16 is 4 pixels squared. Only a move larger than 4 px restarts the tooltip delay, so tiny
        // jitter does not keep postponing it.
        if ((mouse - _mouseDaDica).sqrMagnitude > 16f)
        {
            _mouseDaDica = mouse;
            _dicaDesde = Time.unscaledTime;
        }
        for (int i = 0; i < LINHAS; i++)
        {
            int idx = primeira + i;
            Rect r = RetLinha(idx);
            if (idx >= total || !Cabe(r))
            {
                EsconderLinha(i);
                continue;
            }
            // On touch, a row lights only while the finger is held and not dragging, so scrolling
            // the list does not highlight rows.
            bool hover = Toque.Celular
                ? livre && Toque.Segurando && !Toque.Arrastando && r.Contains(mouse)
                : livre && r.Contains(mouse);
            if (_aba == Aba.Historico)
            {
                if (CartaoHistorico(i, idx, r, hover, mouse))
                    dica = idx;
            }
            else if (_aba == Aba.Salvos)
            {
                if (CartaoSalvo(i, idx, r, hover, mouse))
                    dica = idx;
            }
            else
            {
                // Community cards return nothing, so they never become a tooltip target.
                CartaoComunidade(i, idx, r, hover);
            }
        }
        // A change of hovered row restarts the tooltip delay.
        if (dica != _dicaIdx)
        {
            _dicaIdx = dica;
            _dicaDesde = Time.unscaledTime;
        }
        // Stored so DesenharRodape can blank the footer when it would repeat the same text.
        _textoDoVazio = total == 0 ? TextoDoVazio() : null;
        Rect lista = Lista;
        _vazio.Por(new Rect(lista.x, lista.y + 24f, lista.width, 80f), _textoDoVazio, 20f, Ui.CorApagado,
            TextAlignmentOptions.Center, _textoDoVazio != null);
        // This compares identity, not content. The relaunch button appears only when the
        // empty-state text is the very string object held in _textoGravadorOff. Its height is at
        // least 52 or the touch target size.
        if (Toque.Celular && _aba == Aba.Historico && _textoDoVazio != null && ReferenceEquals(_textoDoVazio, _textoGravadorOff))
        {
            _bReligar.Por(new Rect(lista.center.x - 130f, lista.y + 116f, 260f, Mathf.Max(52f, Toque.Alvo)),
                "RELIGAR GRAVADOR", false, !_modal, 19f);
        }
    }

    /// <summary>
    /// Order matters in the history case. While the catalog is still empty and being read or
    /// indexed, progress is shown. Without a filter, the touch text or the desktop text is shown.
    /// With a filter, the "still reading" variant appears only while indexing runs and Leituras is
    /// 0. The community tab returns null when there is no message, so no empty text is drawn.
    /// </summary>
    private static string TextoDoVazio()
    {
        switch (_aba)
        {
            case Aba.Historico:
                if (Catalogo.Todas.Count == 0 && (Catalogo.Lendo || Catalogo.Indexando))
                    return StatusHistorico();
                if (Toque.Celular && !_filtro.Ativo)
                    return TextoDoVazioNoCelular();
                if (!_filtro.Ativo)
                    return "Nenhuma partida ainda — jogue uma (online ou local) e ela aparece aqui. De outro PC: solte a pasta dela (ou o .zip) em BelreRen Replay\\importar e volte a esta aba.";
                if (Catalogo.Leituras != 0 || !Catalogo.Indexando)
                    return "Nada com esse filtro. Tente só um pedaço do nome.";
                return "Nada com esse filtro (ainda lendo as antigas…).";
            case Aba.Salvos:
                if (Toque.Celular)
                    return "Nenhuma partida salva.\nNo HISTÓRICO, toque numa partida e escolha SALVAR INTEIRA.";
                return "Nenhum momento salvo. Use SALVAR dentro de um replay ou IMPORTAR — a pasta importar aceita .belreren e partida inteira (a pasta com a data ou o .zip), que vai pro HISTÓRICO.";
            default:
                string msg = _msgCom;
                return string.IsNullOrEmpty(msg) ? null : msg;
        }
    }

    /// <summary>
    /// Caches Comunidade.Configurada and recomputes it only when Comunidade.Url returns a different
    /// string object. An equal string in a new object still triggers a recheck.
    /// </summary>
    private static bool ComunidadeNoAr()
    {
        string url = Comunidade.Url;
        if (!ReferenceEquals(url, _urlConferida))
        {
            _urlConferida = url;
            _comunidadeNoAr = Comunidade.Configurada;
        }
        return _comunidadeNoAr;
    }

    /// <summary>
    /// The slot pool is shared by all tabs, so this first hides the widgets only other tabs use.
    /// Short matches (below CURTA) and matches with a problem are drawn dimmed at 45% alpha. The
    /// team colour is CorSemTime when there is no role, red for impostor and blue otherwise.
    /// Returns true when the card is hovered outside its buttons.
    /// </summary>
    private static bool CartaoHistorico(int i, int idx, Rect r, bool hover, Vector2 mouse)
    {
        ItemReplay item = _hist[idx];
        _lCapa[i].Esconder();
        _lNumeros[i].Esconder();
        _lB2[i].Esconder();
        _lB3[i].Esconder();
        _lB5[i].Esconder();
        _lB6[i].Esconder();

        bool apagado = item.Duracao < CURTA || item.Problema != null;
        float alfa = apagado ? 0.45f : 1f;
        bool temPapel = item.MeuPapel != null;
        Color corTime = !temPapel ? CorSemTime : item.EuImpostor ? Ui.CorVermelho : Ui.CorAzul;

        // With game sprites, dimming is a grey tint and the coloured strip is hidden. Otherwise
        // flat colours are used and the strip carries the team colour.
        if (Ui.TemBotoesDoJogo)
        {
            _lFundo[i].UsarSprite(hover ? Ui.BotaoJogoAceso : Ui.BotaoJogo);
            _lFundo[i].Por(r, apagado ? new Color(0.6f, 0.6f, 0.6f, 1f) : Color.white, true);
            _lFaixa[i].Esconder();
        }
        else
        {
            _lFundo[i].Por(r, apagado ? (hover ? CorCartaoApagadoHover : CorCartaoApagado) : (hover ? Ui.CorLinhaHover : Ui.CorLinha), true);
            _lFaixa[i].Por(new Rect(r.x, r.y + 10f, 5f, r.height - 20f), Esmaecer(corTime, alfa), true);
        }

        Rect icone = new Rect(r.x + 22f, r.y + (r.height - ICONE) / 2f, ICONE, ICONE);
        Sprite sprite = temPapel ? IconesDePapel.De(item.MeuPapel) : null;
        if (sprite != null)
        {
            _lIcone[i].Por(icone, sprite, Esmaecer(corTime, alfa), true);
            _lPonto[i].Esconder();
        }
        else
        {
            _lIcone[i].Esconder();
            _lPonto[i].Por(new Rect(icone.center.x - 9f, icone.center.y - 9f, 18f, 18f), Esmaecer(corTime, alfa), true);
        }

        // The layout is laid out right to left from the date column. SALVAR INTEIRA is 164 wide
        // and ends 12 before xData. GRAVAR TELA is 138 wide, 8 further left. With xData = D,
        // salvar.x is D-176 and gravar.x is D-322, so the text ends at D-338 when GRAVAR is shown.
        float xTexto = r.x + X_TEXTO;
        float xData = r.xMax - BORDA_DIREITA - DATA_W;
        bool salvando = _inteiraId != null && _inteiraId == item.Id;
        // On touch, the save button appears only while that match is being saved. On desktop, it
        // also appears on hover.
        bool mostraSalvar = Toque.Celular ? salvando : hover || salvando;
        Rect salvar = new Rect(xData - 12f - 164f, r.y + (r.height - ICONE) / 2f, 164f, ICONE);
        bool mostraGravar = Recursos.Video && hover && !apagado;
        Rect gravar = new Rect(salvar.x - 8f - 138f, salvar.y, 138f, ICONE);
        float fimTexto = (mostraGravar ? gravar.x : mostraSalvar ? salvar.x : xData) - 16f;

        string linha1 = TextoLinha1(item);
        float largura1 = _reguaPapel.Medir(linha1);
        _l1[i].Por(new Rect(xTexto, r.y + 8f, Mathf.Max(40f, fimTexto - xTexto), 32f), linha1, 24f,
            Esmaecer(Color.white, alfa), TextAlignmentOptions.Left, true);

        // The badge sits 12 px after the measured title. It is shown only for items without a
        // film, and only when the whole badge fits before fimTexto. Otherwise it is dropped rather
        // than overlapping the buttons.
        Rect selo = new Rect(xTexto + largura1 + 12f, r.y + 13f, _reguaSelo.Medir(SEM_ROUPA) + 18f, 24f);
        bool mostraSelo = !item.TemFilme && selo.xMax <= fimTexto;
        _lSeloFundo[i].Por(selo, Esmaecer(CorSelo, alfa), mostraSelo);
        _lSelo[i].Por(selo, SEM_ROUPA, 15f, Esmaecer(Ui.CorApagado, alfa), TextAlignmentOptions.Center, mostraSelo);

        _l2[i].Por(new Rect(xTexto, r.y + 38f, Mathf.Max(40f, fimTexto - xTexto), 24f), TextoLinha2(item), 18f,
            Esmaecer(Ui.CorApagado, alfa), TextAlignmentOptions.Left, true);
        _lData[i].Por(new Rect(xData, r.y, DATA_W, r.height), TextoData(item.Quando), 19f,
            Esmaecer(Ui.CorApagado, alfa), TextAlignmentOptions.Right, true);

        if (mostraSalvar)
        {
            var espaco = Catalogo.Espaco;
            // The already-saved lookup is skipped while saving, and when no storage space is
            // available.
            bool jaSalva = !salvando && espaco != null && espaco.JaSalvaInteira(item);
            _lB1[i].Por(salvar, salvando ? "SALVANDO…" : jaSalva ? "JÁ SALVA" : "SALVAR INTEIRA", salvando || jaSalva, true, 15f);
        }
        else
        {
            _lB1[i].Esconder();
        }

        if (mostraGravar)
            _lB4[i].Por(gravar, "GRAVAR TELA", false, true, 15f);
        else
            _lB4[i].Esconder();

        // Hovering a visible button does not count as hovering the card, so no tooltip appears
        // over buttons.
        return hover
            && !(mostraSalvar && salvar.Contains(mouse))
            && !(mostraGravar && gravar.Contains(mouse));
    }

    /// <summary>
    /// The cover is 16:9 at the row height minus 16. For example, a 96 px row gives an 80 px tall,
    /// about 142 px wide cover. Row buttons exist only for desktop hover, and the method returns
    /// true when hovered outside the button strip.
    /// </summary>
    private static bool CartaoSalvo(int i, int idx, Rect r, bool hover, Vector2 mouse)
    {
        Salvo salvo = _salvos[idx];
        _lFaixa[i].Esconder();
        _lNumeros[i].Esconder();
        _lIcone[i].Esconder();
        _lPonto[i].Esconder();
        _lFundo[i].Por(r, hover ? Ui.CorLinhaHover : Ui.CorLinha, true);

        Rect capa = new Rect(r.x + 10f, r.y + 8f, (r.height - 16f) * 16f / 9f, r.height - 16f);
        _lCapa[i].Por(capa, CapaSalvo(salvo), true);

        float xTexto = capa.xMax + 16f;
        float xData = r.xMax - BORDA_DIREITA - DATA_W;
        bool publicando = Publicando(salvo);
        bool publicado = !string.IsNullOrEmpty(salvo.PublicadoId);
        float fimTexto = xData - 16f;
        Rect botoes = new Rect(0f, 0f, 0f, 0f);

        if (!Toque.Celular && hover)
        {
            float bx = xData - 12f;
            float by = r.y + (r.height - ICONE) / 2f;

            // Each call takes its width off bx, leaving an 8 px gap, so the call order sets the
            // right-to-left order. Starting at bx = xData-12, APAGAR covers xData-108 to xData-12,
            // and PASTA then ends at xData-116.
            Rect Antes(float largura)
            {
                bx -= largura;
                Rect ret = new Rect(bx, by, largura, ICONE);
                bx -= 8f;
                return ret;
            }

            Rect apagar = Antes(96f);
            Rect pasta = Antes(84f);
            Rect gravar = Antes(138f);
            Rect editar = Antes(88f);
            Rect publicar = Antes(publicando ? 140f : 112f);
            bool refazer = PodeRefazerVideo(salvo);
            // REFAZER VÍDEO is added leftmost, and only when PodeRefazerVideo allows it.
            Rect refazerRet = refazer ? Antes(160f) : default(Rect);

            _lB3[i].Por(apagar, "APAGAR", false, true, 15f);
            _lB6[i].Por(pasta, "PASTA", false, true, 15f);
            _lB4[i].Por(gravar, "GRAVAR TELA", false, true, 15f);
            _lB5[i].Por(editar, "EDITAR", false, true, 15f);
            // The label shows PUBLICANDO… first, then PUBLICADO, then PUBLICAR.
            _lB2[i].Por(publicar, publicando ? "PUBLICANDO…" : publicado ? "PUBLICADO" : "PUBLICAR", publicado || publicando, true, 15f);
            if (refazer)
                _lB1[i].Por(refazerRet, "REFAZER VÍDEO", false, true, 15f);
            else
                _lB1[i].Esconder();

            // botoes spans from the leftmost button to APAGAR's right edge, gaps included, so the
            // whole strip is excluded from the hover result.
            float inicio = refazer ? refazerRet.x : publicar.x;
            botoes = new Rect(inicio, by, apagar.xMax - inicio, ICONE);
            fimTexto = inicio - 16f;
        }
        else
        {
            // On touch, or without hover, every row button of this slot is hidden.
            _lB1[i].Esconder();
            _lB2[i].Esconder();
            _lB3[i].Esconder();
            _lB4[i].Esconder();
            _lB5[i].Esconder();
            _lB6[i].Esconder();
        }

        KeyValuePair<string, string> textos = TextosSalvo(salvo);
        _l1[i].Por(new Rect(xTexto, r.y + 8f, Mathf.Max(40f, fimTexto - xTexto), 32f), textos.Key, 22f,
            Color.white, TextAlignmentOptions.Left, true);

        // The PUBLICANDO badge follows the title's measured width and shows only while publishing
        // and when it fits.
        Rect selo = new Rect(xTexto + _reguaTitulo.Medir(textos.Key) + 12f, r.y + 13f, _reguaSelo.Medir(PUBLICANDO) + 18f, 24f);
        bool mostraSelo = publicando && selo.xMax <= fimTexto;
        _lSeloFundo[i].Por(selo, CorSelo, mostraSelo);
        _lSelo[i].Por(selo, PUBLICANDO, 15f, Ui.CorApagado, TextAlignmentOptions.Center, mostraSelo);

        _l2[i].Por(new Rect(xTexto, r.y + 38f, Mathf.Max(40f, fimTexto - xTexto), 24f), textos.Value, 18f,
            Ui.CorApagado, TextAlignmentOptions.Left, true);
        _lData[i].Por(new Rect(xData, r.y, DATA_W, r.height), TextoData(salvo.Criado), 19f,
            Ui.CorApagado, TextAlignmentOptions.Right, true);

        // When no buttons are drawn, botoes has zero size and Contains is always false.
        return hover && !botoes.Contains(mouse);
    }

    /// <summary>
    /// Community cards borrow pooled widgets for other roles. _lFaixa becomes a 2 px frame around
    /// the cover, _lSelo holds the location line, and _lNumeros holds the stats line. The like
    /// button shows on hover or once liked, only with the social feature on and no modal open.
    /// </summary>
    private static void CartaoComunidade(int i, int idx, Rect r, bool hover)
    {
        ItemComunidade item = _itensCom[idx];
        _lIcone[i].Esconder();
        _lPonto[i].Esconder();
        _lB2[i].Esconder();
        _lB3[i].Esconder();
        _lB4[i].Esconder();
        _lB5[i].Esconder();
        _lB6[i].Esconder();
        _lFundo[i].Por(r, hover ? Ui.CorLinhaHover : Ui.CorLinha, true);

        Rect capa = new Rect(r.x + 10f, r.y + 8f, (r.height - 16f) * 16f / 9f, r.height - 16f);
        _lFaixa[i].Por(new Rect(capa.x - 2f, capa.y - 2f, capa.width + 4f, capa.height + 4f),
            hover ? CorMolduraHover : CorMoldura, true);
        _lCapa[i].Por(capa, CapaCom(item.Id), true);

        TextosCom textos = TextosDe(item);
        bool curti = item.EuCurti;
        bool mostraCurtir = (hover || curti) && Recursos.Social;
        float larguraCurtir = 130f;
        Rect curtir = new Rect(r.xMax - BORDA_DIREITA - larguraCurtir, r.yMax - 46f, larguraCurtir, 34f);
        _lB1[i].Por(curtir, curti ? Glifo('♥', false, "<3") + " CURTIDO" : Glifo('♡', false, "CURTIR"),
            curti, mostraCurtir && !_modal, 14f);

        float xData = r.xMax - BORDA_DIREITA - DATA_W;
        float xTexto = capa.xMax + 22f;
        // The text column runs from just right of the cover to 16 px before the date, and is never
        // narrower than 40.
        float largura = Mathf.Max(40f, xData - 16f - xTexto);
        _l1[i].Por(new Rect(xTexto, r.y + 14f, largura, 36f), textos.Titulo, 28f, Color.white, TextAlignmentOptions.Left, true);
        _l2[i].Por(new Rect(xTexto, r.y + 56f, largura, 26f), textos.Autor, 20f, CorAutor, TextAlignmentOptions.Left, true);
        _lSelo[i].Por(new Rect(xTexto, r.y + 84f, largura, 24f), textos.Onde, 18f, Ui.CorApagado, TextAlignmentOptions.Left, true);
        _lSeloFundo[i].Esconder();
        _lNumeros[i].Por(new Rect(xTexto, r.y + 112f, largura, 26f), textos.Numeros, 19f, CorNumeros, TextAlignmentOptions.Left, true);
        // The date is drawn only when the item has one.
        _lData[i].Por(new Rect(xData, r.y + 14f, DATA_W, 26f), textos.TemData ? TextoData(textos.Quando) : "", 19f,
            Ui.CorApagado, TextAlignmentOptions.Right, textos.TemData);
    }

    /// <summary>
    /// A chip is highlighted while its popup is open or once a value is chosen for it. LIMPAR is
    /// enabled only while a filter is active. The popup uses the same rects from RetsFiltros.
    /// </summary>
    private static void DesenharFiltros()
    {
        RetsFiltros(out Rect busca, out Rect limpar, out Rect papel, out Rect mapa, out Rect roupa);
        _busca.Por(busca, true, 19f);
        _fPapel.Por(papel, _chipPapel, _pop == Pop.Papel || FiltroEscolhido(Pop.Papel), true, PX_CHIP);
        _fMapa.Por(mapa, _chipMapa, _pop == Pop.Mapa || FiltroEscolhido(Pop.Mapa), true, PX_CHIP);
        _fRoupa.Por(roupa, _chipRoupa, _pop == Pop.Roupa || FiltroEscolhido(Pop.Roupa), true, PX_CHIP);
        _fLimpar.Por(limpar, "LIMPAR", false, _filtro.Ativo, 15f);
        DesenharPop();
    }

    /// <summary>
    /// The left side holds a load-more control for the tab, and the status text starts after it.
    /// Both are hidden in detail view.
    /// </summary>
    private static void DesenharRodape(bool detalhe)
    {
        Rect rodape = Rodape;
        float xStatus = rodape.x;

        if (_aba == Aba.Historico && !detalhe)
        {
            // faltam is never negative, because _mostrar is capped at the count. For example, 130
            // matches with _mostrar 100 gives "faltam 30". The string is rebuilt only when the
            // number changes, not every frame.
            int faltam = _hist.Count - Math.Min(_mostrar, _hist.Count);
            bool temMais = faltam > 0;
            Rect mais = new Rect(rodape.x, rodape.y, 180f, rodape.height);
            _maisHist.Por(mais, "CARREGAR MAIS", false, temMais && !_modal, 15f);
            if (faltam != _restoDoTexto)
            {
                _restoDoTexto = faltam;
                _textoResto = "faltam " + faltam;
            }
            _maisResto.Por(new Rect(mais.xMax + 12f, rodape.y, 150f, rodape.height), _textoResto, 17f, CorMudo,
                TextAlignmentOptions.Left, temMais);
            // 170 covers the 12 px gap, the 150 px label and 8 px of margin.
            if (temMais)
                xStatus = mais.xMax + 170f;
            _maisCom.Esconder();
        }
        else if (_aba == Aba.Comunidade && !detalhe)
        {
            // More community items are offered only when the server reported more, no list request
            // is pending, and something is already listed.
            bool temMais = _temMais && _tLista == null && _itensCom.Count > 0;
            _maisCom.Por(new Rect(rodape.x, rodape.y, 180f, rodape.height), "CARREGAR MAIS", false, temMais, 15f);
            if (temMais)
                xStatus = rodape.x + 196f;
            _maisHist.Esconder();
            _maisResto.Esconder();
        }
        else
        {
            _maisHist.Esconder();
            _maisResto.Esconder();
            _maisCom.Esconder();
        }

        // The update button needs a newer version and the AvisoDeZip feature. Its click is only
        // checked while it is visible and no modal is open.
        bool atualizar = AvisoDeVersao.Nova != null && Recursos.AvisoDeZip;
        Rect botao = new Rect(rodape.xMax - 170f, rodape.y, 170f, rodape.height);
        _bAtualizar.Por(botao, "ATUALIZAR", true, atualizar && !_modal, PX_CHIP);
        if (atualizar && !_modal && _bAtualizar.Clicou())
            AvisoDeVersao.AbrirPagina();

        // Message priority is Controle.Status first, which counts as new and flashes. Then comes
        // the version notice, then the tab's own status.
        string recado = Controle.Status;
        bool novo = !string.IsNullOrEmpty(recado);
        if (!novo && AvisoDeVersao.Texto != null)
            recado = AvisoDeVersao.Texto;
        else if (!novo)
            recado = _aba == Aba.Historico ? StatusHistorico() : _aba == Aba.Comunidade ? _msgCom : "";

        // The footer is blanked when it would repeat the empty-state text shown in the list
        // (ordinal comparison).
        if (_textoDoVazio != null && string.Equals(recado, _textoDoVazio, StringComparison.Ordinal))
        {
            recado = "";
            novo = false;
        }
        // A different message object restarts the flash, but only for a Controle.Status message.
        // For PISCA_RECADO seconds it is drawn larger in CorRecadoNovo.
        if (!ReferenceEquals(recado, _recadoVisto))
        {
            _recadoVisto = recado;
            if (novo)
                _recadoDesde = Time.unscaledTime;
        }
        bool piscando = novo && Time.unscaledTime - _recadoDesde < PISCA_RECADO;
        // The status is right-aligned and ends 12 px before the update button when that button is
        // shown.
        float fim = atualizar ? botao.x - 12f : rodape.xMax;
        _status.Por(new Rect(xStatus, rodape.y - 4f, Mathf.Max(40f, fim - xStatus), rodape.height + 8f), recado,
            piscando ? 19f : 17f, piscando ? CorRecadoNovo : Ui.CorTexto, TextAlignmentOptions.Right,
            !string.IsNullOrEmpty(recado));
    }

    /// <summary>Piscada do recado que apareceu.</summary>
    private static void PiscarRecado()
    {
        // This only restarts the timer. A flash is seen only while Controle.Status is non-empty,
        // because DesenharRodape requires novo.
        _recadoDesde = UnityEngine.Time.unscaledTime;
    }

    /// <summary>
    /// Papel is also the fallback anchor, including when no popup is open.
    /// </summary>
    private static Rect AncoraDoPop()
    {
        RetsFiltros(out Rect busca, out Rect limpar, out Rect papel, out Rect mapa, out Rect roupa);
        if (_pop == Pop.Mapa)
            return mapa;
        if (_pop == Pop.Roupa)
            return roupa;
        return papel;
    }

    /// <summary>
    /// Draws up to OPCOES options. Desktop uses one column, or two for more than 8 options. On
    /// touch, the rows per column come from the free space below the anchor, since n rows need
    /// n·altura + (n-1)·6 + 20 px. For example, 400 px free with altura 44 gives floor(386/50) = 7
    /// per column, so 12 options use 2 columns, capped by how many fit across the panel.
    /// </summary>
    private static void DesenharPop()
    {
        int quantas = Math.Min(_popOpcoes.Count, OPCOES);
        if (_pop == Pop.Nada || _modal || quantas == 0)
        {
            EsconderPop();
            return;
        }

        Rect ancora = AncoraDoPop();
        int colunas = quantas > 8 ? 2 : 1;
        float largura = Mathf.Max(ancora.width, 300f);
        float altura = 44f;
        if (Toque.Celular)
        {
            altura = Mathf.Max(44f, Toque.Alvo);
            float espaco = Painel.yMax - 12f - (ancora.yMax + 6f);
            int porColuna = Mathf.Max(1, Mathf.FloorToInt((espaco - 20f + 6f) / (altura + 6f)));
            int maxColunas = Mathf.Max(1, Mathf.FloorToInt((Painel.width - 24f - 20f + 8f) / (largura + 8f)));
            colunas = Mathf.Clamp((quantas + porColuna - 1) / porColuna, 1, maxColunas);
        }

        int linhas = (quantas + colunas - 1) / colunas;
        float larguraFundo = colunas * largura + (colunas - 1) * 8f + 20f;
        float alturaFundo = linhas * altura + (linhas - 1) * 6f + 20f;
        Rect painel = Painel;
        // The popup prefers the anchor's left edge but is clamped 12 px inside both panel sides.
        float x = Mathf.Max(painel.x + 12f, Mathf.Min(ancora.x, painel.xMax - 12f - larguraFundo));
        Rect fundo = new Rect(x, ancora.yMax + 6f, larguraFundo, alturaFundo);
        _popFundo.Por(fundo, CorFlutuante, true);

        string valor = ValorDoPop(_pop);
        for (int q = 0; q < OPCOES; q++)
        {
            if (q >= quantas)
            {
                _popBotao[q].Esconder();
                continue;
            }
            int linha = q / colunas;
            int coluna = q % colunas;
            Rect ret = new Rect(fundo.x + 10f + coluna * (largura + 8f), fundo.y + 10f + linha * (altura + 6f), largura, altura);
            // The option whose key equals the filter's current value is drawn selected.
            _popBotao[q].Por(ret, _popOpcoes[q].Value, _popOpcoes[q].Key == valor, true, PX_CHIP);
        }
    }

    private static void EsconderPop()
    {
        _popFundo.Esconder();
        for (int i = 0; i < OPCOES; i++)
            _popBotao[i].Esconder();
    }

    private static void EsconderFiltros()
    {
        _busca.Esconder();
        _fPapel.Esconder();
        _fMapa.Esconder();
        _fRoupa.Esconder();
        _fLimpar.Esconder();
        EsconderPop();
    }

    /// <summary>
    /// Covers are cached by folder path, with a null path used as "". On a miss, a background file
    /// read starts unless one is already pending for that key or four are pending. The method
    /// returns null until PollCapasSalvos stores the result. A failed read caches null, so that
    /// file is not read again.
    /// </summary>
    private static Texture2D CapaSalvo(Salvo s)
    {
        string chave = s.Pasta ?? "";
        if (_capasSalvos.TryGetValue(chave, out Texture2D capa))
            return capa;
        if (!_tCapasSalvos.ContainsKey(chave) && _tCapasSalvos.Count < 4)
        {
            // The path is captured before the Task so the background read does not touch the Salvo
            // object.
            string arquivo = s.ArquivoCapa;
            _tCapasSalvos[chave] = Task.Run<byte[]>(() =>
            {
                try
                {
                    return File.Exists(arquivo) ? File.ReadAllBytes(arquivo) : null;
                }
                catch
                {
                    return null;
                }
            });
        }
        return null;
    }

    /// <summary>
    /// Finished keys are gathered first, because removing entries from a Dictionary while
    /// enumerating it throws. Each result is then turned into a texture here. Any texture already
    /// cached for the key is destroyed before it is replaced, and faulted or canceled reads store
    /// null.
    /// </summary>
    private static void PollCapasSalvos()
    {
        if (_tCapasSalvos.Count == 0)
            return;
        _capasProntas.Clear();
        foreach (KeyValuePair<string, Task<byte[]>> par in _tCapasSalvos)
        {
            if (par.Value.IsCompleted)
                _capasProntas.Add(par.Key);
        }
        for (int i = 0; i < _capasProntas.Count; i++)
        {
            string chave = _capasProntas[i];
            Task<byte[]> tarefa = _tCapasSalvos[chave];
            _tCapasSalvos.Remove(chave);
            byte[] bytes = null;
            try
            {
                if (!tarefa.IsFaulted && !tarefa.IsCanceled)
                    bytes = tarefa.Result;
            }
            catch
            {
                bytes = null;
            }
            if (_capasSalvos.TryGetValue(chave, out Texture2D antiga))
                Destruir(antiga);
            _capasSalvos[chave] = bytes != null ? Midia.TexturaDe(bytes, 921600) : null;
        }
        _capasProntas.Clear();
    }

    /// <summary>
    /// Rebuilds the detail texts only when the detail object or its like or comment count changes.
    /// The per-comment cache is cleared only when the detail object itself changes. Plurals add "s"
    /// unless the count is exactly 1, so 0 reads as plural.
    /// </summary>
    private static void TextosDoDetalhe(DetalheComunidade d)
    {
        ItemComunidade item = d.Item;
        if (ReferenceEquals(d, _detDosTextos) && item.Curtidas == _detCurtidas && item.Comentarios == _detComentarios)
            return;
        if (!ReferenceEquals(d, _detDosTextos))
            _textoComentario.Clear();
        _detDosTextos = d;
        _detCurtidas = item.Curtidas;
        _detComentarios = item.Comentarios;

        // A missing author falls back to a default Autor, so the Nome and Admin reads still work.
        Autor autor = item.Autor ?? new Autor();
        _detTitulo = Textos.Limpo(item.Titulo, 60);
        _detAutor = "por <b>" + Textos.Limpo(autor.Nome, 20) + "</b>"
            + (autor.Admin ? "  <color=#4fc3ff><b>" + Glifo('✔', false, "") + " VERIFICADO</b></color>" : "");

        string info = Gravacao.NomeDoMapa(item.MapId) + " · " + Gravacao.Relogio(item.Duracao)
            + "\n<color=#ff8fa3><b>" + item.Curtidas + "</b> curtida" + (item.Curtidas == 1 ? "" : "s") + "</color> · "
            + item.Comentarios + " comentário" + (item.Comentarios == 1 ? "" : "s");
        if (item.CurtidoPorAdmin != null && item.CurtidoPorAdmin.Length != 0)
            info += "\n<color=#4fc3ff>curtido por " + Textos.Limpo(string.Join(", ", item.CurtidoPorAdmin), 40) + "</color>";
        if (!item.NomesVermelhos)
            info += "\n<color=#8a90a0>sem nome vermelho nos impostores</color>";
        if (item.Anonimizado)
            info += "\n<color=#8a90a0>quem publicou escondeu os nomes</color>";
        _detInfo = info;
    }

    /// <summary>
    /// Comment text is memoised per Comentario in _textoComentario, which TextosDoDetalhe clears
    /// when the shown detail changes. The name is limited to 20 and the text to 300 by
    /// Textos.Limpo.
    /// </summary>
    private static string TextoDoComentario(Comentario cm)
    {
        if (_textoComentario.TryGetValue(cm, out string texto))
            return texto;
        Autor autor = cm.Autor ?? new Autor();
        texto = "<b>" + Textos.Limpo(autor.Nome, 20) + "</b>"
            + (autor.Admin ? " <color=#4fc3ff><b>ADMIN</b></color>" : "")
            + ":  " + Textos.Limpo(cm.Texto, 300);
        _textoComentario[cm] = texto;
        return texto;
    }
}
