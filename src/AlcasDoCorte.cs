using System;
using System.Collections.Generic;

namespace PribeTia
{
    /// <summary>
    /// As alças (entrada e saída) dos cortes na linha do tempo: prender no quadro
    /// da grade, num evento perto (ímã), entre os limites e sob o teto da duração
    /// total dos cortes.
    /// </summary>
    public static class AlcasDoCorte
    {
        /// <summary>
        /// Distância em pixels em que o ímã prende a alça num evento.
        /// </summary>
        public const float IMA_PX = 8f;

        /// <summary>
        /// Distância mínima, em segundos, entre a entrada e a saída de um corte.
        /// </summary>
        public const float MINIMO = 0.5f;

        /// <summary>
        /// Índice do quadro da grade mais próximo do tempo, ou -1 sem grade. Um
        /// quadro a menos de meio milésimo vale sempre; fora disso
        /// <paramref name="lado"/> negativo pega o quadro de trás, positivo o da
        /// frente, e zero o mais perto (no empate, o de trás).
        /// </summary>
        public static int IndiceDoQuadro(float[] quadros, float t, int lado)
        {
            // No grid or a NaN time gives -1, and NoQuadro then keeps the raw time.
            if (quadros == null || quadros.Length == 0 || float.IsNaN(t)) return -1;
            int n = quadros.Length;
            // Lower-bound binary search that needs the frame times ascending. lo ends at the first
            // frame at or after t, or at n past the last frame.
            int lo = 0, hi = n;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (quadros[mid] < t) lo = mid + 1; else hi = mid;
            }
            int i = lo;
            int pred = lo - 1;
            // Only the frame at or after t gets the half-millisecond tolerance, and then it wins
            // whatever lado asks.
            if (i < n && Math.Abs(quadros[i] - t) < 0.0005f) return i;
            // Before the first frame there is none behind, so the first one is returned.
            if (lado < 0) return pred < 0 ? 0 : pred;
            if (lado > 0) return i >= n ? n - 1 : i;
            if (pred < 0) return i;
            if (i >= n) return pred;
            // Ties go to the earlier frame. With frames 0.0333 and 0.0667 and t = 0.04, the gaps
            // are 0.0067 and 0.0267, so 0.0333 is chosen.
            return t - quadros[pred] <= quadros[i] - t ? pred : i;
        }

        /// <summary>
        /// O tempo do quadro escolhido por <see cref="IndiceDoQuadro"/>, ou o próprio
        /// tempo sem grade.
        /// </summary>
        public static float NoQuadro(float[] quadros, float t, int lado)
        {
            int i = IndiceDoQuadro(quadros, t, lado);
            return i < 0 ? t : quadros[i];
        }

        /// <summary>
        /// O quadro de <paramref name="passos"/> quadros a partir do de
        /// <paramref name="t"/> (negativo volta, positivo vai), preso nas pontas da
        /// grade. Fora da grade, o primeiro passo é o quadro vizinho na direção pedida.
        /// </summary>
        public static float QuadroVizinho(float[] quadros, float t, int passos)
        {
            if (quadros == null || quadros.Length == 0 || passos == 0) return t;
            int at = IndiceDoQuadro(quadros, t, 0);
            // Off the grid, moving to the neighbouring frame in the asked direction uses up one
            // step. With frames 0, 0.1, 0.2 and t = 0.15, +1 lands on 0.2 and -2 lands on 0.0.
            if (Math.Abs(quadros[at] - t) >= 0.0005f)
            {
                at = IndiceDoQuadro(quadros, t, passos > 0 ? 1 : -1);
                passos -= passos > 0 ? 1 : -1;
            }
            at = Math.Max(0, Math.Min(quadros.Length - 1, at + passos));
            return quadros[at];
        }

        /// <summary>
        /// A que distância o quadro mais perto dessa marca está (pra saber se ela já está na grade).
        /// </summary>
        public static float DistanciaDaGrade(float[] quadros, float t)
        {
            int i = IndiceDoQuadro(quadros, t, 0);
            // Without a grid the distance is 0, so any time counts as already on the grid.
            return i < 0 ? 0f : Math.Abs(quadros[i] - t);
        }

        /// <summary>
        /// Os tempos que puxam o ímã do corte: mortes, reuniões, ejeções, sabotagens,
        /// sistemas que entram, dutos e marcadores, em ordem e sem repetidos (a menos
        /// de um milésimo).
        /// </summary>
        public static List<float> EventosDoIma(Gravacao g)
        {
            var todos = new List<float>();
            if (g == null) return todos;
            foreach (Ato a in g.Atos)
            {
                if (a == null || !float.IsFinite(a.T)) continue;
                if (a.Tipo == TipoAto.Morte || a.Tipo == TipoAto.ReuniaoOn || a.Tipo == TipoAto.ReuniaoOff ||
                    a.Tipo == TipoAto.Ejetado)
                    todos.Add(a.T);
            }
            foreach (Ato s in g.Sabotagens)
            {
                if (s != null && float.IsFinite(s.T)) todos.Add(s.T);
            }
            // A system adds its time only when it becomes active. While it stays in consecutive
            // entries, in the order g.Sistemas yields them, it is not added again.
            var acesos = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in g.Sistemas)
            {
                if (!float.IsFinite(kv.Key)) continue;
                // A null entry means no system is active, which also empties the active set.
                string[] agora = kv.Value ?? new string[0];
                foreach (string nome in agora)
                {
                    if (!string.IsNullOrEmpty(nome) && acesos.Add(nome)) todos.Add(kv.Key);
                }
                // Systems missing from this entry are dropped, so one that comes back later adds
                // its time again.
                acesos.RemoveWhere(x => Array.IndexOf(agora, x) < 0);
            }
            foreach (Ato d in g.Dutos)
            {
                if (d != null && float.IsFinite(d.T)) todos.Add(d.T);
            }
            foreach (Ato m in g.Marcadores)
            {
                if (m != null && float.IsFinite(m.T)) todos.Add(m.T);
            }
            todos.Sort();
            var unicos = new List<float>(todos.Count);
            foreach (float t in todos)
            {
                // Each time is compared with the last kept one, not the previous one. 10.0000,
                // 10.0004 and 10.0012 keep 10.0000 and 10.0012.
                if (unicos.Count == 0 || t - unicos[unicos.Count - 1] >= 0.001f) unicos.Add(t);
            }
            return unicos;
        }

        /// <summary>
        /// Onde o ponteiro do mouse soltou um pegador do corte: por padrão o quadro
        /// mais perto do tempo cru; com o ímã ligado e um evento dentro de
        /// <see cref="IMA_PX"/> pixels, o quadro do evento (a alça de entrada cai no
        /// de trás, a de saída no da frente).
        /// <paramref name="evento"/> sai com o tempo do evento preso (ou -1 sem ímã).
        /// </summary>
        public static float Prender(float tBruto, bool entrada, float[] quadros, List<float> eventos,
            Func<float, float> xDoTempo, float xMouse, bool ima, out float evento)
        {
            evento = -1f;
            if (ima && EventoPerto(eventos, xDoTempo, xMouse, IMA_PX, out float ev))
            {
                evento = ev;
                // The in handle goes to the frame at or before the event and the out handle to the
                // frame at or after it, so the event frame falls inside the cut.
                return NoQuadro(quadros, ev, entrada ? -1 : 1);
            }
            return NoQuadro(quadros, tBruto, 0);
        }

        /// <summary>
        /// Prende a alça na sua faixa: a entrada entre <paramref name="min"/> e meio
        /// segundo antes da outra alça, a saída entre meio segundo depois dela e
        /// <paramref name="max"/>. Com grade, pousa num quadro dentro da faixa; se
        /// nenhum cabe, fica no tempo preso.
        /// </summary>
        public static float Limitar(float t, bool entrada, float outra, float min, float max, float[] quadros)
        {
            // The allowed range is [bord, lim]. For the in handle it runs from min to half a
            // second before the other handle; for the out handle, from half a second after it to
            // max.
            float lim = entrada ? outra - 0.5f : max;
            float bord = entrada ? min : outra + 0.5f;
            if (lim < bord)
            {
                // With an empty range the half-second gap wins over min or max. For the in handle
                // with the other at 3 and min 2.8, lim 2.5 < bord 2.8, so 2.5 is returned, below
                // min.
                if (!entrada) return Math.Max(bord, lim);
                return Math.Min(bord, lim);
            }
            float alvo = Math.Max(bord, Math.Min(lim, t));
            if (quadros == null || quadros.Length == 0) return alvo;
            float q = NoQuadro(quadros, alvo, 0);
            // A nearest frame outside the range is replaced by the first frame inside it from that
            // side. The 0.0005 matches the on-frame tolerance of IndiceDoQuadro.
            if (q < bord - 0.0005f) q = NoQuadro(quadros, bord, 1);
            if (q > lim + 0.0005f) q = NoQuadro(quadros, lim, -1);
            // When no frame fits, as with a range narrower than the frame spacing, the clamped
            // time stays off the grid.
            if (q < bord - 0.0005f || q > lim + 0.0005f) return alvo;
            return q;
        }

        /// <summary>
        /// Segura a alça do corte <paramref name="i"/> pra que a duração somada dos
        /// cortes (a união) não passe de <paramref name="maximo"/>. Encolher o corte
        /// sempre passa; crescendo, a alça para onde a união encosta no teto.
        /// </summary>
        public static float PrenderNoTeto(List<float[]> cortes, int i, bool entrada, float t, float maximo)
        {
            // An index outside the list leaves the handle where the pointer put it.
            if (cortes == null || i < 0 || i >= cortes.Count) return t;
            float[] c = cortes[i];
            float tampa = entrada ? c[0] : c[1];
            // The handle moves inward or stays put, so the cut does not grow and the move always
            // passes.
            bool encostada = entrada ? t >= tampa : t <= tampa;
            if (encostada) return t;
            var outros = new List<float[]>(cortes.Count);
            for (int k = 0; k < cortes.Count; k++) if (k != i) outros.Add(cortes[k]);
            // Cuts may overlap, so the cap is checked on the union with this cut at its new
            // position, not on a sum of lengths.
            if (Uniao(outros, entrada ? t : c[0], entrada ? c[1] : t) <= maximo + 0.0005f) return t;
            // Se até o corte como está já passa do teto, a alça fica na sua marca.
            if (Uniao(outros, c[0], c[1]) > maximo + 0.0005f) return tampa;
            // Bisection between the current handle, which fits the cap, and t, which does not.
            // baixo always fits and is returned; 40 halvings shrink the gap far below a frame.
            float baixo = tampa, alto = t;
            for (int k = 0; k < 40; k++)
            {
                float mid = (baixo + alto) / 2f;
                bool ok = Uniao(outros, entrada ? mid : c[0], entrada ? c[1] : mid) <= maximo + 0.0005f;
                if (ok) baixo = mid; else alto = mid;
            }
            return baixo;
        }

        private static float Uniao(List<float[]> outros, float a, float b)
        {
            var lista = new List<float[]>(outros.Count + 1);
            // Each pair is copied, so normalizing the list leaves the caller's cut arrays as they
            // were.
            foreach (var o in outros) lista.Add(new[] { o[0], o[1] });
            lista.Add(new[] { a, b });
            return Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(lista));
        }

        /// <summary>
        /// Os limites do trecho de origem mais perto do meio do corte (o que contém o
        /// meio, ou o de menor distância). Sem origem, sem limite.
        /// </summary>
        public static void LimitesNaOrigem(List<float[]> origem, float[] c, out float min, out float max)
        {
            min = float.NegativeInfinity;
            max = float.PositiveInfinity;
            if (origem == null || origem.Count == 0 || c == null) return;
            float meio = (c[0] + c[1]) / 2f;
            float melhorD = float.MaxValue;
            foreach (float[] b in origem)
            {
                // Distance is zero inside the block, otherwise to its nearest edge. Blocks [0,10]
                // and [20,30] with midpoint 16 give 6 and 4, so [20,30] wins. On ties the earlier
                // block stays.
                float d = meio < b[0] ? b[0] - meio : (meio > b[1] ? meio - b[1] : 0f);
                if (d < melhorD) { melhorD = d; min = b[0]; max = b[1]; }
            }
        }

        /// <summary>
        /// Finds the event whose screen x is closest to the mouse within px pixels. evento stays -1
        /// when none is.
        /// </summary>
        public static bool EventoPerto(List<float> eventos, Func<float, float> xDoTempo, float xMouse,
            float px, out float evento)
        {
            evento = -1f;
            if (eventos == null || xDoTempo == null || !float.IsFinite(xMouse)) return false;
            // The extra 0.0001 lets an event exactly px away still pass the strict comparison.
            float melhorD = px + 0.0001f;
            bool achou = false;
            foreach (float e in eventos)
            {
                float x = xDoTempo(e);
                // A negative x is skipped, so xDoTempo can return one for a time it cannot place.
                if (x < 0f) continue;
                float d = Math.Abs(x - xMouse);
                if (d < melhorD) { melhorD = d; evento = e; achou = true; }
            }
            return achou;
        }
    }

    /// <summary>
    /// A trava do arrasto da linha do tempo do corte, e o preço de cada passo.
    ///
    /// Cada passo do arrasto é um rescan que cresce com a gravação, e passos
    /// empilhados travam, sobretudo no celular. Por isso um passo só anda quando o
    /// alvo mudou uns <see cref="DIFERENCA_MINIMA"/> segundos e depois de uma pausa
    /// proporcional ao que o passo anterior custou (<see cref="Espera"/>).
    /// </summary>
    public sealed class ArrastoDaLinha
    {
        /// <summary>
        /// Deslocamento antes do arrasto virar arrasto (5 pixels no monitor).
        /// </summary>
        public const float LIMIAR_PX_PC = 5f;
        /// <summary>
        /// Diferença mínima pra virar um passo: o tempo atual contra o da posição
        /// nova. Abaixo disso o passo é pulado.
        /// </summary>
        public const float DIFERENCA_MINIMA = 0.1f;
        /// <summary>
        /// A menor pausa entre dois passos.
        /// </summary>
        public const double ESPERA_MINIMA_MS = 50;
        /// <summary>
        /// A maior pausa entre dois passos.
        /// </summary>
        public const double ESPERA_MAXIMA_MS = 250;
        /// <summary>
        /// Quantas vezes o custo de um passo vira pausa.
        /// </summary>
        public const double FATOR_DO_CUSTO = 4;
        /// <summary>
        /// Quanto tempo o arrasto fica guardado depois do último pulso.
        /// </summary>
        public const double ESQUECIDO_MS = 1500;

        /// <summary>
        /// Se o arrasto está vivo agora.
        /// </summary>
        public bool Ativo { get; private set; }
        /// <summary>
        /// Se a linha tocava ANTES de pôr a mão nela (pra retomar ao soltar).
        /// </summary>
        public bool TocavaAntes { get; private set; }
        /// <summary>
        /// De que tempo o arrasto partiu.
        /// </summary>
        public float TDeOnde { get; private set; }
        /// <summary>
        /// Quantos passos realmente rodaram nesse arrasto.
        /// </summary>
        public int Passos { get { return _custos.Count; } }
        /// <summary>
        /// Quantas reuniões distintas caíram no alvo de um passo.
        /// </summary>
        public int AdiadosPorReuniao { get { return _reunioes.Count; } }
        /// <summary>
        /// Quantas vezes pediram passo ao arrasto.
        /// </summary>
        public int Pedidos { get; private set; }
        /// <summary>
        /// O instante a partir do qual o próximo passo pode rodar.
        /// </summary>
        public double ProximoPermitidoMs { get { return _prox; } }
        /// <summary>
        /// Quando o arrasto começou.
        /// </summary>
        public double ComecouMs { get { return _comecou; } }

        /// <summary>
        /// Se o deslocamento já é um arrasto e não o tremor do clique (puro,
        /// testável): no modo dedo vale a tolerância do dedo, nunca abaixo de 5.
        /// </summary>
        public static bool PassouDoLimiar(float deslocamentoPx, bool dedo, float tolDedoPx)
        {
            // Finger tolerance only widens the threshold, never below 5 pixels.
            float lim = dedo ? Math.Max(LIMIAR_PX_PC, tolDedoPx) : LIMIAR_PX_PC;
            return Math.Abs(deslocamentoPx) >= lim;
        }

        /// <summary>
        /// A pausa em milissegundos depois de um passo que custou isso (puro, testável).
        /// </summary>
        public static double Espera(double custoMs)
        {
            // A NaN, infinite or negative cost gets the minimum pause.
            if (double.IsNaN(custoMs) || double.IsInfinity(custoMs) || custoMs < 0) return ESPERA_MINIMA_MS;
            // Four times the cost, clamped to 50..250 ms. 5 ms gives 50, 20 ms gives 80 and 100 ms
            // gives 250.
            double espera = FATOR_DO_CUSTO * custoMs;
            if (espera < ESPERA_MINIMA_MS) return ESPERA_MINIMA_MS;
            if (espera > ESPERA_MAXIMA_MS) return ESPERA_MAXIMA_MS;
            return espera;
        }

        /// <summary>
        /// Começa um arrasto da linha do tempo.
        /// </summary>
        public void Comecar(bool tocava, float tAgora, double agoraMs)
        {
            Ativo = true;
            TocavaAntes = tocava;
            TDeOnde = tAgora;
            Pedidos = 0;
            _custos.Clear();
            _reunioes.Clear();
            // _prox starts at the drag start, so the first step may run at once.
            _prox = agoraMs;
            _ultimoPedido = agoraMs;
            _comecou = agoraMs;
        }

        /// <summary>
        /// Se o passo anda: só depois da pausa e pulando o alvo que cai onde já se
        /// está. Todo pulso conta como pedido e renova o carimbo do último pedido.
        /// </summary>
        public bool DevePassar(float alvo, float tAtual, double agoraMs)
        {
            if (!Ativo) return false;
            // This is counted before any rejection, so pulses that do not step still keep the drag
            // from being forgotten.
            _ultimoPedido = agoraMs;
            Pedidos++;
            if (float.IsNaN(alvo) || float.IsInfinity(alvo)) return false;
            // 0.0999 sits just under DIFERENCA_MINIMA, so a move of exactly 0.1 s is not lost to
            // float rounding.
            if (Math.Abs(alvo - tAtual) < 0.0999f) return false;
            return agoraMs >= _prox;
        }

        /// <summary>
        /// Anota que um passo rodou: o custo entra nas contas e marca a pausa até o
        /// próximo passo.
        /// </summary>
        public void Passou(double fimMs, double custoMs, float? reuniaoNoAlvo)
        {
            if (!Ativo) return;
            _custos.Add(custoMs);
            // The pause counts from the end of the step, not its start.
            _prox = fimMs + Espera(custoMs);
            // Without this, a step longer than ESQUECIDO_MS would make the drag look forgotten as
            // soon as it ends.
            if (fimMs > _ultimoPedido) _ultimoPedido = fimMs;
            // A set of times, so a meeting hit by several steps counts once.
            if (reuniaoNoAlvo != null) _reunioes.Add(reuniaoNoAlvo.Value);
        }

        /// <summary>
        /// Se os pulsos pararam faz mais de <see cref="ESQUECIDO_MS"/>.
        /// </summary>
        public bool Esquecido(double agoraMs)
        {
            return Ativo && agoraMs - _ultimoPedido > ESQUECIDO_MS;
        }

        /// <summary>
        /// Um percentil dos custos dos passos (testável, pra tela de diagnóstico):
        /// ordena uma cópia e escolhe, q em 0..1.
        /// </summary>
        public double Percentil(double q)
        {
            int n = _custos.Count;
            if (n == 0) return 0;
            var ordenados = new List<double>(_custos);
            ordenados.Sort();
            // Nearest rank without interpolation. With 10 costs, q = 0.5 picks index 5 and q =
            // 0.95 picks index 9, the maximum. The clamp keeps any q in range.
            int at = (int)(n * q);
            return ordenados[Math.Min(n - 1, Math.Max(0, at))];
        }

        /// <summary>
        /// O maior custo de um passo nesse arrasto.
        /// </summary>
        public double Maximo()
        {
            double m = 0;
            foreach (double c in _custos) if (c > m) m = c;
            return m;
        }

        private static string Ms(double v)
        {
            return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resumo de uma linha (log e aviso).
        /// </summary>
        public string Resumo()
        {
            return Passos + " passo" + (Passos == 1 ? "" : "s") + ", p50 " + Ms(Percentil(0.5)) +
                " / p95 " + Ms(Percentil(0.95)) + " / máx " + Ms(Maximo()) + " ms, " +
                AdiadosPorReuniao + " adiado" + (AdiadosPorReuniao == 1 ? "" : "s") + " por reunião";
        }

        /// <summary>
        /// Solta o arrasto. Devolve se ele estava mesmo vivo.
        /// </summary>
        public bool Terminar()
        {
            // Only clears Ativo, so costs and counts stay for Resumo after release. Esquecer
            // clears them.
            bool era = Ativo;
            Ativo = false;
            return era;
        }

        /// <summary>
        /// Esquece tudo de vez.
        /// </summary>
        public void Esquecer()
        {
            Ativo = false;
            TocavaAntes = false;
            Pedidos = 0;
            _custos.Clear();
            _reunioes.Clear();
            _prox = _ultimoPedido = _comecou = 0;
        }

        private double _prox;
        private double _ultimoPedido;
        private double _comecou;
        private readonly List<double> _custos = new List<double>();
        private readonly HashSet<float> _reunioes = new HashSet<float>();
    }
}
