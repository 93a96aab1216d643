/*
 * Supplies drawn material for the replay interface. It provides button colour pairs per style and
 * state, and a replay icon loaded once from a PNG embedded in the assembly. It also makes 64x64
 * glyph sprites, built in memory and cached per glyph. Each glyph pixel is white, with alpha from
 * 4x4 supersampling of shape tests (rectangle, triangle, round-capped stroke) in 0–1 coordinates.
 * The star first builds its vertex table through Estrela before sampling. Clique plays the HUD map
 * button's click sound, at most one per 50 ms, and shared palette colours close the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Material do visual nativo: ícones, cores e clique dos botões do REPLAY
/// </summary>
public static class Nativo
{
    private static Sprite _botaoReplay;
    /// <summary>
    /// Set before the first load attempt, so after a failure later calls return null without
    /// retrying.
    /// </summary>
    private static bool _tentouBotao;
    /// <summary>Quando tocou o último clique: dois no mesmo aperto viram um só</summary>
    private static float _ultimoClique;

    /// <summary>
    /// Styles 2 and 3 ignore ativo. Any other value uses the base palette, where ativo picks green
    /// over dark. Hover raises brightness and alpha.
    /// </summary>
    public static void CoresDoBotao(int estilo, bool ativo, bool hover, out Color fundo, out Color borda)
    {
        switch (estilo)
        {
            case 2: // verde
                fundo = hover ? new Color(0.20f, 0.64f, 0.38f, 0.97f) : new Color(0.14f, 0.52f, 0.30f, 0.95f);
                borda = new Color(0.72f, 1f, 0.82f, hover ? 0.85f : 0.55f);
                break;
            case 3: // vermelho
                fundo = hover ? new Color(0.72f, 0.16f, 0.18f, 0.97f) : new Color(0.56f, 0.10f, 0.12f, 0.95f);
                borda = new Color(1f, 0.70f, 0.70f, hover ? 0.85f : 0.55f);
                break;
            default: // base: verde quando ativo, escuro quando não
                if (ativo)
                {
                    fundo = hover ? new Color(0.18f, 0.50f, 0.34f, 0.97f) : new Color(0.13f, 0.42f, 0.28f, 0.95f);
                    borda = new Color(0.62f, 1f, 0.76f, 0.70f);
                }
                else
                {
                    fundo = hover ? new Color(0.19f, 0.22f, 0.30f, 0.96f) : new Color(0.08f, 0.10f, 0.15f, 0.90f);
                    borda = new Color(1f, 1f, 1f, hover ? 0.60f : 0.26f);
                }
                break;
        }
    }

    /// <summary>O ícone do botão REPLAY, carregado uma vez do PNG embutido no DLL;
    /// null se não carregar</summary>
    public static Sprite BotaoReplay()
    {
        // A destroyed sprite compares equal to null under Unity's equality, so it is not returned
        // here.
        try { if (_botaoReplay != null) return _botaoReplay; } catch { }
        if (_tentouBotao) return null;
        _tentouBotao = true;
        try
        {
            byte[] png;
            // The resource name must match the embedded name exactly; a missing resource logs a
            // warning and returns null.
            using (var st = typeof(Nativo).Assembly.GetManifestResourceStream("PribeTia.botao-replay.png"))
            {
                if (st == null)
                {
                    Plugin.Registro.LogWarning("[replay] botão REPLAY: recurso PribeTia.botao-replay.png NÃO está no DLL — desenho o de reserva");
                    return null;
                }
                using var ms = new MemoryStream();
                st.CopyTo(ms);
                png = ms.ToArray();
            }
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's own size.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, png))
            {
                UnityEngine.Object.Destroy(tex);
                Plugin.Registro.LogWarning("[replay] botão REPLAY: o PNG embutido não abriu");
                return null;
            }
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture and sprite out of scene saves and scene unloads.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Pixels per unit equal to the width make the sprite one unit wide; Mathf.Max avoids a
            // zero value.
            _botaoReplay = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                Mathf.Max(1, tex.width));
            _botaoReplay.hideFlags = HideFlags.HideAndDontSave;
            Plugin.Registro.LogInfo("[replay] botão REPLAY: ícone nativo carregado do DLL (" +
                tex.width + "x" + tex.height + ", " + png.Length + " bytes)");
            return _botaoReplay;
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning("[replay] botão REPLAY: " + ex.Message);
            return null;
        }
    }

    public enum Glifo
    {
        Play, Pausa, Anterior, Proximo, Check, Fechar, SetaCima, SetaBaixo, SetaDireita, Estrela,
        Bandeira, Menos, Mais,
        QuadroAnt, QuadroProx
    }
    private static readonly Dictionary<int, Sprite> _glifos = new Dictionary<int, Sprite>();

    /// <summary>
    /// O sprite de um glifo, desenhado em memória (64x64) e guardado
    /// </summary>
    public static Sprite SpriteDe(Glifo g)
    {
        // A destroyed cached sprite falls through and is drawn again.
        if (_glifos.TryGetValue((int)g, out var s))
        {
            try { if (s != null) return s; } catch { }
        }
        // Estrela must run before sampling, since Dentro draws nothing while its table is null.
        try
        {
            // geometria em coordenadas 0-1, antialias por 4x4 amostras por pixel
            if (g == Glifo.Estrela) Estrela();
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Sample centres inside the pixel. Example: x=10, sx=0 gives (10 +
                            // 0.125) / 64 ≈ 0.158.
                            float u = (x + (sx + 0.5f) / 4f) / 64f;
                            float v = (y + (sy + 0.5f) / 4f) / 64f;
                            if (Dentro(g, u, v)) hits++;
                        }
                    // 16 hits give alpha 255, 8 give 127 (integer division), 0 gives 0. Row 0 is
                    // the bottom row of the texture, so v grows upward.
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 16));
                }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            tex.Apply(false, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            // 64 pixels per unit make every glyph one unit square.
            s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            s.hideFlags = HideFlags.HideAndDontSave;
            _glifos[(int)g] = s;
            return s;
        }
        catch (Exception ex)
        {
            // Nothing is cached on failure, so the next call tries again.
            Plugin.Avisar("[replay] glifo " + g + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Coordinates have v pointing up, so Play's apex at (0.84, 0.5) points right.
    /// </summary>
    private static bool Dentro(Glifo g, float u, float v)
    {
        switch (g)
        {
            case Glifo.Play: // triângulo
                return Tri(u, v, 0.30f, 0.18f, 0.30f, 0.82f, 0.84f, 0.50f);
            case Glifo.Pausa:
                return Ret(u, v, 0.24f, 0.20f, 0.42f, 0.80f) || Ret(u, v, 0.58f, 0.20f, 0.76f, 0.80f);
            case Glifo.Anterior: // barrinha + triângulo apontando pra esquerda
                return Ret(u, v, 0.18f, 0.22f, 0.29f, 0.78f) || Tri(u, v, 0.82f, 0.20f, 0.82f, 0.80f, 0.31f, 0.50f);
            case Glifo.Proximo:
                return Ret(u, v, 0.71f, 0.22f, 0.82f, 0.78f) || Tri(u, v, 0.18f, 0.20f, 0.18f, 0.80f, 0.69f, 0.50f);
            // passo a passo: barra, seta e mais uma barra do outro lado
            case Glifo.QuadroAnt:
                return Ret(u, v, 0.20f, 0.26f, 0.30f, 0.74f) || Tri(u, v, 0.72f, 0.26f, 0.72f, 0.74f, 0.36f, 0.50f) || Ret(u, v, 0.76f, 0.26f, 0.84f, 0.74f);
            case Glifo.QuadroProx:
                return Ret(u, v, 0.70f, 0.26f, 0.80f, 0.74f) || Tri(u, v, 0.28f, 0.26f, 0.28f, 0.74f, 0.64f, 0.50f) || Ret(u, v, 0.16f, 0.26f, 0.24f, 0.74f);
            case Glifo.Check:
                // The two strokes share (0.41, 0.28), the low vertex of the check mark.
                return Capsula(u, v, 0.18f, 0.52f, 0.41f, 0.28f, 0.085f) || Capsula(u, v, 0.41f, 0.28f, 0.84f, 0.76f, 0.085f);
            case Glifo.Fechar:
                return Capsula(u, v, 0.24f, 0.24f, 0.76f, 0.76f, 0.075f) || Capsula(u, v, 0.24f, 0.76f, 0.76f, 0.24f, 0.075f);
            case Glifo.SetaCima:
                // The shared end at v 0.66 sits above the outer ends at 0.36, so the chevron
                // points up; SetaBaixo mirrors it.
                return Capsula(u, v, 0.20f, 0.36f, 0.50f, 0.66f, 0.080f) || Capsula(u, v, 0.50f, 0.66f, 0.80f, 0.36f, 0.080f);
            case Glifo.SetaBaixo:
                return Capsula(u, v, 0.20f, 0.64f, 0.50f, 0.34f, 0.080f) || Capsula(u, v, 0.50f, 0.34f, 0.80f, 0.64f, 0.080f);
            case Glifo.SetaDireita:
                return Capsula(u, v, 0.36f, 0.20f, 0.66f, 0.50f, 0.080f) || Capsula(u, v, 0.66f, 0.50f, 0.36f, 0.80f, 0.080f);
            case Glifo.Menos: // barra horizontal
                return Ret(u, v, 0.20f, 0.44f, 0.80f, 0.56f);
            case Glifo.Mais:
                return Ret(u, v, 0.20f, 0.44f, 0.80f, 0.56f) || Ret(u, v, 0.44f, 0.20f, 0.56f, 0.80f);
            case Glifo.Bandeira: // mastro + pano
                return Capsula(u, v, 0.30f, 0.12f, 0.30f, 0.88f, 0.050f) || Tri(u, v, 0.32f, 0.88f, 0.32f, 0.48f, 0.84f, 0.68f);
            case Glifo.Estrela:
                var e = _estrela;
                if (e == null) return false;
                for (int i = 0; i < 5; i++)
                {
                    // j is the start of the previous point's group: i=0 gives j=16, the fifth
                    // point.
                    int j = (i + 4) % 5 * 4;
                    var (px, py, ix, iy) = (e[i * 4], e[i * 4 + 1], e[i * 4 + 2], e[i * 4 + 3]);
                    var (qx, qy) = (e[j + 2], e[j + 3]);
                    // a ponta entre os dois vales vizinhos, e o miolo entre eles: os 5 cobrem a estrela inteira
                    if (Tri(u, v, px, py, ix, iy, qx, qy) || Tri(u, v, 0.5f, 0.48f, ix, iy, qx, qy)) return true;
                }
                return false;
            default: return false;
        }
    }

    private static float[] _estrela;
    private static float[] Estrela()
    {
        if (_estrela != null) return _estrela;
        var e = new float[20];
        for (int i = 0; i < 5; i++)
        {
            // a starts at the top (90°) and steps 72°; b is 36° further on, a valley between
            // points. Example: i=0 gives outer (0.5, 0.90) and inner ≈ (0.40, 0.62).
            double a = Math.PI / 2 + i * 2 * Math.PI / 5, b = a + Math.PI * 2 / 10;
            // Outer radius 0.42 and inner 0.17 around the centre (0.5, 0.48).
            e[i * 4] = (float)(0.5 + 0.42 * Math.Cos(a));
            e[i * 4 + 1] = (float)(0.48 + 0.42 * Math.Sin(a));
            e[i * 4 + 2] = (float)(0.5 + 0.17 * Math.Cos(b));
            e[i * 4 + 3] = (float)(0.48 + 0.17 * Math.Sin(b));
        }
        return _estrela = e;
    }

    /// <summary>
    /// Edges are inclusive.
    /// </summary>
    private static bool Ret(float u, float v, float x0, float y0, float x1, float y1)
        => u >= x0 && u <= x1 && v >= y0 && v <= y1;
    /// <summary>
    /// Compares the signs of the three edge cross products. A point is inside unless the signs
    /// disagree, so either winding works and points on an edge count as inside.
    /// </summary>
    private static bool Tri(float u, float v, float ax, float ay, float bx, float by, float cx, float cy)
    {
        float d1 = (u - bx) * (ay - by) - (ax - bx) * (v - by);
        float d2 = (u - cx) * (by - cy) - (bx - cx) * (v - cy);
        float d3 = (u - ax) * (cy - ay) - (cx - ax) * (v - ay);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }
    // segmento ponta→ponta com raio: traço de pontas redondas
    private static bool Capsula(float u, float v, float ax, float ay, float bx, float by, float raio)
    {
        float dx = bx - ax, dy = by - ay;
        float len2 = dx * dx + dy * dy;
        if (len2 < 1e-6f) len2 = 1e-6f;     // segmento degenerado: vira um círculo
        // t is the projection onto the segment, clamped to 0..1, which gives the round caps.
        // Example: segment (0,0)-(1,0) and point (1.05, 0) give t=1 and distance 0.05.
        float t = ((u - ax) * dx + (v - ay) * dy) / len2;
        if (t < 0) t = 0; else if (t > 1) t = 1;
        float px = ax + t * dx - u, py = ay + t * dy - v;
        return px * px + py * py <= raio * raio;
    }

    /// <summary>
    /// Toca o clique dos menus do jogo (o do botão do mapa do HUD), no máximo
    /// um por aperto
    /// </summary>
    public static void Clique()
    {
        try
        {
            // Silent while GravarTela.Ativo is set.
            if (GravarTela.Ativo) return;
            // Unscaled time keeps the window working when the time scale is zero.
            if (Time.unscaledTime - _ultimoClique < 0.05f) return;   // o 2º clique do mesmo aperto: cala
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            // Stamped only once the HUD exists, so a click without a HUD does not start the
            // window.
            _ultimoClique = Time.unscaledTime;
            var hud = DestroyableSingleton<HudManager>.Instance;
            var clip = hud.MapButton != null ? hud.MapButton.ClickSound : null;
            var sm = SoundManager.Instance;
            // Plays once at volume 0.8 through the sound-effects mixer; a missing clip or sound
            // manager stays silent.
            if (clip != null && sm != null) sm.PlaySound(clip, false, 0.8f, sm.sfxMixer);
        }
        catch { }
    }

    /// <summary>
    /// Reads ConfigDaInterface.Escala on every call, so changes take effect without caching.
    /// </summary>
    public static readonly System.Func<float> EscalaDaInterface = () => ConfigDaInterface.Escala;

    /// <summary>
    /// Painel and PainelForte differ only in alpha.
    /// </summary>
    public static readonly Color Painel = new Color(0.035f, 0.045f, 0.070f, 0.80f);
    public static readonly Color PainelForte = new Color(0.035f, 0.045f, 0.070f, 0.95f);
    public static readonly Color BordaPainel = new Color(1f, 1f, 1f, 0.16f);
    public static readonly Color Linha = new Color(1f, 1f, 1f, 0.045f);
    public static readonly Color LinhaHover = new Color(1f, 1f, 1f, 0.12f);
    public static readonly Color Selecao = new Color(1f, 0.88f, 0.30f, 0.16f);
    public static readonly Color Amarelo = new Color32(255, 226, 77, 255);
    public static readonly Color Verde = new Color32(92, 226, 146, 255);
    public static readonly Color Vermelho = new Color32(255, 70, 70, 255);
    public static readonly Color Ciano = new Color32(120, 232, 255, 255);
    public static readonly Color Apagado = new Color32(182, 190, 208, 255);
    public static readonly Color Mudo = new Color32(128, 138, 160, 255);
}
