/*
 * Imports matches from the import folder into the history folder and sorts out everything that
 * cannot go in. The import folder may hold match folders, folders that contain match folders, zip
 * archives and loose anonymous .ndjson files. Everything that is not imported is either moved into
 * the repeated, refused or imported-zips subfolder, or left in place with a report line. Rodar
 * handles folders first, then zips, then loose files, and all of them share a per-round budget
 * passed by ref and one result object that collects counters and report lines. Each movie is
 * checked by ConferirFilme and given a date slot by Vaga. It is then put in a uniquely named
 * staging folder under the work area and moved into the history by Instalar with a single
 * directory move. TerminarPelaMetade finishes or clears staging folders that an interrupted round
 * left behind.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace PribeTia
{
    /// <summary>
    /// Importação de PARTIDAS da pasta importar pro HISTÓRICO: pastas de partida
    /// (com o filme.ndjson dentro), pastas com partidas dentro, .zip e anônimas
    /// soltas. Tudo que não entra sai da pasta — importar\repetidos,
    /// importar\recusados ou importar\zips-importados.
    /// Mesma partida com outro filme (outro ponto de vista) entra do lado, na
    /// próxima vaga de data livre.
    /// </summary>
    public static class ImportarPartidas
    {
        /// <summary>
        /// Name of the movie file inside each match folder and inside each installed history
        /// folder; every comparison against it ignores case.
        /// </summary>
        public const string FILME = "filme.ndjson";
        /// <summary>
        /// Marker file that EscreverMarca writes into each folder just before it is moved into the
        /// history; it is one of the three file names ApagarTrabalho will delete.
        /// </summary>
        public const string MARCA = "importada.json";
        // Limites pra trava não virar estouro: nenhum filme de verdade chega perto,
        // e nenhuma linha válida é grande — barra arquivo que não é um filme.
        public const long MAXIMO_FILME = 64L * 1024 * 1024;
        /// <summary>
        /// Longest line ConferirFilme accepts, counted in bytes across read blocks, so a line split
        /// over two blocks is measured whole.
        /// </summary>
        public const int MAXIMO_LINHA = 1024 * 1024;
        /// <summary>
        /// Size of the file prefix ConferirFilme keeps in memory: the header line must fit inside
        /// it, and the search for a position frame looks only there.
        /// </summary>
        public const int MAXIMO_COMECO = 256 * 1024;
        // Um zip de alguns MB pode descompactar pra GBs.
        public const long MAXIMO_ZIP = 512L * 1024 * 1024;
        /// <summary>
        /// Cap on bytes extracted from all entries of one zip together; once it is passed the
        /// remaining entries are not touched, and entries already installed stay in the history.
        /// </summary>
        public const long MAXIMO_ZIP_DESCOMPACTADO = 1024L * 1024 * 1024;
        /// <summary>
        /// Checked twice: once against the entry count read from the zip's end record, and again
        /// against the entries ZipArchive actually lists.
        /// </summary>
        public const int MAXIMO_ENTRADAS_ZIP = 5000;
        /// <summary>
        /// Cap on matching movie entries in one zip; above it the whole zip is refused before
        /// anything is extracted.
        /// </summary>
        public const int MAXIMO_PARTIDAS_ZIP = 200;
        // Teto de partidas que a importação mexe por rodada.
        // O resto espera pra próxima rodada.
        public const int PARTIDAS_POR_VEZ = 50;
        // Pastas reservadas dentro de importar: o que jamais vira pasta de partida.
        // Nomes com ponto no começo são da casa.
        public const string REPETIDOS = "repetidos";
        /// <summary>
        /// Reservada compares these names ignoring case, so a folder called "Recusados" is also
        /// never read as a match.
        /// </summary>
        public const string RECUSADOS = "recusados";
        public const string ZIPS_IMPORTADOS = "zips-importados";
        // Quantas vagas de data o histórico pode ter pra uma mesma partida: a 1ª
        // gravação fica em <data>, a 2ª em <data>+1 s, e assim até achar uma vaga
        // livre ou a partida mesma.
        public const int VAGAS_POV = 60;
        /// <summary>
        /// Cap on the central directory size declared in the zip's end record; EntradasPeloFim
        /// returns -3 above it.
        /// </summary>
        public const long MAXIMO_INDICE_ZIP = 2L * 1024 * 1024;
        /// <summary>
        /// Characters refused in any part of a zip entry path, on top of control characters and
        /// DEL; ':' gets its own message, and '/' and '\\' are treated as separators.
        /// </summary>
        const string PROIBIDOS = "<>\"|?*";
        /// <summary>
        /// Staging area: single-match stages are named "&lt;slot&gt;-&lt;ticks&gt;" and zip
        /// extractions "zip-&lt;ticks&gt;", which are the two shapes TerminarPelaMetade recognizes.
        /// </summary>
        public static string PastaTrabalho {get => Path.Combine(Catalogo.Usuario, "BelreRen Replay", ".importando");}
        /// <summary>
        /// True only when the whole name parses exactly as "yyyy-MM-dd_HH-mm-ss" under the
        /// invariant culture; a name with an extra character, or an impossible month or hour,
        /// fails.
        /// </summary>
        public static bool EhIdDePartida(string nome)
        {
            return !string.IsNullOrEmpty(nome) && nome.Length == 19
                && DateTime.TryParseExact(nome, "yyyy-MM-dd_HH-mm-ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }
        // Pasta de partida jamais se chama desse jeito (IDs são só dígitos e hífens).
        static bool Reservada(string nome)
        {
            // The comparison ignores case, and any name starting with a dot is also skipped.
            return string.Equals(nome, REPETIDOS, StringComparison.OrdinalIgnoreCase)
                || string.Equals(nome, RECUSADOS, StringComparison.OrdinalIgnoreCase)
                || string.Equals(nome, ZIPS_IMPORTADOS, StringComparison.OrdinalIgnoreCase)
                || nome.StartsWith(".", StringComparison.Ordinal);
        }
        /// <summary>
        /// Reparse points cover both symbolic links and directory junctions; the import checks this
        /// before it reads, moves or deletes an item, and refuses or skips links.
        /// </summary>
        static bool EhLink(FileSystemInfo fsi)
        {
            return (fsi.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        // Nome vindo de fora, pronto pra linha do relatório: sem caracteres de controle e cortado.
        static string Seguro(string s, int max = 60)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(Math.Min(s.Length, max + 1));
            foreach (char ch in s)
            {
                // The length is checked before each append, so at most max characters are kept. A
                // 61-character name becomes its first 60 plus '…', while a name of exactly 60
                // stays whole.
                if (sb.Length >= max) { sb.Append('…'); break; }
                // Control characters become '?', so a file name from outside cannot break a report
                // line.
                sb.Append(char.IsControl(ch) ? '?' : ch);
            }
            return sb.ToString();
        }
        // A partida é recusada no 1º sinal fora do formato do filme.
        public static ConferenciaFilme ConferirFilme(string arquivo)
        {
            // Result contract: Motivo set means refuse, Travado set means try again later, and
            // neither set means accepted. Bytes, EscritoUtc and MapId are then filled in, and
            // UmaPartida compares Bytes and EscritoUtc again before it moves the file.
            var c = new ConferenciaFilme();
            FileInfo fi;
            try { fi = new FileInfo(arquivo); }
            catch (Exception e) { c.Motivo = "caminho inválido (" + e.Message + ")"; return c; }
            if (!fi.Exists) { c.Motivo = "sem filme.ndjson"; return c; }
            if (EhLink(fi)) { c.Motivo = "filme.ndjson é um link, não um arquivo"; return c; }
            // Snapshot of size and write time, taken before reading; a read count that disagrees
            // with it later marks the file as still changing.
            c.Bytes = fi.Length; c.EscritoUtc = fi.LastWriteTimeUtc;
            if (c.Bytes <= 0) { c.Motivo = "filme vazio (0 bytes)"; return c; }
            if (c.Bytes > MAXIMO_FILME)
                { c.Motivo = "filme de " + Catalogo.Megas(c.Bytes) + " (máximo " + (MAXIMO_FILME / (1024 * 1024)) + " MB)"; return c; }
            // The prefix never exceeds 256 KiB, so the cast to int cannot overflow, and a small
            // file is held in full.
            var ini = new byte[(int)Math.Min(c.Bytes, MAXIMO_COMECO)];
            int nIni = 0;
            try
            {
                // FileShare.Read makes the open fail with IOException while another process holds
                // the file open for writing; the catch below turns that into Travado instead of a
                // refusal.
                using (var fso = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
                {
                    var bloco = new byte[64 * 1024];
                    long lidosArq = 0, naLinha = 0;
                    int r;
                    // A single pass does three jobs: it fills the prefix buffer, counts the bytes
                    // read, and measures the longest line.
                    while ((r = fso.Read(bloco, 0, bloco.Length)) > 0)
                    {
                        if (nIni < ini.Length)
                        {
                            int cop = Math.Min(r, ini.Length - nIni);
                            Buffer.BlockCopy(bloco, 0, ini, nIni, cop);
                            nIni += cop;
                        }
                        lidosArq += r;
                        // Reading more bytes than the snapshot size means the file is growing
                        // while it is read.
                        if (lidosArq > c.Bytes) { c.Travado = true; return c; }
                        int ini2 = 0;
                        while (ini2 < r)
                        {
                            // naLinha carries over from one block to the next and resets only at a
                            // '\n'. A 40 KiB tail without a newline at the end of one block plus
                            // 30 KiB before the first '\n' of the next counts as one 70 KiB line.
                            int quebra = Array.IndexOf(bloco, (byte)'\n', ini2, r - ini2);
                            int fim = quebra < 0 ? r : quebra;
                            naLinha += fim - ini2;
                            if (naLinha > c.MaiorLinha)
                                c.MaiorLinha = (int)Math.Min(int.MaxValue, naLinha);
                            if (naLinha > MAXIMO_LINHA)
                                { c.Motivo = "uma linha com mais de " + (MAXIMO_LINHA / (1024 * 1024)) + " MB (nenhum filme de verdade tem)"; return c; }
                            if (quebra < 0) break;
                            naLinha = 0; ini2 = quebra + 1;
                        }
                    }
                    if (lidosArq != c.Bytes) { c.Travado = true; return c; } // cresceu ou encolheu sob a mão
                }
            }
            catch (UnauthorizedAccessException e) { c.Motivo = "sem permissão de leitura (" + e.Message + ")"; return c; }
            catch (IOException) { c.Travado = true; return c; }
            // Skips a UTF-8 byte order mark, so files saved with one still parse.
            int ip = nIni >= 3 && ini[0] == 0xEF && ini[1] == 0xBB && ini[2] == 0xBF ? 3 : 0;
            // The header is the first line of the prefix, searched from after the byte order mark.
            int fim0 = Array.IndexOf(ini, (byte)'\n', ip, nIni - ip);
            if (fim0 < 0)
            {
                // Sem \n no começo: só vale se o arquivo inteiro coube nele.
                if (nIni < c.Bytes)
                    { c.Motivo = "a 1ª linha tem mais de " + (MAXIMO_COMECO / 1024) + " KB (não é o cabeçalho de um filme)"; return c; }
                // With no newline in the prefix and the whole file inside it, the whole file is
                // taken as the header line.
                fim0 = nIni;
            }
            int comI = fim0 - ip;
            // Drops a trailing '\r', so files with CRLF line ends parse the same.
            if (comI > 0 && ini[ip + comI - 1] == (byte)'\r') comI--;
            try
            {
                // Only the header bytes are parsed; an empty or malformed header throws
                // JsonException and is refused as not JSON.
                using (var j = JsonDocument.Parse(new ReadOnlyMemory<byte>(ini, ip, Math.Max(0, comI))))
                {
                    // The header must be a JSON object whose "e" is the string "cabecalho";
                    // anything else is refused.
                    if (j.RootElement.ValueKind != JsonValueKind.Object
                        || !j.RootElement.TryGetProperty("e", out var ek)
                        || ek.ValueKind != JsonValueKind.String
                        || ek.GetString() != "cabecalho")
                        { c.Motivo = "a 1ª linha não é o cabeçalho de um filme do BelreRen Replay"; return c; }
                    // A numeric mapId wins and is rounded, so 2.6 becomes 3. A number outside
                    // ±1000, such as 1e308, becomes 9999 and is refused below. A missing mapId, or
                    // one that rounds to -1, falls back to Gravacao.MapIdDoTipo of the "mapa"
                    // string, or of "Ship" when that string is missing.
                    int map = -1;
                    if (j.RootElement.TryGetProperty("mapId", out var m) && m.ValueKind == JsonValueKind.Number)
                    {
                        // arquivo de fora: valor absurdo (1e308) não cabe num int, clamp antes
                        double mf = m.GetDouble();
                        map = mf >= -1000 && mf <= 1000 ? (int)Math.Round(mf) : 9999;
                    }
                    if (map < 0)
                        map = Gravacao.MapIdDoTipo(j.RootElement.TryGetProperty("mapa", out var mt)
                            && mt.ValueKind == JsonValueKind.String ? mt.GetString() : "Ship");
                    // Only map ids 0 to 5 pass, whatever the lookup above returned.
                    if (map < 0 || map > 5)
                        { c.Motivo = "mapa desconhecido no cabeçalho (" + map + ")"; return c; }
                    c.MapId = map;
                }
            }
            catch (JsonException) { c.Motivo = "a 1ª linha não é JSON (não é um filme.ndjson)"; return c; }
            // O começo do filme precisa ter um quadro com as posições de quem jogou.
            int com = ip, linhas = 0; long off = 0;
            // Walks the prefix line by line from the header, looking for a line that starts with
            // {"t": and contains "q":[[ after its first byte. The first such line accepts the
            // file.
            while (com < nIni)
            {
                int q = Array.IndexOf(ini, (byte)'\n', com, nIni - com);
                int cont = q < 0 ? nIni : q;
                var lin = new ReadOnlySpan<byte>(ini, com, cont - com);
                if (lin.StartsWith(T_QUADRO) && lin.IndexOf(Q_QUADRO) > 0) return c;
                off += cont - com + 1;
                // The search stops after 200 lines, at the end of the prefix, or at the last line;
                // reaching any of these without a frame is a refusal.
                if (++linhas >= 200 || off > MAXIMO_COMECO || q < 0) break;
                com = q + 1;
            }
            c.Motivo = "nenhum quadro de posição no começo do filme (a partida não tem o que tocar)";
            return c;
        }
        // Byte a byte: tamanhos diferentes não conferem; fora isso, lê em blocos.
        public static bool IguaisByteAByte(string a, string b)
        {
            try
            {
                var fa = new FileInfo(a); var fb = new FileInfo(b);
                if (!fa.Exists || !fb.Exists || fa.Length != fb.Length) return false;
                // Both files are opened with ReadWrite and Delete sharing, so comparing does not
                // block a writer or a delete of either file.
                using (var sa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var ba = new byte[64 * 1024]; var bb = new byte[64 * 1024];
                    int ra, rb;
                    do
                    {
                        // LerCheio fills whole buffers, so both streams deliver chunks at the same
                        // boundaries, and a short read on one side is not mistaken for a
                        // difference.
                        ra = LerCheio(sa, ba); rb = LerCheio(sb, bb);
                        if (ra != rb) return false;
                        // Both streams end together with no difference found, so the files match.
                        if (ra == 0) return true;
                        if (!ba.AsSpan(0, ra).SequenceEqual(bb.AsSpan(0, rb))) return false;
                    } while (true);
                }
            }
            catch { return false; } // ilegível = não confere = não sobrescreve nada
        }
        /// <summary>
        /// Keeps reading until the buffer is full or the stream ends, so a count below the buffer
        /// size only ever means end of stream.
        /// </summary>
        static int LerCheio(Stream s, byte[] buf)
        {
            int lidos = 0;
            while (lidos < buf.Length)
            {
                int r = s.Read(buf, lidos, buf.Length - lidos);
                if (r <= 0) break;
                lidos += r;
            }
            return lidos;
        }

        /// <summary>
        /// Each folder, zip and file has its own try/catch, so one failure is logged and the rest
        /// of the round goes on. At the end the work area is removed if nothing is left in it.
        /// </summary>
        public static void Rodar(Salvos.ResultadoImportacao r)
        {
            // The budget counts items that reach a final outcome, not only imports. Refused,
            // repeated and failed items spend it too, because UmaPartida returns true for them,
            // while waiting items do not.
            int orcamento = PARTIDAS_POR_VEZ;
            string[] dirs;
            // If the import folder cannot be listed, nothing else in this round runs.
            try { dirs = Directory.GetDirectories(r.Pasta); }
            catch (Exception e) { r.Falhas++; r.Linhas.Add("pasta importar (partidas): " + e.Message); return; }
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (var dir in dirs)
            {
                string nome = Path.GetFileName(dir);
                if (Reservada(nome)) continue;
                try {
                    // A folder named like a match is handled as one match, unless PareceMae finds
                    // it has no movie but does have match folders inside. Every other folder is
                    // treated as a parent folder that may descend one level.
                    if (EhIdDePartida(nome) && !PareceMae(dir))
                        { if (orcamento <= 0) {r.ProximaVez++; continue;} if (UmaPartida(dir, nome, nome, r)) orcamento--; }
                    else
                        PastaMae(dir, nome, r, ref orcamento, true);
                }
                catch (Exception e) {
                    r.Falhas++;
                    r.Linhas.Add(Seguro(nome) + ": falhou (" + e.Message + ") — ficou na pasta importar");
                }
            }
            string[] zips;
            try { zips = Directory.GetFiles(r.Pasta, "*.zip", SearchOption.TopDirectoryOnly); }
            catch (Exception e)
            {
                r.Falhas++;
                r.Linhas.Add("pasta importar (.zip): " + e.Message);
                // An empty zip list lets the loose-file steps below still run after a listing
                // failure.
                zips = new string[0];
            }
            Array.Sort(zips, StringComparer.OrdinalIgnoreCase);
            foreach (var zip in zips)
            {
                // The budget is only checked before a zip starts; a zip with many matches
                // processes all of them, and the budget can go below zero.
                if (orcamento <= 0) { r.ProximaVez++; continue; }
                try { UmZip(zip, r, ref orcamento); }
                catch (Exception e)
                {
                    r.Falhas++;
                    r.Linhas.Add(Seguro(Path.GetFileName(zip)) + ": falhou (" + e.Message + ") — ficou na pasta importar");
                }
            }
            // Loose anonymous files come after the zips and use what is left of the same budget.
            AnonimasSoltas(r, ref orcamento);
            try
            {
                // This listing happens after the anonymous import, so only filme*.ndjson files
                // still present are seen; only the first gets an ignored line, and it is counted
                // once.
                string[] soltos = Directory.GetFiles(r.Pasta, "filme*.ndjson", SearchOption.TopDirectoryOnly);
                if (soltos.Length != 0)
                    Ignorar(r, Path.GetFileName(soltos[0]), Seguro(Path.GetFileName(soltos[0]), 40)
                        + " solto sem a pasta dele — solte a PASTA da partida (a que tem a data no nome), não só o arquivo");
            }
            catch { }
            // The note about the next round appears only when something was deferred and the
            // budget was spent.
            if (r.ProximaVez > 0 && orcamento <= 0)
                r.Linhas.Add("partidas além das " + PARTIDAS_POR_VEZ + " desta rodada ficam pra próxima IMPORTAR");
            try
            {
                string area = PastaTrabalho;
                // The work area is deleted only when empty and without recursion, so a stage left
                // by a failed install stays for TerminarPelaMetade.
                if (Directory.Exists(area) && Directory.GetFileSystemEntries(area).Length == 0)
                    Directory.Delete(area, false);
            }
            catch { }
        }

        /// <summary>
        /// Counts the item as ignored and keeps the first reason; the item is not moved and stays
        /// where it is.
        /// </summary>
        static void Ignorar(Salvos.ResultadoImportacao r, string rotulo, string motivo)
        {
            r.Ignorados++;
            if (r.PrimeiroIgnorado == null) r.PrimeiroIgnorado = motivo;
            r.Linhas.Add(Seguro(rotulo) + ": ignorada — " + motivo);
        }
        /// <summary>
        /// Counters are updated before the move is tried, so an item whose move fails is still
        /// counted as refused or repeated; SoMover changes no counter. One report line is always
        /// added, with the destination only when the move succeeded, and a failed move adds an
        /// extra line before it.
        /// </summary>
        static void MoverPara(
            string origem,
            bool ehPasta,
            string sub,
            string motivo,
            Salvos.ResultadoImportacao r,
            Destino tipo,
            string rotulo)
        {
            // Only the first refusal reason of the round is kept, together with its label cut to
            // 40 characters.
            if (tipo == Destino.Repetida) r.PartidasRepetidas++;
            else if (tipo == Destino.Recusada)
            {
                r.PartidasRecusadas++;
                if (r.PrimeiroMotivo == null)
                    r.PrimeiroMotivo = motivo + " — " + Seguro(rotulo, 40);
            }
            string destino = null;
            try
            {
                string dir = Path.Combine(r.Pasta, sub);
                var chefe = new DirectoryInfo(dir);
                // Refuses to move anything into a subfolder that is a link; the exception lands in
                // the catch below like any other move failure.
                if (chefe.Exists && EhLink(chefe))
                    throw new IOException("importar\\" + sub + " é um link — não movo nada pra dentro dele");
                Directory.CreateDirectory(dir);
                destino = Livre(dir, Path.GetFileName(origem), ehPasta);
                if (ehPasta) Directory.Move(origem, destino);
                else File.Move(origem, destino);
            }
            catch (Exception e)
            {
                // Clearing destino drops the arrow from the report line, so it does not claim a
                // move that did not happen.
                destino = null;
                r.Linhas.Add(Seguro(rotulo) + ": não consegui mover pra " + sub + " (" + e.Message + ") — ficou onde estava");
            }
            string rotuloTipo;
            switch (tipo)
            {
                case Destino.Recusada: rotuloTipo = "RECUSADA — "; break;
                case Destino.Repetida: rotuloTipo = "REPETIDA — "; break;
                default: rotuloTipo = "";
                    break;
            }
            string confa = rotuloTipo;
            // Produces lines such as "name: RECUSADA — reason → importar\recusados\name (2)".
            r.Linhas.Add(Seguro(rotulo) + ": " + confa + motivo
                + (destino != null ? " → importar\\" + sub + "\\" + Seguro(Path.GetFileName(destino)) : ""));
        }
        // Próximo caminho livre: "nome (2).ext" (pasta: "nome (2)"), nunca por cima do que já está lá.
        static string Livre(string dir, string nome, bool ehPasta)
        {
            // "x.zip" is taken, so "x (2).zip", then "x (3).zip" and so on up to 9999. Folders are
            // numbered without splitting off an extension, so a folder "a.b" becomes "a.b (2)".
            string candidato = Path.Combine(dir, nome);
            if (!File.Exists(candidato) && !Directory.Exists(candidato)) return candidato;
            string esquerda, direita;
            esquerda = ehPasta ? nome : Path.GetFileNameWithoutExtension(nome);
            direita = ehPasta ? "" : Path.GetExtension(nome);
            for (int seq = 2; seq < 10000; seq++)
            {
                candidato = Path.Combine(dir, esquerda + " (" + seq + ")" + direita);
                if (!File.Exists(candidato) && !Directory.Exists(candidato)) return candidato;
            }
            // After 9998 numbered names the fallback appends the current local ticks, and this
            // name is not checked for existence.
            return Path.Combine(dir, esquerda + " " + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture) + direita);
        }
        /// <summary>
        /// The marker is built by hand: string values pass through JsonSerializer.Serialize for
        /// escaping. extraJson is spliced in raw before the closing brace, so it must start with a
        /// comma, as UmaAnonimaSolta's does.
        /// </summary>
        static void EscreverMarca(string pasta, string rotulo, long bytes, string idOriginal = null, string extraJson = null)
        {
            string json = "{\"v\":1,\"importadaEm\":\"" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                + "\",\"de\":" + JsonSerializer.Serialize(Seguro(rotulo, 200))
                + ",\"bytes\":" + bytes.ToString(CultureInfo.InvariantCulture)
                + (idOriginal != null ? ",\"idOriginal\":" + JsonSerializer.Serialize(idOriginal) : "")
                + extraJson + "}\n";
            // UTF-8 without a byte order mark and with a trailing newline; an existing marker is
            // overwritten.
            File.WriteAllText(Path.Combine(pasta, MARCA), json, new UTF8Encoding(false));
        }

        // 1ª vaga LIVRE pra partida (id, id+1 s, ...) ou a vaga onde ela já está igual byte a byte.
        static string Vaga(string id, string filmeNovo, out bool repetida)
        {
            // repetida is only set when an identical copy is found; a name that is not a match id
            // returns null, the same result as having no free slot.
            repetida = false;
            if (!DateTime.TryParseExact(id, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var inicio))
                return null;
            // For a match id ending in 12-00-00, slot 0 is the id itself, then 12-00-01, up to 59
            // seconds later, and AddSeconds rolls 59 over into the next minute. Slots are checked
            // in order and the first free one wins, so an identical copy beyond a free slot is not
            // seen.
            for (int i = 0; i < VAGAS_POV; i++)
            {
                string vaga = i == 0 ? id : inicio.AddSeconds(i).ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
                string pasta = Path.Combine(Catalogo.Pasta, vaga);
                if (!Directory.Exists(pasta) && !File.Exists(pasta)) return vaga;
                // A slot that exists but has no readable movie makes IguaisByteAByte return false,
                // so it counts as occupied by a different recording.
                if (IguaisByteAByte(filmeNovo, Path.Combine(pasta, FILME)))
                {
                    repetida = true;
                    return vaga;
                }
            }
            return null;
        }
        /// <summary>
        /// Gives the distance in seconds between the original id and the slot used. An id ending in
        /// :00 installed at :02 reads "entrou 2 s depois". Both strings must be valid ids, or
        /// ParseExact throws.
        /// </summary>
        static string TextoPov(string id, string final)
        {
            var segundos = (int)(DateTime.ParseExact(final, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)
                - DateTime.ParseExact(id, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)).TotalSeconds;
            return " (a " + id + " deste PC é OUTRA gravação — outro ponto de vista da mesma partida; entrou " + segundos + " s depois)";
        }

        /// <summary>
        /// The marker goes in first and the whole stage then moves into the history with one
        /// Directory.Move. That move throws if the slot already exists, so nothing is overwritten,
        /// and a reader never sees a history folder without its marker.
        /// </summary>
        static bool Instalar(string stage, string id, string rotulo, long bytes, out string erro, string idOriginal = null, string extraJson = null)
        {
            erro = null;
            try
            {
                EscreverMarca(stage, rotulo, bytes, idOriginal, extraJson);
                Directory.CreateDirectory(Catalogo.Pasta);
                Directory.Move(stage, Path.Combine(Catalogo.Pasta, id));
                return true;
            }
            catch (Exception e)
            {
                // On failure the marker is removed, so the stage holds only the movie again; the
                // stage folder itself stays, for the caller to return or keep.
                erro = e.Message;
                try
                {
                    string marca = Path.Combine(stage, MARCA);
                    if (File.Exists(marca)) File.Delete(marca);
                }
                catch { }
                return false;
            }
        }
        /// <summary>
        /// The point-of-view note is added only when the match went into a slot other than its own
        /// id.
        /// </summary>
        static string LinhaImportada(string id, ConferenciaFilme conf, string idOriginal = null)
        {
            return "IMPORTADA pro HISTÓRICO (" + Gravacao.NomeDoMapa(conf.MapId) + ", " + Catalogo.Megas(conf.Bytes) + ") → partidas\\" + id
                + (idOriginal != null && idOriginal != id ? TextoPov(idOriginal, id) : "");
        }

        /// <summary>
        /// Returns true when the folder reached a final outcome this round (imported, refused,
        /// repeated, or failed after staging) and false when it must wait or has vanished. The
        /// caller spends budget only on true.
        /// </summary>
        static bool UmaPartida(string dir, string id, string rotulo, Salvos.ResultadoImportacao r)
        {
            var di = new DirectoryInfo(dir);
            if (!di.Exists) return false;
            if (EhLink(di))
            {
                MoverPara(dir, true, RECUSADOS, "é um link (junção/atalho de pasta), não uma pasta de verdade", r, Destino.Recusada, rotulo);
                return true;
            }
            FileInfo filme = null;
            bool filmeLink = false, doOlho = false;
            var sobras = new List<string>();
            // mexida becomes the newest creation or write time among the folder and its direct
            // children; deeper levels are not looked at.
            DateTime mexida = di.LastWriteTimeUtc > di.CreationTimeUtc ? di.LastWriteTimeUtc : di.CreationTimeUtc;
            foreach (var s in di.EnumerateFileSystemInfos())
            {
                if (s.LastWriteTimeUtc > mexida) mexida = s.LastWriteTimeUtc;
                if (s.CreationTimeUtc > mexida) mexida = s.CreationTimeUtc;
                bool pasta = (s.Attributes & FileAttributes.Directory) != 0;
                // The movie is matched ignoring case; every other entry, subfolders included and
                // marked with a trailing '\\', is a leftover.
                if (!pasta && string.Equals(s.Name, FILME, StringComparison.OrdinalIgnoreCase))
                {
                    if (EhLink(s)) filmeLink = true;
                    else filme = s as FileInfo;
                }
                else
                {
                    if (string.Equals(s.Name, "eventos.ndjson", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s.Name, "posicoes.ndjson", StringComparison.OrdinalIgnoreCase))
                        doOlho = true;
                    sobras.Add(s.Name + (pasta ? "\\" : ""));
                }
            }
            // Pasta mexida há pouco ainda pode estar sendo copiada.
            double idade = (DateTime.UtcNow - mexida).TotalSeconds;
            // A folder with no movie yet waits 10 s, since the copy may not have reached it;
            // otherwise 3 s. A timestamp in the future gives a negative age and does not wait.
            double espera = filme == null && !filmeLink ? 10 : 3;
            // A waiting folder stays in place and returns false, so it spends no budget.
            if (idade >= 0 && idade < espera)
            {
                r.Esperando++;
                r.Linhas.Add(Seguro(rotulo) + ": ainda chegando (mexida há menos de " + (int)espera + " s) — fica pra próxima");
                return false;
            }
            if (filmeLink)
            {
                MoverPara(dir, true, RECUSADOS, "o filme.ndjson é um link, não um arquivo", r, Destino.Recusada, rotulo);
                return true;
            }
            if (filme == null)
            {
                MoverPara(dir, true, RECUSADOS, doOlho
                    ? "sem filme.ndjson — é uma partida do BelreRen Olho antigo (eventos/posições), e só entra partida do BelreRen Replay"
                    : "sem filme.ndjson — só entra a pasta de partida do BelreRen Replay (com o filme.ndjson dentro)", r, Destino.Recusada, rotulo);
                return true;
            }
            var conf = ConferirFilme(filme.FullName);
            if (conf.Travado)
            {
                r.Esperando++;
                r.Linhas.Add(Seguro(rotulo) + ": filme.ndjson ainda sendo copiado (travado ou crescendo) — fica pra próxima");
                return false;
            }
            if (conf.Motivo != null)
            {
                MoverPara(dir, true, RECUSADOS, conf.Motivo, r, Destino.Recusada, rotulo);
                return true;
            }
            string vaga = Vaga(id, filme.FullName, out bool repetida);
            if (repetida)
            {
                MoverPara(dir, true, REPETIDOS, "já está no HISTÓRICO (a partida " + vaga + " deste PC é igual byte a byte)", r, Destino.Repetida, rotulo);
                return true;
            }
            if (vaga == null)
            {
                MoverPara(dir, true, RECUSADOS, "já existem " + VAGAS_POV + " gravações DIFERENTES da partida " + id + " neste PC — nada foi sobrescrito", r, Destino.Recusada, rotulo);
                return true;
            }
            // The file is looked at again right before the move; any change in existence, size or
            // write time since ConferirFilme means wait, so a movie still being written is not
            // installed.
            filme.Refresh();
            if (!filme.Exists || filme.Length != conf.Bytes || filme.LastWriteTimeUtc != conf.EscritoUtc)
            {
                r.Esperando++;
                r.Linhas.Add(Seguro(rotulo) + ": filme.ndjson mudou enquanto era conferido — fica pra próxima");
                return false;
            }
            // The stage name is "<slot>-<ticks>"; TerminarPelaMetade reads the slot back from its
            // first 19 characters.
            string stage = Path.Combine(PastaTrabalho, vaga + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            string filmeStage = Path.Combine(stage, FILME);
            string erro = null;
            bool movido = false, instalada = false;
            try
            {
                Directory.CreateDirectory(stage);
                // From here on the movie exists only in the stage until it is either installed or
                // moved back.
                File.Move(filme.FullName, filmeStage);
                movido = true;
                // The original id goes into the marker only when the match landed in a later slot.
                instalada = Instalar(stage, vaga, rotulo, conf.Bytes, out erro, vaga != id ? id : null);
            }
            catch (Exception e) { erro = e.Message; }
            if (!instalada)
            {
                // The movie is moved back only if its old path is free and the match folder still
                // exists. When it cannot go back, the stage keeps the movie and the next round's
                // TerminarPelaMetade installs it.
                bool devolvido = !movido;
                try
                {
                    if (movido && File.Exists(filmeStage) && !File.Exists(filme.FullName) && Directory.Exists(dir))
                    {
                        File.Move(filmeStage, filme.FullName);
                        devolvido = true;
                    }
                }
                catch { }
                // A failure still returns true, so it spends one unit of budget.
                r.Falhas++;
                if (devolvido)
                {
                    ApagarTrabalho(stage);
                    r.Linhas.Add(Seguro(rotulo) + ": não consegui guardar (" + erro + ") — ficou na pasta importar");
                }
                else
                    r.Linhas.Add(Seguro(rotulo) + ": não consegui guardar (" + erro + ") nem devolver o filme pra importar — ele ficou em BelreRen Replay\\.importando e a próxima IMPORTAR termina");
                return true;
            }
            r.Partidas++;
            r.PartidasNovas.Add(vaga);
            if (vaga != id) r.PartidasOutroPov++;
            r.Linhas.Add(Seguro(rotulo) + ": " + LinhaImportada(vaga, conf, id));
            // The match folder is removed, without recursion, only when it held nothing but the
            // movie. Otherwise the rest goes to the refused subfolder as SoMover, so it is not
            // counted as a refusal, and up to four leftover names, each cut to 30 characters, are
            // listed.
            if (sobras.Count == 0)
            {
                try { Directory.Delete(dir, false); }
                catch { }
            }
            else
            {
                var lista = new StringBuilder();
                for (int i = 0; i < sobras.Count && i < 4; i++)
                    lista.Append(i > 0 ? ", " : "").Append(Seguro(sobras[i], 30));
                if (sobras.Count > 4) lista.Append(", …");
                MoverPara(dir, true, RECUSADOS, "sobra da partida " + id + " (ela entrou): " + sobras.Count
                    + " arquivo(s) que o BelreRen Replay não grava ficaram de fora (" + lista + ")", r, Destino.SoMover, rotulo);
            }
            return true;
        }

        /// <summary>
        /// Runs only the loose anonymous step with a full budget of its own. When the import folder
        /// is missing or is a link, it returns an empty result with PastaExistia left false.
        /// </summary>
        public static Salvos.ResultadoImportacao SoAnonimas()
        {
            var r = new Salvos.ResultadoImportacao { Pasta = Salvos.PastaImportar };
            try
            {
                var di = new DirectoryInfo(r.Pasta);
                if (!di.Exists || EhLink(di)) return r;
                r.PastaExistia = true;
                int orcamento = PARTIDAS_POR_VEZ;
                AnonimasSoltas(r, ref orcamento);
            }
            catch (Exception e)
            {
                r.Falhas++;
                r.Linhas.Add("pasta importar (anônimas): " + e.Message);
            }
            return r;
        }
        /// <summary>
        /// Files are sorted, and each has its own try/catch, so one failure does not stop the
        /// others.
        /// </summary>
        static void AnonimasSoltas(Salvos.ResultadoImportacao r, ref int orcamento)
        {
            string[] arquivos;
            try { arquivos = Directory.GetFiles(r.Pasta, "*.ndjson", SearchOption.TopDirectoryOnly); }
            catch (Exception e)
            {
                r.Falhas++;
                r.Linhas.Add("pasta importar (.ndjson): " + e.Message);
                return;
            }
            Array.Sort(arquivos, StringComparer.OrdinalIgnoreCase);
            foreach (var arquivo in arquivos)
            {
                try { UmaAnonimaSolta(arquivo, r, ref orcamento); }
                catch (Exception e)
                {
                    r.Falhas++;
                    r.Linhas.Add(Seguro(Path.GetFileName(arquivo)) + ": falhou (" + e.Message + ") — ficou na pasta importar");
                }
            }
        }
        /// <summary>
        /// Order of checks: missing or linked files, and files MandarPartida.ConferirAnonimo
        /// reports as not anonymous, are left silently. Locked or fresh files wait without spending
        /// budget. Only after that is budget spent, and the file is then refused, deleted as
        /// expired, treated as repeated, or installed.
        /// </summary>
        static void UmaAnonimaSolta(string arquivo, Salvos.ResultadoImportacao r, ref int orcamento)
        {
            string nome = Path.GetFileName(arquivo);
            var fi = new FileInfo(arquivo);
            if (!fi.Exists || EhLink(fi)) return;
            var conf = MandarPartida.ConferirAnonimo(arquivo);
            if (conf.NaoEhAnonima) return;
            DateTime agora = DateTime.UtcNow;
            DateTime mexida = fi.LastWriteTimeUtc > fi.CreationTimeUtc ? fi.LastWriteTimeUtc : fi.CreationTimeUtc;
            double idade = (agora - mexida).TotalSeconds;
            // && binds tighter than ||, so a locked file waits at any age, and an unlocked one
            // waits during its first 3 seconds.
            if (conf.Travado || idade >= 0 && idade < 3)
            {
                r.Esperando++;
                r.Linhas.Add(Seguro(nome) + ": ainda chegando — fica pra próxima");
                return;
            }
            // Budget is spent from here on even when the file is then refused.
            if (orcamento <= 0) { r.ProximaVez++; return; }
            orcamento--;
            if (conf.Motivo != null)
            {
                MoverPara(arquivo, false, RECUSADOS, conf.Motivo, r, Destino.Recusada, nome);
                return;
            }
            // The match start comes from MandarPartida.InicioDoArquivo using the file name and
            // conf.RelogioUtc; with no start, the file is refused.
            DateTime? inicio = MandarPartida.InicioDoArquivo(nome, conf.RelogioUtc, agora);
            if (!inicio.HasValue)
            {
                MoverPara(arquivo, false, RECUSADOS, "sem a data da partida (o nome do arquivo foi trocado?): sem ela não dá pra contar os 30 dias", r, Destino.Recusada, nome);
                return;
            }
            if (ValidadeDoBelrerenBr.Venceu(inicio.Value, agora))
            {
                // An expired file is deleted, not moved, and is still counted as a refusal.
                File.Delete(arquivo);
                r.PartidasRecusadas++;
                if (r.PrimeiroMotivo == null)
                    r.PrimeiroMotivo = "a partida já passou de 30 dias — " + Seguro(nome, 40);
                r.Linhas.Add(Seguro(nome) + ": RECUSADA — já passou de 30 dias: apagada");
                return;
            }
            // The id is built from the start time in this machine's local time, so the slot name
            // follows its time zone.
            string id = inicio.Value.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string vaga = Vaga(id, arquivo, out bool repetida);
            if (repetida)
            {
                MoverPara(arquivo, false, REPETIDOS, "já está no HISTÓRICO (a partida " + vaga + " é igual byte a byte)", r, Destino.Repetida, nome);
                return;
            }
            if (vaga == null)
            {
                MoverPara(arquivo, false, RECUSADOS, "já existem " + VAGAS_POV + " gravações diferentes desta partida aqui — nada foi sobrescrito", r, Destino.Recusada, nome);
                return;
            }
            string stage = Path.Combine(PastaTrabalho, vaga + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            string filmeStage = Path.Combine(stage, FILME);
            string erro = null;
            bool movido = false, instalada = false;
            try
            {
                Directory.CreateDirectory(stage);
                File.Move(arquivo, filmeStage);
                movido = true;
                // The marker gets the UTC start in round-trip format and an anonymous flag, and a
                // fixed label is used instead of the file name.
                string extra = ",\"inicio\":\"" + inicio.Value.ToString("o", CultureInfo.InvariantCulture) + "\",\"anonima\":true";
                instalada = Instalar(stage, vaga, "BELREREN BR", conf.Bytes, out erro, vaga != id ? id : null, extra);
            }
            catch (Exception e) { erro = e.Message; }
            if (!instalada)
            {
                bool devolvido = !movido;
                try
                {
                    // The file is moved back only if its old path is free; otherwise the stage
                    // keeps it for the next round.
                    if (movido && File.Exists(filmeStage) && !File.Exists(arquivo))
                    {
                        File.Move(filmeStage, arquivo);
                        devolvido = true;
                    }
                }
                catch { }
                if (devolvido) ApagarTrabalho(stage);
                r.Falhas++;
                r.Linhas.Add(Seguro(nome) + ": não consegui guardar (" + erro + ")"
                    + (devolvido ? " — ficou na pasta importar" : " — ficou em BelreRen Replay\\.importando"));
                return;
            }
            r.Partidas++;
            r.PartidasNovas.Add(vaga);
            r.Linhas.Add(Seguro(nome) + ": ANÔNIMA IMPORTADA pro HISTÓRICO (" + Gravacao.NomeDoMapa(conf.MapId) + ", " + Catalogo.Megas(conf.Bytes) + ") → partidas\\" + vaga);
        }

        // Pasta com nome de partida, sem filme, mas com pastas de partida dentro.
        static bool PareceMae(string dir)
        {
            try
            {
                var di = new DirectoryInfo(dir);
                // A movie inside means the folder is a real match, not a parent; any exception
                // while looking also counts as not a parent.
                if (!di.Exists || EhLink(di) || File.Exists(Path.Combine(dir, FILME))) return false;
                foreach (var filha in di.EnumerateDirectories())
                    if (EhIdDePartida(filha.Name) && !EhLink(filha)) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// podeDescer is true only when called from Rodar and false on the one recursive call, so
        /// at most one wrapper level is entered.
        /// </summary>
        static void PastaMae(string dir, string nome, Salvos.ResultadoImportacao r, ref int orcamento, bool podeDescer = false)
        {
            var di = new DirectoryInfo(dir);
            if (!di.Exists) return;
            if (EhLink(di))
            {
                MoverPara(dir, true, RECUSADOS, "é um link (junção/atalho de pasta), não uma pasta de verdade", r, Destino.Recusada, nome);
                // A linked parent spends one unit of budget without checking whether any is left.
                orcamento--;
                return;
            }
            string[] filhas = Directory.GetDirectories(dir);
            Array.Sort(filhas, StringComparer.OrdinalIgnoreCase);
            // Uma pasta só lá dentro, sem data no nome, com partidas dentro dela: desce um nível.
            if (podeDescer && filhas.Length == 1 && !EhIdDePartida(Path.GetFileName(filhas[0])) && !File.Exists(Path.Combine(dir, FILME)))
            {
                var unica = new DirectoryInfo(filhas[0]);
                bool temPartidas = false;
                if (!EhLink(unica))
                {
                    try
                    {
                        foreach (var neta in unica.EnumerateDirectories())
                            if (EhIdDePartida(neta.Name)) { temPartidas = true; break; }
                    }
                    catch { }
                }
                if (temPartidas)
                {
                    // After the inner folder is handled, the outer one is removed only if empty;
                    // the inner one removes itself the same way.
                    PastaMae(filhas[0], nome + "\\" + unica.Name, r, ref orcamento, false);
                    try
                    {
                        if (Directory.GetFileSystemEntries(dir).Length == 0)
                        {
                            Directory.Delete(dir, false);
                            r.Linhas.Add(Seguro(nome) + ": ficou vazia depois de importar — removida");
                        }
                    }
                    catch { }
                    return;
                }
            }
            int partidas = 0;
            foreach (var filha in filhas)
            {
                string id = Path.GetFileName(filha);
                if (!EhIdDePartida(id)) continue;
                partidas++;
                // With the budget spent, a match folder is counted for the next round and left in
                // place.
                if (orcamento <= 0) r.ProximaVez++;
                else if (UmaPartida(filha, id, nome + "\\" + id, r)) orcamento--;
            }
            // With no match folders at all, the folder is ignored with one of three hints: it has
            // a movie but the wrong name, its matches sit one level deeper, or it has none.
            if (partidas == 0)
            {
                string motivo;
                if (File.Exists(Path.Combine(dir, FILME)))
                    motivo = "tem filme.ndjson, mas o nome da pasta não é a data da partida (yyyy-MM-dd_HH-mm-ss) — devolva o nome original";
                else
                {
                    // The inner break only leaves the grandchild loop, so funda ends up as the
                    // last child, in sorted order, that holds match folders.
                    string funda = null;
                    foreach (var filha in filhas)
                    {
                        try
                        {
                            foreach (var neta in Directory.GetDirectories(filha))
                                if (EhIdDePartida(Path.GetFileName(neta))) { funda = Path.GetFileName(filha); break; }
                        }
                        catch { }
                    }
                    motivo = funda != null
                        ? "as partidas estão uma pasta mais funda (importar\\" + Seguro(nome, 30) + "\\" + Seguro(funda, 30) + ") — tire a pasta " + Seguro(funda, 30)
                            + " de DENTRO de importar\\" + Seguro(nome, 30) + ", solte ela direto em importar e IMPORTAR de novo"
                        : "nenhuma pasta de partida dentro (a pasta da partida tem a data no nome: yyyy-MM-dd_HH-mm-ss)";
                }
                Ignorar(r, nome, motivo);
                return;
            }
            // The parent is removed only when every match inside was moved out and nothing else
            // remains.
            try
            {
                if (Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir, false);
                    r.Linhas.Add(Seguro(nome) + ": ficou vazia depois de importar — removida");
                }
            }
            catch { }
        }

        // Lê o registro do fim do índice do zip antes de abrir: -1 não é zip,
        // -2 zip64, -3 índice grande demais ou quebrado; senão, o número de entradas.
        static int EntradasPeloFim(FileStream fs)
        {
            long tamanho = fs.Length;
            if (tamanho < 22) return -1;
            // The end-of-central-directory record is 22 bytes plus a comment of up to 65535 bytes,
            // so only that tail is read. The stream position is left moved, and the caller resets
            // it.
            int n = (int)Math.Min(tamanho, 22 + 65535);
            var fim = new byte[n];
            fs.Position = tamanho - n;
            if (LerCheio(fs, fim) != n) return -1;
            // The scan runs backwards from the last position where a full record fits, so the
            // signature closest to the end wins.
            for (int p = n - 22; p >= 0; p--)
            {
                if (fim[p] != 'P' || fim[p + 1] != 'K' || fim[p + 2] != 5 || fim[p + 3] != 6) continue;
                // Record fields, little-endian: total entries at offset 10 (2 bytes), central
                // directory size at 12 and its start offset at 16 (4 bytes each).
                int entradas = BinaryPrimitives.ReadUInt16LittleEndian(fim.AsSpan(p + 10));
                uint tamIndice = BinaryPrimitives.ReadUInt32LittleEndian(fim.AsSpan(p + 12));
                uint inicioIndice = BinaryPrimitives.ReadUInt32LittleEndian(fim.AsSpan(p + 16));
                // All-ones values are the zip64 placeholders in these fields.
                if (entradas == ushort.MaxValue || tamIndice == uint.MaxValue || inicioIndice == uint.MaxValue) return -2;
                // A zip64 end locator sits exactly 20 bytes before the record; finding its
                // signature there also marks zip64.
                if (p >= 20 && fim[p - 20] == 'P' && fim[p - 19] == 'K' && fim[p - 18] == 6 && fim[p - 17] == 7) return -2;
                // The start and size are added as long, so two large uint values cannot wrap; the
                // directory must end inside the file.
                if (tamIndice > MAXIMO_INDICE_ZIP || (long)inicioIndice + tamIndice > tamanho) return -3;
                return entradas;
            }
            return -1;
        }
        // Caminho de entrada de zip que não pode ir pro disco; null = seguro.
        public static string NomeSuspeito(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "nome vazio";
            if (nome.Length > 400) return "nome comprido demais";
            // Backslashes become slashes, so both separator styles are checked the same way.
            string caminho = nome.Replace('\\', '/');
            if (caminho[0] == '/') return "caminho absoluto";
            if (caminho.IndexOf(':') >= 0) return "':' no caminho (unidade de disco)";
            string[] partes = caminho.Split('/');
            int ultima = partes.Length - 1;
            // A trailing slash marks a directory entry and leaves an empty last part, which is
            // excluded. "a//b" is still refused for its empty middle part, and "a/./b" for its
            // '.'.
            if (caminho.EndsWith("/", StringComparison.Ordinal)) ultima--;
            for (int i = 0; i <= ultima; i++)
            {
                string parte = partes[i];
                if (parte.Length == 0) return "pedaço vazio no caminho";
                if (parte == "." || parte == "..") return "'" + parte + "' no caminho";
                if (parte.Length > 255) return "nome comprido demais";
                foreach (char ch in parte)
                    if (ch < ' ' || ch == 127 || PROIBIDOS.IndexOf(ch) >= 0) return "caractere proibido no nome";
                if (parte.EndsWith(" ", StringComparison.Ordinal) || parte.EndsWith(".", StringComparison.Ordinal))
                    return "nome terminando em espaço ou ponto";
            }
            return null;
        }

        /// <summary>
        /// Every entry name and type is checked before anything is extracted, so one bad entry
        /// refuses the whole zip. Matches are extracted into numbered stages under a
        /// "zip-&lt;ticks&gt;" work folder that the finally block always removes. Local counters
        /// are merged into r only at the end, and then the zip is kept, or moved to imported zips,
        /// refused or repeated.
        /// </summary>
        static void UmZip(string zip, Salvos.ResultadoImportacao r, ref int orcamento)
        {
            string nomeZip = Path.GetFileName(zip);
            var fi = new FileInfo(zip);
            if (!fi.Exists) return;
            if (EhLink(fi))
            {
                MoverPara(zip, false, RECUSADOS, "é um link, não um arquivo", r, Destino.Recusada, nomeZip);
                return;
            }
            DateTime mexido = fi.LastWriteTimeUtc > fi.CreationTimeUtc ? fi.LastWriteTimeUtc : fi.CreationTimeUtc;
            double idade = (DateTime.UtcNow - mexido).TotalSeconds;
            if (idade >= 0 && idade < 3)
            {
                r.Esperando++;
                r.Linhas.Add(Seguro(nomeZip) + ": ainda chegando (escrito há menos de 3 s) — fica pra próxima");
                return;
            }
            if (fi.Length <= 0 || fi.Length > MAXIMO_ZIP)
            {
                MoverPara(zip, false, RECUSADOS, "zip de " + Catalogo.Megas(fi.Length) + " (máximo " + (MAXIMO_ZIP / (1024 * 1024)) + " MB)", r, Destino.Recusada, nomeZip);
                return;
            }
            string motivoZip = null;
            bool travado = false;
            int importadas = 0, repetidas = 0, recusadas = 0, falhas = 0, deFora = 0, numero = 0;
            var linhas = new List<string>();
            string primeiroMotivo = null;
            // Counts a refused entry, adds its line and keeps the first reason with its label cut
            // to 50 characters.
            void Recusou(string rot, string motivo)
            {
                recusadas++;
                linhas.Add(rot + ": RECUSADA — " + motivo);
                if (primeiroMotivo == null)
                    primeiroMotivo = motivo + " — " + Seguro(rot, 50);
            }
            string trabalho = Path.Combine(PastaTrabalho, "zip-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            try
            {
                FileStream fs = null;
                // An IOException here usually means another program still has the zip open for
                // writing; the zip then waits, and no counters are touched.
                try { fs = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read); }
                catch (IOException) { travado = true; }
                if (fs != null)
                {
                    using (fs)
                    {
                        int entradas = EntradasPeloFim(fs);
                        if (entradas == -1)
                            motivoZip = "não é um .zip de verdade (sem o índice do fim)";
                        else if (entradas == -2)
                            motivoZip = "zip64 (grande demais pra partidas) não é aceito";
                        else if (entradas == -3)
                            motivoZip = "índice do zip maior que " + (MAXIMO_INDICE_ZIP / (1024 * 1024)) + " MB ou quebrado (nomes gigantes — nenhum zip de partidas tem isso)";
                        else if (entradas > MAXIMO_ENTRADAS_ZIP)
                            motivoZip = entradas + " arquivos dentro (máximo " + MAXIMO_ENTRADAS_ZIP + ")";
                        else
                        {
                            fs.Position = 0;
                            // leaveOpen is true, so the outer using still owns and closes the file
                            // stream.
                            using (var arquivoZip = new ZipArchive(fs, ZipArchiveMode.Read, true))
                            {
                                var filmes = new List<KeyValuePair<string, ZipArchiveEntry>>();
                                // Checked again, because ZipArchive reads the directory itself and
                                // its count may differ from the end record.
                                if (arquivoZip.Entries.Count > MAXIMO_ENTRADAS_ZIP)
                                    motivoZip = arquivoZip.Entries.Count + " arquivos dentro (máximo " + MAXIMO_ENTRADAS_ZIP + ")";
                                else
                                {
                                    foreach (var entrada in arquivoZip.Entries)
                                    {
                                        string suspeito = NomeSuspeito(entrada.FullName);
                                        if (suspeito != null)
                                        {
                                            motivoZip = "caminho perigoso dentro do zip (" + suspeito + "): " + Seguro(entrada.FullName, 80);
                                            break;
                                        }
                                        // Tipo de arquivo Unix nos atributos externos: 0xA000 = link simbólico.
                                        if ((entrada.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                                        {
                                            motivoZip = "link simbólico dentro do zip: " + Seguro(entrada.FullName, 80);
                                            break;
                                        }
                                        string caminho = entrada.FullName.Replace('\\', '/');
                                        // Directory entries are skipped only after their names
                                        // passed the checks above.
                                        if (caminho.EndsWith("/", StringComparison.Ordinal)) continue;
                                        string[] partes = caminho.Split('/');
                                        // Movie entries may sit at "<id>/filme.ndjson" or under
                                        // one or two folders above the id folder. __MACOSX entries
                                        // and everything else count as left out. The same id under
                                        // two different parent folders yields two entries.
                                        if (string.Equals(partes[0], "__MACOSX", StringComparison.OrdinalIgnoreCase))
                                            deFora++;
                                        else if (partes.Length >= 2 && partes.Length <= 4
                                            && string.Equals(partes[partes.Length - 1], FILME, StringComparison.OrdinalIgnoreCase)
                                            && EhIdDePartida(partes[partes.Length - 2]))
                                            filmes.Add(new KeyValuePair<string, ZipArchiveEntry>(partes[partes.Length - 2], entrada));
                                        else
                                            deFora++;
                                    }
                                }
                                if (motivoZip == null && filmes.Count == 0)
                                    motivoZip = "nenhuma pasta de partida dentro (pastas yyyy-MM-dd_HH-mm-ss com filme.ndjson, no máximo duas pastas acima delas)";
                                // Sorted by id and then by full path with ordinal comparison, so
                                // the order does not depend on the archive. When one id appears
                                // twice, the second entry gets the next slot or is found repeated.
                                filmes.Sort((x, y) =>
                                {
                                    int cmp = string.CompareOrdinal(x.Key, y.Key);
                                    return cmp == 0 ? string.CompareOrdinal(x.Value.FullName, y.Value.FullName) : cmp;
                                });
                                if (motivoZip == null && filmes.Count > MAXIMO_PARTIDAS_ZIP)
                                    motivoZip = filmes.Count + " partidas num zip só (máximo " + MAXIMO_PARTIDAS_ZIP + ") — mande em zips menores";
                                if (motivoZip == null)
                                {
                                    long totalDescompactado = 0;
                                    var buf = new byte[64 * 1024];
                                    foreach (var par in filmes)
                                    {
                                        string id = par.Key;
                                        var entrada = par.Value;
                                        string rotulo = nomeZip + "\\" + id;
                                        numero++;
                                        // The declared size is checked before extracting; the real
                                        // byte count is enforced again during the copy.
                                        if (entrada.Length > MAXIMO_FILME)
                                        {
                                            Recusou(rotulo, "filme de " + Catalogo.Megas(entrada.Length) + " (máximo " + (MAXIMO_FILME / (1024 * 1024)) + " MB)");
                                            continue;
                                        }
                                        string stage = Path.Combine(trabalho, numero.ToString(CultureInfo.InvariantCulture));
                                        // FileStream with CreateNew below fails if the partial
                                        // file exists, so a leftover stage with the same number is
                                        // cleared first.
                                        if (Directory.Exists(stage)) ApagarTrabalho(stage);
                                        Directory.CreateDirectory(stage);
                                        string parcial = Path.Combine(stage, "filme.ndjson.parcial");
                                        string motivo = null;
                                        long escritos = 0;
                                        try
                                        {
                                            // Each block is counted before it is written, so a
                                            // copy stopped by either cap never writes the block
                                            // that crossed it.
                                            using (var de = entrada.Open())
                                            using (var para = new FileStream(parcial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                            {
                                                int lidos;
                                                while ((lidos = de.Read(buf, 0, buf.Length)) > 0)
                                                {
                                                    escritos += lidos;
                                                    totalDescompactado += lidos;
                                                    if (escritos > MAXIMO_FILME)
                                                    {
                                                        motivo = "mais de " + (MAXIMO_FILME / (1024 * 1024)) + " MB descompactados (o zip dizia " + Catalogo.Megas(entrada.Length) + ")";
                                                        break;
                                                    }
                                                    if (totalDescompactado > MAXIMO_ZIP_DESCOMPACTADO)
                                                    {
                                                        motivoZip = "mais de " + (MAXIMO_ZIP_DESCOMPACTADO / (1024 * 1024)) + " MB descompactados no zip inteiro — parei aqui";
                                                        break;
                                                    }
                                                    para.Write(buf, 0, lidos);
                                                }
                                            }
                                        }
                                        catch (Exception e) when (e is InvalidDataException || e is NotSupportedException)
                                        {
                                            motivo = "não descompactou (" + e.Message + ")";
                                        }
                                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                                        {
                                            // Write failures on disk are failures, not refusals,
                                            // so the zip stays in the import folder for another
                                            // try.
                                            falhas++;
                                            linhas.Add(rotulo + ": não consegui gravar o que saiu do zip (" + e.Message + ") — disco cheio ou sem permissão? O zip fica em importar");
                                            ApagarTrabalho(stage);
                                            continue;
                                        }
                                        // The whole-zip cap stops every remaining entry, and the
                                        // entry that crossed it is not installed.
                                        if (motivoZip != null)
                                        {
                                            linhas.Add(rotulo + ": parou — " + motivoZip);
                                            break;
                                        }
                                        // An entry that yields no bytes is refused as empty.
                                        if (motivo == null && escritos == 0) motivo = "filme vazio (0 bytes)";
                                        if (motivo != null)
                                        {
                                            Recusou(rotulo, motivo);
                                            continue;
                                        }
                                        string filmeStage = Path.Combine(stage, FILME);
                                        // The partial file is renamed to the movie name only after
                                        // a complete copy, so a stage holding filme.ndjson always
                                        // has a finished extraction.
                                        File.Move(parcial, filmeStage);
                                        var conf = ConferirFilme(filmeStage);
                                        // The file is this run's own copy, so even Travado is
                                        // treated as a refusal here rather than a wait.
                                        if (conf.Motivo != null || conf.Travado)
                                        {
                                            Recusou(rotulo, conf.Motivo ?? "não consegui reler o que descompactei");
                                            continue;
                                        }
                                        string vaga = Vaga(id, filmeStage, out bool repetida);
                                        if (repetida)
                                        {
                                            repetidas++;
                                            linhas.Add(rotulo + ": REPETIDA — já está no HISTÓRICO (" + vaga + ", igual byte a byte)");
                                        }
                                        else if (vaga == null)
                                            Recusou(rotulo, "já existem " + VAGAS_POV + " gravações DIFERENTES da partida " + id + " neste PC — nada foi sobrescrito");
                                        else if (Instalar(stage, vaga, rotulo, conf.Bytes, out string erro, vaga != id ? id : null))
                                        {
                                            importadas++;
                                            r.PartidasNovas.Add(vaga);
                                            if (vaga != id) r.PartidasOutroPov++;
                                            linhas.Add(rotulo + ": " + LinhaImportada(vaga, conf, id));
                                        }
                                        else
                                        {
                                            // A failed install leaves its stage inside the zip
                                            // work folder, which the finally block clears; the zip
                                            // itself stays in the import folder.
                                            falhas++;
                                            linhas.Add(rotulo + ": não consegui guardar (" + erro + ")");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (InvalidDataException e)
            {
                // Corrupt data before any import refuses the zip as broken; after some imports it
                // only adds a line, and the zip follows the normal rules below.
                if (motivoZip == null && importadas == 0)
                    motivoZip = "zip quebrado (" + e.Message + ")";
                else
                    linhas.Add(nomeZip + ": zip quebrado no meio (" + e.Message + ")");
            }
            catch (Exception e)
            {
                falhas++;
                linhas.Add(nomeZip + ": falhou no meio (" + e.Message + ")");
            }
            finally { ApagarTrabalho(trabalho); }
            // A locked zip returns before any counter or budget change.
            if (travado)
            {
                r.Esperando++;
                r.Linhas.Add(Seguro(nomeZip) + ": travado por outro programa (baixando/copiando?) — fica pra próxima");
                return;
            }
            // Budget drops by the number of entries attempted, at least 1. With 5 left, a zip with
            // 12 matches processes all 12 and leaves -7, so later zips are deferred.
            orcamento -= Math.Max(1, numero);
            r.Partidas += importadas;
            r.PartidasRepetidas += repetidas;
            r.PartidasRecusadas += recusadas;
            r.Falhas += falhas;
            if (primeiroMotivo != null && r.PrimeiroMotivo == null)
                r.PrimeiroMotivo = Seguro(primeiroMotivo, 200);
            // Zip lines are cut to 200 characters, because they can include entry paths from
            // inside the archive.
            foreach (var linha in linhas)
                r.Linhas.Add(Seguro(linha, 200));
            if (deFora > 0)
                r.Linhas.Add(Seguro(nomeZip) + ": " + deFora + " arquivo(s) do zip que não são filme.ndjson de partida ficaram de fora (continuam dentro do zip)");
            // Failures without a zip-level reason keep the zip in place, so the next IMPORTAR
            // extracts it again, and entries already installed then show as repeated.
            if (falhas > 0 && motivoZip == null)
            {
                r.Linhas.Add(Seguro(nomeZip) + ": " + falhas + " partida(s) não foram guardadas — o zip ficou na pasta importar (IMPORTAR de novo)");
                return;
            }
            // Any import moves the zip to the imported-zips subfolder, even if some entries were
            // refused or a zip-level reason stopped the rest.
            if (importadas > 0)
            {
                MoverPara(zip, false, ZIPS_IMPORTADOS, importadas + " partida(s) foram pro HISTÓRICO" + (motivoZip != null ? " (" + motivoZip + ")" : "")
                    + " — o zip fica guardado aqui, pode apagar", r, Destino.SoMover, nomeZip);
                return;
            }
            if (motivoZip != null)
            {
                MoverPara(zip, false, RECUSADOS, motivoZip, r, Destino.Recusada, nomeZip);
                return;
            }
            // Only a zip whose entries were all repeated goes to the repeated subfolder. SoMover
            // is used because the entry counts were already added above.
            if (recusadas == 0 && repetidas > 0)
            {
                MoverPara(zip, false, REPETIDOS, "todas as " + repetidas + " partida(s) já estavam no HISTÓRICO", r, Destino.SoMover, nomeZip);
                return;
            }
            // A zip with only refusals, or with refusals mixed with repeats, goes to the refused
            // subfolder without being counted again.
            MoverPara(zip, false, RECUSADOS, "nenhuma partida dele entrou (veja as linhas acima)", r, Destino.SoMover, nomeZip);
        }

        // Apaga só dentro da área de trabalho, sem seguir links, e só os arquivos que a importação cria.
        static void ApagarTrabalho(string dir)
        {
            try
            {
                // A trailing separator is forced, so a sibling path that only starts with the same
                // text does not pass the prefix test.
                string area = Path.GetFullPath(PastaTrabalho).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string alvo = Path.GetFullPath(dir);
                if (!alvo.StartsWith(area, StringComparison.OrdinalIgnoreCase)) return;
                var di = new DirectoryInfo(alvo);
                if (!di.Exists || EhLink(di)) return;
                foreach (var s in di.EnumerateFileSystemInfos())
                {
                    // Links are skipped, not deleted, so a folder that holds one cannot be removed
                    // and stays.
                    if (EhLink(s)) continue;
                    if ((s.Attributes & FileAttributes.Directory) != 0)
                        ApagarTrabalho(s.FullName);
                    else if (string.Equals(s.Name, FILME, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s.Name, "filme.ndjson.parcial", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s.Name, MARCA, StringComparison.OrdinalIgnoreCase))
                    {
                        try { s.Delete(); }
                        catch { }
                    }
                }
                // The delete is not recursive, so it fails quietly when anything unexpected is
                // left inside.
                try { di.Delete(false); }
                catch { }
            }
            catch { }
        }

        // Termina o que uma importação interrompida deixou na área de trabalho.
        public static void TerminarPelaMetade(Salvos.ResultadoImportacao r)
        {
            // Stages from both single-match and anonymous imports are "<slot>-<ticks>" folders,
            // and zip extractions are "zip-<ticks>".
            string area = PastaTrabalho;
            if (!Directory.Exists(area)) return;
            foreach (var sub in Directory.GetDirectories(area))
            {
                string nome = Path.GetFileName(sub);
                try
                {
                    if (EhLink(new DirectoryInfo(sub))) continue;
                    // Zip extractions are only wiped, not resumed: the zip is moved only after its
                    // loop, so it is still in the import folder and will be retried.
                    if (nome.StartsWith("zip-", StringComparison.Ordinal))
                    {
                        ApagarTrabalho(sub);
                        continue;
                    }
                    // The first 19 characters of "<slot>-<ticks>" are the slot id; folders that do
                    // not start with a valid id are left alone.
                    string id = nome.Length > 19 ? nome.Substring(0, 19) : nome;
                    if (!EhIdDePartida(id)) continue;
                    string filme = Path.Combine(sub, FILME);
                    // A stage without a movie has nothing to install and is wiped.
                    if (!File.Exists(filme))
                    {
                        ApagarTrabalho(sub);
                        continue;
                    }
                    string destino = Path.Combine(Catalogo.Pasta, id);
                    // When the slot is free, the stage moves in as it is, with a marker labelled
                    // as an interrupted import if it lacks one. An exception here is logged below,
                    // and the stage stays.
                    if (!Directory.Exists(destino) && !File.Exists(destino))
                    {
                        if (!File.Exists(Path.Combine(sub, MARCA)))
                            EscreverMarca(sub, "(importação interrompida)", new FileInfo(filme).Length);
                        Directory.CreateDirectory(Catalogo.Pasta);
                        Directory.Move(sub, destino);
                        r.Partidas++;
                        r.PartidasNovas.Add(id);
                        r.Linhas.Add("importação de " + id + " que tinha parado no meio terminada → partidas\\" + id);
                    }
                    else
                    {
                        // When the slot is taken, no byte comparison is made: the marker is
                        // removed and the stage goes to the refused subfolder as a leftover.
                        try
                        {
                            string marca = Path.Combine(sub, MARCA);
                            if (File.Exists(marca)) File.Delete(marca);
                        }
                        catch { }
                        MoverPara(sub, true, RECUSADOS, "sobrou de uma importação interrompida e a partida " + id + " já existe — nada sobrescrito", r, Destino.Recusada, nome);
                    }
                }
                catch (Exception e)
                {
                    r.Linhas.Add(".importando\\" + Seguro(nome) + ": " + e.Message);
                }
            }
            try
            {
                // The work area is removed, without recursion, only when every stage was handled.
                if (Directory.GetFileSystemEntries(area).Length == 0)
                    Directory.Delete(area, false);
            }
            catch { }
        }

        /// <summary>
        /// Marker that must appear after the first byte of a line for it to count as a position
        /// frame.
        /// </summary>
        static readonly byte[] Q_QUADRO = Encoding.ASCII.GetBytes("\"q\":[[");
        /// <summary>
        /// Opening bytes a line must start with to count as a frame.
        /// </summary>
        static readonly byte[] T_QUADRO = Encoding.ASCII.GetBytes("{\"t\":");

        /// <summary>
        /// Returned by ConferirFilme and also read by UmaPartida and UmZip; fields stay at their
        /// defaults when a check returns early.
        /// </summary>
        public sealed class ConferenciaFilme
        {
            public string Motivo;
            public bool Travado;
            public long Bytes;
            public DateTime EscritoUtc;
            /// <summary>
            /// Length in bytes of the longest line seen, capped at int.MaxValue; it stops growing
            /// once a line passes the limit.
            /// </summary>
            public int MaiorLinha;
            /// <summary>
            /// Stays -1 until the header has been parsed and its map accepted.
            /// </summary>
            public int MapId = -1;
        }

        /// <summary>
        /// Tells MoverPara which counter to raise, if any.
        /// </summary>
        enum Destino
        {
            /// <summary>
            /// Repetida raises the repeated counter, Recusada raises the refused counter and may
            /// set the first reason, and SoMover only moves.
            /// </summary>
            Repetida,
            Recusada,
            SoMover,
        }
    }
} // namespace PribeTia
