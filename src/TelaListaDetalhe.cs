using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PribeTia;

public static partial class TelaLista
{
    // ---------------------------------------- a tela de detalhe (uma partida)

    // Capa à esquerda (16:9), à direita o texto e os botões, e em baixo os
    // comentários um por linha, com curtir/responder/apagar por linha.
    private static void DesenharDetalhe()
    {
        Rect box = Conteudo;
        Rect corpo = Lista;
        _dVoltar.Por(new Rect(box.x, box.y, 130f, 44f), "VOLTAR", false, true, PX_CHIP);
        // Until the detail arrives, only VOLTAR and the title show.
        if (_det == null)
        {
            // Ainda sem o detalhe: só o voltar e o aviso de que está abrindo.
            _dCapa.Esconder(); _dAutor.Esconder(); _dInfo.Esconder(); _dAssistir.Esconder();
            _dCurtir.Esconder(); _dApagar.Esconder(); _dEnviar.Esconder(); _dCampo.Esconder();
            for (int i = 0; i < 7; i++) { _cmFundo[i].Esconder(); _cmTxt[i].Esconder(); _cmApagar[i].Esconder(); _cmCurtir[i].Esconder(); _cmResponder[i].Esconder(); }
            _dQuemViu.Esconder(); _dCancelarResposta.Esconder(); _dRespondendo.Esconder(); _dCopiarLink.Esconder();
            _dTitulo.Por(new Rect(box.x + 146f, box.y, Mathf.Max(40f, box.width - 146f - 44f - 16f), 44f), "Abrindo…", 22f, Color.white);
            return;
        }
        ItemComunidade it = _det.Item;
        TextosDoDetalhe(_det);
        float capaW = Mathf.Min(560f, box.width * 0.45f);
        // For example, with a width of 1000 the cover is min(560, 450) = 450 wide and 253 tall.
        Rect rCapa = new(box.x, corpo.y, capaW, capaW * 9f / 16f);
        _dCapa.Por(rCapa, CapaCom(it.Id));
        float tx = rCapa.xMax + 26f, tw = box.xMax - tx;
        _dTitulo.Por(new Rect(tx, rCapa.y, tw, 46f), _detTitulo, 28f, Color.white);
        _dAutor.Por(new Rect(tx, rCapa.y + 50f, tw, 32f), _detAutor, 20f, Ui.CorTexto);
        _dInfo.Por(new Rect(tx, rCapa.y + 88f, tw, 110f), _detInfo, BORDA_DIREITA, Ui.CorApagado);
        // Os botões ficam no pé da capa, mas nunca por cima do texto.
        float by = Mathf.Max(rCapa.y + 206f, rCapa.yMax - 50f);
        // Sem a parte social sobram só assistir e copiar link.
        bool soc = Recursos.Social;
        bool cab = _det.PodeApagar && Comunidade.Logado;
        // Nominal width of the button row: 630 with the social part, plus 216 when QUEM ASSISTIU
        // shows; 330 without it.
        float ideal = soc ? 630f + (cab ? 216f : 0f) : 330f;
        // Scale factor for the row. For example, 441 px free over 630 gives 0.7. It stays between
        // 0.6 and 1, and the label size below shrinks only to 85%.
        float fat = Mathf.Clamp((box.xMax - tx) / ideal, 0.6f, 1f);
        float boita = BORDA_DIREITA * Mathf.Max(0.85f, fat);
        float bx = tx;
        // Each call returns the next slot and moves bx past it plus a 10 px gap, both scaled by
        // fat.
        Rect Prox(float lw) { Rect r = new(bx, by, lw * fat, 50f); bx += (lw + 10f) * fat; return r; }
        _dAssistir.Por(Prox(CARTAO_COM), "ASSISTIR", false, true, boita);
        if (soc) _dCurtir.Por(Prox(CARTAO_COM), it.EuCurti ? "CURTIDO" : "CURTIR", it.EuCurti, true, boita); else _dCurtir.Esconder();
        _dCopiarLink.Por(Prox(170f), "COPIAR LINK", false, true, boita - 1f); // discreto: só pra quem quer mandar
        if (soc) _dApagar.Por(Prox(130f), "APAGAR", false, _det.PodeApagar, boita - 1f); else _dApagar.Esconder();
        // Comments start 16 px below whichever ends lower, the cover or the button row.
        float jy = Mathf.Max(rCapa.yMax, by + 50f) + 16f;
        // Quem assistiu: só pra quem pode apagar.
        if (cab && soc) _dQuemViu.Por(new Rect(box.xMax - 200f * fat, by, 200f * fat, 50f), "QUEM ASSISTIU", false, true, 16f * Mathf.Max(0.85f, fat));
        else _dQuemViu.Esconder();
        if (_respondendoA != null)
        {
            // A reply to a comment with no author shows "?".
            string nome = _respondendoA.Autor != null ? Textos.Limpo(_respondendoA.Autor.Nome, OPCOES) : "?";
            _dRespondendo.Por(new Rect(box.x, jy - 2f, box.width - 200f, 22f), "Respondendo a <b>" + nome + "</b>", 16f, CorAutor);
            _dCancelarResposta.Por(new Rect(box.x + box.width - 190f, jy - 4f, CURTA, 24f), Glifo('×', true, "X"), false, true, 16f);
            // The reply banner pushes the input field and the comments 22 px down.
            jy += 22f;
        }
        else { _dRespondendo.Esconder(); _dCancelarResposta.Esconder(); }
        // The field row takes 48 px plus a 10 px gap.
        if (soc) { _dCampo.Por(new Rect(box.x, jy, box.width - 160f, 48f), Comunidade.Logado, 20f); _dEnviar.Por(new Rect(box.xMax - CARTAO_COM, jy, CARTAO_COM, 48f), "ENVIAR", false, Comunidade.Logado, PX_CHIP); jy += 58f; }
        else { _dCampo.Esconder(); _dEnviar.Esconder(); }
        // Sete comentários por página, todos da mesma altura.
        float alturaCom = Mathf.Max(44f, (corpo.yMax - jy) / 7f - 6f);
        // Only the phone needs the comment area and the row step. RolarComentariosPorArrasto uses
        // them to turn a finger drag into _rolComent.
        if (Toque.Celular)
        {
            _areaComent = new Rect(box.x, jy, box.width, Mathf.Max(1f, corpo.yMax - jy));
            _passoComent = alturaCom + 6f;
        }
        // RolarComentariosPorArrasto takes the same lock, so the scroll index and the comment
        // count are read together here.
        lock (_travaComent)
        {
        // Um cartão por comentário, de cima pra baixo, a partir da rolagem.
        for (int k = 0; k < 7; k++)
        {
            int idx = _rolComent + k;
            Rect linha = new(box.x, jy + k * (alturaCom + 6f), box.width, alturaCom);
            // Rows past the last comment are hidden, and so are rows that would end more than 1 px
            // below the list. alturaCom never goes under 44, so a short list can show fewer than
            // seven rows.
            if (idx >= _det.Comentarios.Count || linha.yMax > corpo.yMax + 1f) { _cmFundo[k].Esconder(); _cmTxt[k].Esconder(); _cmApagar[k].Esconder(); _cmCurtir[k].Esconder(); _cmResponder[k].Esconder(); continue; }
            Comentario c = _det.Comentarios[idx];
            bool respostaMinha = !string.IsNullOrEmpty(c.RespondeA); // resposta: recuada, ligada ao de cima
            Rect cel = respostaMinha ? new Rect(linha.x + 48f, linha.y, linha.width - 48f, linha.height) : linha;
            // The admin background takes precedence over the reply tint.
            _cmFundo[k].Por(cel, c.Autor != null && c.Autor.Admin ? new Color(0.1f, 0.18f, 0.28f, 0.97f) : respostaMinha ? CorResposta : Ui.CorLinha);
            // The text leaves 380 px on the right for the three buttons, so it ends 2 px before
            // the like button at xMax − 364.
            _cmTxt[k].Por(new Rect(cel.x + 14f, cel.y, soc ? cel.width - 380f : cel.width - 28f, cel.height), (respostaMinha ? "↳ " : "") + TextoDoComentario(c), PX_CHIP, Color.white);
            if (!soc) { _cmCurtir[k].Esconder(); _cmResponder[k].Esconder(); _cmApagar[k].Esconder(); continue; }
            // Admins may delete any comment; others only their own, matched by Puid. Both need to
            // be logged in.
            bool meu = Comunidade.Logado && (Comunidade.Admin || (c.Autor != null && c.Autor.Puid == Comunidade.Puid));
            // Os três botões centrados na altura da linha.
            float yb = cel.y + (cel.height - ICONE) / 2f;
            // Like and reply stay visible but are enabled only when logged in.
            _cmCurtir[k].Por(new Rect(cel.xMax - 364f, yb, 96f, ICONE), (c.EuCurti ? "♥ " : "♡ ") + c.Curtidas.ToString(), c.EuCurti, Comunidade.Logado, 15f);
            _cmResponder[k].Por(new Rect(cel.xMax - 260f, yb, 128f, ICONE), "RESPONDER", false, Comunidade.Logado, 15f);
            _cmApagar[k].Por(new Rect(cel.xMax - 124f, yb, 110f, ICONE), "APAGAR", false, meu, 15f);
        }
        } // _travaComent
    }

    /// <summary>
    /// Unlike the loading branch, this also hides VOLTAR and the title.
    /// </summary>
    private static void EsconderDetalhe()
    {
        _dCapa.Esconder(); _dTitulo.Esconder(); _dAutor.Esconder(); _dInfo.Esconder();
        _dAssistir.Esconder(); _dCurtir.Esconder(); _dApagar.Esconder(); _dVoltar.Esconder();
        _dEnviar.Esconder(); _dCampo.Esconder();
        for (int k = 0; k < 7; k++) { _cmFundo[k].Esconder(); _cmTxt[k].Esconder(); _cmApagar[k].Esconder(); _cmCurtir[k].Esconder(); _cmResponder[k].Esconder(); }
        _dQuemViu.Esconder(); _dCancelarResposta.Esconder(); _dRespondendo.Esconder(); _dCopiarLink.Esconder();
    }

    /// <summary>
    /// Quantas linhas (e a altura) o texto ocupa na largura dada.
    /// </summary>
    private static float AlturaDoRecado(string texto, float px, float largura)
    {
        // Empty text still reserves one line's height.
        if (string.IsNullOrEmpty(texto)) return px * 1.3f;
        int linhas = 0;
        // The line estimate assumes an average glyph width of 0.52·px. For example, px 23 and
        // width 700 give about 58.5 characters per line, so a 120-character paragraph takes 3
        // lines and 3·23·1.3 + 4 ≈ 93.7 px. Every segment between '\n' counts at least one line,
        // blank ones included.
        float porLinha = Mathf.Max(1f, largura / (px * 0.52f));
        foreach (string trecho in texto.Split('\n')) linhas += Mathf.Max(1, Mathf.CeilToInt(trecho.Length / porLinha));
        return linhas * px * 1.3f + 4f;
    }

    // ---------------------------------------------------------------- diálogos

    /// <summary>
    /// O diálogo do PC (no celular, com folha ou diagnóstico aberto, a caixa do celular).
    /// </summary>
    private static void DesenharModal()
    {
        if (!_modal) { _mVeu.Esconder(); _mCaixa.Esconder(); _mT.Esconder(); _mX.Esconder(); _mBSim.Esconder(); _mBNao.Esconder(); _mCampo.Esconder(); for (int i = 0; i < 2; i++) _mBOp[i].Esconder(); if (Toque.Celular) EsconderCaixaDoCelular(); return; }
        // On the phone, a sheet or the diagnostic uses the phone box; a plain dialog (_mTipo 0)
        // still draws here.
        if (Toque.Celular && _mTipo != 0) { DesenharCaixaDoCelular(); return; }
        if (Toque.Celular) EsconderCaixaDoCelular();
        _mVeu.Por(new Rect(0f, 0f, Camada.W, Camada.H), new Color(0f, 0f, 0f, 0.6f));
        float w = 760f;
        // A caixa cresce com o texto e nunca passa do que cabe na tela.
        float txtH = Mathf.Clamp(AlturaDoRecado(_mTexto, 23f, w - 60f), 110f, Camada.H - 420f - _mOpN * 62f);
        // Base height is 350 with the input field and 290 without. Text taller than 110 and each
        // option row (62) make it taller.
        float h = (_mComCampo ? 350f : 290f) + (txtH - 110f) + _mOpN * 62f;
        Rect box = new((Camada.W - w) / 2f, (Camada.H - h) / 2f, w, h);
        _mCaixa.Por(box, new Color(0.09f, 0.10f, 0.15f, 1f));
        _mT.Por(new Rect(box.x + CURTA, box.y + 20f, w - 60f, 50f), "<b>" + _mTitulo + "</b>", 32f, Color.white);
        _mX.Por(new Rect(box.x + CURTA, box.y + X_TEXTO, w - 60f, txtH), _mTexto, 23f, Ui.CorTexto);
        if (_mComCampo) _mCampo.Por(new Rect(box.x + CURTA, box.y + 80f + txtH, w - 60f, 54f), true, 20f); else _mCampo.Esconder();
        float opY = box.y + 84f + txtH + (_mComCampo ? 62f : 0f);
        // Only two option toggles exist.
        for (int i = 0; i < 2; i++) { if (i >= _mOpN) { _mBOp[i].Esconder(); continue; } _mBOp[i].Por(new Rect(box.x + CURTA, opY + i * 62f, w - 60f, 54f), _mOpNome[i] + ": " + (_mOpValor[i] ? "SIM" : "NÃO"), _mOpValor[i], true, 21f); }
        // SIM's state flag turns on only after 0.6 s of Time.unscaledTime since opening, so
        // timeScale does not affect it.
        _mBSim.Por(new Rect(box.xMax - CURTA - 220f, box.yMax - 76f, 220f, 56f), _mSim, Time.unscaledTime - _modalDesde >= 0.6f, true, 28f);
        _mBNao.Por(new Rect(box.xMax - CURTA - 220f - 16f - 180f, box.yMax - 76f, 180f, 56f), "CANCELAR", false, true, 26f);
    }

    private static void EsconderLinha(int i)
    {
        _lFundo[i].Esconder(); _lFaixa[i].Esconder(); _lCapa[i].Esconder(); _lIcone[i].Esconder(); _lPonto[i].Esconder();
        _l1[i].Esconder(); _lSeloFundo[i].Esconder(); _lSelo[i].Esconder(); _l2[i].Esconder(); _lData[i].Esconder(); _lNumeros[i].Esconder();
        _lB1[i].Esconder(); _lB2[i].Esconder(); _lB3[i].Esconder(); _lB4[i].Esconder(); _lB5[i].Esconder(); _lB6[i].Esconder();
    }
    private static void EsconderLinhas() { for (int i = 0; i < LINHAS; i++) EsconderLinha(i); }

    /// <summary>
    /// Also clears the modal, popup and disk state.
    /// </summary>
    private static void EsconderTudo()
    {
        _fundo.Esconder(); _painel.Esconder(); _lateral.Esconder(); _status.Esconder(); _vazio.Esconder(); _fechar.Esconder();
        for (int i = 0; i < 3; i++) { _abaFundo[i].Esconder(); _abaMarca[i].Esconder(); _abaNome[i].Esconder(); _abaConta[i].Esconder(); }
        EsconderDisco();
        _bPasta.Esconder();
        if (Toque.Celular) { _selo.Esconder(); _bDiag.Esconder(); _bReligar.Esconder(); }
        EsconderOrdens();
        EsconderLinhas();
        EsconderDetalhe();
        _importar.Esconder();
        EsconderFiltros();
        _maisHist.Esconder(); _maisResto.Esconder(); _maisCom.Esconder();
        _dicaIdx = -1; _dicaFundo.Esconder(); _dicaTxt.Esconder();
        _modal = false; _pop = Pop.Nada; _discoAberto = false;
        // With _modal now false, DesenharModal only hides the dialog parts, the phone box
        // included.
        DesenharModal();
    }

    // ---------------------------------------------------- os toques do celular

    /// <summary>
    /// O toque nos botões da lateral do celular: diagnóstico e religar.
    /// </summary>
    private static bool CliqueDoCelular(Vector2 p)
    {
        if (_bDiag != null && _bDiag.Visivel && Toque.GanhaOAlvo(_bDiag.R, p)) { AbrirDiagnostico(); return true; }
        if (_bReligar != null && _bReligar.Visivel && Toque.GanhaOAlvo(_bReligar.R, p)) { Religar(); return true; }
        return false;
    }
    /// <summary>
    /// O RELIGAR GRAVADOR da lateral: tenta ligar o gravador outra vez e diz
    /// o que aconteceu.
    /// </summary>
    private static void Religar()
    {
        bool ligou = false;
        // If restarting throws, ligou stays false and the failure is reported like a refusal.
        try { ligou = Recursos.ReligarGravador(); } catch (Exception e) { Plugin.Avisar("[replay] religar gravador: " + e.Message); }
        // Read after the attempt so the message gives the current reason. A null reason leaves the
        // text after the colon empty.
        string porque = Recursos.PorqueGravadorDesligado;
        Controle.Status = ligou ? "Gravador religado: a próxima partida online aparece aqui."
            : "Não religou: " + porque;
        Plugin.Registro.LogInfo("[replay] lista (celular): RELIGAR GRAVADOR → " + (ligou ? "ligado" : "continua desligado: " + porque));
    }

    private static string TextoDoVazioNoCelular()
    {
        if (Recursos.GravadorLigado)
            return "Nenhuma partida gravada neste aparelho ainda.\nJogue uma partida online e ela aparece aqui.";
        string porque = Recursos.PorqueGravadorDesligado ?? "";
        // The text is rebuilt only when the reason changes, so the same string instance comes back
        // every frame. DesenharLateralDoCelular relies on that: its ReferenceEquals against
        // _textoGravadorOff tells it the empty history already shows this notice.
        if (_textoGravadorOff == null || porque != _motivoDoTexto)
        {
            _motivoDoTexto = porque;
            _textoGravadorOff = "Gravador desligado: " + porque + "\nToque em RELIGAR GRAVADOR pra ligar de novo.";
        }
        return _textoGravadorOff;
    }

    /// <summary>
    /// A lateral do celular: o INFO/DIAGNÓSTICO, o religar quando o gravador
    /// está desligado e, embaixo, o selo com a versão e a pasta.
    /// </summary>
    private static void DesenharLateralDoCelular()
    {
        if (_textoSelo == null)
        {
            // If Origem throws, the seal shows "?" as the folder. The text is built once and
            // cached.
            string o = "?"; try { o = Plataforma.Origem; } catch { }
            _textoSelo = "BelreRen Replay v1.8.0 · " + (Plataforma.Android ? "Android" : "Windows (simulando celular)") + "\npasta: " + o;
        }
        _bDiag.Por(BPasta, LateralApertada ? "INFO" : "DIAGNÓSTICO", false, true, BORDA_DIREITA);
        // O histórico vazio já mostra o aviso do gravador desligado: aí o religar não é mexido aqui.
        bool avisoNoVazio = _aba == Aba.Historico && _textoDoVazio != null && ReferenceEquals(_textoDoVazio, _textoGravadorOff);
        Rect r = Lateral;
        float x = r.x + 12f, w = r.width - 24f;
        float livre = TopoLivreDaLateral;
        // The bottom items stack upward from 8 px above the higher of the disk and folder buttons.
        // Each one is drawn only if it still clears TopoLivreDaLateral.
        float yBaixo = Mathf.Min(BDisco.y, BPasta.y) - 8f;
        bool religarVisivel = !avisoNoVazio && !Recursos.GravadorLigado;
        float religarH = AlturaDoPe;
        if (religarVisivel && yBaixo - religarH >= livre)
        {
            _bReligar.Por(new Rect(x, yBaixo - religarH, w, religarH), "RELIGAR GRAVADOR", false, true, 16f);
            yBaixo -= religarH + 8f;
        }
        else if (!avisoNoVazio) _bReligar.Esconder();
        if (yBaixo - 66f >= livre)
        {
            _selo.Por(new Rect(x, yBaixo - 66f, w, 66f), _textoSelo, 15f, CorMudo);
        }
        else _selo.Esconder();
    }

    /// <summary>
    /// A folha de uma partida do histórico: o resumo dela e as ações
    /// (assistir, ver edição, salvar inteira, mandar).
    /// </summary>
    private static void FolhaDoHistorico(ItemReplay it, int idx)
    {
        if (it == null) return;
        // A função de quem gravou nesta partida (numa importada, a de quem
        // gravou) e os kills, se foi impostor.
        string papel = it.MeuPapel != null
            ? (it.Importada ? "função de " + Textos.Limpo(it.MeuNome ?? "quem gravou", OPCOES) + " (gravou): " : "sua função: ") + Textos.NomeDoPapel(it.MeuPapel) + (it.EuImpostor ? " · " + it.MinhasKills + " kill" + (it.MinhasKills == 1 ? "" : "s") : "")
            : null;
        // "SEM ROUPA" is added when there is no film, with a separator only after a role.
        string sufixo = it.TemFilme ? "" : (papel != null ? " · " : "") + "SEM ROUPA";
        string linha2 = (papel != null ? "<b>" + papel + "</b>" : "") + sufixo;
        string titulo1 = TextoLinha1(it) + " · " + TextoData(it.Quando);
        string subtitulo = (linha2.Length > 0 ? linha2 + "\n" : "") + TextoDica(it).Key;
        AbrirFolha(titulo1, subtitulo);
        // The guards run at tap time, not when the sheet opens. idx + 1 logs the 1-based position.
        OpcaoNaFolha("ASSISTIR", () => { if (EsperandoDisco() || AvisarSeOcupado()) return; Plugin.Registro.LogInfo("[replay] histórico (celular): escolhida " + it.Id + " (" + (it.MeuPapel ?? "função ?") + ", " + Gravacao.NomeDoMapa(it.MapId) + ", " + (it.TemFilme ? "com roupa" : "SEM ROUPA/antiga") + ", " + (idx + 1) + "ª da lista" + (_filtro.Ativo ? " filtrada" : "") + ") — " + it.Pasta); Retencao.MarcarAberta(it.Id); LogarErroDaLimpeza(); Controle.Abrir(it, false); });
        // Com uma edição salva pra esta partida: assistir a edição.
        if (TelaEditor.TemEdicao(it.Pasta, out string edicao))
            OpcaoNaFolha("VER EDIÇÃO: " + Textos.Limpo(edicao, 24), () => { if (EsperandoDisco() || AvisarSeOcupado()) return; TelaEditor.AssistirDepois(it.Pasta); Retencao.MarcarAberta(it.Id); Controle.Abrir(it, false); });
        Catalogo.EspacoEmDisco disco = Catalogo.Espaco;
        // While this match is being saved, the already-saved check is skipped. A null disco reads
        // as not saved.
        bool salvando = _inteiraId != null && _inteiraId == it.Id;
        bool jaSalva = !salvando && disco != null && disco.JaSalvaInteira(it);
        // Salvar a partida inteira.
        if (!it.DoBelrerenBr)
            OpcaoNaFolha(salvando ? "SALVANDO…" : jaSalva ? "JÁ SALVA" : "SALVAR INTEIRA", () => PedirSalvarInteira(it));
        // Mandar a partida (só no Android, quando o servidor tem um id pra ela).
        string idDoServidor = Plataforma.Android ? PartidasDoServidor.IdParaMandar(it.Id) : null;
        if (idDoServidor != null)
            OpcaoNaFolha(MandarPartida.Rotulo(_mandandoId == it.Id, PartidasDoServidor.MandarIndisponivel), () => PedirMandar(it, idDoServidor));
    }

    /// <summary>
    /// A folha de um momento ou partida salvo.
    /// </summary>
    private static void FolhaDoSalvo(Salvo s)
    {
        if (s == null) return;
        string dica = TextoDicaSalvo(s).Key;
        AbrirFolha(s.PartidaInteira ? "PARTIDA SALVA" : "MOMENTO SALVO", dica);
        OpcaoNaFolha("ASSISTIR", () => AssistirSalvo(s));
        // Deleting is refused while publishing. The confirmation says the Community copy stays
        // when PublicadoId is set. After deleting, the covers are freed, the list is reread and
        // the catalog reloads.
        OpcaoNaFolha("APAGAR", () => { if (Publicando(s)) { Controle.Status = "Espere a publicação terminar pra apagar."; return; } if (EsperandoDisco()) return; Confirmar("APAGAR ESTE MOMENTO?", Textos.Limpo(s.Titulo, 60) + "\nApaga só deste aparelho" + (string.IsNullOrEmpty(s.PublicadoId) ? "." : " (o que está na Comunidade continua lá)."), "APAGAR", () => ApagarSalvo(s)); });
    }

    // ASSISTIR e APAGAR de um salvo, da folha do celular e da linha do PC.
    private static void AssistirSalvo(Salvo s)
    {
        if (EsperandoDisco() || AvisarSeOcupado()) return;
        Plugin.Registro.LogInfo("[replay] salvos: ASSISTIR \"" + Textos.Limpo(s.Titulo, 60) + "\" — " + s.Pasta);
        Controle.AbrirArquivo(s.ArquivoTrecho, s.Titulo);
    }

    private static void ApagarSalvo(Salvo s)
    {
        Salvos.Apagar(s);
        LiberarCapasSalvos();
        _salvos = Salvos.Listar();
        Catalogo.Recarregar();
    }

    // --------------------------------------------- a vez do dedo no celular

    /// <summary>
    /// Abre a folha de opções do celular (uma caixa com um botão por opção,
    /// pro polegar).
    /// </summary>
    private static void AbrirFolha(string titulo, string texto)
    {
        // _mTipo 1 marks a sheet. _mOpN 0 keeps the PC toggles off, and the actions left from an
        // earlier sheet are cleared.
        _modal = true; _mTipo = 1; _modalDesde = Time.unscaledTime;
        _soltouDepoisDeAbrir = false; // o clique que a abriu não vale
        _mTitulo = titulo; _mTexto = texto; _mComCampo = false; _mOpN = 0;
        _folhaN = 0;
        for (int i = 0; i < 3; i++) _folhaAcao[i] = null;
        Teclado.Foco = null;
    }

    /// <summary>
    /// Abre a lista e, nela, a Oficina.
    /// </summary>
    public static void AbrirNaOficina()
    {
        Abrir(true);
        AbrirOficina();
    }

    private static void AbrirOficina()
    {
        List<KeyValuePair<string, System.Action>> mapas = null;
        // A throwing provider is logged and treated like an empty list.
        try { mapas = OpcoesDaOficina.Invoke(); }
        catch (Exception e) { Plugin.Avisar("[replay] oficina: " + e.Message); }
        if (mapas == null || mapas.Count == 0)
        {
            Controle.Status = "Nenhum mapa da Oficina pôde ser aberto.";
            return;
        }
        // On PC there is no sheet: the first map opens straight away.
        if (!Toque.Celular) { mapas[0].Value.Invoke(); return; } // no PC vai direto pro primeiro
        AbrirFolha("OFICINA", "Escolha um mapa para andar nele.");
        foreach (KeyValuePair<string, System.Action> mapa in mapas) OpcaoNaFolha(mapa.Key, mapa.Value);
    }
    /// <summary>
    /// Adiciona uma opção à folha aberta por ultimo (a cancelar sempre no fim).
    /// </summary>
    private static void OpcaoNaFolha(string nome, System.Action acao)
    {
        // At most three options fit in slots 0–2, and slot 3 is always CANCELAR. Later calls are
        // ignored. So the history sheet drops MANDAR when ASSISTIR, VER EDIÇÃO and SALVAR INTEIRA
        // are all present, and only the first three Oficina maps show.
        if (_folhaN >= 3) return;
        _folhaNome[_folhaN] = nome;
        _folhaAcao[_folhaN] = acao;
        _folhaN++;
    }

    /// <summary>
    /// Abre o diagnóstico (celular): o texto inteiro na caixa, que o dedo
    /// arrasta, e o botão COPIAR, que pega o texto cru.
    /// </summary>
    private static void AbrirDiagnostico()
    {
        _modal = true; _mTipo = 2; _modalDesde = Time.unscaledTime;
        _soltouDepoisDeAbrir = false;
        _mTitulo = "DIAGNÓSTICO"; _mTexto = ""; _mComCampo = false; _mOpN = 0;
        _folhaN = 0;
        // Fecha o que estiver aberto por cima.
        _pop = Pop.Nada; _discoAberto = false; Teclado.Foco = null;
        RelerDiagnostico();
        _diagCopiado = false;
        // Stops any fling so each opening starts at the first line.
        _arrastoDiag.Parar(); _arrastoDiag.Valor = 0f; // o texto do diagnóstico começa do topo

        Plugin.Registro.LogInfo("[replay] lista (celular): DIAGNÓSTICO aberto (" + _diagCru.Length + " linhas)");
    }

    /// <summary>
    /// Monta as linhas do diagnóstico de novo.
    /// </summary>
    private static void RelerDiagnostico()
    {
        try { _diagCru = Diagnostico.Linhas(); }
        catch (Exception e) { _diagCru = new string[] { "não consegui montar o diagnóstico: " + e.Message }; }
        // From here on _diagCru is never null; a failure becomes a single explanatory line.
        if (_diagCru == null) _diagCru = new string[0];
        _diagLinhas.Clear(); _diagLargura = -1f; _diagPrimeira = _diagVis = -1;
        // O botão RELIGAR TUDO aparece só quando tem o que religar (no Android:
        // algum vigia desligado ou o gravador parado).
        _diagComReligar = false;
        // Any exception leaves the RELIGAR TUDO button hidden.
        try { _diagComReligar = Plataforma.Android && (Sentinela.Desligados().Length > 0 || !Recursos.GravadorLigado); } catch { }
    }

    /// <summary>
    /// RELIGAR TUDO do diagnóstico: religa o que estiver parado, mostra o
    /// resultado e relê o diagnóstico.
    /// </summary>
    private static void ReligarTudoDoDiagnostico()
    {
        string o;
        try { o = Recursos.ReligarTudo(); }
        catch (Exception e) { o = "Não religuei: " + e.Message; }
        Controle.Status = o;
        // Reread so the diagnostic and its button reflect the result.
        RelerDiagnostico();
        Plugin.Registro.LogInfo("[replay] lista (celular): RELIGAR TUDO → " + o);
    }

    private static void FecharCaixa()
    {
        // Dropping the actions releases whatever their closures captured.
        _modal = false; _mTipo = 0; _folhaN = 0;
        for (int i = 0; i < 3; i++) _folhaAcao[i] = null;
    }

    /// <summary>
    /// A caixa do celular aberta por cima: o dedo arrasta o diagnóstico e os
    /// toques vão pros botões dela; tocar fora dela fecha.
    /// </summary>
    private static void UpdateCaixaDoCelular()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) { FecharCaixa(); return; }
        // O texto do diagnóstico são dezenas de linhas: arrasta por cima com o dedo.
        if (_mTipo == 2 && _diagLinhas.Count > 0 && _diagVis > 0)
            _arrastoDiag.Atualizar(_diagArea, Mathf.Max(0f, (_diagLinhas.Count - _diagVis) * _diagLinhaH));
        // Nothing counts until the finger has been lifted once after opening, and then only on a
        // click.
        if (!_soltouDepoisDeAbrir || !Entrada.Clique) return;
        // Os botões da caixa disputam o toque; tocar fora da caixa fecha.
        if (_mTipo == 2) { _disputa.Add(_diagFechar); _disputa.Add(_diagCopiar); _disputa.Add(_diagReligar); }
        else for (int t = 0; t <= 3; t++) _disputa.Add(_fB[t]);
        Disputar();
        // If no button won, a tap outside the box closes it and a tap inside does nothing.
        if (_dedoDaCaixa == null) { if (!_caixaCelular.Contains(Toque.PontoDoToque)) FecharCaixa(); return; }
        // RELIGAR TUDO keeps the diagnostic open so its reread result is visible.
        if (_mTipo == 2) { if (Apertou(_diagFechar)) { FecharCaixa(); return; } if (Apertou(_diagCopiar)) { CopiarDiagnostico(); return; } if (Apertou(_diagReligar)) ReligarTudoDoDiagnostico(); return; }
        if (Apertou(_fB[3])) { FecharCaixa(); return; }
        // Copy the action before FecharCaixa clears the slots, and close before running it. An
        // action that opens another box, such as APAGAR opening Confirmar, would be shut again if
        // the close came after it.
        for (int i = 0; i < _folhaN; i++) if (Apertou(_fB[i])) { System.Action acao = _folhaAcao[i]; Plugin.Registro.LogInfo("[replay] lista (celular): folha \"" + _mTitulo + "\" → " + _folhaNome[i]); FecharCaixa(); try { if (acao != null) acao(); } catch (Exception e) { Plugin.Avisar("[replay] ação: " + e.Message); } return; }
    }

    /// <summary>
    /// No celular, o dedo rola os comentários do detalhe, de linha em linha.
    /// </summary>
    private static void RolarComentariosPorArrasto()
    {
        DetalheComunidade det = _det;
        if (det == null) return;
        // A different detail resets the drag to the top.
        if (!ReferenceEquals(det, _detDoArrasto)) { _detDoArrasto = det; _arrastoComent.Parar(); _arrastoComent.Valor = 0f; }
        // _passoComent comes from the last phone draw; the Max keeps the division defined before
        // that draw.
        float passo = Mathf.Max(1f, _passoComent);
        // Rows that fit, clamped to 1–7. For example, an area of 500 with a step of 70 gives
        // floor(506/70) = 7.
        int pagina = Mathf.Clamp(Mathf.FloorToInt((_areaComent.height + 6f) / passo), 1, 7);
        lock (_travaComent)
        {
            // Last valid start row. For example, 12 comments on a page of 7 give 5, so the drag
            // range is 350, and a drag of 180 rounds 2.57 to row 3.
            int teto = Mathf.Max(0, det.Comentarios.Count - pagina);
            _arrastoComent.Atualizar(_areaComent, teto * passo);
            _rolComent = Mathf.Clamp(Mathf.RoundToInt(_arrastoComent.Valor / passo), 0, teto);
        }
    }

    private static void CopiarDiagnostico()
    {
        bool deu = false;
        // A null _diagCru copies an empty text.
        try { GUIUtility.systemCopyBuffer = string.Join("\n", _diagCru ?? new string[0]); deu = true; }
        catch (Exception e) { Plugin.Avisar("[replay] copiar diagnóstico: " + e.Message); }
        _diagCopiado = deu;
        Controle.Status = deu ? "Diagnóstico copiado: cole numa conversa pra mandar." : "Não consegui copiar o diagnóstico.";
        Plugin.Registro.LogInfo("[replay] lista (celular): COPIAR DIAGNÓSTICO → " + (deu ? "copiado" : "falhou"));
    }

    private static void EsconderCaixaDoCelular()
    {
        // The null checks let this run before the phone box parts exist.
        if (_fB != null) for (int i = 0; i <= 3; i++) _fB[i].Esconder();
        if (_diagTxt != null) _diagTxt.Esconder();
        if (_diagFechar != null) _diagFechar.Esconder();
        if (_diagCopiar != null) _diagCopiar.Esconder();
        if (_diagReligar != null) _diagReligar.Esconder();
    }

    private static void DesenharCaixaDoCelular()
    {
        _mBSim.Esconder(); _mBNao.Esconder(); _mCampo.Esconder();
        for (int i = 0; i < 2; i++) _mBOp[i].Esconder();
        _mVeu.Por(new Rect(0f, 0f, Camada.W, Camada.H), new Color(0f, 0f, 0f, 0.6f));
        Rect area = Toque.AreaSegura;
        // Touch targets are never under 56 px.
        float alvo = Mathf.Max(56f, Toque.Alvo);
        if (_mTipo == 2) { DesenharDiagnostico(area, alvo); return; }
        _diagTxt.Esconder(); _diagFechar.Esconder(); _diagCopiar.Esconder(); _diagReligar.Esconder();
        float w = Mathf.Min(760f, area.width);
        int opcoes = _folhaN + 1;
        // For example, two options plus CANCELAR at 56 px take 3·56 + 2·12 = 192.
        float opH = opcoes * alvo + (opcoes - 1) * 12f;
        // A caixa cabe na tela: a mensagem encurta antes de a caixa passar da área segura.
        float txtPor = Mathf.Clamp(AlturaDoRecado(_mTexto, 20f, w - 60f), CURTA, Mathf.Max(CURTA, area.height - X_TEXTO - 20f - opH - 24f));
        float h = X_TEXTO + txtPor + 20f + opH + 24f;
        // Max(0) pins the top to the safe area when the box is taller than the area.
        Rect b = new(area.x + (area.width - w) / 2f, area.y + Mathf.Max(0f, (area.height - h) / 2f), w, h);
        // Kept for the tap-outside test in UpdateCaixaDoCelular.
        _caixaCelular = b;
        _mCaixa.Por(b, new Color(0.09f, 0.10f, 0.15f, 1f));
        _mT.Por(new Rect(b.x + CURTA, b.y + 20f, w - 60f, 50f), "<b>" + _mTitulo + "</b>", CURTA, Color.white);
        _mX.Por(new Rect(b.x + CURTA, b.y + X_TEXTO, w - 60f, txtPor), _mTexto, 20f, Ui.CorTexto);
        float opY = b.y + X_TEXTO + txtPor + 20f;
        bool primeiro = true;
        for (int i = 0; i < 3; i++)
        {
            if (i >= _folhaN) { _fB[i].Esconder(); continue; }
            // Only the first option is drawn highlighted.
            _fB[i].Por(new Rect(b.x + CURTA, opY, w - 60f, alvo), _folhaNome[i], primeiro && i == 0, true, 24f);
            opY += alvo + 12f;
        }
        _fB[3].Por(new Rect(b.x + CURTA, opY, w - 60f, alvo), "CANCELAR", false, true, 22f);
    }
}
