using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace PribeTia;

/// <summary>A telinha que aparece quando você escolhe um replay: esperar sem ver nada desanima. Fica na frente de tudo e some quando o palco do Freeplay tá pronto.</summary>
public static class Carregando
{
    /// <summary>
    /// Fade-out length in seconds: alpha falls from 1 to 0 over this time (see `al` in
    /// DesenharTudo), and then Esconder runs.
    /// </summary>
    private const float SUMIR = 0.35f;
    /// <summary>Quadros de folga depois do "pronto" antes de apagar a tela — o palco precisa aparecer junto com ela sumindo, senão aparece um santuário vazio por um quadro.</summary>
    private const int QUADROS_DEPOIS = 8;
    private static float _prontoEm = -1f, _sumindoDesde = -1f;
    private static string _rotulo = "", _detalhe = "", _mapa = "";
    private static string _tituloDaTela = "ABRINDO O REPLAY";
    private static readonly Camada _c = new("carregando", 990, true);
    private static Caixa _fundo, _faixa;
    private static readonly Caixa[] _bola = new Caixa[3], _bolaMiolo = new Caixa[3];
    private static Caixa _barraFundo, _barra, _brilho;
    private static Rotulo _titulo, _sub, _det;
    private static readonly Rotulo[] _etapaTxt = new Rotulo[3];
    private static Rotulo _pct, _dica, _esc;
    /// <summary>Cancelar — no PC isto é o Esc; no celular o Esc não existe, então é um botão.</summary>
    private static Botao _cancelar;
    private static int _pctNum = -1;
    private static string _pctTxt;
    private static string _subTxt, _subDe, _subMapa;
    private static bool _soltouMenu;
    private static bool _criado;

    public static bool Visivel { get; private set; }
    /// <summary>O palco já ficou pronto e a tela tá de saída.</summary>
    public static bool Saindo => Visivel && _prontoEm >= 0f;
    /// <summary>Já decidiu sumir e tá na animação de esvanecer.</summary>
    public static bool Sumindo => Visivel && _sumindoDesde >= 0f;
    /// <summary>
    /// Cancelling is only allowed while the match is still being read and before Pronto. Once the
    /// Freeplay stage starts opening, or the screen is on its way out, Esc and the button do
    /// nothing.
    /// </summary>
    public static bool PodeCancelar => Visivel && _etapa == Etapa.Lendo && _prontoEm < 0f;

    /// <summary>Tocou no CANCELAR dela? Só vale enquanto dá pra cancelar.</summary>
    public static bool CancelarTocado() =>
        Toque.Celular && PodeCancelar && _cancelar != null && _cancelar.Visivel && _cancelar.Clicou();

    public static Etapa EtapaAtual => _etapa;
    public static float SegundosNaEtapa => Visivel ? Time.unscaledTime - _etapaDesde : 0f;
    private static Etapa _etapa;
    private static float _desde, _etapaDesde;
    private static int _prontoQuadro;
    private static float _mostrado;

    /// <summary>Começa a telinha. O cliente chama isto no momento do clique, antes de tocar no mapa.</summary>
    public static void Comecar(string rotulo)
    {
        var agora = Time.unscaledTime;
        Visivel = true; _desde = agora; _prontoEm = -1f; _sumindoDesde = -1f;
        _rotulo = rotulo ?? ""; _detalhe = ""; _mapa = ""; _mostrado = 0f;
        _soltouMenu = false;
        _etapa = Etapa.Lendo; _etapaDesde = agora;
        _tituloDaTela = GravarTela.Pedido
            ? (GravarTela.VideoPedido ? "PREPARANDO O VÍDEO" : "PREPARANDO A GRAVAÇÃO DE TELA")
            : Palco.EditarProximo != null ? "ABRINDO PRA EDITAR" : "ABRINDO O REPLAY";
        // Opaca de propósito enquanto durar: cobre o cenário que monta por trás.
        Ui.CameraPropriaOpaca(true);
        Plugin.Registro.LogInfo("[replay] carregando: começou (" + _rotulo + ")");
    }

    /// <summary>Passa pra etapa seguinte. Destas marcas sai a medição do mod.</summary>
    public static void IrPara(Etapa e, string mapa = null)
    {
        var agora = Time.unscaledTime;
        if (mapa != null) _mapa = mapa;
        if (!Visivel)
        {
            Comecar(_rotulo);
            // Reached without Comecar, for example when the screen was already hidden. It restarts
            // with the previous label and seeds the bar at the new stage's floor (0.3, or 0.6 for
            // Preparando), so the bar never starts at 2% mid-load.
            _mostrado = e == Etapa.Preparando ? 0.6f : 0.3f; // não volta pra trás na barra
        }
        // Returns before `_etapaDesde` is reset, so repeating the current stage doesn't restart
        // its exponential or clear the detail.
        if (_etapa == e) return;
        _etapa = e; _etapaDesde = agora; _detalhe = "";
        Plugin.Registro.LogInfo("[replay] carregando: etapa " + e + " (" + (agora - _desde).ToString("0.0", CultureInfo.InvariantCulture) + " s desde o clique)");
    }

    /// <summary>Onde tá a carga da etapa atual ("16 de 42 personagens"); `""` tira.</summary>
    public static void Detalhe(string texto) => _detalhe = texto ?? "";

    /// <summary>O palco do Freeplay terminou de montar. Aguenta uns quadros e aí some.</summary>
    public static void Pronto()
    {
        // Only the first Pronto counts, so later calls can't push the fade back.
        if (!Visivel || _prontoEm >= 0f) return;
        _prontoEm = Time.unscaledTime;
        _prontoQuadro = Time.frameCount;
        Plugin.Registro.LogInfo("[replay] carregando: palco pronto em " + (_prontoEm - _desde).ToString("0.0", CultureInfo.InvariantCulture) + " s — a tela some");
    }

    /// <summary>Some de imediato, sem animação. Solta o menu se ainda for o dele.</summary>
    public static void Esconder(string porque)
    {
        if (!Visivel) return;
        Visivel = false; _prontoEm = -1f; _sumindoDesde = -1f;
        _c.Mostrar(false);
        Ui.CameraPropriaOpaca(false);
        // Visivel is already false here, so a failure to release the menu still leaves the overlay
        // hidden.
        try { TelaLista.SoltarMenu(); } catch { }
        Plugin.Registro.LogInfo("[replay] carregando: some (" + porque + ", " + (Time.unscaledTime - _desde).ToString("0.0", CultureInfo.InvariantCulture) + " s)");
    }

    /// <summary>Chamado todo quadro, mesmo no menu. Some sozinha uns quadros depois do pronto e solta o menu aberto na abertura (mesma ideia de TelaLista.Update).</summary>
    public static void Update()
    {
        if (!Visivel) return;
        // Solta o menu uma vez, assim que sair dele.
        if (!_soltouMenu && !BotaoMenu.NoMenu)
        {
            _soltouMenu = true;
            try { TelaLista.SoltarMenu(); } catch { }
        }
        var agora = Time.unscaledTime;
        // Both floors must pass. At 60 fps, 8 frames take about 0.13 s, so the 0.25 s floor
        // decides. At 20 fps, 8 frames take 0.4 s and the frame count decides.
        if (_prontoEm >= 0f && _sumindoDesde < 0f
            && Time.frameCount - _prontoQuadro >= QUADROS_DEPOIS && agora - _prontoEm >= 0.25f)
        { _sumindoDesde = agora; Ui.CameraPropriaOpaca(false); }  // solta: o mapa volta sozinho enquanto a tela desaparece
        // From Pronto to hidden takes at least 0.25 + 0.35 = 0.6 s.
        if (_sumindoDesde >= 0f && agora - _sumindoDesde >= SUMIR) Esconder("palco pronto");
    }

    #region Desenho

    private static void Criar()
    {
        // The layer objects are made once and then reused every frame; Desenhar only repositions
        // them.
        if (_criado) return;
        _criado = true;
        _fundo = _c.NovaCaixa();
        _faixa = _c.NovaCaixa();
        _titulo = _c.NovoRotulo(true);
        _sub = _c.NovoRotulo();
        for (int i = 0; i < 3; i++) { _bola[i] = _c.NovaCaixa(true); _bolaMiolo[i] = _c.NovaCaixa(true); _etapaTxt[i] = _c.NovoRotulo(true); }
        _det = _c.NovoRotulo();
        _barraFundo = _c.NovaCaixa(true);
        _barra = _c.NovaCaixa(true);
        _brilho = _c.NovaCaixa(true);
        _pct = _c.NovoRotulo(true);
        _esc = _c.NovoRotulo();   // no PC é o "Esc cancela"; no celular é a legenda curta do botão
        _dica = _c.NovoRotulo();
        // The button exists only on mobile, so every use of `_cancelar` checks for null first.
        _cancelar = Toque.Celular ? _c.NovoBotao() : null;
    }

    /// <summary>Quanto foi da barra, `0.02..0.95`, num quadro. Nunca rebobina (`_mostrado`, no Desenhar). Exponencial encostando no teto da etapa, nunca em 1.0 — o 1.0 é o "pronto" de verdade.</summary>
    private static float Progresso(float agora)
    {
        // Each stage fills its own band: Lendo 0.02→0.30, AbrindoFreeplay 0.30→0.60, Preparando
        // 0.60→0.95. Example: 1.5 s into Lendo gives 0.02 + 0.28·(1−e⁻¹) ≈ 0.197.
        if (_prontoEm >= 0f) return 1f;
        var na = agora - _etapaDesde;
        return _etapa switch
        {
            Etapa.Lendo => 0.02f + 0.28f * (1f - Mathf.Exp(-na / 1.5f)),
            Etapa.AbrindoFreeplay => 0.30f + 0.30f * (1f - Mathf.Exp(-na / 3f)),
            _ => 0.60f + 0.35f * (1f - Mathf.Exp(-na / 4f)),
        };
    }

    /// <summary>
    /// Multiplies the colour's own alpha, so colours that are already translucent fade in
    /// proportion.
    /// </summary>
    private static Color A(Color c, float a) { c.a *= a; return c; }
    private static readonly string[] NOMES_ETAPA = { "Lendo a partida…", "Abrindo o Freeplay…", "Preparando os jogadores…" };

    public static void Desenhar()
    {
        if (!Visivel) { _c.Mostrar(false); return; }
        // If the layer can't be prepared this frame, nothing is drawn and the visibility is left
        // untouched.
        if (!_c.Preparar()) return;
        Criar();
        _c.Mostrar(true);
        // A drawing error is only logged, and Varrer still runs in the finally, so one bad frame
        // doesn't stop later frames.
        try { DesenharTudo(); }
        catch (Exception e) { Plugin.Avisar("[replay] carregando (desenho): " + e.Message); }
        finally { _c.Varrer(); }
    }

    private static void DesenharTudo()
    {
        var agora = Time.unscaledTime;
        float W = Camada.W; float H = Camada.H;
        // Example: 0.175 s into the 0.35 s fade gives al = 0.5.
        var al = _sumindoDesde >= 0f ? Mathf.Clamp01(1f - (agora - _sumindoDesde) / SUMIR) : 1f;

        // Alvo que não rebobina: nunca mostra menos do que já mostrou.
        var e = Progresso(agora);
        if (e > _mostrado)
        {
            // Each frame the bar moves at least 0.02 and never past the target. At 60 fps the
            // 0.9/s rate gives about 0.015, so the 0.02 floor wins. After Pronto the 3/s rate
            // fills the rest in roughly a third of a second.
            _mostrado = Mathf.Min(e, _mostrado
                + Mathf.Max(0.02f, Time.unscaledDeltaTime * (_prontoEm >= 0f ? 3f : 0.9f)));
        }

        // Fundo opaco.
        _fundo.Por(new Rect(0, 0, W, H), A(Ui.CorDoCarregamento, al), true);

        // Capped at 860 px; narrower screens keep a 40 px margin on each side.
        var LARG = Mathf.Min(860f, W - 80f);
        float cx = (W - LARG) / 2, topo = H / 2 - 250;
        // On mobile the top is clamped to 12 px, so on screens under about 524 px tall the title
        // doesn't leave the screen.
        if (Toque.Celular) topo = Mathf.Max(12, H / 2 - 250);
        _faixa.Por(new Rect(cx, topo, 90, 6), A(Ui.CorAtivo, al), true);   // a marquinha da frente do menu
        _titulo.Por(new Rect(cx, topo + 18, LARG, 64), _tituloDaTela, 50, A(Color.white, al), TextAlignmentOptions.Left, true);

        // O rótulo e o mapa só viram texto de novo quando mudam.
        if (_subDe != _rotulo || _subMapa != _mapa || _subTxt == null)
        {
            _subDe = _rotulo; _subMapa = _mapa;
            _subTxt = Textos.Limpo(_rotulo, 60);
            if (!string.IsNullOrEmpty(_mapa)) _subTxt += (_subTxt.Length > 0 ? "  ·  " : "") + _mapa;
        }
        var sub = _subTxt;
        _sub.Por(new Rect(cx, topo + 86, LARG, 34), sub, 24, A(Ui.CorApagado, al), TextAlignmentOptions.Left, sub.Length > 0);

        // As três etapas.
        const float ETAPAS_TOPO = 58f, BOLA = 30f, BOLA_MIOLO = 16f, BOLA_DE = 7f;
        float ey = topo + 150;
        for (int i = 0; i < 3; i++)
        {
            // Compares the stage index with the enum's ordinal, so the enum order must match
            // NOMES_ETAPA and the three-slot arrays.
            bool feito = _prontoEm >= 0f || i < (int)_etapa;
            bool este = !feito && i == (int)_etapa;
            var bolaR = new Rect(cx + 2, ey + i * ETAPAS_TOPO + BOLA_DE, BOLA, BOLA);
            var cor = feito ? Ui.CorVerde : (este ? Ui.CorAtivo : Ui.CorBotao);
            _bola[i].Por(bolaR, A(cor, al), true);
            // The current stage's inner dot pulses between 0.5 and 1 alpha.
            var pulso = este ? 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(agora * 3.2f)) : 1f;
            var miolo = new Rect(bolaR.x + BOLA_DE, bolaR.y + BOLA_DE, BOLA_MIOLO, BOLA_MIOLO);
            _bolaMiolo[i].Por(miolo, feito ? A(Color.white, al) : (este ? A(Color.white, al * pulso) : A(Ui.CorDoCarregamento, al)), true);
            var cor2 = feito ? Ui.CorApagado : (este ? Color.white : new Color(0.55f, 0.6f, 0.7f, 1f));
            _etapaTxt[i].Por(new Rect(bolaR.xMax + 18, ey + i * ETAPAS_TOPO, LARG - 60, 44), NOMES_ETAPA[i], 28, A(cor2, al), TextAlignmentOptions.Left, true);
        }

        // Detalhe + barra + porcentagem.
        float dy = ey + 3 * ETAPAS_TOPO + 20;
        bool temDetalhe = !string.IsNullOrEmpty(_detalhe) && _prontoEm < 0f;
        // The detail sits under the current stage's row and is shown only during Preparando. It
        // also disappears once Pronto is set.
        _det.Por(new Rect(cx + 50, ey + (int)_etapa * ETAPAS_TOPO + 42, LARG - 50, 28), _detalhe, 19, A(Ui.CorApagado, al),
            TextAlignmentOptions.Left, temDetalhe && _etapa == Etapa.Preparando);
        if (temDetalhe && _etapa == Etapa.Preparando) dy += 10;  // o detalhe encostava na barra colorida

        var caixa = new Rect(cx, dy, LARG - 90, 14);
        _barraFundo.Por(caixa, A(Ui.CorLinha, al), true);
        // Width is at least 14 px, so the bar stays visible at 0%.
        var fim = Mathf.Max(14f, caixa.width * Mathf.Clamp01(_mostrado));
        _barra.Por(new Rect(caixa.x, caixa.y, fim, caixa.height), A(Ui.CorAtivo, al), true);

        // O brilho passando pela parte cheia da barra.
        var t = (agora * 0.7f) % 1f;
        // A segment up to 120 px wide (at most half the filled part) sweeps from −dez to the end
        // of the fill, repeating every 1/0.7 ≈ 1.43 s.
        float dez = Mathf.Min(120f, fim * 0.5f), px = caixa.x + (fim + dez) * t - dez;
        // Intervalo, não posição — recortado pra não desenhar fora da parte cheia.
        float pIni = Mathf.Max(caixa.x, px), pFim = Mathf.Min(caixa.x + fim, px + dez);
        // The width floor of 0.01 avoids a zero-width rect; slivers of 2 px or less are hidden.
        _brilho.Por(new Rect(pIni, caixa.y + 2, Mathf.Max(0.01f, pFim - pIni), caixa.height - 4), A(new Color(1, 1, 1, 0.35f), al), pFim - pIni > 2);

        // O texto da porcentagem só é montado quando o número muda.
        int num = Mathf.RoundToInt(Mathf.Clamp01(_mostrado) * 100);
        if (num != _pctNum || _pctTxt == null) { _pctNum = num; _pctTxt = num + "%"; }
        _pct.Por(new Rect(caixa.xMax + 12, dy - 12, 78, 38), _pctTxt, 24, A(Color.white, al), TextAlignmentOptions.Right, true);

        // On mobile the keyboard hints are never drawn.
        if (Toque.Celular) { DicasDoCelular(cx, LARG, dy, H, al); return; }
        _esc.Por(new Rect(cx, dy + 30, LARG, 28), "Esc cancela e volta pra lista", 18, A(Ui.CorApagado, al), TextAlignmentOptions.Left, PodeCancelar);
        _dica.Por(new Rect(cx, H - 110, LARG, 60),
            GravarTela.Pedido && GravarTela.VideoPedido
                ? "O vídeo grava sozinho, com o som do jogo — esta tela e a de \"gravando\" não aparecem nele.\nNão precisa fazer nada · o Esc abre o menu do jogo (e cancela o vídeo)"
                : GravarTela.Pedido
                    ? "Comece a gravar (OBS ou Win+Alt+R) quando quiser: o momento começa depois de 3 s de tela preta.\nNada do mod aparece na tela · Esc abre o menu do jogo pra sair"
            : "Dica: <b>,</b> e <b>.</b> pulam de evento em evento  ·  <b>[</b> e <b>]</b> andam quadro a quadro  ·  <b>?</b> mostra os atalhos\nO botão REPLAY (ao lado da engrenagem) abre as opções; clique no mapa esconde os controles", 19, A(Ui.CorApagado, al),
            TextAlignmentOptions.Left, true);
    }

    /// <summary>A dica do celular em vez dos atalhos do teclado.</summary>
    private static void DicasDoCelular(float cx, float cw, float by, float H, float a)
    {
        _esc.Por(new Rect(cx, by + 30, cw, 28), "VOLTAR ou CANCELAR voltam pra lista", 18, A(Ui.CorApagado, a), TextAlignmentOptions.Left, PodeCancelar);
        var al = Mathf.Max(52f, Toque.Alvo);
        // The button is only clickable at full opacity, so a tap during the fade does nothing.
        if (_cancelar != null) _cancelar.Por(new Rect(cx + cw - 220, by + 30, 220, al), "CANCELAR", false, PodeCancelar && a > 0.99f, 22);

        // Depois do botão: nas telas curtas as duas linhas encavalavam no Cancelar.
        if (PodeCancelar) by += al - 28;
        var dy = Mathf.Max(by + 70, H - 110);
        // The hint is dropped when it wouldn't end at least 8 px above the bottom edge.
        bool coube = dy + 60 <= H - 8;

        _dica.Por(new Rect(cx, dy, cw, 60), "Dica: arraste com um dedo pra mover a câmera e use a pinça pro zoom\nToque num boneco pra escolher quem seguir · o botão REPLAY abre as opções", 19, A(Ui.CorApagado, a), TextAlignmentOptions.Left, coube);
    }

    #endregion

    /// <summary>
    /// The order is used as an index (0..2) for the stage rows, names and progress bands.
    /// </summary>
    public enum Etapa
    {
        Lendo,
        AbrindoFreeplay,
        Preparando,
    }
}
