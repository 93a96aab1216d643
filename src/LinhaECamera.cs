using System;
using System.Collections.Generic;

namespace PribeTia;

// As contas da câmera e da linha do tempo, sem Unity: funções puras, pra testar sem abrir o jogo.
public static class LinhaECamera
{
    /// Fatores de um passo de zoom: aproximar e afastar.
    public const float APROXIMAR = 0.8f;
    public const float AFASTAR = 1.25f;
    public const float SEGURAR_ANTES = 0.35f;
    /// O maior intervalo de tempo que um quadro conta no zoom segurado.
    public const float PASSO_MAXIMO = 0.1f;
    /// Quantas amostras, mais ou menos, a caixa do mapa lê da gravação.
    public const int AMOSTRAS_DA_CAIXA = 60000;
    /// Fração das amostras tirada de cada ponta antes de medir a caixa.
    public const double CORTE_DAS_PONTAS = 0.005;
    public const float FOLGA_DO_FOCO = 0.15f;

    /// O zoom pedido vezes o fator, preso entre o mínimo e o máximo. Alvo inválido vale o mínimo;
    /// fator inválido não muda o alvo.
    public static float Aplicar(float alvo, float fator, float min, float max)
    {
        if (!float.IsFinite(alvo)) alvo = min;
        // !(fator > 0f) also rejects NaN.
        if (!float.IsFinite(fator) || !(fator > 0f)) return Math.Clamp(alvo, min, max);
        return Math.Clamp(alvo * fator, min, max);
    }

    /// O fator de um quadro com o zoom segurado: dobra (ou cai à metade) por segundo.
    public static float FatorSegurando(int dir, float dt)
    {
        // Each frame's dt is capped so a stalled frame can't jump the zoom. At most 2^0.1 ≈ 1.07
        // per frame.
        if (!(dt > 0f) || !float.IsFinite(dt)) return 1f;
        if (dt > PASSO_MAXIMO) dt = PASSO_MAXIMO;
        // A dir of 0 counts as zooming in.
        return (float)Math.Pow(2d, (dir < 0 ? -1d : 1d) * dt);
    }

    /// Se ainda há pra onde o zoom andar naquela direção.
    public static bool PodeAndar(float alvo, int dir, float min, float max)
    {
        // A non-finite target always allows a move; Aplicar then resets it to the minimum.
        if (!float.IsFinite(alvo)) return true;
        if (dir >= 0) return alvo < max - 0.001f;
        return alvo > min + 0.001f;
    }

    /// A caixa onde os jogadores andaram na gravação, sem as pontas extremas.
    public static bool CaixaDoMapa(Gravacao g, out float x0, out float y0, out float x1, out float y1)
    {
        x0 = y0 = x1 = y1 = 0f;
        if (g == null || g.X == null || g.Y == null || g.F == null || g.T == null) return false;
        // Only indexes present in every array are read.
        int quadros = Math.Min(g.T.Length, Math.Min(g.X.GetLength(0), g.F.GetLength(0)));
        int jogadores = Math.Min(g.X.GetLength(1), Math.Min(g.Y.GetLength(1), g.F.GetLength(1)));
        if (quadros <= 0 || jogadores <= 0) return false;
        long total = (long)quadros * jogadores;
        // Frames are strided so about AMOSTRAS_DA_CAIXA points are read. Example: 120000 frames ×
        // 10 players gives stride 20, so 6000 frames are read.
        int passo = (int)Math.Max(1L, total / AMOSTRAS_DA_CAIXA);
        var xs = new List<float>(Math.Min(AMOSTRAS_DA_CAIXA + jogadores, (int)Math.Min(int.MaxValue, total)));
        var ys = new List<float>(xs.Capacity);
        for (int q = 0; q < quadros; q += passo)
        {
            for (int j = 0; j < jogadores; j++)
            {
                // Entries with F equal to 255 are skipped.
                if (g.F[q, j] == Gravacao.AUSENTE) continue;
                float x = g.X[q, j];
                float y = g.Y[q, j];
                if (float.IsFinite(x) && float.IsFinite(y))
                {
                    xs.Add(x);
                    ys.Add(y);
                }
            }
        }
        if (xs.Count == 0) return false;
        // x and y are sorted separately, so the extremes are trimmed per axis.
        xs.Sort();
        ys.Sort();
        int n = xs.Count;
        // Example: n=60000 drops 300 values from each end. With fewer than 200 values, nothing is
        // dropped.
        int de = (int)Math.Floor(n * CORTE_DAS_PONTAS);
        int ate = n - 1 - de;
        if (ate < de) { de = 0; ate = n - 1; }
        x0 = xs[de];
        x1 = xs[ate];
        y0 = ys[de];
        y1 = ys[ate];
        return true;
    }

    /// O zoom (meia altura do quadro) que faz caber a caixa com a folga, dado o aspecto da tela.
    public static float ZoomQueEncaixa(float largura, float altura, float aspecto, float folga, float min, float max)
    {
        if (!(aspecto > 0.1f) || !float.IsFinite(aspecto)) aspecto = 16f / 9f;
        if (!float.IsFinite(largura) || largura < 0f) largura = 0f;
        if (!float.IsFinite(altura) || altura < 0f) altura = 0f;
        if (!float.IsFinite(folga) || folga < 0f) folga = 0f;
        float pelaAltura = altura / 2f + folga;
        // Zoom is half of the visible height, so the width need is divided by the aspect. Example:
        // a 40×10 box with folga 2 and aspect 2 gives max(7, 11) = 11.
        float pelaLargura = (largura / 2f + folga) / aspecto;
        return Math.Clamp(Math.Max(pelaAltura, pelaLargura), min, max);
    }

    /// O maior zoom da linha do tempo: uma janela de uns 4 s, entre 1x e 64x.
    public static float ZoomMaximoDaLinha(float duracao) => Math.Clamp(duracao / 4f, 1f, 64f);

    public static float DuracaoDaJanela(float duracao, float zoom) => Math.Max(0.5f, duracao / Math.Max(1f, zoom));

    /// O zoom e o início da janela da linha do tempo pra mostrar o trecho de <paramref name="c0"/> a
    /// <paramref name="c1"/> ocupando uns 70% dela, centrado.
    public static void JanelaQueMostra(float duracao, float c0, float c1, out float zoom, out float janIni)
    {
        zoom = 1f;
        janIni = 0f;
        if (!float.IsFinite(duracao) || duracao <= 0.5f) return;
        if (!float.IsFinite(c0)) c0 = 0f;
        if (!float.IsFinite(c1)) c1 = c0;
        if (c1 < c0)
        {
            float troca = c0;
            c0 = c1;
            c1 = troca;
        }
        c0 = Math.Clamp(c0, 0f, duracao);
        c1 = Math.Clamp(c1, 0f, duracao);
        // Dividing by 0.7 makes the span fill 70% of the window. Example: duration 100 with span
        // 40–47 gives a 10 s window, zoom 10 and start 38.5.
        float janela = Math.Max(0.1f, c1 - c0) / 0.7f;
        zoom = Math.Clamp(duracao / janela, 1f, ZoomMaximoDaLinha(duracao));
        if (zoom <= 1.001f)
        {
            zoom = 1f;
            janIni = 0f;
            return;
        }
        float mostra = DuracaoDaJanela(duracao, zoom);
        // The clamp keeps the window inside the film.
        janIni = Math.Clamp((c0 + c1) / 2f - mostra / 2f, 0f, Math.Max(0f, duracao - mostra));
    }

    public static EscudoReal EscudoDo(Gravacao g, Ato b)
    {
        if (g == null || b == null) return null;
        foreach (EscudoReal s in g.Escudos)
            if (s.Vitima == b.B && s.Matador == b.A && Math.Abs(s.T - b.T) < 0.01f) return s;
        return null;
    }

    public static string FraseDoEscudo(string anjo, string vitima, string matador)
        => (string.IsNullOrEmpty(anjo) ? "O escudo salvou " : "O escudo de " + anjo + " salvou ")
            + (vitima ?? "alguém") + (string.IsNullOrEmpty(matador) ? "" : " do golpe de " + matador);
}
