// Stand-in de BepInEx.Core.dll e BepInEx.Unity.IL2CPP.dll: o carregador de plugins, o .cfg de
// verdade em Paths.ConfigPath e o log (console e Logger.Listeners).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public SemanticVersioning.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new SemanticVersioning.Version(Version); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
        public string Location { get; internal set; }
        public PluginInfo(BepInPlugin metadata, string location) { Metadata = metadata; Location = location; }
        internal void PorInstancia(object o) => Instance = o;
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = "";
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        // O anfitrião diz onde fica a pasta do jogo.
        public static void Definir(string pastaDoJogo) { GameRootPath = pastaDoJogo; Directory.CreateDirectory(ConfigPath); Directory.CreateDirectory(PluginPath); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile Arquivo;
        public Type SettingType => DefaultValue.GetType();
        internal static string Texto(object v) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            null => "",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
        internal static object Ler(string s, Type t)
        {
            s = s.Trim();
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _valor;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _valor;
            // Every change saves the file, even when SaveOnConfigSet is false; in BepInEx a
            // changed entry only saves the file when SaveOnConfigSet is true.
            set { if (Equals(_valor, value)) return; _valor = value; Arquivo?.Save(); SettingChanged?.Invoke(this, EventArgs.Empty); }
        }
        internal void PorSemSalvar(T v) => _valor = v;
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // O .cfg como o BepInEx escreve: [Seção], comentários com a descrição e o padrão, chave = valor.
    // Chaves do arquivo que ninguém pediu ficam guardadas e voltam ao arquivo.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entradas = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> _orfas = new Dictionary<(string, string), string>();
        readonly string _cabecalho;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = configPath;
            _cabecalho = owner != null ? $"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n" : "";
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            lock (_entradas)
            {
                _orfas.Clear();
                string secao = "";
                foreach (var bruta in File.ReadAllLines(ConfigFilePath))
                {
                    var l = bruta.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    if (l.StartsWith("[") && l.EndsWith("]")) { secao = l.Substring(1, l.Length - 2).Trim(); continue; }
                    int i = l.IndexOf('=');
                    if (i <= 0) continue;
                    string chave = l.Substring(0, i).Trim(), valor = l.Substring(i + 1).Trim();
                    if (_entradas.TryGetValue((secao, chave), out var e))
                        try { e.BoxedValue = ConfigEntryBase.Ler(valor, e.SettingType); } catch { }
                    else _orfas[(secao, chave)] = valor;
                }
            }
        }

        /// <summary>
        /// Only a plain description string is taken, so there are no acceptable-value lists or
        /// ranges and values are never clamped, unlike BepInEx's Bind with a ConfigDescription.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_entradas)
            {
                if (_entradas.TryGetValue((section, key), out var ja)) return (ConfigEntry<T>)ja;
                var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
                e.PorSemSalvar(defaultValue);
                if (_orfas.TryGetValue((section, key), out var texto))
                {
                    try { e.PorSemSalvar((T)ConfigEntryBase.Ler(texto, typeof(T))); } catch { }
                    _orfas.Remove((section, key));
                }
                _entradas[(section, key)] = e;
                e.Arquivo = this;
                if (SaveOnConfigSet) Save();
                return e;
            }
        }

        public void Save()
        {
            lock (_entradas)
            {
                var sb = new StringBuilder(_cabecalho);
                var secoes = _entradas.Keys.Select(k => k.Item1).Concat(_orfas.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var s in secoes)
                {
                    sb.Append('\n').Append('[').Append(s).Append("]\n");
                    foreach (var e in _entradas.Values.Where(e => e.Section == s).OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        sb.Append('\n');
                        if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Texto(e.DefaultValue)).Append('\n');
                        sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Texto(e.BoxedValue)).Append('\n');
                    }
                    foreach (var o in _orfas.Where(o => o.Key.Item1 == s)) sb.Append('\n').Append(o.Key.Item2).Append(" = ").Append(o.Value).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable
    {
        LogLevel LogLevelFilter { get; }
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class LogEventArgs : EventArgs
    {
        public ILogSource Source { get; }
        public LogLevel Level { get; }
        public object Data { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        // O console está sempre ouvindo; o anfitrião pode pôr outros (um arquivo, os testes).
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new Console() };
        public static ManualLogSource CreateLogSource(string nome) => new ManualLogSource(nome);
        internal static void Espalhar(LogEventArgs e)
        {
            ILogListener[] ouvintes;
            lock (Listeners) ouvintes = Listeners.ToArray();
            foreach (var o in ouvintes)
                if ((o.LogLevelFilter & e.Level) != 0)
                    try { o.LogEvent(e.Source, e); } catch { }
        }
        sealed class Console : ILogListener
        {
            public LogLevel LogLevelFilter => LogLevel.All;
            public void LogEvent(object sender, LogEventArgs e) { lock (this) System.Console.WriteLine(e.ToString()); }
            public void Dispose() { }
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Espalhar(new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        /// <summary>
        /// Only the Info and Warning helpers exist here; BepInEx's ManualLogSource also has
        /// LogFatal, LogError, LogMessage and LogDebug.
        /// </summary>
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false, meta);
        }
        public abstract void Load();

        // Registra o tipo no IL2CPP e o põe num objeto que dura entre as cenas, como o BepInEx faz.
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (_dono == null)
            {
                _dono = new UnityEngine.GameObject("BepInEx_Manager") { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_dono);
            }
            return (T)(object)_dono.AddComponent(typeof(T));
        }
        static UnityEngine.GameObject _dono;
    }

    // O carregador: acha a classe [BepInPlugin] do assembly, registra o PluginInfo e chama Load.
    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; private set; }
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();

        public static IL2CPPChainloader Iniciar() => Instance ??= new IL2CPPChainloader();

        /// <summary>
        /// Only the first non-abstract [BepInPlugin] type in one given assembly is loaded, with no
        /// dependency, incompatibility or process checks and no scan of the plugins folder, all of
        /// which BepInEx's chainloader does before calling Load.
        /// </summary>
        public BasePlugin Carregar(System.Reflection.Assembly asm)
        {
            var tipo = asm.GetTypes().FirstOrDefault(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract
                && Attribute.GetCustomAttribute(t, typeof(BepInPlugin)) != null);
            if (tipo == null) throw new InvalidOperationException("nenhum [BepInPlugin] em " + asm.GetName().Name);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(tipo, typeof(BepInPlugin));
            var info = new PluginInfo(meta, asm.Location);
            // A second plugin with the same GUID replaces the first entry here, where BepInEx's
            // chainloader loads only one plugin per GUID and skips the rest.
            Plugins[meta.GUID] = info;
            System.Console.WriteLine($"[Message:   BepInEx] Loading [{meta.Name} {meta.Version}]");
            var plugin = (BasePlugin)Activator.CreateInstance(tipo);
            info.PorInstancia(plugin);
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) => new Il2CppSystem.Collections.IEnumerator(self);
    }
}

namespace BepInEx.Unity.IL2CPP.Hook { internal static class Vazio { } }
