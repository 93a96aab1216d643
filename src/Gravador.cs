/*
 * Records a live match into a new timestamped folder, one JSON object per line. Tick runs every
 * frame: it starts a recording when a match begins, samples every player onto the PASSO grid, and
 * stops when the match is left. Postfixes on game methods append event lines through Linha and
 * update the shared vote, vent, sabotage and door collections. Instantaneos turns those
 * collections into snapshot lines that are written only when they change. All state is static and
 * reset by Comecar, and every writer checks Gravando first, so hooks that fire outside a recording
 * do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AmongUs.GameOptions;
using HarmonyLib;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// O gravador das partidas online: escreve Catalogo.Pasta/yyyy-MM-dd_HH-mm-ss/filme.ndjson no
/// formato que Gravacao lê. As posições e os estados vêm de olhar os jogadores a cada quadro (10
/// por segundo, na grade de Instantes); os acontecimentos, dos ganchos nos métodos do jogo que os
/// fazem. Fora do Freeplay e sem replay montado.
/// </summary>
public static class Gravador
{
    /// <summary>A versão do formato: 3 já traz o TaskTypes de verdade nas tarefas.</summary>
    public const int VERSAO = 3;
    const float PASSO = Instantes.PASSO_QUADRO;

    /// <summary>
    /// Non-null exactly while a recording is open; Gravando reads it.
    /// </summary>
    static StreamWriter _w;
    static float _inicio, _ultimoFlush;
    static int _quadro, _marcadores;
    /// <summary>
    /// The last text written for each snapshot kind, used for change detection; Comecar sets them
    /// to null so the first sample always writes.
    /// </summary>
    static string _pasta, _gente, _sistemas, _portas, _tela, _eu, _cursor;
    /// <summary>
    /// _naoGrava blocks new attempts for the current match, after a skip or a failed start, until
    /// the match is left.
    /// </summary>
    static bool _naReuniao, _naoGrava;
    /// <summary>
    /// _tarefas holds each player's last written task list; _dutos holds whether each player is in
    /// a vent, as the hooks saw it.
    /// </summary>
    static readonly Dictionary<int, string> _tarefas = new Dictionary<int, string>();
    static readonly Dictionary<int, bool> _dutos = new Dictionary<int, bool>();
    /// <summary>
    /// Reused by Quadro every frame instead of allocating a new builder.
    /// </summary>
    static readonly StringBuilder _sb = new StringBuilder(1024);
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Gravando uma partida agora.</summary>
    public static bool Gravando => _w != null;
    /// <summary>A pasta da partida sendo gravada (ou da última).</summary>
    public static string Pasta => _pasta;

    // ---- ganchos ----

    /// <summary>Os ganchos nos métodos do jogo que fazem os acontecimentos da partida.</summary>
    internal static void Instalar(Harmony h)
    {
        int n = 0;
        // Throws when a target method is missing, so Instalar stops there and the exception
        // reaches its caller, with the earlier hooks already in place.
        void Depois(Type tipo, string metodo, string gancho)
        {
            var alvo = AccessTools.Method(tipo, metodo) ?? throw new MissingMethodException(tipo.Name + "." + metodo);
            h.Patch(alvo, postfix: new HarmonyMethod(AccessTools.Method(typeof(Gravador), gancho)));
            n++;
        }
        Depois(typeof(PlayerControl), nameof(PlayerControl.KillTarget), nameof(DepoisDeMatar));
        Depois(typeof(PlayerControl), nameof(PlayerControl.BlockedKill), nameof(DepoisDoEscudo));
        Depois(typeof(PlayerControl), nameof(PlayerControl.Shapeshift), nameof(DepoisDaMetamorfose));
        Depois(typeof(PlayerControl), nameof(PlayerControl.EnterVent), nameof(DepoisDeEntrarNoDuto));
        Depois(typeof(PlayerControl), nameof(PlayerControl.ExitVent), nameof(DepoisDeSairDoDuto));
        Depois(typeof(PlayerControl), nameof(PlayerControl.CompleteTask), nameof(DepoisDaTarefa));
        Depois(typeof(PlayerControl), nameof(PlayerControl.HauntPlayer), nameof(DepoisDeAssombrar));
        Depois(typeof(RoleBehaviour), nameof(RoleBehaviour.UseAbility), nameof(DepoisDaHabilidade));
        // The chat hook targets "AddChat" on whatever type HudManager.Chat is declared as.
        Depois(AccessTools.Property(typeof(HudManager), nameof(HudManager.Chat)).PropertyType, "AddChat", nameof(DepoisDaFala));
        Depois(typeof(MeetingHud), nameof(MeetingHud.CastVote), nameof(DepoisDoVoto));
        Depois(typeof(MeetingHud), nameof(MeetingHud.Conclude), nameof(DepoisDaVotacao));
        Depois(typeof(ShipStatus), nameof(ShipStatus.Sabotage), nameof(DepoisDaSabotagem));
        Depois(typeof(ShipStatus), nameof(ShipStatus.Repair), nameof(DepoisDoConserto));
        Depois(typeof(OpenableDoor), nameof(OpenableDoor.SetDoorway), nameof(DepoisDaPorta));
        Depois(typeof(GameManager), nameof(GameManager.EndGame), nameof(DepoisDoFim));
        Plugin.Registro.LogInfo("[gravador] " + n + " ganchos instalados (kill, escudo, metamorfo, dutos, tarefas, assombro, habilidades, chat, votos, sabotagem, portas, fim)");
    }

    static void DepoisDeMatar(PlayerControl __instance, PlayerControl target, bool __result)
    {
        // Writes only when the patched kill returned true, placing the event at the victim's
        // position.
        if (!Gravando || !__result || target == null) return;
        Vector2 p = target.transform.position;
        Linha("kill", ",\"a\":" + __instance.PlayerId + ",\"v\":" + target.PlayerId + ",\"x\":" + N(p.x) + ",\"y\":" + N(p.y));
    }
    static void DepoisDoEscudo(PlayerControl __instance, PlayerControl target)
    { if (Gravando && target != null) Linha("kill-bloqueada", ",\"a\":" + __instance.PlayerId + ",\"v\":" + target.PlayerId + ",\"motivo\":\"escudo\""); }
    /// <summary>
    /// A null target is written as the player's own id.
    /// </summary>
    static void DepoisDaMetamorfose(PlayerControl __instance, PlayerControl target)
    { if (Gravando) Linha("metamorfo", ",\"i\":" + __instance.PlayerId + ",\"alvo\":" + (target != null ? target.PlayerId : __instance.PlayerId)); }
    static void DepoisDeEntrarNoDuto(PlayerControl __instance, int id)
    {
        if (!Gravando) return;
        // Entering while already in a vent is a move between vents: "de" is the vent left.
        _dutos.TryGetValue(__instance.PlayerId, out bool dentro);
        _dutos[__instance.PlayerId] = true;
        // For example, entering vent 3 and then vent 5 without exiting gives a second line with
        // "duto":5 and "de":3.
        Linha("duto", ",\"i\":" + __instance.PlayerId + ",\"duto\":" + id + ",\"on\":true" + (dentro && _duto.TryGetValue(__instance.PlayerId, out int de) ? ",\"de\":" + de : ""));
        _duto[__instance.PlayerId] = id;
    }
    static readonly Dictionary<int, int> _duto = new Dictionary<int, int>();
    static void DepoisDeSairDoDuto(PlayerControl __instance, int id)
    {
        if (!Gravando) return;
        // _duto is left as it is, but the next entry after an exit has dentro false, so it gets no
        // "de".
        _dutos[__instance.PlayerId] = false;
        Linha("duto", ",\"i\":" + __instance.PlayerId + ",\"duto\":" + id + ",\"on\":false");
    }
    static void DepoisDaTarefa(PlayerControl __instance, uint id)
    {
        if (!Gravando || __instance.Data == null) return;
        // The task type comes from the player's own task list by id; "tipo" is left out when the
        // id is not found.
        string tipo = TipoDaTarefa(__instance.Data, id);
        Linha("tarefa", ",\"i\":" + __instance.PlayerId + ",\"tarefa\":" + id + (tipo != null ? ",\"tipo\":" + Txt(tipo) : ""));
    }
    static void DepoisDeAssombrar(PlayerControl __instance, PlayerControl target)
    { if (Gravando) Linha("assombra", ",\"i\":" + __instance.PlayerId + ",\"alvo\":" + (target != null ? target.PlayerId : -1)); }
    static void DepoisDaHabilidade(RoleBehaviour __instance, PlayerControl user, PlayerControl target, string action)
    {
        if (!Gravando || user == null) return;
        Linha("habilidade", ",\"i\":" + user.PlayerId + ",\"alvo\":" + (target != null ? target.PlayerId : -1)
            + ",\"papel\":" + Txt(__instance.Role.ToString()) + ",\"acao\":" + Txt(action ?? "?"));
    }
    static void DepoisDaFala(PlayerControl sourcePlayer, string chatText)
    {
        if (!Gravando || sourcePlayer == null) return;
        bool morto = sourcePlayer.Data != null && sourcePlayer.Data.IsDead;
        // Also records whether the speaker is dead and whether a meeting is open at that moment.
        Linha("fala", ",\"i\":" + sourcePlayer.PlayerId + ",\"texto\":" + Txt(chatText ?? "") + ",\"morto\":" + B(morto) + ",\"reuniao\":" + B(MeetingHud.Instance != null));
    }
    // Os votos desta reunião, como os ganchos viram (o último de cada um vale).
    static readonly Dictionary<byte, byte> _votos = new Dictionary<byte, byte>();
    static void DepoisDoVoto(byte srcPlayerId, byte suspectPlayerId)
    {
        if (!Gravando) return;
        // A later vote by the same voter overwrites the earlier one, so the summary keeps only the
        // last.
        _votos[srcPlayerId] = suspectPlayerId;
        Linha("voto", ",\"i\":" + srcPlayerId + ",\"em\":" + suspectPlayerId);
    }
    static void DepoisDaVotacao(MeetingHud __instance, byte exiledPlayerId, bool tie)
    {
        if (!Gravando) return;
        var estados = string.Join(",", _votos.Select(v => "[" + v.Key + "," + v.Value + "]"));
        // The code writes an exiled id of 255 as -1, and skips the "ejetado" line in that case.
        // "estados" holds [voter,target] pairs.
        Linha("votacao", ",\"ejetado\":" + (exiledPlayerId == 255 ? -1 : exiledPlayerId) + ",\"empate\":" + B(tie) + ",\"fonte\":\"gancho\",\"estados\":[" + estados + "]");
        if (exiledPlayerId != 255) Linha("ejetado", ",\"i\":" + exiledPlayerId);
    }
    // Os sistemas sabotados e as portas fechadas (pelo índice em AllDoors), como os ganchos viram.
    static readonly List<string> _sabotados = new List<string>();
    static readonly SortedSet<int> _fechadas = new SortedSet<int>();
    /// <summary>
    /// Removal is by exact system string, the same text DepoisDaSabotagem added.
    /// </summary>
    static void DepoisDoConserto(string system) { if (Gravando) _sabotados.Remove(system); }
    static void DepoisDaPorta(OpenableDoor __instance, bool open)
    {
        var nave = ShipStatus.Instance;
        if (!Gravando || nave == null) return;
        // The door is found by reference in AllDoors; the SortedSet keeps the joined index text in
        // a stable order for the change check.
        for (int i = 0; i < nave.AllDoors.Length; i++)
            if (nave.AllDoors[i] == __instance) { if (open) _fechadas.Remove(i); else _fechadas.Add(i); }
    }
    static void DepoisDaSabotagem(PlayerControl source, string system)
    {
        if (!Gravando) return;
        // Each system is listed once, but every sabotage still gets its own event line.
        if (system != null && !_sabotados.Contains(system)) _sabotados.Add(system);
        Linha("sabotagem", ",\"i\":" + (source != null ? source.PlayerId : -1) + ",\"sistema\":" + Txt(system ?? "") + ",\"fonte\":\"gancho\"");
    }
    static void DepoisDoFim(string reason, byte[] winners)
    {
        if (!Gravando) return;
        var eu = PlayerControl.LocalPlayer;
        // The local player won when their id is among the winners.
        bool ganhei = eu != null && winners != null && winners.Contains(eu.PlayerId);
        Linha("resultado", ",\"motivo\":" + Txt(reason ?? "?") + ",\"eu\":" + B(ganhei) + ",\"vencedores\":[" + string.Join(",", winners ?? new byte[0]) + "]");
        Linha("fim", "");
        // Flushes right away so the ending reaches the disk even before Tick closes the file.
        _w.Flush();
    }

    // ---- a cada quadro ----

    /// <summary>Chamado a cada quadro: começa, amostra e termina a gravação.</summary>
    public static void Tick()
    {
        bool naPartida = false;
        try
        {
            // Online ou local; o Freeplay (e o palco do replay, que roda nele) fica de fora.
            var c = AmongUsClient.Instance;
            // Any exception here leaves naPartida false, which ends or blocks recording.
            naPartida = ShipStatus.Instance != null && c != null && c.NetworkMode != NetworkModes.FreePlay && !Palco.Montado;
        }
        catch { }
        if (!Gravando)
        {
            if (!naPartida)
            {
                // Saiu de uma partida que não gravou: se o servidor parceiro a guardou, ele confere depois.
                if (_naoGrava) try { PartidasDoServidor.SaiuDaPartida(); } catch { }
                // Cleared once out of a match so the next match can try to record.
                _naoGrava = false;
                return;
            }
            // No start while this match is blocked or while recording is switched off.
            if (_naoGrava || !Recursos.GravadorLigado) return;
            Comecar();
            return;
        }
        // Leaving the match closes the recording before any further sampling.
        if (!naPartida) { Terminar("saiu da partida"); return; }
        try { Amostrar(); }
        catch (Exception e) { Plugin.Avisar("[gravador] " + e.Message); }
    }

    static void Comecar()
    {
        if (PartidasDoServidor.ServidorGuardaEsta())
        {
            // Marking the match as skipped stops Tick from asking again on every frame.
            _naoGrava = true;
            Plugin.Registro.LogInfo("[gravador] o servidor BELREREN BR grava esta partida: não gravo aqui");
            return;
        }
        try
        {
            var agora = DateTime.Now;
            string dir = Path.Combine(Catalogo.Pasta, agora.ToString("yyyy-MM-dd_HH-mm-ss", CI));
            // Two matches in the same second: the next free second.
            for (int i = 1; Directory.Exists(dir) && i < 60; i++) dir = Path.Combine(Catalogo.Pasta, agora.AddSeconds(i).ToString("yyyy-MM-dd_HH-mm-ss", CI));
            Directory.CreateDirectory(dir);
            // CreateNew refuses to overwrite an existing film, and FileShare.Read lets Catalogo
            // read the file while it is being written.
            _w = new StreamWriter(new FileStream(Path.Combine(dir, "filme.ndjson"), FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
            _pasta = dir;
            // Unscaled time keeps timestamps tied to real time whatever the game's time scale.
            _inicio = Time.unscaledTime; _ultimoFlush = _inicio;
            _quadro = 0; _marcadores = 0; _naReuniao = false;
            _gente = _sistemas = _portas = _tela = _eu = _cursor = null;
            // Every per-match collection is cleared, so votes, vents and snapshots from the
            // previous match cannot leak into the new diffs.
            _tarefas.Clear(); _dutos.Clear(); _duto.Clear(); _votos.Clear(); _sabotados.Clear(); _fechadas.Clear();
            Sentinela.Marcar("gravando");
            // The header is written first at t 0, followed by the first people line.
            Cabecalho();
            Plugin.Registro.LogInfo("[gravador] gravando a partida em " + dir);
        }
        catch (Exception e)
        {
            // Blocks retries for this match and closes any half-opened writer.
            _naoGrava = true;
            Fechar();
            Plugin.Avisar("[gravador] não comecei a gravar: " + e.Message);
        }
    }

    static void Terminar(string porque)
    {
        Plugin.Registro.LogInfo("[gravador] parei (" + porque + "): " + _quadro + " quadros em " + _pasta);
        Fechar();
        try { Sentinela.Limpar("gravando"); } catch { }
        try { PartidasDoServidor.SaiuDaPartida(); } catch { }
        // Rescans the history so the new match shows up.
        try { Catalogo.Recarregar(); } catch { }
    }

    static void Fechar()
    {
        try { _w?.Dispose(); } catch { }
        _w = null;
    }

    static float Agora => Time.unscaledTime - _inicio;

    static void Cabecalho()
    {
        var op = GameOptionsManager.Instance?.CurrentGameOptions;
        var sb = new StringBuilder();
        var nave = ShipStatus.Instance;
        // mapId comes from the options, 0 without them; "mapa" is the ship's type name, and the
        // ship is known to exist because Tick checked it.
        int mapa = op != null ? op.MapId : 0;
        sb.Append(",\"v\":").Append(VERSAO).Append(",\"mapa\":").Append(Txt(nave.Type.ToString())).Append(",\"mapId\":").Append(mapa);
        var eu = PlayerControl.LocalPlayer;
        sb.Append(",\"eu\":").Append(eu != null ? eu.PlayerId : -1);
        PlayerControl host = null;
        var todos = PlayerControl.AllPlayerControls;
        // The host is the player whose id equals HostId; "host" is omitted when no one matches.
        for (int i = 0; i < todos.Count; i++) if (todos[i].PlayerId == AmongUsClient.Instance.HostId) host = todos[i];
        if (host != null && host.Data != null) sb.Append(",\"host\":").Append(Txt(host.Data.PlayerName));
        sb.Append(",\"rede\":").Append(Txt(AmongUsClient.Instance.NetworkMode == NetworkModes.LocalGame ? "local" : "online"));
        if (op != null)
        {
            sb.Append(",\"modo\":").Append(Txt(op.GameMode.ToString()));
            // The raw option bytes are best effort and simply left out on failure.
            try { sb.Append(",\"opcoesBytes\":").Append(Txt(Convert.ToBase64String((byte[])GameOptionsManager.Instance.gameOptionsFactory.ToBytes(op, false)))); } catch { }
            sb.Append(",\"opcoes\":{");
            bool primeira = true;
            // Every float option except Invalid is written; one that throws is skipped.
            foreach (FloatOptionNames f in Enum.GetValues(typeof(FloatOptionNames)))
            {
                if (f == FloatOptionNames.Invalid) continue;
                float v;
                try { v = op.GetFloat(f); } catch { continue; }
                sb.Append(primeira ? "" : ",").Append(Txt(f.ToString())).Append(':').Append(N(v));
                primeira = false;
            }
            sb.Append('}');
        }
        // t is forced to 0 so the header is the first thing on the timeline.
        Linha("cabecalho", sb.ToString(), 0f);
        Gente();
    }

    static void Gente()
    {
        var sb = new StringBuilder();
        var lista = PlayerControl.AllPlayerControls;
        var todos = new List<PlayerControl>();
        for (int i = 0; i < lista.Count; i++) todos.Add(lista[i]);
        // Sorted by id so the text stays stable between frames, and a new line is written only
        // when something changes, such as a role or a name.
        foreach (var pc in todos.OrderBy(p => p.PlayerId))
        {
            var d = pc.Data;
            if (d == null) continue;
            var r = d.DefaultOutfit;
            sb.Append(sb.Length > 0 ? "," : "").Append("{\"i\":").Append(pc.PlayerId).Append(",\"nome\":").Append(Txt(d.PlayerName))
              .Append(",\"cor\":").Append(r.ColorId).Append(",\"chapeu\":").Append(Txt(r.HatId)).Append(",\"pele\":").Append(Txt(r.SkinId))
              .Append(",\"visor\":").Append(Txt(r.VisorId)).Append(",\"pet\":").Append(Txt(r.PetId)).Append(",\"placa\":").Append(Txt(r.NamePlateId))
              .Append(",\"nivel\":").Append(d.PlayerLevel).Append(",\"papel\":").Append(Txt(d.RoleType.ToString()))
              .Append(",\"imp\":").Append(B(d.Role != null && d.Role.IsImpostor)).Append('}');
        }
        string g = sb.ToString();
        if (g == _gente) return;
        _gente = g;
        Linha("gente", ",\"p\":[" + g + "]");
    }

    static void Amostrar()
    {
        float t = Agora;
        // Os quadros caem na grade de 0,1 s; um quadro atrasado sai no tempo da grade dele.
        if (t >= _quadro * PASSO)
        {
            // Example with PASSO 0.1: _quadro 5 and t 0.73 write a frame stamped 0.5, then _quadro
            // becomes floor(7.3)+1 = 8. The missed 0.6 and 0.7 slots are never written, and the
            // next frame lands at 0.8.
            Quadro((float)Math.Round(_quadro * PASSO, 1));
            _quadro = (int)Math.Floor(t / PASSO) + 1;
            Gente();
            Reuniao();
            Instantaneos();
        }
        // F9 drops a numbered marker at the current time; the count restarts with each recording.
        if (Input.GetKeyDown(KeyCode.F9))
        {
            _marcadores++;
            var eu = PlayerControl.LocalPlayer;
            Linha("marcador", ",\"i\":" + (eu != null ? eu.PlayerId : -1) + ",\"nome\":" + Txt("Marcador " + _marcadores));
            Plugin.Registro.LogInfo("[gravador] marcador " + _marcadores + " (F9) em " + Gravacao.Relogio(t));
        }
        // Flushes about once a second, so readers see progress without a flush on every line.
        if (Time.unscaledTime - _ultimoFlush > 1f) { _ultimoFlush = Time.unscaledTime; _w.Flush(); }
    }

    static void Quadro(float t)
    {
        _sb.Clear();
        _sb.Append("{\"t\":").Append(N(t)).Append(",\"q\":[");
        bool primeiro = true;
        foreach (var pc in PlayerControl.AllPlayerControls)
        {
            if (pc == null || pc.Data == null) continue;
            Vector2 p = pc.transform.position;
            int f = Flags(pc);
            // Each entry is [id,x,y,flags,shapeshift target or -1], with coordinates times 100, so
            // x -3.217 is written as -322.
            _sb.Append(primeiro ? "" : ",").Append('[').Append(pc.PlayerId).Append(',').Append(Mathf.RoundToInt(p.x * 100f)).Append(',')
               .Append(Mathf.RoundToInt(p.y * 100f)).Append(',').Append(f).Append(',').Append(pc.shapeshifting ? pc.shapeshiftTargetId : -1).Append(']');
            primeiro = false;
        }
        _sb.Append("]}");
        _w.WriteLine(_sb.ToString());
    }

    /// <summary>As marcas do quadro: 1 virado, 2 no duto, 4 morto, 8 invisível, 16 transformado.</summary>
    internal static int Flags(PlayerControl pc)
    {
        int f = 0;
        if (pc.cosmetics != null && pc.cosmetics.FlipX) f |= Gravacao.F_VIRADO;
        if (pc.inVent) f |= Gravacao.F_DUTO;
        if (pc.Data != null && pc.Data.IsDead) f |= Gravacao.F_MORTO;
        // Invisibility is only marked outside vents, since being in a vent already has its own
        // flag.
        if (!pc.Visible && !pc.inVent) f |= Gravacao.F_INVISIVEL;
        if (pc.shapeshifting) f |= Gravacao.F_TRANSFORMADO;
        return f;
    }

    static void Reuniao()
    {
        var m = MeetingHud.Instance;
        bool agora = m != null;
        // Writes only on transitions, and clears the votes both when a meeting opens and when it
        // closes.
        if (agora == _naReuniao) return;
        _naReuniao = agora;
        _votos.Clear();
        // The code writes caller and body values of 255 as -1.
        if (agora) Linha("reuniao", ",\"on\":true,\"quem\":" + (m.Caller == 255 ? -1 : m.Caller) + ",\"corpo\":" + (m.ReportedBody == 255 ? -1 : m.ReportedBody) + ",\"emergencia\":" + B(m.Emergency));
        else Linha("reuniao", ",\"on\":false");
    }

    // O que se grava quando muda: as listas de tarefas, os sistemas sabotados, as portas, as
    // recargas e a tela de quem grava, e o cursor.
    static void Instantaneos()
    {
        foreach (var pc in PlayerControl.AllPlayerControls)
        {
            // Players without tasks are skipped, and each list is compared per player against the
            // last one written.
            if (pc?.Data == null || pc.Data.Tasks.Count == 0) continue;
            var lista = new List<string>();
            for (int i = 0; i < pc.Data.Tasks.Count; i++)
            {
                var x = pc.Data.Tasks[i];
                lista.Add("[" + x.Id + "," + Txt(x.TaskType.ToString()) + "," + (x.Complete ? 1 : 0) + "]");
            }
            string l = string.Join(",", lista);
            if (_tarefas.TryGetValue(pc.PlayerId, out var antes) && antes == l) continue;
            _tarefas[pc.PlayerId] = l;
            Linha("tarefas", ",\"i\":" + pc.PlayerId + ",\"lista\":[" + l + "]");
        }
        string sis = string.Join(",", _sabotados.Select(Txt));
        if (sis != _sistemas) { _sistemas = sis; Linha("sistemas", ",\"ativos\":[" + sis + "]"); }
        string portas = string.Join(",", _fechadas);
        if (portas != _portas) { _portas = portas; Linha("portas", ",\"fechadas\":[" + portas + "]"); }

        var eu = PlayerControl.LocalPlayer;
        if (eu == null || eu.Data == null) return;
        // -1 when the player has no role. Both timers are rounded to 0.1 so small ticks do not
        // produce a line every frame.
        float hab = eu.Data.Role != null ? eu.Data.Role.AbilityCooldown : -1f;
        string recargas = ",\"kill\":" + N((float)Math.Round(eu.killTimer, 1)) + ",\"hab\":" + N((float)Math.Round(hab, 1));
        if (recargas != _eu) { _eu = recargas; Linha("eu", recargas); }
        string tela;
        var mg = Minigame.Instance;
        if (mg != null)
        {
            // The task id is parsed from the minigame's object name; the type falls back to that
            // raw name when the task list has no match.
            int id = TarefaDaTela(mg.name);
            tela = ",\"o\":\"tarefa\",\"tipo\":" + Txt(TipoDaTarefa(eu.Data, id) ?? mg.name) + ",\"tarefa\":" + id;
        }
        else if (MapBehaviour.Instance != null && MapBehaviour.Instance.IsOpen) tela = ",\"o\":\"mapa\"";
        else tela = ",\"o\":\"nada\"";
        tela += ",\"w\":" + Screen.width + ",\"h\":" + Screen.height;
        if (tela != _tela) { _tela = tela; Linha("tela", tela); }
        Vector3 m = Input.mousePosition;
        // Normalized to 0..1 with y flipped so 0 is the top, and rounded to three places. Max(1,
        // …) avoids dividing by a zero screen size.
        string cursor = ",\"x\":" + N((float)Math.Round(Mathf.Clamp01(m.x / Mathf.Max(1, Screen.width)), 3))
            + ",\"y\":" + N((float)Math.Round(Mathf.Clamp01(1f - m.y / Mathf.Max(1, Screen.height)), 3));
        if (cursor != _cursor) { _cursor = cursor; Linha("cursor", cursor); }
    }

    static string TipoDaTarefa(NetworkedPlayerInfo d, long id)
    {
        for (int i = 0; i < d.Tasks.Count; i++) if (d.Tasks[i].Id == id) return d.Tasks[i].TaskType.ToString();
        return null;
    }

    static int TarefaDaTela(string nome)
    {
        // A name ending in " 12" gives 12; no space, or a non-numeric tail, gives -1.
        int i = nome.LastIndexOf(' ');
        return i >= 0 && int.TryParse(nome.Substring(i + 1), NumberStyles.Integer, CI, out int id) ? id : -1;
    }

    // ---- escrita ----

    static void Linha(string evento, string resto, float? t = null)
    {
        // Does nothing when not recording, so hooks that fire after Fechar are dropped.
        if (_w == null) return;
        // The event name is inserted as it is and resto must start with a comma or be empty; the
        // default t is Agora rounded to milliseconds.
        _w.WriteLine("{\"t\":" + N(t ?? (float)Math.Round(Agora, 3)) + ",\"e\":\"" + evento + "\"" + resto + "}");
    }

    /// <summary>
    /// At most three decimals, with the invariant culture: 1.23456 gives "1.235" and 2 gives "2".
    /// </summary>
    static string N(float v) => v.ToString("0.###", CI);
    static string B(bool b) => b ? "true" : "false";
    /// <summary>
    /// Serializing the string produces a quoted, JSON-escaped literal; null is written as "".
    /// </summary>
    static string Txt(string s) => JsonSerializer.Serialize(s ?? "");
}
