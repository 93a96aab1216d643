/*
 * Talks to the community server over HTTP: sign-in, listing and opening published replays,
 * downloading replay pieces and covers, likes, comments, publishing replays with optional name and
 * chat hiding, and video upload. Each request is built by PedidoCom, which adds the bearer session
 * and the colour header, and is sent by Enviar. On Android, Enviar refuses to send until
 * LiberarRede has run, and it keeps the "rede" sentinel mark set until the session's first
 * response arrives. JSON calls go through JsonBruto, which reports every failure as Resposta.Erro
 * text, and an HTTP 401 clears Sessao and Admin. Publishing with hidden names needs a name-free
 * cover from FotografarSemNomes, stored beside the save and paired with capa.png by a hash.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Cliente da Comunidade. Nenhuma falha de rede derruba o jogo: o erro volta como texto na resposta.
/// </summary>
public static class Comunidade
{
    /// <summary>
    /// Created lazily by the _http getter while holding _travaHttp, so concurrent first calls get
    /// the same instance, which then stays for the rest of the process.
    /// </summary>
    private static HttpClient _httpCriado;

    private static HttpClient _http
    {
        get
        {
            // The `??=` runs inside the lock, so only one 25-second client is ever built, even
            // when several threads ask at once.
            lock (_travaHttp) return _httpCriado ??= NovoCliente(TimeSpan.FromSeconds(25));
        }
    }

    // Vídeo tem cliente próprio, com tempo limite de 20 minutos: o arquivo inteiro sobe num PUT só.
    private static HttpClient _videoCriado;

    private static HttpClient ClienteDoVideo
    {
        get
        {
            // Same lazy pattern as _http, but with the 20-minute timeout. Only Enviar with video:
            // true reads this property, and only EnviarVideo passes that flag.
            lock (_travaHttp) return _videoCriado ??= NovoCliente(TimeSpan.FromMinutes(20));
        }
    }

    // Toda chamada de rede passa por aqui: no Android recusa enquanto a rede está barrada e marca a sentinela
    // até a primeira resposta da sessão chegar.
    private static async Task<HttpResponseMessage> Enviar(HttpRequestMessage req, HttpCompletionOption op = HttpCompletionOption.ResponseContentRead, CancellationToken ct = default, bool video = false)
    {
        // A non-null result is the text reason for blocking. Off Android it is always null.
        var barrada = RedeBarrada();
        // The exception is caught by every caller that reaches Enviar (JsonBruto, Bytes, the
        // probe, EnviarVideo), so a blocked network becomes an error message and not a crash.
        if (barrada != null) throw new InvalidOperationException(barrada);
        // Is true only when RedeAntes counted this request. In that case RedeDepois must run
        // exactly once, and the finally block makes sure it does, even on timeout or cancellation.
        var vigiado = RedeAntes();
        // Becomes true only after SendAsync returns a response, whatever its status code, so a 500
        // still confirms the network. An exception leaves it false, and RedeDepois then only
        // decrements the in-flight count.
        var ok = false;
        // O vídeo usa o cliente de tempo limite longo.
        try { var r = await (video ? ClienteDoVideo : _http).SendAsync(req, op, ct).ConfigureAwait(false); ok = true; return r; }
        finally { if (vigiado) RedeDepois(ok); }
    }

    // Cliente novo com o cabeçalho de versão do mod.
    private static HttpClient NovoCliente(TimeSpan espera)
    {
        // The timeout covers the whole send. With ResponseContentRead that includes downloading
        // the body.
        var h = new HttpClient { Timeout = espera };
        try { h.DefaultRequestHeaders.TryAddWithoutValidation("X-BelreRen-Versao", typeof(Plugin).Assembly.GetName().Version?.ToString(3) ?? "0"); }
        catch { }
        return h;
    }

    /// <summary>O trecho do detalhe da publicação depois de "atenção: ", até o primeiro ";". null se não houver.</summary>
    public static string RessalvaCurta(string detalhe)
    {
        // A null or empty detail returns null before any search.
        if (string.IsNullOrEmpty(detalhe)) return null;
        // The match is ordinal, so the case and the accented letter must be exactly as written.
        // This marker is the "; atenção: " suffix that Publicar appends to Resposta.Detalhe.
        var i = detalhe.IndexOf("atenção: ", StringComparison.Ordinal);
        if (i < 0) return null;
        // Example: for "x; atenção: 2 jogador(es) ...; y", rabo becomes "2 jogador(es) ...; y"
        // after the marker is skipped and the text trimmed.
        var rabo = detalhe.Substring(i + "atenção: ".Length).Trim();
        var p = rabo.IndexOf(';');
        // Cuts at the first ';', which gives "2 jogador(es) ..." in the example. When ';' is the
        // very first character, p is 0 and nothing is cut.
        if (p > 0) rabo = rabo.Substring(0, p);
        // A remainder that is empty after trimming returns null rather than "".
        return rabo.Length > 0 ? rabo : null;
    }

    /// <summary>
    /// Public and writable. Base and Configurada read it on every call, so assigning it sends all
    /// later requests to the new server.
    /// </summary>
    public static string Url = "";
    /// <summary>
    /// Strips trailing slashes so that routes, which all start with "/", join without a double
    /// slash. A null Url becomes "".
    /// </summary>
    private static string Base => (Url ?? "").TrimEnd('/');

    /// <summary>Link do replay na Comunidade.</summary>
    public static string LinkDoReplay(string id) => PribeTia.LinkDoReplay.Montar(Url, id);
    public static bool Configurada => Uri.TryCreate(Url ?? "", UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Host == "localhost" || u.Host == "127.0.0.1");

    /// <summary>
    /// The bearer token added by PedidoCom. Entrar sets it, and it is nulled at the start of
    /// Entrar, when Entrar fails to read the response, and by JsonBruto on any 401.
    /// </summary>
    public static string Sessao { get; private set; }
    public static string Puid { get; private set; }
    public static string Nome { get; private set; }
    /// <summary>
    /// Cleared together with Sessao on a 401. PublicarVersao checks it locally before building any
    /// request.
    /// </summary>
    public static bool Admin { get; private set; }
    public static bool Logado => !string.IsNullOrEmpty(Sessao);
    private static readonly object _travaHttp = new();
    private static readonly object _travaRede = new();
    /// <summary>
    /// -1 means the colour has not been read yet. PedidoCom sends only values from 0 to 17, so -1
    /// leaves the header out. It is volatile because LerCorDoJogo writes it on the game thread
    /// while requests read it from thread-pool continuations.
    /// </summary>
    private static volatile int _corDoJogo = -1;

    /// <summary>
    /// In seconds: 180 is three minutes. SondarVideo uses it as the video limit when a 400 answer
    /// carries no code it recognises.
    /// </summary>
    public const float DURACAO_SERVIDOR_VELHO = 180f;
    /// <summary>
    /// Bytes of the current video upload already read from disk. EnviarVideo resets it, and
    /// ContaEnvio advances it with Interlocked calls.
    /// </summary>
    public static long VideoEnviado;
    /// <summary>
    /// File length of the current upload, set once before the PUT. Together with VideoEnviado it
    /// gives progress, for example 5 of 20 MB.
    /// </summary>
    public static long VideoTotal;

    // ---- Rede no Android ----------------------------------------------------------------------------
    private static volatile bool _redeLiberada;     // liga quando a aba COMUNIDADE abre
    /// <summary>
    /// Once true, it stays true for the rest of the session, and RedeAntes stops counting requests
    /// from then on.
    /// </summary>
    private static volatile bool _redeConfirmada;    // alguma resposta HTTP já chegou nesta sessão
    /// <summary>
    /// Number of watched requests still in flight. Only changed while holding _travaRede.
    /// </summary>
    private static int _redeEmVoo;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange, so the probe is started only once per session.
    /// </summary>
    private static int _sondaPedida;
    /// <summary>
    /// The unscaledTime before which LerCorDoJogo skips its read.
    /// </summary>
    private static float _proximaCor;
    /// <summary>
    /// Error text used whenever a successful response body lacks the expected JSON object shape.
    /// </summary>
    private const string ESTRANHA = "A Comunidade respondeu algo que não entendi.";

    // No Android a Comunidade só conecta depois que a aba COMUNIDADE abre e enquanto a sentinela não desligou a rede.
    public static bool RedeLiberada => !Plataforma.Android || (_redeLiberada && !Sentinela.Desligado("rede"));
    // "Por que a Comunidade está cortada agora" pro DIAGNÓSTICO e a aba COMUNIDADE — null = tudo certo.
    public static string PorqueSemRede
    {
        // Null whenever the sentinel reports no reason for "rede". Otherwise the reason is wrapped
        // in the player-facing instructions.
        get { var porque = Sentinela.MotivoDesligado("rede"); return porque != null ? "Comunidade desligada neste aparelho: " + porque + ". Abra o DIAGNÓSTICO e toque em RELIGAR TUDO." : null; }
    }

    // Motivo pra recusar a requisição agora; null = pode conectar.
    private static string RedeBarrada()
    {
        // Off Android nothing is ever blocked.
        if (!Plataforma.Android) return null;
        var porque = PorqueSemRede;
        // A sentinel shutdown takes priority over the tab not having been opened yet, so the
        // player sees the more serious reason.
        if (porque != null) return porque;
        return _redeLiberada ? null : "a Comunidade só conecta depois que a aba COMUNIDADE abre";
    }

    // Marca "rede" na sentinela na primeira requisição em voo, enquanto nenhuma resposta chegou nesta sessão.
    private static bool RedeAntes()
    {
        // Fast path without the lock: off Android, or once the network is confirmed, nothing is
        // counted, and Enviar then skips RedeDepois.
        if (!Plataforma.Android || _redeConfirmada) return false;
        lock (_travaRede)
        {
            // Checked again inside the lock, because another thread may have confirmed the network
            // between the first check and taking the lock.
            if (_redeConfirmada) return false;
            _redeEmVoo++;
            // Only the step from 0 to 1 marks the sentinel. For example, three parallel first
            // requests mark it once and leave the count at 3.
            if (_redeEmVoo == 1)
                try { Sentinela.Marcar("rede"); } catch { }
            // Returning true obliges Enviar to call RedeDepois for this request.
            return true;
        }
    }

    // Depois de cada requisição vigiada: a primeira resposta confirma a rede; a marca sai quando a rede está
    // confirmada ou quando não sobrou nenhuma requisição em voo.
    private static void RedeDepois(bool chegouResposta)
    {
        lock (_travaRede)
        {
            // Clamped at zero so that an unbalanced call cannot push the count below zero.
            _redeEmVoo = Math.Max(0, _redeEmVoo - 1);
            // The first request that gets any response sets confirmation for the whole session.
            // Later requests skip this bookkeeping entirely.
            if (chegouResposta && !_redeConfirmada)
            {
                _redeConfirmada = true;
                Log("[comunidade] 1ª conexão HTTPS da sessão respondeu: marca \"rede\" da sentinela tirada");
            }
            // Example: two requests are in flight and the first fails, so the count drops to 1 and
            // the mark stays. When the second also fails, the count reaches 0 and the mark is
            // cleared. If either one gets a response, the mark is cleared at once. Sentinel
            // exceptions are swallowed.
            if (_redeConfirmada || _redeEmVoo == 0) try { Sentinela.Limpar("rede"); } catch { }
        }
    }

    // Sonda de rede do celular, uma vez por sessão: testa o gzip e um GET em /api/versao e deixa o resultado
    // no DIAGNÓSTICO.
    public static void Sondar()
    {
        // The probe exists only for Android. On other platforms the diagnostic line is left
        // untouched.
        if (!Plataforma.Android) return;
        // Exchange returns the previous value, so only the first caller sees 0 and continues.
        // Later calls return at once, even while the first probe is still running.
        if (Interlocked.Exchange(ref _sondaPedida, 1) != 0) return;
        // Configurada and the URL are read on the calling thread, before the background task
        // starts.
        var configurada = Configurada;
        var url = Base + "/api/versao";
        var host = "?";
        // host stays "?" when Base is empty or not a valid URL, so the log line can still be
        // built.
        try { host = new Uri(url).Host; } catch { }
        // The diagnostic shows this text until the background task overwrites it with the result.
        Diagnostico.Sonda = "rodando…";
        // Fire-and-forget. The request's exceptions are caught inside, so the task does not end
        // faulted because of the HTTP part.
        _ = Task.Run(async () =>
        {
            // The gzip test runs first and is reported even when the HTTPS part is skipped.
            var gzip = TestarGzip();
            if (!configurada)
            {
                Diagnostico.Sonda = "HTTPS não testado: Comunidade desligada/sem endereço no .cfg · " + gzip;
                Log("[comunidade] sonda (celular): HTTPS não testado (Comunidade desligada) · " + gzip);
                return;
            }
            var falhou = false;
            var relogio = System.Diagnostics.Stopwatch.StartNew();
            string resultado;
            try
            {
                // A 15-second limit that is separate from the client's 25-second timeout.
                // Whichever fires first ends the request with an exception that is reported below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Only the status line is needed, so the body is not downloaded. Because the probe
                // goes through Enviar, it is counted for the sentinel and can confirm the network.
                using var resp = await Enviar(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // Any HTTP status, even 404 or 500, is reported as "ok", because what is being
                // tested is whether the connection answered at all.
                resultado = "HTTPS ok: HTTP " + (int)resp.StatusCode + " em " + relogio.ElapsedMilliseconds + " ms";
            }
            catch (Exception e) { falhou = true; resultado = "HTTPS FALHOU em " + relogio.ElapsedMilliseconds + " ms: " + Cadeia(e); }
            Diagnostico.Sonda = resultado + " · " + gzip;
            // Logged as a warning when the HTTPS part or the gzip part failed.
            Log("[comunidade] sonda (celular) em " + host + ": " + resultado + " · " + gzip, falhou || gzip.StartsWith("gzip FALHOU", StringComparison.Ordinal));
        });
    }

    // Comprime e descomprime um texto curto pra ver se o gzip do aparelho funciona.
    private static string TestarGzip()
    {
        try
        {
            // A known payload, so the round trip can be compared byte for byte.
            var texto = Encoding.UTF8.GetBytes("{\"e\":\"cabecalho\",\"v\":3} BelreRen Replay sonda gzip");
            var comprimido = new MemoryStream();
            // leaveOpen keeps comprimido usable after the compressor is disposed. Disposing is
            // what writes the final gzip block, and without it decompression would see truncated
            // data.
            using (var gz = new GZipStream(comprimido, CompressionLevel.Fastest, true)) gz.Write(texto, 0, texto.Length);
            // Rewound so the decompressor reads from the first compressed byte.
            comprimido.Position = 0;
            var saida = new MemoryStream();
            using (var gz = new GZipStream(comprimido, CompressionMode.Decompress)) gz.CopyTo(saida);
            var de_volta = saida.ToArray();
            // Length is compared first; the byte-by-byte loop then catches content that has the
            // right length but the wrong bytes.
            if (de_volta.Length != texto.Length) return "gzip FALHOU: voltou " + de_volta.Length + " de " + texto.Length + " bytes";
            for (var i = 0; i < de_volta.Length; i++) if (de_volta[i] != texto[i]) return "gzip FALHOU: voltou diferente";
            return "gzip ok";
        }
        catch (Exception e) { return "gzip FALHOU: " + Cadeia(e); }
    }

    /// <summary>
    /// Joins up to three exceptions from the InnerException chain, for example
    /// "HttpRequestException: a ← IOException: b". Newlines are replaced by spaces so the text fits
    /// on one log line.
    /// </summary>
    private static string Cadeia(Exception e)
    {
        var s = new StringBuilder();
        for (var i = 0; e != null && i < 3; i++, e = e.InnerException)
        {
            if (i > 0) s.Append(" ← ");
            s.Append(e.GetType().Name).Append(": ").Append((e.Message ?? "").Replace('\n', ' ').Replace('\r', ' '));
        }
        var t = s.ToString();
        // Anything over 300 characters is cut and ends with "…".
        return t.Length > 300 ? t.Substring(0, 300) + "…" : t;
    }

    // A aba COMUNIDADE chama ao abrir: libera a rede (se a sentinela não desligou) e dispara a sonda.
    public static void LiberarRede()
    {
        if (!Plataforma.Android) return;
        // While the sentinel keeps "rede" off, opening the tab changes nothing and no probe runs.
        if (Sentinela.Desligado("rede")) return;
        // Logs only the first time the network is released.
        if (!_redeLiberada) { _redeLiberada = true; Log("[comunidade] rede liberada (aba COMUNIDADE aberta)"); }
        // Sondar's own once-only guard means that reopening the tab does not probe again.
        try { Sondar(); } catch { }
    }

    // Lê a cor do jogador no máximo a cada 2 segundos; vai no cabeçalho das requisições.
    public static void LerCorDoJogo()
    {
        // Throttle: a read at t=10.0 sets the next allowed time to 12.0, so calls between 10.0 and
        // 12.0 return early. Using unscaledTime keeps it working when the game's time scale is
        // zero.
        if (Time.unscaledTime < _proximaCor) return;
        _proximaCor = Time.unscaledTime + 2f;
        // If the player data is not available, the exception is swallowed and the previous colour
        // is kept.
        try { _corDoJogo = AmongUs.Data.DataManager.Player.Customization.Color; }
        catch { }
    }

    private static void Log(string texto, bool aviso = false)
    {
        // Logging never throws. When Registro is null the message is silently dropped.
        try { if (Plugin.Registro != null) { if (aviso) Plugin.Registro.LogWarning(texto); else Plugin.Registro.LogInfo(texto); } }
        catch { }
    }

    private static string Limitar(string s, int max)
    {
        // Trims first and then cuts, and null becomes "". Example: "  abcdefg  " with max 5 gives
        // "abcde".
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s.Substring(0, max);
    }

    // ---- Pedidos e respostas ------------------------------------------------------------------------

    private static HttpRequestMessage Pedido(HttpMethod m, string rota) => PedidoCom(m, rota, null);

    private static HttpRequestMessage PedidoCom(HttpMethod m, string rota, HttpContent conteudo)
    {
        // The route must start with "/" and any ids in it must already be escaped by the caller.
        var req = new HttpRequestMessage(m, Base + rota);
        // Sent only while a session exists, so requests made after a 401 go out without a token.
        if (Logado) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Sessao);
        var cor = _corDoJogo;
        // Values outside 0–17, including the initial -1, send no colour header. Invariant culture
        // keeps the digits plain.
        if (cor >= 0 && cor <= 17) req.Headers.TryAddWithoutValidation("X-BelreRen-Cor", cor.ToString(CultureInfo.InvariantCulture));
        // The request takes ownership of the content, so disposing the request also disposes the
        // body.
        if (conteudo != null) req.Content = conteudo;
        return req;
    }

    /// <summary>
    /// Serializes with default options, so property names keep their C# spelling (idToken, tamanho,
    /// texto). A null body sends a request without content.
    /// </summary>
    private static Task<Resposta<JsonDocument>> Json(HttpMethod m, string rota, object corpo = null)
        => JsonBruto(m, rota, corpo == null ? null : new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json"));

    private static async Task<Resposta<JsonDocument>> JsonBruto(HttpMethod m, string rota, HttpContent conteudo)
    {
        var r = new Resposta<JsonDocument>();
        // When the server is not configured, the caller's content is disposed here, because no
        // request exists to take ownership of it.
        if (!Configurada)
        {
            try { conteudo?.Dispose(); } catch { }
            r.Erro = "A Comunidade ainda não está no ar.";
            return r;
        }
        try
        {
            // The using disposes the request and its content once the response has been handled.
            using var req = PedidoCom(m, rota, conteudo);
            using var resp = await Enviar(req).ConfigureAwait(false);
            // Status is stored before the body is read, so callers still see it if reading fails.
            r.Status = (int)resp.StatusCode;
            // The whole body is read as a string for both success and error answers.
            var texto = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The message and the short code are both parsed from the same error body.
                r.Erro = ErroDe(texto, r.Status);
                r.Codigo = CodigoDe(texto);
                // A 401 ends the local session: Logado turns false, and later calls go out without
                // a token until Entrar succeeds again.
                if (r.Status == 401)
                {
                    Sessao = null;
                    Admin = false;
                }
                return r;
            }
            // A success with an empty body gives Ok with a null Valor, and the callers' Objeto
            // then returns false. A parsed document belongs to the caller, who disposes it.
            r.Valor = string.IsNullOrWhiteSpace(texto) ? null : JsonDocument.Parse(texto);
        }
        catch (TaskCanceledException) { r.Erro = "A Comunidade demorou pra responder."; }
        catch (HttpRequestException) { r.Erro = "Sem conexão com a Comunidade."; }
        catch (Exception e) { r.Erro = "Erro: " + e.Message; }
        // TaskCanceledException covers the 25-second timeout, and HttpRequestException covers
        // connection failures. Enviar's blocking exception and invalid JSON in a success body fall
        // into the last catch as "Erro: " plus the message.
        return r;
    }

    private static bool Objeto(Resposta<JsonDocument> j, out JsonElement e)
    {
        // e stays default when there is no document, so callers must check the return value before
        // using it.
        e = default;
        if (j.Valor == null) return false;
        e = j.Valor.RootElement;
        // An array or scalar root counts as not an object, and callers then report the ESTRANHA
        // error.
        return e.ValueKind == JsonValueKind.Object;
    }

    // Código curto de erro que o servidor manda ("codigo": só a-z, 0-9, '-' e '_', até 32 letras).
    private static string CodigoDe(string texto)
    {
        // A body that is not JSON, or whose root is not an object, ends in the catch and gives
        // null.
        try
        {
            using var doc = JsonDocument.Parse(texto);
            if (!doc.RootElement.TryGetProperty("codigo", out var c) || c.ValueKind != JsonValueKind.String) return null;
            var codigo = c.GetString();
            // An empty code, or one longer than 32 characters, is ignored.
            if (string.IsNullOrEmpty(codigo) || codigo.Length > 32) return null;
            foreach (var ch in codigo)
                if (!(ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || ch == '-' || ch == '_')) return null;
            return codigo;
        }
        catch { return null; }
    }

    private static string ErroDe(string texto, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(texto);
            // The server's own "erro" text wins whenever it is a JSON string.
            if (doc.RootElement.TryGetProperty("erro", out var e) && e.ValueKind == JsonValueKind.String) return e.GetString();
        }
        catch { }
        // Otherwise a fixed message is chosen by status. For example, a 500 with no usable body
        // gives "A Comunidade respondeu 500.".
        return status switch
        {
            401 => "Sessão expirada — entre de novo.",
            403 => "Sem permissão.",
            404 => "Não encontrado.",
            409 => "Este momento já foi publicado.",
            413 => "Arquivo grande demais.",
            429 => "Muitas ações seguidas — espere um pouco.",
            _ => "A Comunidade respondeu " + status + "."
        };
    }

    private static string S(JsonElement e, string n)
    {
        // Null when the element is not an object, the property is missing, or the value is not a
        // string. A number such as 5 gives null, not "5".
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(n, out var a) || a.ValueKind != JsonValueKind.String) return null;
        return a.GetString();
    }

    private static int I(JsonElement e, string n)
    {
        // Returns 0 for a missing value, a non-number, or a number that does not fit Int32 (3.5 or
        // 1e10), so 0 can mean absent.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(n, out var a) || a.ValueKind != JsonValueKind.Number || !a.TryGetInt32(out var v)) return 0;
        return v;
    }

    private static string[] Nomes(JsonElement e)
    {
        var lista = new List<string>();
        // A non-array gives an empty array, and entries that are not strings are skipped.
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var x in e.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String) lista.Add(x.GetString());
        return lista.ToArray();
    }

    private static Autor AutorDe(JsonElement e)
    {
        var autor = new Autor();
        // The Autor is always created. Its fields stay at their defaults when "autor" is missing
        // or is not an object.
        if (e.TryGetProperty("autor", out var a) && a.ValueKind == JsonValueKind.Object)
        {
            autor.Puid = S(a, "puid");
            autor.Nome = S(a, "nome");
            // Only a literal JSON true marks the author as admin; a string "true" does not.
            autor.Admin = a.TryGetProperty("admin", out var adm) && adm.ValueKind == JsonValueKind.True;
        }
        return autor;
    }

    private static ItemComunidade Item(JsonElement e)
    {
        var item = new ItemComunidade
        {
            Id = S(e, "id"),
            Titulo = S(e, "titulo"),
            CriadoEm = S(e, "criadoEm"),
            Autor = AutorDe(e),
            MapId = I(e, "mapId"),
            Curtidas = I(e, "curtidas"),
            Comentarios = I(e, "comentarios"),
            Vistas = I(e, "vistas"),
            Duracao = e.TryGetProperty("duracao", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetSingle(out var seg) ? seg : 0f,
            EuCurti = e.TryGetProperty("euCurti", out var eu) && eu.ValueKind == JsonValueKind.True,
            NomesVermelhos = !e.TryGetProperty("nomesVermelhos", out var nv) || nv.ValueKind != JsonValueKind.False,
            Anonimizado = e.TryGetProperty("anonimizado", out var an) && an.ValueKind == JsonValueKind.True
        };
        // Replaced only when the property is present, so a missing field keeps the default.
        if (e.TryGetProperty("curtidoPorAdmin", out var adm)) item.CurtidoPorAdmin = Nomes(adm);
        if (item.Comentarios == 0 && e.TryGetProperty("comentarios", out var cs) && cs.ValueKind == JsonValueKind.Array)
            item.Comentarios = cs.GetArrayLength();
        return item;
    }

    // ---- Sessão e versão ----------------------------------------------------------------------------

    public static async Task<Resposta<bool>> Entrar(string idToken, string nome)
    {
        var r = new Resposta<bool>();
        // An empty token fails before any request is made.
        if (string.IsNullOrEmpty(idToken))
        {
            r.Erro = "O jogo ainda não entrou na conta (espere o menu carregar).";
            return r;
        }
        // Cleared before the request, so a failure leaves the client logged out and PedidoCom
        // sends no stale bearer token to /api/sessao.
        Sessao = null;
        // The name is trimmed and cut to 20 characters.
        var b = await Json(HttpMethod.Post, "/api/sessao", new { idToken, nome = Limitar(nome, 20) }).ConfigureAwait(false);
        // The status is copied so the interface can tell a 401 from a 429 or a network failure
        // (status 0).
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        // The document is disposed whether or not it has the expected shape.
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            try
            {
                // Fields are overwritten straight from the response. A missing "sessao" leaves
                // Sessao null, which becomes the error below.
                Sessao = S(e, "sessao");
                Puid = S(e, "puid");
                Nome = S(e, "nome");
                Admin = e.TryGetProperty("admin", out var adm) && adm.ValueKind == JsonValueKind.True;
            }
            catch
            {
                Sessao = null;
                Admin = false;
                r.Erro = ESTRANHA;
                return r;
            }
        }
        // Valor mirrors Logado, so it is true only when a session token was actually received.
        r.Valor = Logado;
        if (!Logado) r.Erro = "A Comunidade não abriu a sessão.";
        return r;
    }

    public static async Task MarcarVisto(string id)
    {
        try
        {
            // Never throws and ignores every failure. It is skipped when logged out or when the id
            // is empty.
            if (!Logado || string.IsNullOrEmpty(id)) return;
            // The id is escaped, so a '/' in it cannot change the route.
            var r = await Json(HttpMethod.Post, "/api/replays/" + Uri.EscapeDataString(id) + "/visto").ConfigureAwait(false);
            // Only the document of a successful response exists to be disposed.
            if (r.Ok) r.Valor?.Dispose();
        }
        catch { }
    }

    public static async Task<VersaoDoServidor> Versao()
    {
        try
        {
            // Returns null instead of an error when not configured, when the request fails, or
            // when the shape is wrong.
            if (!Configurada) return null;
            var b = await Json(HttpMethod.Get, "/api/versao").ConfigureAwait(false);
            if (!b.Ok) return null;
            using (b.Valor)
            {
                if (!Objeto(b, out var e)) return null;
                // Missing strings become "", so callers need no null checks on these fields.
                var v = new VersaoDoServidor { Versao = S(e, "versao") ?? "", Notas = S(e, "notas") ?? "", Sha256 = S(e, "sha256") ?? "" };
                // Each optional field is read in its own try, so a bad "tamanho" does not lose the
                // rest.
                try { if (e.TryGetProperty("tamanho", out var t) && t.ValueKind == JsonValueKind.Number) v.Tamanho = t.GetInt64(); }
                catch { }
                // TemArquivo is true when "dll" is a non-empty string. The file itself is not
                // downloaded here.
                try { v.TemArquivo = e.TryGetProperty("dll", out var d) && d.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(d.GetString()); }
                catch { }
                // A reply without a version counts as no version.
                return string.IsNullOrEmpty(v.Versao) ? null : v;
            }
        }
        catch { return null; }
    }

    // "" = publicada; senão, o motivo.
    public static async Task<string> PublicarVersao(string versao, string notas)
    {
        // Local checks run before the file is read. They spare a large upload that would otherwise
        // be refused.
        if (!Logado) return "Entre na Comunidade primeiro.";
        if (!Admin) return "Só admin publica versão.";
        var arquivo = Plugin.MeuArquivo;
        if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) return "Não achei o arquivo do mod.";
        try
        {
            // The whole assembly file is loaded into memory.
            var bytes = File.ReadAllBytes(arquivo);
            // Capacity estimate: base64 turns every 3 bytes into 4, plus 2048 for keys and notes.
            // For 300 000 bytes that is 400 000 + 2048. A slight underestimate only lets the
            // stream grow.
            var ms = new MemoryStream(bytes.Length / 3 * 4 + 2048);
            // The writer is disposed, which flushes it, before the buffer is used. Otherwise the
            // last bytes of JSON could still be in the writer.
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteString("versao", versao ?? "");
                w.WriteString("notas", notas ?? "");
                w.WriteBase64String("dll", bytes);
                w.WriteEndObject();
            }
            // GetBuffer avoids a copy. The length is limited to ms.Length because the buffer can
            // be larger than its content.
            var corpo = new ByteArrayContent(ms.GetBuffer(), 0, (int)ms.Length);
            corpo.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            // JsonBruto takes ownership of corpo and disposes it together with the request.
            var resp = await JsonBruto(HttpMethod.Post, "/api/versao", corpo).ConfigureAwait(false);
            if (!resp.Ok) return resp.Erro ?? "Não consegui publicar.";
            resp.Valor?.Dispose();
            // Size in KB by integer division, so 1 500 bytes is logged as 1 KB.
            Log("[comunidade] versão " + versao + " publicada pra todo mundo (" + bytes.Length / 1024 + " KB)");
            return "";
        }
        catch (Exception e) { return "Erro ao publicar: " + e.Message; }
    }

    // "versão|zip" ou "" se não deu.
    public static async Task<string> VersaoPublicada()
    {
        try
        {
            // Returns "" for every failure, including when the server is not configured.
            if (!Configurada) return "";
            var b = await Json(HttpMethod.Get, "/api/versao").ConfigureAwait(false);
            if (!b.Ok) return "";
            using (b.Valor)
            {
                if (!Objeto(b, out var e)) return "";
                var versao = S(e, "versao") ?? "";
                var zip = S(e, "zip") ?? "";
                // Example: {"versao":"1.2.0","zip":""} gives "1.2.0|". A missing "versao" gives
                // "".
                return string.IsNullOrEmpty(versao) ? "" : versao + "|" + zip;
            }
        }
        catch { return ""; }
    }

    // ---- Lista, detalhe e downloads -----------------------------------------------------------------

    public static Task<Resposta<KeyValuePair<List<ItemComunidade>, bool>>> Listar(string ordem, int pagina) => Listar(ordem, pagina, null);

    public static async Task<Resposta<KeyValuePair<List<ItemComunidade>, bool>>> Listar(string ordem, int pagina, string jogador)
    {
        var r = new Resposta<KeyValuePair<List<ItemComunidade>, bool>>();
        var quem = (jogador ?? "").Trim();
        // Example: ordem "novos", pagina -3 and jogador " ab " give
        // "/api/replays?ordem=novos&pagina=0&jogador=ab". A single-character player filter is
        // dropped, and longer ones are cut to 20.
        var rota = "/api/replays?ordem=" + Uri.EscapeDataString(ordem) + "&pagina=" + Math.Max(0, pagina) + (quem.Length >= 2 ? "&jogador=" + Uri.EscapeDataString(Limitar(quem, 20)) : "");
        var b = await Json(HttpMethod.Get, rota).ConfigureAwait(false);
        // Errors and status pass straight through to the caller.
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        var itens = new List<ItemComunidade>();
        var temMais = false;
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            try
            {
                // Entries that are not objects are skipped silently. A missing or wrong-type
                // "itens" gives an empty list.
                if (e.TryGetProperty("itens", out var lista) && lista.ValueKind == JsonValueKind.Array)
                    foreach (var x in lista.EnumerateArray())
                        if (x.ValueKind == JsonValueKind.Object) itens.Add(Item(x));
                // Only a literal true means another page exists.
                temMais = e.TryGetProperty("temMais", out var tm) && tm.ValueKind == JsonValueKind.True;
            }
            catch
            {
                r.Erro = ESTRANHA;
                return r;
            }
        }
        // Key is the page's items; Value says whether another page can be requested.
        r.Valor = new KeyValuePair<List<ItemComunidade>, bool>(itens, temMais);
        return r;
    }

    public static async Task<Resposta<DetalheComunidade>> Abrir(string id)
    {
        var r = new Resposta<DetalheComunidade>();
        // The id is escaped into the path.
        var b = await Json(HttpMethod.Get, "/api/replays/" + Uri.EscapeDataString(id)).ConfigureAwait(false);
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            try
            {
                // Item also fills the comment count from the "comentarios" array through its
                // length fallback.
                var det = new DetalheComunidade { Item = Item(e) };
                // When the answer has no id, the requested one is used, so later likes and
                // comments still have a route.
                if (string.IsNullOrEmpty(det.Item.Id)) det.Item.Id = id;
                // Only a literal true lets the interface offer deletion.
                det.PodeApagar = e.TryGetProperty("podeApagar", out var pa) && pa.ValueKind == JsonValueKind.True;
                if (e.TryGetProperty("comentarios", out var cs) && cs.ValueKind == JsonValueKind.Array)
                    foreach (var c in cs.EnumerateArray())
                        if (c.ValueKind == JsonValueKind.Object) det.Comentarios.Add(LerComentario(c));
                // Puts replies under their parents before the detail is returned.
                OrdenarRespostas(det.Comentarios);
                r.Valor = det;
            }
            catch { r.Erro = ESTRANHA; }
        }
        return r;
    }

    /// <summary>
    /// Limit of 4 MB + 1 KB, which is 4 195 328 bytes.
    /// </summary>
    public static Task<Resposta<byte[]>> BaixarTrecho(string id) => Bytes("/api/replays/" + Uri.EscapeDataString(id) + "/arquivo", 4 * 1024 * 1024 + 1024);

    /// <summary>
    /// Limit of 900 KB, which is 921 600 bytes.
    /// </summary>
    public static Task<Resposta<byte[]>> BaixarCapa(string id) => Bytes("/api/replays/" + Uri.EscapeDataString(id) + "/capa", 900 * 1024);

    private static async Task<Resposta<byte[]>> Bytes(string rota, long maximo)
    {
        var r = new Resposta<byte[]>();
        // Nothing to dispose here, since Bytes builds its own request without content.
        if (!Configurada)
        {
            r.Erro = "A Comunidade ainda não está no ar.";
            return r;
        }
        try
        {
            using var req = Pedido(HttpMethod.Get, rota);
            // Only the headers are awaited, so the body can be streamed and cut off once it passes
            // the limit.
            using var resp = await Enviar(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            r.Status = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read as text only for ErroDe; Codigo is not filled on this
                // path.
                r.Erro = ErroDe(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), r.Status);
                return r;
            }
            // The declared length is checked first. A missing Content-Length compares false, and
            // the loop's check applies instead.
            if (resp.Content.Headers.ContentLength > maximo)
            {
                r.Erro = "Arquivo grande demais.";
                return r;
            }
            using var fluxo = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var ms = new MemoryStream();
            // 80 KB read buffer.
            var buf = new byte[81920];
            int n;
            while ((n = await fluxo.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
            {
                ms.Write(buf, 0, n);
                // Checked after every write. For the 921 600-byte cover limit, a larger body with
                // no declared length fails after at most 12 full buffers (983 040 bytes).
                if (ms.Length > maximo)
                {
                    r.Erro = "Arquivo grande demais.";
                    return r;
                }
            }
            // The accumulated bytes are copied out only after the whole body arrived within the
            // limit.
            r.Valor = ms.ToArray();
        }
        catch (TaskCanceledException) { r.Erro = "A Comunidade demorou pra responder."; }
        catch (HttpRequestException) { r.Erro = "Sem conexão com a Comunidade."; }
        catch (Exception e) { r.Erro = "Erro: " + e.Message; }
        return r;
    }

    /// <summary>
    /// SHA-256 written as 64 lowercase hex characters. It is used to pair the name-free cover with
    /// capa.png.
    /// </summary>
    private static string Hash(byte[] b)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var h = sha.ComputeHash(b);
        var s = new StringBuilder(h.Length * 2);
        foreach (var x in h) s.Append(x.ToString("x2"));
        return s.ToString();
    }

    // ---- Capa sem nomes ------------------------------------------------------------------------------

    /// <summary>Nome do arquivo da capa sem nomes, na pasta do salvo, ao lado de capa.png.</summary>
    public const string ARQUIVO_CAPA_SEM_NOMES = "capa-sem-nomes.png";
    /// <summary>
    /// Holds the hash of capa.png taken at the moment the name-free cover was stored.
    /// </summary>
    private const string ARQUIVO_PAR_DA_CAPA = "capa-sem-nomes.de";

    public static string CaminhoCapaSemNomes(Salvo s)
    {
        // Null for a null save or an empty Pasta, and callers treat that as no cover.
        return s != null && !string.IsNullOrEmpty(s.Pasta) ? Path.Combine(s.Pasta, ARQUIVO_CAPA_SEM_NOMES) : null;
    }

    // Bolso provisório: a capa sem nomes espera aqui até o salvo ser criado.
    private static byte[] _pendente;

    /// <summary>
    /// True only for a non-empty array.
    /// </summary>
    public static bool TemCapaSemNomesPendente => _pendente is { Length: > 0 };
    public static void CapaSemNomesPendente(byte[] png)
    {
        // An empty array is stored as null, so a later GuardarCapaSemNomesPendente finds the
        // pocket empty.
        _pendente = png is { Length: > 0 } ? png : null;
        // Logged as a warning when nothing was stored, because publishing with hidden names will
        // then be refused.
        Log("[comunidade] capa sem nomes no bolso: " + (_pendente != null ? (_pendente.Length / 1024) + " KB" : "NENHUMA (a publicação com nomes escondidos vai recusar)"), _pendente == null);
    }

    public static void EsvaziarCapaSemNomes()
    {
        // Logs only when something was actually discarded.
        var tinha = _pendente != null;
        _pendente = null;
        if (tinha) Log("[comunidade] capa sem nomes: bolso esvaziado");
    }

    public static bool HerdarCapaSemNomes(Salvo antigo)
    {
        // Reads the old save's cover only when its pairing still checks out, and onde receives the
        // reason otherwise.
        byte[] png = LerCapaSemNomes(antigo, out var onde);
        // On failure the pocket becomes null, which discards any cover that was already pending.
        _pendente = png;
        Log("[comunidade] capa sem nomes herdada de " + (antigo != null ? antigo.Id : "?") + ": " + (png != null ? (png.Length / 1024) + " KB" : "não deu (" + onde + ")"), png == null);
        return png != null;
    }

    // O bolso provisório é esvaziado SEMPRE.
    public static bool GuardarCapaSemNomesPendente(Salvo s)
    {
        // The pocket is taken and cleared before storing, so it ends up empty even if the write
        // below fails.
        var png = _pendente;
        _pendente = null;
        if (png == null) { Log("[comunidade] capa sem nomes de " + (s != null ? s.Id : "?") + ": o bolso estava vazio — este salvo não publica com nomes escondidos", true); return false; }
        return GuardarCapaSemNomes(s, png);
    }

    /// <summary>
    /// Checks the pairing without reading the PNG into memory.
    /// </summary>
    public static bool TemCapaSemNomes(Salvo s, out string porque) => ParDaCapaValido(s, out _, out porque);

    public static bool GuardarCapaSemNomes(Salvo s, byte[] capaSemNomes)
    {
        try
        {
            // Missing save, missing folder, or empty bytes store nothing.
            if (s == null || string.IsNullOrEmpty(s.Pasta) || capaSemNomes == null || capaSemNomes.Length == 0)
            {
                Log("[comunidade] capa sem nomes: nada pra guardar", true);
                return false;
            }
            // Without capa.png there is nothing to hash, so no pairing can exist.
            if (!File.Exists(s.ArquivoCapa))
            {
                Log("[comunidade] capa sem nomes de " + s.Id + ": o salvo não tem capa.png — não guardei", true);
                return false;
            }
            // The hash is taken from the current capa.png before anything is written.
            var hashDaCapa = Hash(File.ReadAllBytes(s.ArquivoCapa));
            var aqui = CaminhoCapaSemNomes(s);
            var tmp = aqui + ".tmp";
            // Written to a .tmp file first, so the final name only receives a file that was
            // completely written.
            File.WriteAllBytes(tmp, capaSemNomes);
            // The old file is deleted first because File.Move here is called without overwrite.
            if (File.Exists(aqui)) File.Delete(aqui);
            File.Move(tmp, aqui);
            // The pairing file is written last. If anything earlier throws, no new pair is
            // recorded.
            File.WriteAllText(Path.Combine(s.Pasta, ARQUIVO_PAR_DA_CAPA), hashDaCapa);
            Log("[comunidade] capa sem nomes guardada em " + s.Id + " (" + (capaSemNomes.Length / 1024) + " KB)");
            return true;
        }
        catch (Exception e)
        {
            // Any IO error is logged and returns false, never an exception.
            Log("[comunidade] capa sem nomes de " + (s?.Id ?? "?") + ": " + e.Message, true);
            return false;
        }
    }

    // Só vale se TODOS os pares conferem: o arquivo, a foto original e o hash do par. A capa editada depois muda o
    // hash e inválida o par: nunca publicar uma miniatura que não bate com as cores que mostra.
    private static bool ParDaCapaValido(Salvo s, out string arq, out string porque)
    {
        arq = null;
        porque = null;
        try
        {
            // Checks run in a fixed order, and the first failure's reason is returned.
            arq = CaminhoCapaSemNomes(s);
            if (arq == null || !File.Exists(arq))
            {
                // Names the imported case, because imported saves arrive without this file.
                porque = "este momento foi salvo sem a capa sem nomes" + (s is { Importado: true } ? " (veio importado de outro PC)" : "");
                return false;
            }
            if (!File.Exists(s.ArquivoCapa))
            {
                porque = "este momento não tem capa";
                return false;
            }
            var par = Path.Combine(s.Pasta, ARQUIVO_PAR_DA_CAPA);
            if (!File.Exists(par))
            {
                porque = "falta o par da capa";
                return false;
            }
            // Ignores case and surrounding whitespace in the pairing file. Example: editing
            // capa.png after the photo changes its hash, and validation fails with "a capa
            // mudou…".
            if (!string.Equals(File.ReadAllText(par).Trim(), Hash(File.ReadAllBytes(s.ArquivoCapa)), StringComparison.OrdinalIgnoreCase))
            {
                porque = "a capa mudou depois da foto sem nomes";
                return false;
            }
            // A zero-byte file fails even when the hashes match.
            if (new FileInfo(arq).Length == 0)
            {
                porque = "o arquivo da capa sem nomes está vazio";
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            porque = "erro ao ler a capa sem nomes: " + e.Message;
            return false;
        }
    }

    public static byte[] LerCapaSemNomes(Salvo s, out string porque)
    {
        // Validation runs first, so only a properly paired cover is ever read.
        if (!ParDaCapaValido(s, out var arq, out porque)) return null;
        try
        {
            var png = File.ReadAllBytes(arq);
            // Checked again on the bytes actually read, in case the file changed after validation.
            if (png.Length == 0) { porque = "o arquivo da capa sem nomes está vazio"; return null; }
            return png;
        }
        catch (Exception e)
        {
            porque = "erro ao ler a capa sem nomes: " + e.Message;
            return null;
        }
    }

    // Tira UMA foto sem nome nenhum: desliga os renderers do nome (ou zera o alfa do texto) e repõe tudo no fim,
    // sempre. null = falhou.
    public static byte[] FotografarSemNomes(Func<byte[]> fotografar)
    {
        // A null callback returns null without touching any name.
        if (fotografar == null) return null;
        var desligados = new List<Renderer>();
        var apagados = new List<KeyValuePair<TMPro.TextMeshPro, Color>>();
        // Keyed by each name object's native pointer, so a player found twice (LocalPlayer is
        // usually also in Palco.Lista) is hidden and restored once.
        var vistos = new HashSet<nint>();
        // The flag's previous value, restored in finally.
        var antes = Olhos.SemNomes;
        var sem = 0;

        void Apagar(PlayerControl pc)
        {
            try
            {
                // Players without cosmetics or without a name text are skipped.
                if (pc == null || pc.cosmetics == null) return;
                var nome = pc.cosmetics.nameText;
                // Add returns false for a pointer already seen, which stops a second pass.
                if (nome == null || !vistos.Add(nome.Pointer)) return;
                var renderers = 0;
                try
                {
                    // true also includes inactive children.
                    var lista = nome.GetComponentsInChildren<Renderer>(true);
                    if (lista != null)
                        foreach (var rd in lista)
                        {
                            if (rd == null) continue;
                            renderers++;
                            // Only renderers that were enabled are recorded, so the finally block
                            // turns back on exactly those and leaves already-hidden ones hidden.
                            if (rd.enabled)
                            {
                                rd.enabled = false;
                                desligados.Add(rd);
                            }
                        }
                }
                catch { }
                // If any renderer exists, even one already off, the alpha path below is skipped.
                if (renderers > 0)
                {
                    sem++;
                    return;
                }
                // Fallback when there are no renderers: the original colour is saved before alpha
                // is set to zero.
                var cor = nome.color;
                apagados.Add(new KeyValuePair<TMPro.TextMeshPro, Color>(nome, cor));
                cor.a = 0f;
                nome.color = cor;
                // The mesh is rebuilt so the invisible colour applies before the photo is taken.
                try { nome.ForceMeshUpdate(false, false); } catch { }
                sem++;
            }
            catch { }
        }

        try
        {
            // Set before the names are hidden, and kept on while the photo is taken.
            Olhos.SemNomes = true;
            foreach (var ator in Palco.Lista)
                if (ator != null) Apagar(ator.Pc);
            // Also covers the local player if it is not in Palco.Lista.
            try { Apagar(PlayerControl.LocalPlayer); } catch { }
            // The photo is taken while every name found is hidden. Its bytes, or null, are the
            // result.
            var png = fotografar();
            Log("[comunidade] capa sem nomes fotografada: " + (png != null ? (png.Length / 1024) + " KB" : "FALHOU") + " (" + sem + " nome(s) escondido(s): " + desligados.Count + " renderer(s) desligado(s), " + apagados.Count + " por alfa)", png == null);
            return png;
        }
        catch (Exception e)
        {
            Log("[comunidade] capa sem nomes: " + e.Message, true);
            return null;
        }
        finally
        {
            // Restore runs even when the callback throws. Each step has its own try, so one
            // failure does not stop the rest.
            foreach (var rd in desligados)
            {
                try { if (rd != null) rd.enabled = true; } catch { }
            }
            foreach (var par in apagados)
            {
                try
                {
                    if (par.Key != null)
                    {
                        par.Key.color = par.Value;
                        par.Key.ForceMeshUpdate(false, false);
                    }
                }
                catch { }
            }
            // Restored last, after the names are visible again.
            Olhos.SemNomes = antes;
        }
    }

    // ---- Publicação ----------------------------------------------------------------------------------

    // Partida que veio do BELREREN BR: o começo do trecho descomprimido traz "origem":"belreren-br".
    public static bool DoBelrerenBr(byte[] trecho)
    {
        // Empty or null input gives false.
        if (trecho == null || trecho.Length == 0) return false;
        try
        {
            using var ms = new MemoryStream(trecho, false);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var leitor = new StreamReader(gz, new UTF8Encoding(false));
            // Only the first 256 K characters of the decompressed text are searched. A marker
            // further in is not found.
            var buf = new char[256 * 1024];
            var n = leitor.ReadBlock(buf, 0, buf.Length);
            // Input that is not valid gzip throws and gives false through the catch.
            return new string(buf, 0, n).IndexOf("\"origem\":\"belreren-br\"", StringComparison.Ordinal) >= 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// The short overload hides names and keeps chat visible.
    /// </summary>
    public static Task<Resposta<string>> Publicar(Salvo s, string titulo) => Publicar(s, titulo, true, false);

    public static async Task<Resposta<string>> Publicar(Salvo s, string titulo, bool esconderNomes, bool esconderChat)
    {
        var r = new Resposta<string>();
        if (s == null)
        {
            r.Erro = "Nada pra publicar.";
            return r;
        }
        if (!Logado)
        {
            r.Erro = "Entre na Comunidade primeiro.";
            return r;
        }
        // The 0.5 s margin lets a one-hour save with rounding through: 3600.4 passes, 3601 is
        // refused.
        if (s.Duracao > 3600.5f)
        {
            r.Erro = "A Comunidade aceita até " + Gravacao.Relogio(3600f) + " — abra esta partida e salve um pedaço dela.";
            return r;
        }
        try
        {
            // A missing file throws and ends up as "Erro: " in the outer catch.
            var trecho = File.ReadAllBytes(s.ArquivoTrecho);
            // Checked on the original bytes, before any anonymization.
            if (DoBelrerenBr(trecho))
            {
                r.Erro = "Partida do BELREREN BR não vai para a Comunidade.";
                return r;
            }
            byte[] capa;
            if (esconderNomes)
            {
                // With hidden names, only the validated name-free cover can be used; there is no
                // fallback to capa.png.
                capa = LerCapaSemNomes(s, out var porque);
                Log("[comunidade] publicar " + s.Id + ": capa sem nomes: " + (capa != null ? "sim" : "não (" + porque + ")"), capa == null);
                if (capa == null)
                {
                    r.Erro = "A miniatura pública deste momento ainda mostraria os nomes (" + porque + "), então não publiquei.";
                    r.Detalhe = "capa sem nomes: " + porque;
                    return r;
                }
            }
            else
            {
                // Without hidden names, the ordinary cover is used when it exists.
                capa = File.Exists(s.ArquivoCapa) ? File.ReadAllBytes(s.ArquivoCapa) : null;
            }
            // A raw piece over 8 MB is refused before the expensive anonymization. The 4 MB limit
            // is applied afterwards, to the bytes that are actually sent.
            if (trecho.Length > 8 * 1024 * 1024)
            {
                r.Erro = "O trecho passou de 4 MB — salve um momento menor.";
                return r;
            }
            // A missing cover, or one over 819 200 bytes, is refused.
            if (capa == null || capa.Length > 800 * 1024)
            {
                r.Erro = "Escolha uma capa (até 800 KB).";
                return r;
            }
            // When false, the recorder's own name is also replaced by a colour.
            var daCasa = QuemGravouEhDaCasa(s, out var porqueFora);
            if (!daCasa && esconderNomes)
                Log("[comunidade] publicar " + s.Id + ": quem gravou é de fora (" + porqueFora + ") — o nome dele vira cor também");
            Anonimizacao anon = null;
            if (esconderNomes || esconderChat)
            {
                Anonimizacao an;
                try
                {
                    // Any exception stops the publication, so real names are never sent when
                    // hiding was requested.
                    an = Trecho.AnonimizarComResumo(trecho, esconderNomes, esconderChat, daCasa);
                }
                catch (Exception e)
                {
                    Log("[comunidade] publicar " + s.Id + ": NÃO publiquei — a troca de nomes/chat falhou: " + e.GetType().Name + ": " + e.Message, true);
                    r.Erro = "Não consegui esconder os nomes deste momento, então não publiquei.";
                    return r;
                }
                // The published bytes replace trecho in memory; the file on disk keeps the real
                // names.
                trecho = an.Bytes;
                anon = an;
                if (esconderNomes)
                {
                    // The title goes through the same name-to-colour mapping as the replay.
                    var novo = an.Texto(titulo ?? "");
                    if (novo != (titulo ?? ""))
                        Log("[comunidade] publicar " + s.Id + ": o título tinha nome de jogador — trocado pela cor");
                    titulo = novo;
                }
                // Summary for the interface. The "; atenção: N…" suffix is what RessalvaCurta
                // reads back.
                r.Detalhe = an.Resumo + (esconderNomes ? "; capa sem nomes" : "");
                if (esconderNomes && an.NomesQueSaoCor > 0)
                    r.Detalhe += "; atenção: " + an.NomesQueSaoCor + " jogador(es) com nick de cor continuam sendo chamados assim no chat";
                Log("[comunidade] publicar " + s.Id + ": " + an.Resumo + "; " + trecho.Length / 1024 + " KB (a cópia local continua com os nomes reais)" + (esconderNomes && !daCasa ? " (quem gravou é de fora: o nome dele também vira cor)" : ""));
            }
            else
            {
                Log("[comunidade] publicar " + s.Id + ": nomes e chat REAIS (ele escolheu não esconder)");
            }
            // Final limit of 4 194 304 bytes on the anonymized bytes, which is 1 KB under what
            // BaixarTrecho accepts.
            if (trecho.Length > 4 * 1024 * 1024)
            {
                r.Erro = "O trecho passou de 4 MB — salve um momento menor.";
                return r;
            }
            // Built after anonymization, so colours can stand in for names.
            var jogadores = JogadoresDaPublicacao(s, anon, esconderNomes);
            Log("[comunidade] publicar " + s.Id + ": " + jogadores.Count + " jogador(es) vão pra busca \"replays com você\"" + (esconderNomes ? " (as CORES, porque os nomes estão escondidos)" : ""));
            HttpContent corpo;
            try
            {
                // The title is cut to 60 characters.
                corpo = CorpoDaPublicacao(Limitar(titulo, 60), s, trecho, capa, esconderNomes, jogadores);
            }
            catch (Exception e)
            {
                Log("[comunidade] publicar " + s.Id + ": NÃO publiquei — não consegui montar o corpo (" + e.GetType().Name + "): " + e.Message, true);
                // Out-of-memory gets its own message, because the whole body is held in memory as
                // base64.
                r.Erro = e is OutOfMemoryException ? "Faltou memória pra montar a publicação — salve um momento menor." : "Não consegui montar a publicação.";
                return r;
            }
            // Sent through JsonBruto, so a 409 becomes the "already published" message.
            var resp = await JsonBruto(HttpMethod.Post, "/api/replays", corpo).ConfigureAwait(false);
            if (!resp.Ok)
            {
                r.Erro = resp.Erro;
                r.Status = resp.Status;
                return r;
            }
            using (resp.Valor)
            {
                // The new replay's id. When it is missing, the call is reported as ESTRANHA.
                r.Valor = Objeto(resp, out var e) ? S(e, "id") : null;
            }
            if (string.IsNullOrEmpty(r.Valor)) r.Erro = ESTRANHA;
        }
        catch (Exception e)
        {
            r.Erro = "Erro: " + e.Message;
        }
        return r;
    }

    // A partida de origem do salvo foi gravada neste PC (e não importada)?
    private static bool QuemGravouEhDaCasa(Salvo s, out string porque)
    {
        porque = null;
        // Every failure fills porque, which Publicar logs.
        if (s == null)
        {
            porque = "sem salvo";
            return false;
        }
        // Imported saves never count as recorded here.
        if (s.Importado)
        {
            porque = "o salvo está marcado como importado";
            return false;
        }
        var origem = s.Origem;
        if (string.IsNullOrEmpty(origem))
        {
            porque = "o salvo não diz de que partida veio";
            return false;
        }
        // Separators and ':' are refused, so Path.Combine cannot point outside the catalog
        // folders.
        if (origem.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
        {
            porque = "a origem do salvo não é um nome de pasta";
            return false;
        }
        try
        {
            // Pasta is checked before PastaOlho, and the first folder where the match exists
            // decides.
            foreach (var pasta in new[] { Catalogo.Pasta, Catalogo.PastaOlho })
            {
                if (string.IsNullOrEmpty(pasta)) continue;
                var aqui = Path.Combine(pasta, origem);
                if (!Directory.Exists(aqui)) continue;
                // The presence of importada.json marks the match as imported. Example: origem
                // "abc" found in PastaOlho without that file gives true.
                if (File.Exists(Path.Combine(aqui, "importada.json")))
                {
                    porque = "a partida de origem foi importada de outro PC (quem gravou é de lá)";
                    return false;
                }
                return true;
            }
            // Not found in either folder gives false.
            porque = "a partida de origem não está nas partidas deste PC";
            return false;
        }
        catch (Exception e)
        {
            porque = "não consegui conferir a origem: " + e.Message;
            return false;
        }
    }

    // Até 30 nomes pra busca "replays com você": as cores quando os nomes estão escondidos, senão os nomes reais.
    private static List<string> JogadoresDaPublicacao(Salvo s, Anonimizacao an, bool esconderNomes)
    {
        var lista = new List<string>();
        try
        {
            // With hidden names, each person's colour alias is used, falling back to p.Real when
            // the alias is blank. The list stops at 30 entries.
            if (an != null && esconderNomes)
            {
                foreach (var p in an.Pessoas)
                {
                    var nome = !string.IsNullOrWhiteSpace(p.Anonimo) ? p.Anonimo : p.Real;
                    if (!string.IsNullOrWhiteSpace(nome)) lista.Add(nome);
                    if (lista.Count >= 30) break;
                }
                return lista;
            }
            ItemReplay partida = null;
            var origem = s?.Origem;
            if (!string.IsNullOrEmpty(origem))
            {
                // The Id match ignores case.
                foreach (var i in Catalogo.Todas)
                {
                    if (i != null && string.Equals(i.Id, origem, StringComparison.OrdinalIgnoreCase))
                    {
                        partida = i;
                        break;
                    }
                }
            }
            // Without hidden names, the catalog entry's names are used, up to 30.
            if (partida != null && partida.Nomes != null)
            {
                foreach (var nome in partida.Nomes)
                {
                    if (!string.IsNullOrWhiteSpace(nome)) lista.Add(nome);
                    if (lista.Count >= 30) break;
                }
            }
            // Fallback when the catalog gave no names: real names first, then aliases.
            if (lista.Count == 0 && an != null)
            {
                foreach (var p in an.Pessoas)
                {
                    var nome = !string.IsNullOrWhiteSpace(p.Real) ? p.Real : p.Anonimo;
                    if (!string.IsNullOrWhiteSpace(nome)) lista.Add(nome);
                    if (lista.Count >= 30) break;
                }
            }
        }
        catch (Exception e)
        {
            // Errors are logged, and whatever was collected so far is returned.
            Log("[comunidade] jogadores da publicação: " + e.Message);
        }
        return lista;
    }

    private static HttpContent CorpoDaPublicacao(string titulo, Salvo s, byte[] trecho, byte[] capa, bool anonimizado, List<string> jogadores)
    {
        // Capacity estimate as in PublicarVersao: base64 size of both blobs plus 4096 for the
        // other fields.
        var ms = new MemoryStream((trecho.Length + capa.Length) / 3 * 4 + 4096);
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("titulo", titulo ?? "");
            w.WriteString("momento", s.Momento ?? "");
            w.WriteNumber("mapId", s.MapId);
            // Rounded and at least 1: 0.3 becomes 1 and 59.6 becomes 60. Math.Round rounds halves
            // to even, so 2.5 becomes 2.
            w.WriteNumber("duracao", (int)Math.Max(1d, Math.Round(s.Duracao)));
            w.WriteBoolean("nomesVermelhos", s.NomesVermelhos);
            w.WriteBoolean("anonimizado", anonimizado);
            // "jogadores" is left out when the list is empty.
            if (jogadores != null && jogadores.Count > 0)
            {
                w.WriteStartArray("jogadores");
                // Each name is cut to 20 characters.
                foreach (var j in jogadores) w.WriteStringValue(Limitar(j, 20));
                w.WriteEndArray();
            }
            w.WriteBase64String("trecho", trecho);
            w.WriteBase64String("capa", capa);
            w.WriteEndObject();
        }
        // GetBuffer avoids copying the large body, and the length is limited to what was written.
        var corpo = new ByteArrayContent(ms.GetBuffer(), 0, (int)ms.Length);
        corpo.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return corpo;
    }

    // ---- Curtidas e comentários ----------------------------------------------------------------------

    public static async Task<Resposta<ItemComunidade>> Curtir(ItemComunidade item)
    {
        var r = new Resposta<ItemComunidade>();
        // The item's id is escaped into the route.
        var b = await Json(HttpMethod.Post, "/api/replays/" + Uri.EscapeDataString(item.Id) + "/curtida").ConfigureAwait(false);
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            try
            {
                // The count is updated only for a valid Int32; otherwise the old one stays.
                if (e.TryGetProperty("curtidas", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var curtidas))
                    item.Curtidas = curtidas;
                // The passed item is changed in place, and the same object is returned in Valor.
                item.EuCurti = e.TryGetProperty("euCurti", out var eu) && eu.ValueKind == JsonValueKind.True;
                // The admin list is replaced only when the answer includes it.
                if (e.TryGetProperty("curtidoPorAdmin", out var adm)) item.CurtidoPorAdmin = Nomes(adm);
            }
            catch
            {
                r.Erro = ESTRANHA;
                return r;
            }
        }
        r.Valor = item;
        return r;
    }

    // Cada resposta logo abaixo do comentário que ela responde, em ordem de criação; órfãs no fim.
    public static void OrdenarRespostas(List<Comentario> lista)
    {
        // Lists with fewer than two comments are already in order.
        if (lista == null || lista.Count < 2) return;
        var respostas = new Dictionary<string, List<Comentario>>();
        var raizes = new List<Comentario>();
        foreach (var c in lista)
        {
            // A comment with no RespondeA is a root, and roots keep their original order.
            if (string.IsNullOrEmpty(c.RespondeA))
            {
                raizes.Add(c);
            }
            else
            {
                // Replies are grouped by the id they answer.
                if (!respostas.TryGetValue(c.RespondeA, out var filhos)) respostas[c.RespondeA] = filhos = new List<Comentario>();
                filhos.Add(c);
            }
        }
        var ordenada = new List<Comentario>(lista.Count);
        foreach (var c in raizes)
        {
            ordenada.Add(c);
            // Example: [A, r1(A, t2), B, r2(A, t1), r3(X)] becomes [A, r2, r1, B, r3]. Only
            // replies to roots are attached; replies to replies end up with the orphans.
            if (c.Id != null && respostas.TryGetValue(c.Id, out var filhos))
            {
                // Sorted by ordinal comparison of the CriadoEm text, with missing timestamps
                // first.
                filhos.Sort((a, b) => string.CompareOrdinal(a.CriadoEm ?? "", b.CriadoEm ?? ""));
                ordenada.AddRange(filhos);
                // Removing the matched group leaves only orphans in the dictionary.
                respostas.Remove(c.Id);
            }
        }
        // Orphans are not sorted and come in the dictionary's enumeration order.
        foreach (var resto in respostas.Values) ordenada.AddRange(resto);
        lista.Clear();
        // The caller's list object is refilled in place.
        lista.AddRange(ordenada);
    }

    private static Comentario LerComentario(JsonElement c)
    {
        // Missing strings stay null; Autor is always set.
        var cm = new Comentario { Id = S(c, "id"), Texto = S(c, "texto"), CriadoEm = S(c, "criadoEm"), Autor = AutorDe(c) };
        // Each optional field is read in its own try, so one bad value does not lose the whole
        // comment.
        try { cm.RespondeA = c.TryGetProperty("respondeA", out var ra) && ra.ValueKind == JsonValueKind.String ? ra.GetString() : null; }
        catch { }
        // GetInt32 throws for a number that is not an Int32, and the likes then stay 0.
        try { if (c.TryGetProperty("curtidas", out var cu) && cu.ValueKind == JsonValueKind.Number) cm.Curtidas = cu.GetInt32(); }
        catch { }
        try { cm.EuCurti = c.TryGetProperty("euCurti", out var eu) && eu.ValueKind == JsonValueKind.True; }
        catch { }
        return cm;
    }

    public static Task<Resposta<Comentario>> Comentar(string replayId, string texto) => Comentar(replayId, texto, null);

    public static async Task<Resposta<Comentario>> Comentar(string replayId, string texto, string respondeA)
    {
        var r = new Resposta<Comentario>();
        object corpo;
        // respondeA is left out of the body when empty. The text is trimmed and cut to 300
        // characters.
        if (!string.IsNullOrEmpty(respondeA)) corpo = new { texto = Limitar(texto, 300), respondeA };
        else corpo = new { texto = Limitar(texto, 300) };
        var b = await Json(HttpMethod.Post, "/api/replays/" + Uri.EscapeDataString(replayId) + "/comentarios", corpo).ConfigureAwait(false);
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            // The server's copy of the new comment is returned, with its id and time.
            try { r.Valor = LerComentario(e); }
            catch { r.Erro = ESTRANHA; }
        }
        return r;
    }

    public static async Task<Resposta<bool>> CurtirComentario(Comentario cm)
    {
        var r = new Resposta<bool>();
        // The passed comment is updated in place on success.
        var b = await Json(HttpMethod.Post, "/api/comentarios/" + Uri.EscapeDataString(cm.Id) + "/curtida").ConfigureAwait(false);
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            try
            {
                if (e.TryGetProperty("curtidas", out var c) && c.ValueKind == JsonValueKind.Number) cm.Curtidas = c.GetInt32();
                cm.EuCurti = e.TryGetProperty("euCurti", out var eu) && eu.ValueKind == JsonValueKind.True;
                // Valor is true only after the answer was read.
                r.Valor = true;
            }
            catch { r.Erro = ESTRANHA; }
        }
        return r;
    }

    // Link de uso único pra entrar no site com a mesma sessão; só aceita o formato esperado.
    public static async Task<Resposta<string>> LinkDeEntrarNoSite()
    {
        var r = new Resposta<string>();
        if (!Logado)
        {
            r.Erro = "Entre na Comunidade primeiro.";
            return r;
        }
        // A POST without a body, so it relies on the bearer session.
        var b = await Json(HttpMethod.Post, "/api/sessao/web").ConfigureAwait(false);
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            var url = S(e, "url");
            var prefixo = Base + "/entrar?c=";
            // Accepted only as Base + "/entrar?c=" followed by 1 to 64 characters. Any other host
            // or path fails here.
            var ok = url != null && url.StartsWith(prefixo, StringComparison.Ordinal) && url.Length > prefixo.Length && url.Length <= prefixo.Length + 64;
            if (ok)
            {
                foreach (var ch in url.Substring(prefixo.Length))
                {
                    // Only letters, digits, '-' and '_' are allowed after the prefix. An '&' or
                    // '%' refuses the link.
                    if (!(ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9' || ch == '-' || ch == '_'))
                    {
                        ok = false;
                        break;
                    }
                }
            }
            // A rejected link is never returned, so the caller has nothing to open.
            if (!ok)
            {
                r.Erro = "O servidor mandou um link estranho — não abri.";
                return r;
            }
            r.Valor = url;
        }
        return r;
    }

    // ---- Vídeo ---------------------------------------------------------------------------------------

    // Pergunta ao servidor, com um pedido de tamanho zero, se ele guarda o vídeo deste replay.
    public static async Task<Resposta<VideoDoServidor>> SondarVideo(string id, float duracaoSeg)
    {
        // Valor starts as Nao, so every early return means no video.
        var r = new Resposta<VideoDoServidor> { Valor = VideoDoServidor.Nao };
        try
        {
            if (!Logado)
            {
                r.Detalhe = "você não está conectado na Comunidade (entre no PERFIL).";
                return r;
            }
            // A size of zero should be refused with a 400, and the code in that answer tells what
            // the server checks.
            var b = await Json(HttpMethod.Post, "/api/replays/" + Uri.EscapeDataString(id) + "/video", new { tamanho = 0 }).ConfigureAwait(false);
            r.Status = b.Status;
            // Zero accepted is treated as an answer it cannot read, and no video is recorded.
            if (b.Ok)
            {
                b.Valor?.Dispose();
                Log("[comunidade] sonda do vídeo de " + id + ": o servidor ACEITOU tamanho 0 — não entendi, não vou gravar");
                r.Detalhe = "não entendi a resposta do servidor (ele aceitou um pedido de tamanho zero).";
                return r;
            }
            // Other statuses map to reasons. Status 0 means no HTTP answer at all, because
            // JsonBruto leaves it 0 on exceptions.
            if (b.Status != 400)
            {
                r.Detalhe = b.Status == 503 ? "esta Comunidade ainda não guarda vídeos."
                    : b.Status == 401 ? "a sua sessão da Comunidade caiu — entre de novo no PERFIL."
                    : b.Status == 403 || b.Status == 404 ? "o servidor não reconheceu este replay como seu."
                    : b.Status == 429 ? "você já bateu o limite de vídeos por dia."
                    : b.Status == 0 ? "não consegui falar com a Comunidade" + (string.IsNullOrEmpty(b.Erro) ? "." : ": " + b.Erro)
                    : "o servidor respondeu " + b.Status + (string.IsNullOrEmpty(b.Erro) ? "." : " (" + b.Erro + ").");
                return r;
            }
            // Code "duracao" means the server measures length and this replay is too long; its
            // message is passed on.
            if (string.Equals(b.Codigo, "duracao", StringComparison.Ordinal))
            {
                r.Valor = VideoDoServidor.LongaDemais;
                r.Detalhe = b.Erro;
                return r;
            }
            // Code "tamanho" means the server only complained about the size, so it accepts
            // videos.
            if (string.Equals(b.Codigo, "tamanho", StringComparison.Ordinal))
            {
                r.Valor = VideoDoServidor.Sim;
                return r;
            }
            // A 400 with no known code assumes the 180-second limit. 180.4 gives Sim, and 200
            // gives LongaDemais.
            if (duracaoSeg <= DURACAO_SERVIDOR_VELHO + 0.5f)
            {
                r.Valor = VideoDoServidor.Sim;
                return r;
            }
            r.Valor = VideoDoServidor.LongaDemais;
            r.Detalhe = "Este servidor da Comunidade ainda só guarda vídeo de até " + Gravacao.Relogio(DURACAO_SERVIDOR_VELHO) + " — o replay foi publicado, mas sem vídeo.";
            return r;
        }
        catch (Exception e)
        {
            r.Detalhe = "não consegui falar com a Comunidade: " + e.Message;
            return r;
        }
    }

    // Pede o endereço de envio, sobe o arquivo num PUT só e avisa que ficou pronto.
    public static async Task<Resposta<string>> EnviarVideo(string id, string arquivo)
    {
        var r = new Resposta<string>();
        try
        {
            // Three steps in order: ask for a destination with the real size, upload with one PUT,
            // then confirm. A failure at any step stops the rest.
            var info = new FileInfo(arquivo);
            if (!info.Exists)
            {
                r.Erro = "o vídeo não está no disco";
                return r;
            }
            // Through JsonBruto, so it carries the session.
            var envio = await Json(HttpMethod.Post, "/api/replays/" + Uri.EscapeDataString(id) + "/video", new { tamanho = info.Length }).ConfigureAwait(false);
            if (!envio.Ok) { r.Erro = envio.Erro; r.Status = envio.Status; return r; }
            string url, rota;
            using (envio.Valor)
            {
                if (!Objeto(envio, out var e)) { r.Erro = ESTRANHA; return r; }
                url = S(e, "url");
                rota = S(e, "rota");
            }
            // A relative route is preferred. It must start with the exact prefix for this
            // unescaped id, otherwise url becomes null and is refused below.
            if (!string.IsNullOrEmpty(rota))
                url = rota.StartsWith("/api/replays/" + id + "/video/envio?t=", StringComparison.Ordinal) ? Base + rota : null;
            // Destination must be https and either under Base + "/api/replays/" or on the fixed
            // storage host suffix. A local http Base therefore fails.
            var pelaApi = url != null && url.StartsWith(Base + "/api/replays/", StringComparison.Ordinal);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var destino) || destino.Scheme != "https" || (!pelaApi && !destino.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase)))
            {
                r.Erro = "o servidor mandou um endereço estranho pro vídeo — não mandei";
                return r;
            }
            // An asynchronous read with a 64 KB buffer that still lets other readers open the
            // file.
            using (var arq = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            using (var pedido = new HttpRequestMessage(HttpMethod.Put, destino))
            {
                // Progress is reset before the PUT, so a second upload starts from zero.
                Interlocked.Exchange(ref VideoEnviado, 0);
                Interlocked.Exchange(ref VideoTotal, info.Length);
                // Reading the file through ContaEnvio advances VideoEnviado as the body is sent.
                var corpo = new StreamContent(new ContaEnvio(arq), 65536);
                corpo.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
                // Content-Length is set to the file's size on disk.
                corpo.Headers.ContentLength = info.Length;
                pedido.Content = corpo;
                // Built directly rather than by PedidoCom, so this PUT carries no bearer token or
                // colour header. It uses the 20-minute client.
                using var resp = await Enviar(pedido, video: true).ConfigureAwait(false);
                // On refusal, the confirmation is not sent.
                if (!resp.IsSuccessStatusCode)
                {
                    r.Erro = "o armazenamento recusou o vídeo (" + (int)resp.StatusCode + ")";
                    return r;
                }
            }
            // Sent only after the storage accepted the upload.
            var pronto = await Json(HttpMethod.Post, "/api/replays/" + Uri.EscapeDataString(id) + "/video/pronto").ConfigureAwait(false);
            if (!pronto.Ok) { r.Erro = pronto.Erro; r.Status = pronto.Status; return r; }
            pronto.Valor?.Dispose();
            r.Valor = "ok";
            // Size in MB with one decimal: 5 242 880 bytes is logged as "5.0".
            Log("[comunidade] vídeo do replay " + id + " na Comunidade (" + (info.Length / 1048576f).ToString("0.0") + " MB)");
        }
        catch (Exception e)
        {
            // Only the exception's message reaches the caller.
            r.Erro = e.Message;
        }
        return r;
    }

    public static async Task<Resposta<string>> QuemViu(string replayId)
    {
        var r = new Resposta<string>();
        var b = await Json(HttpMethod.Get, "/api/replays/" + Uri.EscapeDataString(replayId) + "/quem-viu").ConfigureAwait(false);
        if (!b.Ok) { r.Erro = b.Erro; r.Status = b.Status; return r; }
        using (b.Valor)
        {
            if (!Objeto(b, out var e)) { r.Erro = ESTRANHA; return r; }
            try
            {
                var nomes = new List<string>();
                // Missing names become "?", and each name is cut to 20 characters.
                if (e.TryGetProperty("gente", out var gente) && gente.ValueKind == JsonValueKind.Array)
                    foreach (var p in gente.EnumerateArray())
                        if (p.ValueKind == JsonValueKind.Object) nomes.Add(Limitar(S(p, "nome") ?? "?", 20));
                // Defaults to the number of names when "vistas" is missing or invalid.
                var vistas = nomes.Count;
                try { if (e.TryGetProperty("vistas", out var v) && v.ValueKind == JsonValueKind.Number) vistas = v.GetInt32(); }
                catch { }
                // Example: 45 names and vistas 50 give "50 pessoas assistiram:\n" followed by the
                // first 40 names and "…". With no names, the text ends with ".".
                r.Valor = vistas + (vistas == 1 ? " pessoa assistiu" : " pessoas assistiram") + (nomes.Count > 0 ? ":\n" + string.Join(", ", nomes.GetRange(0, Math.Min(nomes.Count, 40))) + (nomes.Count > 40 ? "…" : "") : ".");
            }
            catch { r.Erro = ESTRANHA; }
        }
        return r;
    }

    public static async Task<Resposta<bool>> ApagarComentario(string id)
    {
        var b = await Json(HttpMethod.Delete, "/api/comentarios/" + Uri.EscapeDataString(id)).ConfigureAwait(false);
        // Valor simply mirrors Ok; the error and status pass through.
        return new Resposta<bool> { Valor = b.Ok, Erro = b.Erro, Status = b.Status };
    }

    public static async Task<Resposta<bool>> ApagarReplay(string id)
    {
        var b = await Json(HttpMethod.Delete, "/api/replays/" + Uri.EscapeDataString(id)).ConfigureAwait(false);
        // Same mapping as ApagarComentario.
        return new Resposta<bool> { Valor = b.Ok, Erro = b.Erro, Status = b.Status };
    }

    // ---- Tipos ---------------------------------------------------------------------------------------

    public sealed class Resposta<T>
    {
        /// <summary>
        /// May be null even when Ok, for example after a success with an empty body.
        /// </summary>
        public T Valor;
        public string Erro;
        public int Status;
        /// <summary>
        /// Extra text beside the result. Publicar and SondarVideo fill it, even on failure.
        /// </summary>
        public string Detalhe;
        /// <summary>
        /// Filled only by JsonBruto, and only for error answers.
        /// </summary>
        public string Codigo;
        /// <summary>
        /// Depends only on Erro, so setting any error makes the answer a failure.
        /// </summary>
        public bool Ok => Erro == null;
    }

    public sealed class VersaoDoServidor
    {
        /// <summary>
        /// Zero when the server sent no valid size.
        /// </summary>
        public long Tamanho;
        public bool TemArquivo;
        public string Versao = "";
        public string Notas = "";
        /// <summary>
        /// Defaults to "" so callers need no null checks.
        /// </summary>
        public string Sha256 = "";
    }

    public enum VideoDoServidor
    {
        /// <summary>
        /// Also the answer for every failure or refusal.
        /// </summary>
        Nao = 0,
        Sim = 1,
        LongaDemais = 2,
    }

    // Fluxo de leitura que conta em VideoEnviado quanto do vídeo já subiu.
    private sealed class ContaEnvio : Stream
    {
        /// <summary>
        /// The wrapped file stream, which this class owns and disposes.
        /// </summary>
        private readonly Stream _s;

        public ContaEnvio(Stream s)
        {
            // Nothing is counted until the first read.
            _s = s;
        }

        public override bool CanRead => true;
        public override bool CanSeek => _s.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _s.Length;

        public override long Position
        {
            get => _s.Position;
            // Setting the position writes the absolute value into progress, so a rewind resets the
            // counter instead of counting the same bytes twice.
            set
            {
                _s.Position = value;
                Interlocked.Exchange(ref VideoEnviado, value);
            }
        }

        public override void Flush() { }

        public override long Seek(long o, SeekOrigin k)
        {
            // Same as the Position setter: the counter follows the new absolute position.
            var p = _s.Seek(o, k);
            Interlocked.Exchange(ref VideoEnviado, p);
            return p;
        }

        public override void SetLength(long v) => throw new NotSupportedException();

        public override void Write(byte[] b, int o, int n) => throw new NotSupportedException();

        public override int Read(byte[] b, int o, int n)
        {
            // Counts only the bytes actually read; at the end of the file 0 adds nothing.
            var lidos = _s.Read(b, o, n);
            Interlocked.Add(ref VideoEnviado, lidos);
            return lidos;
        }

        public override async Task<int> ReadAsync(byte[] b, int o, int n, CancellationToken ct)
        {
            // The async read path counts the same way as Read.
            var lidos = await _s.ReadAsync(b, o, n, ct).ConfigureAwait(false);
            Interlocked.Add(ref VideoEnviado, lidos);
            return lidos;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> m, CancellationToken ct = default)
        {
            // Also overridden, so every read path counts.
            var lidos = await _s.ReadAsync(m, ct).ConfigureAwait(false);
            Interlocked.Add(ref VideoEnviado, lidos);
            return lidos;
        }

        protected override void Dispose(bool d)
        {
            // Disposing the wrapper also disposes the file stream. The outer using in EnviarVideo
            // disposing it again is harmless.
            if (d) _s.Dispose();
            base.Dispose(d);
        }
    }
}
