/*
 * Manages pruning of old match folders. A JSON file holds whether pruning is on, how many recent
 * matches to keep and when each match was last opened. From it the code computes a preview of
 * folders that would be deleted, and it deletes a confirmed list only after checking that list
 * again. Settings load lazily into _cfg under the _t lock and are saved by writing a temp file and
 * then moving it into place. Candidatas serves both the preview and the deletion. Apagar
 * recomputes it from fresh data, deletes only confirmed folders that are still candidates, and
 * runs one deletion at a time, each through the checks in ApagarPasta. Read and write problems go
 * to UltimoErro instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace PribeTia
{
    // A limpeza das partidas já vistas: guarda as mais recentes até o limite escolhido e,
    // das que sobram, só apaga a que não tem salvo, não foi aberta há pouco, não foi escrita
    // há pouco e não foi importada.
    public static class Retencao
    {
        /// <summary>
        /// Default number of matches to keep; MudarManter also falls back to it when the stored
        /// value is not among the options.
        /// </summary>
        public const int PADRAO_MANTER = 50;
        /// <summary>
        /// A match opened less than 7 days ago is kept.
        /// </summary>
        public const double DIAS_ABERTA = 7d;
        /// <summary>
        /// A folder whose latest write is less than 30 minutes old is kept.
        /// </summary>
        public const double MINUTOS_RECENTE = 30d;

        /// <summary>
        /// The only allowed values for Manter: loaded values snap to the nearest one, and
        /// MudarManter steps along this array.
        /// </summary>
        public static readonly int[] OPCOES_MANTER = { 10, 20, 30, 50, 100, 200, 500 };

        /// <summary>
        /// Guards _cfg and its Abertas dictionary; Cfg must only be called while holding it.
        /// </summary>
        private static readonly object _t = new object();

        /// <summary>
        /// Message from the last failed read or write of the settings file.
        /// </summary>
        public static string UltimoErro;

        /// <summary>
        /// The shape serialized to the JSON file; the property names are the JSON keys.
        /// </summary>
        private sealed class Config
        {
            // Desligada é o padrão; ligar é escolha do dono e fica gravada.
            public bool Ligada { get; set; }
            public int Manter { get; set; } = PADRAO_MANTER;
            /// <summary>
            /// Match id mapped to the UTC time of its last MarcarAberta call.
            /// </summary>
            public Dictionary<string, DateTime> Abertas { get; set; } = new Dictionary<string, DateTime>();
            /// <summary>
            /// Start of open tracking; it is set to now on load when absent or in the future, and
            /// saved with the next write.
            /// </summary>
            public DateTime? AbertasDesde { get; set; }
        }

        /// <summary>
        /// Loaded once and then cached; after the first Cfg call the file is not read again.
        /// </summary>
        private static Config _cfg;

        public static string Arquivo
        {
            get { return Path.Combine(Catalogo.Usuario, "BelreRen Replay", "limpeza.json"); }
        }

        /// <summary>
        /// Lazy load: a missing file gives defaults (off, keep 50), and an unreadable file gives
        /// defaults plus an UltimoErro message. Either way the result is normalized before caching.
        /// </summary>
        private static Config Cfg()
        {
            if (_cfg != null) return _cfg;
            var c = new Config();
            try
            {
                if (File.Exists(Arquivo))
                {
                    var lido = JsonSerializer.Deserialize<Config>(File.ReadAllText(Arquivo));
                    if (lido != null) c = lido;
                }
            }
            catch (Exception e)
            {
                // Um arquivo que não lê direito vira desligada, mas dizendo.
                UltimoErro = "limpeza.json ilegível (" + e.Message + ") — ficou DESLIGADA";
                c = new Config();
            }

            // A JSON null for Abertas becomes an empty dictionary; otherwise the entries are
            // copied into one with an explicit ordinal comparer.
            if (c.Abertas == null)
                c.Abertas = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            else
                c.Abertas = new Dictionary<string, DateTime>(c.Abertas, StringComparer.Ordinal);

            // A hand-edited value snaps to an option, for example 45 becomes 50 (5 away, against
            // 15 from 30), and 0 becomes 10.
            c.Manter = AjustarManter(c.Manter);
            if (c.AbertasDesde == null || c.AbertasDesde.Value > DateTime.UtcNow)
                c.AbertasDesde = DateTime.UtcNow;
            _cfg = c;
            return c;
        }

        /// <summary>
        /// Picks the nearest option. Only a strictly smaller distance replaces the current pick, so
        /// ties go to the smaller option: 15 gives 10, not 20.
        /// </summary>
        private static int AjustarManter(int n)
        {
            int melhor = PADRAO_MANTER, d = int.MaxValue;
            foreach (int op in OPCOES_MANTER)
            {
                int a = Math.Abs(op - n);
                if (a < d) { d = a; melhor = op; }
            }
            return melhor;
        }

        /// <summary>
        /// Writing to .tmp and then moving over the file means an interrupted write leaves the
        /// previous file whole. On failure the in-memory change stays and only UltimoErro is set.
        /// </summary>
        private static void Gravar(Config c)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                var tmp = Arquivo + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(c, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, Arquivo, true);
            }
            catch (Exception e)
            {
                UltimoErro = "não gravei o limpeza.json: " + e.Message;
            }
        }

        /// <summary>Lê a configuração do disco.</summary>
        public static void Carregar()
        {
            lock (_t) Cfg();
        }

        public static bool Ligada
        {
            get { lock (_t) return Cfg().Ligada; }
        }

        public static int Manter
        {
            get { lock (_t) return Cfg().Manter; }
        }

        public static void Ligar(bool sim)
        {
            lock (_t)
            {
                var c = Cfg();
                // Nothing is written when the value is already the requested one.
                if (c.Ligada == sim) return;
                c.Ligada = sim;
                Gravar(c);
            }
        }

        /// <summary>
        /// Only the sign of passo matters: from 50, passo 5 gives 100. At either end the clamp
        /// holds the value, for example 500 with passo +1 stays 500, and no write happens. Returns
        /// the value now in effect.
        /// </summary>
        public static int MudarManter(int passo)
        {
            lock (_t)
            {
                var c = Cfg();
                int i = Array.IndexOf(OPCOES_MANTER, c.Manter);
                if (i < 0) i = Array.IndexOf(OPCOES_MANTER, PADRAO_MANTER);
                i = Math.Clamp(i + Math.Sign(passo), 0, OPCOES_MANTER.Length - 1);
                if (OPCOES_MANTER[i] != c.Manter) { c.Manter = OPCOES_MANTER[i]; Gravar(c); }
                return c.Manter;
            }
        }

        /// <summary>Marca que esta partida foi aberta; marcas com mais de oito dias saem.</summary>
        public static void MarcarAberta(string id)
        {
            // Marks older than 8 days are pruned on each call. That is past DIAS_ABERTA, so pruned
            // marks no longer protect anything. Each call rewrites the file.
            if (string.IsNullOrEmpty(id)) return;
            lock (_t)
            {
                var c = Cfg();
                var agora = DateTime.UtcNow;
                var velhos = new List<string>();
                foreach (var kv in c.Abertas)
                    if ((agora - kv.Value).TotalDays > 8) velhos.Add(kv.Key);
                foreach (var v in velhos) c.Abertas.Remove(v);
                c.Abertas[id] = agora;
                Gravar(c);
            }
        }

        public static DateTime AbertasDesdeUtc
        {
            get { lock (_t) return Cfg().AbertasDesde ?? DateTime.UtcNow; }
        }

        /// <summary>
        /// Returns a copy, so callers can read it outside the lock while other threads keep marking
        /// opens.
        /// </summary>
        public static Dictionary<string, DateTime> AbertasCopia()
        {
            lock (_t) return new Dictionary<string, DateTime>(Cfg().Abertas, StringComparer.Ordinal);
        }

        // A última prévia calculada, para o painel.
        private static volatile PreviaLimpeza _previa;
        public static PreviaLimpeza Previa { get { return _previa; } }
        internal static void Publicar(PreviaLimpeza p) { _previa = p; }

        /// <summary>
        /// A null inventory triggers a fresh Salvos.Inventariar. The preview itself is passed as
        /// contagem so the per-reason counters fill in, and Bytes is the sum over the candidates.
        /// </summary>
        internal static PreviaLimpeza CalcularPrevia(Salvos.InventarioDeSalvos inventario, Dictionary<string, Catalogo.MedidaDePasta> medidas)
        {
            var p = new PreviaLimpeza { Ligada = Ligada, Manter = Manter };
            if (inventario == null) inventario = Salvos.Inventariar();
            p.SalvosCompletos = inventario.Completo;

            // Usa a medida já feita quando houver; senão mede agora.
            Func<string, Catalogo.MedidaDePasta> medir = dir =>
            {
                Catalogo.MedidaDePasta m;
                // Precomputed measurements are looked up by the folder path; a path not among them
                // is measured from disk.
                return medidas != null && medidas.TryGetValue(dir, out m) ? m : Catalogo.MedirPasta(dir);
            };

            p.Candidatas = Candidatas(Catalogo.Pasta, p.Manter, inventario.Origens, AbertasCopia(), DateTime.UtcNow, medir, p);
            foreach (var c in p.Candidatas) p.Bytes += c.Bytes;
            return p;
        }

        /// <summary>
        /// One folder that would be deleted: its path, its name used as the id, the date parsed
        /// from the name, and its measured size.
        /// </summary>
        public sealed class CandidataLimpeza
        {
            public string Pasta;
            public string Id;
            public DateTime Quando;
            public long Bytes;
        }

        /// <summary>
        /// NaPasta counts the date-named folders found, each Por* field counts folders kept for
        /// that reason, and SalvosCompletos copies the inventory's completeness.
        /// </summary>
        public sealed class PreviaLimpeza
        {
            public bool Ligada;
            public int Manter;
            public List<CandidataLimpeza> Candidatas = new List<CandidataLimpeza>();
            public long Bytes;
            public int NaPasta;
            public int PorSalvo, PorAberta, PorRecente, PorEstranha, PorImportada, Leitura;

            // Falso quando algum salvo não pôde ser lido.
            public bool SalvosCompletos = true;
        }

        /// <summary>
        /// Returns an empty list when the folder is missing or cannot be listed. Only subfolders
        /// whose name parses exactly as yyyy-MM-dd_HH-mm-ss take part; others are ignored and not
        /// counted.
        /// </summary>
        public static List<CandidataLimpeza> Candidatas(string pastaPartidas, int manter,
            ICollection<string> origensSalvas, IDictionary<string, DateTime> abertas,
            DateTime agoraUtc, Func<string, Catalogo.MedidaDePasta> medir = null, PreviaLimpeza contagem = null)
        {
            var lista = new List<CandidataLimpeza>();
            var medidas = medir ?? Catalogo.MedirPasta;

            var datadas = new List<KeyValuePair<DateTime, string>>();
            try
            {
                if (string.IsNullOrEmpty(pastaPartidas) || !Directory.Exists(pastaPartidas)) return lista;
                foreach (var d in Directory.GetDirectories(pastaPartidas))
                {
                    DateTime dt;
                    if (DateTime.TryParseExact(Path.GetFileName(d), "yyyy-MM-dd_HH-mm-ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        datadas.Add(new KeyValuePair<DateTime, string>(dt, d));
                }
            }
            catch { return lista; }

            // Counted before imported folders are removed, so it covers every date-named folder.
            if (contagem != null) contagem.NaPasta = datadas.Count;

            // Importada sai da conta antes da ordenação e do limite.
            datadas.RemoveAll(kv =>
            {
                Catalogo.MedidaDePasta mp;
                // A measurement that throws keeps the folder in the list; if it falls beyond the
                // limit, the second measurement below counts it as strange.
                try { mp = medidas(kv.Value); } catch { return false; }
                if (mp == null || !mp.Importada) return false;
                if (contagem != null) contagem.PorImportada++;
                return true;
            });

            // A mais recente primeiro: o limite conta das novas para as velhas.
            datadas.Sort(delegate (KeyValuePair<DateTime, string> a, KeyValuePair<DateTime, string> b)
            {
                // Descending by date; equal dates fall back to an ordinal path comparison, so the
                // order is deterministic.
                int c = b.Key.CompareTo(a.Key);
                return c != 0 ? c : string.CompareOrdinal(a.Value, b.Value);
            });

            // At least one folder is always kept, even for 0 or negative input. With 12 folders
            // and manter 10, only indices 10 and 11, the two oldest, are examined.
            manter = Math.Max(1, manter);
            for (int i = manter; i < datadas.Count; i++)
            {
                string dir = datadas[i].Value;
                string id = Path.GetFileName(dir);

                // Salvo, aberta há pouco, estranha, importada ou escrita há pouco: fica, e
                // cada motivo conta no seu campo do diagnóstico.
                if (origensSalvas != null && origensSalvas.Contains(id)) { if (contagem != null) contagem.PorSalvo++; continue; }

                DateTime visto;
                if (abertas != null && abertas.TryGetValue(id, out visto)
                    && (agoraUtc - visto).TotalDays < DIAS_ABERTA) { if (contagem != null) contagem.PorAberta++; continue; }

                Catalogo.MedidaDePasta medida;
                try { medida = medidas(dir); }
                catch { if (contagem != null) contagem.PorEstranha++; continue; }
                // A missing folder or a null measurement is skipped without any counter.
                if (medida == null || !medida.Existe) continue;
                if (medida.Importada) { if (contagem != null) contagem.PorImportada++; continue; }
                if (medida.Estranha) { if (contagem != null) contagem.PorEstranha++; continue; }
                // For example, a last write 20 minutes ago is under 30 minutes, so the folder
                // stays and counts as PorRecente.
                if ((agoraUtc - medida.UltimaEscritaUtc).TotalMinutes < MINUTOS_RECENTE) { if (contagem != null) contagem.PorRecente++; continue; }

                lista.Add(new CandidataLimpeza { Pasta = dir, Id = id, Quando = datadas[i].Key, Bytes = medida.Bytes });
            }
            return lista;
        }

        /// <summary>
        /// Counts of deleted, skipped and failed folders, bytes freed, a summary message and one
        /// log line per folder.
        /// </summary>
        public sealed class ResultadoLimpeza
        {
            public int Apagadas, Puladas, Falhas;
            public long Bytes;
            public string Recado = "";
            public readonly List<string> Linhas = new List<string>();
        }

        // Apaga só o que for passado — a lista que o diálogo nomeou, reavaliada agora com o
        // inventário e os vistos de AGORA. Se algo mudou enquanto o diálogo estava aberto, o
        // que deixou de ser candidato fica: a lista que o usuário leu é o teto.
        public static ResultadoLimpeza Apagar(IList<CandidataLimpeza> confirmadas)
        {
            return Apagar(confirmadas, Catalogo.Pasta);
        }

        /// <summary>
        /// Takes the root as a parameter. The Interlocked flag lets a second concurrent call return
        /// at once with zero counts. That early return happens before the try, so it does not reset
        /// the flag the running call still holds.
        /// </summary>
        internal static ResultadoLimpeza Apagar(IList<CandidataLimpeza> confirmadas, string raiz)
        {
            var r = new ResultadoLimpeza();
            // Uma limpeza por vez: duplo clique rápido não apaga em dobro nem se atropela.
            if (Interlocked.Exchange(ref _apagando, 1) == 1)
            {
                r.Recado = "Uma limpeza já está rodando.";
                return r;
            }
            try
            {
            if (confirmadas == null || confirmadas.Count == 0)
            {
                r.Recado = "Nada pra apagar.";
                return r;
            }
            // The on/off switch is checked again here, so a preview computed while pruning was on
            // deletes nothing once it is switched off.
            if (!Ligada)
            {
                r.Recado = "A limpeza está desligada: nada foi apagado.";
                return r;
            }

            var invAgora = Salvos.Inventariar();
            if (!invAgora.Completo)
            {
                // Com um salvo por ler, nada é apagado.
                r.Recado = "Um salvo não pôde ser lido (" + invAgora.Ilegiveis + ") — por segurança a limpeza não apagou nada.";
                r.Linhas.Add("cancelada: " + invAgora.Ilegiveis + " salvo(s) com origem ilegível");
                return r;
            }

            // Recomputed with the current Manter, the fresh inventory and the open marks,
            // measuring from disk now instead of reusing cached measurements.
            var candidatasAgora = Candidatas(raiz, Manter, invAgora.Origens, AbertasCopia(), DateTime.UtcNow);
            // Full paths compared case-insensitively; a confirmed entry must match one of these to
            // be deleted.
            var permitidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in candidatasAgora)
                permitidas.Add(Path.GetFullPath(c.Pasta));

            foreach (var c in confirmadas)
            {
                // Null or pathless entries are dropped without counting as skipped.
                if (c == null || string.IsNullOrEmpty(c.Pasta)) continue;
                string caminho;
                // A path GetFullPath cannot resolve counts as skipped without a log line.
                try { caminho = Path.GetFullPath(c.Pasta); }
                catch { r.Puladas++; continue; }

                if (!permitidas.Contains(caminho))
                {
                    r.Puladas++;
                    r.Linhas.Add("ficou " + c.Id + " (deixou de ser candidata: salvo/aberta/escrita há pouco/limite mudou)");
                    continue;
                }

                long bytes;
                string motivo;
                if (ApagarPasta(caminho, raiz, out bytes, out motivo))
                {
                    r.Apagadas++;
                    r.Bytes += bytes;
                    // Integer division, so 1500 bytes shows as "1 KB".
                    r.Linhas.Add("apagada " + c.Id + " (" + (bytes / 1024) + " KB)");
                }
                else
                {
                    r.Falhas++;
                    r.Linhas.Add("NÃO apagada " + c.Id + ": " + motivo);
                }
            }

            // The skipped and failed parts appear only when their counts are above zero.
            r.Recado = "Limpeza: " + r.Apagadas + " partida(s) apagada(s), " + Catalogo.Megas(r.Bytes) + " liberados"
                + (r.Puladas > 0 ? " · " + r.Puladas + " ficaram" : "")
                + (r.Falhas > 0 ? " · " + r.Falhas + " falharam (veja o log)" : "") + ".";
            return r;
            }
            finally { Interlocked.Exchange(ref _apagando, 0); }
        }

        /// <summary>
        /// 1 while a deletion runs and 0 otherwise; only changed through Interlocked.
        /// </summary>
        private static int _apagando;

        // Só apaga uma pasta de partida direto na raiz, com nome de data, sem link nem
        // subpasta, e só com arquivos de partida. A importada fica.
        internal static bool ApagarPasta(string dir, string raiz, out long bytes, out string motivo)
        {
            bytes = 0; motivo = null;
            try
            {
                // Trailing separators are trimmed on both paths, so "root/" and "root" compare as
                // equal parents.
                var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var home = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!string.Equals(Path.GetDirectoryName(full), home, StringComparison.OrdinalIgnoreCase))
                { motivo = "fora da pasta de partidas"; return false; }
                DateTime nomeData;
                if (!DateTime.TryParseExact(Path.GetFileName(full), "yyyy-MM-dd_HH-mm-ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out nomeData))
                { motivo = "nome não é de partida"; return false; }

                var d = new DirectoryInfo(full);
                if (!d.Exists) { motivo = "já não existia"; return false; }
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { motivo = "é um link"; return false; }

                var arquivos = new List<FileInfo>();
                foreach (var item in d.EnumerateFileSystemInfos())
                {
                    if ((item.Attributes & FileAttributes.Directory) != 0
                        || (item.Attributes & FileAttributes.ReparsePoint) != 0)
                    { motivo = "tem subpasta/link (" + item.Name + ")"; return false; }

                    var arq = item as FileInfo;
                    if (arq == null || !Catalogo.ExtensaoDePartida(arq.Name))
                    { motivo = "tem arquivo que não é de partida (" + item.Name + ")"; return false; }

                    if (string.Equals(arq.Name, "importada.json", StringComparison.OrdinalIgnoreCase))
                    { motivo = "partida importada de outro PC (a limpeza não apaga)"; return false; }

                    arquivos.Add(arq);
                }

                foreach (var arq in arquivos)
                {
                    // The size is read before Delete, because it cannot be read once the file is
                    // gone.
                    long tamanho = arq.Length;
                    arq.Delete();
                    bytes += tamanho;
                }
                // Non-recursive delete, so a file that appeared after the scan makes this throw
                // and the folder stays.
                d.Delete(false);
                return true;
            }
            catch (Exception e) { motivo = e.Message; return false; }
        }
    }
}
