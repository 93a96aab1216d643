using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PribeTia
{
    /// Interpolação dos zooms entre chaves.
    public static class Curvas
    {
        /// <summary>
        /// These values are stored as integers in the JSON and index into Nomes, so reordering them
        /// changes the curve of every saved key.
        /// </summary>
        public const int SUAVE = 0, LINEAR = 1, ACELERAR = 2, FREAR = 3, SALTO = 4;
        public const int QUANTAS = 5;
        public static readonly string[] Nomes = { "SUAVE", "LINEAR", "ACELERA", "FREIA", "ELÁSTICO" };

        /// u (0..1, olhando do t0 da chave pro t1) → 0..1 no zoom.
        public static float Em(int curva, float u)
        {
            // The curves are only defined on 0..1; clamping keeps a time outside the key span from
            // extrapolating.
            u = u < 0 ? 0 : (u > 1 ? 1 : u);
            switch (curva)
            {
                case LINEAR:   return u;
                case ACELERAR: return u * u * u;
                case FREAR:    { float x = 1 - u; return 1 - x * x * x; }
                case SALTO:
                {
                    // The endpoints are returned exactly so the zoom lands on the key values; in
                    // between, this curve can go above 1 and overshoot the next key.
                    if (u <= 0 || u >= 1) return u;
                    double c = 2 * Math.PI / 3;
                    return (float)(Math.Pow(2, -10 * u) * Math.Sin((u * 10 - 0.75) * c) + 1);
                }
                // This also catches any unknown curve number. Example: u = 0.25 gives 0.0625 * 2.5
                // = 0.15625.
                default:       return u * u * (3 - 2 * u);   // SUAVE
            }
        }
    }

    /// <summary>Um clipe dentro da linha do tempo da edição.</summary>
    public sealed class ClipeEd
    {
        /// <summary>visao como o jogo fala: -1 do jogador, 0 mapa, 1 airship 1, 2 airship 2.</summary>
        public const int MAPA = -1;
        public float Ini { get; set; }      // segundos de EXIBIÇÃO na partida
        public float Fim { get; set; }
        public int Visao { get; set; } = -1;
        /// <summary>De quem a tela segue na visão do jogador. -1 = do personagem.</summary>
        public int Seguir { get; set; } = -1;
        /// <summary>quantas vezes mais rápido (ou mais lento). 1 = como foi feito na tela.</summary>
        public float Vel { get; set; } = 1;
        /// <summary>Quando desligado (padrão), tocar em um ponto da linha vai direto para aquele ponto; os valores ficam gravados.</summary>
        public bool VelSuave { get; set; } = false;
        /// <summary>
        /// CameraEm reads these in ascending T; PorChave and MoverChave sort after changing T. T is
        /// in match seconds inside Ini..Fim.
        /// </summary>
        public List<ChaveEd> Chaves { get; set; } = new List<ChaveEd>();

        public float Duracao => Fim - Ini;
        /// <summary>Quanto do clipe, naquela velocidade, fica na linha.</summary>
        public float NaLinha => Duracao / (Vel > 0.01f ? Vel : 1);

        /// <summary>
        /// Keys are new objects, so an undo snapshot never shares keys with the live project. Any
        /// new field of a clip or key must be copied here.
        /// </summary>
        internal ClipeEd Copia()
        {
            ClipeEd c = new ClipeEd { Ini = Ini, Fim = Fim, Visao = Visao, Seguir = Seguir, Vel = Vel, VelSuave = VelSuave };
            foreach (ChaveEd k in Chaves) c.Chaves.Add(new ChaveEd { T = k.T, Zoom = k.Zoom, X = k.X, Y = k.Y, Curva = k.Curva });
            return c;
        }
    }

    /// <summary>O projeto de edição, como fica salvo.</summary>
    public sealed class ProjetoEd
    {
        public const float DURACAO_MINIMA = 0.2f;
        public string Nome { get; set; } = "";
        /// <summary>Nome do replay de onde os clipes vieram.</summary>
        public string Origem { get; set; } = "";
        public float DuracaoDaPartida { get; set; }
        public List<ClipeEd> Clipes { get; set; } = new List<ClipeEd>();
        /// <summary>Em que ponto da partida está a imagem da capa do vídeo. Negativo = meio da partida (jeito antigo).</summary>
        public float CapaT { get; set; } = -1;
        /// <summary>Em que forma de tela o vídeo é feito. 0 16:9, 1 4:3, 2 9:16.</summary>
        public int Proporcao { get; set; } = 0;

        public static ProjetoEd Novo(string origem, float duracaoDaPartida, float ini, float fim)
        {
            ProjetoEd p = new ProjetoEd { Origem = origem, DuracaoDaPartida = duracaoDaPartida };
            // Both ends are clamped to the match, but nothing here makes Ini smaller than Fim.
            p.Clipes.Add(new ClipeEd { Ini = Limite(ini, 0, duracaoDaPartida), Fim = Limite(fim, 0, duracaoDaPartida) });
            return p;
        }

        static float Limite(float v, float a, float b) { return v < a ? a : (v > b ? b : v); }

        /// Duração do vídeo: a soma do que cada clipe ocupa na linha.
        public float Duracao { get { float d = 0; foreach (var c in Clipes) d += c.NaLinha; return d; } }

        public float InicioNaLinha(int i)
        {
            float t = 0;
            // An i past the end sums every clip, which gives the video length.
            for (int k = 0; k < i && k < Clipes.Count; k++) t += Clipes[k].NaLinha;
            return t;
        }

        public int ClipeEm(float t)
        {
            float acc = 0;
            // A t past the end maps to the last clip. An empty list gives -1.
            for (int i = 0; i < Clipes.Count; i++) { acc += Clipes[i].NaLinha; if (t < acc) return i; }
            return Clipes.Count - 1;
        }

        /// Em que ponto da partida a linha do tempo está.
        public float NaPartida(float t)
        {
            int i = ClipeEm(t);
            if (i < 0) return 0;
            // Example: a clip with Ini 30 and Vel 2 that starts at 5 s on the timeline maps t = 7
            // to 30 + 2 * 2 = 34. The clamp holds a t past the end at Fim.
            return Limite(Clipes[i].Ini + (t - InicioNaLinha(i)) * Clipes[i].Vel, Clipes[i].Ini, Clipes[i].Fim);
        }

        /// <summary>Zoom e enquadramento de um clipe no instante da partida informado. Eles ficam parados antes da 1ª chave e depois da última.</summary>
        public static bool CameraEm(ClipeEd c, float tPartida, out float zoom,
            out float x, out float y)
        {
            // With no keys this returns false; the zoom 3 and centre values are only placeholders.
            zoom = 3; x = 0; y = 0;
            if (c.Chaves.Count == 0) return false;
            ChaveEd a = c.Chaves[0];
            if (tPartida <= a.T) { zoom = a.Zoom; x = a.X; y = a.Y; return true; }
            for (int i = 1; i < c.Chaves.Count; i++)
            {
                ChaveEd b = c.Chaves[i];
                // Keys already passed are skipped, so this relies on the list being sorted.
                if (tPartida > b.T) { a = b; continue; }
                // Two keys at the same T jump straight to the second key instead of dividing by
                // zero.
                float u = b.T > a.T ? (tPartida - a.T) / (b.T - a.T) : 1;
                u = Curvas.Em(a.Curva, u);
                // Zoom is blended in log space, so equal time gives an equal ratio. Example: from
                // 1 to 4, u = 0.5 gives 2, not 2.5.
                zoom = (float)Math.Exp(Math.Log(a.Zoom) + (Math.Log(b.Zoom) - Math.Log(a.Zoom)) * u);
                x    = a.X + (b.X - a.X) * u;
                y    = a.Y + (b.Y - a.Y) * u;
                return true;
            }
            zoom = a.Zoom; x = a.X; y = a.Y;
            return true;
        }

        internal ProjetoEd Copia()
        {
            // Undo depends on this copy, so every saved property has to be listed here.
            ProjetoEd p = new ProjetoEd { Nome = Nome, Origem = Origem, DuracaoDaPartida = DuracaoDaPartida, CapaT = CapaT, Proporcao = Proporcao };
            foreach (ClipeEd c in Clipes) p.Clipes.Add(c.Copia());
            return p;
        }

        /// <summary>
        /// System.Text.Json also writes getter-only values such as Duracao and NaLinha; they are
        /// ignored when loading.
        /// </summary>
        public string ParaJson() { return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }); }

        public static ProjetoEd DeJson(string json)
        {
            // Malformed text throws JsonException here; the literal null gives null.
            ProjetoEd p = JsonSerializer.Deserialize<ProjetoEd>(json);
            if (p == null || p.Clipes == null || p.Clipes.Count == 0) return null;
            foreach (ClipeEd c in p.Clipes)
            {
                // The !(a > b) form also rejects NaN. Fim may exceed the match by 0.5 s. Vel uses
                // the same 0.1..16 range as Velocidade. One bad clip rejects the whole project,
                // and keys are not checked.
                if (c == null || c.Chaves == null || !(c.Fim > c.Ini)
                    || c.Ini < 0 || c.Fim > p.DuracaoDaPartida + 0.5f
                    || !(c.Vel >= 0.1f) || !(c.Vel <= 16)) return null;
            }
            return p;
        }
    }
}
