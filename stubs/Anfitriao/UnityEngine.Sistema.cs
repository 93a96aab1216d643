// Stand-in de UnityEngine.CoreModule.dll, InputLegacyModule, AudioModule, Physics2DModule e
// AndroidJNIModule: relógio, tela, entrada, recursos, som (inerte), física 2D de pontos e JNI.
// Tempo, tela e entrada são escritos pelo laço de quadros (Anfitriao.Motor) e pelo anfitrião.
using System;
using System.Collections.Generic;
using System.Linq;
using Anfitriao;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }


    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static float dpi { get; internal set; } = 96f;
        public static Rect safeArea => Seguro ?? new Rect(0, 0, width, height);
        internal static Rect? Seguro;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    public sealed class Display : Il2CppSystem.Object
    {
        public static Display main { get; } = new Display();
        // O tamanho nativo da tela (Tela.Tamanho); SetResolution não muda.
        public int systemWidth { get; internal set; } = 1920;
        public int systemHeight { get; internal set; } = 1080;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, Android = 11 }

    public static class Application
    {
        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; internal set; } = "";
        public static readonly List<string> UrlsAbertas = new List<string>();
        /// <summary>
        /// Unlike Unity, which opens the address in the system browser, this stub only records it
        /// in UrlsAbertas under a lock and prints it to the console.
        /// </summary>
        public static void OpenURL(string url) { lock (UrlsAbertas) UrlsAbertas.Add(url); Console.WriteLine("[anfitrião] abrir endereço: " + url); }
        public static void Quit() => Motor.PedirSaida();
    }

    public static class Cursor { public static bool visible { get; set; } = true; }

    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46,
        Equals = 61, LeftBracket = 91, RightBracket = 93, A = 97, D = 100, H = 104, M = 109, S = 115, V = 118, W = 119,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F9 = 290, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, AltGr = 313,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public TouchPhase phase { get; set; }
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        public static Vector3 mousePosition => Entrada.Mouse;
        public static Vector2 mouseScrollDelta => Entrada.Roda;
        public static string inputString => Entrada.Digitado;
        public static bool backButtonLeavesApp { get; set; }
        public static int touchCount => Entrada.Toques.Count;
        public static Touch GetTouch(int index) => Entrada.Toques[index];
        public static bool GetKey(KeyCode key) => Entrada.Segura(key);
        public static bool GetKeyDown(KeyCode key) => Entrada.Desceu(key);
        public static bool GetMouseButton(int button) => Entrada.BotaoSegurado(button);
        public static bool GetMouseButtonDown(int button) => Entrada.BotaoDesceu(button);
        public static bool GetMouseButtonUp(int button) => Entrada.BotaoSubiu(button);
    }

    public enum TouchScreenKeyboardType { Default = 0, NumberPad = 4 }

    // O teclado do sistema: abre, recebe o texto que o anfitrião digita e fecha (Dispositivo).
    public sealed class TouchScreenKeyboard : Il2CppSystem.Object
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static TouchScreenKeyboard Aberto { get; private set; }
        public bool active { get; set; } = true;
        public string text { get; set; } = "";
        public Status status { get; set; } = Status.Visible;
        public TouchScreenKeyboardType Tipo { get; private set; }
        /// <summary>
        /// Only the initial text and the keyboard type are kept; autocorrection, multiline, secure,
        /// alert, placeholder and characterLimit are ignored, so no length limit or masked entry
        /// applies as it would on a device.
        /// </summary>
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline,
            bool secure, bool alert, string textPlaceholder, int characterLimit)
            => Aberto = new TouchScreenKeyboard { text = text ?? "", Tipo = keyboardType };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed values here, whereas Unity reports them from the active graphics device.
        /// </summary>
        public static bool graphicsUVStartsAtTop => false;
        public static int maxTextureSize => 8192;
    }

    /// <summary>
    /// Always Gamma in this stub, whereas Unity returns the color space set for the project.
    /// </summary>
    public static class QualitySettings { public static ColorSpace activeColorSpace => ColorSpace.Gamma; }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed layer table stands in for the project's layer settings, so every layer-name
        /// lookup below only knows these names.
        /// </summary>
        internal static readonly Dictionary<int, string> Nomes = new Dictionary<int, string>
        { [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI", [8] = "Players", [9] = "Ship", [10] = "Shadow", [11] = "Objects" };
        public static string LayerToName(int layer) => Nomes.TryGetValue(layer, out var n) ? n : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
        public static int NameToLayer(string nome) => Nomes.FirstOrDefault(p => p.Value == nome).Key is int k && Nomes.ContainsKey(k) && Nomes[k] == nome ? k : -1;
    }

    public struct SortingLayer
    {
        public int id { get; private set; }
        public string name { get; private set; }
        /// <summary>
        /// Only these two sorting layers exist in this stub, whereas Unity takes them from the
        /// project's tag and layer settings.
        /// </summary>
        static readonly SortingLayer[] _camadas = { new SortingLayer { id = 0, name = "Default" }, new SortingLayer { id = 1, name = "UI" } };
        public static SortingLayer[] layers => (SortingLayer[])_camadas.Clone();
        public static int GetLayerValueFromID(int id) { for (int i = 0; i < _camadas.Length; i++) if (_camadas[i].id == id) return i; return 0; }
    }

    public static class Resources
    {
        // Os recursos do jogo ficam num dicionário do anfitrião (caminho → objeto).
        internal static readonly Dictionary<string, Object> Carregaveis = new Dictionary<string, Object>();
        /// <summary>
        /// Only objects the host put into Carregaveis under this exact path are found; unlike
        /// Unity, nothing is loaded from the build's Resources folders.
        /// </summary>
        public static Object Load(string path, Il2CppSystem.Type systemTypeInstance)
            => Carregaveis.TryGetValue(path, out var o) && systemTypeInstance.Gerenciado.IsInstanceOfType(o) ? o : null;
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => Carregaveis.Values.Concat(Cena.Todos<Object>(true)).Where(o => o && type.Gerenciado.IsInstanceOfType(o)).Distinct().ToArray();
    }

    public sealed class AnimationClip : Object { public float length { get; set; } = 1f; }
    public sealed class AudioClip : Object { public float length { get; set; } = 1f; }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// No sound is produced, and isPlaying stays true until Stop even for a clip that is not
        /// looping, whereas Unity clears it when the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public sealed class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }
    /// <summary>
    /// Fixed at 48000, whereas Unity reports the output device's rate.
    /// </summary>
    public static class AudioSettings { public static int outputSampleRate => 48000; }

    public class Collider2D : Behaviour
    {
        public Vector2 Tamanho { get; set; } = Vector2.one;
        /// <summary>
        /// Every collider is an axis-aligned box centred on the transform position with size
        /// Tamanho, ignoring the shape, offset, rotation and scale that Unity would use.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, new Vector3(Tamanho.x, Tamanho.y, 0));
    }

    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }

    public sealed class Rigidbody2D : Component
    {
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        /// <summary>
        /// Nothing in this stub moves the object by this velocity; unlike Unity, no physics step
        /// runs.
        /// </summary>
        public Vector2 velocity { get; set; }
    }

    /// <summary>
    /// Only the collider is filled in, whereas Unity's hit also carries the point, normal and
    /// distance.
    /// </summary>
    public struct RaycastHit2D { public Collider2D collider { get; internal set; } }

    public static class Physics2D
    {
        // O primeiro colisor (caixa alinhada aos eixos) que o segmento de start a end cruza.
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask)
        {
            Collider2D perto = null;
            float tPerto = float.MaxValue;
            foreach (var c in Cena.Todos<Collider2D>(false))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                float t0 = 0f, t1 = 1f;
                bool cruza = true;
                for (int eixo = 0; eixo < 2 && cruza; eixo++)
                {
                    float o = eixo == 0 ? start.x : start.y, d = (eixo == 0 ? end.x : end.y) - o;
                    float min = eixo == 0 ? b.min.x : b.min.y, max = eixo == 0 ? b.max.x : b.max.y;
                    if (Math.Abs(d) < 1e-9f) { cruza = o >= min && o <= max; continue; }
                    float a = (min - o) / d, z = (max - o) / d;
                    t0 = Math.Max(t0, Math.Min(a, z)); t1 = Math.Min(t1, Math.Max(a, z));
                    cruza = t0 <= t1;
                }
                if (cruza && t0 < tPerto) { tPerto = t0; perto = c; }
            }
            return new RaycastHit2D { collider = perto };
        }

        static IEnumerable<Collider2D> Em(Vector2 p) => Cena.Todos<Collider2D>(false).Where(c => c.enabled && c.bounds.Contains(new Vector3(p.x, p.y, c.transform.position.z)));
        public static Il2CppReferenceArray<Collider2D> OverlapPointAll(Vector2 point) => Em(point).ToArray();
        public static int OverlapPointNonAlloc(Vector2 point, Il2CppReferenceArray<Collider2D> results, int layerMask)
        {
            int n = 0;
            foreach (var c in Em(point))
            {
                if (n >= results.Length) break;
                if ((layerMask & (1 << c.gameObject.layer)) != 0) results[n++] = c;
            }
            return n;
        }
    }

    public struct jvalue { public bool z; public float f; public int i; public IntPtr l; }

    // A ponte Java: cada chamada vai ao dispositivo simulado (Anfitriao.Java), que responde como um
    // aparelho responderia; fora do Android, nada acontece.
    public static class AndroidJNI
    {
        public static IntPtr FindClass(string name) => Java.Classe(name);
        public static IntPtr GetObjectClass(IntPtr obj) => Java.ClasseDe(obj);
        public static IntPtr GetMethodID(IntPtr clazz, string name, string sig) => Java.Metodo(clazz, name, sig, false);
        public static IntPtr GetStaticMethodID(IntPtr clazz, string name, string sig) => Java.Metodo(clazz, name, sig, true);
        public static IntPtr GetStaticFieldID(IntPtr clazz, string name, string sig) => Java.Campo(clazz, name, sig);
        public static IntPtr GetStaticObjectField(IntPtr clazz, IntPtr fieldID) => Java.LerCampo(clazz, fieldID) as IntPtr? ?? IntPtr.Zero;
        public static int GetStaticIntField(IntPtr clazz, IntPtr fieldID) => Java.LerCampo(clazz, fieldID) as int? ?? 0;
        public static IntPtr NewStringUTF(string bytes) => Java.NovoTexto(bytes);
        public static string GetStringUTFChars(IntPtr str) => Java.Texto(str);
        public static IntPtr NewObject(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(clazz, methodID, args) as IntPtr? ?? IntPtr.Zero;
        public static IntPtr CallObjectMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(obj, methodID, args) as IntPtr? ?? IntPtr.Zero;
        public static IntPtr CallStaticObjectMethod(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(clazz, methodID, args) as IntPtr? ?? IntPtr.Zero;
        public static int CallIntMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(obj, methodID, args) as int? ?? 0;
        public static int CallStaticIntMethod(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(clazz, methodID, args) as int? ?? 0;
        public static bool CallStaticBooleanMethod(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(clazz, methodID, args) as bool? ?? false;
        public static string CallStaticStringMethod(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(clazz, methodID, args) as string;
        public static void CallVoidMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => Java.Chamar(obj, methodID, args);
        /// <summary>
        /// No JNI reference management happens here: the same handle is returned and local frames
        /// do nothing, whereas real JNI creates and frees references.
        /// </summary>
        public static IntPtr NewGlobalRef(IntPtr obj) => obj;
        public static int PushLocalFrame(int capacity) => 0;
        public static IntPtr PopLocalFrame(IntPtr ptr) => ptr;
        public static IntPtr ExceptionOccurred() => Java.Excecao;
        public static void ExceptionClear() => Java.Excecao = IntPtr.Zero;
    }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static TransparencySortMode transparencySortMode { get; set; } = TransparencySortMode.CustomAxis;
        public static Vector3 transparencySortAxis { get; set; } = new Vector3(0, 1, 0);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public static class SceneManager { public static Scene GetActiveScene() => new Scene { name = Cena.Nome }; }
}

// UnityEngine.UI e UnityEngine.Events: o evento de clique dos botões. EventSystems o mod só importa.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent : Il2CppSystem.Object
    {
        readonly List<UnityAction> _ouvintes = new List<UnityAction>();
        public void AddListener(UnityAction call) => _ouvintes.Add(call);
        public void Invoke() { foreach (var a in _ouvintes.ToArray()) a(); }
    }
}
namespace UnityEngine.UI
{
    public class Button : Behaviour { public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { } }
}
namespace UnityEngine.EventSystems { internal static class Vazio { } }
