using System;
using System.Text;
using AmongUs.GameOptions;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// As regras com que a partida foi gravada. O Aplicar veste na memória as
/// opções gravadas (os bytes, migrados para a versão do jogo, ou, sem eles,
/// os floats da gravação por cima de uma cópia das do Freeplay) em
/// GameOptionsManager.CurrentGameOptions e na lógica do GameManager; o
/// Restaurar devolve as do Freeplay.
/// </summary>
public static partial class OpcoesDaPartida
{
    /// <summary>
    /// Set before the install is tried, so a failed install is never retried; the return then waits
    /// for the Update.
    /// </summary>
    private static bool _ganchoDeSaida;
    public static bool Aplicada { get; private set; }

    /// <summary>A cópia da partida também está no LogicOptions do GameManager.</summary>
    public static bool LogicaAplicada { get; private set; }
    private static int _avisosLogica;
    private static IGameOptions _origGerente;
    private static IGameOptions _origLogica, _copia;
    private static IntPtr _origHostPtr;
    private static IGameOptions _origHost; // a normalGameHostOptions que existia antes
    /// <summary>De onde veio o que foi vestido.</summary>
    public static string Fonte { get; private set; } = "";
    private static float _proximaVigia;
    private static int _hostDesfeito;
    private static int _atualReposta;

    /// <summary>Gancho de saída em AmongUsClient.ExitGame, instalado uma única
    /// vez; se faltar, a devolução fica para o Update.</summary>
    private static void InstalarGanchoDeSaida()
    {
        // The flag goes up before the attempt, so a throw here still does not lead to a new
        // Harmony patch on every Aplicar.
        if (_ganchoDeSaida) return;
        _ganchoDeSaida = true;
        try { Recursos.ComSentinela("opcoes", InstalarGanchoDeSaidaAgora); }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] opções da partida, gancho de saída: " + e.Message);
        }
    }

    private static void InstalarGanchoDeSaidaAgora()
    {
        try
        {
            var alvo = AccessTools.Method(typeof(AmongUsClient), "ExitGame");
            if (alvo == null)
            {
                Plugin.Registro.LogWarning("[replay] opções da partida: gancho ausente AmongUsClient.ExitGame (a devolução fica pro Update)");
                return;
            }
            new Harmony("com.belreren.replay.opcoes").Patch(alvo,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(OpcoesDaPartida), nameof(AntesDeSairDoJogo))));
            Plugin.Registro.LogInfo("[replay] gancho ok: AmongUsClient.ExitGame (devolve as opções do Freeplay na hora da saída)");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] opções da partida, gancho de saída: " + e.Message);
        }
    }

    /// <summary>Prefixo do ExitGame: devolve as opções do Freeplay.</summary>
    public static void AntesDeSairDoJogo()
    {
        // Everything is swallowed so nothing from the mod escapes into ExitGame, and it acts only
        // while a copy is applied.
        try { if (Aplicada) Restaurar("ExitGame, dentro da chamada"); }
        catch { }
    }

    /// <summary>Veste as opções da gravação (só na memória).</summary>
    public static void Aplicar(Gravacao g)
    {
        InstalarGanchoDeSaida();
        // Applying again first puts the Freeplay options back, so the _orig fields captured below
        // are always the Freeplay ones and never an earlier recording's copy.
        if (Aplicada) Restaurar("aplicar de novo");
        // Reset before the null check, so a null recording leaves nothing applied and the counters
        // clean.
        Fonte = "";
        LogicaAplicada = false;
        _hostDesfeito = 0;
        _atualReposta = 0;
        _avisosLogica = 0;
        if (g == null) return;
        try
        {
            var manager = GameOptionsManager.Instance;
            if (manager == null || manager.CurrentGameOptions == null || manager.gameOptionsFactory == null)
            {
                Plugin.Registro.LogWarning("[replay] opções da partida: o GameOptionsManager não está pronto; fica a do Freeplay");
                return;
            }
            var fabrica = manager.gameOptionsFactory;
            // Captured before CurrentGameOptions is replaced; this is the Freeplay state that has
            // to be put back.
            _origGerente = manager.CurrentGameOptions;
            try
            {
                // A failed cast only means there is no host snapshot; applying goes on.
                _origHost = manager.normalGameHostOptions?.Cast<IGameOptions>();
                _origHostPtr = _origHost != null ? _origHost.Pointer : IntPtr.Zero;
            }
            catch { _origHost = null; _origHostPtr = IntPtr.Zero; }
            LogicOptions logica = null;
            try { logica = GameManager.Instance != null ? GameManager.Instance.LogicOptions : null; }
            catch { }
            _origLogica = null;
            try { if (logica != null) _origLogica = logica.currentGameOptions; }
            catch { }
            var modoFreeplay = GameModes.Normal;
            // If the mode cannot be read, the Freeplay side counts as Normal.
            try { modoFreeplay = _origGerente.GameMode; }
            catch { }
            string resumoFreeplay = Resumo(_origGerente);

            IGameOptions copia = null;
            var bytes = g.OpcoesBytes;
            // Buffers under 8 or over 16384 bytes skip this path and fall through to the recorded
            // floats.
            if (bytes != null && bytes.Length >= 8 && bytes.Length <= 16384)
            {
                try
                {
                    var il2cpp = new Il2CppStructArray<byte>(bytes.Length);
                    // The factory takes an Il2CppStructArray, so the managed bytes are copied over
                    // one by one.
                    for (int i = 0; i < bytes.Length; i++) il2cpp[i] = bytes[i];
                    copia = fabrica.FromBytes(il2cpp);
                    // A recording from the other mode family is dropped, so only the floats reach
                    // the Freeplay options.
                    if (copia != null && !MesmoModo(copia.GameMode, modoFreeplay))
                    {
                        Plugin.Registro.LogWarning("[replay] opções da partida: gravada em " + copia.GameMode
                            + ", o Freeplay é " + modoFreeplay + " — uso só as recargas");
                        copia = null;
                    }
                    if (copia != null)
                    {
                        // NormalFools migrates as a normal game; every other mode goes through the
                        // hide-and-seek migration.
                        copia = copia.GameMode == GameModes.Normal || copia.GameMode == GameModes.NormalFools
                            ? manager.MigrateNormalGameOptions(copia)?.Cast<IGameOptions>()
                            : manager.MigrateHideNSeekGameOptions(copia)?.Cast<IGameOptions>();
                        // The migrated copy must match the running game's version; throwing here
                        // lands in the catch, which falls back to the floats.
                        if (copia == null || copia.Version != _origGerente.Version)
                            throw new InvalidOperationException("não consegui migrar as opções gravadas para a versão atual");
                        Fonte = "bytes";
                    }
                }
                catch (Exception e)
                {
                    Plugin.Registro.LogWarning("[replay] opções da partida: bytes gravados não abriram (" + e.Message + ") — uso as recargas");
                    copia = null;
                }
            }
            if (copia == null)
            {
                // A ToBytes/FromBytes round trip builds the copy, so the SetFloat calls below
                // write to it and not to the object held in _origGerente.
                copia = fabrica.FromBytes(fabrica.ToBytes(_origGerente, false));
                if (copia == null)
                {
                    Plugin.Registro.LogWarning("[replay] opções da partida: não consegui copiar as do Freeplay");
                    return;
                }
                int postos = 0;
                foreach (var par in g.Opcoes)
                {
                    // Keys that are not FloatOptionNames names are skipped, and so is Invalid; a
                    // SetFloat that throws is not counted.
                    if (Enum.TryParse(par.Key, out FloatOptionNames nome) && nome != FloatOptionNames.Invalid)
                    {
                        try { copia.SetFloat(nome, par.Value); postos++; }
                        catch { }
                    }
                }
                Fonte = postos > 0 ? "floats(" + postos + ")" : "";
                // With zero floats set nothing is applied: Aplicada stays false and Fonte stays
                // empty.
                if (postos == 0)
                {
                    Plugin.Registro.LogInfo("[replay] opções da partida: a gravação não tem opções; fica a do Freeplay");
                    return;
                }
            }

            _copia = copia;
            // Aplicada is raised before the swap, so if the assignment or TrocarLogica throws, the
            // catch below restores.
            Aplicada = true;
            manager.CurrentGameOptions = copia;
            // The logic may refuse the copy; GarantirLogica retries later while Aplicada holds.
            LogicaAplicada = TrocarLogica(logica, copia, "aplicar");
            // Unscaled time, so a paused or slowed game does not delay the first check.
            _proximaVigia = Time.unscaledTime + 1f;
            byte versao = 0;
            try { versao = copia.Version; }
            catch { }
            Plugin.Registro.LogInfo("[replay] opções da partida APLICADAS (fonte " + Fonte + ", v" + versao
                + ", só na memória" + (LogicaAplicada ? "" : ", ⚠️ SEM a lógica") + ")\n    Freeplay: "
                + resumoFreeplay + "\n    partida:  " + Resumo(copia));
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] opções da partida: " + e.Message);
            try { if (Aplicada) Restaurar("erro ao aplicar"); }
            catch { }
        }
    }

    /// <summary>Põe a cópia na lógica do jogo; true quando a lógica ficou com ela.</summary>
    private static bool TrocarLogica(LogicOptions logica, IGameOptions copia, string quando)
    {
        if (logica == null) { AvisarLogica("o GameManager não tem LogicOptions (" + quando + ")"); return false; }
        try
        {
            logica.currentGameOptions = copia;
            bool ficou = logica.currentGameOptions != null && copia != null && logica.currentGameOptions.Pointer == copia.Pointer;
            if (!ficou) AvisarLogica("a lógica recusou a cópia (" + quando + ")");
            return ficou;
        }
        catch (Exception e) { AvisarLogica(e.Message + " (" + quando + ")"); return false; }
    }

    /// <summary>Devolve as opções de antes do replay: as do gerente e as da lógica.</summary>
    public static void Restaurar(string porque)
    {
        if (!Aplicada) return;
        try { var m = GameOptionsManager.Instance; if (m != null && _origGerente != null) m.CurrentGameOptions = _origGerente; }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] opções da partida, devolver as do gerente: " + e.Message); }
        try
        {
            var logica = GameManager.Instance != null ? GameManager.Instance.LogicOptions : null;
            if (logica != null && LogicaAplicada && _origLogica != null) logica.currentGameOptions = _origLogica;
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] opções da partida, devolver as da lógica: " + e.Message); }
        Aplicada = false; LogicaAplicada = false; _copia = null; Fonte = "";
        _origGerente = null; _origLogica = null;
        Plugin.Registro.LogInfo("[replay] opções da partida DEVOLVIDAS (" + porque + ")");
    }

    /// <summary>Avisa no máximo três vezes que a lógica não está com a cópia.</summary>
    private static void AvisarLogica(string oque)
    {
        // Three warnings per Aplicar at most, since Aplicar resets the counter.
        if (_avisosLogica >= 3) return;
        _avisosLogica++;
        Plugin.Registro.LogWarning("[replay] ⚠️ opções da partida, lógica: " + oque
            + " — recargas/papéis e as opções que só a lógica lê ficam as do Freeplay"
            + (_avisosLogica >= 3 ? " (paro de avisar; a vigia continua tentando)" : ""));
    }

    /// <summary>Se a lógica ainda não recebeu a cópia, tenta de novo.</summary>
    public static bool GarantirLogica()
    {
        if (!Aplicada || _copia == null) return false;
        // Once the logic accepts the copy, it is never swapped again.
        if (LogicaAplicada) return true;
        LogicOptions logica = null;
        try { logica = GameManager.Instance != null ? GameManager.Instance.LogicOptions : null; }
        catch { }
        LogicaAplicada = TrocarLogica(logica, _copia, "tentando de novo");
        if (LogicaAplicada)
            Plugin.Registro.LogInfo("[replay] opções da partida: a lógica aceitou a cópia numa tentativa posterior");
        return LogicaAplicada;
    }

    /// <summary>O valor da PARTIDA de uma opção de bool; só quando as opções
    /// vieram dos bytes gravados. `sabe` só quando deu para ler.</summary>
    public static bool BoolDaPartida(BoolOptionNames nome, bool padrao, out bool sabe)
    {
        sabe = false;
        // Only the bytes path carries the recording's bools. With the floats path the bools are
        // still Freeplay's, so the default comes back with sabe false.
        if (!Aplicada || _copia == null || Fonte != "bytes") return padrao;
        try
        {
            bool valor = _copia.GetBool(nome);
            sabe = true;
            return valor;
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] opção " + nome + " da partida: " + e.Message);
            return padrao;
        }
    }

    /// <summary>O modo da barra de tarefas da partida, lido uma vez por cópia.</summary>
    private static IntPtr _modoDaBarraDe;
    private static string _modoDaBarra;

    /// <summary>Chamada a cada quadro: a barra é uma leitura dos bytes vestidos,
    /// fixa até a cópia mudar (uma partida nova).</summary>
    public static string ModoDaBarraDaPartida()
    {
        if (!Aplicada || _copia == null || Fonte != "bytes") return null;
        IntPtr p;
        // The copy's pointer is the cache key. A new copy means a new pointer and a new read. The
        // same pointer returns the cached result, null included, so an unknown mode is logged once
        // per copy.
        try { p = _copia.Pointer; } catch { return null; } // ilegível: tento de novo no próximo quadro
        if (p == _modoDaBarraDe) return _modoDaBarra;
        _modoDaBarraDe = p;
        _modoDaBarra = null;
        try
        {
            int valor = 0;
            // Hide-and-seek copies and values outside TaskBarMode leave the result null, and the
            // bar is not shown.
            if ((_copia.GameMode == GameModes.Normal || _copia.GameMode == GameModes.NormalFools)
                && _copia.TryGetInt(Int32OptionNames.TaskBarMode, ref valor)
                && Enum.IsDefined(typeof(TaskBarMode), valor))
                _modoDaBarra = ((TaskBarMode)valor).ToString();
            Plugin.Registro.LogInfo("[replay] opções da partida: barra de tarefas "
                + (_modoDaBarra ?? "(modo desconhecido, a barra não aparece)"));
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] opção TaskBarMode da partida: " + e.Message); _modoDaBarra = null; }
        return _modoDaBarra;
    }

    /// <summary>As opções vistas como um tipo concreto do jogo.</summary>
    private static T ComoTipoNormal<T>(IGameOptions opcoes, T modelo) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        => opcoes.Cast<T>();

    /// <summary>Mesmo modo de jogo: os dois normais (Normal/NormalFools) ou os
    /// dois de esconde-esconde.</summary>
    private static bool MesmoModo(GameModes a, GameModes b)
    {
        // Only the family counts: MesmoModo(NormalFools, Normal) is true, and so is any pair of
        // two non-normal modes.
        bool ln = a == GameModes.Normal || a == GameModes.NormalFools;
        bool ld = b == GameModes.Normal || b == GameModes.NormalFools;
        return ln == ld;
    }

    /// <summary>O valor da OPÇÃO em float (nessa ordem): o gravado, o da gerência
    /// e por fim o padrão.</summary>
    public static float Float(Gravacao g, FloatOptionNames nome, float padrao)
    {
        // Values at or below 0.01 count as unset. A recorded 0 falls through to the manager's
        // value and then to padrao. While a copy is applied, the manager's value is the copy's.
        if (g != null && g.Opcoes.TryGetValue(nome.ToString(), out float v) && v > 0.01f) return v;
        try
        {
            var m = GameOptionsManager.Instance?.CurrentGameOptions;
            if (m != null) { v = m.GetFloat(nome); if (v > 0.01f) return v; }
        }
        catch { }
        return padrao;
    }

    /// <summary>Alguns floats das opções, numa linha, para o log.</summary>
    private static string Resumo(IGameOptions o)
    {
        if (o == null) return "(nulo)";
        var sb = new StringBuilder();
        foreach (var f in RESUMO)
        {
            // Each option has its own try, so one unreadable name does not drop the rest; "0.##"
            // prints 22.5 as "22.5" and 1 as "1".
            try { sb.Append(f).Append('=').Append(o.GetFloat(f).ToString("0.##")).Append(' '); }
            catch { }
        }
        return sb.ToString();
    }

    private static readonly FloatOptionNames[] RESUMO =
    {
        FloatOptionNames.KillCooldown, FloatOptionNames.CrewLightMod, FloatOptionNames.ImpostorLightMod,
        (FloatOptionNames)1000, (FloatOptionNames)1001, (FloatOptionNames)1500,
        (FloatOptionNames)1501, (FloatOptionNames)1601,
    };
}
