using System;
using System.Collections.Generic;

namespace PribeTia;

// Mexer numa borda de um corte, sem Unity: mantém o tamanho mínimo do corte, os limites da origem e
// o teto da soma de todos os cortes.
public static class BordasDoCorte
{
    /// Aplica a borda do corte <paramref name="i"/>, que acabou de ser movida pra <paramref name="t"/>,
    /// mantendo o tamanho mínimo do corte e, quando a soma dos cortes cresceu além dele, o
    /// <paramref name="teto"/>. Devolve a frase a dizer no quadro, ou null se a borda coube como o
    /// clique.
    public static string Definir(List<float[]> cortes, int i, bool entrada, float t,
                                 float[] quadros, List<float[]> origem, bool semTeto,
                                 Func<float, string> relogio)
        => Definir(cortes, i, entrada, t, quadros, origem, semTeto ? float.PositiveInfinity : 180f, relogio);

    /// <summary>
    /// The cap runs last, after the clamp to the source and the minimum length. A NaN or positive
    /// infinite cap skips it, so the edge stays where those two rules left it.
    /// </summary>
    public static string Definir(List<float[]> cortes, int i, bool entrada, float t,
                                 float[] quadros, List<float[]> origem,
                                 float teto, Func<float, string> relogio)
    {
        if (cortes == null || i < 0 || i >= cortes.Count || !float.IsFinite(t)) return null;
        var b = cortes[i];
        float entradaAntes = b[0];
        float terminaAntes = b[1];
        float totalUsado = Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(cortes));
        float tamanho = b[1] - b[0];

        AlcasDoCorte.LimitesNaOrigem(origem, b, out float baixo, out float cima);
        // Infinite limits become a quarter of the float range so that sums like t + tamanho below
        // stay finite.
        if (float.IsInfinity(baixo)) baixo = float.MinValue / 4f;
        if (float.IsInfinity(cima)) cima = float.MaxValue / 4f;
        t = Math.Max(baixo, Math.Min(cima, t));

        string aviso = null;
        const float minimo = 0.5f;
        if (entrada)
        {
            // The 0.0005 s tolerance on these comparisons absorbs float rounding around the other
            // edge.
            if (t >= b[1] - 0.0005f)
            {
                // The start was dragged onto or past the end, so the whole cut moves and keeps its
                // length, at least minimo. Example: cut 10–12 with its start dragged to 13 becomes
                // 13–15, unless cima is lower.
                float novoFim = Math.Min(cima, t + Math.Max(minimo, tamanho));
                novoFim = AlcasDoCorte.Limitar(novoFim, false, Math.Min(t, cima - minimo), baixo, cima, quadros);
                // If cima clipped the end too close, the start moves back so the minimum length
                // holds.
                if (novoFim - t < minimo - 0.0005f) t = AlcasDoCorte.Limitar(novoFim - minimo, true, novoFim, baixo, cima, quadros);
                b[0] = t;
                b[1] = novoFim;
                aviso = "TERMINA foi pra " + relogio(novoFim) + " pra caber depois do começo.";
            }
            else
            {
                if (b[1] - t < minimo - 0.0005f) t = AlcasDoCorte.Limitar(b[1] - minimo, true, b[1], baixo, cima, quadros);
                b[0] = t;
            }
        }
        else
        {
            if (t <= b[0] + 0.0005f)
            {
                // This mirrors the start case: the end was dragged onto or before the start.
                float novoInicio = Math.Max(baixo, t - Math.Max(minimo, tamanho));
                novoInicio = AlcasDoCorte.Limitar(novoInicio, true, Math.Max(t, baixo + minimo), baixo, cima, quadros);
                if (t - novoInicio < minimo - 0.0005f) t = AlcasDoCorte.Limitar(novoInicio + minimo, false, novoInicio, baixo, cima, quadros);
                b[0] = novoInicio;
                b[1] = t;
                aviso = "COMEÇA foi pra " + relogio(novoInicio) + " pra caber antes do fim.";
            }
            else
            {
                if (t - b[0] < minimo - 0.0005f) t = AlcasDoCorte.Limitar(b[0] + minimo, false, b[0], baixo, cima, quadros);
                b[1] = t;
            }
        }

        if (float.IsNaN(teto) || float.IsPositiveInfinity(teto)) return aviso;
        float soma = Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(cortes));
        if (soma <= teto + 0.0005f) return aviso;
        // Só segura o que cresceu: uma soma que já passava do teto e não aumentou fica como está.
        if (soma <= totalUsado + 0.0005f) return aviso;

        var outros = new List<float[]>();
        for (int j = 0; j < cortes.Count; j++)
            if (j != i) outros.Add(cortes[j]);

        // Os outros cortes não deixam lugar pro mínimo deste: a borda que se mexeu volta até caber.
        if (Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(outros)) + minimo > teto + 0.0005f)
        {
            // The edge that did not move stays fixed; only the moved edge is pulled back.
            float fixo = entrada ? b[1] : b[0];
            float limiteMinimo = entrada ? fixo - minimo : fixo + minimo;
            Func<float, float> total = x =>
            {
                var tentativa = new List<float[]>(outros) { entrada ? new[] { x, fixo } : new[] { fixo, x } };
                return Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(tentativa));
            };
            // Even at minimum length the cut goes over the cap, so both edges return to their
            // values from before the call.
            if (total(limiteMinimo) > teto + 0.0005f)
            {
                b[0] = entradaAntes;
                b[1] = terminaAntes;
                return "Um momento vai até " + TextosDoSalvar.Relogio(teto) + " — tire ou encurte outro corte antes.";
            }
            // This bisects between the minimum-length position, which fits, and the dragged
            // position, which does not. Forty halvings go below float resolution.
            float bom = limiteMinimo;
            float ruim = entrada ? b[0] : b[1];
            for (int iter = 0; iter < 40; iter++)
            {
                float meio = (ruim + bom) / 2f;
                if (total(meio) <= teto + 0.0005f) bom = meio; else ruim = meio;
            }
            // The edge is snapped to a frame on the inner side. If snapping leaves the range or
            // breaks the cap, the bisected value is used instead.
            float cole = AlcasDoCorte.NoQuadro(quadros, bom, entrada ? +1 : -1);
            if (entrada ? (cole > limiteMinimo + 0.0005f || cole < bom - 0.0005f)
                        : (cole < limiteMinimo - 0.0005f || cole > bom + 0.0005f) || total(cole) > teto + 0.0005f)
                cole = bom;
            if (entrada) b[0] = cole; else b[1] = cole;
            return "Um momento vai até " + TextosDoSalvar.Relogio(teto)
                 + " — " + (entrada ? "o COMEÇA ficou em " + relogio(b[0]) : "o TERMINA ficou em " + relogio(b[1])) + ".";
        }

        // Há lugar: a borda do outro lado deste corte vem pra dentro até a soma caber.
        float dentroRuim = entrada ? b[0] + minimo : b[1] - minimo;
        // Bisection on the far edge: the lower bound keeps this cut at minimo, and the upper bound
        // is its current position.
        float dentroBom = entrada ? b[1] : b[0];
        for (int iter = 0; iter < 40; iter++)
        {
            float meio = (dentroRuim + dentroBom) / 2f;
            var tentativa = new List<float[]>(outros) { entrada ? new[] { b[0], meio } : new[] { meio, b[1] } };
            if (Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(tentativa)) <= teto + 0.0005f) dentroRuim = meio; else dentroBom = meio;
        }
        // The snap moves inward, toward the moved edge. If the snapped value breaks the minimum
        // length, the unsnapped value is used.
        float dentroEncaixado = AlcasDoCorte.NoQuadro(quadros, dentroRuim, entrada ? -1 : +1);
        if (entrada ? dentroEncaixado < b[0] + minimo - 0.0005f : dentroEncaixado > b[1] - minimo + 0.0005f)
            dentroEncaixado = dentroRuim;
        if (entrada) b[1] = dentroEncaixado; else b[0] = dentroEncaixado;
        return "Um momento vai até " + TextosDoSalvar.Relogio(teto) + " — "
             + (entrada ? "o TERMINA veio pra " + relogio(dentroEncaixado) : "o COMEÇA veio pra " + relogio(dentroEncaixado)) + ".";
    }
}
