/*
 * Draws the editor's icons at runtime from small vector plans and caches the resulting sprites by
 * name. Plano turns a name into a Desenho made of line segments, filled polygons and circles in a
 * unit square. Names of the form "curva<n>" plot that curve type's profile, and unknown names get
 * a plain ring. Fazer rasterises a plan. For each pixel centre it takes the highest coverage from
 * strokes and circles, softened over one pixel, and sets full coverage inside polygons, writing
 * white with that alpha. De builds a sprite on first request and returns the cached one
 * afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PribeTia
{
    /// <summary>
    /// Os ícones do editor, desenhados em runtime: cada glifo sai do MESMO desenho, com linhas,
    /// polígonos cheios e bolas em coordenadas do quadrado 0..1 (y de baixo) e o traço de
    /// contorno 0.085.
    /// </summary>
    internal static class IconesEditor
    {
        private const int N = 96;          // lado padrão do ícone em px
        /// <summary>
        /// Default stroke width as a fraction of the side: 0.085 × 96 ≈ 8 px.
        /// </summary>
        private const float TRACO = 0.085f;

        private static readonly Dictionary<string, Sprite> _feitos = new Dictionary<string, Sprite>();

        private sealed class Desenho
        {
            /// <summary>
            /// Most plans keep 96; the joystick pieces raise it to 256 or 160.
            /// </summary>
            public int Tamanho = 96;        // lado em px da textura
            public float Traco = TRACO;     // espessura do contorno (fração do quadrado)
            public readonly List<float[]> Linhas = new List<float[]>();   // {x1,y1,x2,y2} de cada segmento
            public readonly List<float[][]> Cheios = new List<float[][]>(); // polígonos preenchidos
            public readonly List<float[]> Bolas = new List<float[]>();      // {cx,cy,raio,cheia 0/1}
            /// <summary>
            /// The points form a polyline, so n points give n−1 segments. For example,
            /// L(a,b,c,d,e,f) adds (a,b)-(c,d) and (c,d)-(e,f). A trailing odd value is ignored.
            /// </summary>
            public Desenho L(params float[] pontos)
            {
                for (var i = 0; i + 3 < pontos.Length; i += 2) Linhas.Add(new[] { pontos[i], pontos[i + 1], pontos[i + 2], pontos[i + 3] });
                return this;
            }
            /// <summary>
            /// Each pair becomes a vertex. Dentro closes the polygon from the last vertex back to
            /// the first, so the first point is not repeated. An odd trailing value is dropped.
            /// </summary>
            public Desenho C(params float[] pontos)
            {
                var p = new float[pontos.Length / 2][];
                for (var i = 0; i < p.Length; i++) p[i] = new[] { pontos[i * 2], pontos[i * 2 + 1] };
                Cheios.Add(p);
                return this;
            }
            /// <summary>
            /// The cheia flag is stored as 1 or 0 so it fits in the float array.
            /// </summary>
            public Desenho B(float x, float y, float r, bool cheia = false) { Bolas.Add(new[] { x, y, r, cheia ? 1f : 0f }); return this; }
        }

        private static Desenho Plano(string nome)
        {
            var d = new Desenho();
            switch (nome)
            {
                case "voltar":
                    // Because Fazer flips rows, plan y 0 ends at the top of the sprite; the trash
                    // lid at y 0.16–0.28, for instance, sits above its body.
                    return d.L(0.72f, 0.50f, 0.28f, 0.50f).L(0.48f, 0.28f, 0.28f, 0.50f, 0.48f, 0.72f);
                case "desfazer":
                    return d.L(0.30f, 0.42f, 0.46f, 0.28f, 0.66f, 0.30f, 0.78f, 0.46f, 0.74f, 0.64f, 0.58f, 0.74f, 0.34f, 0.74f)
                            .L(0.14f, 0.40f, 0.30f, 0.24f).L(0.30f, 0.56f, 0.14f, 0.40f);
                case "refazer":
                    return d.L(0.70f, 0.42f, 0.54f, 0.28f, 0.34f, 0.30f, 0.22f, 0.46f, 0.26f, 0.64f, 0.42f, 0.74f, 0.66f, 0.74f)
                            .L(0.86f, 0.40f, 0.70f, 0.24f).L(0.70f, 0.56f, 0.86f, 0.40f);
                case "play":
                    return d.C(0.30f, 0.16f, 0.84f, 0.50f, 0.30f, 0.84f);
                case "pausa":
                    return d.C(0.28f, 0.18f, 0.44f, 0.18f, 0.44f, 0.82f, 0.28f, 0.82f)
                            .C(0.56f, 0.18f, 0.72f, 0.18f, 0.72f, 0.82f, 0.56f, 0.82f);
                case "dividir":
                    return d.B(0.28f, 0.78f, 0.12f).B(0.72f, 0.78f, 0.12f)
                            .L(0.34f, 0.68f, 0.68f, 0.12f).L(0.66f, 0.68f, 0.32f, 0.12f);
                case "lixo":
                    return d.L(0.20f, 0.28f, 0.80f, 0.28f).L(0.40f, 0.16f, 0.60f, 0.16f)
                            .L(0.30f, 0.30f, 0.36f, 0.86f, 0.64f, 0.86f, 0.70f, 0.30f)
                            .L(0.44f, 0.44f, 0.46f, 0.72f).L(0.56f, 0.44f, 0.54f, 0.72f);
                case "velocidade":   // arco + ponteiro
                    return d.L(0.14f, 0.70f, 0.16f, 0.48f, 0.30f, 0.28f, 0.50f, 0.20f, 0.70f, 0.28f, 0.84f, 0.48f, 0.86f, 0.70f)
                            .L(0.50f, 0.66f, 0.70f, 0.36f).B(0.50f, 0.68f, 0.07f, true);
                case "grafico":      // eixos + curva
                    return d.L(0.16f, 0.14f, 0.16f, 0.84f, 0.86f, 0.84f)
                            .L(0.26f, 0.72f, 0.40f, 0.68f, 0.52f, 0.48f, 0.64f, 0.28f, 0.84f, 0.22f);
                case "capa":         // o quadro + sol + colina
                    return d.L(0.14f, 0.20f, 0.86f, 0.20f, 0.86f, 0.80f, 0.14f, 0.80f, 0.14f, 0.20f)
                            .C(0.20f, 0.74f, 0.42f, 0.44f, 0.58f, 0.62f, 0.68f, 0.52f, 0.80f, 0.74f)
                            .B(0.68f, 0.34f, 0.07f, true);
                case "losango":      // chave da câmera
                    return d.L(0.50f, 0.14f, 0.86f, 0.50f, 0.50f, 0.86f, 0.14f, 0.50f, 0.50f, 0.14f);
                case "losangoCheio": // o ponto COLOCADO
                    return d.C(0.50f, 0.10f, 0.90f, 0.50f, 0.50f, 0.90f, 0.10f, 0.50f);
                case "anterior":
                    return d.C(0.50f, 0.30f, 0.70f, 0.50f, 0.50f, 0.70f, 0.30f, 0.50f).L(0.20f, 0.28f, 0.08f, 0.50f, 0.20f, 0.72f);
                case "proximo":
                    return d.C(0.50f, 0.30f, 0.70f, 0.50f, 0.50f, 0.70f, 0.30f, 0.50f).L(0.80f, 0.28f, 0.92f, 0.50f, 0.80f, 0.72f);
                case "qualidade":    // três regulagens
                    return d.L(0.12f, 0.26f, 0.88f, 0.26f).B(0.66f, 0.26f, 0.09f, true)
                            .L(0.12f, 0.50f, 0.88f, 0.50f).B(0.34f, 0.50f, 0.09f, true)
                            .L(0.12f, 0.74f, 0.88f, 0.74f).B(0.58f, 0.74f, 0.09f, true);
                case "proporcao":    // moldura em pé
                    return d.L(0.30f, 0.12f, 0.70f, 0.12f, 0.70f, 0.88f, 0.30f, 0.88f, 0.30f, 0.12f)
                            .L(0.10f, 0.36f, 0.10f, 0.64f).L(0.90f, 0.36f, 0.90f, 0.64f);
                case "mapa":
                    return d.L(0.12f, 0.30f, 0.64f, 0.30f, 0.64f, 0.70f, 0.12f, 0.70f, 0.12f, 0.30f)
                            .C(0.68f, 0.50f, 0.90f, 0.32f, 0.90f, 0.68f);
                case "ok":           // ✓
                    return d.L(0.16f, 0.54f, 0.40f, 0.78f, 0.84f, 0.24f);
                case "mais":         // reticência
                    return d.B(0.20f, 0.50f, 0.09f, true).B(0.50f, 0.50f, 0.09f, true).B(0.80f, 0.50f, 0.09f, true);
                case "fechar":       // ✕
                    return d.L(0.24f, 0.24f, 0.76f, 0.76f).L(0.76f, 0.24f, 0.24f, 0.76f);
                case "zoomMais":     // +
                    return d.L(0.50f, 0.20f, 0.50f, 0.80f).L(0.20f, 0.50f, 0.80f, 0.50f);
                case "zoomMenos":    // −
                    return d.L(0.20f, 0.50f, 0.80f, 0.50f);

                case "analogicoFundo":   // o disco do analógico
                    d.Tamanho = 256;
                    return d.B(0.5f, 0.5f, 0.49f, true);
                case "analogicoAro":     // o aro + as quatro setas
                    d.Tamanho = 256;
                    // The thin stroke keeps the ring's line width close to the small icons' at
                    // this size: 0.022 × 256 ≈ 5.6 px.
                    d.Traco = 0.022f;
                    return d.B(0.5f, 0.5f, 0.47f)
                            .L(0.42f, 0.20f, 0.50f, 0.12f, 0.58f, 0.20f).L(0.42f, 0.80f, 0.50f, 0.88f, 0.58f, 0.80f)
                            .L(0.20f, 0.42f, 0.12f, 0.50f, 0.20f, 0.58f).L(0.80f, 0.42f, 0.88f, 0.50f, 0.80f, 0.58f);
                case "analogicoPino":    // o pino do analógico
                    d.Tamanho = 160;
                    return d.B(0.5f, 0.5f, 0.48f, true);
            }
            // The text after "curva" must parse as an int; otherwise the name falls through to the
            // default ring.
            if (nome.StartsWith("curva", StringComparison.Ordinal) && int.TryParse(nome.Substring(5), out var tipo))
            {
                // 21 samples (a = 0..1 in steps of 0.05) give 42 floats, which L turns into 20
                // segments.
                var p = new float[20 * 2 + 2]; // o perfil da curva (20 passos) traçado por linhas
                for (var i = 0; i <= 20; i++)
                {
                    var a = i / 20f;
                    // x maps a to 0.12..0.88. A curve value of 0 lands at y 0.82 (near the bottom
                    // after the flip) and 1 at 0.18 (near the top), so a rising curve is drawn
                    // rising.
                    p[i * 2] = 0.12f + a * 0.76f;
                    p[i * 2 + 1] = 0.82f - Curvas.Em(tipo, a) * 0.64f;
                }
                return d.L(p);
            }
            return d.B(0.5f, 0.5f, 0.30f);
        }

        public static Sprite De(string nome)
        {
            try
            {
                // Only a non-null cached sprite is reused; a lookup that throws falls through to
                // building a new one.
                if (_feitos.TryGetValue(nome, out var antes) && antes != null) return antes;
            }
            catch { }
            var s = Fazer(Plano(nome));
            _feitos[nome] = s;
            return s;
        }

        private static Sprite Fazer(Desenho d)
        {
            // branco com alfa pela cobertura; o FilterMode.Bilinear suaviza o esticamento no botão.
            var n = d.Tamanho;
            // Single mip level, with clamped edges so bilinear sampling does not bleed the
            // opposite border.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            // Subtracting half the stroke from a distance to the centre line gives the distance to
            // the stroke's edge, which is negative inside.
            var meia = d.Traco / 2f;
            // One pixel in unit coordinates. With n 96, passo ≈ 0.0104, so Borda gives 1 about
            // half a pixel inside the edge, 0.5 on it and 0 half a pixel outside.
            var passo = 1f / n; // o suavizado das bordas, em distância à linha
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    var px01 = (x + 0.5f) / n; var py01 = (y + 0.5f) / n; // o centro do pixel; o y de baixo para cima
                    var cov = 0f;
                    // Max instead of sum, so crossing strokes never exceed full alpha.
                    foreach (var l in d.Linhas) cov = Mathf.Max(cov, Borda(Segmento(px01, py01, l) - meia, passo));
                    foreach (var c in d.Bolas)
                    {
                        var dist = Mathf.Sqrt((px01 - c[0]) * (px01 - c[0]) + (py01 - c[1]) * (py01 - c[1]));
                        // bola cheia: o disco inteiro; vazia: só o aro
                        cov = Mathf.Max(cov, Borda(c[3] > 0.5f ? dist - c[2] : Mathf.Abs(dist - c[2]) - meia, passo));
                    }
                    // Polygon fill is a hard inside test without edge smoothing, so it only raises
                    // coverage to 1.
                    foreach (var poli in d.Cheios) if (Dentro(px01, py01, poli)) cov = 1f;
                    // Texture rows start at the bottom in Texture2D, so writing row n−1−y places
                    // plan y 0 in the top row.
                    px[(n - 1 - y) * n + x] = new Color32(255, 255, 255, (byte)(cov * 255f));
                }
            tex.SetPixels32(px);
            // Uploads without generating mipmaps, and the pixels stay readable.
            tex.Apply(false, false);
            // HideAndDontSave keeps the cached texture and sprite from being saved with or
            // unloaded by scene handling.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Pixels per unit equal to the side makes every sprite 1 unit wide whatever its
            // Tamanho, with a centred pivot.
            var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        /// <summary>a cobertura de um pixel pela distância/passo: 1 dentro do traço, cai 1→0 na borda.</summary>
        private static float Borda(float d, float passo) => Mathf.Clamp01(0.5f - d / passo);

        /// <summary>a distância de um ponto (x,y, em 0..1, y de BAIXO) ao segmento de reta.</summary>
        private static float Segmento(float x, float y, float[] s)
        {
            float dx = s[2] - s[0], dy = s[3] - s[1];
            float fx = x - s[0], fy = y - s[1];
            // The projection onto the segment is clamped to its ends, and the Max guard makes a
            // zero-length segment measure distance to its single point. For example, segment
            // (0,0)-(1,0) and point (2,1) give t 1 and a distance of √2.
            var t = Mathf.Clamp01((fx * dx + fy * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
            float rx = fx - dx * t, ry = fy - dy * t;
            return Mathf.Sqrt(rx * rx + ry * ry);
        }

        /// <summary>point-in-polygon (a regra ímpar) para os polígonos preenchidos.</summary>
        private static bool Dentro(float x, float y, float[][] p)
        {
            var d = false;
            // j trails i, so the first pass tests the closing edge from the last vertex to the
            // first.
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            {
                var xi = p[i][0]; var yi = p[i][1]; var xj = p[j][0]; var yj = p[j][1];
                // An edge counts only when it straddles the pixel's y, which also excludes
                // horizontal edges before the division by yj − yi.
                if (((yi > y) != (yj > y)) && (x < (xj - xi) * (y - yi) / (yj - yi) + xi)) d = !d;
            }
            return d;
        }
    }
}
