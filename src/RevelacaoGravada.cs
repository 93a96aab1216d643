using System;
using System.Globalization;

namespace PribeTia;

/// <summary>Quando a revelação começa dentro do clipe gravado: procura o trecho em que todo mundo fica parado antes de sair andando, ou cai pra 3 s antes do 1º evento.</summary>
public static class RevelacaoGravada
{
    /// <summary>Parado de verdade: 4 s seguidos sem sair do lugar (mod v0.5.28).</summary>
    private const float PARADO_MINIMO = 4f;
    /// <summary>Folga antes de o povo sair andando: o pulo cai no fim do parado menos isso.</summary>
    private const float ANTES = 1f;
    /// <summary>Quanto pra frente do começo a gente procura o parado.</summary>
    private const float BUSCA = 45f;
    /// <summary>Janela em que o movimento precisa se sustentar pra contar como saída do parado.</summary>
    private const float JANELA = 1.5f;
    /// <summary>Velocidade (u/s) a partir da qual um jogador conta como andando.</summary>
    private const float VEL_ANDAR = 0.8f;
    /// <summary>Acima desta velocidade (com deslocamento maior que 0,6) é teleporte, não andar.</summary>
    private const float VEL_TELEPORTE = 12f;
    /// <summary>Deslocamento entre dois quadros acima do qual a leitura é descartada.</summary>
    private const float SALTO = 5f;
    /// <summary>Gap mínimo entre quadros pra estimar velocidade e filtrar ruído de quadros muito próximos.</summary>
    private const float PASSO_MIN = 0.08f;
    /// <summary>O maior pulo que se aceita.</summary>
    private const float PULO_MAXIMO = 30f;

    /// <summary>Quando começa a revelação deste clipe (segundos desde o começo dele), e o porquê de não pular.</summary>
    public static float Inicio(Gravacao g, out string porque)
        => Inicio(g, out porque, false);

    /// <summary>`clipeComecaNoComeco` = o arquivo já é o momento: num trecho salvo ou cortado só pula quando isto vale.</summary>
    public static float Inicio(Gravacao g, out string porque, bool clipeComecaNoComeco)
        => Calcular(g, out porque, clipeComecaNoComeco, out _);

    /// <summary>
    /// Returns a time on the same scale as `g.T`, or −1 meaning "don't skip". `porque` is always
    /// set, and any exception becomes −1 with the message.
    /// </summary>
    private static float Calcular(Gravacao g, out string porque, bool clipeComecaNoComeco, out float paradoDe)
    {
        porque = "";
        paradoDe = -1;
        try
        {
            if (g == null || g.T == null || g.X == null || g.Y == null || g.F == null)
            { porque = "gravação sem quadros"; return -1; }
            // A saved excerpt or a clip with cuts is skipped unless the caller states that the
            // file starts at the moment.
            if (g.EhTrecho || g.Cortes.Count > 0)
                if (!clipeComecaNoComeco)
                { porque = "momento salvo (começa onde foi cortado)"; return -1; }
            int N = g.T.Length;
            if (N < 6) { porque = "poucos quadros"; return -1; }
            // Slots are limited to the smallest second dimension of X, Y and F, so indexing can't
            // overrun any of them.
            int m = Math.Min(g.X.GetLength(1), Math.Min(g.Y.GetLength(1), g.F.GetLength(1)));
            float inicio = g.T[0];
            int lim = N;   // até onde dá pra ver o movimento
            // Scans up to 45 + 1.5 + 1 = 47.5 s past the first frame, so Sustentado still has a
            // full window near the 45 s search edge.
            for (int k = 0; k < N; k++) if (g.T[k] > inicio + BUSCA + JANELA + 1f) { lim = k; break; }

            // (1) Quantos estão andando de fato em cada quadro, e quantos estão presentes.
            var anda = new int[lim];
            var presentes = new int[lim];
            // Example: 12 present needs (12+4)/5 = 3 walking; 6 present needs the minimum of 2.
            bool Andando(int k) => anda[k] >= Math.Max(2, (presentes[k] + 4) / 5);   // ao menos ⅕ dos presentes, e no mínimo dois
            // Quem parou de verdade neste quadro: quase ninguém se moveu (mod v0.5.32).
            bool Parado(int k) => anda[k] <= 1;
            bool Sustentado(int k)
            {
                // O movimento precisa durar a janela toda, não ser um quadro solto.
                int n = 0; int ok = 0;
                for (int j = k; j < lim && g.T[j] <= g.T[k] + JANELA; j++) { n++; if (Andando(j)) ok++; }
                // Example: 5 frames in the window need ceil(3.0) = 3 walking.
                return n >= 2 && ok >= Math.Ceiling(n * 0.6);
            }
            int f = 0;
            for (int k = 1; k < lim; k++)
            {
                float dt = g.T[k] - g.T[f];
                // Frames under 0.08 s after the reference copy the previous counts, and `f` stays
                // put, so the gap keeps growing until it's measurable.
                if (dt < PASSO_MIN) { anda[k] = anda[k - 1]; presentes[k] = presentes[k - 1]; continue; }
                int o = 0, p = 0;
                for (int s = 0; s < m; s++)
                {
                    byte fI = g.F[f, s], fA = g.F[k, s];
                    // Slots marked 255 in either frame, or with bit 4 set now, are not counted as
                    // present.
                    if (fI == Gravacao.AUSENTE || fA == Gravacao.AUSENTE || (fA & Gravacao.F_MORTO) != 0) continue;
                    p++;
                    double dx = g.X[k, s] - g.X[f, s], dy = g.Y[k, s] - g.Y[f, s];
                    double d = Math.Sqrt(dx * dx + dy * dy), d2 = d / dt;
                    if (d > SALTO) continue;                      // salto de leitura, não movimento
                    if (d > 0.6 && d2 > VEL_TELEPORTE) continue;  // teleporte (mod v0.5.12)
                    if (d2 >= VEL_ANDAR) o++;
                }
                anda[k] = o; presentes[k] = p; f = k;     // f anda com k: a próxima volta compara com este quadro
            }

            // (2) O parado mais LONGO seguido do povo andando (o mais comprido ganha do 1º que aparece).
            float melhorT = 0; float melhorIni = -1, ini = -1, ultimoNoComeco = -1, ultimoParado = -1;
            int inicioI = 0;
            for (int k = 1; k < lim && g.T[k] <= inicio + BUSCA; k++)
            {
                if (Andando(k) && Sustentado(k))
                {
                    if (ultimoNoComeco < 0) ultimoNoComeco = g.T[k];
                    if (inicioI >= 0)
                    {
                        // The still stretch runs from the frame before stillness began to the
                        // frame before walking. The skip target is 1 s before walking, but never
                        // before the clip start.
                        float t = g.T[k - 1] - g.T[inicioI];
                        if (t >= PARADO_MINIMO && t > melhorT)
                        {
                            melhorT = t; melhorIni = g.T[inicioI]; ultimoParado = g.T[k]; ini = Math.Max(inicio, g.T[k] - ANTES);
                        }
                    }
                    inicioI = -1;
                }
                else if (inicioI < 0 && Parado(k)) inicioI = k - 1;   // no fim do movimento, não NO movimento
            }

            // O 1º evento (falas não contam).
            float ato = float.MaxValue;
            // With no qualifying events `ato` stays at float.MaxValue, which turns off the
            // fallback and the pull-back below.
            foreach (var a in g.Atos) if (a.Tipo != TipoAto.Fala) ato = Math.Min(ato, a.T);
            foreach (var a in g.Dutos) ato = Math.Min(ato, a.T);
            foreach (var a in g.Habilidades) ato = Math.Min(ato, a.T);
            foreach (var a in g.Sabotagens) ato = Math.Min(ato, a.T);
            foreach (var a in g.KillsBloqueadas) ato = Math.Min(ato, a.T);
            foreach (var a in g.TarefasFeitas) ato = Math.Min(ato, a.T);
            foreach (var v in g.Votacoes) ato = Math.Min(ato, v.T);

            if (ini < 0)
            {
                // Sem parado achado: se quase ninguém andou até o 1º evento, o pulo sai 3 s antes dele.
                if (ato - 3f <= inicio + PULO_MAXIMO && (ultimoNoComeco < 0 || ultimoNoComeco >= ato - 0.5f) && ato - 3f - inicio >= PARADO_MINIMO)
                {
                    int nStep = 0, nMove = 0, presMax = 0;
                    for (int k = 1; k < lim && g.T[k] <= ato - 3f; k++)
                    {
                        nStep++;
                        if (anda[k] <= 1) nMove++;
                        presMax = Math.Max(presMax, presentes[k]);
                    }
                    // At least 4 players present at some point, and at least 90% of frames with
                    // one walker or fewer.
                    if (nStep > 0 && presMax >= 4 && nMove >= nStep * 0.9)
                    { porque = "ninguém andou até o 1º evento (" + Seg(ato - inicio) + "); começo 3 s antes dele"; paradoDe = inicio; return ato - 3f; }
                }
                porque = "não achei um trecho parado de " + PARADO_MINIMO.ToString() + " s seguido do povo andando nos primeiros " + BUSCA.ToString() + " s";
                return -1;
            }

            // (3) Só pula se sobra pelo menos 2 s — e nunca mais que PULO_MAXIMO.
            var fim = ini;
            var avisoBuscou = "";
            // Example: ini = 20, ato = 20.5 → fim = 17.5.
            if (ato < fim + 1)   // o parado encostava no 1º evento: volta pra 3 s antes dele
            {
                fim = Math.Max(inicio, ato - 3f);
                avisoBuscou = "; recuei pra 3 s antes do 1º evento (" + Seg(ato - inicio) + ")";
            }
            // The accepted skip is 2 to 30 s from the clip start.
            if (fim - inicio < 2f)
            { porque = "sobrou menos de 2 s pra pular" + avisoBuscou; return -1; }
            if (fim - inicio > PULO_MAXIMO)
            { porque = "o começo achado (" + Seg(fim - inicio) + ") passa de " + PULO_MAXIMO.ToString() + " s — revelação não dura isso; não pulo"; return -1; }
            porque = "parados de " + Seg(melhorIni - inicio) + " a " + Seg(ultimoParado - inicio) + " (" + melhorT.ToString("0.0", CultureInfo.InvariantCulture) + " s), andando em " + Seg(ultimoParado - inicio) + avisoBuscou;
            paradoDe = melhorIni;
            return fim;
        }
        catch (Exception e) { porque = "erro: " + e.Message; return -1; }
    }

    private static string Seg(float s) => s.ToString("0.0", CultureInfo.InvariantCulture) + " s";
}
