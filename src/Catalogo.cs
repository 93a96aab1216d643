/*
 * Builds the replay history index off the main thread. It scans the current and legacy match roots
 * and reuses cached summaries whose byte total and newest write time are unchanged. The remaining
 * folders are read newest first, and a sorted snapshot list is republished as the work goes on.
 * Readers only ever touch that volatile snapshot and the version counter, which rises after each
 * new list is stored, so the screen can poll Versao to know when to redraw. After indexing, disk
 * usage is tallied per root and joined with the saves inventory, and a cleanup preview is
 * computed. Filtrar, Contar and Busca work over those snapshots using case- and accent-folded
 * player names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PribeTia;

/// <summary>
/// O índice do HISTÓRICO: as pastas de partida lidas em resumo (ItemReplay), a busca e os filtros,
/// o espaço em disco e a prévia da limpeza. Lê em segundo plano; nada aqui toca na Unity.
/// </summary>
public static class Catalogo
{
    /// <summary>
    /// Folder names under the user folder: APP holds current recordings, and items found under
    /// APP_ANTIGO are marked DoOlho and counted apart in the disk tally.
    /// </summary>
    public const string APP = "BelreRen Replay", APP_ANTIGO = "BelreRen Olho";
    /// <summary>
    /// Gravador names its folders with the same pattern. A folder whose name does not parse exactly
    /// is skipped by the scan, and the parsed value becomes Quando, which drives the sort order.
    /// </summary>
    const string FORMATO = "yyyy-MM-dd_HH-mm-ss";

    /// <summary>A pasta do usuário (a que tem a pasta do mod).</summary>
    public static string Usuario => Plataforma.PastaDoUsuario;
    /// <summary>As partidas gravadas: uma pasta yyyy-MM-dd_HH-mm-ss por partida.</summary>
    public static string Pasta => Path.Combine(Usuario, APP, "partidas");
    /// <summary>As partidas do nome antigo do mod.</summary>
    public static string PastaOlho => Path.Combine(Usuario, APP_ANTIGO, "partidas");

    /// <summary>
    /// Guards only _leitura, so two callers of Recarregar cannot start two scans at once.
    /// </summary>
    static readonly object _trava = new object();
    static Task _leitura;
    /// <summary>
    /// Cleared at the top of every pass, so any number of requests that arrive during a pass cause
    /// exactly one extra pass.
    /// </summary>
    static volatile bool _denovo;
    /// <summary>
    /// Keyed by full folder path and accessed under its own lock. Entries for folders not seen in
    /// the latest scan are removed at the end of that pass.
    /// </summary>
    static readonly Dictionary<string, (long Bytes, DateTime Escrita, ItemReplay Item)> _cache = new Dictionary<string, (long, DateTime, ItemReplay)>();

    /// <summary>
    /// Publicar stores a freshly copied and sorted list each time, so a caller holding an older
    /// list keeps a stable view while indexing continues.
    /// </summary>
    static volatile List<ItemReplay> _todas = new List<ItemReplay>();
    /// <summary>As partidas, a mais nova primeiro. Uma foto: cada leitura põe uma lista nova.</summary>
    public static List<ItemReplay> Todas => _todas;
    // Escritos pela leitura em segundo plano e lidos pela tela: campos voláteis, e a versão sobe
    // depois da lista nova estar no lugar.
    static volatile int _versao, _lidas, _total, _leituras, _ultimasNovas;
    /// <summary>
    /// _lendo covers the directory scan; _indexando covers the slower per-folder reads, whose
    /// progress is reported by Lidas out of Total.
    /// </summary>
    static volatile bool _lendo, _indexando;
    static volatile string _ultimaLeitura = "";
    public static int Versao => _versao;
    public static bool Lendo => _lendo;
    public static bool Indexando => _indexando;
    public static int Lidas => _lidas;
    public static int Total => _total;
    /// <summary>Leituras completas; 0 antes da primeira.</summary>
    public static int Leituras => _leituras;
    /// <summary>
    /// Folders summarized fresh, not taken from the cache, in the last completed pass.
    /// </summary>
    public static int UltimasNovas => _ultimasNovas;
    public static string UltimaLeitura => _ultimaLeitura;
    static volatile EspacoEmDisco _espaco;
    /// <summary>O disco medido na última leitura; null até medir.</summary>
    public static EspacoEmDisco Espaco => _espaco;

    /// <summary>Pede uma leitura: começa uma em segundo plano ou junta-se à que está rodando.</summary>
    public static void Recarregar()
    {
        lock (_trava)
        {
            // A scan is still running: only flag a repeat, which the running task picks up in its
            // while condition.
            if (_leitura != null && !_leitura.IsCompleted) { _denovo = true; return; }
            _leitura = Task.Run(() =>
            {
                // A failing pass is reported and does not end the loop, so a pending repeat still
                // runs.
                do { _denovo = false; try { Ler(); } catch (Exception e) { Aviso("[replay] histórico: leitura: " + e.Message); } }
                while (_denovo);
            });
        }
    }

    static void Ler()
    {
        var relogio = Stopwatch.StartNew();
        _lendo = true;
        try
        {
            // Only current-root folders go in here for the cleanup preview; legacy folders are
            // measured but left out of it.
            var medidas = new Dictionary<string, MedidaDePasta>(StringComparer.Ordinal);
            var velhas = new List<ItemReplay>();
            var novas = new List<(string Dir, DateTime Quando, bool Olho, MedidaDePasta Medida)>();
            // Current root first, then the legacy one; a root that does not exist is skipped.
            foreach (var (raiz, olho) in new[] { (Pasta, false), (PastaOlho, true) })
            {
                if (!Directory.Exists(raiz)) continue;
                foreach (var d in Directory.GetDirectories(raiz))
                {
                    if (!DateTime.TryParseExact(Path.GetFileName(d), FORMATO, CultureInfo.InvariantCulture, DateTimeStyles.None, out var quando)) continue;
                    MedidaDePasta m;
                    // A folder that vanishes or cannot be enumerated during the scan is skipped
                    // instead of failing the whole pass.
                    try { m = MedirPasta(d); } catch { continue; }
                    if (m == null || !m.Existe) continue;
                    if (!olho) medidas[d] = m;
                    // A cache hit needs the same byte total and the same newest write time. A
                    // finished folder left untouched is reused, while a folder still being
                    // recorded keeps growing and is re-read on every pass.
                    lock (_cache)
                        if (_cache.TryGetValue(d, out var c) && c.Bytes == m.Bytes && c.Escrita == m.UltimaEscritaUtc) { velhas.Add(c.Item); continue; }
                    novas.Add((d, quando, olho, m));
                }
            }
            // Scanning is over; from here Lidas and Total report progress through the new folders.
            _lendo = false;
            // As novas, da mais recente pra mais antiga, entram na lista aos poucos.
            novas.Sort((a, b) => b.Quando.CompareTo(a.Quando));
            // Total counts only folders needing a fresh read, so progress reads 0 of 0 when
            // everything came from the cache.
            _total = novas.Count; _lidas = 0;
            _indexando = novas.Count > 0;
            // Cached items are published right away, so the list shows up before any new folder is
            // parsed.
            var feitas = new List<ItemReplay>(velhas);
            // Every folder seen this pass, cached or new; anything else is pruned from the cache
            // below.
            var presentes = new HashSet<string>(velhas.Select(i => i.Pasta), StringComparer.Ordinal);
            Publicar(feitas);
            var ultima = Stopwatch.StartNew();
            foreach (var n in novas)
            {
                var it = LerItem(n.Dir, n.Quando, n.Olho, n.Medida);
                lock (_cache) _cache[n.Dir] = (n.Medida.Bytes, n.Medida.UltimaEscritaUtc, it);
                feitas.Add(it); presentes.Add(n.Dir);
                _lidas++;
                // Publicar copies and sorts the whole list, so republishing is throttled to
                // roughly every 250 ms and the list grows in steps.
                if (ultima.ElapsedMilliseconds > 250) { Publicar(feitas); ultima.Restart(); }
            }
            // The keys are copied with ToList before removal, because removing from a Dictionary
            // while enumerating its keys throws.
            lock (_cache) foreach (var k in _cache.Keys.Where(k => !presentes.Contains(k)).ToList()) _cache.Remove(k);
            // The final publish includes the items read since the last throttled publish.
            Publicar(feitas);
            _indexando = false;

            var inventario = Salvos.Inventariar();
            var e = new EspacoEmDisco(inventario);
            // Bytes per item come from the top-level sum MedirPasta took during the scan, split by
            // root.
            foreach (var it in feitas)
            {
                if (it.DoOlho) { e.PartidasOlho++; e.BytesOlho += it.Bytes; }
                else { e.PartidasReplay++; e.BytesReplay += it.Bytes; }
            }
            e.Partidas = e.PartidasReplay + e.PartidasOlho;
            e.BytesPartidas = e.BytesReplay + e.BytesOlho;
            e.Salvos = inventario.Contagem;
            e.BytesSalvos = inventario.Bytes;
            _espaco = e;
            try
            {
                // A failing preview is reported, and the pass still finishes and is counted.
                var previa = Retencao.CalcularPrevia(inventario, medidas);
                // Tagged with the number this pass will have once _leituras is incremented below,
                // so the first pass is tagged 1.
                previa.Leitura = _leituras + 1;
                Retencao.Publicar(previa);
            }
            catch (Exception ex) { Aviso("[replay] histórico: prévia da limpeza: " + ex.Message); }
            _ultimasNovas = novas.Count;
            _ultimaLeitura = feitas.Count + " partida(s), " + novas.Count + " lida(s) agora, " + velhas.Count + " do cache, em "
                + relogio.ElapsedMilliseconds + " ms";
            // Incremented last, so Leituras above 0 means Espaco and UltimaLeitura have already
            // been set at least once.
            _leituras++;
        }
        finally { _lendo = false; _indexando = false; }
    }

    /// <summary>
    /// Copies before sorting because Ler keeps appending to its own list. The order is newest
    /// Quando first, and folders with the same timestamp in both roots are tie-broken by ordinal
    /// path, so the order stays stable between publishes.
    /// </summary>
    static void Publicar(List<ItemReplay> itens)
    {
        var l = new List<ItemReplay>(itens);
        l.Sort((a, b) => { int c = b.Quando.CompareTo(a.Quando); return c != 0 ? c : string.CompareOrdinal(a.Pasta, b.Pasta); });
        _todas = l;
        // Incremented after the list is stored, so a reader that sees the new version also finds
        // the new list.
        System.Threading.Interlocked.Increment(ref _versao);
    }

    /// <summary>
    /// Failures while reporting are swallowed so they cannot break the background pass.
    /// </summary>
    static void Aviso(string s) { try { Plugin.Avisar(s); } catch { } }

    // ---- uma pasta ----

    /// <summary>O resumo de uma pasta: cabeçalho, gente, kills e o último quadro do filme (ou a pasta antiga).</summary>
    internal static ItemReplay LerItem(string dir, DateTime quando, bool olho, MedidaDePasta medida)
    {
        // Uses the scan's measurement when one is given, otherwise a recursive size of the folder.
        var it = new ItemReplay { Pasta = dir, Id = Path.GetFileName(dir), Quando = quando, DoOlho = olho, Bytes = medida?.Bytes ?? TamanhoDaPasta(dir) };
        // Any read failure ends up in Problema; the item is still returned, listed and searchable.
        try
        {
            LerMarca(dir, it);
            string filme = Path.Combine(dir, "filme.ndjson");
            // When both files exist, filme.ndjson wins and posicoes.ndjson is ignored.
            if (File.Exists(filme)) { it.TemFilme = true; LerFilme(filme, it); }
            else if (File.Exists(Path.Combine(dir, "posicoes.ndjson"))) LerAntiga(dir, it);
            else it.Problema = "a pasta não tem filme.ndjson nem posicoes.ndjson";
        }
        catch (Exception e) { it.Problema = "não consegui ler a partida (" + e.Message + ")"; }
        PrepararBusca(it);
        return it;
    }

    static void LerMarca(string dir, ItemReplay it)
    {
        // The marker's presence alone sets Importada; its JSON only adds flags, so a malformed
        // marker leaves Importada true with the other flags unset.
        string marca = Path.Combine(dir, Gravacao.MARCA_IMPORTADA);
        if (!File.Exists(marca)) return;
        it.Importada = true;
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(marca));
            var r = d.RootElement;
            if (r.TryGetProperty("anonima", out var a) && a.ValueKind == JsonValueKind.True) it.Anonima = true;
            // Any "servidor" key sets the flag, whatever its value.
            if (r.TryGetProperty("servidor", out _)) it.DoBelrerenBr = true;
            if (r.TryGetProperty("de", out var de) && de.ValueKind == JsonValueKind.String && de.GetString() == "BELREREN BR") it.DoBelrerenBr = true;
        }
        catch { }
    }

    static void LerFilme(string filme, ItemReplay it)
    {
        // Stays -1 until the header is read, so kills that appear before the header are never
        // credited to the recorder.
        int eu = -1;
        // Sorted by player id, so Preencher receives players in ascending id order, which fixes
        // the indices of Nomes and EuIndice.
        var gente = new SortedDictionary<int, (string Nome, string Papel, bool Imp)>();
        string ultimoQuadro = null, primeiroQuadro = null;
        bool cabecalho = false;
        // Allowing write and delete sharing lets the summary open a film that Gravador still holds
        // open for writing.
        using (var fs = new FileStream(filme, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs))
        {
            string l;
            while ((l = sr.ReadLine()) != null)
            {
                if (l.Length < 4) continue;
                // Cheap substring tests avoid parsing frame lines, which make up most of the file.
                // Lines without an "e" key that contain "q" are frames, kept only as raw text.
                if (l.IndexOf("\"e\"", StringComparison.Ordinal) < 0)
                {
                    if (l.IndexOf("\"q\"", StringComparison.Ordinal) >= 0) { primeiroQuadro ??= l; ultimoQuadro = l; }
                    continue;
                }
                bool kill = l.IndexOf("\"kill\"", StringComparison.Ordinal) >= 0, cab = l.IndexOf("\"cabecalho\"", StringComparison.Ordinal) >= 0,
                    gen = l.IndexOf("\"gente\"", StringComparison.Ordinal) >= 0;
                // Only header, people and kill lines get parsed. A substring false positive is
                // still filtered out by the switch on the parsed "e" value.
                if (!kill && !cab && !gen) continue;
                JsonDocument d;
                // An unparsable line is skipped, such as a half-written last line in a match still
                // being recorded.
                try { d = JsonDocument.Parse(l); } catch { continue; }
                using (d)
                {
                    var r = d.RootElement;
                    if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("e", out var e) || e.ValueKind != JsonValueKind.String) continue;
                    switch (e.GetString())
                    {
                        case "cabecalho":
                            cabecalho = true;
                            it.MapId = Int(r, "mapId", -1);
                            // Without a numeric mapId, the id is derived from the map type name,
                            // falling back to "Ship".
                            if (it.MapId < 0) it.MapId = Gravacao.MapIdDoTipo(Str(r, "mapa") ?? "Ship");
                            eu = Int(r, "eu", -1);
                            it.Host = Str(r, "host") ?? it.Host;
                            if (Str(r, "origem") == Gravacao.ORIGEM_BELREREN_BR) it.DoBelrerenBr = true;
                            break;
                        case "gente":
                            if (!r.TryGetProperty("p", out var ps) || ps.ValueKind != JsonValueKind.Array) break;
                            foreach (var p in ps.EnumerateArray())
                            {
                                if (p.ValueKind != JsonValueKind.Object) continue;
                                int id = Int(p, "i", -1);
                                // Ids outside 0..254 are ignored.
                                if (id < 0 || id > 254) continue;
                                gente.TryGetValue(id, out var antes);
                                string papel = Str(p, "papel");
                                // Ghost, unknown or empty roles never overwrite an earlier one. A
                                // player listed as "Impostor" and later as "ImpostorGhost" keeps
                                // role Impostor and its imp flag, while the name is replaced
                                // whenever a new one is given.
                                bool fantasma = string.IsNullOrEmpty(papel) || papel == "?" || papel.EndsWith("Ghost", StringComparison.Ordinal) || papel == "GuardianAngel";
                                gente[id] = (Str(p, "nome") ?? antes.Nome ?? "jogador " + id,
                                    fantasma ? antes.Papel : papel, fantasma ? antes.Imp : p.TryGetProperty("imp", out var im) && im.ValueKind == JsonValueKind.True);
                            }
                            break;
                        case "kill":
                            it.Kills++;
                            // Only kills whose "a" equals the recorder's id count as the
                            // recorder's own.
                            if (eu >= 0 && Int(r, "a", -1) == eu) it.MinhasKills++;
                            break;
                    }
                }
            }
        }
        // Problema is set for a missing header or missing frames, but the summary is still filled
        // in.
        if (!cabecalho) it.Problema = "o filme não tem cabeçalho";
        else if (ultimoQuadro == null) it.Problema = "o filme não tem nenhum quadro";
        // The duration is the "t" of the last frame line, 0 when there is none or it cannot be
        // read.
        it.Duracao = Math.Max(0f, TempoDoQuadro(ultimoQuadro));
        Preencher(it, gente.Select(p => (p.Key, p.Value.Nome, p.Value.Papel, p.Value.Imp)), eu);
    }

    // A pasta de antes do filme (posicoes.ndjson + eventos.ndjson): a Gravacao lê inteira.
    static void LerAntiga(string dir, ItemReplay it)
    {
        // Unlike LerFilme, this loads the whole recording into memory.
        var g = Gravacao.Carregar(dir);
        it.MapId = g.MapId;
        it.Host = g.Host;
        it.Duracao = g.Duracao;
        foreach (var a in g.Atos)
            if (a.Tipo == TipoAto.Kill) { it.Kills++; if (g.Eu >= 0 && a.A == g.Eu) it.MinhasKills++; }
        Preencher(it, g.Gente.Values.Select(p => (p.Id, p.Nome, p.Papel, p.Imp)), g.Eu);
        if (g.T.Length == 0) it.Problema = "a partida não tem nenhum quadro";
    }

    static void Preencher(ItemReplay it, IEnumerable<(int Id, string Nome, string Papel, bool Imp)> gente, int eu)
    {
        var lista = gente.ToList();
        it.Jogadores = lista.Count;
        it.Nomes = lista.Select(p => p.Nome ?? "").ToArray();
        // -1 when the recorder's id is unknown or absent from the players, which leaves MeuNome,
        // MeuPapel and EuImpostor unset.
        it.EuIndice = lista.FindIndex(p => p.Id == eu);
        if (it.EuIndice >= 0)
        {
            var mim = lista[it.EuIndice];
            it.MeuNome = mim.Nome;
            // An empty role falls back to "Impostor" or "Crewmate" taken from the imp flag.
            it.MeuPapel = string.IsNullOrEmpty(mim.Papel) ? (mim.Imp ? "Impostor" : "Crewmate") : mim.Papel;
            it.EuImpostor = mim.Imp;
        }
    }

    static float TempoDoQuadro(string linha)
    {
        if (linha == null) return 0f;
        try
        {
            using var d = JsonDocument.Parse(linha);
            return d.RootElement.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetSingle() : 0f;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// Numbers are rounded, so 2.6 becomes 3; a missing or non-numeric property gives the default.
    /// </summary>
    static int Int(JsonElement r, string nome, int padrao)
        => r.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d) ? (int)Math.Round(d) : padrao;
    static string Str(JsonElement r, string nome)
        => r.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ---- busca ----

    static void PrepararBusca(ItemReplay it)
    {
        // These arrays run parallel to Nomes, so a search match at index i points at Nomes[i].
        it.NomesBusca = it.Nomes.Select(Dobrar).ToArray();
        it.NomesCompactos = it.NomesBusca.Select(Compacto).ToArray();
    }

    /// <summary>Minúsculas e sem acento.</summary>
    internal static string Dobrar(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        // FormD splits "é" into "e" plus a combining accent, the mark is dropped, and the rest is
        // lowercased and recomposed, so "Zé" becomes "ze".
        foreach (char c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Só letras e dígitos.</summary>
    static string Compacto(string s)
    {
        // After Dobrar, "J.P. Silva" becomes "jpsilva".
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>Um texto de busca por nome de jogador, sem caixa nem acento ("ze" acha "Zé").</summary>
    public sealed class Busca
    {
        readonly string _texto, _compacto;
        /// <summary>
        /// A null or blank text folds to "", which makes the search Vazia.
        /// </summary>
        public Busca(string texto) { _texto = Dobrar((texto ?? "").Trim()); _compacto = Compacto(_texto); }
        public bool Vazia => _texto.Length == 0;
        /// <summary>O nome de índice i da partida casa com a busca (também sem espaços e pontuação).</summary>
        public bool CasaNome(ItemReplay it, int indiceDoNome)
        {
            if (Vazia || it == null || indiceDoNome < 0 || indiceDoNome >= it.NomesBusca.Length) return false;
            // A plain substring match is tried first, then the compact forms. This way "jp silva"
            // still matches "J.P. Silva", while a text made only of punctuation compacts to "" and
            // skips the second test.
            if (it.NomesBusca[indiceDoNome].Contains(_texto, StringComparison.Ordinal)) return true;
            return _compacto.Length > 0 && indiceDoNome < it.NomesCompactos.Length && it.NomesCompactos[indiceDoNome].Contains(_compacto, StringComparison.Ordinal);
        }
        /// <summary>Algum jogador, fora quem gravou, casa.</summary>
        internal bool Casa(ItemReplay it)
        {
            if (Vazia) return true;
            // The recorder's own name is skipped, so searching your own name does not match every
            // match. An empty search matches all.
            for (int i = 0; i < it.NomesBusca.Length; i++) if (i != it.EuIndice && CasaNome(it, i)) return true;
            return false;
        }
    }

    /// <summary>O filtro do HISTÓRICO: busca, função ("", "#impostor", "#tripulante" ou o papel), mapa (-1 todos) e roupa (0 todas, 1 com, 2 sem).</summary>
    public sealed class Filtro
    {
        public string Busca = "";
        public string Papel = "";
        public int Mapa = -1;
        public int Roupa = 0;
        /// <summary>
        /// Whitespace-only text counts as inactive, matching the trimming Busca does.
        /// </summary>
        public bool Ativo => !string.IsNullOrWhiteSpace(Busca) || Papel != "" || Mapa >= 0 || Roupa != 0;
    }

    public static List<ItemReplay> Filtrar(List<ItemReplay> todas, Filtro f)
    {
        var busca = new Busca(f.Busca);
        var r = new List<ItemReplay>();
        foreach (var it in todas)
        {
            if (f.Mapa >= 0 && it.MapId != f.Mapa) continue;
            // && binds tighter than ||: Roupa 1 keeps only items with a film, and Roupa 2 keeps
            // only legacy-format items.
            if (f.Roupa == 1 && !it.TemFilme || f.Roupa == 2 && it.TemFilme) continue;
            // "#tripulante" needs a known role that is not impostor, so items with unknown roles
            // drop out of both sides.
            if (f.Papel == "#impostor" && !it.EuImpostor || f.Papel == "#tripulante" && (it.EuImpostor || it.MeuPapel == null)) continue;
            // Any other value not starting with "#" is compared exactly with MeuPapel.
            if (f.Papel != "" && !f.Papel.StartsWith("#", StringComparison.Ordinal) && it.MeuPapel != f.Papel) continue;
            if (!busca.Casa(it)) continue;
            r.Add(it);
        }
        return r;
    }

    /// <summary>As contagens dos filtros sobre o catálogo inteiro (os dicionários chegam vazios).</summary>
    public static void Contar(List<ItemReplay> todas, Dictionary<string, int> contaPapel, Dictionary<string, bool> ladoPapel,
        Dictionary<int, int> contaMapa, int[] contaRoupa)
    {
        foreach (var it in todas)
        {
            // Index 0 counts everything, 1 items with a film, 2 items without, so index 0 always
            // equals 1 plus 2.
            contaRoupa[0]++;
            contaRoupa[it.TemFilme ? 1 : 2]++;
            contaMapa.TryGetValue(it.MapId, out int m);
            contaMapa[it.MapId] = m + 1;
            // Items without a known role still count for outfit and map, but not for any role.
            if (it.MeuPapel == null) continue;
            contaPapel.TryGetValue(it.MeuPapel, out int n);
            contaPapel[it.MeuPapel] = n + 1;
            // The side recorded for each role is that of the last item seen with it.
            ladoPapel[it.MeuPapel] = it.EuImpostor;
            // The side keys share the dictionary with role names, which is why they start with
            // "#".
            string lado = it.EuImpostor ? "#impostor" : "#tripulante";
            contaPapel.TryGetValue(lado, out int nl);
            contaPapel[lado] = nl + 1;
        }
    }

    // ---- disco ----

    public sealed class MedidaDePasta
    {
        public bool Existe;
        public long Bytes;
        /// <summary>Tem importada.json.</summary>
        public bool Importada;
        /// <summary>Tem subpasta, link ou arquivo que não é de partida.</summary>
        public bool Estranha;
        public DateTime UltimaEscritaUtc;
    }

    public sealed class EspacoEmDisco
    {
        public int Partidas, PartidasReplay, PartidasOlho, Salvos;
        public long BytesPartidas, BytesReplay, BytesOlho, BytesSalvos;
        readonly Salvos.InventarioDeSalvos _inventario;
        internal EspacoEmDisco(Salvos.InventarioDeSalvos inventario) { _inventario = inventario; }
        /// <summary>Já há um salvo "partida inteira" desta partida.</summary>
        public bool JaSalvaInteira(ItemReplay it) => it != null && _inventario != null && _inventario.OrigensInteiras.Contains(it.Id);
    }

    public static MedidaDePasta MedirPasta(string dir)
    {
        var d = new DirectoryInfo(dir);
        var m = new MedidaDePasta { Existe = d.Exists };
        if (!m.Existe) return m;
        // Starts from the folder's own write time and is raised by any newer top-level file, so
        // appending to the film changes it.
        m.UltimaEscritaUtc = d.LastWriteTimeUtc;
        foreach (var item in d.EnumerateFileSystemInfos())
        {
            // Subfolders and links are never summed, only flagged as Estranha.
            if ((item.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) { m.Estranha = true; continue; }
            var f = (FileInfo)item;
            m.Bytes += f.Length;
            if (f.LastWriteTimeUtc > m.UltimaEscritaUtc) m.UltimaEscritaUtc = f.LastWriteTimeUtc;
            if (string.Equals(f.Name, Gravacao.MARCA_IMPORTADA, StringComparison.OrdinalIgnoreCase)) m.Importada = true;
            if (!ExtensaoDePartida(f.Name)) m.Estranha = true;
        }
        return m;
    }

    /// <summary>Bytes da pasta e de tudo dentro; 0 se não der pra ler.</summary>
    public static long TamanhoDaPasta(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
            long n = 0;
            // Recursive, and a file whose length cannot be read adds nothing instead of failing
            // the total.
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)) { try { n += f.Length; } catch { } }
            return n;
        }
        catch { return 0; }
    }

    /// <summary>Os arquivos que uma pasta de partida pode ter.</summary>
    public static bool ExtensaoDePartida(string nomeDoArquivo)
    {
        // Exact names compared without case; null counts as not belonging to a match.
        switch ((nomeDoArquivo ?? "").ToLowerInvariant())
        {
            case "filme.ndjson": case "eventos.ndjson": case "posicoes.ndjson": case "importada.json": return true;
            default: return false;
        }
    }

    /// <summary>"850 KB", "3,4 MB", "120 MB", "1,2 GB".</summary>
    public static string Megas(long bytes)
    {
        // Negative sizes clamp to 0. For example, 870400 bytes is under 1 MB and gives "850 KB",
        // and 3565158 bytes gives "3,4 MB".
        double mb = Math.Max(0, bytes) / 1048576.0;
        string s = mb < 1 ? Math.Round(Math.Max(0, bytes) / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB"
            : mb < 10 ? mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB"
            : mb < 1024 ? mb.ToString("0", CultureInfo.InvariantCulture) + " MB"
            : (mb / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        // Formatting uses the invariant culture, then the decimal point is swapped for a comma.
        return s.Replace('.', ',');
    }
}
