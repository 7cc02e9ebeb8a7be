// Stand-in for BepInEx, the game's mod loader (IL2CPP flavour): its folders, plugin metadata and
// chainloader, per-plugin config files and logging, and native detours. Not the real loader: the
// host (example, tests) sets Paths.GameRootPath and loads a plugin through
// IL2CPPChainloader.Instance.LoadPlugin; native functions are managed delegates behind function
// pointers (see NativeFunctions).
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    /// <summary>The loader's folders, all under GameRootPath (which the host may set).</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "ModCoreGame");

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        /// <summary>Creates the loader's config and cache folders, as an installed loader has them.</summary>
        public static void CreateFolders()
        {
            foreach (var dir in new[] { ConfigPath, CachePath })
                Directory.CreateDirectory(dir);
        }
    }

    /// <summary>Marks a plugin class with its id, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>A loaded plugin as the chainloader lists it.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The base of an IL2CPP plugin: its log and its config file, then Load().</summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public abstract void Load();
    }

    /// <summary>Finds, builds and starts plugins; keeps the list of those loaded.</summary>
    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>Loads one plugin class as the loader does: lists it under its GUID, builds it and calls Load().</summary>
        public BasePlugin LoadPlugin(Type pluginType)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>();
            Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
            var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    /// <summary>
    /// Stand-in native functions. The game's "native code" is a managed delegate behind a function
    /// pointer; a game stand-in calls its native function only through this class, so a detour
    /// (INativeDetour.CreateAndApply) redirects the call.
    ///
    /// How a game stand-in declares and calls a hookable native method (e.g. BuildData.DoAction):
    ///
    ///   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    ///   private delegate byte DoActionFn(IntPtr self, IntPtr action, IntPtr method);
    ///
    ///   // The game's own implementation (a non-generic delegate type; IL2CPP convention: the
    ///   // object, the arguments, then the method-info pointer).
    ///   private static readonly DoActionFn NativeDoAction = DoActionNative;
    ///
    ///   // The method-info field, named as Il2CppInterop names it ("NativeMethodInfoPtr_" + method
    ///   // name [+ "_" + anything]), so Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldFor
    ///   // GeneratedMethod finds it; its value is a block whose first word is the function pointer.
    ///   private static readonly IntPtr NativeMethodInfoPtr_DoAction_Public_Boolean_BuildAction_0 =
    ///       NativeFunctions.MethodInfo(NativeDoAction);
    ///
    ///   public bool DoAction(BuildAction action) =>
    ///       NativeFunctions.Get&lt;DoActionFn&gt;(NativeMethodInfoPtr_DoAction_Public_Boolean_BuildAction_0)
    ///           (Pointer, action.Pointer, NativeMethodInfoPtr_DoAction_Public_Boolean_BuildAction_0) != 0;
    ///
    /// Get gives the current function: the latest detour of it if there is one, else the game's
    /// own. A function pointer made here is called as its managed delegate, never through a native
    /// thunk, so exceptions travel as usual.
    /// </summary>
    public static class NativeFunctions
    {
        // Function pointer -> the delegate behind it (also keeps the delegate alive).
        private static readonly Dictionary<IntPtr, Delegate> Known = new();
        // Target function pointer -> the function its calls go to now.
        private static readonly Dictionary<IntPtr, IntPtr> Detours = new();

        /// <summary>The function pointer of a delegate; the delegate is kept alive.</summary>
        public static IntPtr PointerOf(Delegate function)
        {
            var fn = Marshal.GetFunctionPointerForDelegate(function);
            lock (Known) Known[fn] = function;
            return fn;
        }

        /// <summary>A new method-info block whose first word is the function's pointer.</summary>
        public static IntPtr MethodInfo(Delegate function)
        {
            var block = Memory.Alloc(16);
            Marshal.WriteIntPtr(block, PointerOf(function));
            return block;
        }

        /// <summary>Where calls of a function go now: its latest detour, or the function itself.</summary>
        public static IntPtr Resolve(IntPtr function)
        {
            lock (Detours) return Detours.TryGetValue(function, out var to) ? to : function;
        }

        /// <summary>The current function of a method-info block, as a delegate of type T.</summary>
        public static T Get<T>(IntPtr methodInfo) where T : Delegate =>
            AsDelegate<T>(Resolve(Marshal.ReadIntPtr(methodInfo)));

        /// <summary>A function pointer as a delegate of type T (the very function, not its detour).</summary>
        public static T AsDelegate<T>(IntPtr function) where T : Delegate
        {
            Delegate known;
            lock (Known) Known.TryGetValue(function, out known);
            if (known == null) return Marshal.GetDelegateForFunctionPointer<T>(function);
            return known as T ?? (T)Delegate.CreateDelegate(typeof(T), known.Target, known.Method);
        }

        internal static void Redirect(IntPtr target, IntPtr to)
        {
            lock (Detours) Detours[target] = to;
        }
    }

    /// <summary>A detour of a native function to a managed delegate.</summary>
    public interface INativeDetour
    {
        /// <summary>
        /// Redirects calls of the function at <paramref name="original"/> to <paramref name="target"/>;
        /// <paramref name="trampoline"/> calls what the function did before (the game's own code,
        /// or an earlier detour).
        /// </summary>
        static INativeDetour CreateAndApply<T>(IntPtr original, T target, out T trampoline) where T : Delegate
        {
            var trampolinePtr = NativeFunctions.Resolve(original);
            NativeFunctions.Redirect(original, NativeFunctions.PointerOf(target));
            trampoline = NativeFunctions.AsDelegate<T>(trampolinePtr);
            return new NativeDetour();
        }
    }

    internal sealed class NativeDetour : INativeDetour { }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>"[Level  :Source] text", as the loader's console shows a line.</summary>
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    /// <summary>A named log source; its lines go to Logger.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>
    /// The loader's log: every line of every source is written to the console and kept in
    /// Lines for a test or run to read.
    /// </summary>
    public static class Logger
    {
        private static readonly List<LogEventArgs> Kept = new();

        /// <summary>Whether lines are also written to the console (on by default).</summary>
        public static bool WriteToConsole { get; set; } = true;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        /// <summary>Every line logged so far, as the console shows them.</summary>
        public static IReadOnlyList<string> Lines
        {
            get { lock (Kept) return Kept.Select(e => e.ToString()).ToArray(); }
        }

        internal static void Write(LogEventArgs e)
        {
            lock (Kept) Kept.Add(e);
            if (WriteToConsole) Console.WriteLine(e.ToString());
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plugin's config file: "[Section]" headers, "# " comments and "Key = Value" lines. Bind
    /// reads an entry's value from the file (or takes the default) and writes the file back (values only).
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        // Values read from the file for keys not bound yet.
        private readonly Dictionary<(string Section, string Key), string> _orphans = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            ConfigEntry<T> entry;
            lock (_entries)
            {
                if (_entries.TryGetValue((section, key), out var existing))
                    return (ConfigEntry<T>)existing;
                entry = new ConfigEntry<T>(this, defaultValue);
                _entries[(section, key)] = entry;
                if (_orphans.Remove((section, key), out var text))
                    entry.SetSerializedValue(text, raise: false);
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again; entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
                ConfigEntryBase entry;
                lock (_entries)
                {
                    if (!_entries.TryGetValue((section, key), out entry))
                    {
                        _orphans[(section, key)] = value;
                        continue;
                    }
                }
                entry.SetSerializedValue(value, raise: true);
            }
        }

        /// <summary>Writes every bound entry (and values read for unbound ones) to the file.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            List<(string Section, string Key, string Value)> all;
            lock (_entries)
            {
                all = _entries.Select(p => (p.Key.Section, p.Key.Key, p.Value.GetSerializedValue()))
                    .Concat(_orphans.Select(p => (p.Key.Section, p.Key.Key, p.Value)))
                    .ToList();
            }
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var e in group) text.AppendLine($"{e.Key} = {e.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file) { ConfigFile = file; }

        /// <summary>The value as the file holds it (the settings are strings and bools).</summary>
        public string GetSerializedValue() => BoxedValue switch
        {
            null => "",
            bool b => b ? "true" : "false",
            var value => value.ToString(),
        };

        internal void SetSerializedValue(string text, bool raise)
        {
            object value;
            try { value = SettingType == typeof(string) ? text : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { return; }   // a value that does not parse keeps the current one
            Set(value, raise, save: false);
        }

        internal abstract void Set(object value, bool raise, bool save);
    }

    /// <summary>One setting; setting Value saves the file and raises SettingChanged.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public override Type SettingType => typeof(T);
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T defaultValue)
            : base(file)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set => Set(value, raise: true, save: true);
        }

        public override object BoxedValue => Value;

        internal override void Set(object value, bool raise, bool save)
        {
            var v = (T)value;
            if (EqualityComparer<T>.Default.Equals(v, _value)) return;
            _value = v;
            if (save) ConfigFile.Save();
            if (raise) SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
