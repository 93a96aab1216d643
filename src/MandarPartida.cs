/*
 * Prepares a match's anonymous recording for sending and keeps a small list of what was sent.
 * Preparar checks the id and the match's age, then wipes and recreates a per-id folder under the
 * download directory. It downloads into that folder through the caller's get delegate and maps the
 * reply status to a Preparo. A 200 reply is accepted only if ConferirAnonimo passes its three
 * checks in order: header, film check, player names. Any failure deletes the folder through
 * Limpar. Anotar, Esquecer and ParaApagar share one JSON list of uri to send time, read whole and
 * rewritten through a temp file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PribeTia;

public static class MandarPartida
{
    /// <summary>
    /// Outcome carried by Preparo: Pronto comes with a file path, Espere with a wait in seconds,
    /// and the other values come with user-facing text only.
    /// </summary>
    public enum Situacao
    {
        Pronto, AindaNaoDisponivel, NaoExisteMais, SemConexao, ChaveRecusada, Espere,
        Venceu, Recusado, Disco, SemMod, SemChave
    }

    /// <summary>Frase que o cliente mostra quando o servidor responde 501</summary>
    public const string TEXTO_INDISPONIVEL =
        "Mandar ainda não está disponível: logo o servidor libera.";
    /// <summary>
    /// The id is concatenated as given; Preparar only builds this route after
    /// PartidasDoServidor.IdValido has accepted the id.
    /// </summary>
    public static string Rota(string id) => "/api/mod/replays/" + id + "/filme-anonimo.ndjson";
    public const string PREFIXO_ARQUIVO = "belreren-br-anonima-";
    public const string PREFIXO_PASTA = "mandar-";
    public const string MIME = "application/octet-stream";
    public const string NOME_ANONIMO = "Anônimo";
    /// <summary>
    /// ParaApagar returns every list entry whose send time is at least this many hours before the
    /// given now.
    /// </summary>
    public const double HORAS_EM_DOWNLOADS = 1;

    /// <summary>
    /// The literal T and Z make the stamp exactly 16 characters (8 digits, T, 6 digits, Z), which
    /// is why TAMANHO_DATA is 16.
    /// </summary>
    private const string FORMATO_DATA = "yyyyMMdd'T'HHmmss'Z'";
    private const int TAMANHO_DATA = 16;

    private const int TETO_CABECALHO = 128 * 1024;

    /// <summary>
    /// The value is formatted as given, with no time-zone conversion, so the Z suffix is only
    /// correct for a UTC argument.
    /// </summary>
    public static string NomeDoArquivo(DateTime inicioUtc) =>
        PREFIXO_ARQUIVO + inicioUtc.ToString(FORMATO_DATA, CultureInfo.InvariantCulture) + ".ndjson";

    /// <summary>
    /// A data que o NOME do arquivo carrega, ou null se ele não traz uma
    /// </summary>
    public static DateTime? DataDoNome(string nome)
    {
        if (string.IsNullOrEmpty(nome)) return null;
        // The prefix is matched case-insensitively and anywhere in the string, so a full path
        // still works; the 16 characters right after its first occurrence must be the stamp.
        int p = nome.IndexOf(PREFIXO_ARQUIVO, StringComparison.OrdinalIgnoreCase);
        // Guarantees that Substring has 16 characters to take; a shorter name returns null instead
        // of throwing.
        if (p < 0 || nome.Length < p + PREFIXO_ARQUIVO.Length + TAMANHO_DATA) return null;
        // AssumeUniversal with AdjustToUniversal yields a Utc-kind value; any malformed stamp
        // makes the whole result null.
        return DateTime.TryParseExact(nome.Substring(p + PREFIXO_ARQUIVO.Length, TAMANHO_DATA),
            FORMATO_DATA, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// O começo de um arquivo: o mais cedo entre a data do nome e o relógio do
    /// cabeçalho, ignorando horários no futuro
    /// </summary>
    public static DateTime? InicioDoArquivo(string nome, DateTime? relogioUtc, DateTime agoraUtc)
    {
        // Keeps the earliest candidate that is not after agoraUtc. Example: header clock 10:00,
        // name 09:58, now 10:05 gives 09:58. If the name said 10:07, it is skipped and 10:00 wins.
        // With neither usable the result is null.
        DateTime? menor = null;
        void Considera(DateTime? t)
        {
            if (t is { } x && x <= agoraUtc && (menor is null || x < menor.Value)) menor = x;
        }
        Considera(relogioUtc);
        Considera(DataDoNome(nome));
        return menor;
    }

    /// <summary>
    /// Result of ConferirAnonimo. NaoEhAnonima is set only when the header check fails. Bytes,
    /// MapId and Travado are filled only when the header passed, so MapId stays -1 otherwise.
    /// </summary>
    public sealed class Conferencia
    {
        public string Motivo;      // null = confere; senão, a recusa
        public bool NaoEhAnonima;
        public bool Travado;
        public long Bytes;
        /// <summary>O "relogio" do cabeçalho, em UTC</summary>
        public DateTime? RelogioUtc;
        public int MapId = -1;
    }

    /// <summary>Lê o cabeçalho sem carregar o arquivo em peso na memória</summary>
    private static bool LerCabecalho(string arquivo, Conferencia c)
    {
        try
        {
            // Loops because one Read may return fewer bytes than asked. It stops at end of file or
            // when the buffer is full. FileShare.ReadWrite lets the file be read while another
            // handle is still writing it.
            var buf = new byte[TETO_CABECALHO];
            int n = 0;
            using (var fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                while (n < buf.Length)
                {
                    int k = fs.Read(buf, n, buf.Length - n);
                    if (k <= 0) break;
                    n += k;
                }
            // Skips a UTF-8 byte order mark so the parser starts at the opening brace.
            int ini = n >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF ? 3 : 0;
            // Only the first line is parsed. With no newline inside the buffer, every byte read is
            // parsed, so a header longer than the cap fails as truncated JSON and ends in the
            // catch.
            int nl = Array.IndexOf(buf, (byte)'\n', ini, n - ini);
            using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(buf, ini, (nl < 0 ? n : nl) - ini));
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object) return false;
            // "anonimo" must be the JSON literal true, and origem must match exactly, case
            // included; otherwise ConferirAnonimo treats the file as not anonymous.
            if (!raiz.TryGetProperty("anonimo", out var an) || an.ValueKind != JsonValueKind.True) return false;
            if (!raiz.TryGetProperty("origem", out var o) || o.ValueKind != JsonValueKind.String ||
                !string.Equals(o.GetString(), "belreren-br", StringComparison.Ordinal)) return false;
            // A named host only sets Motivo, and the method still returns true. A missing or
            // non-string host passes this check.
            if (raiz.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String &&
                !NomeAnonimo(h.GetString()))
                c.Motivo = "o filme diz que é anônimo, mas o host tem nome de verdade";
            // relogio is optional; text without an offset is read as UTC, and an unreadable value
            // leaves RelogioUtc null.
            if (raiz.TryGetProperty("relogio", out var rel) && rel.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(rel.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var tr))
                c.RelogioUtc = tr.UtcDateTime;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Vazio ou começa com "Anônimo"?</summary>
    private static bool NomeAnonimo(string n) =>
        string.IsNullOrEmpty(n) || n.StartsWith(NOME_ANONIMO, StringComparison.Ordinal);

    /// <summary>
    /// Procura nome de verdade na lista de jogadores dos registros com "gente"
    /// </summary>
    private static string NomeDeVerdadeNaGente(string arquivo)
    {
        try
        {
            using var fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The detectEncoding flag lets a byte order mark, if present, pick the encoding.
            using var sr = new StreamReader(fs, new System.Text.UTF8Encoding(false), true);
            for (string ln; (ln = sr.ReadLine()) != null;)
            {
                // A cheap text filter: only lines containing the quoted key are parsed. A matching
                // line with broken JSON throws, and the whole check then returns the error reason.
                if (ln.IndexOf("\"gente\"", StringComparison.Ordinal) < 0) continue;
                using var doc = JsonDocument.Parse(ln);
                var r = doc.RootElement;
                if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("p", out var p) ||
                    p.ValueKind != JsonValueKind.Array) continue;
                // The first object entry with a non-anonymous string nome stops the scan. Other
                // entries and entries without a name are ignored.
                foreach (var g in p.EnumerateArray())
                    if (g.ValueKind == JsonValueKind.Object &&
                        g.TryGetProperty("nome", out var n) && n.ValueKind == JsonValueKind.String &&
                        !NomeAnonimo(n.GetString()))
                        return "o filme diz que é anônimo, mas tem nome de verdade na lista de jogadores";
            }
            return null;
        }
        catch (Exception ex) { return "não consegui ler o filme inteiro (" + ex.GetType().Name + ")"; }
    }

    /// <summary>
    /// The cheap header-only read runs first, so a file that fails it never reaches
    /// ImportarPartidas.ConferirFilme or the full line-by-line scan. Each stage stops at the first
    /// reason it finds.
    /// </summary>
    public static Conferencia ConferirAnonimo(string arquivo)
    {
        var c = new Conferencia();
        bool ok = LerCabecalho(arquivo, c);
        if (!ok) { c.NaoEhAnonima = true; c.Motivo = "o cabeçalho não tem \"anonimo\":true e \"origem\":\"belreren-br\""; return c; }
        if (c.Motivo != null) return c;     // host com nome de verdade

        var f = ImportarPartidas.ConferirFilme(arquivo);
        c.Bytes = f.Bytes;
        c.MapId = f.MapId;
        c.Travado = f.Travado;
        c.Motivo = f.Motivo;
        // The player scan runs only when the film check found nothing. Its result, null or a
        // reason, replaces Motivo.
        if (f.Travado || f.Motivo != null) return c;
        c.Motivo = NomeDeVerdadeNaGente(arquivo);
        return c;
    }

    /// <summary>
    /// Reverse lookup in a map from id to folder. An empty folder or "-" means no folder. The first
    /// entry whose value matches exactly and whose key is a valid id wins; with duplicate values,
    /// dictionary order decides which one that is.
    /// </summary>
    public static string IdDaPasta(Dictionary<string, string> baixadas, string pasta)
    {
        if (baixadas == null || string.IsNullOrEmpty(pasta) || pasta == "-") return null;
        foreach (var kv in baixadas)
            if (string.Equals(kv.Value, pasta, StringComparison.Ordinal) &&
                PartidasDoServidor.IdValido(kv.Key)) return kv.Key;
        return null;
    }

    /// <summary>
    /// Preparing takes precedence: (true, true) shows the preparing label.
    /// </summary>
    public static string Rotulo(bool preparando, bool indisponivel)
    {
        if (!preparando) return indisponivel ? "MANDAR (AINDA NÃO DISPONÍVEL)" : "MANDAR";
        return "PREPARANDO…";
    }

    public sealed class Preparo
    {
        public Situacao Situacao;
        public string Texto;
        public string Arquivo;
        /// <summary>Segundos a esperar quando Situacao = Espere</summary>
        public int EsperarSeg;
    }

    public static Preparo Falha(Situacao s, string texto) => new Preparo { Situacao = s, Texto = texto };

    /// <summary>
    /// Baixa o filme anônimo da partida numa pasta própria e o confere antes de mandar
    /// </summary>
    public static Preparo Preparar(string id, DateTime inicioUtc, DateTime agoraUtc, string baixando,
        Func<string, string, string, long, string[]> get)
    {
        if (!PartidasDoServidor.IdValido(id))
            return Falha(Situacao.Recusado, "Esta partida não tem um id válido do servidor.");
        // Both checks run before any disk or network work, so a refused match leaves nothing
        // behind.
        if (ValidadeDoBelrerenBr.Venceu(inicioUtc, agoraUtc))
            return Falha(Situacao.Venceu, "Esta partida passou de " + 30 + " dias: não dá mais pra mandar.");

        string pasta = Path.Combine(baixando, PREFIXO_PASTA + id);
        string arquivo;
        try
        {
            // Any failure while deleting or creating the folder is reported as Disco.
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);   // o espaço do mandar anterior cai fora
            Directory.CreateDirectory(pasta);
        }
        catch (Exception ex)
        {
            return Falha(Situacao.Disco, "Sem espaço pra preparar a partida (" + ex.GetType().Name + ").");
        }
        // The file is named from inicioUtc, so DataDoNome can later recover the start from the
        // name alone.
        arquivo = Path.Combine(pasta, NomeDoArquivo(inicioUtc));

        // A null reply becomes four null entries, so the status parses as 0 and the result is
        // SemConexao. raw[2] carries the text for a 429 wait.
        string[] raw = get(Rota(id), null, arquivo, 64L * 1024 * 1024) ?? new string[4];
        int status = int.TryParse(raw[0], out var s0) ? s0 : 0;
        if (status != 200) { Limpar(arquivo); return DoStatus(status, raw.Length > 2 ? raw[2] : null); }

        // The downloaded file is checked on disk; any reason or a Travado result deletes the
        // folder.
        var c = ConferirAnonimo(arquivo);
        if (c.Motivo != null || c.Travado)
        {
            Limpar(arquivo);
            return Falha(Situacao.Recusado, "O servidor mandou um filme que não é o anônimo: nada saiu daqui.");
        }
        // On success the folder and file stay in place, and the caller gets the path.
        return new Preparo { Situacao = Situacao.Pronto, Arquivo = arquivo };
    }

    private static Preparo DoStatus(int status, string retryAfter)
    {
        switch (status)
        {
            case 404: return Falha(Situacao.NaoExisteMais, "Só dá pra mandar partida da sua conta que ainda está no servidor.");
            case 501: return Falha(Situacao.AindaNaoDisponivel, TEXTO_INDISPONIVEL);
            case 410: return Falha(Situacao.NaoExisteMais, "O servidor não tem mais esta partida.");
            case 401: return Falha(Situacao.ChaveRecusada, Plataforma.Android
                ? "Sua conta foi ligada em outro aparelho. Entre numa sala do BELREREN BR para ligar neste."
                : "A chave do BELREREN BR foi recusada: gere uma nova em servidor.example → Minha conta.");
            case 413: return Falha(Situacao.Recusado, "Esta partida ficou grande demais pra mandar.");
            case 429:
                // Example: "120" waits 120 s, and "7200" is capped to 3600. Missing, zero,
                // negative or non-numeric text gives 60.
                int seg = int.TryParse(retryAfter, out var ra) && ra > 0 ? Math.Min(ra, 3600) : 60;
                return new Preparo { Situacao = Situacao.Espere, EsperarSeg = seg,
                    Texto = "O servidor pediu pra esperar: tente de novo em " + seg + " s." };
            case 0: return Falha(Situacao.SemConexao, "Sem conexão com o servidor do BELREREN BR.");
            // Any other status is also reported as SemConexao, with the code in the text.
            default: return Falha(Situacao.SemConexao, "O servidor do BELREREN BR respondeu " + status + ".");
        }
    }

    /// <summary>Apaga a pasta do arquivo, se ela for uma pasta de mandar</summary>
    public static void Limpar(string arquivo)
    {
        try
        {
            if (string.IsNullOrEmpty(arquivo)) return;
            string pasta = Path.GetDirectoryName(arquivo);
            // Deletes only when the parent folder's name starts with PREFIXO_PASTA, so a path
            // outside a preparation folder is left alone. Errors are swallowed.
            if (pasta != null && Path.GetFileName(pasta).StartsWith(PREFIXO_PASTA, StringComparison.Ordinal) && Directory.Exists(pasta))
                Directory.Delete(pasta, true);
        }
        catch { }
    }

    /// <summary>Anota na lista o uri e quando foi mandado (ISO 8601)</summary>
    public static void Anotar(string lista, string uri, DateTime agoraUtc)
    {
        var d = LerLista(lista);
        // The same uri is overwritten with the new time. The "o" format round-trips the kind,
        // which ParaApagar's RoundtripKind parse restores.
        d[uri] = agoraUtc.ToString("o", CultureInfo.InvariantCulture);
        GravarLista(lista, d);
    }

    public static void Esquecer(string lista, string uri)
    {
        var d = LerLista(lista);
        // The list is rewritten only when the uri was actually present.
        if (d.Remove(uri)) GravarLista(lista, d);
    }

    /// <summary>
    /// O que a lista manda apagar agora: entradas sem data legível ou com mais de
    /// HORAS_EM_DOWNLOADS horas
    /// </summary>
    public static List<string> ParaApagar(string lista, DateTime agoraUtc)
    {
        var fora = new List<string>();
        foreach (var kv in LerLista(lista))
        {
            // Unreadable dates are returned too. Example: an entry from exactly one hour before
            // agoraUtc is included, because the comparison is >=.
            if (!DateTime.TryParse(kv.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ||
                agoraUtc - d.ToUniversalTime() >= TimeSpan.FromHours(HORAS_EM_DOWNLOADS))
                fora.Add(kv.Key);
        }
        return fora;
    }

    /// <summary>Lista sem arquivo ou ilegível vira vazia</summary>
    private static Dictionary<string, string> LerLista(string lista)
    {
        try
        {
            // A missing file, invalid JSON or a JSON null all give an empty dictionary, so the
            // next write replaces a corrupt list.
            if (File.Exists(lista))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(lista)) ?? new Dictionary<string, string>();
        }
        catch { }
        return new Dictionary<string, string>();
    }

    private static void GravarLista(string lista, Dictionary<string, string> d)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lista));
            var tmp = lista + ".tmp";   // grava ao lado e
            File.WriteAllText(tmp, JsonSerializer.Serialize(d), new System.Text.UTF8Encoding(false));
            // Every error here is swallowed.
            File.Move(tmp, lista, true);            // troca de uma vez
        }
        catch { }
    }
}
