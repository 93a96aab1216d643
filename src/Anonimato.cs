/*
 * Replaces player names in a gzip-compressed replay, made of one JSON object per line, and in
 * loose chat text, with color-based substitute names. Aplicar reads the clip twice. The first pass
 * collects each player's id, names and color from "cabecalho" and "gente" lines into PessoaAnonima
 * records and picks a substitute for each. The second pass re-serializes the lines whose strings
 * held a name and recompresses the result. Trocador finds names as whole values under name keys
 * and as mentions inside free text, comparing normalized words and trying multi-word matches
 * before a scored single-word match. The recording's own player can keep their real name, and
 * their words then block matches against them; FalaSemNomes runs the same path on a small clip it
 * builds from a given player list.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace PribeTia {

    public static class Anonimato {

        /// <summary>
        /// True when the words together hold at least three letters or digits, so a sequence like
        /// ["a","b"] is too thin to count as a name match.
        /// </summary>
        static bool Identifica(string[] palavras) {
            int letras = 0;
            foreach (string w in palavras) letras += Letras(w);
            return letras >= 3;
        }
        /// <summary>
        /// True only when every word is a color word; an empty array also returns true.
        /// </summary>
        static bool EhCor(string[] palavras) {
            foreach (string w in palavras) if (!PALAVRAS_DE_COR.Contains(w)) return false;
            return true;
        }
        static int Letras(string s) { int n = 0; foreach (char ch in s) if (char.IsLetterOrDigit(ch)) n++; return n; }
        /// <summary>
        /// An empty string returns false, so an empty piece is not treated as a number.
        /// </summary>
        static bool SoDigitos(string s) { foreach (char ch in s) if (!char.IsDigit(ch)) return false; return s.Length > 0; }

        /// <summary>
        /// Collects sub-words of a player name that may appear on their own in chat. The raw name
        /// is cut at non-alphanumerics, at lower-to-upper case changes and at digit/non-digit
        /// changes, and words with padding stripped by SemEnchimento are added. A piece is kept if
        /// normalized it has four or more characters, is not all digits and is not a color or
        /// common word. Example: "JoaoSilva99" has the one word "joaosilva99" and pieces "Joao",
        /// "Silva", "99"; destino gets "joao" and "silva", and seguidos gets ["joao","silva"].
        /// </summary>
        static void PedacosDe(string nome, string[] palavras, List<string> destino, List<string[]>? seguidos = null) {
            if (string.IsNullOrEmpty(nome)) return;
            var pedacos = new List<string>();
            var sb = new StringBuilder(nome.Length);
            char ant = '\0';
            foreach (char ch in nome) {
                if (!char.IsLetterOrDigit(ch)) { if (sb.Length > 0) { pedacos.Add(sb.ToString()); sb.Length = 0; } ant = '\0'; continue; }
                if (sb.Length > 0 && ((char.IsUpper(ch) && char.IsLower(ant)) || char.IsDigit(ch) != char.IsDigit(ant))) { pedacos.Add(sb.ToString()); sb.Length = 0; }
                sb.Append(ch); ant = ch;
            }
            if (sb.Length > 0) pedacos.Add(sb.ToString());
            // Pieces before this index come from splitting the raw name; only they feed the
            // ordered sequence for seguidos, while padding-stripped words feed destino alone.
            int numAlinhadas = pedacos.Count;
            foreach (string w in palavras) {
                string limpa = SemEnchimento(w);
                if (limpa != null) pedacos.Add(limpa);
            }
            var curtas = new List<string>();
            for (int i = 0; i < pedacos.Count; i++) {
                foreach (string p in Palavras(pedacos[i])) {
                    if (p.Length < 4 || SoDigitos(p)) continue;
                    if (PALAVRAS_DE_COR.Contains(p) || PALAVRAS_COMUNS.Contains(p)) continue;
                    if (i < numAlinhadas) curtas.Add(p);
                    // as próprias palavras do nome não são pedaço
                    if (!destino.Contains(p) && Array.IndexOf(palavras, p) < 0) destino.Add(p);
                }
            }
            // A sequence is recorded only when at least two pieces survive, because the multi-word
            // phase of Trocador.Texto skips sequences shorter than two.
            if (seguidos != null && curtas.Count >= 2) seguidos.Add(curtas.ToArray());
        }

        /// <summary>
        /// Strips a run of one repeated character from the start and/or end of a word. Returns null
        /// when the word is shorter than six, nothing is stripped, or fewer than four characters
        /// would remain. Both a and b count the edge character itself; a run goes when it is three
        /// or longer, or when both ends are runs of two or more of the same character. Example:
        /// "xxxmariaxxx" gives a=3, b=3, ini=3, fim=8, so "maria".
        /// </summary>
        static string? SemEnchimento(string w) {
            if (w == null || w.Length < 6) return null;
            int a = 1; while (a < w.Length && w[a] == w[0]) a++;
            int b = 1; while (b < w.Length && w[w.Length - 1 - b] == w[w.Length - 1]) b++;
            bool circular = a >= 2 && b >= 2 && w[0] == w[w.Length - 1];
            int ini = (a >= 3 || circular) ? a : 0;
            int fim = w.Length - ((b >= 3 || circular) ? b : 0);
            if (fim - ini < 4 || (ini == 0 && fim == w.Length)) return null;
            return w.Substring(ini, fim - ini);
        }

        /// <summary>
        /// Collapses runs of equal adjacent characters, so "mmaarria" becomes "maria"; this lets
        /// stretched spellings match.
        /// </summary>
        static string Espremer(string s) {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) if (i == 0 || s[i] != s[i - 1]) sb.Append(s[i]);
            return sb.ToString();
        }

        /// <summary>
        /// True when the strings are equal or differ by one substitution, insertion or deletion.
        /// After the swap a is never shorter. On a mismatch both indices advance when lengths are
        /// equal, else only i, skipping the extra character of a. Characters of a left unread count
        /// as edits. Example: "maria" and "marta" give d=1, true; "maria" and "mari" leave one
        /// character, true.
        /// </summary>
        static bool UmaEdicao(string a, string b) {
            if (a == b) return true;
            if (Math.Abs(a.Length - b.Length) > 1) return false;
            if (a.Length < b.Length) { var t = a; a = b; b = t; }
            int i = 0, j = 0, d = 0;
            while (i < a.Length && j < b.Length) {
                if (a[i] == b[j]) { i++; j++; continue; }
                if (++d > 1) return false;
                if (a.Length == b.Length) { i++; j++; } else i++;
            }
            return d + (a.Length - i) <= 1;
        }

        // um nome que veio todo em maiúsculas pede o disfarce desse jeito
        static string Caixa(string original, string novo) {
            // Only letters count; any lowercase letter, or a single letter, keeps novo as given.
            // Example: original "JOAO" with novo "Azul" gives "AZUL", while "J" gives "Azul".
            int letras = 0; bool tudoMaiusculo = true;
            foreach (char ch in original) if (char.IsLetter(ch)) { letras++; if (!char.IsUpper(ch)) tudoMaiusculo = false; }
            return (!tudoMaiusculo || letras <= 1) ? novo : novo.ToUpperInvariant();
        }

        /// <summary>
        /// Builds a lowercase, accent-free copy of s for matching, and for each character appended
        /// records in mapa the index in s it came from, so offsets in norm can be mapped back.
        /// ASCII is only lowercased; other characters are decomposed with FormD and their
        /// non-spacing marks dropped, so "João" gives "joao" with mapa 0,1,2,3. Each surrogate code
        /// unit becomes a space and breaks a word. A combining mark standing alone in s adds
        /// nothing, so norm can be shorter than s.
        /// </summary>
        static void Normalizar(string s, StringBuilder norm, List<int> mapa) {
            for (int idx = 0; idx < s.Length; idx++) {
                char ch = s[idx];
                if (char.IsSurrogate(ch)) { norm.Append(' '); mapa.Add(idx); continue; }
                string? dec;
                if (ch < 128) dec = null;
                else { try { dec = ch.ToString().Normalize(NormalizationForm.FormD); } catch { dec = " "; } }
                if (dec == null) { norm.Append(char.ToLowerInvariant(ch)); mapa.Add(idx); continue; }
                foreach (char d in dec) {
                    if (CharUnicodeInfo.GetUnicodeCategory(d) == UnicodeCategory.NonSpacingMark) continue;  // acento fica de fora
                    norm.Append(char.ToLowerInvariant(d)); mapa.Add(idx);
                }
            }
        }

        /// <summary>
        /// Splits a name into maximal runs of letters and digits of its normalized form; "João da
        /// Silva" gives ["joao","da","silva"]. These arrays are the keys that Trocador and
        /// PedacosDe match on.
        /// </summary>
        internal static string[] Palavras(string nome) {
            var norm = new StringBuilder(nome.Length);
            Normalizar(nome, norm, new List<int>(nome.Length));
            var pal = new List<string>();
            int i = 0;
            while (i < norm.Length) {
                if (!char.IsLetterOrDigit(norm[i])) { i++; continue; }
                int s = i; while (i < norm.Length && char.IsLetterOrDigit(norm[i])) i++;
                pal.Add(norm.ToString(s, i - s));
            }
            return pal.ToArray();
        }

        /// <summary>
        /// Returns the string value of property n, or null when e is not an object, lacks n, or n
        /// is not a string.
        /// </summary>
        static string Str(JsonElement e, string n) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : null!;

        /// <summary>
        /// Indexed by the color number read from "gente" entries; these are the substitute names
        /// given to players.
        /// </summary>
        public static readonly string[] NOMES_DAS_CORES = {
            "Vermelho", "Azul", "Verde Escuro", "Rosa", "Laranja", "Amarelo", "Preto", "Branco",
            "Roxo", "Marrom", "Ciano", "Verde Claro", "Carmim", "Rosado", "Banana", "Cinza", "Caqui", "Coral",
        };

        /// <summary>
        /// An out-of-range color gives null, which Aplicar replaces with "Jogador" plus the id.
        /// </summary>
        public static string? NomeDaCor(int cor) => (cor >= 0 && cor < NOMES_DAS_CORES.Length) ? NOMES_DAS_CORES[cor] : null!;

        /// <summary>
        /// Lowercase, accent-free words that are never matched alone or kept as pieces; a sequence
        /// made only of them is skipped as well.
        /// </summary>
        static readonly HashSet<string> PALAVRAS_DE_COR = new HashSet<string>(StringComparer.Ordinal) {
            "vermelho", "azul", "verde", "escuro", "claro", "rosa", "laranja", "amarelo", "preto", "branco",
            "roxo", "marrom", "ciano", "carmim", "rosado", "banana", "cinza", "caqui", "coral", "lima",
            "bordo", "vinho", "grena", "bege", "castanho", "purpura",
            "red", "blue", "green", "pink", "orange", "yellow", "black", "white", "purple", "brown", "cyan",
            "lime", "maroon", "rose", "gray", "grey", "tan",
        };

        /// <summary>
        /// Chat words that are never kept as pieces; in Nota they score only on an exact or
        /// repeat-collapsed match, never on a prefix or near spelling.
        /// </summary>
        static readonly HashSet<string> PALAVRAS_COMUNS = new HashSet<string>(StringComparer.Ordinal) {
            "passa", "passar", "passou", "passei", "mental", "morto", "morta", "mortos", "matou", "matar", "mata",
            "corpo", "reuniao", "votar", "votem", "voto", "votou", "tasks", "fazer", "fazendo", "falar", "falou", "fala",
            "quem", "onde", "porque", "agora", "ainda", "nada", "tudo", "todos", "mano", "cara", "gente", "ninguem",
            "alguem", "impostor", "impostora", "tripulante", "engenheiro", "cientista", "sabotagem", "reator", "luzes",
            "eletrica", "admin", "cafeteria", "escudo", "armas", "motor", "seguranca", "dutos", "verdade", "mentira", "certeza",
            "nunca", "sempre", "muito", "pouco", "depois", "antes", "comigo", "vamos", "estava", "estou", "sabia", "achei", "disse", "olha", "vendo", "vejo",
            "skipa", "skipar", "sabotou", "reportou", "report", "reporta", "chamou", "ejetado", "ejetou", "fingir", "fingindo",
            "seguindo", "seguir", "junto", "sozinho", "vota", "votando", "votaram", "morre", "morreu", "morrendo",
            "chama", "chamando", "acho", "achou", "tava", "ficou", "mesmo", "outro", "outra", "todo", "toda", "essa", "esse",
            "isso", "calma", "olhei", "vimos", "viram",
        };

        // Chaves do replay onde cabe um nome de gente
        static readonly HashSet<string> CHAVES_DE_NOME = new HashSet<string>(StringComparer.Ordinal) {
            "nome", "host", "quem", "autor", "vitima", "assassino", "jogador", "alvoNome", "nomeAlvo", "dono",
        };
        // Chaves de texto que podem citar jogador
        static readonly HashSet<string> CHAVES_DE_TEXTO = new HashSet<string>(StringComparer.Ordinal) {
            "texto", "titulo", "mensagem", "msg",
        };

        /// <summary>
        /// Holds the players with their substitute names and finds them by id, by whole name, or as
        /// mentions inside text. Each replacement made by Texto increments MencoesTrocadas on the
        /// shared Anonimizacao.
        /// </summary>
        internal sealed class Trocador {
            readonly List<PessoaAnonima> _pessoas;
            /// <summary>
            /// Keyed by the normalized words joined with single spaces, so "JOÃO  Silva" and "joao
            /// silva" share a key.
            /// </summary>
            readonly Dictionary<string, PessoaAnonima> _porNome = new Dictionary<string, PessoaAnonima>(StringComparer.Ordinal);
            readonly Anonimizacao _r;
            public Trocador(List<PessoaAnonima> pessoas, Anonimizacao r) {
                _pessoas = pessoas; _r = r;
                foreach (var p in pessoas) foreach (string nm in p.Nomes) {
                    string chave = string.Join(" ", Palavras(nm));
                    // A name with no letters or digits falls back to its trimmed lowercase text so
                    // it still gets a key.
                    if (chave.Length == 0) chave = nm.Trim().ToLowerInvariant();
                    // When two players share a key, the first keeps it unless a later one is the
                    // author and the first is not.
                    if (!_porNome.TryGetValue(chave, out var antiga) || (p.Autor && !antiga.Autor)) _porNome[chave] = p;
                }
            }
            /// <summary>
            /// Linear search; null when no player has the id.
            /// </summary>
            public PessoaAnonima PorId(int id) { foreach (var p in _pessoas) if (p.Id == id) return p; return null!; }
            public PessoaAnonima PorNome(string nome) {
                if (string.IsNullOrEmpty(nome)) return null!;
                string chave = string.Join(" ", Palavras(nome));
                if (chave.Length == 0) chave = nome.Trim().ToLowerInvariant();
                return _porNome.TryGetValue(chave, out var p) ? p : null!;
            }

            /// <summary>
            /// Replaces mentions of non-author players inside free text and keeps every other
            /// character as it was. Words are found in the normalized text; multi-word sequences,
            /// full names and ordered pieces, are matched exactly first, longest first, and each
            /// unclaimed single word is then scored with Nota. Spans found in norm are mapped back
            /// to s through mapa before splicing.
            /// </summary>
            public string Texto(string s) {
                if (string.IsNullOrEmpty(s) || _pessoas.Count == 0) return s;
                bool temTroca = false;
                foreach (var p in _pessoas) if (!p.Autor) { temTroca = true; break; }
                // With only the author present nothing can be replaced, so the text is returned
                // unchanged.
                if (!temTroca) return s;
                var norm = new StringBuilder(s.Length);
                var mapa = new List<int>(s.Length);
                Normalizar(s, norm, mapa);
                var pal = new List<Palavra>();
                {
                    int i = 0;
                    while (i < norm.Length) {
                        if (!char.IsLetterOrDigit(norm[i])) { i++; continue; }
                        int st = i; while (i < norm.Length && char.IsLetterOrDigit(norm[i])) i++;
                        pal.Add(new Palavra { Ini = st, Fim = i, W = norm.ToString(st, i - st) });
                    }
                }
                if (pal.Count == 0) return s;
                // Each entry holds a start and an exclusive end offset in norm and the player
                // whose substitute goes there.
                var trocas = new List<KeyValuePair<int[], PessoaAnonima>>();   // { início, fim }
                var pegas = new bool[pal.Count];
                for (int i = 0; i < pal.Count; i++) {
                    if (pegas[i]) continue;
                    PessoaAnonima melhor = null!;
                    int melhorLen = 0;
                    // Among all players' full-name word arrays and ordered piece sequences, the
                    // longest that matches at i wins; at equal length an author sequence replaces
                    // a non-author one.
                    foreach (var p in _pessoas)
                        for (int variante = 0; variante < 2; variante++)
                        foreach (string[] pp in variante == 0 ? p.Palavras : p.PedacosSeguidos) {
                        // One-word sequences are left to the single-word phase; sequences shorter
                        // than the current best, or running past the last word, are skipped.
                        if (pp.Length < 2 || pp.Length < melhorLen || i + pp.Length > pal.Count) continue;
                        if (!Identifica(pp) || EhCor(pp)) continue;
                        bool eh = true;
                        // Every word must be unclaimed and equal to the sequence word.
                        for (int x = 0; x < pp.Length && eh; x++) eh = !pegas[i + x] && pal[i + x].W == pp[x];
                        if (!eh) continue;
                        if (pp.Length > melhorLen || (p.Autor && melhor is not null && !melhor.Autor)) { melhor = p; melhorLen = pp.Length; }
                    }
                    if (melhor is not null) {
                        // An author match still claims its words but adds no replacement, so the
                        // single-word pass cannot replace words of the author's name.
                        for (int m = 0; m < melhorLen; m++) pegas[i + m] = true;
                        if (!melhor.Autor) trocas.Add(new KeyValuePair<int[], PessoaAnonima>(new[] { pal[i].Ini, pal[i + melhorLen - 1].Fim }, melhor));
                        // Skips past the claimed words; the loop increment adds the last one.
                        i += melhorLen - 1;
                    }
                }
                for (int i = 0; i < pal.Count; i++) {
                    if (pegas[i]) continue;
                    string w = pal[i].W;
                    // A lone color word is never replaced.
                    if (PALAVRAS_DE_COR.Contains(w)) continue;
                    PessoaAnonima melhor = null!;
                    int notaMelhor = 0, notaAutor = 0;
                    foreach (var p in _pessoas) {
                        int nota = Nota(w, p);
                        // The author's best score is kept apart: a word is replaced only when
                        // another player scores strictly higher than the author, so a word that
                        // fits the author equally is left alone. Among the others, the first with
                        // the top score wins.
                        if (p.Autor) { notaAutor = Math.Max(notaAutor, nota); continue; }
                        if (nota > notaMelhor) { notaMelhor = nota; melhor = p; }
                    }
                    if (melhor is not null && notaMelhor != 0 && notaAutor < notaMelhor)
                        trocas.Add(new KeyValuePair<int[], PessoaAnonima>(new[] { pal[i].Ini, pal[i].Fim }, melhor));
                }
                if (trocas.Count == 0) return s;
                // Replacements are spliced in order of their start offset.
                trocas.Sort((x, y) => x.Key[0].CompareTo(y.Key[0]));
                var saida = new StringBuilder(s.Length + 16 * trocas.Count);
                int pos = 0;
                foreach (var t in trocas) {
                    int ini = mapa[t.Key[0]];
                    // The end is the original index of the last matched character plus one.
                    int fim = mapa[t.Key[1] - 1] + 1;
                    while (fim < s.Length && CharUnicodeInfo.GetUnicodeCategory(s[fim]) == UnicodeCategory.NonSpacingMark) fim++;   // acento junto vai com ele
                    // A span that starts before the end of the previous replacement is skipped.
                    if (ini < pos) continue;
                    saida.Append(s, pos, ini - pos);
                    // Caixa keeps an all-caps mention in all caps.
                    saida.Append(Caixa(s.Substring(ini, fim - ini), t.Value.Anonimo));
                    pos = fim;
                    _r.MencoesTrocadas++;
                }
                saida.Append(s, pos, s.Length - pos);
                return saida.ToString();
            }
            struct Palavra { public int Ini, Fim; public string W; }

            /// <summary>
            /// Scores how well one normalized word w names player p, from 0 for no match to 4. Each
            /// name word s is tried unless it is a color word, or, in a multi-word name, shorter
            /// than four or all digits, or, in a one-word name, under three letters. An exact match
            /// gives 4 in a one-word name and 3 otherwise; equality after Espremer with three or
            /// more characters gives 3; a close prefix gives 2; one edit between collapsed forms of
            /// five or more gives 1. Common words stop after the collapsed check, and an exact
            /// match with a piece gives 2.
            /// </summary>
            static int Nota(string w, PessoaAnonima p) {
                int melhor = 0;
                string espmW = null!;
                bool comum = PALAVRAS_COMUNS.Contains(w);
                foreach (string[] pal in p.Palavras) {
                    bool sozinha = pal.Length == 1;
                    foreach (string s in pal) {
                        if (PALAVRAS_DE_COR.Contains(s)) continue;
                        if (sozinha ? Letras(s) < 3 : s.Length < 4 || SoDigitos(s)) continue;
                        if (w == s) { melhor = Math.Max(melhor, sozinha ? 4 : 3); continue; }
                        espmW = espmW ?? Espremer(w);
                        string espmS = Espremer(s);
                        if (espmW == espmS && espmW.Length >= 3) { melhor = Math.Max(melhor, 3); continue; }
                        if (comum) continue;
                        // w is a prefix of s covering at least 60% of it: "gabri" (5) against
                        // "gabriel" (7) passes because 25 ≥ 21.
                        if (w.Length >= 4 && s.Length > w.Length && s.StartsWith(w, StringComparison.Ordinal) && w.Length * 5 >= s.Length * 3) { melhor = Math.Max(melhor, 2); continue; }
                        // s is a prefix of w with at most five extra characters: "joao" inside
                        // "joaozinho" scores 2.
                        if (s.Length >= 4 && !SoDigitos(s) && w.Length > s.Length && w.Length <= s.Length + 5 && w.StartsWith(s, StringComparison.Ordinal) && !PALAVRAS_COMUNS.Contains(s)) { melhor = Math.Max(melhor, 2); continue; }
                        // Example: "mariiiaa" collapses to "maria", one edit from "marta", so it
                        // scores 1.
                        if (espmW.Length >= 5 && espmS.Length >= 5 && UmaEdicao(espmW, espmS)) melhor = Math.Max(melhor, 1);
                    }
                }
                if (!comum) foreach (string s in p.Pedacos) if (w == s) { melhor = Math.Max(melhor, 2); break; }
                return melhor;
            }
        }

        /// <summary>
        /// Lazily yields the decompressed lines as UTF-8 text. Throws InvalidDataException once the
        /// running count of characters, plus one per line, passes 20 MiB; because it is lazy, the
        /// throw surfaces inside the caller's loop.
        /// </summary>
        static IEnumerable<string> Linhas(byte[] gzip) {
            using var ms = new MemoryStream(gzip, false);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var sr = new StreamReader(gz, new UTF8Encoding(false));
            long total = 0;
            string linha;
            while ((linha = sr.ReadLine()) != null) {
                total += linha.Length + 1;
                if (total > 20 * 1024 * 1024) throw new InvalidDataException("trecho grande demais pra conferir os nomes");
                yield return linha;
            }
        }

        /// Troca os nomes de uma fala solta usando a lista de gente dada (id, nome, cor).
        public static bool FalaSemNomes(IEnumerable<(int, string, int)> gente, int quem, string texto, out string autor, out string textoTrocado) {
            autor = null!;
            textoTrocado = null!;
            try {
                // Builds a two-line clip in the replay format: a header with no fields and one
                // "gente" line listing the given players, with names escaped by JsonSerializer.
                var sb = new StringBuilder();
                sb.Append("{\"e\":\"cabecalho\"}\n{\"e\":\"gente\",\"p\":[");
                bool primeiro = true;
                foreach (var g in gente) {
                    // Ids outside 0 to 254 are dropped here, as Aplicar drops them too.
                    if (g.Item1 < 0 || g.Item1 > 254) continue;
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    sb.Append("{\"i\":").Append(g.Item1.ToString(CultureInfo.InvariantCulture))
                      .Append(",\"nome\":").Append(JsonSerializer.Serialize(g.Item2 ?? ""))
                      .Append(",\"cor\":").Append(g.Item3.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                sb.Append("]}\n");
                byte[] clip;
                using (var ms = new MemoryStream()) {
                    using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) {
                        var b = Encoding.UTF8.GetBytes(sb.ToString());
                        gz.Write(b, 0, b.Length);
                    }
                    clip = ms.ToArray();
                }
                // manterAutor is false and the header has no "eu", so every player, quem included,
                // gets a substitute name.
                var res = Aplicar(clip, true, false, false);
                foreach (var p in res.Pessoas) if (p.Id == quem) { autor = p.Anonimo; break; }
                // When quem is not among the players or got no substitute, the speaker is named
                // "Alguém".
                if (string.IsNullOrEmpty(autor)) autor = "Alguém";
                textoTrocado = res.Texto(texto ?? "");
                return true;
            } catch {
                autor = null!;
                textoTrocado = null!;
                return false;
            }
        }

        /// Tira o nome da gravação antes de sair do computador, e leva junto cada cópia do nome
        /// que por acaso esteja escrita num texto.
        public static Anonimizacao Aplicar(byte[] clip, bool esconderNomes, bool esconderChat) => Aplicar(clip, esconderNomes, esconderChat, true);

        /// <summary>
        /// Returns an Anonimizacao with counters and the new gzip bytes. With both flags off, the
        /// input array itself becomes Bytes. Otherwise the clip is read in two passes, and Linhas
        /// applies its size limit on each.
        /// </summary>
        public static Anonimizacao Aplicar(byte[] clip, bool esconderNomes, bool esconderChat, bool manterAutor) {
            if (clip is null) throw new ArgumentNullException(nameof(clip));
            var res = new Anonimizacao { EsconderNomes = esconderNomes, EsconderChat = esconderChat, ManterAutor = manterAutor };
            if (!esconderNomes && !esconderChat) { res.Bytes = clip; return res; }

            // eu is the id of the recording's own player, valid only once temEu is set by a header
            // with a non-negative integer "eu".
            int eu = -1; bool temEu = false; string host = null!;
            // Sorted by id, so substitute names are handed out in id order, which decides who gets
            // a name without a suffix.
            var porId = new SortedDictionary<int, PessoaAnonima>();

            foreach (string linha in Linhas(clip)) {
                // A cheap text check before parsing: this pass only parses lines that mention
                // "gente" or "cabecalho", and skips those that fail to parse.
                if (linha.IndexOf("\"gente\"", StringComparison.Ordinal) < 0 && linha.IndexOf("\"cabecalho\"", StringComparison.Ordinal) < 0) continue;
                JsonDocument doc; try { doc = JsonDocument.Parse(linha); } catch { continue; }
                using var _ = doc;
                var l = doc.RootElement;
                if (l.ValueKind != JsonValueKind.Object) continue;
                string tipo = Str(l, "e");
                if (tipo == "cabecalho") {
                    if (l.TryGetProperty("eu", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int q) && q >= 0) { eu = q; temEu = true; }
                    host = Str(l, "host") ?? host;
                } else if (tipo == "gente" && l.TryGetProperty("p", out var lista) && lista.ValueKind == JsonValueKind.Array) {
                    foreach (var g in lista.EnumerateArray()) {
                        if (g.ValueKind != JsonValueKind.Object || !g.TryGetProperty("i", out var vi) ||
                            vi.ValueKind != JsonValueKind.Number || !vi.TryGetInt32(out int id) || id < 0 || id > 254) continue;
                        // The same id may appear in several "gente" lines; all of them merge into
                        // one record.
                        if (!porId.TryGetValue(id, out var p)) porId[id] = p = new PessoaAnonima { Id = id };
                        string nome = Str(g, "nome");
                        if (!string.IsNullOrEmpty(nome)) {
                            // Real takes the latest name, while Nomes, Palavras and the pieces
                            // gather every distinct name seen for the id, so a renamed player is
                            // matched under each.
                            p.Real = nome;
                            if (!p.Nomes.Contains(nome)) { var palavras = Palavras(nome); p.Nomes.Add(nome); p.Palavras.Add(palavras);
                                PedacosDe(nome, palavras, p.Pedacos, p.PedacosSeguidos); }
                        }
                        // Only the first valid color for an id is kept, since p.Cor is set only
                        // while it is below zero.
                        if (g.TryGetProperty("cor", out var vc) && vc.ValueKind == JsonValueKind.Number && vc.TryGetInt32(out int cor) && cor >= 0 && cor < NOMES_DAS_CORES.Length && p.Cor < 0) p.Cor = cor;
                    }
                }
            }

            // Case-insensitive, so an author named "azul" pushes another player to "Azul 2".
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in porId.Values) {
                p.Autor = manterAutor && temEu && p.Id == eu;
                // The author keeps the real name and reserves every name they used.
                if (p.Autor) { p.Anonimo = p.Real; foreach (var w in p.Nomes) usados.Add(w.Trim()); }
            }
            foreach (var p in porId.Values) if (!p.Autor) {
                string basico = NomeDaCor(p.Cor) ?? ("Jogador " + p.Id.ToString(CultureInfo.InvariantCulture));
                string nome = basico;
                // Repeats get " 2", " 3" and so on: two players with color 1 become "Azul" and
                // "Azul 2".
                for (int n = 2; usados.Contains(nome) && n < 300; n++) nome = basico + " " + n.ToString(CultureInfo.InvariantCulture);
                usados.Add(nome); p.Anonimo = nome;
                // Counted once per player who has any name made only of color words.
                foreach (var pal in p.Palavras) if (pal.Length > 0 && EhCor(pal)) { res.NomesQueSaoCor++; break; }
            }

            res.Pessoas.AddRange(porId.Values);
            var troca = new Trocador(res.Pessoas, res);
            res.Trocador = troca;
            var buffer = new ArrayBufferWriter<byte>(4096);
            // gz leaves ms open, so ms is still readable after gz is disposed, and that disposal
            // writes the final compressed block before ToArray.
            using (var ms = new MemoryStream(Math.Max(1024, clip.Length + clip.Length / 8))) {
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) {
                    foreach (string linha in Linhas(clip)) {
                        // Empty lines are dropped; lines that fail to parse or are not objects are
                        // dropped and counted.
                        if (linha.Length == 0) continue;
                        JsonDocument doc; try { doc = JsonDocument.Parse(linha); } catch { res.LinhasQuebradasTiradas++; continue; }
                        using var _ = doc;
                        var l = doc.RootElement;
                        if (l.ValueKind != JsonValueKind.Object) { res.LinhasQuebradasTiradas++; continue; }
                        string tipo = Str(l, "e");
                        // With esconderChat, each "fala" line is dropped whole.
                        if (esconderChat && tipo == "fala") { res.FalasTiradas++; continue; }
                        // Lines with no string value outside "e" keys, or any line when names are
                        // kept, are written as read.
                        if (!esconderNomes || !TemTexto(l, 0)) { Escrever(gz, linha); continue; }
                        int antes = res.NomesTrocados + res.MencoesTrocadas + res.HostsTrocados;
                        buffer.Clear();
                        // The writer is disposed before WrittenSpan is read, which flushes its
                        // pending output into buffer.
                        using (var w = new Utf8JsonWriter(buffer)) Copiar(w, l, tipo, null!, default, troca, res, 0);
                        // If the rewrite changed no name, the original text is written, so
                        // formatting and escaping stay as they were.
                        if (res.NomesTrocados + res.MencoesTrocadas + res.HostsTrocados == antes) { Escrever(gz, linha); continue; }
                        gz.Write(buffer.WrittenSpan);
                        gz.WriteByte((byte)'\n');
                        res.LinhasReescritas++;
                    }
                }
                res.Bytes = ms.ToArray();
            }
            return res;
        }

        static void Escrever(Stream s, string linha) {
            var b = Encoding.UTF8.GetBytes(linha);
            s.Write(b, 0, b.Length);
            s.WriteByte((byte)'\n');
        }

        /// <summary>
        /// True if any string occurs below e, not counting the value of an "e" property at any
        /// level; past 32 levels it answers true, sending the line to the rewrite path.
        /// </summary>
        static bool TemTexto(JsonElement e, int nivel) {
            if (nivel > 32) return true;
            switch (e.ValueKind) {
                case JsonValueKind.String: return true;
                case JsonValueKind.Object:
                    foreach (var c in e.EnumerateObject()) if (c.Name != "e" && TemTexto(c.Value, nivel + 1)) return true;
                    return false;
                case JsonValueKind.Array:
                    foreach (var c in e.EnumerateArray()) if (TemTexto(c, nivel + 1)) return true;
                    return false;
                default: return false;
            }
        }
        /// <summary>
        /// Writes e into w, passing string values through TrocarValor and copying the rest. chave
        /// is the name of the property holding the value and dono the object that has it; array
        /// elements inherit both from the array's property. The root object is level 0, so a player
        /// object in "gente"."p" is level 2 and its "nome" level 3. Past 64 levels a null is
        /// written instead.
        /// </summary>
        static void Copiar(Utf8JsonWriter w, JsonElement e, string tipo, string chave, JsonElement dono, Trocador t, Anonimizacao r, int nivel) {
            if (nivel > 64) { w.WriteNullValue(); return; }
            switch (e.ValueKind) {
                case JsonValueKind.Object:
                    w.WriteStartObject();
                    foreach (var c in e.EnumerateObject()) { w.WritePropertyName(c.Name); Copiar(w, c.Value, tipo, c.Name, e, t, r, nivel + 1); }
                    w.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    w.WriteStartArray();
                    foreach (var c in e.EnumerateArray()) Copiar(w, c, tipo, chave, dono, t, r, nivel + 1);
                    w.WriteEndArray();
                    break;
                case JsonValueKind.String:
                    w.WriteStringValue(TrocarValor(e.GetString(), tipo, chave, dono, nivel, t, r));
                    break;
                default:
                    e.WriteTo(w);
                    break;
            }
        }
        /// <summary>
        /// Picks a string's new value by where it sits. A player's "nome" in a "gente" line is
        /// replaced by id; the header's "host" by whole-name lookup, else "Anfitrião"; values under
        /// name keys by whole-name lookup, else a mention scan; values under text keys by a mention
        /// scan. Values with no key or another key pass through.
        /// </summary>
        static string TrocarValor(string v, string tipo, string chave, JsonElement dono, int nivel, Trocador t, Anonimizacao r) {
            if (string.IsNullOrEmpty(v) || chave is null) return v;
            if (tipo == "gente" && chave == "nome" && nivel == 3 && dono.ValueKind == JsonValueKind.Object) {
                if (dono.TryGetProperty("i", out var vi) && vi.ValueKind == JsonValueKind.Number && vi.TryGetInt32(out int id)) {
                    var p = t.PorId(id);
                    if (p is not null && p.Autor) return v;
                    // An id not among the known players becomes "Jogador" plus the id, such as
                    // "Jogador 300" for an id above 254.
                    string novo = p is not null ? p.Anonimo : "Jogador " + id.ToString(CultureInfo.InvariantCulture);
                    if (novo != v) r.NomesTrocados++;
                    return novo;
                }
                // A name whose object has no integer "i" becomes "?".
                r.NomesTrocados++; return "?";
            }
            if (nivel == 1 && tipo == "cabecalho" && chave == "host") {
                var p = t.PorNome(v);
                if (p is not null && p.Autor) return v;
                string novo = p is not null ? p.Anonimo : "Anfitrião";
                if (novo != v) r.HostsTrocados++;
                return novo;
            }
            if (CHAVES_DE_NOME.Contains(chave)) {
                var p = t.PorNome(v);
                if (p is not null) {
                    // A value that already equals the substitute is returned unchanged and not
                    // counted.
                    if (p.Autor || p.Anonimo == v) return v;
                    r.NomesTrocados++;
                    return p.Anonimo;
                }
                return t.Texto(v);
            }
            if (CHAVES_DE_TEXTO.Contains(chave)) return t.Texto(v);
            return v;
        }
    }
}
