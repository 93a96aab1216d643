using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PribeTia;

// Os textos e tempos do salvar, sem Unity: tempo no filme e no clipe, relógios, o título sem os
// nomes e a fala do que mudou nos cortes.
public static class TextosDoSalvar
{
    /// O tempo do filme no clipe: soma só os pedaços da origem pelos quais o filme passa; o que cai
    /// numa falha entre pedaços fica no fim do pedaço anterior. Sem a lista, o próprio tempo.
    public static float NoClipe(List<float[]> origem, float t)
    {
        // With no source list, clip time equals film time, and negative values become 0.
        if (origem == null || origem.Count == 0) return Math.Max(0f, t);
        float corrido = 0f;
        foreach (float[] p in origem)
        {
            // The pieces are read in list order, as ascending ranges. Example: [[10,20],[30,40]]
            // maps t=35 to 10+5=15, and maps t=25 (in the gap) to 10.
            if (t < p[0]) return corrido;
            if (t <= p[1]) return corrido + (t - p[0]);
            corrido += p[1] - p[0];
        }
        return corrido;
    }
    /// O inverso: o tempo do clipe no filme. O que passa do fim fica no fim do último pedaço.
    public static float DoClipe(List<float[]> origem, float clipe)
    {
        if (origem == null || origem.Count == 0) return clipe;
        float corrido = 0f;
        foreach (float[] p in origem)
        {
            float duracao = p[1] - p[0];
            // Example: with the same pieces, clip 15 maps to 30+5=35. A negative clip time maps to
            // the first piece's start.
            if (clipe <= corrido + duracao) return p[0] + Math.Max(0f, clipe - corrido);
            corrido += duracao;
        }
        return origem[origem.Count - 1][1];
    }

    public static string Relogio(float s) => Gravacao.Relogio(s);
    public static string RelogioDecimo(float s)
    {
        // This rounds to tenths before splitting, so 59.96 s reads "1:00,0" rather than carrying
        // 10 tenths.
        int decimos = (int)Math.Round(Math.Max(0f, s) * 10f, MidpointRounding.AwayFromZero);
        int min = decimos / 600;
        int seg = (decimos % 600) / 10;
        int dec = decimos % 10;
        return min.ToString(CultureInfo.InvariantCulture) + ":" + seg.ToString("00", CultureInfo.InvariantCulture)
            + "," + dec.ToString(CultureInfo.InvariantCulture);
    }

    /// O título desta partida com os nomes trocados pela versão sem nomes — null quando o título não
    /// traz os nomes, e o salvar guarda o que já tinha. Um " (n)" no fim é mantido.
    public static string SemNicks(string titulo, string comNicks, string semNicks)
    {
        if (string.IsNullOrEmpty(titulo) || string.IsNullOrEmpty(comNicks) || string.IsNullOrEmpty(semNicks)) return null;
        string sufixo = "";
        // A trailing " (n)" is taken off before comparing and put back on the result.
        var m = Regex.Match(titulo, @" \(\d+\)$");
        string miolo = titulo;
        if (m.Success) { sufixo = m.Value; miolo = titulo.Substring(0, m.Index); }
        if (miolo == comNicks) return Cortar(semNicks + sufixo, 60);
        const string travessao = " — ";
        // Only the name after " — " is replaced; the prefix and the separator stay.
        if (miolo.EndsWith(travessao + comNicks, StringComparison.Ordinal))
            return Cortar(miolo.Substring(0, miolo.Length - comNicks.Length) + semNicks + sufixo, 60);
        return null;
    }

    public static string Cortar(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Length <= max) return s;
        int cortar = max;
        // Cortar no meio de um par substituto (emoji) deixaria um caractere solto.
        if (char.IsHighSurrogate(s[cortar - 1])) cortar--;
        return s.Substring(0, cortar).TrimEnd();
    }

    /// Segundos pra fala: inteiros a partir de quase um segundo, com uma casa abaixo disso.
    private static string Segundos(float d)
    {
        d = Math.Abs(d);
        // The 0.95 threshold makes 0.96 read "1 s" and not "1,0 s". Below it, pt-BR gives a
        // decimal comma.
        return (d >= 0.95f
            ? ((int)Math.Round(d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture)
            : d.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"))) + " s";
    }

    /// A diferença entre o que cortava e o que corta, falada: quanto saiu ou entrou no começo e no
    /// fim, e se o meio mudou. Vazio quando não há como comparar ou nada mudou.
    public static string OQueMudou(List<float[]> antes, List<float[]> agora)
    {
        List<float[]> a = Trecho.NormalizarCortes(antes ?? new List<float[]>());
        List<float[]> d = Trecho.NormalizarCortes(agora ?? new List<float[]>());
        if (a.Count == 0 || d.Count == 0) return "";
        var frases = new List<KeyValuePair<string, string>>();
        // Positive means the first cut now starts later, so time was taken off the start. Example:
        // start 5 → 6.5 reads "tirou 1,5 s do começo".
        float todoVoou = d[0][0] - a[0][0];
        float todoNoFim = a[a.Count - 1][1] - d[d.Count - 1][1];
        if (todoVoou > 0.05f) frases.Add(new KeyValuePair<string, string>("tirou", Segundos(todoVoou) + " do começo"));
        else if (todoVoou < -0.05f) frases.Add(new KeyValuePair<string, string>("pôs", Segundos(todoVoou) + " no começo"));
        if (todoNoFim > 0.05f) frases.Add(new KeyValuePair<string, string>("tirou", Segundos(todoNoFim) + " do fim"));
        else if (todoNoFim < -0.05f) frases.Add(new KeyValuePair<string, string>("pôs", Segundos(todoNoFim) + " no fim"));
        // The middle counts as changed when the change in total length differs from what the two
        // ends explain by more than 0.1 s, or when the number of cuts changed.
        if (Math.Abs(Trecho.DuracaoDosCortes(a) - Trecho.DuracaoDosCortes(d) - todoVoou - todoNoFim) > 0.1f
            || a.Count != d.Count)
            frases.Add(new KeyValuePair<string, string>("mudou", "o meio"));
        if (frases.Count == 0) return "";
        // O verbo igual ao da frase anterior não se repete: "tirou 1 s do começo e 0,5 s do fim".
        var partes = new List<string>();
        for (int i = 0; i < frases.Count; i++)
            partes.Add(i > 0 && frases[i].Key == frases[i - 1].Key
                ? frases[i].Value : frases[i].Key + " " + frases[i].Value);
        if (partes.Count == 1) return partes[0];
        return string.Join(", ", partes.GetRange(0, partes.Count - 1)) + " e " + partes[partes.Count - 1];
    }
}
