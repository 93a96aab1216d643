using System;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace PribeTia;

/// <summary>
/// O botão REPLAYS no menu principal do jogo: uma cópia de um botão do próprio menu, que abre a
/// lista. Também abre o Freeplay do jogo num mapa e diz se o menu está de pé.
/// </summary>
public static class BotaoMenu
{
    static MainMenuManager _menu;
    static PassiveButton _botao;
    static TextMeshPro _rotulo;
    static bool _tentou;              // já tentou fazer o botão neste menu
    static float _proximaBusca;
    static string _nova;
    static bool _reserva;

    /// <summary>O gancho no começo do menu: o botão nasce junto com ele.</summary>
    internal static void Instalar(Harmony h)
    {
        var start = AccessTools.Method(typeof(MainMenuManager), "Start");
        if (start == null) throw new InvalidOperationException("MainMenuManager.Start não achado");
        h.Patch(start, postfix: new HarmonyMethod(AccessTools.Method(typeof(BotaoMenu), nameof(DepoisDoMenuComecar))));
        Plugin.Registro.LogInfo("[replay] gancho ok: MainMenuManager.Start (o botão REPLAYS nasce com o menu)");
    }

    static void DepoisDoMenuComecar(MainMenuManager __instance)
    {
        try { Achou(__instance, "gancho do menu"); }
        catch (Exception e) { Plugin.Avisar("[replay] botão do menu: " + e.Message); }
    }

    /// <summary>O menu principal do jogo está de pé.</summary>
    public static bool NoMenu
    {
        get { try { return _menu != null && _menu.gameObject.activeInHierarchy; } catch { return false; } }
    }

    /// <summary>A versão do mod, do BepInEx, com o "v".</summary>
    public static string TextoVersao
    {
        get
        {
            try
            {
                if (IL2CPPChainloader.Instance != null && IL2CPPChainloader.Instance.Plugins.TryGetValue(Plugin.GUID, out var info))
                    return "v" + info.Metadata.Version;
            }
            catch { }
            return "v" + Plugin.VERSAO;
        }
    }

    /// <summary>Sem o gancho: procura o menu uma vez por segundo e faz o botão quando achar.</summary>
    public static void ProcurarMenuSemGancho()
    {
        if (NoMenu || Time.unscaledTime < _proximaBusca) return;
        _proximaBusca = Time.unscaledTime + 1f;
        try
        {
            var m = Object.FindObjectOfType<MainMenuManager>();
            if (m != null) Achou(m, "procura sem gancho");
        }
        catch (Exception e) { Plugin.Avisar("[replay] procurar o menu: " + e.Message); }
    }

    static void Achou(MainMenuManager m, string como)
    {
        if (_menu == m && _tentou) return;
        _menu = m; _tentou = true; _botao = null; _rotulo = null;
        Plugin.Registro.LogInfo("[replay] menu principal achado (" + como + ")");
        CriarBotao();
    }

    // A cópia do botão do Freeplay (ou do primeiro botão com texto) logo abaixo da coluna dele.
    static void CriarBotao()
    {
        var botoes = _menu.GetComponentsInChildren<PassiveButton>(true).Where(b => b != null && b.GetComponentInChildren<TextMeshPro>(true) != null).ToList();
        var modelo = botoes.FirstOrDefault(b => b.name.Contains("FreePlay")) ?? botoes.FirstOrDefault();
        if (modelo == null) { Plugin.Registro.LogWarning("[replay] o menu não tem botão pra copiar: fica o REPLAYS da lista"); return; }
        Ui.PegarBotoesDoJogo(modelo);
        var pai = modelo.transform.parent;
        var irmaos = botoes.Where(b => b.transform.parent == pai).Select(b => b.transform.localPosition.y).OrderBy(y => y).ToList();
        float passo = irmaos.Count > 1 ? Mathf.Max(0.1f, irmaos[1] - irmaos[0]) : 0.7f;
        var b = Object.Instantiate(modelo);
        b.name = "PribeTia_Replays";
        b.transform.SetParent(pai, false);
        var p = modelo.transform.localPosition;
        b.transform.localPosition = new Vector3(p.x, irmaos[0] - passo, p.z);
        b.OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        b.OnClick.AddListener((UnityAction)Clicou);
        b.gameObject.SetActive(true);
        _botao = b;
        _rotulo = b.GetComponentInChildren<TextMeshPro>(true);
        TickTexto();
        Plugin.Registro.LogInfo("[replay] botão REPLAYS no menu (cópia de " + modelo.name + ")");
    }

    static void Clicou()
    {
        Plugin.Registro.LogInfo("[replay] REPLAYS clicado no menu");
        TelaLista.Abrir();
    }

    /// <summary>Uma versão nova: o botão avisa.</summary>
    public static void MostrarAtualizacao(string nova)
    {
        _nova = nova;
        TickTexto();
    }

    /// <summary>O texto do botão, de novo a cada quadro (o tradutor do jogo troca o da cópia).</summary>
    public static void TickTexto()
    {
        if (_rotulo == null) return;
        string t = _nova != null ? "REPLAYS · NOVA v" + _nova : "REPLAYS";
        if (_rotulo.text != t) _rotulo.text = t;
    }

    /// <summary>O botão aparece no menu, sem a tela de carregamento; sem ele, a lista mostra o dela.</summary>
    public static void TickVisibilidade()
    {
        bool mostrar = NoMenu && !Carregando.Visivel;
        bool vivo = _botao != null;
        if (vivo && _botao.gameObject.activeSelf != mostrar) _botao.gameObject.SetActive(mostrar);
        _reserva = mostrar && !vivo && !TelaLista.Aberta;
    }

    /// <summary>O botão do jogo não pôde ser feito ou sumiu: a lista desenha o REPLAYS dela.</summary>
    public static bool ReservaVisivel => _reserva;

    /// <summary>Com a lista aberta na janela do celular, o REPLAYS e a coluna dele continuam clicáveis.</summary>
    public static bool FicaLigado(PassiveButton botao)
    {
        if (botao == null || _botao == null) return false;
        return botao == _botao || botao.transform.parent == _botao.transform.parent;
    }

    /// <summary>
    /// A janela do conteúdo do menu (a maior figura do menu fora dos botões, menor que a tela), em
    /// unidades da camada. false se não houver.
    /// </summary>
    public static bool JanelaDoMenu(out Rect janela)
    {
        janela = default;
        try
        {
            var cam = Camera.main;
            if (!NoMenu || cam == null) return false;
            float melhor = 0f;
            foreach (var sr in _menu.GetComponentsInChildren<SpriteRenderer>(false))
            {
                if (sr == null || !sr.enabled || sr.GetComponentInParentButton()) continue;
                var b = sr.bounds;
                Vector2 a = cam.WorldToScreenPoint(b.min), z = cam.WorldToScreenPoint(b.max);
                float w = z.x - a.x, h = z.y - a.y;
                if (w * h <= melhor || w >= Screen.width * 0.95f || h >= Screen.height * 0.95f || w < Screen.width * 0.2f) continue;
                melhor = w * h;
                Vector2 cima = Toque.ParaProjeto(new Vector2(a.x, z.y)), baixo = Toque.ParaProjeto(new Vector2(z.x, a.y));
                janela = Rect.MinMaxRect(cima.x, cima.y, baixo.x, baixo.y);
            }
            return melhor > 0f;
        }
        catch { return false; }
    }

    static bool GetComponentInParentButton(this SpriteRenderer sr)
    {
        for (var t = sr.transform; t != null; t = t.parent) if (t.GetComponent<PassiveButton>() != null) return true;
        return false;
    }

    /// <summary>Por que a rede do jogo já estava presa no último AbrirFreeplay (null: limpa).</summary>
    public static string RedePresaNoUltimoAbrir { get; private set; }

    /// <summary>Abre o Freeplay do jogo no mapa, pelo próprio menu. false se não deu.</summary>
    public static bool AbrirFreeplay(int mapId)
    {
        try
        {
            var c = AmongUsClient.Instance;
            if (c == null || !NoMenu) return false;
            string presa = null;
            try
            {
                if (c.connection != null) presa = "conexão aberta";
                else if (c.GameState.ToString() != "NotJoined") presa = "estado " + c.GameState;
            }
            catch (Exception e) { presa = "? (" + e.Message + ")"; }
            RedePresaNoUltimoAbrir = presa;
            c.TutorialMapId = mapId;
            _menu.PlayMap();
            Plugin.Registro.LogInfo("[replay] Freeplay pedido ao menu no mapa " + mapId + (presa != null ? " (rede antes: " + presa + ")" : ""));
            return true;
        }
        catch (Exception e) { Plugin.Avisar("[replay] abrir o Freeplay: " + e.Message); return false; }
    }
}
