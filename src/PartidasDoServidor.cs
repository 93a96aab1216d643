/*
 * Brings matches recorded by the BelreRen BR server into the local replay history through a server
 * mod found by reflection, and tells the rest of the mod when it can skip recording a match
 * itself. Tick drives everything from UnityEngine.Time.unscaledTime: it drains the log queue,
 * applies server wait times, and starts at most one background task at a time, either the expiry
 * sweep or a download round, guarded by _trabalhando. A round reads belreren-br.json and asks for
 * the match list with the saved ETag. Each new film is downloaded into a temporary folder under
 * .baixando, checked, and moved into the catalogue folder named by its local start time.
 * ServidorGuardaEsta and SaiuDaPartida work as a pair around a match, so that forced rounds follow
 * shortly after it ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace PribeTia;

public static class PartidasDoServidor
{
    // A região por onde as partidas do BELREREN BR chegam. Bate com o ORIGEM que o servidor grava no cabeçalho de cada filme.
    public const string NOME_DA_REGIAO = "BelreRen BR";
    public const string ORIGEM = "belreren-br";

    /// <summary>
    /// At most this many pending list entries are taken per round, counting those skipped as
    /// already recorded here; the rest wait for the next round.
    /// </summary>
    private const int POR_RODADA = 10;
    /// <summary>
    /// Pause between two consecutive film downloads in one round; the first download of a round
    /// does not wait.
    /// </summary>
    private const int ESPACO_ENTRE_FILMES_MS = 2200;
    /// <summary>
    /// Size cap in bytes (1 MiB) handed to the server mod for the list response.
    /// </summary>
    private const long MAXIMO_LISTA = 1 << 20;

    // ---- a ponte com o mod do servidor ----

    private static bool _procurou;
    private static MethodInfo? _get;
    private static PropertyInfo? _temChave;
    /// <summary>
    /// Set when the server was left to record the current match, and consumed by SaiuDaPartida.
    /// </summary>
    private static bool _pulou;

    // O endpoint respondeu: o servidor tem a rota instalada.
    private static volatile bool _rotaNoAr;

    // ---- o ciclo ----
    private static float _naoAntes;
    /// <summary>
    /// Next time the region is rechecked, every 3 s.
    /// </summary>
    private static float _proxRegiao;
    /// <summary>
    /// Unscaled times after leaving a server-recorded match at which a round is forced; each is
    /// removed once used.
    /// </summary>
    private static readonly List<float> _depoisDaPartida = new();
    /// <summary>
    /// -1 means Tick has not run yet; it then becomes the first tick's time plus 8 s, and nothing
    /// starts before that.
    /// </summary>
    private static float _primeira = -1f;
    /// <summary>
    /// Time of the last round attempt; -1 until one happens.
    /// </summary>
    private static float _ultimaRodada = -1f;
    /// <summary>
    /// Background tasks only enqueue log lines; Tick writes them to the plugin log.
    /// </summary>
    private static readonly ConcurrentQueue<string> _logs = new();

    /// <summary>
    /// Looks for the assembly named BelreRenServidor, its type ApiDoMod, a public static
    /// Get(string, string, string, long) and the TemChave property. _procurou is set before the
    /// search, so every later call returns the cached answer without searching again.
    /// </summary>
    private static bool ApiPronta()
    {
        if (_procurou) return _get != null;
        _procurou = true;
        try
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != "BelreRenServidor") continue;
                var api = a.GetType("BelreRenMods.Servidor.ApiDoMod");
                // The right assembly without the type stops the search and leaves _get null.
                if (api == null) break;
                _get = api.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string), typeof(string), typeof(long) }, null);
                _temChave = api.GetProperty("TemChave", BindingFlags.Public | BindingFlags.Static);
                break;
            }
        }
        catch { _get = null; }
        if (_get != null) Log("[belreren-br] o mod do servidor está aqui: as partidas do BELREREN BR chegam no HISTÓRICO");
        return _get != null;
    }

    /// <summary>
    /// Returns false when the property was not found, its getter throws, or it reports no key.
    /// </summary>
    private static bool TemChave()
    {
        try { return _temChave != null && (bool)_temChave.GetValue(null)!; }
        catch { return false; }
    }

    // Devolve [status, etag, retry-after, json] — nunca lança.
    private static string?[] Get(string caminho, string? etag, string? arquivo, long max)
    {
        // A null result from Invoke becomes four nulls, whose status fails to parse and so counts
        // as 0, the same as a failed call.
        try { return (string?[])(_get!.Invoke(null, new object?[] { caminho, etag, arquivo, max }) ?? new string?[4]); }
        catch { return new string?[] { "0", null, null, null }; }
    }

    private static string EsteAparelho => Plataforma.Android ? "este celular" : "este PC";

    // Onde a chave se cola, do jeito de cada aparelho (no celular o botão da conta é outro).
    private static string OndeColar => Plataforma.Android ? "no app (Conta)" : "no botão CONTA BR do menu";

    /// Está na região do BELREREN BR AGORA? Quem chama decide o que fazer fora dela.
    public static bool NoBelrerenBr()
    {
        // Requires an online game and a current region whose name matches NOME_DA_REGIAO, ignoring
        // case; any exception counts as outside.
        try
        {
            var c = AmongUsClient.Instance;
            if (c == null || c.NetworkMode != NetworkModes.OnlineGame) return false;
            if (!DestroyableSingleton<ServerManager>.InstanceExists) return false;
            var regiao = DestroyableSingleton<ServerManager>.Instance.CurrentRegion;
            return regiao != null && string.Equals(regiao.Name, NOME_DA_REGIAO, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// O servidor grava sozinho: devolve true pro mod não gravar a mesma partida também.
    public static bool ServidorGuardaEsta()
    {
        // All four must hold: the mod is present, a key is present, the list route was confirmed
        // by an earlier 200 or 304 in Rodada, and the client is online in the region. Until such
        // an answer arrives, _rotaNoAr is false and the mod keeps recording by itself.
        if (!ApiPronta() || !TemChave() || !_rotaNoAr || !NoBelrerenBr()) return false;
        // Remembered so that SaiuDaPartida only schedules follow-up rounds for matches the server
        // was left to record.
        _pulou = true;
        return true;
    }

    /// O ShipStatus saiu: a partida já está no servidor (ou chega em instantes).
    public static void SaiuDaPartida()
    {
        if (!_pulou) return;
        _pulou = false;
        // Three forced rounds at 20, 90 and 300 s after leaving, replacing any still pending from
        // an earlier match; Tick consumes them.
        var t = UnityEngine.Time.unscaledTime;
        _depoisDaPartida.Clear();
        _depoisDaPartida.Add(t + 20f);
        _depoisDaPartida.Add(t + 90f);
        _depoisDaPartida.Add(t + 300f);
        Recado = "A partida do BELREREN BR chega aqui em instantes.";
    }

    /// A lista abriu: pede a varrida das vencidas e, se faz tempo, uma rodada.
    public static void ListaAbriu()
    {
        // The sweep is requested at most once per 60 s of list openings.
        if (UnityEngine.Time.unscaledTime >= _proxVarridaDaLista)
        {
            _proxVarridaDaLista = UnityEngine.Time.unscaledTime + 60f;
            _varrerPedida = true;
        }
        if (!ApiPronta()) return;
        // A round is requested if none has run yet or the last attempt was at least 60 s ago; Tick
        // still applies its other gates.
        if (UnityEngine.Time.unscaledTime - _ultimaRodada >= 60f || _ultimaRodada < 0f) _pedida = true;
    }

    /// <summary>
    /// Set by ListaAbriu and when a key appears; cleared when Tick starts a round or gives up on
    /// it.
    /// </summary>
    private static bool _pedida;
    /// <summary>
    /// Cached region check, refreshed and read only while the no-key message is pending.
    /// </summary>
    private static bool _naRegiao;
    private static bool _varrerPedida;
    /// <summary>
    /// Starts at 0, so the first sweep runs as soon as the 8 s start delay passes; after that every
    /// 6 hours.
    /// </summary>
    private static float _proxVarrida;
    private static float _proxVarridaDaLista;
    /// <summary>
    /// True while a background sweep or round runs; Tick starts nothing else meanwhile, and the
    /// task clears it in finally.
    /// </summary>
    private static volatile bool _trabalhando;
    public static volatile string? Recado;
    private static volatile string? _recadoSemChave;
    /// <summary>
    /// Seconds the server asked to wait, written by background work or PrepararMandar and turned
    /// into _naoAntes by Tick.
    /// </summary>
    private static volatile int _esperarSeg;

    /// <summary>
    /// The no-key message wins only while the BELREREN BR region is selected; otherwise the last
    /// status message shows.
    /// </summary>
    public static string? RecadoDaLista => _recadoSemChave != null && _naRegiao ? _recadoSemChave : Recado;

    public static void Tick()
    {
        // Lines queued by background tasks are written here; a failing logger drops the line.
        while (_logs.TryDequeue(out var linha))
        {
            try { Plugin.Registro.LogInfo(linha); } catch { }
        }

        var t = UnityEngine.Time.unscaledTime;

        // O servidor mandou esperar (429)? Conta a partir do momento da resposta, não de quando o pedido foi armado.
        var esperar = _esperarSeg;
        // For example, a wait of 30 makes _naoAntes the current tick time plus 30; the field is
        // zeroed so the wait is applied once.
        if (esperar > 0) { _esperarSeg = 0; _naoAntes = t + esperar; }

        // The very first tick only fixes the start delay.
        if (_primeira < 0f) { _primeira = t + 8f; return; }

        if (t >= _proxRegiao)
        {
            _proxRegiao = t + 3f;
            // While the no-key message is up, the region is rechecked every 3 s; once a key
            // exists, the message is dropped and a round is requested.
            if (_recadoSemChave != null) _naRegiao = NoBelrerenBrSemRede();
            if (_recadoSemChave != null && TemChave()) { _recadoSemChave = null; _pedida = true; }
        }

        if (!_trabalhando && t >= _primeira)
        {
            // A sweep is due when requested or on its 6-hour schedule, but not while a ShipStatus
            // exists. Once the sweep starts, the tick returns, so no round begins alongside it.
            if (_varrerPedida || t >= _proxVarrida)
            {
                var noMeio = false;
                try { noMeio = ShipStatus.Instance != null; } catch { }
                if (!noMeio)
                {
                    _varrerPedida = false;
                    _proxVarrida = t + 6 * 3600f;
                    _trabalhando = true;
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try { VarrerVencidas(); }
                        catch (Exception e) { _logs.Enqueue("[belreren-br] validade: " + e.GetType().Name + ": " + e.Message); }
                        finally { _trabalhando = false; }
                    });
                    return;
                }
            }
        }

        // Nothing more happens while a task runs or a server wait is in force.
        if (_trabalhando || t < _naoAntes) return;

        // && binds tighter than ||: a round is due when requested, or when no round has run yet
        // and the start delay is over.
        var hora = _pedida || _ultimaRodada < 0f && t >= _primeira;

        // Any post-match time that has arrived forces a round and is removed; walking backwards
        // keeps indices valid during removal.
        for (var i = _depoisDaPartida.Count - 1; i >= 0; i--)
        {
            if (t < _depoisDaPartida[i]) continue;
            hora = true;
            _depoisDaPartida.RemoveAt(i);
        }
        if (!hora) return;

        // Partida no meio: não baixa agora.
        var jogando = false;
        try { jogando = ShipStatus.Instance != null; } catch { }
        // During a match the check is retried in 10 s without consuming the request.
        if (jogando) { _naoAntes = t + 10f; return; }

        // Sem o mod do servidor não há por onde pedir.
        if (!ApiPronta())
        {
            // Without the mod, every pending request and post-match time is dropped, so nothing
            // keeps asking.
            _pedida = false;
            _ultimaRodada = t;
            _depoisDaPartida.Clear();
            return;
        }

        _pedida = false;
        // Counted as an attempt before the key check, so ListaAbriu's 60 s spacing also applies
        // when the key is missing.
        _ultimaRodada = t;

        // Sairia 401 em todo login de quem ainda não conectou: a falha certa é este aviso, que diz como resolver.
        if (!TemChave())
        {
            var m = Plataforma.Android
                ? "Entre numa sala do BELREREN BR: sua conta liga sozinha e as partidas chegam aqui."
                : "Pra suas partidas do BELREREN BR chegarem aqui, cole a chave da sua conta " + OndeColar + ".";
            _recadoSemChave = m;
            return;
        }
        _recadoSemChave = null;

        // _trabalhando is set before the task starts, so the next tick cannot start a second task.
        _trabalhando = true;
        System.Threading.Tasks.Task.Run(() =>
        {
            try { Rodada(); }
            catch (Exception e) { _logs.Enqueue("[belreren-br] rodada: " + e.GetType().Name + ": " + e.Message); }
            finally { _trabalhando = false; }
        });
    }

    /// <summary>
    /// Same region test as NoBelrerenBr, but without requiring the client to be in an online game.
    /// </summary>
    private static bool NoBelrerenBrSemRede()
    {
        try
        {
            if (!DestroyableSingleton<ServerManager>.InstanceExists) return false;
            var regiao = DestroyableSingleton<ServerManager>.Instance.CurrentRegion;
            return regiao != null && string.Equals(regiao.Name, NOME_DA_REGIAO, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void Log(string s) => _logs.Enqueue(s);

    private static volatile bool _mandarIndisponivel;
    /// <summary>
    /// Set when the last PrepararMandar answer was not yet available, and cleared when one was
    /// ready.
    /// </summary>
    public static bool MandarIndisponivel => _mandarIndisponivel;

    public static string ArquivoMandados => Path.Combine(Raiz, "mandados.json");

    /// O id da partida do servidor que virou esta pasta.
    public static string? IdParaMandar(string nomeDaPasta)
    {
        // Reverse lookup in the saved id-to-folder map; any failure gives null.
        try { return MandarPartida.IdDaPasta(LerEstado().Baixadas, nomeDaPasta); }
        catch { return null; }
    }

    /// Pergunta pelo mesmo canal da rodada e devolve se o clique manda o filme.
    public static MandarPartida.Preparo PrepararMandar(string pastaDaPartida, string idDoServidor)
    {
        // Checks in the same order as a round: first the mod, then the key, then MandarPartida is
        // asked through this class's Get.
        if (!ApiPronta()) return MandarPartida.Falha(MandarPartida.Situacao.SemMod, "Mandar precisa do mod do servidor BELREREN BR.");
        if (!TemChave())
        {
            var m = Plataforma.Android
                ? "Pra mandar, entre numa sala do BELREREN BR: sua conta liga sozinha."
                : "Pra mandar, cole a chave da sua conta " + OndeColar + ".";
            return MandarPartida.Falha(MandarPartida.Situacao.SemChave, m);
        }
        var agora = DateTime.UtcNow;
        // The start time comes from the folder via ValidadeDoBelrerenBr.InicioDe, using the same
        // UTC instant that is passed to Preparar.
        var p = MandarPartida.Preparar(idDoServidor, ValidadeDoBelrerenBr.InicioDe(pastaDaPartida, agora), agora, PastaBaixando, Get);
        // A wait answer feeds _esperarSeg, so the next Tick also holds back rounds.
        if (p.Situacao == MandarPartida.Situacao.AindaNaoDisponivel) _mandarIndisponivel = true;
        else if (p.Situacao == MandarPartida.Situacao.Pronto) _mandarIndisponivel = false;
        else if (p.Situacao == MandarPartida.Situacao.Espere) _esperarSeg = p.EsperarSeg;
        Log("[belreren-br] mandar " + idDoServidor + ": " + p.Situacao);
        return p;
    }

    /// Apaga as gravações do BELREREN BR que venceram.
    private static void VarrerVencidas()
    {
        // Runs on a background task; the catalogue is reloaded only when something was deleted.
        var r = ValidadeDoBelrerenBr.Varrer(Catalogo.Pasta, PastaBaixando, DateTime.UtcNow);
        foreach (var m in r.Mensagens) Log("[belreren-br] " + m);
        if (r.Apagadas > 0) Catalogo.Recarregar();
    }

    // ---- o estado: o que já é gravação de sempre ----

    private static string Raiz => Path.Combine(Catalogo.Usuario, "BelreRen Replay");
    private static string ArquivoEstado => Path.Combine(Raiz, "belreren-br.json");
    private static string PastaBaixando => Path.Combine(Raiz, ".baixando");

    /// <summary>
    /// A missing or unreadable file gives a fresh state, in which every listed id is pending again;
    /// null dictionaries from the JSON are replaced with empty ones.
    /// </summary>
    private static Estado LerEstado()
    {
        try
        {
            if (File.Exists(ArquivoEstado))
            {
                var e = JsonSerializer.Deserialize<Estado>(File.ReadAllText(ArquivoEstado));
                if (e != null) { e.Baixadas ??= new(); e.Recusadas ??= new(); return e; }
            }
        }
        catch (Exception e) { Log("[belreren-br] belreren-br.json ilegível (" + e.Message + "): começa de novo"); }
        return new Estado();
    }

    private static void GravarEstado(Estado e)
    {
        try
        {
            // Written to a .tmp file and then moved over the old one, so a write that fails midway
            // leaves the previous file in place.
            Directory.CreateDirectory(Raiz);
            var tmp = ArquivoEstado + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(e, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Move(tmp, ArquivoEstado, true);
        }
        catch (Exception ex) { Log("[belreren-br] não gravei o belreren-br.json: " + ex.Message); }
    }

    // O que já foi baixado ou recusado, e o ETag da última lista
    private sealed class Estado
    {
        /// <summary>
        /// V is a format number stored with the state; Etag comes from the last list that was fully
        /// handled.
        /// </summary>
        public int V { get; set; } = 1;
        public string? Etag { get; set; }
        public Dictionary<string, string> Baixadas { get; set; } = new(); // id → pasta (ou "-": que já era deste celular)
        public Dictionary<string, string> Recusadas { get; set; } = new(); // id → por que nunca
    }
    /// <summary>
    /// One list entry that passed LerLista's checks: its Id satisfies IdValido and its Inicio
    /// parsed.
    /// </summary>
    private sealed class Item
    {
        public string Id = "";
        public DateTimeOffset Inicio;
        public string? Mapa;
    }

    private static void Rodada()
    {
        // Reads the state and asks for the list with the saved ETag. It picks ids that are neither
        // downloaded, refused nor expired, then downloads them one by one, saving the state after
        // each.
        var estado = LerEstado();
        var r = Get("/api/mod/replays", estado.Etag, null, MAXIMO_LISTA);
        // A failed call or an unparsable status becomes 0.
        var status = int.TryParse(r[0], out var s) ? s : 0;

        // O endpoint existiu: tem a rota.
        if (status == (int)System.Net.HttpStatusCode.OK || status == (int)System.Net.HttpStatusCode.NotModified) _rotaNoAr = true;
        else if (status != 0 && status != (int)(System.Net.HttpStatusCode)429) _rotaNoAr = false;

        if (status == (int)System.Net.HttpStatusCode.NotModified) return; // igual ao que o celular já viu
        // Any other outcome, or a 200 without a body, only updates the message and the wait time.
        if (status != 200 || r[3] == null) { RecadoDoStatus(status, r[2]); return; }

        // Null means the body is not the agreed shape; nothing changes, including the ETag.
        var itens = LerLista(r[3]!);

        if (itens == null) { Log("[belreren-br] a lista do servidor não é o JSON combinado; nada baixado"); return; }

        var pendentes = new List<Item>();
        foreach (var it in itens)
        {
            // Ids already handled either way are never requested again.
            if (estado.Baixadas.ContainsKey(it.Id) || estado.Recusadas.ContainsKey(it.Id)) continue;
            // Já venceu: não baixa
            if (ValidadeDoBelrerenBr.Venceu(it.Inicio.UtcDateTime, DateTime.UtcNow)) continue;
            pendentes.Add(it);
        }
        if (pendentes.Count == 0)
        {
            // Lista em dia.
            Recado = null;
            // Nothing is left to fetch: the new ETag is kept so the next list can come back as
            // 304.
            estado.Etag = r[1];
            GravarEstado(estado);
            return;
        }

        // Local recordings are listed once per round, so a match this device recorded itself is
        // marked "-" instead of being downloaded.
        var locais = GravacoesDesteCelular();
        var feitas = 0;
        var inteiro = 0;
        var levadas = 0;
        var baixou = false;
        foreach (var it in pendentes)
        {
            // The eleventh pending item ends the round and counts as unfinished, so the old ETag
            // stays.
            if (levadas >= POR_RODADA) { inteiro++; break; } // o resto fica pra próxima rodada
            levadas++;
            Recado = $"Baixando {(pendentes.Count == 1 ? "a partida" : pendentes.Count + " partidas")} do BELREREN BR…";
            // Server start converted to local time, the clock used by the folder names.
            var inicioLocal = it.Inicio.ToLocalTime().DateTime;
            if (JaGravadaAqui(locais, inicioLocal))
            {
                estado.Baixadas[it.Id] = "-";
                Log("[belreren-br] partida " + it.Id + " já foi gravada por " + EsteAparelho + " (" + inicioLocal.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "): não baixo de novo");
                continue;
            }

            // The pause only separates real downloads; skipped items do not trigger it.
            if (baixou) System.Threading.Thread.Sleep(ESPACO_ENTRE_FILMES_MS);
            baixou = true;

            var criada = BaixarUma(it, inicioLocal, out var porque, out var tentarDeNovo);
            if (criada != null)
            {
                estado.Baixadas[it.Id] = criada;
                feitas++;
            }
            else if (!tentarDeNovo)
            {
                // Permanent failures are stored so the id is skipped from now on; a missing reason
                // becomes "?".
                estado.Recusadas[it.Id] = porque ?? "?";
                Log("[belreren-br] partida " + it.Id + " RECUSADA: " + porque);
            }
            else
            {
                // Retryable failures leave the id pending and keep the old ETag.
                inteiro++;
                Log("[belreren-br] partida " + it.Id + " fica pra próxima: " + porque);
            }
            // A server wait set during this download saves the state and ends the round, leaving
            // the rest unfinished.
            if (_esperarSeg > 0) { GravarEstado(estado); inteiro++; break; }
            GravarEstado(estado);
        }

        // Sobrou pendente: o ETag velho fica, pra lista vir de novo.
        if (inteiro == 0) estado.Etag = r[1];
        // Saved again because the ETag may have just changed.
        GravarEstado(estado);
        Recado = null;
        if (feitas > 0) Log("[belreren-br] " + feitas + (feitas == 1 ? " partida do BELREREN BR chegou" : " partidas do BELREREN BR chegaram") + " no HISTÓRICO");
    }

    // Sem lista: o recado certo pra cada status.
    private static void RecadoDoStatus(int status, string? retryAfter)
    {
        switch (status)
        {
            // Status 0 changes neither the message nor the wait.
            case 0: break; // sem conexão, timeout
            case (int)System.Net.HttpStatusCode.Unauthorized:
                // 401: a chave não vale mais
                var m = Plataforma.Android
                    ? "A chave do BELREREN BR parou de valer: esta conta foi ligada em outro aparelho. Conecte de novo no app."
                    : "A chave do BELREREN BR foi recusada: gere uma nova em site-do-servidor.example → Minha conta e cole " + OndeColar + ".";
                Recado = m;
                break;
            case 429:
                // Used only when it is a positive whole number of seconds, capped at one hour:
                // "7200" becomes 3600, while "0" or a date form is ignored.
                if (int.TryParse(retryAfter, out var espera) && espera > 0) _esperarSeg = Math.Min(espera, 3600);
                break;
            default:
                // Rota ausente, erro do servidor ou outro código: o recado local fica.
                Recado = "Por enquanto, " + EsteAparelho + " grava as partidas do BELREREN BR. Logo elas chegam direto do servidor.";
                Log("[belreren-br] /api/mod/replays respondeu " + status + ": as partidas chegam quando o servidor liberar");
                break;
        }
    }

    // Só entram itens com id válido e inicio conferível: o resto não ganha pasta.
    private static List<Item>? LerLista(string json)
    {
        // Returns null when the body is not JSON or has no "partidas" array. Entries that are not
        // objects, or that lack a valid id or a parsable "inicio" string, are skipped, and at most
        // 200 are kept.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("partidas", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
            var lista = new List<Item>();
            foreach (var p in arr.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object) continue;
                var id = p.TryGetProperty("id", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
                var inicio = p.TryGetProperty("inicio", out o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
                if (id == null || !IdValido(id) || inicio == null) continue;
                // AssumeUniversal reads a time with no offset as UTC.
                if (!DateTimeOffset.TryParse(inicio, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)) continue;
                var mapa = p.TryGetProperty("mapa", out o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
                lista.Add(new Item { Id = id, Inicio = dt, Mapa = mapa });
                if (lista.Count >= 200) break;
            }
            return lista;
        }
        catch { return null; }
    }

    // O id vira nome de pasta: nada da lista escapa disso.
    internal static bool IdValido(string id)
    {
        // Accepts 1 to 64 characters from ASCII letters, digits, '-' and '_'. Dots and path
        // separators are rejected, so Path.Combine with .baixando stays inside that folder.
        if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
        foreach (var c in id)
            if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '-' && c != '_') return false;
        return true;
    }

    /// Instantes (hora local) das gravações feitas neste aparelho — as baixadas do servidor não contam.
    private static List<DateTime> GravacoesDesteCelular()
    {
        var r = new List<DateTime>();
        try
        {
            if (!Directory.Exists(Catalogo.Pasta)) return r; // pasta ainda nem foi criada
            foreach (var pasta in Directory.GetDirectories(Catalogo.Pasta))
            {
                // Only folders named like yyyy-MM-dd_HH-mm-ss count, and the name is parsed as the
                // local recording time.
                if (!DateTime.TryParseExact(Path.GetFileName(pasta), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) continue;
                if (File.Exists(Path.Combine(pasta, "importada.json"))) continue; // veio do servidor
                r.Add(t);
            }
        }
        catch { }
        return r;
    }

    /// <summary>
    /// Counts as the same match if any local recording starts within 120 s either way: 20:15:00
    /// matches a server start of 20:16:30 (90 s) but not 20:17:01 (121 s).
    /// </summary>
    private static bool JaGravadaAqui(List<DateTime> locais, DateTime inicio)
    { foreach (var t in locais) if (Math.Abs((t - inicio).TotalSeconds) <= 120) return true; return false; }

    /// Baixa o filme de uma partida e vira uma gravação comum. Devolve o nome da pasta, ou null; com porque; e tentarDeNovo = false quando a partida nunca vai chegar (404/410, filme grande demais, filme recusado ou sem a origem certa, nomes ocupados).
    private static string? BaixarUma(Item it, DateTime inicioLocal, out string? porque, out bool tentarDeNovo)
    {
        porque = null;
        // Failures are retryable by default; only the permanent cases clear tentarDeNovo.
        tentarDeNovo = true;
        var tmp = Path.Combine(PastaBaixando, it.Id);
        // Any leftover temp folder for this id is removed first, so a retry starts clean.
        try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); Directory.CreateDirectory(tmp); }
        catch (Exception e) { porque = "disco: " + e.Message; return null; }

        var filme = Path.Combine(tmp, "filme.ndjson");
        // The mod writes the body straight into filme.ndjson, capped at 64 MiB.
        var r = Get("/api/mod/replays/" + it.Id + "/filme.ndjson", null, filme, 64L << 20);
        var status = int.TryParse(r[0], out var s) ? s : 0;
        // 413, 404 and 410 are permanent, and 429 with a positive Retry-After sets the shared
        // wait, capped at one hour. Every other status, 0 included, is retried later. The temp
        // folder is deleted in every case.
        if (status != 200) { Apagar(tmp); if (status == 413) { tentarDeNovo = false; porque = "filme maior que " + (64L << 20) / (1 << 20) + " MB"; return null; } if (status == 404 || status == 410) { tentarDeNovo = false; porque = "o servidor não tem mais esta partida (" + status + ")"; return null; } if (status == 429 && int.TryParse(r[2], out var espera) && espera > 0) _esperarSeg = Math.Min(espera, 3600); porque = status == 0 ? "sem conexão" : "o servidor respondeu " + status; return null; }

        // ImportarPartidas.ConferirFilme judges the film, and its Travado flag becomes
        // tentarDeNovo.
        var conf = ImportarPartidas.ConferirFilme(filme);
        if (conf.Motivo != null) { Apagar(tmp); tentarDeNovo = conf.Travado; porque = conf.Motivo; return null; }
        // The film's first line must carry origem equal to ORIGEM; otherwise it is refused for
        // good.
        if (!TemOrigemDoServidor(filme)) { Apagar(tmp); tentarDeNovo = false; porque = "cabeçalho sem \"origem\":\"belreren-br\""; return null; }

        try
        {
            // GravacoesDesteCelular uses this importada.json marker to tell downloaded folders
            // from local recordings; the id goes through JsonSerializer, so it is quoted and
            // escaped.
            File.WriteAllText(Path.Combine(tmp, "importada.json"),
                "{\"v\":1,\"importadaEm\":\"" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) +
                "\",\"de\":\"BELREREN BR\",\"bytes\":" + conf.Bytes.ToString(CultureInfo.InvariantCulture) +
                ",\"inicio\":\"" + it.Inicio.UtcDateTime.ToString("o", CultureInfo.InvariantCulture) +
                "\",\"servidor\":" + JsonSerializer.Serialize(it.Id) +
                "}\n", new UTF8Encoding(false));
            Directory.CreateDirectory(Catalogo.Pasta);
            // Nome pelo início da partida; se já existe, o segundo seguinte
            for (var tentativa = 0; tentativa < 60; tentativa++)
            {
                // If 20:15:00 is taken, the name becomes 20:15:01, and so on up to 59 s later;
                // after 60 taken names the match is refused.
                var nome = inicioLocal.AddSeconds(tentativa).ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
                var destino = Path.Combine(Catalogo.Pasta, nome);
                if (Directory.Exists(destino) || File.Exists(destino)) continue;
                // The temp folder, holding the film and the marker, becomes the recording folder
                // in one move.
                Directory.Move(tmp, destino);
                Log("[belreren-br] partida " + it.Id + " (" + Gravacao.NomeDoMapa(conf.MapId) + ", " + Catalogo.Megas(conf.Bytes) + ") → partidas\\" + nome);
                return nome;
            }
            Apagar(tmp);
            tentarDeNovo = false;
            porque = "60 nomes seguidos ocupados em partidas";
            return null;
        }
        catch (Exception e) { Apagar(tmp); porque = "disco: " + e.Message; return null; }
    }

    /// <summary>
    /// Reads only the film's first line as a JSON header; an empty line, bad JSON or any read error
    /// counts as no origin.
    /// </summary>
    private static bool TemOrigemDoServidor(string filme)
    {
        try
        {
            using var fs = new FileStream(filme, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sr = new StreamReader(fs, new UTF8Encoding(false));
            var linha = sr.ReadLine();
            if (string.IsNullOrEmpty(linha)) return false;
            using var doc = JsonDocument.Parse(linha);
            return doc.RootElement.TryGetProperty("origem", out var o) && o.ValueKind == JsonValueKind.String && string.Equals(o.GetString(), ORIGEM, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Recursive delete that swallows errors.
    /// </summary>
    private static void Apagar(string pasta) { try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); } catch { } }
}
