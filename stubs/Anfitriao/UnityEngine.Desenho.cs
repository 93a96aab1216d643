// Stand-in de UnityEngine.CoreModule.dll e UnityEngine.ImageConversionModule.dll: câmeras, renderers,
// sprites e texturas. Não há renderizador de verdade: o estado de desenho fica guardado como foi
// escrito, as texturas têm pixels RGBA de verdade e uma câmera que renderiza num alvo pinta a cor de
// fundo e os sprites que vê, sem luz, máscara nem shader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Anfitriao;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TransparencySortMode { Default, Perspective, Orthographic, CustomAxis }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMeshType { FullRect, Tight }
    public enum ColorSpace { Gamma, Linear }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> Todas = new List<Camera>();
        public Camera() { Todas.Add(this); }
        // A câmera do jogo marcada como principal (tag MainCamera).
        public static Camera main => Todas.FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => Todas.Where(c => c && c.enabled && c.gameObject.activeInHierarchy).ToArray();
        /// <summary>
        /// New cameras start orthographic here, whereas a Unity camera defaults to perspective; the
        /// projection methods below always use the orthographic formula whatever this flag holds.
        /// </summary>
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        float _aspecto = -1f;
        public float aspect { get => _aspecto > 0 ? _aspecto : LarguraPx / Math.Max(1f, AlturaPx); set => _aspecto = value; }
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0, 0, 1);
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int Renderizacoes { get; private set; }

        float LarguraAlvo => targetTexture != null ? targetTexture.width : Screen.width;
        float AlturaAlvo => targetTexture != null ? targetTexture.height : Screen.height;
        float LarguraPx => LarguraAlvo * rect.width;
        float AlturaPx => AlturaAlvo * rect.height;

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            float meiaAltura = orthographicSize, meiaLargura = orthographicSize * aspect;
            float x = LarguraAlvo * rect.x + ((p.x - c.x) / (2f * meiaLargura) + 0.5f) * LarguraPx;
            float y = AlturaAlvo * rect.y + ((p.y - c.y) / (2f * meiaAltura) + 0.5f) * AlturaPx;
            return new Vector3(x, y, p.z - c.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            Vector3 c = transform.position;
            float meiaAltura = orthographicSize, meiaLargura = orthographicSize * aspect;
            float x = c.x + ((s.x - LarguraAlvo * rect.x) / Math.Max(1f, LarguraPx) - 0.5f) * 2f * meiaLargura;
            float y = c.y + ((s.y - AlturaAlvo * rect.y) / Math.Max(1f, AlturaPx) - 0.5f) * 2f * meiaAltura;
            return new Vector3(x, y, c.z + s.z);
        }
        // Um desenho simples no alvo: a cor de fundo e, por cima, os SpriteRenderers ligados que a
        // câmera vê, de trás pra frente (camada de ordem, ordem, o mais longe primeiro): os pixels do
        // sprite × a cor, sem luz, máscara nem shader.
        public void Render()
        {
            Renderizacoes++;
            var alvo = targetTexture;
            if (alvo == null) return;
            // Only a solid-colour clear repaints the target; Skybox draws no sky here as Unity
            // would, so the previous pixels stay under the sprites.
            if (clearFlags == CameraClearFlags.SolidColor) alvo.Pintar(backgroundColor);
            DesenharSprites(alvo);
        }

        // Sem alvo, a câmera desenha na tela (Tela.Atual), no tamanho dela.
        internal void DesenharSprites(RenderTexture alvo)
        {
            var vistos = Cena.Todos<SpriteRenderer>(false).Where(r => r.enabled && r.sprite != null && (cullingMask & (1 << r.gameObject.layer)) != 0)
                .OrderBy(r => SortingLayer.GetLayerValueFromID(r.sortingLayerID)).ThenBy(r => r.sortingOrder).ThenByDescending(r => r.transform.position.z).ToList();
            foreach (var r in vistos) Desenhar(alvo, r);
        }

        void Desenhar(RenderTexture alvo, SpriteRenderer r)
        {
            Bounds b = r.bounds;
            Vector3 a = WorldToScreenPoint(b.min), z = WorldToScreenPoint(b.max);
            if (z.x - a.x < 0.5f || z.y - a.y < 0.5f) return;
            Sprite sp = r.sprite;
            Texture2D tex = sp.texture;
            Color cor = r.color * r.Tinta;
            bool virado = r.flipX != (r.transform.lossyScale.x < 0);
            int x0 = Math.Max(0, (int)Math.Round(a.x)), x1 = Math.Min(alvo.width, (int)Math.Round(z.x));
            int y0 = Math.Max(0, (int)Math.Round(a.y)), y1 = Math.Min(alvo.height, (int)Math.Round(z.y));
            for (int y = y0; y < y1; y++)
            {
                int ty = (int)Math.Clamp(sp.rect.y + (y + 0.5f - a.y) / (z.y - a.y) * sp.rect.height, 0, tex.height - 1);
                for (int x = x0; x < x1; x++)
                {
                    float u = (x + 0.5f - a.x) / (z.x - a.x);
                    int tx = (int)Math.Clamp(sp.rect.x + (virado ? 1f - u : u) * sp.rect.width, 0, tex.width - 1);
                    Color32 t = tex.Pixel(ty * tex.width + tx);
                    float al = t.a / 255f * cor.a;
                    if (al <= 0f) continue;
                    int i = y * alvo.width + x;
                    Color32 d = alvo.Pixel(i);
                    alvo.PorPixel(i, new Color32(
                        (byte)Math.Round(t.r * cor.r * al + d.r * (1f - al)), (byte)Math.Round(t.g * cor.g * al + d.g * (1f - al)),
                        (byte)Math.Round(t.b * cor.b * al + d.b * (1f - al)), (byte)Math.Round(255f * al + d.a * (1f - al))));
                }
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        // A cor que o material do jogo dá (a do jogador no corpo); o desenho multiplica por ela.
        internal Color Tinta = Color.white;
        public Material material { get; set; } = new Material("Sprites-Default", "_Outline");
        /// <summary>
        /// This returns the renderer's own material, so each renderer has a separate one; in Unity,
        /// sharedMaterial is the asset shared between renderers and material is the per-renderer
        /// copy.
        /// </summary>
        public Material sharedMaterial => material;
        /// <summary>
        /// A plain Renderer here always has zero-size bounds at its position; a Unity MeshRenderer
        /// gives the bounds of its mesh.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public bool flipX { get; set; }
        public override Bounds bounds
        {
            get
            {
                // The box is always centred on the transform and ignores the sprite's pivot, so a
                // pivot other than the centre draws offset from where Unity would put it.
                Vector2 tam = drawMode != SpriteDrawMode.Simple ? size : sprite != null ? sprite.TamanhoNoMundo : Vector2.zero;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(tam.x * Math.Abs(s.x), tam.y * Math.Abs(s.y), 0));
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        internal Vector2 TamanhoNoMundo => new Vector2(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit);
        /// <summary>
        /// Always centred on the origin here, whereas Unity moves the sprite's bounds by its pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(TamanhoNoMundo.x, TamanhoNoMundo.y, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit > 0 ? pixelsPerUnit : 100f, border = border, name = texture.name };
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Material(string nomeDoShader, params string[] propriedades)
        {
            shader = new Shader { name = nomeDoShader }; name = nomeDoShader;
            shader.Propriedades.AddRange(propriedades);
        }
        public Shader shader { get; }
        public int renderQueue { get; set; } = 3000;
        /// <summary>
        /// A name given to SetFloat counts as present here even if the shader lacks it; in Unity
        /// only the shader decides.
        /// </summary>
        public bool HasProperty(string name) => _floats.ContainsKey(name) || shader.Propriedades.Contains(name);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public sealed class Shader : Object
    {
        internal readonly List<string> Propriedades = new List<string> { "_Color", "_MainTex" };
        public int GetPropertyCount() => Propriedades.Count;
        public string GetPropertyName(int propertyIndex) => Propriedades[propertyIndex];
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels em memória fixa (o mod lê o ponteiro cru de GetWritableImageData), linha 0 embaixo.
    public sealed class Texture2D : Texture
    {
        byte[] _dados;
        public TextureFormat format { get; private set; }
        internal int Bpp => format == TextureFormat.RGB24 ? 3 : 4;
        internal byte[] Dados => _dados;
        /// <summary>
        /// The mip-chain flag is ignored and only one level is allocated.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Redimensionar(width, height);
        }
        internal void Redimensionar(int w, int h)
        {
            width = Math.Max(1, w); height = Math.Max(1, h);
            _dados = GC.AllocateArray<byte>(width * height * Bpp, pinned: true);
        }
        public IntPtr GetWritableImageData(int frame) => Marshal.UnsafeAddrOfPinnedArrayElement(_dados, 0);
        /// <summary>
        /// Empty here: Unity uploads the pixels to the GPU, while this stub reads its memory
        /// directly, so the changes are already visible.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// An array of the wrong length only fills what overlaps here, while Unity rejects an array
        /// whose length isn't width × height.
        /// </summary>
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            var c = (Color32[])colors;
            for (int i = 0; i < width * height && i < c.Length; i++) PorPixel(i, c[i]);
        }
        public Color32[] GetPixels32()
        {
            var c = new Color32[width * height];
            for (int i = 0; i < c.Length; i++) c[i] = Pixel(i);
            return c;
        }
        internal Color32 Pixel(int i)
        {
            int o = i * Bpp;
            return new Color32(_dados[o], _dados[o + 1], _dados[o + 2], Bpp == 4 ? _dados[o + 3] : (byte)255);
        }
        internal void PorPixel(int i, Color32 c)
        {
            int o = i * Bpp;
            _dados[o] = c.r; _dados[o + 1] = c.g; _dados[o + 2] = c.b;
            if (Bpp == 4) _dados[o + 3] = c.a;
        }
        // Lê do RenderTexture ativo (sem ele, da tela) para esta textura.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active ?? Tela.Atual;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            // A textura inteira de uma vez, quando é do mesmo tamanho e tem 4 bytes por pixel.
            if (Bpp == 4 && x0 == 0 && y0 == 0 && destX == 0 && destY == 0 && w == width && h == height && rt.width == width && rt.height == height)
            {
                Buffer.BlockCopy(rt.Dados, 0, _dados, 0, _dados.Length);
                return;
            }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    PorPixel(dy * width + dx, rt.Pixel(sy * rt.width + sx));
                }
        }
        internal byte[] LinhasDeCima(out int componentes)
        {
            componentes = Bpp;
            var saida = new byte[_dados.Length];
            int linha = width * Bpp;
            for (int y = 0; y < height; y++) Buffer.BlockCopy(_dados, (height - 1 - y) * linha, saida, y * linha, linha);
            return saida;
        }
    }

    public sealed class RenderTexture : Texture
    {
        byte[] _dados;
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public int depth { get; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        /// <summary>
        /// The format is ignored and every render texture holds 4 bytes per pixel.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); this.depth = depth;
            _dados = new byte[this.width * this.height * 4];
        }
        /// <summary>
        /// This stub always succeeds and frees nothing, since there is no GPU resource.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        internal Color32 Pixel(int i) { int o = i * 4; return new Color32(_dados[o], _dados[o + 1], _dados[o + 2], _dados[o + 3]); }
        internal void PorPixel(int i, Color32 c) { int o = i * 4; _dados[o] = c.r; _dados[o + 1] = c.g; _dados[o + 2] = c.b; _dados[o + 3] = c.a; }
        internal void Pintar(Color cor)
        {
            Color32 c = cor;
            PorPixel(0, c);
            // O primeiro pixel copiado dobrando, até encher.
            for (int feito = 4; feito < _dados.Length; feito *= 2) Buffer.BlockCopy(_dados, 0, _dados, feito, Math.Min(feito, _dados.Length - feito));
        }
        internal byte[] Dados => _dados;
    }

    public static class Graphics
    {
        /// <summary>
        /// A null destination does nothing here, whereas Unity blits to the screen; sampling is
        /// always nearest pixel, with no material.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    Color32 c = source is RenderTexture rt ? rt.Pixel(sy * rt.width + sx)
                        : source is Texture2D t ? t.Pixel(sy * t.width + sx) : new Color32(0, 0, 0, 255);
                    dest.PorPixel(y * dest.width + x, c);
                }
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) => Graphics.Blit(Tela.Atual, renderTexture);
    }

    // PNG de verdade pelos pacotes StbImageWriteSharp (gravar) e StbImageSharp (ler, PNG e JPEG).
    public static class ImageConversion
    {
        public static Il2CppStructArray<byte> EncodeToPNG(this Texture2D tex)
        {
            var linhas = tex.LinhasDeCima(out int comp);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(linhas, tex.width, tex.height,
                comp == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
            return ms.ToArray();
        }
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            byte[] bytes = data;
            if (tex == null || bytes == null || bytes.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            // The texture keeps its format here, so an RGB24 texture drops the alpha, whereas
            // Unity switches the format to match the loaded image.
            tex.Redimensionar(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.PorPixel(y * img.Width + x, new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]));
                }
            return true;
        }
    }
}
