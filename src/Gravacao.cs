/*
 * Loads a recorded match into one in-memory Gravacao and answers time-based questions about it.
 * Carregar picks the reader by what exists on disk. A ".belreren" gzip file or a folder with
 * filme.ndjson goes through LerFilme, and any other folder goes through LerLegado, which joins
 * eventos.ndjson with posicoes.ndjson. Both readers gather raw position frames and events, then
 * call Montar to build the per-frame arrays and Ordenar to sort, filter and index the event lists.
 * The public queries (Quadro, PosicaoEm, ReuniaoEm, TarefasEm and the rest) rely on the time order
 * that Ordenar leaves behind. Clips and outside files are size-capped and have their text and
 * ranges cleaned before use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PribeTia;

/// <summary>
/// Holds one whole match: the header fields, a player table, a frames-by-player position grid and
/// several time-stamped event lists. Each list is filled while lines are read and then ordered once
/// at the end.
/// </summary>
public sealed class Gravacao
{
    /// <summary>
    /// Folder the recording came from; stays null for clips loaded from bytes or from a list of
    /// lines, and that null is what skips the side-file lookups in LerFilme.
    /// </summary>
    public string Pasta;

    /// <summary>
    /// Folder name, or "trecho" when there is no folder; CarregarTrecho and CarregarLinhas
    /// overwrite it with the label they receive.
    /// </summary>
    public string Id;
    /// <summary>
    /// Taken from the header's mapId when present, otherwise derived from Mapa through MapIdDoTipo.
    /// Outside files must end with a value from 0 to MAPA_MAXIMO.
    /// </summary>
    public int MapId;

    /// <summary>
    /// Set by LerLegado and by a clip's "pe" flag. It makes FiltrarKillsQueNaoMataram ignore the
    /// F_MORTO bit, so in legacy data only absence from the frames keeps a kill.
    /// </summary>
    public bool Legado;
    public string Host;
    public bool EhTrecho;
    public string Origem;
    public string Titulo;

    /// <summary>
    /// Role names that PapelSeguro accepts as they are. Matching is case-insensitive on the trimmed
    /// text.
    /// </summary>
    private static readonly string[] PAPEIS_VIVOS = new[] { "Crewmate", "Impostor", "Scientist", "Engineer",
        "Shapeshifter", "Noisemaker", "Phantom", "Tracker", "Detective", "Viper", "Judge" };

    /// <summary>
    /// Number of colour, role and kill-position values that LerFilme changed while sanitizing an
    /// outside file; stays 0 for normal folder recordings.
    /// </summary>
    public int CamposCorrigidos;
    /// <summary>
    /// Optional sink for load warnings. An exception it throws is swallowed, so a failing handler
    /// cannot abort a load.
    /// </summary>
    public static Action<string> Aviso;

    /// <summary>
    /// Turns an untrusted role string into one that is displayable. Blank input gives "Impostor" or
    /// "Crewmate" according to imp. A trimmed case-insensitive match returns the canonical
    /// spelling, so " impostor" becomes "Impostor", while an exact match returns the input
    /// unchanged. Ghost roles fall back to the living side, and text that starts with a digit or a
    /// sign, or that contains a comma, falls back too. For example "3" with imp false gives
    /// "Crewmate". Any other unknown name is kept.
    /// </summary>
    private static string PapelSeguro(string papel, bool imp)
    {
        string reserva = imp ? "Impostor" : "Crewmate";
        if (string.IsNullOrWhiteSpace(papel)) return reserva;
        string s = papel.Trim();
        foreach (string v in PAPEIS_VIVOS)
            if (string.Equals(v, s, StringComparison.OrdinalIgnoreCase))
                return string.Equals(v, papel, StringComparison.Ordinal) ? papel : v;
        if (string.Equals(s, "CrewmateGhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "ImpostorGhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, "GuardianAngel", StringComparison.OrdinalIgnoreCase)) return reserva;
        // s is non-empty here, because whitespace-only input has already returned above.
        char c = s[0];
        if (char.IsDigit(c) || c == '-' || c == '+' || s.IndexOf(',') >= 0) return reserva;
        return papel;
    }

    /// <summary>
    /// True when the camera track was not recorded by hand: either a baked clip camera or the
    /// single keyframe that CriarReservaDaDirecao builds.
    /// </summary>
    public bool CameraSintetica;

    /// <summary>
    /// Read from a clip's "cameraAssada". LerFilme clears it unless both CameraDirigida and Camera
    /// have entries.
    /// </summary>
    public bool CameraAssada;

    public bool PosicaoDoPe;
    /// <summary>
    /// Raw option bytes decoded from the header's base64. The text is limited to 65536 characters,
    /// and invalid base64 leaves this null.
    /// </summary>
    public byte[] OpcoesBytes;
    public string Mapa = "Ship";
    /// <summary>
    /// Player id of the recording player; -1 when unknown.
    /// </summary>
    public int Eu = -1;
    /// <summary>
    /// Both default to true. A clip turns them off only with an explicit JSON false, so a missing
    /// or non-boolean value keeps them on.
    /// </summary>
    public bool NomesVermelhos = true;
    public bool Travado = true;
    /// <summary>
    /// Clip cut ranges as [start, end] with end greater than start, at most 64, then passed through
    /// Trecho.NormalizarCortes.
    /// </summary>
    public readonly List<float[]> Cortes = new List<float[]>();
    /// <summary>
    /// Camera keyframes of 8 floats: time, follow flag (0 or 1), x, y, zoom, followed id, a further
    /// id, and hud flag. The x and y values are clamped to ±500, zoom to the ZOOM range, and both
    /// ids to -1 through 254. The list is kept sorted by time.
    /// </summary>
    public readonly List<float[]> Camera = new List<float[]>();
    public readonly List<ChaveDeCamera> CameraDirigida = new List<ChaveDeCamera>();
    /// <summary>
    /// Numeric match options from the header. Read them through Opcao, which treats values at or
    /// below 0.01 as unset.
    /// </summary>
    public readonly Dictionary<string, float> Opcoes = new Dictionary<string, float>();

    /// <summary>
    /// Sorted by id, so iterating it is always in ascending player id order (LerLegado relies on
    /// this when picking Eu).
    /// </summary>
    public readonly SortedDictionary<int, Pessoa> Gente = new SortedDictionary<int, Pessoa>();

    /// <summary>
    /// Frame times in ascending order. X and Y hold the position and F the flags, each indexed
    /// [frame, Coluna[id]]; Alvo holds a per-cell id, -1 when none.
    /// </summary>
    public float[] T = new float[0];
    public float[,] X, Y;
    public byte[,] F;
    public short[,] Alvo;
    /// <summary>
    /// Player id to column in X/Y/F/Alvo. Columns follow the order in which ids first appear in the
    /// frames.
    /// </summary>
    public readonly Dictionary<int, int> Coluna = new Dictionary<int, int>();

    /// <summary>
    /// Marks a cell where the player is not in that frame. Montar masks input flags with 127, so a
    /// real flag byte can never equal it.
    /// </summary>
    public const byte AUSENTE = 255;
    /// <summary>
    /// Bit flags stored in F. LerLegado only ever sets F_DUTO.
    /// </summary>
    public const int F_VIRADO = 1;
    public const int F_DUTO = 2;
    public const int F_MORTO = 4;
    public const int F_INVISIVEL = 8;
    public const int F_TRANSFORMADO = 16;

    /// <summary>
    /// Kills, shapeshifts, meeting start and end, votes, ejections and chat, all sorted by T in
    /// Ordenar. ReuniaoEm, FimDaReuniao and NaReuniaoPelosAtos depend on that order.
    /// </summary>
    public readonly List<Ato> Atos = new List<Ato>();
    /// <summary>
    /// Snapshots in time order: each entry is the complete set of closed door ids, or of active
    /// systems, from that time on.
    /// </summary>
    public readonly List<KeyValuePair<float, int[]>> Portas = new List<KeyValuePair<float, int[]>>();
    public readonly List<KeyValuePair<float, string[]>> Sistemas = new List<KeyValuePair<float, string[]>>();
    /// <summary>
    /// Entries of [time, kill cooldown, ability cooldown], using -1 for a value that was missing.
    /// </summary>
    public readonly List<float[]> EuRecargas = new List<float[]>();

    public readonly List<Ato> Sabotagens = new List<Ato>();
    /// <summary>
    /// True when any sabotage record carried "fonte"; FiltrarAutoresDeSabotagem then trusts the
    /// recorded authors as they are.
    /// </summary>
    public bool SabotagemComFonte;
    public string Rede;
    public string Modo;
    public bool Terminou;
    public ResultadoDaPartida Resultado;
    public int Versao = 1;

    public string Servidor;
    public bool AoVivo;

    /// <summary>
    /// Vote results in time order. VotacaoDa pairs them with meetings by time window.
    /// </summary>
    public readonly List<Votacao> Votacoes = new List<Votacao>();
    /// <summary>
    /// Task completions: A is the player, B the task id and Texto the task type.
    /// </summary>
    public readonly List<Ato> TarefasFeitas = new List<Ato>();
    /// <summary>
    /// Per player, a time series of task-list snapshots. Each snapshot holds entries of [task id,
    /// index into TiposDeTarefa, done 0 or 1].
    /// </summary>
    public readonly Dictionary<int, List<KeyValuePair<float, int[][]>>> Tarefas = new Dictionary<int, List<KeyValuePair<float, int[][]>>>();
    public readonly List<string> TiposDeTarefa = new List<string>();
    /// <summary>
    /// Vent events: A is the player, B the vent (-1 when out of range) and Flag means entering. A
    /// move also has Texto "mover" and the source vent in X.
    /// </summary>
    public readonly List<Ato> Dutos = new List<Ato>();
    /// <summary>
    /// Ability uses, with Texto of the form "role:action". AnjoDoEscudo looks for the GuardianAngel
    /// actions here.
    /// </summary>
    public readonly List<Ato> Habilidades = new List<Ato>();
    public readonly List<Ato> KillsBloqueadas = new List<Ato>();
    public readonly List<Ato> Assombros = new List<Ato>();
    /// <summary>
    /// Rebuilt by MontarEscudos from KillsBloqueadas after sorting.
    /// </summary>
    public readonly List<EscudoReal> Escudos = new List<EscudoReal>();
    public readonly List<Ato> Marcadores = new List<Ato>();
    public readonly List<Tela> Telas = new List<Tela>();
    /// <summary>
    /// Entries of [time, x, y], with x and y between 0 and 1, sorted by time so that CursorEm can
    /// binary search.
    /// </summary>
    public readonly List<float[]> Cursor = new List<float[]>();

    /// <summary>
    /// Task completions grouped by player in time order. Ordenar builds it, and TarefasDaTripulacao
    /// reads it to avoid scanning every completion.
    /// </summary>
    private Dictionary<int, List<Ato>> _feitasPorJogador = new Dictionary<int, List<Ato>>();

    /// <summary>
    /// Returns the target that the ghost fantasma is haunting at time t, or -1. It walks Assombros
    /// in list order, stops at the first record later than t, and keeps the B of the last record
    /// for that ghost. A record with target -1 therefore ends a haunt.
    /// </summary>
    public int AssombrandoEm(int fantasma, float t)
    {
        int quem = -1;
        for (int i = 0; i < Assombros.Count; i++)
        {
            Ato a = Assombros[i];
            if (a.T > t) break;
            if (a.A == fantasma) quem = a.B;
        }
        return quem;
    }

    /// <summary>
    /// Returns the latest task-list snapshot at or before t. It returns null when the player has no
    /// series or when t comes before the first snapshot.
    /// </summary>
    public int[][] TarefasEm(int jogador, float t)
    {
        if (!Tarefas.TryGetValue(jogador, out List<KeyValuePair<float, int[][]>> serie)) return null;
        int[][] r = null;
        foreach (var kv in serie)
        {
            if (kv.Key > t) break;
            r = kv.Value;
        }
        return r;
    }

    /// <summary>
    /// Latest screen record at or before t, or null; Telas is sorted before this is used.
    /// </summary>
    public Tela TelaEm(float t)
    {
        Tela r = null;
        foreach (Tela x in Telas) { if (x.T > t) break; r = x; }
        return r;
    }

    /// <summary>
    /// Binary search for the last cursor sample with time at or before t. With sample times 1, 2
    /// and 3 and t = 2.5, ate ends at index 1; with t = 0.5 the result is null.
    /// </summary>
    public float[] CursorEm(float t)
    {
        int lo = 0, hi = Cursor.Count - 1, ate = -1;
        while (lo <= hi) { int m = (lo + hi) >> 1; if (Cursor[m][0] <= t) { ate = m; lo = m + 1; } else hi = m - 1; }
        return ate < 0 ? null : Cursor[ate];
    }

    /// <summary>
    /// Finds the vote result for a meeting: the first Votacao timed between the meeting's start and
    /// 0.5 s after its end. The slack allows for a result logged just after the meeting-off event.
    /// </summary>
    public Votacao VotacaoDa(Ato inicio)
    {
        if (inicio == null) return null;
        float fim = FimDaReuniao(inicio);
        foreach (Votacao v in Votacoes)
            if (v.T >= inicio.T && v.T <= fim + 0.5f) return v;
        return null;
    }

    /// <summary>
    /// Time of the last frame, or 0 when there are no frames; FimDaReuniao uses it as the end of a
    /// meeting that never closes.
    /// </summary>
    public float Duracao => T.Length > 0 ? T[T.Length - 1] : 0f;

    public float Opcao(string nome, float padrao)
    {
        return Opcoes.TryGetValue(nome, out float v) && v > 0.01f ? v : padrao;
    }

    /// <summary>
    /// Index of the last frame with time at or before t, clamped to the first and last frames, or
    /// -1 when there are no frames. The rounded-up midpoint keeps the loop from stalling once lo
    /// and hi are adjacent. For T = [0, 0.1, 0.2] and t = 0.15, the first pass sets lo to 1, the
    /// next sets hi to 1, and the result is 1.
    /// </summary>
    public int Quadro(float t)
    {
        int lo = 0, hi = T.Length - 1;
        if (hi < 0) return -1;
        if (t <= T[0]) return 0;
        if (t >= T[hi]) return hi;
        while (lo < hi)
        {
            int m = (lo + hi + 1) >> 1;
            if (T[m] <= t) lo = m; else hi = m - 1;
        }
        return lo;
    }

    public static string NomeDoMapa(int mapId)
    {
        switch (mapId)
        {
            case 0: return "Skeld";
            case 1: return "Mira HQ";
            case 2: return "Polus";
            case 3: return "dlekS";
            case 4: return "Airship";
            case 5: return "Fungle";
            default: return "?";
        }
    }

    /// <summary>
    /// Maps the header's map type name to a map id; any name not listed, including the default
    /// "Ship", gives 0.
    /// </summary>
    public static int MapIdDoTipo(string tipo)
    {
        switch (tipo)
        {
            case "Hq": return 1;
            case "Pb": return 2;
            case "Airship": return 4;
            case "Fungle": return 5;
            default: return 0;
        }
    }

    /// <summary>
    /// Chooses the reader. A ".belreren" path is read as gzip with clip rules, and its folder is
    /// used only as Pasta. A folder with filme.ndjson uses the current format, and the
    /// MARCA_IMPORTADA file marks it as coming from outside so it gets caps and sanitizing.
    /// Anything else falls back to the legacy pair of files.
    /// </summary>
    public static Gravacao Carregar(string pasta)
    {
        if (File.Exists(pasta) && pasta.EndsWith(".belreren", StringComparison.OrdinalIgnoreCase))
            return LerFilme(Path.GetDirectoryName(pasta), LinhasGzip(File.ReadAllBytes(pasta)), true);
        string fi = Path.Combine(pasta, "filme.ndjson");
        if (File.Exists(fi)) return LerFilme(pasta, Linhas(fi), false, File.Exists(Path.Combine(pasta, MARCA_IMPORTADA)));
        return LerLegado(pasta);
    }

    public const string MARCA_IMPORTADA = "importada.json";

    public const string ORIGEM_BELREREN_BR = "belreren-br";

    /// <summary>
    /// Cap on decompressed bytes that LimiteStream lets a gzip clip produce before it throws.
    /// </summary>
    public const int MAXIMO_DESCOMPACTADO = 20 * 1024 * 1024;

    /// <summary>
    /// Caps applied to clips and outside files: distinct players, position frames and counted
    /// events.
    /// </summary>
    public const int MAXIMO_GENTE_TRECHO = 150;
    public const int MAXIMO_QUADROS_TRECHO = 36000;
    public const int MAXIMO_ATOS_TRECHO = 20000;

    /// <summary>
    /// Zoom range that camera keyframes are clamped into, both when read and when the fallback
    /// keyframe is built.
    /// </summary>
    public const float ZOOM_MIN = 2.2f;
    public const float ZOOM_MAX = 24f;

    public const int MAPA_MAXIMO = 5;
    public const int COR_MAXIMA = 17;

    /// <summary>
    /// Loads a clip from gzip bytes with full clip rules. The null folder means no side files are
    /// consulted.
    /// </summary>
    public static Gravacao CarregarTrecho(byte[] gzip, string rotulo)
    {
        var g = LerFilme(null, LinhasGzip(gzip), true);
        g.Id = rotulo;
        return g;
    }

    /// <summary>
    /// Loads from lines already in memory as an outside file. Caps and text cleaning apply, but
    /// players are not restricted to a permitted set.
    /// </summary>
    public static Gravacao CarregarLinhas(IEnumerable<string> linhas, string id)
    {
        var g = LerFilme(null, linhas, false, true);
        g.Id = id;
        return g;
    }

    /// <summary>
    /// Lazy line iterator: decompression happens while LerFilme enumerates. LimiteStream's
    /// exception therefore surfaces inside that loop and is not caught there, so it ends the load.
    /// The streams are disposed when enumeration ends.
    /// </summary>
    private static IEnumerable<string> LinhasGzip(byte[] dados)
    {
        using (var ms = new MemoryStream(dados))
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
        using (var limite = new LimiteStream(gz, MAXIMO_DESCOMPACTADO))
        using (var sr = new StreamReader(limite))
        {
            string l;
            while ((l = sr.ReadLine()) != null) yield return l;
        }
    }

    private static IEnumerable<string> Linhas(string arquivo)
    {
        // The share flags let a file be read while another process is still writing it or deletes
        // it.
        using (var fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs))
        {
            string l;
            while ((l = sr.ReadLine()) != null) yield return l;
        }
    }

    /// <summary>
    /// Missing or non-number properties give padrao instead of throwing.
    /// </summary>
    private static float Num(JsonElement r, string nome, float padrao = 0f)
    {
        if (!r.TryGetProperty(nome, out JsonElement v)) return padrao;
        return v.ValueKind == JsonValueKind.Number ? v.GetSingle() : padrao;
    }

    /// <summary>
    /// Reads the number as a double and rounds it with Math.Round's default to-even rule, so 2.5
    /// gives 2 and 3.5 gives 4. A missing or non-number property gives padrao.
    /// </summary>
    private static int Int(JsonElement r, string nome, int padrao = -1)
    {
        if (!r.TryGetProperty(nome, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return padrao;
        return (int)Math.Round(v.GetDouble());
    }

    private static string Str(JsonElement r, string nome)
    {
        if (!r.TryGetProperty(nome, out JsonElement v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    /// <summary>
    /// Only a JSON true counts; false, missing, strings and numbers all give false.
    /// </summary>
    private static bool Bool(JsonElement r, string nome)
    {
        return r.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Reads the current NDJSON format. Lines without "e" are position frames; "cursor" lines are
    /// samples; every other "e" is routed by the switch. After the loop it consults side files for
    /// folder recordings, sanitizes clips and outside files, and builds the frame grid. It then
    /// sorts everything and derives in-meeting chat where needed.
    /// </summary>
    private static Gravacao LerFilme(string pasta, IEnumerable<string> linhas, bool trecho, bool deFora = false)
    {
        // fora turns on the event cap and text cleaning for both clips and outside files. The
        // permitted-player set applies to clips only.
        bool fora = trecho || deFora;
        var g = new Gravacao { Pasta = pasta, Id = pasta != null ? Path.GetFileName(pasta) : "trecho" };
        var quadros = new List<QuadroCru>(8192);
        var ids = new List<int>();
        // Clip-only set of player ids that may appear. It fills from the first frames and from
        // "gente" records until MAXIMO_GENTE_TRECHO is reached.
        var permitidos = trecho ? new HashSet<int>() : null;
        // Accepts ids 0 to 254 that are also permitted in a clip. Because permitidos grows as
        // lines are read, an event naming a player before that player's first frame or gente entry
        // can be rejected.
        Func<int, bool> Aceito = id => id >= 0 && id <= 254 && (permitidos == null || permitidos.Contains(id));
        // Once a "gente" record has been read, clip frames can no longer add new players.
        bool gente = false;
        int limiteAtos = fora ? MAXIMO_ATOS_TRECHO : int.MaxValue;
        int contaAtos = 0;
        bool sabotagemFilme = false;
        bool houveReuniaoDeVerdade = false;
        // Task label to index in TiposDeTarefa, so that repeated labels share one family.
        var familias = new Dictionary<string, int>();
        foreach (string l in linhas)
        {
            // Lines too short to be a JSON object, lines that do not parse and non-object roots
            // are skipped silently.
            if (l.Length < 4) continue;
            JsonDocument d;
            try { d = JsonDocument.Parse(l); } catch { continue; }
            using (d)
            {
                JsonElement r = d.RootElement;
                if (r.ValueKind != JsonValueKind.Object) continue;
                float t = Num(r, "t");
                string e = Str(r, "e");
                if (e == null)
                {
                    if (!r.TryGetProperty("q", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array) continue;
                    // Frames beyond the cap are parsed but dropped, so later events still load.
                    if (fora && quadros.Count >= MAXIMO_QUADROS_TRECHO) continue;
                    var ent = new List<int[]>(Math.Min(arr.GetArrayLength(), 255));
                    foreach (JsonElement pt in arr.EnumerateArray())
                    {
                        if (pt.ValueKind != JsonValueKind.Array) continue;
                        // Defaults for a point: id -1 (rejected below), position and flags 0,
                        // target -1. Elements past the fifth are ignored.
                        int[] v = { -1, 0, 0, 0, -1 };
                        int k = 0;
                        foreach (JsonElement x in pt.EnumerateArray()) { if (k < 5) v[k] = x.GetInt32(); k++; }
                        if (v[0] < 0 || v[0] > 254) continue;
                        if (trecho)
                        {
                            // In a clip, a frame stops taking entries once it holds more than
                            // MAXIMO_GENTE_TRECHO.
                            if (ent.Count > MAXIMO_GENTE_TRECHO) break;
                            if (!permitidos.Contains(v[0]))
                            {
                                if (gente || permitidos.Count >= MAXIMO_GENTE_TRECHO) continue;
                                permitidos.Add(v[0]);
                            }
                        }
                        ent.Add(v);
                        // ids keeps the first-appearance order, which becomes the column order in
                        // Montar.
                        if (!ids.Contains(v[0])) ids.Add(v[0]);
                    }
                    quadros.Add(new QuadroCru { T = t, Q = ent });
                    continue;
                }
                if (e == "cursor")
                {
                    if (trecho && g.Cursor.Count >= MAXIMO_QUADROS_TRECHO) continue;
                    float ux = Num(r, "x", -1f), uy = Num(r, "y", -1f);
                    // Samples with negative coordinates, missing coordinates (default -1) or a
                    // non-finite time are dropped. Coordinates are capped at 1 only from above.
                    if (ux < 0 || uy < 0 || !float.IsFinite(t)) continue;
                    g.Cursor.Add(new float[] { t, Math.Min(1f, ux), Math.Min(1f, uy) });
                    continue;
                }
                // Every line except trecho, cabecalho and gente counts toward the cap, including
                // unknown event names. The short-circuit means the three header kinds never bump
                // the counter.
                if (e != "trecho" && e != "cabecalho" && e != "gente" && ++contaAtos > limiteAtos) continue;
                switch (e)
                {
                    case "trecho":
                        g.EhTrecho = true;
                        g.Origem = Str(r, "origem");
                        g.Titulo = Str(r, "titulo");
                        // Any value other than an explicit false keeps the option on.
                        g.NomesVermelhos = !r.TryGetProperty("nomesVermelhos", out JsonElement nv) || nv.ValueKind != JsonValueKind.False;
                        g.Travado = !r.TryGetProperty("travado", out JsonElement tr) || tr.ValueKind != JsonValueKind.False;
                        // A "pe" clip also becomes Legado, which changes how kills are filtered
                        // later.
                        if (Bool(r, "pe")) { g.PosicaoDoPe = true; g.Legado = true; }
                        g.CameraAssada = Bool(r, "cameraAssada");
                        if (r.TryGetProperty("cortes", out JsonElement cs) && cs.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement c in cs.EnumerateArray())
                            {
                                if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() < 2) continue;
                                if (c[0].ValueKind != JsonValueKind.Number || c[1].ValueKind != JsonValueKind.Number) continue;
                                if (!c[0].TryGetSingle(out float ci) || !c[1].TryGetSingle(out float co)) continue;
                                // Empty or reversed ranges are dropped, and at most 64 are kept.
                                if (co <= ci || g.Cortes.Count >= 64) continue;
                                g.Cortes.Add(new float[] { ci, co });
                            }
                        if (r.TryGetProperty("camera", out JsonElement cam) && cam.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement c in cam.EnumerateArray())
                            {
                                // A keyframe needs at least 7 elements; an eighth, when missing,
                                // stays 0. Non-numeric elements become 0.
                                if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() < 7 || g.Camera.Count > MAXIMO_ATOS_TRECHO) continue;
                                var v = new float[8];
                                int n = Math.Min(8, c.GetArrayLength());
                                for (int k = 0; k < n; k++) v[k] = c[k].ValueKind == JsonValueKind.Number && c[k].TryGetSingle(out float s) ? s : 0f;
                                // The two flag slots are snapped to exactly 0 or 1, so later code
                                // can compare them directly.
                                v[7] = v[7] >= 0.5f ? 1f : 0f;
                                v[1] = v[1] >= 0.5f ? 1f : 0f;
                                v[2] = Math.Clamp(v[2], -500f, 500f);
                                v[3] = Math.Clamp(v[3], -500f, 500f);
                                v[4] = Math.Clamp(v[4], ZOOM_MIN, ZOOM_MAX);
                                v[5] = Math.Clamp(v[5], -1f, 254f);
                                v[6] = Math.Clamp(v[6], -1f, 254f);
                                g.Camera.Add(v);
                            }
                        // Directed-camera keys are read by Direcao.Ler into CameraDirigida, with
                        // 254 passed as its last argument.
                        if (!r.TryGetProperty("diretor", out JsonElement dr) || dr.ValueKind != JsonValueKind.Array) break;
                        Direcao.Ler(dr, g.CameraDirigida, 254);
                        break;
                    case "cabecalho":
                        // A header without a map name keeps "Ship", which MapIdDoTipo turns into 0
                        // when there is no mapId.
                        g.Mapa = Str(r, "mapa") ?? "Ship";
                        g.MapId = Int(r, "mapId", -1);
                        if (g.MapId < 0) g.MapId = MapIdDoTipo(g.Mapa);
                        g.Eu = Int(r, "eu", -1);
                        g.Host = Str(r, "host") ?? g.Host;
                        // A missing or smaller version becomes 1.
                        g.Versao = Math.Max(1, Int(r, "v", 1));
                        g.Rede = Str(r, "rede") ?? g.Rede;
                        g.Modo = Str(r, "modo") ?? g.Modo;
                        // Servidor is set only once and only for that exact origin string.
                        if (g.Servidor == null && string.Equals(Str(r, "origem"), ORIGEM_BELREREN_BR, StringComparison.Ordinal))
                            g.Servidor = ORIGEM_BELREREN_BR;
                        string b64 = Str(r, "opcoesBytes");
                        if (!string.IsNullOrEmpty(b64) && b64.Length <= 65536)
                            try { g.OpcoesBytes = Convert.FromBase64String(b64); } catch { g.OpcoesBytes = null; }
                        if (!r.TryGetProperty("opcoes", out JsonElement op) || op.ValueKind != JsonValueKind.Object) break;
                        // Only numeric options are stored; a repeated name keeps the last value.
                        foreach (JsonProperty p in op.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.Number) g.Opcoes[p.Name] = p.Value.GetSingle();
                        break;
                    // Player list. In a clip, an over-cap id is still admitted when it equals Eu,
                    // which works only when the header came earlier in the file.
                    case "gente":
                        if (!r.TryGetProperty("p", out JsonElement ps) || ps.ValueKind != JsonValueKind.Array) break;
                        foreach (JsonElement pe in ps.EnumerateArray())
                        {
                            if (pe.ValueKind != JsonValueKind.Object) continue;
                            int id = Int(pe, "i");
                            if (id < 0 || id > 254) continue;
                            if (trecho && !permitidos.Contains(id))
                            {
                                if (permitidos.Count >= MAXIMO_GENTE_TRECHO && id != g.Eu) continue;
                                permitidos.Add(id);
                            }
                            // Repeated records for the same id update one Pessoa. Name, colour and
                            // level keep earlier values when missing, while cosmetic fields reset
                            // to "".
                            if (!g.Gente.TryGetValue(id, out Pessoa p)) g.Gente[id] = p = new Pessoa { Id = id };
                            p.Nome = Str(pe, "nome") ?? p.Nome;
                            p.Cor = Int(pe, "cor", p.Cor);
                            p.Chapeu = Str(pe, "chapeu") ?? "";
                            p.Pele = Str(pe, "pele") ?? "";
                            p.Visor = Str(pe, "visor") ?? "";
                            p.Pet = Str(pe, "pet") ?? "";
                            p.Placa = Str(pe, "placa") ?? "";
                            p.Nivel = Int(pe, "nivel", p.Nivel);
                            string papCru = Str(pe, "papel");
                            // Ghost, "?" or empty roles do not overwrite, so a record sent after a
                            // death keeps the living role and impostor flag.
                            if (!PapelDeFantasma(papCru))
                            {
                                p.Papel = papCru;
                                p.Imp = Bool(pe, "imp");
                            }
                        }
                        gente = true;
                        break;
                    case "kill":
                        // a is the killer and v the victim. TemXY marks the position for clamping
                        // in the outside-file pass.
                        g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Kill, A = Int(r, "a", -1), B = Int(r, "v", -1),
                            X = Num(r, "x"), Y = Num(r, "y"), TemXY = true, Texto = SalaLimpa(Str(r, "sala")) });
                        break;
                    case "metamorfo":
                        g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Metamorfo, A = Int(r, "i", -1), B = Int(r, "alvo", -1) });
                        break;
                    case "reuniao":
                        bool on = Bool(r, "on");
                        // Only a meeting start carries the reported body, and a body that is not
                        // accepted becomes -1.
                        int corpo = on ? Int(r, "corpo", -1) : -1;
                        if (corpo != -1 && !Aceito(corpo)) corpo = -1;
                        g.Atos.Add(new Ato { T = t, Tipo = on ? TipoAto.ReuniaoOn : TipoAto.ReuniaoOff, A = Int(r, "quem", -1),
                            B = corpo, Flag = on && Bool(r, "emergencia") });
                        break;
                    case "voto":
                        g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Voto, A = Int(r, "i", -1), B = Int(r, "em", -1) });
                        break;
                    case "ejetado":
                        g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Ejetado, A = Int(r, "i", -1) });
                        break;
                    case "fala":
                        // The chat line knows its meeting state only if "reuniao" is a boolean.
                        // Seeing any such line switches off the later derivation in
                        // NaReuniaoPelosAtos, unless PosicaoDoPe is set.
                        bool naVotacao = r.TryGetProperty("reuniao", out JsonElement nvv) &&
                            (nvv.ValueKind == JsonValueKind.True || nvv.ValueKind == JsonValueKind.False);
                        if (naVotacao) houveReuniaoDeVerdade = true;
                        g.Atos.Add(new Ato
                        {
                            T = t, Tipo = TipoAto.Fala, A = Int(r, "i", -1), Texto = Str(r, "texto"),
                            Flag = Bool(r, "morto"), NaReuniao = naVotacao && nvv.ValueKind == JsonValueKind.True
                        });
                        break;
                    case "votacao":
                        var sv = new Votacao { T = t, Ejetado = Int(r, "ejetado", -1), Empate = Bool(r, "empate"), Fonte = Str(r, "fonte") };
                        if (sv.Ejetado != -1 && !Aceito(sv.Ejetado)) sv.Ejetado = -1;
                        // SabeAnulacao separates "not annulled" from "not recorded"; only a
                        // boolean sets it.
                        if (r.TryGetProperty("anulada", out JsonElement an))
                        {
                            if (an.ValueKind == JsonValueKind.True || an.ValueKind == JsonValueKind.False)
                            {
                                sv.SabeAnulacao = true;
                                sv.Anulada = an.ValueKind == JsonValueKind.True;
                            }
                        }
                        if (r.TryGetProperty("estados", out JsonElement es) && es.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement po in es.EnumerateArray())
                            {
                                if (po.ValueKind != JsonValueKind.Array || po.GetArrayLength() < 2) continue;
                                // At most 255 entries of [player, value], with the value kept
                                // between 0 and 255.
                                if (sv.Estados.Count > 254) break;
                                if (po[0].ValueKind != JsonValueKind.Number || po[1].ValueKind != JsonValueKind.Number) continue;
                                if (!po[0].TryGetInt32(out int pj) || !po[1].TryGetInt32(out int pv)) continue;
                                if (!Aceito(pj) || pv < 0 || pv > 255) continue;
                                sv.Estados.Add(new[] { pj, pv });
                            }
                        if (fora) sv.Fonte = SemTag(sv.Fonte, 16);
                        g.Votacoes.Add(sv);
                        break;
                    // Task-list snapshot for one player. It holds up to 64 entries, each needing
                    // an id that fits in an int, a label (non-strings become "?") and a done flag
                    // that counts only when it is a non-zero integer.
                    case "tarefas":
                        int jt = Int(r, "i", -1);
                        if (!Aceito(jt) || !r.TryGetProperty("lista", out JsonElement lt) || lt.ValueKind != JsonValueKind.Array) break;
                        var pares = new List<int[]>();
                        foreach (JsonElement p in lt.EnumerateArray())
                        {
                            if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 3 || pares.Count >= 64) continue;
                            if (p[0].ValueKind != JsonValueKind.Number || !p[0].TryGetInt64(out long id) || id < 0 || id > 2147483647L) continue;
                            string rotulo = p[1].ValueKind != JsonValueKind.String ? "?" : p[1].GetString();
                            if (fora) rotulo = SemTag(rotulo, 40);
                            if (!familias.TryGetValue(rotulo ?? "?", out int fam))
                            {
                                // In outside data, an entry whose label would be a new family past
                                // 256 is dropped; entries with known labels still go in.
                                if (fora && g.TiposDeTarefa.Count >= 256) continue;
                                fam = g.TiposDeTarefa.Count;
                                g.TiposDeTarefa.Add(rotulo ?? "?");
                                familias[rotulo ?? "?"] = fam;
                            }
                            int fim = p[2].ValueKind == JsonValueKind.Number && p[2].TryGetInt32(out int fm) && fm != 0 ? 1 : 0;
                            pares.Add(new[] { (int)id, fam, fim });
                        }
                        if (!g.Tarefas.TryGetValue(jt, out List<KeyValuePair<float, int[][]>> serie)) g.Tarefas[jt] = serie = new List<KeyValuePair<float, int[][]>>();
                        serie.Add(new KeyValuePair<float, int[][]>(t, pares.ToArray()));
                        break;
                    case "tarefa":
                        int ji = Int(r, "i", -1);
                        long tid = -1;
                        // Completion records need an accepted player and a task id from 0 to
                        // int.MaxValue, read as Int64 so that larger values are refused instead of
                        // wrapped.
                        if (!r.TryGetProperty("tarefa", out JsonElement ti) || ti.ValueKind != JsonValueKind.Number ||
                            !ti.TryGetInt64(out tid) || !Aceito(ji) || tid < 0 || tid > 2147483647L) break;
                        string tp = Str(r, "tipo");
                        g.TarefasFeitas.Add(new Ato { T = t, A = ji, B = (int)tid, Texto = fora ? SemTag(tp, 40) : tp });
                        break;
                    case "duto":
                        int dj = Int(r, "i", -1);
                        if (!Aceito(dj)) break;
                        int dd = Int(r, "duto", -1);
                        // Vent numbers outside -1 to 255 become -1.
                        if (dd < -1 || dd > 255) dd = -1;
                        var da = new Ato { T = t, A = dj, B = dd, Flag = Bool(r, "on") };
                        // Only an entering record with a valid "de" becomes a move, storing the
                        // source vent in X.
                        if (da.Flag && r.TryGetProperty("de", out JsonElement dep) && dep.ValueKind == JsonValueKind.Number
                            && dep.TryGetInt32(out int der) && der >= 0 && der <= 255) { da.Texto = "mover"; da.X = der; }
                        g.Dutos.Add(da);
                        break;
                    case "assombra":
                        int si = Int(r, "i", -1);
                        if (!Aceito(si)) break;
                        int sa = Int(r, "alvo", -1);
                        if (sa != -1 && !Aceito(sa)) sa = -1;
                        g.Assombros.Add(new Ato { T = t, A = si, B = sa });
                        break;
                    case "habilidade":
                        int hi = Int(r, "i", -1);
                        if (!Aceito(hi)) break;
                        int ha = Int(r, "alvo", -1);
                        if (ha != -1 && !Aceito(ha)) ha = -1;
                        string papel = Str(r, "papel") ?? "?";
                        string acao = Str(r, "acao") ?? "?";
                        // Stored as "role:action", for example "GuardianAngel:proteger", which is
                        // the form AnjoDoEscudo compares against.
                        string tipo = papel + ":" + acao;
                        g.Habilidades.Add(new Ato { T = t, A = hi, B = ha, Texto = fora ? SemTag(tipo, 60) : tipo });
                        break;
                    case "kill-bloqueada":
                        int ka = Int(r, "a", -1), kv = Int(r, "v", -1);
                        // Both killer and victim must be accepted, or the blocked kill is dropped.
                        if (!Aceito(ka) || !Aceito(kv)) break;
                        string motivo = Str(r, "motivo");
                        g.KillsBloqueadas.Add(new Ato { T = t, A = ka, B = kv, Texto = fora ? SemTag(motivo, 16) : motivo });
                        break;
                    case "marcador":
                        int mi = Int(r, "i", -1);
                        if (mi != -1 && !Aceito(mi)) mi = -1;
                        string mn = Str(r, "nome"); if (string.IsNullOrEmpty(mn)) mn = "Marcador";
                        // Marker names are cleaned and trimmed to 40 characters even for the app's
                        // own recordings.
                        mn = SemTag(mn, 40);
                        g.Marcadores.Add(new Ato { T = t, A = mi, B = -1, Texto = mn });
                        break;
                    case "tela":
                        string oo = Str(r, "o") ?? "nada";
                        string tt = Str(r, "tipo");
                        if (fora) { oo = SemTag(oo, 16); tt = SemTag(tt, 60); }
                        int tarefa = Int(r, "tarefa", -1);
                        int telaW = Int(r, "w", 0), telaH = Int(r, "h", 0);
                        // Sizes outside 64 to 16384 reset both dimensions to 0 together.
                        if (telaW < 64 || telaW > 16384 || telaH < 64 || telaH > 16384) { telaW = 0; telaH = 0; }
                        g.Telas.Add(new Tela { T = t, O = oo, Tipo = tt, Tarefa = tarefa < -1 ? -1 : tarefa, Largura = telaW, Altura = telaH });
                        break;
                    case "fim":
                        g.Terminou = true;
                        break;
                    case "resultado":
                        var res = new ResultadoDaPartida { T = t, Motivo = Str(r, "motivo"), Eu = Bool(r, "eu") };
                        if (fora) res.Motivo = SemTag(res.Motivo, 40);
                        if (r.TryGetProperty("vencedores", out JsonElement ve) && ve.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement v in ve.EnumerateArray())
                            {
                                if (res.Vencedores.Count > MAXIMO_GENTE_TRECHO) break;
                                if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int id) || !Aceito(id)) continue;
                                if (!res.Vencedores.Contains(id)) res.Vencedores.Add(id);
                            }
                        // A result without a reason is discarded; a later valid result replaces an
                        // earlier one.
                        if (string.IsNullOrEmpty(res.Motivo)) break;
                        g.Resultado = res;
                        break;
                    case "portas":
                        var fec = new List<int>();
                        if (r.TryGetProperty("fechadas", out JsonElement pf) && pf.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement x in pf.EnumerateArray()) fec.Add(x.GetInt32());
                        g.Portas.Add(new KeyValuePair<float, int[]>(t, fec.ToArray()));
                        break;
                    case "sistemas":
                        var at = new List<string>();
                        if (r.TryGetProperty("ativos", out JsonElement ps2) && ps2.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement x in ps2.EnumerateArray()) at.Add(x.GetString());
                        g.Sistemas.Add(new KeyValuePair<float, string[]>(t, at.ToArray()));
                        break;
                    case "eu":
                        g.EuRecargas.Add(new float[] { t, Num(r, "kill", -1f), Num(r, "hab", -1f) });
                        break;
                    case "sabotagem":
                        // Seeing any sabotage line, even a rejected one, stops the fallback to
                        // eventos.ndjson below.
                        sabotagemFilme = true;
                        if (Str(r, "fonte") != null) g.SabotagemComFonte = true;
                        int sj = Int(r, "i", -1);
                        string ss = Str(r, "sistema");
                        if (!Aceito(sj) || string.IsNullOrEmpty(ss)) break;
                        g.Sabotagens.Add(new Ato { T = t, A = sj, Texto = ss });
                        break;
                }
            }
        }
        // Folder recordings without their own sabotage lines take sabotages from eventos.ndjson.
        // At that point Gente is complete, so names can be mapped to ids.
        if (!trecho && !sabotagemFilme && pasta != null)
            SabotagensDoEventos(g, Path.Combine(pasta, "eventos.ndjson"));
        if (!trecho && pasta != null) SalasDasKills(g, pasta);
        // Players seen only in frames get a placeholder name "jogador N" so that NomeDe and the
        // filters find them.
        foreach (int id in ids)
            if (!g.Gente.ContainsKey(id))
                g.Gente[id] = new Pessoa { Id = id, Nome = "jogador " + id };
        // Sanitizing pass for clips and outside files. It runs before Montar, so a bad map id
        // throws before any grid is built.
        if (trecho || g.EhTrecho || fora)
        {
            var limpos = Trecho.NormalizarCortes(g.Cortes);
            g.Cortes.Clear(); g.Cortes.AddRange(limpos);
            // Camera keyframes are sorted by time with the original index as a tie-break, so
            // keyframes at the same time keep their file order.
            var cristas = new List<KeyValuePair<int, float[]>>(g.Camera.Count);
            for (int z = 0; z < g.Camera.Count; z++) cristas.Add(new KeyValuePair<int, float[]>(z, g.Camera[z]));
            cristas.Sort((a, b) => { int c = a.Value[0].CompareTo(b.Value[0]); return c != 0 ? c : a.Key.CompareTo(b.Key); });
            g.Camera.Clear();
            foreach (var kv in cristas) g.Camera.Add(kv.Value);
            // In a clip, directed keys that follow a player who is not in Gente fall back to mode
            // 0 with no target.
            if (trecho)
                foreach (ChaveDeCamera ch in g.CameraDirigida)
                    if (ch != null && ch.Modo != 0 && !g.Gente.ContainsKey(ch.Alvo))
                    { ch.Modo = 0; ch.Alvo = -1; }
            if (g.CameraAssada && (g.CameraDirigida.Count == 0 || g.Camera.Count == 0)) g.CameraAssada = false;
            if (g.CameraAssada) g.CameraSintetica = true;
            // Must run after the sort and the CameraAssada check, because it only acts when Camera
            // is still empty.
            g.CriarReservaDaDirecao();
            foreach (Pessoa p in g.Gente.Values)
            {
                p.Nome = NomeSeguro(p.Nome, 32, false);
                p.Papel = SemTag(p.Papel, 40);
            }
            for (int si = 0; si < g.Sistemas.Count; si++)
            {
                string[] lista = g.Sistemas[si].Value;
                for (int zi = 0; zi < lista.Length; zi++) lista[zi] = SemTag(lista[zi], 40);
            }
            foreach (Ato s in g.Sabotagens) s.Texto = SemTag(s.Texto, 40);
            if (g.Titulo != null && g.Titulo.Length > 60) g.Titulo = g.Titulo.Substring(0, 60);
            // Throws for map ids outside 0 to MAPA_MAXIMO. For example, a header giving mapId 7
            // fails the whole load.
            if (g.MapId < 0 || g.MapId > MAPA_MAXIMO) throw new Exception("mapa desconhecido no arquivo (" + g.MapId + ")");
            int corrigidos = 0;
            const float LIM = 500f;
            foreach (Pessoa p in g.Gente.Values)
            {
                // Colours are clamped into 0 to COR_MAXIMA, so -3 becomes 0 and 40 becomes 17,
                // each counted once.
                if (p.Cor < 0 || p.Cor > COR_MAXIMA) { p.Cor = Math.Clamp(p.Cor, 0, COR_MAXIMA); corrigidos++; }
                string papel = PapelSeguro(p.Papel, p.Imp);
                if (papel != p.Papel) { p.Papel = papel; corrigidos++; }
            }
            foreach (Ato a in g.Atos)
            {
                if (!a.TemXY) continue;
                // Kill positions are clamped to ±500, and NaN becomes 0. Infinities clamp to the
                // limits.
                float ax = float.IsNaN(a.X) ? 0f : Math.Clamp(a.X, -LIM, LIM);
                float ay = float.IsNaN(a.Y) ? 0f : Math.Clamp(a.Y, -LIM, LIM);
                if (ax != a.X || ay != a.Y) { a.X = ax; a.Y = ay; corrigidos++; }
            }
            g.CamposCorrigidos = corrigidos;
            if (corrigidos > 0)
                try { Aviso?.Invoke("[replay] arquivo de fora: " + corrigidos + " campo(s) fora do intervalo corrigido(s) (cor/papel/posição de kill)"); } catch { }
        }
        // Frame coordinates here are integers in hundredths of a unit; the 0.01 scale turns them
        // back into floats.
        Montar(g, quadros, ids, 0.01f);
        Ordenar(g);
        // Derives in-meeting chat from the meeting events when the file never said it, or when it
        // is a foot-position recording.
        if (!houveReuniaoDeVerdade || g.PosicaoDoPe) NaReuniaoPelosAtos(g);
        return g;
    }

    /// <summary>
    /// Marks each chat line by whether it falls between a meeting start and end. It needs Atos
    /// already sorted, so it runs only after Ordenar.
    /// </summary>
    private static void NaReuniaoPelosAtos(Gravacao g)
    {
        bool dentro = false;
        foreach (Ato a in g.Atos)
        {
            if (a.Tipo == TipoAto.ReuniaoOn) dentro = true;
            else if (a.Tipo == TipoAto.ReuniaoOff) dentro = false;
            else if (a.Tipo == TipoAto.Fala) a.NaReuniao = dentro;
        }
    }

    /// <summary>
    /// Fills Sabotagens from the legacy event log by matching author names to ids. Names shared by
    /// two or more players are skipped rather than guessed. Errors on a single line or on the whole
    /// file are swallowed, so a bad log only loses sabotages.
    /// </summary>
    private static void SabotagensDoEventos(Gravacao g, string eventos)
    {
        try
        {
            if (!File.Exists(eventos)) return;
            var porNome = new Dictionary<string, int>();
            var repetidos = new HashSet<string>();
            foreach (Pessoa p in g.Gente.Values)
                if (!string.IsNullOrEmpty(p.Nome))
                {
                    if (porNome.ContainsKey(p.Nome)) repetidos.Add(p.Nome); else porNome[p.Nome] = p.Id;
                }
            foreach (string l in Linhas(eventos))
            {
                // A cheap substring test skips most lines before JSON parsing.
                if (l.IndexOf("sabotagem", StringComparison.Ordinal) < 0) continue;
                try
                {
                    using (JsonDocument d = JsonDocument.Parse(l))
                    {
                        JsonElement r = d.RootElement;
                        if (r.ValueKind != JsonValueKind.Object || Str(r, "e") != "sabotagem") continue;
                        if (Str(r, "fonte") != null) g.SabotagemComFonte = true;
                        string quem = Str(r, "quem");
                        string sis = Str(r, "sistema");
                        if (quem == null || string.IsNullOrEmpty(sis) || repetidos.Contains(quem)) continue;
                        if (!porNome.TryGetValue(quem, out int id)) continue;
                        g.Sabotagens.Add(new Ato { T = Num(r, "t", 0f), A = id, Texto = sis });
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Strips control characters, trims, escapes angle brackets and keeps at most 32 characters;
    /// returns null when nothing is left.
    /// </summary>
    private static string SalaLimpa(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s) if (!char.IsControl(c)) sb.Append(c);
        string l = SemTag(sb.ToString().Trim(), 32);
        return string.IsNullOrEmpty(l) ? null : l;
    }

    /// <summary>
    /// Fills in missing kill rooms from an event log. It uses the folder's own eventos.ndjson, or
    /// the one EventosDoOlho finds. It returns early when every kill already has a room, and
    /// swallows all errors.
    /// </summary>
    private static void SalasDasKills(Gravacao g, string pasta)
    {
        try
        {
            bool algum = false;
            foreach (Ato k in g.Atos) if (k.Tipo == TipoAto.Kill && k.Texto == null) { algum = true; break; }
            if (!algum) return;
            string eventos = Path.Combine(pasta, "eventos.ndjson");
            if (!File.Exists(eventos)) eventos = EventosDoOlho(Path.GetFileName(pasta));
            if (eventos == null || !File.Exists(eventos)) return;
            var salas = new List<KeyValuePair<float, KeyValuePair<string, string>>>();
            foreach (string l in Linhas(eventos))
            {
                // Only lines containing the quoted word kill are parsed.
                if (l.IndexOf("\"kill\"", StringComparison.Ordinal) < 0) continue;
                try
                {
                    using (JsonDocument d = JsonDocument.Parse(l))
                    {
                        JsonElement r = d.RootElement;
                        if (r.ValueKind != JsonValueKind.Object || Str(r, "e") != "kill") continue;
                        string sala = SalaLimpa(Str(r, "sala"));
                        if (sala == null) continue;
                        salas.Add(new KeyValuePair<float, KeyValuePair<string, string>>(Num(r, "t", 0f), new KeyValuePair<string, string>(Str(r, "vitima"), sala)));
                    }
                }
                catch { }
            }
            if (salas.Count == 0) return;
            foreach (Ato k in g.Atos)
            {
                if (k.Tipo != TipoAto.Kill || k.Texto != null) continue;
                // Victim name used to tell apart candidates from near-simultaneous kills.
                string nomeAlvo = NomeNoArquivo(g, k.B);
                string melhor = null;
                // Window of 0.05 s that shrinks as better candidates appear; an equal-distance
                // later candidate replaces the earlier one.
                float distance = 0.05f;
                foreach (var c in salas)
                {
                    float dt = Math.Abs(c.Key - k.T);
                    if (dt > distance) continue;
                    // A candidate naming a different victim is rejected unless it is within 1 ms.
                    // For a kill at 10.00, a different-victim entry at 10.03 is skipped and a
                    // same-victim entry at 10.04 is taken.
                    if (c.Value.Key != null && nomeAlvo != null && nomeAlvo != "?" && c.Value.Key != nomeAlvo && dt > 0.001f) continue;
                    distance = dt; melhor = c.Value.Value;
                }
                if (melhor != null) k.Texto = melhor;
            }
        }
        catch { }
    }

    private static string NomeNoArquivo(Gravacao g, int id)
    {
        return id >= 0 && g.Gente.TryGetValue(id, out Pessoa p) ? p.Nome : null;
    }

    /// <summary>
    /// Reads the recording folder's name as a timestamp. It then looks under Catalogo.PastaOlho for
    /// a folder named 0, -1, +1, -2, +2, -3 or +3 seconds away, in that order, that contains
    /// eventos.ndjson. It returns the first path found, or null.
    /// </summary>
    private static string EventosDoOlho(string nome)
    {
        try
        {
            if (string.IsNullOrEmpty(nome) || !DateTime.TryParseExact(nome, "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime quando)) return null;
            string olho = Catalogo.PastaOlho;
            foreach (int e in new[] { 0, -1, 1, -2, 2, -3, 3 })
            {
                string c = Path.Combine(olho, quando.AddSeconds(e).ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture), "eventos.ndjson");
                if (File.Exists(c)) return c;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Whole-tag whitelist: closing color, size and b; b; #RRGGBB and color=#RRGGBB; size from 0%
    /// to 100%; and space between -1em and 1em with up to three decimals. "&lt;size=50%&gt;"
    /// passes, "&lt;size=150%&gt;" does not.
    /// </summary>
    private static readonly Regex TagSegura = new Regex(
        "^<(/color|/size|/b|b|#[0-9A-Fa-f]{6}|color=#[0-9A-Fa-f]{6}|size=(100|[1-9]?[0-9])%|space=-?(0?\\.[0-9]{1,3}|1(\\.0{1,3})?)em)>$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Limits a display name to max visible characters. Backslashes become slashes. Whitelisted
    /// tags up to 25 characters long are copied whole and do not count. Any other angle bracket
    /// becomes a look-alike. With max 4 and no ellipsis, "abc&lt;b&gt;def" gives "abc&lt;b&gt;d".
    /// With reticencias, an ellipsis is appended where the text is cut.
    /// </summary>
    public static string NomeSeguro(string s, int max, bool reticencias)
    {
        if (s == null) return null;
        var sb = new StringBuilder(s.Length);
        int n = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\') c = '/';
            if (c == '<')
            {
                // The tag check comes before the length check, so a valid tag right after the
                // limit is still copied.
                int fim = s.IndexOf('>', i);
                if (fim > i && fim - i <= 24 && TagSegura.IsMatch(s.Substring(i, fim - i + 1)))
                {
                    sb.Append(s, i, fim - i + 1);
                    i = fim;
                    continue;
                }
            }
            if (n >= max) { if (!reticencias) break; sb.Append('…'); break; }
            sb.Append(c == '<' ? '‹' : c == '>' ? '›' : c);
            n++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escapes both angle brackets and cuts to max UTF-16 units; null stays null.
    /// </summary>
    private static string SemTag(string s, int max)
    {
        if (s == null) return null;
        s = s.Replace("<", "‹").Replace(">", "›");
        return s.Length <= max ? s : s.Substring(0, max);
    }

    /// <summary>
    /// Reads the legacy pair of files. Players and events come from eventos.ndjson, where events
    /// refer to players by name, and positions come from posicoes.ndjson. Identity rests on names,
    /// so any event whose name is unknown gets id -1.
    /// </summary>
    private static Gravacao LerLegado(string pasta)
    {
        var g = new Gravacao { Pasta = pasta, Id = Path.GetFileName(pasta), Legado = true, PosicaoDoPe = true };
        string eventos = Path.Combine(pasta, "eventos.ndjson");
        string posicoes = Path.Combine(pasta, "posicoes.ndjson");
        // A legacy folder without positions cannot be replayed and fails here, while missing
        // events are allowed.
        if (!File.Exists(posicoes)) throw new Exception("essa partida não tem posições gravadas");

        var porNome = new Dictionary<string, int>();
        int chamouReuniao = -1;
        var esqueletos = new List<string>();
        if (File.Exists(eventos))
            foreach (string l in Linhas(eventos))
            {
                if (l.Length < 4) continue;
                JsonDocument d;
                try { d = JsonDocument.Parse(l); } catch { continue; }
                using (d)
                {
                    JsonElement r = d.RootElement;
                    float t = Num(r, "t");
                    string e = Str(r, "e");
                    switch (e)
                    {
                        case "partida-comecou":
                        case "elenco":
                            // Both the match-start and cast records carry a cast list; only the
                            // match-start record sets the map.
                            if (e == "partida-comecou") { g.Mapa = Str(r, "mapa") ?? "Ship"; g.MapId = MapIdDoTipo(g.Mapa); }
                            if (!r.TryGetProperty("elenco", out JsonElement el) || el.ValueKind != JsonValueKind.Array) break;
                            foreach (JsonElement en in el.EnumerateArray())
                            {
                                int id = Int(en, "id");
                                if (id < 0) continue;
                                if (!g.Gente.TryGetValue(id, out Pessoa p)) g.Gente[id] = p = new Pessoa { Id = id };
                                p.Nome = Str(en, "nome") ?? p.Nome;
                                p.Cor = Int(en, "cor", p.Cor);
                                string papCru = Str(en, "papel");
                                if (!PapelDeFantasma(papCru)) { p.Papel = papCru; p.Imp = Bool(en, "impostor"); }
                                // The first id seen for a name wins, so duplicate names resolve to
                                // the earlier player.
                                if (!porNome.ContainsKey(p.Nome)) porNome[p.Nome] = id;
                            }
                            break;
                        case "kill": g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Kill, A = IdDe(porNome, Str(r, "quem")), B = IdDe(porNome, Str(r, "vitima")), X = Num(r, "x"), Y = Num(r, "y"), TemXY = true, Texto = SalaLimpa(Str(r, "sala")) }); break;
                        case "transformou": g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Metamorfo, A = IdDe(porNome, Str(r, "quem")), B = IdDe(porNome, Str(r, "virou")) }); break;
                        // Reverting a shapeshift is stored as a shapeshift into oneself, with A
                        // equal to B.
                        case "destransformou": { int p = IdDe(porNome, Str(r, "quem")); g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Metamorfo, A = p, B = p }); } break;
                        // The caller is held until the next meeting start, then cleared.
                        case "chamou-a-reuniao": chamouReuniao = IdDe(porNome, Str(r, "quem")); break;
                        case "reuniao-comecou": g.Atos.Add(new Ato { T = t, Tipo = TipoAto.ReuniaoOn, A = chamouReuniao }); chamouReuniao = -1; break;
                        case "reuniao-acabou": g.Atos.Add(new Ato { T = t, Tipo = TipoAto.ReuniaoOff }); break;
                        case "voto":
                            string alvo = Str(r, "em");
                            // Skips are stored as 253 and missing votes as 255, outside the 0 to
                            // 252 range that the other codes leave.
                            int em = alvo == "pulou" ? 253 : alvo == "sem voto" ? 255 : IdDe(porNome, alvo);
                            g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Voto, A = IdDe(porNome, Str(r, "quem")), B = em });
                            break;
                        case "ejetado": g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Ejetado, A = IdDe(porNome, Str(r, "quem")) }); break;
                        case "fala": g.Atos.Add(new Ato { T = t, Tipo = TipoAto.Fala, A = IdDe(porNome, Str(r, "quem")), Texto = Str(r, "texto"), Flag = Bool(r, "morto") }); break;
                        case "sabotagem":
                            string sis = Str(r, "sistema");
                            // esqueletos tracks the active sabotaged systems. Each change appends
                            // a full snapshot to Sistemas, so SistemasEm sees the whole active set
                            // at any time.
                            if (sis != null && !esqueletos.Contains(sis)) { esqueletos.Add(sis); g.Sistemas.Add(new KeyValuePair<float, string[]>(t, esqueletos.ToArray())); }
                            if (Str(r, "fonte") != null) g.SabotagemComFonte = true;
                            int quemSab = IdDe(porNome, Str(r, "quem"));
                            if (string.IsNullOrEmpty(sis) || quemSab < 0) break;
                            g.Sabotagens.Add(new Ato { T = t, A = quemSab, Texto = sis });
                            break;
                        case "sabotagem-consertada":
                            string sisC = Str(r, "sistema");
                            if (sisC != null && esqueletos.Remove(sisC)) { g.Sistemas.Add(new KeyValuePair<float, string[]>(t, esqueletos.ToArray())); }
                            break;
                    }
                }
            }
        // Eu becomes the lowest-id player whose name contains "belreren" in any case; without one
        // it stays -1.
        foreach (Pessoa p in g.Gente.Values)
            if (p.Nome != null && p.Nome.IndexOf("belreren", StringComparison.OrdinalIgnoreCase) >= 0)
            { g.Eu = p.Id; break; }

        var quadros = new List<QuadroCru>(2048);
        var ids = new List<int>();
        foreach (string l in Linhas(posicoes))
        {
            if (l.Length < 4) continue;
            JsonDocument d;
            try { d = JsonDocument.Parse(l); } catch { continue; }
            using (d)
            {
                JsonElement r = d.RootElement;
                if (!r.TryGetProperty("p", out JsonElement qs) || qs.ValueKind != JsonValueKind.Array) continue;
                var q = new List<int[]>(qs.GetArrayLength());
                foreach (JsonElement pe in qs.EnumerateArray())
                {
                    int id = Int(pe, "i");
                    if (id < 0) continue;
                    int flags = Bool(pe, "duto") ? 2 : 0;
                    // Positions are stored as thousandths and later scaled back by 0.001, so they
                    // keep three decimals. Only the vent flag is known; there is no per-cell
                    // target.
                    q.Add(new[] { id, (int)Math.Round(Num(pe, "x") * 1000), (int)Math.Round(Num(pe, "y") * 1000), flags, -1 });
                    if (!ids.Contains(id)) ids.Add(id);
                }
                quadros.Add(new QuadroCru { T = Num(r, "t"), Q = q });
            }
        }
        foreach (int id in ids)
            if (!g.Gente.ContainsKey(id))
                g.Gente[id] = new Pessoa { Id = id, Nome = "jogador " + id };
        Montar(g, quadros, ids, 0.001f);
        Ordenar(g);
        // Legacy chat never carries the meeting flag, so it is always derived here.
        NaReuniaoPelosAtos(g);
        return g;
    }

    private static int IdDe(Dictionary<string, int> porNome, string nome)
    {
        return nome != null && porNome.TryGetValue(nome, out int id) ? id : -1;
    }

    /// <summary>
    /// Exact-case ghost names, "?", null and empty all count as "no usable role" and never
    /// overwrite a stored role.
    /// </summary>
    private static bool PapelDeFantasma(string p)
    {
        return p == "CrewmateGhost" || p == "ImpostorGhost" || p == "GuardianAngel" || p == "?" || string.IsNullOrEmpty(p);
    }

    private sealed class QuadroCru { public float T; public List<int[]> Q; }

    /// <summary>
    /// Sorts frames by time and allocates n-by-c grids, where c is the number of distinct ids.
    /// Every cell starts AUSENTE with target -1 before the frame's entries fill it. If an id
    /// appears twice in a frame, the later entry wins. An empty recording throws after the arrays
    /// are allocated.
    /// </summary>
    private static void Montar(Gravacao g, List<QuadroCru> quadros, List<int> ids, float escala)
    {
        quadros.Sort((a, b) => a.T.CompareTo(b.T));
        int n = quadros.Count, c = ids.Count;
        g.T = new float[n];
        g.X = new float[n, c]; g.Y = new float[n, c];
        g.F = new byte[n, c]; g.Alvo = new short[n, c];
        for (int j = 0; j < c; j++) g.Coluna[ids[j]] = j;
        for (int i = 0; i < n; i++)
        {
            g.T[i] = quadros[i].T;
            for (int j = 0; j < c; j++) { g.F[i, j] = AUSENTE; g.Alvo[i, j] = -1; }
            foreach (int[] p in quadros[i].Q)
            {
                int j = g.Coluna[p[0]];
                // Masking with 127 keeps a bad flag value from equaling AUSENTE and passing as an
                // absent cell.
                g.X[i, j] = p[1] * escala; g.Y[i, j] = p[2] * escala; g.F[i, j] = (byte)(p[3] & 127);
                g.Alvo[i, j] = (short)p[4];
            }
        }
        if (n == 0) throw new Exception("a partida não tem nenhum quadro de posição");
    }

    /// Tira os kills cujo alvo ainda aparece vivo um segundo depois do golpe.
    private static void FiltrarKillsQueNaoMataram(Gravacao g)
    {
        // The kill list is walked backwards so that RemoveAt does not skip entries. Kills with no
        // victim, or a victim without a column, are kept.
        int tirados = 0;
        for (int i = g.Atos.Count - 1; i >= 0; i--)
        {
            Ato a = g.Atos[i];
            if (a.Tipo != TipoAto.Kill || a.B < 0 || !g.Coluna.TryGetValue(a.B, out int coluna)) continue;
            // Finds the first frame at or after one second past the kill. Quadro gives the last
            // frame at or before that time, so a strictly earlier one steps forward. With frames
            // at 30.9 and 31.2 and a kill at 30.0, the 31.2 frame is checked. A kill past the last
            // frame is kept.
            int q = g.Quadro(a.T + 1f);
            if (q < 0) continue;
            if (g.T[q] < a.T + 1f && ++q >= g.T.Length) continue;
            byte flags = g.F[q, coluna];
            // A victim absent from that frame is kept. So is one flagged dead, except in legacy
            // data, where the flag is ignored. A victim present and alive causes removal.
            if (flags == AUSENTE || (!g.Legado && (flags & F_MORTO) != 0)) continue;
            g.Atos.RemoveAt(i);
            tirados++;
        }
        g.KillsQueNaoMataram = tirados;
    }

    public int KillsQueNaoMataram;

    /// <summary>
    /// Seconds after the lights come back during which an Electrical sabotage is not attributed
    /// (see Piscada).
    /// </summary>
    public const float PISCADA_DA_LUZ = 2f;

    /// <summary>
    /// Reports whether t falls within PISCADA_DA_LUZ seconds after Electrical last went from active
    /// to inactive in the system snapshots. With a snapshot holding Electrical at 10 and one
    /// without it at 20, t = 21 gives true and t = 23 false. If it never ended before t, the result
    /// is false.
    /// </summary>
    public static bool Piscada(Gravacao g, float t)
    {
        float acabou = float.NegativeInfinity;
        bool adiantado = false;
        foreach (KeyValuePair<float, string[]> lista in g.Sistemas)
        {
            if (lista.Key > t) break;
            bool tem = lista.Value != null && Array.IndexOf(lista.Value, "Electrical") >= 0;
            if (adiantado && !tem) acabou = lista.Key;
            adiantado = tem;
        }
        return t - acabou < PISCADA_DA_LUZ;
    }

    public int AutoresDeSabotagemTirados;

    public const float ESCUDO_CONFERE = 0.5f;

    /// <summary>
    /// Runs only when sabotages lack a source. Electrical sabotages go to the sole impostor when
    /// there is exactly one and the lights did not just come back; otherwise they are dropped.
    /// Other sabotages are dropped unless their author is a known impostor.
    /// </summary>
    private static void FiltrarAutoresDeSabotagem(Gravacao g)
    {
        if (g.SabotagemComFonte || g.Sabotagens.Count == 0) return;
        int unico = -1, impostores = 0;
        foreach (Pessoa p in g.Gente.Values)
            if (p.Imp) { impostores++; unico = p.Id; }
        if (impostores != 1) unico = -1;
        int tirados = 0;
        for (int i = g.Sabotagens.Count - 1; i >= 0; i--)
        {
            Ato a = g.Sabotagens[i];
            bool impostor = g.Gente.TryGetValue(a.A, out Pessoa p2) && p2.Imp;
            if (a.Texto == "Electrical")
            {
                if (unico >= 0 && !Piscada(g, a.T)) a.A = unico;
                else { g.Sabotagens.RemoveAt(i); tirados++; }
            }
            else if (!impostor) { g.Sabotagens.RemoveAt(i); tirados++; }
        }
        g.AutoresDeSabotagemTirados = tirados;
    }

    /// <summary>
    /// A blocked kill with reason "escudo" counts as a real save unless the same killer and victim
    /// also have a Kill within one second. It reads Atos, so it gives its final answer only after
    /// the kill filtering in Ordenar.
    /// </summary>
    public bool EscudoSalvou(Ato b)
    {
        if (b == null || b.Texto != "escudo") return false;
        for (int i = 0; i < Atos.Count; i++)
        {
            Ato a = Atos[i];
            if (a.Tipo != TipoAto.Kill) continue;
            if (a.A == b.A && a.B == b.B && Math.Abs(a.T - b.T) <= 1f) return false;
        }
        return true;
    }

    private static void MontarEscudos(Gravacao g)
    {
        g.Escudos.Clear();
        foreach (Ato b in g.KillsBloqueadas)
        {
            if (b.B < 0 || !g.EscudoSalvou(b)) continue;
            g.Escudos.Add(new EscudoReal { T = b.T, Matador = b.A, Vitima = b.B, Anjo = AnjoDoEscudo(g, b.B, b.T) });
        }
    }

    /// <summary>
    /// Finds the guardian for a shield at time t. It scans abilities up to t + 0.5 s. A
    /// shield-ended event within 0.5 s of t returns that guardian at once. An earlier end clears
    /// the current guardian, and a protect at or before t sets it. A protect by 3 at 10 gives 3 for
    /// a block at 15, but an end at 12 in between gives -1.
    /// </summary>
    private static int AnjoDoEscudo(Gravacao g, int alvo, float t)
    {
        int anjo = -1;
        foreach (Ato h in g.Habilidades)
        {
            if (h.T > t + 0.5f) break;
            if (h.B != alvo || h.Texto == null) continue;
            if (h.Texto == "GuardianAngel:escudo-acabou")
            {
                if (Math.Abs(h.T - t) <= 0.5f) return h.A;
                if (h.T < t) anjo = -1;
            }
            else if (h.Texto == "GuardianAngel:proteger" && h.T <= t) anjo = h.A;
        }
        return anjo;
    }

    /// <summary>
    /// Sums task progress at t over non-impostor players who are present in the frame at t, using
    /// each player's latest snapshot at or before t. An entry counts as done if its snapshot flag
    /// is set or a completion for that task id happened by t. A snapshot of [[5,0,1],[7,1,0]] plus
    /// a completion of 7 earlier gives 2 of 2. Returns whether any player contributed.
    /// </summary>
    public bool TarefasDaTripulacao(float t, out int feitas, out int total)
    {
        feitas = 0; total = 0;
        if (Tarefas.Count == 0 || T.Length == 0) return false;
        int q = Quadro(t);
        bool tem = false;
        foreach (var kv in Tarefas)
        {
            if (!Gente.TryGetValue(kv.Key, out Pessoa p) || p.Imp) continue;
            if (q < 0 || !Coluna.TryGetValue(kv.Key, out int coluna) || F[q, coluna] == AUSENTE) continue;
            int[][] d = null;
            foreach (var kv2 in kv.Value) { if (kv2.Key > t) break; d = kv2.Value; }
            if (d == null) continue;
            tem = true;
            total += d.Length;
            _feitasPorJogador.TryGetValue(kv.Key, out List<Ato> feitasDoJogador);
            foreach (int[] par in d)
            {
                if (par.Length > 2 && par[2] != 0) { feitas++; continue; }
                if (feitasDoJogador != null)
                    foreach (Ato add in feitasDoJogador)
                    {
                        if (add.T > t) break;
                        if (add.B == par[0]) { feitas++; break; }
                    }
            }
        }
        return tem;
    }

    /// <summary>
    /// Final pass, in an order that matters. Kill filtering comes first, needing only the frame
    /// grid. Sabotages are filtered after Sistemas is sorted, because Piscada needs it. Shields are
    /// built after kills are filtered and abilities sorted. The per-player completion index is
    /// built from sorted completions. List.Sort does not keep the file order of equal times;
    /// OrdenarEstavel does.
    /// </summary>
    private static void Ordenar(Gravacao g)
    {
        FiltrarKillsQueNaoMataram(g);
        g.Atos.Sort((a, b) => a.T.CompareTo(b.T));
        g.Portas.Sort((a, b) => a.Key.CompareTo(b.Key));
        g.Sistemas.Sort((a, b) => a.Key.CompareTo(b.Key));
        g.Sabotagens.Sort((a, b) => a.T.CompareTo(b.T));
        FiltrarAutoresDeSabotagem(g);
        OrdenarEstavel(g.TarefasFeitas, a => a.T);
        OrdenarEstavel(g.Dutos, a => a.T);
        OrdenarEstavel(g.Habilidades, a => a.T);
        OrdenarEstavel(g.KillsBloqueadas, a => a.T);
        OrdenarEstavel(g.Marcadores, a => a.T);
        OrdenarEstavel(g.Votacoes, v => v.T);
        OrdenarEstavel(g.Telas, x => x.T);
        OrdenarEstavel(g.Cursor, c => c[0]);
        foreach (List<KeyValuePair<float, int[][]>> serie in g.Tarefas.Values) OrdenarEstavel(serie, kv => kv.Key);
        MontarEscudos(g);
        g._feitasPorJogador.Clear();
        foreach (Ato f in g.TarefasFeitas)
        {
            if (!g._feitasPorJogador.TryGetValue(f.A, out List<Ato> lista)) g._feitasPorJogador[f.A] = lista = new List<Ato>();
            lista.Add(f);
        }
    }

    /// <summary>
    /// Sort by a float key that keeps equal keys in their original order, using the index as a
    /// tie-break. A list already in non-decreasing order is left untouched without allocating.
    /// </summary>
    private static void OrdenarEstavel<X>(List<X> l, Func<X, float> chave)
    {
        if (l.Count < 2) return;
        bool ordenada = true;
        for (int k = 1; k < l.Count; k++) if (chave(l[k]) < chave(l[k - 1])) { ordenada = false; break; }
        if (ordenada) return;
        var pares = new List<KeyValuePair<int, X>>(l.Count);
        for (int k = 0; k < l.Count; k++) pares.Add(new KeyValuePair<int, X>(k, l[k]));
        pares.Sort((a, b) => { int c = chave(a.Value).CompareTo(chave(b.Value)); return c != 0 ? c : a.Key.CompareTo(b.Key); });
        l.Clear();
        foreach (var p in pares) l.Add(p.Value);
    }

    public int[] PortasEm(float t)
    {
        int[] r = null;
        foreach (var kv in Portas) { if (kv.Key > t) break; r = kv.Value; }
        return r;
    }

    public string[] SistemasEm(float t)
    {
        string[] r = null;
        foreach (var kv in Sistemas) { if (kv.Key > t) break; r = kv.Value; }
        return r;
    }

    /// <summary>
    /// Start event of the meeting in progress at t, or null. It walks sorted Atos, where each end
    /// clears the latest start.
    /// </summary>
    public Ato ReuniaoEm(float t)
    {
        Ato achado = null;
        foreach (Ato a in Atos)
        {
            if (a.T > t) break;
            if (a.Tipo == TipoAto.ReuniaoOn) achado = a;
            else if (a.Tipo == TipoAto.ReuniaoOff) achado = null;
        }
        return achado;
    }

    /// <summary>
    /// Time of the first meeting end after inicio in Atos. The search is by reference, so inicio
    /// must be an instance from this list. Without a later end, the recording's Duracao is used.
    /// </summary>
    public float FimDaReuniao(Ato inicio)
    {
        bool depois = false;
        foreach (Ato a in Atos)
        {
            if (ReferenceEquals(a, inicio)) depois = true;
            else if (depois && a.Tipo == TipoAto.ReuniaoOff) return a.T;
        }
        return Duracao;
    }

    /// <summary>
    /// When there are directed camera keys but no keyframes, builds one keyframe from the first key
    /// so that playback has a camera track. The keyframe follows the key's target only in mode 1,
    /// and it marks the camera synthetic and not baked.
    /// </summary>
    public void CriarReservaDaDirecao()
    {
        if (CameraDirigida.Count == 0 || Camera.Count > 0) return;
        ChaveDeCamera c = CameraDirigida[0];
        if (c == null) return;
        Camera.Add(new float[] { c.T, c.Modo == 1 ? 1f : 0f,
            c.X, c.Y, Math.Clamp(c.Zoom, ZOOM_MIN, ZOOM_MAX),
            c.Modo == 1 ? c.Alvo : -1f, -1f, c.Hud ? 1f : 0f });
        CameraSintetica = true;
        CameraAssada = false;
    }

    /// <summary>
    /// Position of a player at t. If the player is absent in the frame at t, it takes the nearest
    /// present frame within 10 steps and 1 s, checking earlier before later at each distance.
    /// Otherwise it interpolates toward the next frame when the jump is at most 3 units. For
    /// example, (0,0) at 1.0 and (2,0) at 1.1 give (1,0) at 1.05. Larger jumps snap instead of
    /// sliding.
    /// </summary>
    public bool PosicaoEm(int id, float t, out float x, out float y)
    {
        x = y = 0f;
        if (T.Length == 0 || !Coluna.TryGetValue(id, out int c)) return false;
        int i = Quadro(t);
        if (i < 0) return false;
        if (F[i, c] == AUSENTE)
        {
            int outro = -1;
            for (int d = 1; d <= 10 && outro < 0; d++)
            {
                if (i - d >= 0 && F[i - d, c] != AUSENTE && Math.Abs(T[i - d] - t) <= 1f) outro = i - d;
                else if (i + d < T.Length && F[i + d, c] != AUSENTE && Math.Abs(T[i + d] - t) <= 1f) outro = i + d;
            }
            if (outro < 0) return false;
            x = X[outro, c]; y = Y[outro, c];
            return true;
        }
        x = X[i, c]; y = Y[i, c];
        if (i + 1 < T.Length && F[i + 1, c] != AUSENTE && T[i + 1] > T[i] && t > T[i])
        {
            float x2 = X[i + 1, c], y2 = Y[i + 1, c];
            if ((x2 - x) * (x2 - x) + (y2 - y) * (y2 - y) <= 9f)
            {
                float k = Math.Clamp((t - T[i]) / (T[i + 1] - T[i]), 0f, 1f);
                x = x + (x2 - x) * k;
                y = y + (y2 - y) * k;
            }
        }
        return true;
    }

    public string NomeDe(int id)
    {
        return Gente.TryGetValue(id, out Pessoa p) ? p.Nome : "?";
    }

    /// <summary>
    /// Formats seconds as m:ss, clamping negatives to zero; 75.9 gives "1:15".
    /// </summary>
    public static string Relogio(float s)
    {
        if (s < 0) s = 0;
        int m = (int)(s / 60f);
        return m.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + ((int)s % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Read-only wrapper that counts the bytes passed through and throws once the total exceeds
    /// max. Disposing it also disposes the inner stream.
    /// </summary>
    private sealed class LimiteStream : Stream
    {
        private readonly Stream _s;
        private readonly long _max;
        private long _lidos;
        public LimiteStream(Stream s, long max) { _s = s; _max = max; }
        /// <summary>
        /// The check happens after the read, so the caller receives the exception rather than the
        /// bytes that crossed the limit.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { int n = _s.Read(buffer, offset, count); _lidos += n; if (_lidos > _max) throw new InvalidDataException("trecho grande demais"); return n; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _lidos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        protected override void Dispose(bool d) { if (d) _s.Dispose(); base.Dispose(d); }
    }
}
