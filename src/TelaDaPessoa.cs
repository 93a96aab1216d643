/*
 * Mirrors what the watched person had open, according to the recording. When Olhos.Pov is the
 * recorder, the screen logged at Tocador.T is recreated: a task minigame spawned from the ship's
 * prefab, or the map. The game's task panel is filled with that person's tasks. Atualizar runs
 * repeatedly and rebuilds the screen only when the recorded screen object changes; Fechar tears
 * everything down when inactive.
 */
using System.Linq;
using System.Text;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// A tela da pessoa vista, pela gravação: a tarefa (o minigame do jogo) ou o mapa que quem gravou
/// tinha aberto, e o painel com a lista de tarefas dela.
/// </summary>
public static class TelaDaPessoa
{
    /// <summary>A opção SIMULAR TAREFAS DOS OUTROS: a lista de quem não gravou também aparece.</summary>
    public static bool SimularTarefas;

    /// <summary>
    /// The spawned minigame; FecharTela destroys it.
    /// </summary>
    static Minigame _minigame;
    /// <summary>
    /// The last screen applied, compared by reference so the same screen does not spawn a new
    /// minigame every frame.
    /// </summary>
    static Tela _tela;
    /// <summary>
    /// True only when this class opened the map, so it never closes a map it did not open.
    /// </summary>
    static bool _mapa;

    public static bool TelaAberta => _minigame != null;
    public static bool MapaEhDaTela => _mapa;
    public static bool MostrandoPainelDeTarefas { get; private set; }

    internal static void Atualizar(bool ativo)
    {
        var g = Tocador.G;
        var hud = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance : null;
        // Inactive, no recording or no HUD closes everything.
        if (!ativo || g == null || hud == null) { Fechar(hud); return; }
        int pov = Olhos.Pov;
        Painel(hud, g, pov);
        // Only the recorder's screens are recorded; any other point of view gives null, which
        // closes the current screen.
        var tela = pov == g.Eu ? g.TelaEm(Tocador.T) : null;
        if (ReferenceEquals(tela, _tela)) return;
        _tela = tela;
        FecharTela();
        if (tela == null) return;
        // Any other O value leaves the screen closed.
        if (tela.O == "tarefa") AbrirTarefa(tela);
        else if (tela.O == "mapa" && MapBehaviour.Instance != null) { MapBehaviour.Instance.IsOpen = true; _mapa = true; }
    }

    // O minigame do jogo da tarefa aberta (o molde da tarefa, na nave).
    static void AbrirTarefa(Tela tela)
    {
        var nave = ShipStatus.Instance;
        if (nave == null) return;
        // The first task across common, short and long lists whose TaskType name equals tela.Tipo
        // and that has a minigame prefab.
        var tarefa = nave.CommonTasks.Concat(nave.ShortTasks).Concat(nave.LongTasks)
            .FirstOrDefault(x => x != null && x.MinigamePrefab != null && x.TaskType.ToString() == tela.Tipo);
        if (tarefa == null) return;
        // A fresh instance each time the screen changes; with no ship or no match nothing opens.
        _minigame = Object.Instantiate(tarefa.MinigamePrefab);
        _minigame.gameObject.SetActive(true);
    }

    static void Painel(HudManager hud, Gravacao g, int pov)
    {
        // The list is shown for the recorder, or for anyone when SimularTarefas is on.
        var lista = pov == g.Eu || SimularTarefas ? g.TarefasEm(pov, Tocador.T) : null;
        MostrandoPainelDeTarefas = lista != null && lista.Length > 0 && hud.TaskPanel != null;
        if (!MostrandoPainelDeTarefas) { if (hud.TaskPanel != null && hud.TaskPanel.gameObject.activeSelf) hud.TaskPanel.gameObject.SetActive(false); return; }
        var sb = new StringBuilder();
        foreach (var t in lista)
        {
            // t[1] indexes TiposDeTarefa, and "?" covers a missing or out-of-range index; a
            // nonzero t[2] marks the task done and colours it green.
            string nome = t.Length > 1 && t[1] >= 0 && t[1] < g.TiposDeTarefa.Count ? g.TiposDeTarefa[t[1]] : "?";
            sb.Append(t.Length > 2 && t[2] != 0 ? "<color=#00DD00>" + nome + "</color>" : nome).Append('\n');
        }
        // Active state is toggled only when it differs, and the trailing newline is trimmed.
        if (!hud.TaskPanel.gameObject.activeSelf) hud.TaskPanel.gameObject.SetActive(true);
        if (hud.TaskPanel.taskText != null) hud.TaskPanel.taskText.text = sb.ToString().TrimEnd();
    }

    static void FecharTela()
    {
        if (_minigame != null) { Object.Destroy(_minigame.gameObject); _minigame = null; }
        // Map errors are swallowed, but the flag is cleared regardless.
        if (_mapa) { try { if (MapBehaviour.Instance != null) MapBehaviour.Instance.IsOpen = false; } catch { } _mapa = false; }
    }

    static void Fechar(HudManager hud)
    {
        FecharTela();
        _tela = null;
        // The panel is hidden only if this class was the one showing it.
        if (MostrandoPainelDeTarefas && hud != null && hud.TaskPanel != null) hud.TaskPanel.gameObject.SetActive(false);
        MostrandoPainelDeTarefas = false;
    }
}
