/*
 * Builds a gzipped JSON-lines clip from a recording `Gravacao` and a list of cut intervals in
 * source-recording seconds, along with helpers that prepare those cuts and name and anonymize the
 * result. `Escrever` first runs the cuts through `NormalizarCortes`, the same normalization
 * `Momento` hashes, so a clip's identity matches the cuts it contains. Its output, in order, is a
 * clip header line, a match header, the players line, the event streams up to the end of the last
 * cut, snapshot streams near each cut, and finally the position frames inside the cuts.
 * `FimComLimite`, `Recuar` and `CameraDosCortes` work on cut lists that are already sorted by
 * start, as `NormalizarCortes` returns them. Anonymization is delegated to `Anonimato.Aplicar`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PribeTia;

// Monta um .trecho (JSONL gzip) a partir dos cortes escolhidos: cabeçalho,
// gente, eventos até o fim do último corte e os frames dentro dos cortes,
// no tempo da gravação de origem.
public static class Trecho
{
    /// <summary>
    /// Number formatting is culture-invariant with at most three decimals and no trailing zeros, so
    /// 63.36f becomes "63.36" and 2f becomes "2"; `Txt` yields a quoted, escaped JSON string,
    /// turning null into an empty string literal.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    static string N(float f) => f.ToString("0.###", CI);
    static string Txt(string s) => JsonSerializer.Serialize(s ?? "");

    public const float MAXIMO_MOMENTO = 180f;
    public const float MAXIMO_PUBLICAR = 3600f;
    /// <summary>
    /// This suffix is both appended and searched for by `NomeDentroDeUmSalvo`, so changing it
    /// changes how existing titles are recognised.
    /// </summary>
    public const string SUFIXO_MOMENTO = " — momento ";

    // Identidade do momento: SHA-256 da origem e dos cortes normalizados.
    public static string Momento(string origem, List<float[]> cortes)
    {
        // The hashed key is the origin, a bar, then each merged cut as start-end with a semicolon,
        // for example origin "x" with [[1,2],[2,3]] gives "x|1-3;".
        var sb = new StringBuilder(origem ?? "");
        sb.Append('|');
        foreach (var c in NormalizarCortes(cortes))
            sb.Append(N(c[0])).Append('-').Append(N(c[1])).Append(';');
        return Sha(sb.ToString());
    }

    // Identidade antiga: cortes como vieram, com duas casas decimais.
    public static string MomentoV1(string origem, List<float[]> cortes)
    {
        var sb = new StringBuilder(origem ?? "");
        sb.Append('|');
        // Cuts are taken in the given order, unmerged and rounded to two decimals, so
        // [[0,1],[1,2]] and [[0,2]] hash differently here, unlike in `Momento`.
        foreach (var c in cortes)
            sb.Append(c[0].ToString("0.00", CI)).Append('-').Append(c[1].ToString("0.00", CI)).Append(';');
        return Sha(sb.ToString());
    }

    static string Sha(string s)
    {
        using var h = System.Security.Cryptography.SHA256.Create();
        // The string is hashed as UTF-8 and returned as 64 lowercase hex characters.
        var b = h.ComputeHash(Encoding.UTF8.GetBytes(s));
        var o = new StringBuilder(64);
        foreach (var x in b) o.Append(x.ToString("x2", CI));
        return o.ToString();
    }

    public static float DuracaoDosCortes(List<float[]> cortes)
    {
        float d = 0;
        // Inverted cuts count as zero and overlaps are not merged, so [[0,5],[3,8]] adds up to 10.
        foreach (var c in cortes) d += Math.Max(0f, c[1] - c[0]);
        return d;
    }

    // Milesimos estáveis antes de usar como fronteira de momento; evita que
    // valores binários como 63.359999 e 63.36 virem trechos ligeiramente
    // diferentes mas praticamente o mesmo momento.
    static float Milesimo(float f) => (float)(Math.Round(f * 1000.0) / 1000.0);

    // Importante para a identidade: gravar A–B e B–C deve dar o mesmo trecho
    // que gravar A–C; bordas adjacentes/sobrepostas viram um intervalo só.
    public static List<float[]> NormalizarCortes(List<float[]> cortes)
    {
        var entrada = new List<float[]>();
        // A null list yields an empty list rather than throwing.
        if (cortes == null) return entrada;
        foreach (var c in cortes)
        {
            // Entries that are null, have fewer than two values, or have NaN or infinite bounds
            // are dropped silently.
            if (c == null || c.Length < 2 || !float.IsFinite(c[0]) || !float.IsFinite(c[1])) continue;
            float ini = Milesimo(c[0]), fim = Milesimo(c[1]);
            // Cuts that are empty or inverted after rounding are dropped; the new arrays also mean
            // the merge below never mutates the caller's arrays.
            if (fim > ini) entrada.Add(new[] { ini, fim });
        }
        // Sorting by start is what lets a single pass merge neighbours.
        entrada.Sort((x, y) => x[0].CompareTo(y[0]));
        var saida = new List<float[]>(entrada.Count);
        foreach (var c in entrada)
        {
            var ultimo = saida.Count > 0 ? saida[saida.Count - 1] : null;
            // A cut is merged into the previous one when it starts at most 0.01 s after that one
            // ends, so [[0,10],[10.005,20],[30,40]] becomes [[0,20],[30,40]].
            if (ultimo != null && c[0] <= ultimo[1] + 0.01f) ultimo[1] = Math.Max(ultimo[1], c[1]);
            else saida.Add(c);
        }
        return saida;
    }

    // Até onde dá estender a partir de `ini` sem passar de `maximo` de
    // conteúdo: os cortes já contam, os buracos entre eles gastam o que sobra.
    public static float FimComLimite(List<float[]> cortes, float ini, float maximo)
    {
        // The budget left over is `maximo` minus the content already inside the cuts, and gaps
        // between cuts are paid from it.
        float restante = maximo - DuracaoDosCortes(cortes);
        // When the cuts already use up the whole budget, the range does not grow past `ini`.
        if (restante <= 0) return ini;
        float fim = ini;
        foreach (var c in cortes)
        {
            // Cuts are assumed sorted by start; anything ending at or before the current end is
            // already covered.
            if (c[1] <= fim) continue;
            if (c[0] > fim)
            {
                float folga = c[0] - fim;
                // Worked case: cuts [[0,10],[20,30]], `ini` 0, `maximo` 30 leaves 10 s; the first
                // cut moves the end to 10, then the 10 s gap to 20 uses the whole budget, so the
                // result is 20.
                if (folga >= restante) return fim + restante;
                restante -= folga;
            }
            fim = Math.Max(fim, c[1]);
        }
        // Once past the last cut, whatever budget remains extends straight beyond it.
        return fim + restante;
    }

    // Amarra no fim de `fim` e recua `segundos` do conteúdo, aparando o início
    // do primeiro intervalo.
    public static List<float[]> Recuar(List<float[]> cortes, float fim, float segundos)
    {
        var o = new List<float[]>();
        float falta = segundos;
        // Cuts are walked from the last one backwards and the loop stops once less than 1 ms is
        // still needed.
        for (int i = cortes.Count - 1; i >= 0 && falta > 0.001f; i--)
        {
            var c = cortes[i];
            // Cuts that start at or after `fim` lie wholly after the anchor and contribute
            // nothing.
            if (c[0] >= fim) continue;
            float fimI = Math.Min(c[1], fim);
            // Example: cuts [[0,10],[20,30]], `fim` 25, 8 s gives [20,25] (3 s still needed) and
            // then [7,10], so the result is [[7,10],[20,25]].
            float ini = Math.Max(c[0], fimI - falta);
            // Slivers shorter than 0.01 s are skipped without reducing what is still needed.
            if (fimI - ini < 0.01f) continue;
            o.Insert(0, new[] { ini, fimI });
            falta -= fimI - ini;
        }
        return o;
    }

    // Amostras de câmera dentro dos cortes. Quando o tempo volta ou salta, a
    // série mais nova tem prioridade sobre as antigas no mesmo intervalo.
    public static List<float[]> CameraDosCortes(List<float[]> camera, List<float[]> cortes)
    {
        var saida = new List<float[]>();
        if (camera == null) return saida;
        var cs = new List<float[]>(camera.Count);
        foreach (var s in camera)
            if (s != null && s.Length >= 7 && float.IsFinite(s[0])) cs.Add(s);
        if (cs.Count == 0) return saida;
        // `idx` holds the start index of each run, and a new run starts when time goes back more
        // than 1 ms or jumps ahead more than 1 s.
        var idx = new List<int> { 0 };
        for (int i = 1; i < cs.Count; i++)
            if (cs[i][0] < cs[i - 1][0] - 0.001f || cs[i][0] > cs[i - 1][0] + 1f) idx.Add(i);
        var excluidos = new List<float[]>();
        var amostras = new List<KeyValuePair<int, float[]>>();
        // Runs are visited newest first, and each run's time span, extended by 0.1 s, is added to
        // `excluidos` only after that run is read. Older runs therefore lose samples in that span;
        // for example, if time restarts at 3 after reaching 5, older samples from 3 onward are
        // dropped.
        for (int r = idx.Count - 1; r >= 0; r--)
        {
            int ini = idx[r], fim = r + 1 < idx.Count ? idx[r + 1] : cs.Count;
            for (int i = ini; i < fim; i++)
            {
                float t = cs[i][0];
                bool dentroExcluido = false;
                foreach (var e in excluidos) { if (t >= e[0] && t <= e[1]) { dentroExcluido = true; break; } }
                if (dentroExcluido) continue;
                bool usar = false;
                // A sample is kept when its time lies within 0.15 s of any cut.
                foreach (var c in cortes) { if (t >= c[0] - 0.15f && t <= c[1] + 0.15f) { usar = true; break; } }
                if (usar) amostras.Add(new KeyValuePair<int, float[]>(i, cs[i]));
            }
            excluidos.Add(new[] { cs[ini][0], cs[fim - 1][0] + 0.1f });
        }
        // Surviving samples are ordered by time, with ties broken by their original index so the
        // order is deterministic.
        amostras.Sort((a, b) => { int c = a.Value[0].CompareTo(b.Value[0]); return c != 0 ? c : a.Key.CompareTo(b.Key); });
        foreach (var kv in amostras) saida.Add(kv.Value);
        return saida;
    }

    // Nome padrão de um clipe salvo: o título informado mais o ponto do clipe
    // em minutos e segundos, sem repetir um nome já existente.
    public static string NomeDentroDeUmSalvo(string titulo, float segundosNoClipe,
        IEnumerable<string> existentes, int limite = 60)
    {
        string baseNome = (titulo ?? "").Trim();
        // A trailing moment suffix from an earlier name is removed so suffixes do not pile up;
        // `cauda > 0` keeps a title that starts with the suffix as it is.
        int cauda = baseNome.LastIndexOf(SUFIXO_MOMENTO, StringComparison.Ordinal);
        if (cauda > 0) baseNome = baseNome.Substring(0, cauda).TrimEnd();
        if (baseNome.Length == 0) baseNome = "Momento";

        // Time is floored to whole seconds, and NaN, infinite or negative values become 0; for
        // example 125.7 gives " — momento 2:05".
        int seg = Math.Max(0, (int)Math.Floor(float.IsFinite(segundosNoClipe) ? segundosNoClipe : 0f));
        string sufixo = SUFIXO_MOMENTO + (seg / 60).ToString(CI) + ":" + (seg % 60).ToString("00", CI);
        // Existing names are compared trimmed and case-insensitively.
        var usados = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (existentes != null) foreach (var n in existentes) if (n != null) usados.Add(n.Trim());

        // Cada candidato cabe em `limite` caracteres, com sufixo e numeração.
        for (int tentativa = 1; tentativa < 100; tentativa++)
        {
            // The first attempt has no counter, and later ones add " (2)" up to " (99)", with the
            // base shortened each time to make room.
            string anexo = tentativa == 1 ? "" : " (" + tentativa.ToString(CI) + ")";
            // The base keeps at least one character, so a very small `limite` can still produce a
            // name longer than it.
            int maisPermitido = Math.Max(1, limite - sufixo.Length - anexo.Length);
            string basePermitida = baseNome.Length > maisPermitido
                ? baseNome.Substring(0, maisPermitido).TrimEnd() : baseNome;
            string candidato = basePermitida + sufixo + anexo;
            if (!usados.Contains(candidato)) return candidato;
        }
        // After 99 taken candidates this returns the shortened base plus suffix with no counter,
        // without checking it against existing names.
        return (baseNome.Length > limite - sufixo.Length
            ? baseNome.Substring(0, Math.Max(1, limite - sufixo.Length)) : baseNome) + sufixo;
    }

    /// <summary>
    /// The test is inclusive at both ends, with the cut widened by `margem` on each side.
    /// </summary>
    static bool Dentro(float t, List<float[]> cortes, float margem)
    {
        foreach (var c in cortes) if (t >= c[0] - margem && t <= c[1] + margem) return true;
        return false;
    }

    /// <summary>
    /// Returns the index of the last element whose key is below `antes`, or -1 if there is none. It
    /// stops at the first key that is not below, so it relies on the list being sorted by key.
    /// </summary>
    static int UltimoAntes<X>(List<X> l, Func<X, float> chave, float antes)
    {
        int i = -1;
        for (int k = 0; k < l.Count; k++) { if (chave(l[k]) >= antes) break; i = k; }
        return i;
    }

    // Os cortes são normalizados aqui; a câmera já vem filtrada pelos cortes.
    public static byte[] Escrever(Gravacao g, List<float[]> cortes, List<float[]> camera, string titulo,
        bool nomesVermelhos, bool travado = true)
    {
        // The cuts are normalized here, so callers can pass raw, overlapping or unordered cuts.
        cortes = NormalizarCortes(cortes);
        if (cortes == null || cortes.Count == 0) throw new ArgumentException("sem cortes");
        // `origemDur` is the end of the last cut, and every time-ordered stream below stops at
        // this value plus 0.5 s.
        float origemDur = 0.0f;
        foreach (var c in cortes) origemDur = Math.Max(origemDur, c[1]);
        // Monta o JSONL inteiro em StringBuilder e gzipa de uma vez. Eventos
        // depois do fim do último corte ficam de fora.
        var o = new StringBuilder(1 << 20);
        // The clip header uses the recording's `Origem`, or its `Id` when that is null.
        o.Append("{\"e\":\"trecho\",\"v\":1,\"origem\":").Append(Txt(g.Origem ?? g.Id))
         .Append(",\"mapId\":").Append(g.MapId).Append(",\"titulo\":").Append(Txt(titulo))
         .Append(",\"nomesVermelhos\":").Append(nomesVermelhos ? "true" : "false")
         .Append(",\"travado\":").Append(travado ? "true" : "false");
        if (g.PosicaoDoPe) o.Append(",\"pe\":true");
        o.Append(",\"cortes\":[");
        for (int i = 0; i < cortes.Count; i++)
        {
            if (i > 0) o.Append(',');
            o.Append('[').Append(N(cortes[i][0])).Append(',').Append(N(cortes[i][1])).Append(']');
        }
        o.Append("],\"camera\":[");
        // Each camera sample is written as exactly eight numbers: missing values become 0 and
        // values past the eighth are dropped.
        if (camera != null) for (int i = 0; i < camera.Count; i++)
        {
            var c = camera[i];
            if (i > 0) o.Append(',');
            o.Append('[');
            for (int k = 0; k < 8; k++) { if (k > 0) o.Append(','); o.Append(N(k < c.Length ? c[k] : 0f)); }
            o.Append(']');
        }
        o.Append(']');
        // Câmera dirigida dentro dos cortes, no cabeçalho do trecho.
        var dm = Direcao.DosCortes(g.CameraDirigida, cortes);
        // The director section is written only when some directed camera falls inside the cuts,
        // and the `cameraAssada` flag needs that section plus at least one camera sample.
        if (dm.Count > 0)
        {
            o.Append(",\"diretor\":"); Direcao.Escrever(o, dm);
            if (g.CameraAssada && camera != null && camera.Count > 0)
                o.Append(",\"cameraAssada\":true");
        }
        o.Append("}\n");
        // The match header always reports version at least 1 and a fixed rate of 10 Hz.
        o.Append("{\"e\":\"cabecalho\",\"v\":").Append(Math.Max(1, g.Versao)).Append(",\"t\":0")
         .Append(",\"mapa\":").Append(Txt(g.Mapa)).Append(",\"mapId\":").Append(g.MapId)
         .Append(",\"hz\":10,\"eu\":").Append(g.Eu).Append(",\"host\":").Append(Txt(g.Host));
        if (g.Rede != null) o.Append(",\"rede\":").Append(Txt(g.Rede));
        if (g.Modo != null) o.Append(",\"modo\":").Append(Txt(g.Modo));
        if (g.Servidor == "belreren-br") o.Append(",\"origem\":").Append(Txt("belreren-br"));
        if (g.OpcoesBytes != null && g.OpcoesBytes.Length > 0)
            o.Append(",\"opcoesBytes\":\"").Append(Convert.ToBase64String(g.OpcoesBytes)).Append('"');
        o.Append(",\"opcoes\":{");
        bool primeiro = true;
        // Options are written as JSON object members, each with a number value in `N` format.
        foreach (var kv in g.Opcoes)
        {
            if (!primeiro) o.Append(',');
            primeiro = false;
            o.Append(Txt(kv.Key)).Append(':').Append(N(kv.Value));
        }
        o.Append("}}\n");
        o.Append("{\"e\":\"gente\",\"t\":0,\"p\":[");
        bool primeiroP = true;
        foreach (var p in g.Gente.Values)
        {
            if (!primeiroP) o.Append(',');
            primeiroP = false;
            o.Append("{\"i\":").Append(p.Id).Append(",\"nome\":").Append(Txt(p.Nome))
             .Append(",\"cor\":").Append(p.Cor).Append(",\"chapeu\":").Append(Txt(p.Chapeu))
             .Append(",\"pele\":").Append(Txt(p.Pele)).Append(",\"visor\":").Append(Txt(p.Visor))
             .Append(",\"pet\":").Append(Txt(p.Pet)).Append(",\"placa\":").Append(Txt(p.Placa))
             .Append(",\"papel\":").Append(Txt(p.Papel)).Append(",\"imp\":").Append(p.Imp ? "true" : "false")
             .Append('}');
        }
        o.Append("]}\n");
        // Events are written from time 0, not just inside the cuts, so a player can rebuild the
        // state before the first cut. The `break` assumes each stream is sorted by time.
        foreach (var a in g.Atos)
        {
            if (a.T > origemDur + 0.5f) break;
            string ts = N(a.T);
            switch (a.Tipo)
            {
                case TipoAto.Kill:
                    o.Append("{\"e\":\"kill\",\"t\":").Append(ts).Append(",\"a\":").Append(a.A)
                     .Append(",\"v\":").Append(a.B).Append(",\"x\":").Append(N(a.X)).Append(",\"y\":").Append(N(a.Y));
                    if (!string.IsNullOrEmpty(a.Texto)) o.Append(",\"sala\":").Append(Txt(a.Texto));
                    o.Append("}\n"); break;
                case TipoAto.Metamorfo:
                    o.Append("{\"e\":\"metamorfo\",\"t\":").Append(ts).Append(",\"i\":").Append(a.A).Append(",\"alvo\":").Append(a.B).Append("}\n"); break;
                case TipoAto.ReuniaoOn:
                    // Body and emergency fields appear only for a body report (`B` >= 0) or an
                    // emergency (`Flag`); an emergency always writes body -1.
                    o.Append("{\"e\":\"reuniao\",\"t\":").Append(ts).Append(",\"on\":true,\"quem\":").Append(a.A);
                    // corpo só quando a reunião veio de um corpo; emergência, de um botão (corpo -1)
                    if (a.B >= 0 || a.Flag) o.Append(",\"corpo\":").Append(a.Flag ? -1 : a.B).Append(",\"emergencia\":").Append(a.Flag ? "true" : "false");
                    o.Append("}\n"); break;
                case TipoAto.ReuniaoOff:
                    o.Append("{\"e\":\"reuniao\",\"t\":").Append(ts).Append(",\"on\":false}\n"); break;
                case TipoAto.Voto:
                    o.Append("{\"e\":\"voto\",\"t\":").Append(ts).Append(",\"i\":").Append(a.A).Append(",\"em\":").Append(a.B).Append("}\n"); break;
                case TipoAto.Ejetado:
                    o.Append("{\"e\":\"ejetado\",\"t\":").Append(ts).Append(",\"i\":").Append(a.A).Append("}\n"); break;
                case TipoAto.Fala:
                    o.Append("{\"e\":\"fala\",\"t\":").Append(ts).Append(",\"i\":").Append(a.A)
                     .Append(",\"texto\":").Append(Txt(a.Texto))
                     .Append(",\"morto\":").Append(a.Flag ? "true" : "false")
                     // separa as falas da reunião do resto do chat
                     .Append(",\"reuniao\":").Append(a.NaReuniao ? "true" : "false").Append("}\n"); break;
            }
        }
        foreach (var v in g.Votacoes)
        {
            if (v.T > origemDur + 0.5f) break;
            o.Append("{\"e\":\"votacao\",\"t\":").Append(N(v.T)).Append(",\"estados\":[");
            for (int i = 0; i < v.Estados.Count; i++) { if (i > 0) o.Append(','); o.Append('[').Append(v.Estados[i][0]).Append(',').Append(v.Estados[i][1]).Append(']'); }
            o.Append("],\"ejetado\":").Append(v.Ejetado).Append(",\"empate\":").Append(v.Empate ? "true" : "false");
            // "anulada" só quando se sabe se a votação foi anulada
            if (v.Fonte != null) o.Append(",\"fonte\":").Append(Txt(v.Fonte));
            if (v.SabeAnulacao) o.Append(",\"anulada\":").Append(v.Anulada ? "true" : "false");
            o.Append("}\n");
        }
        foreach (var a in g.TarefasFeitas)
        {
            if (a.T > origemDur + 0.5f) break;
            o.Append("{\"e\":\"tarefa\",\"t\":").Append(N(a.T)).Append(",\"i\":").Append(a.A)
             .Append(",\"tarefa\":").Append(a.B).Append(",\"tipo\":").Append(Txt(a.Texto)).Append("}\n");
        }
        foreach (var a in g.Dutos)
        {
            if (a.T > origemDur + 0.5f) break;
            o.Append("{\"e\":\"duto\",\"t\":").Append(N(a.T)).Append(",\"i\":").Append(a.A)
             .Append(",\"duto\":").Append(a.B).Append(",\"on\":").Append(a.Flag ? "true" : "false");
            // The vent-move origin is written only when entering with text "mover", and `X` is
            // truncated to an integer.
            if (a.Flag && a.Texto == "mover") o.Append(",\"de\":").Append((int)a.X);
            o.Append("}\n");
        }
        foreach (var a in g.Habilidades)
        {
            if (a.T > origemDur + 0.5f) break;
            string txt = a.Texto ?? "?"; string acao = "?";
            // The ability text is split at its first colon into role and action, so "a:b" gives
            // "a" and "b"; without a colon the action is "?", and null text gives "?" for both.
            int cdp = txt.IndexOf(':'); if (cdp >= 0) { acao = txt.Substring(cdp + 1); txt = txt.Substring(0, cdp); }
            o.Append("{\"e\":\"habilidade\",\"t\":").Append(N(a.T)).Append(",\"i\":").Append(a.A)
             .Append(",\"papel\":").Append(Txt(txt)).Append(",\"acao\":").Append(Txt(acao))
             .Append(",\"alvo\":").Append(a.B).Append("}\n");
        }
        foreach (var a in g.KillsBloqueadas)
        {
            if (a.T > origemDur + 0.5f) break;
            o.Append("{\"e\":\"kill-bloqueada\",\"t\":").Append(N(a.T)).Append(",\"a\":").Append(a.A)
             .Append(",\"v\":").Append(a.B).Append(",\"motivo\":").Append(Txt(a.Texto)).Append("}\n");
        }
        foreach (var m in g.Marcadores)
        {
            if (m.T > origemDur + 0.5f) break;
            // Markers are the only event stream also limited to inside the cuts, with no margin.
            if (!Dentro(m.T, cortes, 0)) continue;
            o.Append("{\"e\":\"marcador\",\"t\":").Append(N(m.T)).Append(",\"i\":").Append(m.A)
             .Append(",\"nome\":").Append(Txt(m.Texto)).Append("}\n");
        }
        var telasU = new SortedSet<int>();
        // Screens within 1 s of any cut are kept, plus the last one more than 1 s before each cut
        // start so the screen at that start is known. The sorted set removes duplicates and keeps
        // the original order.
        for (int i = 0; i < g.Telas.Count; i++) if (Dentro(g.Telas[i].T, cortes, 1f)) telasU.Add(i);
        foreach (var c in cortes)
        {
            int k = UltimoAntes(g.Telas, x => x.T, c[0] - 1f);
            if (k >= 0) telasU.Add(k);
        }
        foreach (var k in telasU)
        {
            var m = g.Telas[k];
            o.Append("{\"e\":\"tela\",\"t\":").Append(N(m.T)).Append(",\"o\":").Append(Txt(m.O))
             .Append(",\"tipo\":").Append(m.Tipo == null ? "null" : Txt(m.Tipo))
             .Append(",\"tarefa\":").Append(m.Tarefa);
            if (m.Largura > 0 && m.Altura > 0) o.Append(",\"w\":").Append(m.Largura).Append(",\"h\":").Append(m.Altura);
            o.Append("}\n");
        }
        foreach (var e in g.Tarefas)
        {
            var ms = e.Value;
            var usados = new SortedSet<int>();
            // Task lists per player follow the same rule as screens: entries near a cut plus the
            // last one before each cut.
            for (int k = 0; k < ms.Count; k++) if (Dentro(ms[k].Key, cortes, 1f)) usados.Add(k);
            foreach (var c in cortes)
            {
                int k = UltimoAntes(ms, kv => kv.Key, c[0] - 1f);
                if (k >= 0) usados.Add(k);
            }
            foreach (var k in usados)
            {
                o.Append("{\"e\":\"tarefas\",\"t\":").Append(N(ms[k].Key)).Append(",\"i\":").Append(e.Key).Append(",\"lista\":[");
                var lista = ms[k].Value;
                for (int i = 0; i < lista.Length; i++)
                {
                    if (i > 0) o.Append(',');
                    // Task type indexes outside `TiposDeTarefa` are written as "?", and the third
                    // value is collapsed to 0 or 1.
                    string tn = lista[i][1] >= 0 && lista[i][1] < g.TiposDeTarefa.Count ? g.TiposDeTarefa[lista[i][1]] : "?";
                    o.Append('[').Append(lista[i][0]).Append(',').Append(Txt(tn)).Append(',').Append(lista[i][2] != 0 ? 1 : 0).Append(']');
                }
                o.Append("]}\n");
            }
        }
        var cursorU = new SortedSet<int>();
        // Cursor samples use the same near-cut plus last-before-cut selection, keyed by their
        // first value.
        for (int i = 0; i < g.Cursor.Count; i++) if (Dentro(g.Cursor[i][0], cortes, 1f)) cursorU.Add(i);
        foreach (var c in cortes)
        {
            int k = UltimoAntes(g.Cursor, x => x[0], c[0] - 1f);
            if (k >= 0) cursorU.Add(k);
        }
        foreach (var k in cursorU)
        {
            var c = g.Cursor[k];
            o.Append("{\"e\":\"cursor\",\"t\":").Append(N(c[0])).Append(",\"x\":").Append(N(c[1])).Append(",\"y\":").Append(N(c[2])).Append("}\n");
        }
        foreach (var p in g.Portas)
        {
            // Door and system snapshots are keyed by time and cut off at the same point as the
            // events.
            if (p.Key > origemDur + 0.5f) break;
            o.Append("{\"e\":\"portas\",\"t\":").Append(N(p.Key)).Append(",\"fechadas\":[")
             .Append(string.Join(",", p.Value)).Append("]}\n");
        }
        foreach (var s in g.Sistemas)
        {
            if (s.Key > origemDur + 0.5f) break;
            o.Append("{\"e\":\"sistemas\",\"t\":").Append(N(s.Key)).Append(",\"ativos\":[");
            for (int i = 0; i < s.Value.Length; i++) { if (i > 0) o.Append(','); o.Append(Txt(s.Value[i])); }
            o.Append("]}\n");
        }
        foreach (var s in g.Sabotagens)
        {
            if (s.T > origemDur + 0.5f) break;
            // Sabotages without an actor or a system name are skipped.
            if (s.A < 0 || string.IsNullOrEmpty(s.Texto)) continue;
            o.Append("{\"e\":\"sabotagem\",\"t\":").Append(N(s.T)).Append(",\"i\":").Append(s.A)
             .Append(",\"sistema\":").Append(Txt(s.Texto));
            if (g.SabotagemComFonte) o.Append(",\"fonte\":\"pedido\"");
            o.Append("}\n");
        }
        foreach (var r in g.EuRecargas)
        {
            if (r[0] > origemDur + 0.5f) break;
            o.Append("{\"e\":\"eu\",\"t\":").Append(N(r[0])).Append(",\"i\":").Append(g.Eu)
             .Append(",\"kill\":").Append(N(r[1])).Append(",\"hab\":").Append(N(r[2])).Append("}\n");
        }
        if (g.Terminou) o.Append("{\"e\":\"fim\",\"t\":").Append(N(origemDur)).Append(",\"porque\":\"trecho de partida completa\"}\n");
        // o resultado da partida só entra quando o trecho cobre o fim dela
        if (g.Resultado != null && !string.IsNullOrEmpty(g.Resultado.Motivo) && origemDur >= g.Duracao - 1f)
        {
            o.Append("{\"e\":\"resultado\",\"t\":").Append(N(origemDur)).Append(",\"motivo\":").Append(Txt(g.Resultado.Motivo))
             .Append(",\"vencedores\":[");
            for (int i = 0; i < g.Resultado.Vencedores.Count; i++) { if (i > 0) o.Append(','); o.Append(g.Resultado.Vencedores[i]); }
            o.Append("],\"eu\":").Append(g.Resultado.Eu ? "true" : "false").Append("}\n");
        }
        // Frames a 10 Hz, só os que caem dentro de algum corte (com 1 s de margem).
        var coluna = new List<KeyValuePair<int, int>>(g.Coluna);
        for (int i = 0; i < g.T.Length; i++)
        {
            float t = g.T[i];
            bool dentro = false;
            // Frames are kept when they lie within 1 s of any cut, which is a wider margin than
            // the camera filter uses.
            foreach (var c in cortes) if (t >= c[0] - 1f && t <= c[1] + 1f) { dentro = true; break; }
            if (!dentro) continue;
            o.Append("{\"t\":").Append(N(t)).Append(",\"q\":[");
            bool prim = true;
            foreach (var r in coluna)
            {
                byte f = g.F[i, r.Value];
                if (f == Gravacao.AUSENTE) continue;                            // sem corpo no frame
                if (!prim) o.Append(',');
                prim = false;
                // Coordinates are scaled by 100 and rounded to integers, so 1.234 is written as
                // 123.
                o.Append('[').Append(r.Key).Append(',')
                 .Append(((int)Math.Round(g.X[i, r.Value] * 100f)).ToString(CI)).Append(',')
                 .Append(((int)Math.Round(g.Y[i, r.Value] * 100f)).ToString(CI)).Append(',')
                 .Append(f);
                // The fifth value of a player entry is present only when `Alvo` is non-negative.
                if (g.Alvo[i, r.Value] >= 0) o.Append(',').Append(g.Alvo[i, r.Value]);
                o.Append(']');
            }
            o.Append("]}\n");
        }
        byte[] raw = Encoding.UTF8.GetBytes(o.ToString());
        using var mem = new MemoryStream();
        // `leaveOpen` keeps the memory stream usable after the gzip stream is disposed. Disposing
        // it first is what writes the gzip trailer before `ToArray`.
        using (var gz = new System.IO.Compression.GZipStream(mem, System.IO.Compression.CompressionLevel.Optimal, true))
            gz.Write(raw, 0, raw.Length);
        return mem.ToArray();
    }

    // Esconde nomes e/ou chat de um trecho gzipado antes de publicar.
    public static byte[] Anonimizar(byte[] clip, bool esconderNomes, bool esconderChat)
        => Anonimato.Aplicar(clip, esconderNomes, esconderChat, true).Bytes;
    /// <summary>
    /// Same as the three-argument form, except the caller chooses whether the recording's author
    /// keeps their name; the three-argument form passes true.
    /// </summary>
    public static byte[] Anonimizar(byte[] clip, bool esconderNomes, bool esconderChat, bool manterAutor)
        => Anonimato.Aplicar(clip, esconderNomes, esconderChat, manterAutor).Bytes;

    /// <summary>
    /// Returns the whole `Anonimizacao`, with its counters and `Resumo`, rather than only the
    /// bytes.
    /// </summary>
    public static Anonimizacao AnonimizarComResumo(byte[] clip, bool esconderNomes, bool esconderChat)
        => Anonimato.Aplicar(clip, esconderNomes, esconderChat, true);
    public static Anonimizacao AnonimizarComResumo(byte[] clip, bool esconderNomes, bool esconderChat, bool manterAutor)
        => Anonimato.Aplicar(clip, esconderNomes, esconderChat, manterAutor);
}
