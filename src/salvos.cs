/*
 * Manages saved replay clips on disk, where each clip is a folder holding a gzip trecho.belreren,
 * an info.json with the serialized Salvo and, when one was given, a cover image. Guardar and
 * GuardarInteira write clips, and every lookup finds a clip again by its Momento key, in either
 * the current or the V1 form, through Listar. Listar rescans both the current root and the old
 * root on every call. Replacing a clip moves its folder into .substituidos with marker files, so
 * Restaurar can bring it back and PurgarSubstituidos can delete it after some days. Importar scans
 * the import folder, checks each .belreren with ConferirGzip and a full parse, and moves accepted
 * files into new clip folders and refused ones into subfolders of the import folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PribeTia
{
    // "Salvos guardados": trechos do replay que a pessoa separou. Cada um fica numa pasta própria, com o
    // trecho.belreren (gzip), o info.json e, quando veio, a capa.
    public static class Salvos
    {
        // Pasta, dentro dos salvos, para onde vão os salvos substituídos. A lista e o inventário a ignoram.
        public const string SUBSTITUIDOS = ".substituidos";
        // Tempo que um substituído fica lá antes da faxina o apagar.
        public const int DIAS_DOS_SUBSTITUIDOS = 7;
        /// <summary>
        /// The single message thrown by ConferirLimites for both the size refusal and the
        /// frame-count refusal, so a caller sees the same text for either cause.
        /// </summary>
        public const string GRANDE_DEMAIS = "ficou grande demais pra abrir depois — salve um pedaço menor.";
        /// <summary>
        /// Upper bound, in bytes, on the compressed .belreren file that ImportarUm will read. It is
        /// checked once on the FileInfo and again on the opened stream, because the file may change
        /// between the two.
        /// </summary>
        public const long MAXIMO_IMPORTAR = 4195328L;
        /// <summary>
        /// Default per-line limit for ConferirGzip, counted in decompressed bytes with the newline
        /// itself excluded.
        /// </summary>
        public const int MAXIMO_LINHA = 4194304;
        /// <summary>
        /// Largest cover PNG, in bytes, that ImportarUm accepts next to an imported file. A larger
        /// cover is ignored and the clip is still imported.
        /// </summary>
        public const long MAXIMO_CAPA = 819200L;
        /// <summary>
        /// How many .belreren files one Importar run processes. The rest stay in the import folder
        /// and are counted in ProximaVez.
        /// </summary>
        public const int IMPORTAR_POR_VEZ = 50;
        /// <summary>
        /// Shared serializer options, so every info.json written by this class is indented the same
        /// way.
        /// </summary>
        private static readonly JsonSerializerOptions JSON = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Ids of clips that must not be moved, filled by MarcarEmUso. Every access locks on the
        /// set itself, and the comparison is ordinal, so ids that differ only in case are distinct.
        /// </summary>
        private static readonly HashSet<string> _emUso = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Matches only when the decompressed text starts exactly with the keys e, v and origem, in
        /// that order and with no whitespace. Group 1 captures origem as a JSON string literal with
        /// its quotes and escapes intact, which is why OrigemDoTrecho deserializes it instead of
        /// using it raw.
        /// </summary>
        private static readonly Regex ORIGEM_NO_COMECO = new Regex("^\\{\"e\":\"trecho\",\"v\":[0-9]+,\"origem\":(\"(?:[^\"\\\\]|\\\\.)*\")", RegexOptions.CultureInvariant);

        /// <summary>
        /// Current root of the saved clips. It is not created here: Guardar, Substituir and
        /// ImportarUm create folders below it when they need them.
        /// </summary>
        public static string Pasta => Path.Combine(Catalogo.Usuario, "BelreRen Replay", "salvos");

        // Pasta antiga, de quando o replay tinha outro nome. Os salvos que estão ali continuam aparecendo.
        public static string PastaAntiga => Path.Combine(Catalogo.Usuario, "BelreRen Olho", "salvos");

        // Pasta com os .belreren recebidos de fora; IMPORTAR põe o que for válido nos salvos.
        public static string PastaImportar => Path.Combine(Catalogo.Usuario, "BelreRen Replay", "importar");

        /// <summary>
        /// Reads the disk fresh on every call and caches nothing, so JaTem, Achar, Guardar and the
        /// import each trigger a full rescan of both roots.
        /// </summary>
        public static List<Salvo> Listar()
        {
            var resultado = new List<Salvo>();
            ListarEm(Pasta, resultado);      // a pasta de agora (nome correto)
            ListarEm(PastaAntiga, resultado); // e a de antes do rebatismo, se tiver salvos lá
            // Sorts descending by Criado, so the newest clip comes first, whichever root it came
            // from.
            resultado.Sort((a, b) => b.Criado.CompareTo(a.Criado));
            return resultado;
        }

        /// <summary>
        /// Appends to r instead of returning a list. A missing or unreadable root leaves r
        /// unchanged because the outer catch swallows the error.
        /// </summary>
        private static void ListarEm(string pasta, List<Salvo> r)
        {
            try
            {
                if (!Directory.Exists(pasta)) return;
                foreach (var d in Directory.GetDirectories(pasta))
                {
                    // A pasta dos substituídos fica DENTRO dos salvos e não é um salvo.
                    if (EhDosSubstituidos(d)) continue;
                    try
                    {
                        var info = Path.Combine(d, "info.json");
                        var trecho = Path.Combine(d, "trecho.belreren");
                        // A folder needs both info.json and trecho.belreren to be listed.
                        if (!File.Exists(info) || !File.Exists(trecho)) continue;
                        // Pasta and Bytes from the JSON are not used: both are overwritten below
                        // with the folder actually found and its measured size.
                        var s = JsonSerializer.Deserialize<Salvo>(File.ReadAllText(info));
                        if (s == null) continue;
                        s.Pasta = d;
                        s.Bytes = Catalogo.TamanhoDaPasta(d);
                        r.Add(s);
                    }
                    catch { /* pasta sem info.json válido: some da lista */ }
                }
            }
            catch { }
        }

        /// <summary>Já existe um salvo com este momento?</summary>
        public static bool JaTem(string momento)
        {
            // Compares only against the stored Momento with exact string equality. It computes no
            // V1 key, unlike Achar.
            foreach (var s in Listar())
                if (s.Momento == momento) return true;
            return false;
        }

        /// <summary>O salvo com estes cortes, se já foi salvo antes (o Momento, atual ou antigo, é a chave).
        /// Sem cortes devolve null.</summary>
        public static Salvo Achar(string origem, List<float[]> cortes)
        {
            // Cuts are normalized the same way Guardar normalizes them, so the keys computed here
            // equal the keys Guardar stores for the same input.
            cortes = Trecho.NormalizarCortes(cortes);
            if (cortes.Count == 0) return null;
            string atual = Trecho.Momento(origem, cortes);
            // The V1 key lets clips stored under the older key format still be found.
            string legado = Trecho.MomentoV1(origem, cortes);
            foreach (var s in Listar())
                if (s.Momento == atual || s.Momento == legado) return s;
            return null;
        }

        // Pasta de quem foi substituído, dentro da pasta de salvos, com um nome que nenhum salvo pode ter.
        public static string PastaSubstituidos => Path.Combine(Pasta, SUBSTITUIDOS);

        // É a pasta dos substituídos (pelo NOME, não importa onde esteja)?
        private static bool EhDosSubstituidos(string d)
        {
            // Looks only at the last path component, case-insensitively. Trailing separators are
            // trimmed first so a path ending in a separator still yields the folder name. An
            // exception from a malformed path counts as "not the replaced folder".
            try { return string.Equals(Path.GetFileName(d.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), SUBSTITUIDOS, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Pasta logo abaixo de uma das duas raízes dos salvos (e que não é a dos substituídos).
        private static bool DentroDosSalvos(string pasta)
        {
            if (string.IsNullOrEmpty(pasta)) return false;
            string p = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar);
            foreach (var raiz in new[] { Pasta, PastaAntiga })
            {
                string r = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // All three conditions are needed: the path is under the root, it is not the root
                // itself, and it has no deeper component. The replaced-clips folder is then
                // excluded by name.
                if (p.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                    && p.Length > r.Length && p.IndexOf(Path.DirectorySeparatorChar, r.Length) < 0
                    && !EhDosSubstituidos(p)) return true;
            }
            return false;
        }

        /// <summary>
        /// Calls are expected to come in true/false pairs. Adding an id already present does
        /// nothing, so a single false clears it however many times true was passed. A null or empty
        /// id is ignored.
        /// </summary>
        public static void MarcarEmUso(string id, bool usando)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_emUso) { if (usando) _emUso.Add(id); else _emUso.Remove(id); }
        }

        /// <summary>O salvo está marcado como em uso (por exemplo, subindo para a Comunidade)?</summary>
        public static bool EmUso(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_emUso) return _emUso.Contains(id);
        }

        // Move o salvo para a pasta dos substituídos. Devolve o id do substituído, ou null.
        public static string Substituir(Salvo s)
        {
            // Refuses to move anything that is not a direct child of one of the two roots,
            // including a folder that is already inside .substituidos.
            if (s == null || !DentroDosSalvos(s.Pasta) || !Directory.Exists(s.Pasta)) return null;
            // Salvo em uso não troca de pasta por baixo.
            if (EmUso(s.Id))
            {
                Log($"[replay] não troquei o salvo \"{s.Titulo ?? s.Id}\": ele está subindo pra Comunidade agora", true);
                return null;
            }
            // The replaced folder always lives under the current root, even for a clip from the
            // old root. MoverPasta copes with the case where the two are on different volumes.
            Directory.CreateDirectory(PastaSubstituidos);
            // O nome do substituído é o nome do salvo + o tick do instante da troca.
            string idAnterior = Path.GetFileName(s.Pasta.TrimEnd(Path.DirectorySeparatorChar))
                + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            var destino = Path.Combine(PastaSubstituidos, idAnterior);
            MoverPasta(s.Pasta, destino);
            // Setting the write time means the folder-date fallback in PurgarSubstituidos counts
            // from the move, not from the clip's last edit.
            try { Directory.SetLastWriteTimeUtc(destino, DateTime.UtcNow); } catch { }
            // quando.txt (ticks UTC) e de.txt (pasta de onde veio), para a faxina e o desfazer.
            try
            {
                // PurgarSubstituidos parses quando.txt as UTC ticks, and Restaurar reads de.txt as
                // the folder to return to.
                File.WriteAllText(Path.Combine(destino, "quando.txt"), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                File.WriteAllText(Path.Combine(destino, "de.txt"), Path.GetFullPath(s.Pasta));
            }
            catch (Exception e) { Log($"[replay] substituído {idAnterior} sem o quando.txt/de.txt: {e.Message} (fica até a limpeza manual)", true); }
            Log($"[replay] salvo \"{s.Titulo ?? s.Id}\" foi pros substituídos ({idAnterior}) — o DESFAZER traz de volta; some em {DIAS_DOS_SUBSTITUIDOS} dias", false);
            return idAnterior;
        }

        /// <summary>Devolve um substituído para a pasta de salvos. Retorna o salvo restaurado, ou null.</summary>
        public static Salvo Restaurar(string id)
        {
            // Rejecting invalid file-name characters keeps the id to a single name component, so
            // the Combine below cannot point outside .substituidos.
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            var origem = Path.Combine(PastaSubstituidos, id);
            if (!Directory.Exists(origem)) return null;
            // Volta para a pasta anotada em de.txt; sem ela, para a pasta do prefixo do id.
            string pasta = null;
            try
            {
                var de = Path.Combine(origem, "de.txt");
                if (File.Exists(de)) pasta = File.ReadAllText(de).Trim();
            }
            catch { }
            // The path from de.txt is used only if it is still a direct child of a root. Otherwise
            // the text before the last dash is used, so meusalvo-638400000000000000 goes back to
            // Pasta\meusalvo.
            if (string.IsNullOrEmpty(pasta) || !DentroDosSalvos(pasta))
            {
                int h = id.LastIndexOf('-');
                pasta = Path.Combine(Pasta, h > 0 ? id.Substring(0, h) : id);
            }
            // Never overwrites a folder that already exists. The replaced copy stays where it is.
            if (Directory.Exists(pasta))
            {
                Log($"[replay] não restaurei {id}: já existe {pasta}", true);
                return null;
            }
            MoverPasta(origem, pasta);
            // The marker files are removed after the move so the restored folder looks like an
            // ordinary clip again.
            try { File.Delete(Path.Combine(pasta, "quando.txt")); } catch { }
            try { File.Delete(Path.Combine(pasta, "de.txt")); } catch { } // marcadores da faxina, não são do salvo
            try
            {
                // If this read fails, the folder has already been restored, yet the method returns
                // null.
                var s = JsonSerializer.Deserialize<Salvo>(File.ReadAllText(Path.Combine(pasta, "info.json")));
                if (s == null) return null;
                s.Pasta = pasta;
                s.Bytes = Catalogo.TamanhoDaPasta(pasta);
                Log($"[replay] substituído {id} de volta: \"{s.Titulo ?? s.Id}\"", false);
                return s;
            }
            catch (Exception e)
            {
                Log($"[replay] restaurei {id} mas não li o info.json: {e.Message}", true);
                return null;
            }
        }

        /// <summary>Apaga os substituídos com mais de <paramref name="dias"/> dias (pelo quando.txt, pelos ticks
        /// do nome ou pela data da pasta). Retorna quantos foram apagados.</summary>
        public static int PurgarSubstituidos(int dias = DIAS_DOS_SUBSTITUIDOS)
        {
            int n = 0;
            try
            {
                var pasta = PastaSubstituidos;
                if (!Directory.Exists(pasta)) return 0;
                // With dias = 7, a folder whose recorded time is more than seven days before now
                // is deleted. A time on or after the cutoff is kept.
                var corte = DateTime.UtcNow.AddDays(-dias);
                foreach (var d in Directory.GetDirectories(pasta))
                {
                    try
                    {
                        // Links (junções) não são apagados.
                        if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        DateTime idade;
                        // The age source is chosen in order: quando.txt, then the ticks at the end
                        // of the folder name, then the folder's last write time.
                        if (File.Exists(Path.Combine(d, "quando.txt"))
                            && long.TryParse(File.ReadAllText(Path.Combine(d, "quando.txt")).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var q))
                            idade = new DateTime(q, DateTimeKind.Utc);
                        else if (TicksDoId(Path.GetFileName(d), out var ticks))
                            idade = new DateTime(ticks, DateTimeKind.Utc);
                        else
                            idade = Directory.GetLastWriteTimeUtc(d); // indocumentado de tudo: a data da pasta
                        if (idade >= corte) continue;
                        // Deletion is recursive. A failure on one folder is caught so the others
                        // are still checked, and it does not count in n.
                        Directory.Delete(d, true);
                        n++;
                    }
                    catch { }
                }
                if (n > 0) Log($"[replay] {n} substituído(s) com mais de {dias} dias apagado(s)", false);
            }
            catch { }
            return n;
        }

        // Ticks do fim do id (<pasta do salvo>-<ticks do UTC>).
        private static bool TicksDoId(string id, out long ticks)
        {
            ticks = 0;
            if (string.IsNullOrEmpty(id)) return false;
            // Ticks are taken only from after the last dash, and a name that ends in a dash is
            // rejected.
            int h = id.LastIndexOf('-');
            if (h < 0 || h >= id.Length - 1) return false;
            // NumberStyles.None accepts digits only, with no sign or whitespace.
            if (!long.TryParse(id.AsSpan(h + 1), NumberStyles.None, CultureInfo.InvariantCulture, out ticks)) return false;
            // The range check rejects short numbers that are not ticks. For example, meusalvo-2
            // parses to 2, which is below the lower bound, so PurgarSubstituidos falls back to the
            // folder date.
            return ticks > new DateTime(2020, 1, 1).Ticks && ticks < new DateTime(2100, 1, 1).Ticks;
        }

        /// <summary>
        /// Counts every subfolder of .substituidos and sums their sizes. On an exception it returns
        /// 0, while contagem keeps however many folders were counted before the error.
        /// </summary>
        public static long BytesDosSubstituidos(out int contagem)
        {
            contagem = 0;
            try
            {
                if (!Directory.Exists(PastaSubstituidos)) return 0;
                long b = 0;
                foreach (var d in Directory.GetDirectories(PastaSubstituidos)) { contagem++; b += Catalogo.TamanhoDaPasta(d); }
                return b;
            }
            catch { return 0; }
        }

        // Mover uma pasta inteira: o Directory.Move direto só vale no mesmo volume. Copia/apaga quando difere.
        private static void MoverPasta(string de, string para)
        {
            var raizDe = Path.GetPathRoot(Path.GetFullPath(de)) ?? "";
            var raizPara = Path.GetPathRoot(Path.GetFullPath(para)) ?? "";
            // Path roots are compared case-insensitively. A plain Directory.Move only works within
            // one volume, which is why the copy branch exists.
            if (string.Equals(raizDe, raizPara, StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(de, para);
                return;
            }
            // The source is deleted only after the whole copy succeeds. If the copy throws, the
            // source stays and a partial copy may be left at the destination.
            CopiarPasta(de, para);
            Directory.Delete(de, true);
        }

        private static void CopiarPasta(string de, string para)
        {
            Directory.CreateDirectory(para);
            foreach (var arq in Directory.GetFiles(de))
                File.Copy(arq, Path.Combine(para, Path.GetFileName(arq)));
            foreach (var sub in Directory.GetDirectories(de))
                CopiarPasta(sub, Path.Combine(para, Path.GetFileName(sub)));
        }

        // ---- Guardar ----
        // Grava o trecho dos cortes da partida. Se já existe um salvo com o mesmo momento, regrava por cima dele;
        // senão cria a pasta do salvo. Lança com mensagem clara quando não consegue.
        public static Salvo Guardar(Gravacao g, List<float[]> cortes, List<float[]> camera, string titulo, bool nomesVermelhos, bool partidaInteira, byte[] capaPng, bool travado = true, bool? comecaNoComecoDaPartida = false)
        {
            // Empty cuts throw before anything is built or written.
            cortes = Trecho.NormalizarCortes(cortes);
            if (cortes.Count == 0) throw new ArgumentException("sem cortes");
            // The camera track is passed through Trecho.CameraDosCortes together with the
            // normalized cuts.
            if (camera != null) camera = Trecho.CameraDosCortes(camera, cortes);
            // A recording without Origem uses its Id, so the Momento keys here match the ones
            // Achar computes from the same origin.
            var origem = g.Origem ?? g.Id;
            var momento = Trecho.Momento(origem, cortes);
            var legado = Trecho.MomentoV1(origem, cortes);
            // Sem câmera não trava.
            travado = travado && camera != null && camera.Count > 0;
            // The gzip is built in memory and checked by ConferirLimites before any file is
            // touched, so a refusal leaves the disk as it was.
            byte[] gz = Trecho.Escrever(g, cortes, camera, titulo, nomesVermelhos, travado);
            ConferirLimites(g, cortes, gz);
            var dur = Trecho.DuracaoDosCortes(cortes);
            // The first clip with either key is overwritten in place. Its Id, Criado, Pasta,
            // Origem and ComecaNoComecoDaPartida are left as they were, and only the fields
            // assigned below change.
            foreach (var s in Listar())
                if (s.Momento == momento || s.Momento == legado)
                {
                    // Goes through a temporary file that then replaces the old trecho, so the old
                    // file stays intact if the write fails.
                    GravarArquivo(s.ArquivoTrecho, gz);
                    s.Titulo = titulo;
                    s.NomesVermelhos = nomesVermelhos;
                    s.Duracao = dur;
                    s.PartidaInteira = partidaInteira;
                    s.Travado = travado;
                    if (capaPng != null && capaPng.Length > 0)
                        GravarArquivo(s.ArquivoCapa, capaPng); // melhor imagem disponível agora
                    File.WriteAllText(Path.Combine(s.Pasta, "info.json"), JsonSerializer.Serialize(s, JSON));
                    return s;
                }

            // Pasta do salvo: aaaammdd-hhmmss-<6 do momento>.
            string id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + momento.Substring(0, 6);
            string pasta = Path.Combine(Pasta, id);

            var s2 = new Salvo
            {
                Id = id,
                Titulo = titulo,
                Momento = momento,
                Origem = origem,
                MapId = g.MapId,
                Duracao = dur,
                Criado = DateTime.Now,
                NomesVermelhos = nomesVermelhos,
                PartidaInteira = partidaInteira,
                ComecaNoComecoDaPartida = comecaNoComecoDaPartida,
                Travado = travado,
                Pasta = pasta,
            };
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(pasta);
            File.WriteAllBytes(s2.ArquivoTrecho, gz);
            if (capaPng != null && capaPng.Length > 0)
                File.WriteAllBytes(s2.ArquivoCapa, capaPng);
            File.WriteAllText(Path.Combine(pasta, "info.json"), JsonSerializer.Serialize(s2, JSON));
            return s2;
        }

        // Recusa o trecho que o leitor não abriria: mais de 20 MB descompactados ou mais de 36000 quadros.
        private static void ConferirLimites(Gravacao g, List<float[]> cortes, byte[] gz)
        {
            // Eighteen bytes is the smallest size a gzip stream can have, with its 10-byte header
            // and 8-byte trailer, so shorter data skips the size check.
            if (gz != null && gz.Length >= 18)
            {
                // Tamanho descompactado: os 4 últimos bytes do gzip.
                long lerInteiro = (uint)(gz[gz.Length - 4] | (gz[gz.Length - 3] << 8)
                                       | (gz[gz.Length - 2] << 16) | (gz[gz.Length - 1] << 24));
                if (lerInteiro > 20 * 1024 * 1024L)
                {
                    Log($"[replay] salvo recusado: teria {lerInteiro / 1048576} MB descompactados e o leitor lê até {20} MB", true);
                    throw new Exception(GRANDE_DEMAIS);
                }
            }
            // Quadros que caem em algum corte (com 1 s de folga de cada lado).
            int tCruzes = 0;
            // Each frame time is counted at most once thanks to the break. With cuts [10,20] and
            // [15,30], a frame at 16 counts once, and a frame at 31 also counts because of the
            // one-second margin.
            foreach (float tt in g.T)
                foreach (float[] c in cortes)
                    if (tt >= c[0] - 1f && tt <= c[1] + 1f) { tCruzes++; break; }
            if (tCruzes > 36000)
            {
                Log($"[replay] salvo recusado: teria {tCruzes} quadros e o leitor lê até {36000} (1 h)", true);
                throw new Exception(GRANDE_DEMAIS);
            }
        }

        // ---- Inventário ----
        // Conta os salvos das duas pastas e junta as origens (e as partidas inteiras, com a maior duração de cada).
        public static InventarioDeSalvos Inventariar()
        {
            // Unlike Listar, this only needs a trecho.belreren. It also records unreadable items
            // instead of silently dropping them.
            var inv = new InventarioDeSalvos();
            foreach (var raiz in new[] { Pasta, PastaAntiga })
            {
                string[] pastas;
                try
                {
                    // A missing root is skipped without marking the inventory incomplete. Only a
                    // root that exists but cannot be listed does that.
                    if (!Directory.Exists(raiz)) continue;
                    pastas = Directory.GetDirectories(raiz);
                }
                catch
                {
                    inv.Completo = false;
                    inv.Ilegiveis++;
                    continue;
                }
                foreach (var d in pastas)
                {
                    if (EhDosSubstituidos(d)) continue;
                    try
                    {
                        var trecho = Path.Combine(d, "trecho.belreren");
                        if (!File.Exists(trecho)) continue;
                        // The folder is counted in Contagem and Bytes before its origin is known,
                        // so a folder that later ends up in Ilegiveis is still included in both.
                        inv.Contagem++;
                        inv.Bytes += Catalogo.TamanhoDaPasta(d);
                        string origem = null;
                        bool inteira = false;
                        float duracao = 0f;
                        try
                        {
                            var info = Path.Combine(d, "info.json");
                            if (File.Exists(info))
                            {
                                var s = JsonSerializer.Deserialize<Salvo>(File.ReadAllText(info));
                                if (s != null)
                                {
                                    origem = s.Origem;
                                    inteira = s.PartidaInteira;
                                    // A NaN or infinite duration becomes 0, so it can never win
                                    // the maximum below.
                                    duracao = float.IsFinite(s.Duracao) ? s.Duracao : 0f;
                                }
                            }
                        }
                        catch
                        {
                            // An unreadable info.json resets both values, so the origin comes from
                            // the trecho and the folder is never treated as a whole match.
                            origem = null;
                            inteira = false;
                        }
                        // Sem info.json legível: a origem sai do começo do próprio trecho.
                        if (string.IsNullOrEmpty(origem)) origem = OrigemDoTrecho(trecho);
                        if (string.IsNullOrEmpty(origem))
                        {
                            inv.Completo = false;
                            inv.Ilegiveis++;
                            continue;
                        }
                        inv.Origens.Add(origem);
                        if (inteira)
                        {
                            inv.OrigensInteiras.Add(origem);
                            // Keeps the longest duration per origin. For two whole-match clips of
                            // one origin lasting 300 and 450, DuracaoInteira ends at 450.
                            if (!inv.DuracaoInteira.TryGetValue(origem, out var maior) || duracao > maior)
                                inv.DuracaoInteira[origem] = duracao;
                        }
                    }
                    catch
                    {
                        inv.Completo = false;
                        inv.Ilegiveis++;
                    }
                }
            }
            return inv;
        }

        // Lê só o começo do trecho (8192 caracteres) e tira a "origem" da primeira linha.
        public static string OrigemDoTrecho(string arquivo)
        {
            try
            {
                // The share flags let this read succeed while another handle is writing to or
                // deleting the file.
                using (var fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var z = new GZipStream(fs, CompressionMode.Decompress))
                using (var leitor = new StreamReader(z))
                {
                    var buf = new char[8192];
                    int lidos = 0;
                    // Read may return fewer characters than asked, so the loop keeps filling the
                    // buffer until it is full or the stream ends.
                    while (lidos < buf.Length)
                    {
                        int n = leitor.Read(buf, lidos, buf.Length - lidos);
                        if (n <= 0) break;
                        lidos += n;
                    }
                    var m = ORIGEM_NO_COMECO.Match(new string(buf, 0, lidos));
                    // Deserializing the captured literal removes the quotes and resolves any
                    // escapes in the origin text.
                    if (m.Success) return JsonSerializer.Deserialize<string>(m.Groups[1].Value);
                }
            }
            catch { }
            return null;
        }

        /// <summary>Título limpo: sem caracteres de controle, aparado e com no máximo 60 caracteres.</summary>
        public static string LimparTitulo(string s)
        {
            // Null and empty input both return an empty string, never null.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            // Control characters become spaces before trimming, so a tab-wrapped Abc comes out as
            // Abc.
            foreach (char ch in s) sb.Append(char.IsControl(ch) ? ' ' : ch);
            var t = sb.ToString().Trim();
            // A 61-character title is cut to 60 characters. If character 60 is the first half of a
            // surrogate pair, the cut happens at 59 instead.
            if (t.Length > 60)
            {
                int corte = 60;
                if (char.IsHighSurrogate(t[corte - 1])) corte--; // não deixa meio par substituto na beira do corte
                t = t.Substring(0, corte).TrimEnd();
            }
            return t;
        }

        /// <summary>Título que ainda não está em uso: "Partida salva" quando o título é curto demais, e o sufixo
        /// " (n)" quando já existe (no máximo 60 caracteres com o sufixo).</summary>
        public static string NomeUnico(string titulo, IEnumerable<Salvo> existentes)
        {
            var t = LimparTitulo(titulo);
            // Titles under three characters after cleaning, including empty ones, are replaced by
            // the fixed default title.
            if (t.Length < 3) t = "Partida salva";
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Existing titles are trimmed and compared case-insensitively, so " final " blocks
            // "Final".
            if (existentes != null) foreach (var s in existentes) if (s != null && s.Titulo != null) usados.Add(s.Titulo.Trim());
            if (!usados.Contains(t)) return t;
            // Tries suffixes (2) through (999). If "Final" and "Final (2)" are already taken, the
            // result is "Final (3)".
            for (int n = 2; n < 1000; n++)
            {
                var sufixo = $" ({n})";
                var basep = t;
                // The base is shortened so that base plus suffix fits in 60 characters. A
                // 58-character title with " (2)" would be 62 characters, so it is cut to 56.
                if (basep.Length + sufixo.Length > 60)
                {
                    int corte = 60 - sufixo.Length;
                    if (char.IsHighSurrogate(basep[corte - 1])) corte--;
                    basep = basep.Substring(0, corte).TrimEnd();
                }
                if (!usados.Contains(basep + sufixo)) return basep + sufixo;
            }
            // If every suffix is taken, the cleaned title is returned even though it is already in
            // use.
            return t;
        }

        // ---- GuardarInteira: salva a partida inteira de uma pasta ----
        public static ResultadoInteira GuardarInteira(string pastaPartida, string tituloBase)
        {
            // The stopwatch times the load first and is restarted for the save, filling MsLeitura
            // and MsGravacao separately.
            var relogio = Stopwatch.StartNew();
            var g = Gravacao.Carregar(pastaPartida);
            // A recording with Servidor set is refused before anything else happens.
            if (g.Servidor != null)
                throw new Exception("partida do BELREREN BR não se salva (ela some em 30 dias)");
            var r = new ResultadoInteira { MsLeitura = relogio.ElapsedMilliseconds, Quadros = g.T.Length };
            // At least two frames are required, so the fallback cut below has distinct start and
            // end times.
            if (g.T.Length < 2) throw new Exception("a partida não tem quadros suficientes");
            // Sem cortes na partida: um corte só, do primeiro quadro até o fim.
            var cortesDaPartida = g.Cortes.Count > 0 ? g.Cortes : new List<float[]> { new float[] { g.T[0], g.Duracao } };
            var cortes = Trecho.NormalizarCortes(cortesDaPartida);
            if (cortes.Count == 0) throw new Exception("a partida é curta demais pra salvar");
            var origem = g.Origem ?? g.Id;
            var momento = Trecho.Momento(origem, cortes);
            var legado = Trecho.MomentoV1(origem, cortes);
            var existentes = Listar();
            // When a clip with the same key already exists, it is returned with JaExistia set.
            // Nothing is written, and MsGravacao stays 0.
            foreach (var s in existentes)
                if (s.Momento == momento || s.Momento == legado)
                {
                    r.Salvo = s;
                    r.JaExistia = true;
                    return r;
                }
            var titulo = NomeUnico(tituloBase, existentes);
            // A synthetic camera is not saved. Passing null makes Guardar store the clip without
            // the camera and leaves it unlocked.
            var camera = g.Camera.Count > 0 && !g.CameraSintetica ? new List<float[]>(g.Camera) : null;
            relogio.Restart();
            // Red names and whole-match are both set. There is no cover, and the clip locks only
            // when a camera is present. ComecaNoComecoDaPartida is true only when the recording
            // had no cuts of its own.
            r.Salvo = Guardar(g, cortes, camera, titulo, true, true, null, camera != null, g.Cortes.Count == 0);
            r.MsGravacao = relogio.ElapsedMilliseconds;
            // Guardar does not measure the new clip's size, so Bytes is filled here.
            r.Salvo.Bytes = Catalogo.TamanhoDaPasta(r.Salvo.Pasta);
            return r;
        }

        // ---- Conferência do gzip ----
        // Descompacta por partes, recusa total ou linha grandes demais e calcula o SHA-256 de tudo depois da
        // primeira linha.
        public static ConferenciaGzip ConferirGzip(byte[] gz, int maximoLinha = MAXIMO_LINHA, long maximoTotal = 20 * 1024 * 1024L)
        {
            // A null Motivo in the result means the data passed. Bytes, MaiorLinha and HashDoCorpo
            // are filled as far as reading got.
            var r = new ConferenciaGzip();
            // Checks the gzip magic bytes and the minimum stream length before decompressing
            // anything.
            if (gz == null || gz.Length < 18 || gz[0] != 0x1f || gz[1] != 0x8b)
            {
                r.Motivo = "não é um .belreren (não é gzip)";
                return r;
            }
            try
            {
                using (var ms = new MemoryStream(gz, false))
                using (var z = new GZipStream(ms, CompressionMode.Decompress))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buf = new byte[65536];
                    // The line length carries over between 64 KB chunks, so a line split across
                    // two reads is measured as a whole.
                    long linha = 0;
                    bool depoisDaPrimeira = false;
                    int n;
                    while ((n = z.Read(buf, 0, buf.Length)) > 0)
                    {
                        r.Bytes += n;
                        if (r.Bytes > maximoTotal)
                        {
                            r.Motivo = "mais de " + (maximoTotal / 1048576) + " MB descompactados";
                            return r;
                        }
                        int i = 0;
                        while (i < n)
                        {
                            // Scans each chunk for newlines, adding each segment's length to the
                            // current line and comparing it with the limits.
                            int nl = Array.IndexOf(buf, (byte)'\n', i, n - i);
                            int fim = nl < 0 ? n : nl;
                            linha += fim - i;
                            if (linha > r.MaiorLinha) r.MaiorLinha = (int)Math.Min(int.MaxValue, linha);
                            if (linha > maximoLinha)
                            {
                                r.Motivo = "uma linha com mais de " + (maximoLinha / 1048576) + " MB (nenhum salvo de verdade tem)";
                                return r;
                            }
                            // The hash starts at the byte after the first newline and includes
                            // later newlines. For the content A\nBC\nD, the hashed text is BC\nD,
                            // and text with no newline hashes as empty.
                            if (depoisDaPrimeira) hash.AppendData(buf, i, (nl < 0 ? n : nl + 1) - i);
                            if (nl < 0) break;
                            // A newline ends the current line, so counting restarts from zero and
                            // everything after it goes into the hash.
                            linha = 0;
                            depoisDaPrimeira = true;
                            i = nl + 1;
                        }
                    }
                    // Decompressed content of zero bytes is refused even when the gzip itself is
                    // well formed.
                    if (r.Bytes == 0)
                    {
                        r.Motivo = "vazio por dentro";
                        return r;
                    }
                    // Stored as lowercase hex. ImportarUm takes its first 12 characters when a
                    // trecho has no origin.
                    r.HashDoCorpo = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                }
            }
            catch (Exception e)
            {
                // Any decompression error is reported as a broken gzip. HashDoCorpo then stays
                // null.
                r.Motivo = "gzip quebrado (" + e.Message + ")";
            }
            return r;
        }

        // ---- Importar ----
        // Lê a pasta importar e põe nos salvos o que for válido (até IMPORTAR_POR_VEZ arquivos por rodada).
        public static ResultadoImportacao Importar(bool criarPasta)
        {
            var r = new ResultadoImportacao { Pasta = PastaImportar };
            // Half-finished imports are completed first, so their folders show up in Listar before
            // this run checks for duplicates.
            try { TerminarPelaMetade(r); } catch { }
            try { ImportarPartidas.TerminarPelaMetade(r); }
            catch (Exception e) { r.Linhas.Add("importação de partida interrompida: " + e.Message); }
            try
            {
                r.PastaExistia = Directory.Exists(r.Pasta);
                // With no import folder, the method returns early, optionally creating the folder,
                // and ImportarPartidas.Rodar does not run.
                if (!r.PastaExistia)
                {
                    if (criarPasta) Directory.CreateDirectory(r.Pasta);
                    return r;
                }
                // A folder that is a reparse point is refused as a whole and nothing inside it is
                // read.
                if ((new DirectoryInfo(r.Pasta).Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    r.Falhas++;
                    r.PrimeiroMotivo = "a pasta importar é um link";
                    r.Linhas.Add("pasta importar é um LINK (junção) — nada importado; troque por uma pasta de verdade: " + r.Pasta);
                    return r;
                }
                var arquivos = Directory.GetFiles(r.Pasta, "*.belreren", SearchOption.TopDirectoryOnly);
                // Sorting by name makes the order, and therefore which files make up this run's
                // batch, the same across runs.
                Array.Sort(arquivos, StringComparer.OrdinalIgnoreCase);
                int vistos = 0;
                foreach (var arq in arquivos)
                {
                    // Files beyond the batch size are only counted. They are not touched and stay
                    // for the next run.
                    if (++vistos > IMPORTAR_POR_VEZ)
                    {
                        r.ProximaVez++;
                        continue;
                    }
                    // Each file's failure is caught on its own, so one bad file does not stop the
                    // rest of the batch.
                    try { ImportarUm(arq, r); }
                    catch (Exception e)
                    {
                        r.Falhas++;
                        r.Linhas.Add(Path.GetFileName(arq) + ": falhou (" + e.Message + ") — ficou na pasta importar");
                    }
                }
                if (r.ProximaVez > 0)
                    r.Linhas.Add(r.ProximaVez + " arquivo(s) além dos " + IMPORTAR_POR_VEZ + " desta rodada — ficam pra próxima IMPORTAR");
                // Runs after the clip files, inside the same try, so an exception from it is
                // recorded as a folder-level failure.
                ImportarPartidas.Rodar(r);
            }
            catch (Exception e)
            {
                r.Falhas++;
                r.Linhas.Add("pasta importar: " + e.Message);
            }
            return r;
        }

        // Tira o arquivo (e a capa .png ao lado dele) da pasta importar para a subpasta indicada.
        private static void Recusar(string arquivo, string pastaDestino, string motivo, ResultadoImportacao r, bool repetido)
        {
            string nome = Path.GetFileName(arquivo);
            // Duplicates and refusals are counted separately. PrimeiroMotivo keeps only the first
            // refusal that was not a duplicate.
            if (repetido) r.Repetidos++;
            else r.Recusados++;
            if (!repetido && r.PrimeiroMotivo == null) r.PrimeiroMotivo = nome + ": " + motivo;
            string destino = null;
            try
            {
                string dir = Path.Combine(r.Pasta, pastaDestino);
                Directory.CreateDirectory(dir);
                // The moved file never overwrites anything, because LivreEm picks a free name in
                // the target subfolder.
                destino = LivreEm(dir, nome);
                File.Move(arquivo, destino);
                // The cover PNG with the same base name goes along with the file. A failure moving
                // it is ignored.
                string capa = Path.ChangeExtension(arquivo, ".png");
                if (File.Exists(capa))
                {
                    try { File.Move(capa, LivreEm(dir, Path.GetFileName(capa))); } catch { }
                }
            }
            catch (Exception e)
            {
                // When the move fails, the file stays in the import folder and the summary line
                // gets no destination arrow.
                destino = null;
                r.Linhas.Add(nome + ": não consegui mover pra " + pastaDestino + " (" + e.Message + ")");
            }
            r.Linhas.Add(nome + ": " + (repetido ? "REPETIDO — " : "RECUSADO — ") + motivo
                + (destino != null ? " → " + pastaDestino + "\\" + Path.GetFileName(destino) : ""));
        }

        // Caminho livre na pasta: o nome, ou o nome com " (n)".
        private static string LivreEm(string dir, string nome)
        {
            // If a.belreren is taken, a (2).belreren is tried, and so on up to (9999). After that,
            // the current ticks are used as the suffix.
            string caminho = Path.Combine(dir, nome);
            if (!File.Exists(caminho)) return caminho;
            string semExt = Path.GetFileNameWithoutExtension(nome);
            string ext = Path.GetExtension(nome);
            for (int n = 2; n < 10000; n++)
            {
                caminho = Path.Combine(dir, semExt + " (" + n + ")" + ext);
                if (!File.Exists(caminho)) return caminho;
            }
            return Path.Combine(dir, semExt + " " + DateTime.Now.Ticks + ext);
        }

        private static void ImportarUm(string arquivo, ResultadoImportacao r)
        {
            string nome = Path.GetFileName(arquivo);
            var fi = new FileInfo(arquivo);
            // A file that vanished since the listing is skipped silently, with no counter changed.
            if (!fi.Exists) return;
            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                Recusar(arquivo, "recusados", "é um link, não um arquivo", r, false);
                return;
            }
            // A file written less than three seconds ago is left for a later run. A negative age,
            // meaning a timestamp in the future, does not count as recent.
            double idade = (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalSeconds;
            if (idade >= 0 && idade < 3)
            {
                r.Esperando++;
                r.Linhas.Add(nome + ": ainda sendo copiado (escrito há menos de 3 s) — fica pra próxima");
                return;
            }
            // Size and write time are kept so the file can be checked for changes again just
            // before it is moved.
            long tamanho = fi.Length;
            DateTime escrito = fi.LastWriteTimeUtc;
            if (tamanho <= 0 || tamanho > MAXIMO_IMPORTAR)
            {
                Recusar(arquivo, "recusados", "tamanho " + (tamanho / 1024) + " KB (máximo 4 MB)", r, false);
                return;
            }

            byte[] gz;
            try
            {
                // FileShare.Read blocks other writers while the bytes are being read.
                using (var fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A length that changed since the FileInfo check, or a short read, is treated
                    // as a copy still in progress, not as a refusal.
                    if (fs.Length <= 0 || fs.Length > MAXIMO_IMPORTAR)
                    {
                        r.Esperando++;
                        return;
                    }
                    gz = new byte[fs.Length];
                    int lidos = 0;
                    while (lidos < gz.Length)
                    {
                        int n = fs.Read(gz, lidos, gz.Length - lidos);
                        if (n <= 0) break;
                        lidos += n;
                    }
                    if (lidos != gz.Length)
                    {
                        r.Esperando++;
                        return;
                    }
                }
            }
            catch (IOException)
            {
                r.Esperando++;
                r.Linhas.Add(nome + ": travado por outro programa (copiando?) — fica pra próxima");
                return;
            }
            if (gz.Length < 18 || gz[0] != 0x1f || gz[1] != 0x8b)
            {
                Recusar(arquivo, "recusados", "não é um .belreren (não é gzip)", r, false);
                return;
            }
            // Refuses before parsing if the content is too large overall or has a line that is too
            // long. It also yields the body hash used for the origin fallback.
            var conf = ConferirGzip(gz, MAXIMO_LINHA, 20 * 1024 * 1024L);
            if (conf.Motivo != null)
            {
                Recusar(arquivo, "recusados", conf.Motivo, r, false);
                return;
            }
            Gravacao g;
            try { g = Gravacao.CarregarTrecho(gz, nome); }
            catch (Exception e)
            {
                Recusar(arquivo, "recusados", "não abriu (" + e.Message + ")", r, false);
                return;
            }
            // Dropping the reference lets the compressed bytes be collected while the checks below
            // run.
            gz = null;
            if (!g.EhTrecho)
            {
                Recusar(arquivo, "recusados", "sem a linha \"trecho\" (não é um momento salvo)", r, false);
                return;
            }
            if (g.T.Length == 0)
            {
                Recusar(arquivo, "recusados", "sem quadros de posição", r, false);
                return;
            }
            if (g.Gente.Count == 0)
            {
                Recusar(arquivo, "recusados", "sem jogadores", r, false);
                return;
            }
            var cortes = Trecho.NormalizarCortes(g.Cortes);
            if (cortes.Count == 0)
            {
                Recusar(arquivo, "recusados", "sem cortes", r, false);
                return;
            }
            float dur = Trecho.DuracaoDosCortes(cortes);
            if (!float.IsFinite(dur) || dur <= 0f)
            {
                Recusar(arquivo, "recusados", "duração inválida", r, false);
                return;
            }
            // Every cut must lie within the recorded frames with 10 seconds of slack. With frames
            // from 100 to 400, a cut of 95 to 405 passes, while one starting at 85 is refused.
            float primeiro = g.T[0];
            float ultimo = g.T[g.T.Length - 1];
            foreach (var c in cortes)
                if (c[0] > ultimo + 10f || c[1] < primeiro - 10f || c[0] < primeiro - 10f || c[1] > ultimo + 10f)
                {
                    Recusar(arquivo, "recusados", "um corte fora dos quadros gravados ("
                        + c[0].ToString("G6", CultureInfo.InvariantCulture) + "–" + c[1].ToString("G6", CultureInfo.InvariantCulture)
                        + " s; quadros de " + Gravacao.Relogio(primeiro) + " a " + Gravacao.Relogio(ultimo) + ")", r, false);
                    return;
                }

            // The origin is cleaned the same way as titles, which also caps it at 60 characters.
            string origem = LimparTitulo(g.Origem);
            // Without an origin, a name is built from the body hash. If the hash is missing, the
            // Momento of the file name is used instead.
            if (origem.Length == 0) origem = "importado-" + (conf.HashDoCorpo ?? Trecho.Momento(nome, cortes)).Substring(0, 12);
            string momento = Trecho.Momento(origem, cortes);
            string legado = Trecho.MomentoV1(origem, cortes);
            var existentes = Listar();
            // A clip already stored under either key is moved to the repetidos subfolder instead
            // of being imported again.
            foreach (var s in existentes)
                if (s.Momento == momento || s.Momento == legado)
                {
                    Recusar(arquivo, "repetidos", "já está nos salvos como \"" + LimparTitulo(s.Titulo) + "\"", r, true);
                    return;
                }

            // Capa: o .png de mesmo nome ao lado do arquivo, se for PNG de verdade e dentro dos limites.
            byte[] capa = null;
            // Stays empty when there is no cover next to the file, so the summary line says
            // nothing about a cover.
            string sobreCapa = "";
            string arquivoCapa = Path.ChangeExtension(arquivo, ".png");
            try
            {
                var ci = new FileInfo(arquivoCapa);
                if (ci.Exists)
                {
                    if ((ci.Attributes & FileAttributes.ReparsePoint) == 0 && ci.Length > 0 && ci.Length <= MAXIMO_CAPA)
                    {
                        var png = File.ReadAllBytes(arquivoCapa);
                        // Besides the leading bytes, CabecalhoDeImagem.CabeNoLimite must accept
                        // the image for the pixel limit. A cover that fails is ignored and the
                        // import goes on.
                        if (png.Length >= 8 && png[0] == 137 && png[1] == 80 && png[2] == 78 && png[3] == 71
                            && CabecalhoDeImagem.CabeNoLimite(png, 1280 * 720))
                            capa = png;
                    }
                    sobreCapa = capa != null ? " + capa" : " (capa " + Path.GetFileName(arquivoCapa) + " ignorada: PNG até 800 KB e 1280×720)";
                }
            }
            catch { capa = null; }

            string titulo = LimparTitulo(g.Titulo);
            // A title under three characters falls back to the file name without its extension,
            // and NomeUnico then makes it unique.
            if (titulo.Length < 3) titulo = LimparTitulo(Path.GetFileNameWithoutExtension(nome));
            string tituloFinal = NomeUnico(titulo, existentes);
            // Formatted with the invariant culture. On a clash, the folder gets -2, -3 and so on,
            // and the id is then set to the folder name actually chosen.
            string id = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + momento.Substring(0, 6);
            string pasta = Path.Combine(Pasta, id);
            for (int k = 2; Directory.Exists(pasta) && k < 1000; k++)
                pasta = Path.Combine(Pasta, id + "-" + k);
            id = Path.GetFileName(pasta);

            // If the file's size or write time changed after it was read, it is left for a later
            // run instead of moving a file that differs from the one checked.
            fi.Refresh();
            if (!fi.Exists || fi.Length != tamanho || fi.LastWriteTimeUtc != escrito)
            {
                r.Esperando++;
                r.Linhas.Add(nome + ": mudou enquanto era lido — fica pra próxima");
                return;
            }

            // An imported clip is never a whole match and is marked Importado. It is locked only
            // if the file says so and it has a camera track.
            var salvo = new Salvo
            {
                Id = id,
                Titulo = tituloFinal,
                Momento = momento,
                Origem = origem,
                MapId = g.MapId,
                Duracao = dur,
                Criado = DateTime.Now,
                NomesVermelhos = g.NomesVermelhos,
                PartidaInteira = false,
                Travado = g.Travado && g.Camera.Count > 0,
                Importado = true,
                Pasta = pasta,
                ComecaNoComecoDaPartida = false,
            };
            // info.json vai primeiro como .tmp e só é renomeado depois de o trecho estar no lugar.
            string info = Path.Combine(pasta, "info.json");
            // The info.json is written first under a .tmp name. Listar requires info.json, so the
            // folder stays invisible until the final rename.
            string infoTmp = info + ".tmp";
            bool moveuTrecho = false;
            try
            {
                Directory.CreateDirectory(pasta);
                File.WriteAllText(infoTmp, JsonSerializer.Serialize(salvo, JSON));
                // File.Move without overwrite takes the original out of the import folder. The
                // folder is new, so the destination is empty.
                File.Move(arquivo, salvo.ArquivoTrecho);
                moveuTrecho = true;
                if (capa != null)
                {
                    // If moving the cover fails, the bytes read earlier are written instead, and
                    // the original PNG is left in the import folder.
                    try { File.Move(arquivoCapa, salvo.ArquivoCapa); }
                    catch
                    {
                        try { File.WriteAllBytes(salvo.ArquivoCapa, capa); } catch { }
                    }
                }
                // This rename is the step that makes the clip visible. TerminarPelaMetade finishes
                // it if the process stopped just before.
                File.Move(infoTmp, info);
            }
            catch (Exception e)
            {
                // Desfaz o que deu para fazer: o arquivo volta para a pasta importar.
                try
                {
                    // Rollback: the trecho goes back to the import folder only if it was moved and
                    // the original name is free again.
                    if (moveuTrecho && File.Exists(salvo.ArquivoTrecho) && !File.Exists(arquivo))
                        File.Move(salvo.ArquivoTrecho, arquivo);
                }
                catch { }
                try { if (File.Exists(infoTmp)) File.Delete(infoTmp); } catch { }
                // A final info.json is removed only when no trecho sits beside it.
                try { if (File.Exists(info) && !File.Exists(salvo.ArquivoTrecho)) File.Delete(info); } catch { }
                try
                {
                    if (capa != null && File.Exists(salvo.ArquivoCapa) && !File.Exists(arquivoCapa))
                        File.Move(salvo.ArquivoCapa, arquivoCapa);
                }
                catch { }
                try
                {
                    // The clip folder is deleted only when empty, so nothing is lost if some
                    // rollback step failed.
                    if (Directory.Exists(pasta) && Directory.GetFileSystemEntries(pasta).Length == 0)
                        Directory.Delete(pasta, false);
                }
                catch { }
                r.Falhas++;
                r.Linhas.Add(nome + ": não consegui guardar (" + e.Message + ") — ficou na pasta importar");
                return;
            }
            salvo.Bytes = Catalogo.TamanhoDaPasta(pasta);
            r.Importados++;
            r.Novos.Add(salvo);
            r.Linhas.Add(nome + ": IMPORTADO como \"" + tituloFinal + "\" (" + Gravacao.NomeDoMapa(g.MapId) + ", " + Gravacao.Relogio(dur)
                + ", " + g.Gente.Count + " jogadores, " + g.T.Length + " quadros"
                + (g.CamposCorrigidos > 0 ? ", " + g.CamposCorrigidos + " campo(s) corrigido(s)" : "")
                + sobreCapa + ") → " + pasta);
        }

        // Importação que parou entre o trecho e o info.json: termina o renomear do .tmp.
        private static void TerminarPelaMetade(ResultadoImportacao r)
        {
            // Only the current root is checked. A leftover info.json.tmp is promoted only when
            // info.json is missing and the trecho is present.
            if (!Directory.Exists(Pasta)) return;
            foreach (var d in Directory.GetDirectories(Pasta))
            {
                try
                {
                    string info = Path.Combine(d, "info.json");
                    string tmp = info + ".tmp";
                    if (File.Exists(tmp) && !File.Exists(info) && File.Exists(Path.Combine(d, "trecho.belreren")))
                    {
                        File.Move(tmp, info);
                        r.Linhas.Add("importação que tinha parado no meio terminada: " + Path.GetFileName(d));
                    }
                }
                catch { }
            }
        }

        // Grava num .tmp e troca de uma vez.
        private static void GravarArquivo(string caminho, byte[] bytes)
        {
            // Writes the new content to a .tmp file and then replaces the target with it, so a
            // failed write leaves the old file intact.
            string tmp = caminho + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, caminho, true);
        }

        // O salvo novo herda do antigo a marca de importado e, se fica no mesmo lugar da lista, a data.
        public static bool Herdar(Salvo novo, Salvo antigo, bool mesmoLugarNaLista)
        {
            // Returns true when there was nothing to change, without writing. It returns false
            // only for null arguments or a failed write.
            if (novo == null || antigo == null) return false;
            try
            {
                bool mudou = false;
                if (antigo.Importado && !novo.Importado)
                {
                    novo.Importado = true;
                    mudou = true;
                }
                // The creation date is copied only when asked to and when the old date was
                // actually set.
                if (mesmoLugarNaLista && antigo.Criado != default(DateTime) && novo.Criado != antigo.Criado)
                {
                    novo.Criado = antigo.Criado;
                    mudou = true;
                }
                if (!mudou) return true;
                File.WriteAllText(Path.Combine(novo.Pasta, "info.json"), JsonSerializer.Serialize(novo, JSON));
                return true;
            }
            catch (Exception e)
            {
                Log("[replay] o salvo \"" + (novo.Titulo ?? novo.Id) + "\" não herdou importado/data do de antes: " + e.Message, true);
                return false;
            }
        }

        // Anota no info.json o id que a Comunidade deu ao salvo publicado.
        public static bool MarcarPublicado(Salvo s, string idComunidade, bool soSeVazio = false)
        {
            try
            {
                string info = Path.Combine(s.Pasta, "info.json");
                if (!File.Exists(info))
                {
                    Log("[replay] não anotei o id da Comunidade (" + idComunidade + ") no salvo \"" + (s.Titulo ?? s.Id) + "\": o info.json sumiu (" + info + ") — a aba vai continuar oferecendo PUBLICAR e o servidor vai recusar com 409", true);
                    return false;
                }
                // Rereads the file from disk so that only PublicadoId changes and other fields are
                // not overwritten with stale values from memory. If deserialization yields null,
                // the in-memory clip is used instead.
                var lido = JsonSerializer.Deserialize<Salvo>(File.ReadAllText(info)) ?? s;
                // In the only-if-empty mode, an existing id is kept and copied into s, so the
                // caller sees the id that is really stored.
                if (soSeVazio && !string.IsNullOrEmpty(lido.PublicadoId))
                {
                    Log("[replay] o salvo \"" + (s.Titulo ?? s.Id) + "\" já tinha id da Comunidade (" + lido.PublicadoId + "): não troquei por \"" + idComunidade + "\"", false);
                    s.PublicadoId = lido.PublicadoId;
                    return false;
                }
                lido.PublicadoId = idComunidade;
                File.WriteAllText(info, JsonSerializer.Serialize(lido, JSON));
                s.PublicadoId = idComunidade;
                return true;
            }
            catch (Exception e)
            {
                Log("[replay] NÃO consegui anotar o id da Comunidade (" + idComunidade + ") no salvo \"" + (s == null ? "?" : s.Titulo ?? s.Id) + "\": " + e.Message
                    + " — o momento ESTÁ publicado, mas este PC não sabe: a aba vai oferecer PUBLICAR de novo e levar 409", true);
                return false;
            }
        }

        // Apaga a pasta do salvo, só se ela estiver dentro de uma das pastas de salvos.
        public static void Apagar(Salvo s)
        {
            try
            {
                if (s == null || string.IsNullOrEmpty(s.Pasta)) return;
                string p = Path.GetFullPath(s.Pasta).TrimEnd(Path.DirectorySeparatorChar);
                bool dentro = false;
                foreach (var raiz in new[] { Pasta, PastaAntiga })
                {
                    string r = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // Accepts a path at any depth below either root, as long as it is not the root
                    // itself. Anything else is left alone, and every error is swallowed.
                    if (p.StartsWith(r, StringComparison.OrdinalIgnoreCase) && p.Length > r.Length)
                    {
                        dentro = true;
                        break;
                    }
                }
                if (!dentro) return;
                Directory.Delete(p, true);
            }
            catch { }
        }

        private static void Log(string texto, bool aviso)
        {
            try
            {
                // Logging is skipped when no logger is set, and errors while logging are ignored,
                // so callers can log from catch blocks.
                if (Plugin.Registro == null) return;
                if (aviso) Plugin.Registro.LogWarning(texto);
                else Plugin.Registro.LogInfo(texto);
            }
            catch { }
        }

        /// <summary>
        /// Completo turns false and Ilegiveis grows for each root or folder that could not be read
        /// or had no origin. The sets and the duration map use ordinal keys.
        /// </summary>
        public sealed class InventarioDeSalvos
        {
            public int Contagem;
            public long Bytes;
            public int Ilegiveis;
            public readonly HashSet<string> Origens = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> OrigensInteiras = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, float> DuracaoInteira = new Dictionary<string, float>(StringComparer.Ordinal);
            public bool Completo = true;
        }

        /// <summary>
        /// JaExistia with MsGravacao 0 means an existing clip was returned and nothing was written.
        /// </summary>
        public sealed class ResultadoInteira
        {
            public Salvo Salvo;
            public bool JaExistia;
            public int Quadros;
            public long MsLeitura;
            public long MsGravacao;
        }

        /// <summary>
        /// A null Motivo means accepted. MaiorLinha is capped at int.MaxValue, and HashDoCorpo is
        /// set only when decompression finished.
        /// </summary>
        public sealed class ConferenciaGzip
        {
            public string Motivo;
            public long Bytes;
            public int MaiorLinha;
            public string HashDoCorpo;
        }

        /// <summary>
        /// Counters are filled by Importar, Recusar and ImportarUm, plus ImportarPartidas for the
        /// match fields. Linhas holds one readable line per event.
        /// </summary>
        public sealed class ResultadoImportacao
        {
            public int Importados;
            public int Repetidos;
            public int Recusados;
            public int Esperando;
            public int Falhas;
            public int ProximaVez;
            public int Partidas;
            public int PartidasRepetidas;
            public int PartidasRecusadas;
            public int PartidasOutroPov;
            public int Ignorados;
            public string PrimeiroIgnorado;
            public string Pasta;
            public bool PastaExistia;
            public string PrimeiroMotivo;

            /// <summary>
            /// Sums every outcome counter for found files except Ignorados and PartidasOutroPov.
            /// </summary>
            public int Achados => Importados + Repetidos + Recusados + Esperando + Falhas + ProximaVez + Partidas + PartidasRepetidas + PartidasRecusadas;

            /// <summary>
            /// True when something was imported or moved to repetidos or recusados. Waiting files,
            /// failures and files left for the next run do not count.
            /// </summary>
            public bool Mexeu => Importados + Repetidos + Recusados + Partidas + PartidasRepetidas + PartidasRecusadas > 0;

            public readonly List<string> PartidasNovas = new List<string>();
            public readonly List<Salvo> Novos = new List<Salvo>();
            public readonly List<string> Linhas = new List<string>();
        }
    }
}
