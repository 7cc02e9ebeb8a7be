/*
 * Loads each mod assembly's texts from an embedded JSON resource, merged with an optional loose
 * file beside the assembly. The result is registered with GameTexts and kept by assembly name for
 * the lookups here. Game reads the game's own translations with fallbacks. Language-change notices
 * are gathered into one deferred run of the LanguageChanged handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelsaNex.ModCore;

public static partial class ModCore
{
    /// <summary>A mod's texts in every language, and the game's own texts.</summary>
    public static class Texts
    {
        /// <summary>
        /// True while a deferred LanguageChanged run is queued and has not started yet.
        /// </summary>
        private static bool _languagePending;
        /// <summary>
        /// Keyed by the assembly's simple name; loading again replaces the earlier set.
        /// </summary>
        internal static readonly Dictionary<string, TextSet> ByAssembly = new Dictionary<string, TextSet>();

        public static string Language { get { Core.Ensure(); return TextLanguage.Current; } }

        public static event Action LanguageChanged;

        internal static string Lookup(string assemblyName, string key, string fallback)
        {
            // The fallback is returned for a null name, an unknown assembly, or a key the set
            // lacks.
            if (assemblyName == null || !ByAssembly.TryGetValue(assemblyName, out var set) || !set.Has(key)) return fallback;
            var text = set.Get(key);
            // An empty text, or a text equal to its key, counts as untranslated.
            if (!string.IsNullOrEmpty(text) && text != key) return text;
            return fallback;
        }

        /// <summary>A text from the game's own translations, or the fallback (else the key).</summary>
        public static string Game(string key, string fallback = null)
        {
            // While the language is not ready, the game's translator is not called and the
            // fallback, or else the key, is returned.
            if (!TextLanguage.Ready) {
                _ = TextLanguage.Current;
                return fallback ?? key;
            }
            try {
                // Called with an empty argument array, so the text is rendered without
                // substitutions.
                var text = DiceKingdoms.Interface.ITextElement.L(key,
                    new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DiceKingdoms.Interface.ITextElement>(0L)).Render;
                // Empty results, the key itself, and text starting with "No translation found" all
                // count as missing.
                if (string.IsNullOrEmpty(text) || text == key || text.StartsWith("No translation found", StringComparison.Ordinal))
                    return fallback ?? key;
                return text;
            } catch (Exception e) {
                CoreLog.Once("texts:game", "texts: game text '" + key + "' could not be read: " + e.Message);
                return fallback ?? key;
            }
        }

        internal static string LookupAny(string key, string fallback)
        {
            // Searches every loaded set and returns the first usable text in the dictionary's
            // enumeration order.
            foreach (var set in ByAssembly.Values) {
                if (set.Has(key)) {
                    var text = set.Get(key);
                    if (!string.IsNullOrEmpty(text) && text != key) return text;
                }
            }
            return fallback;
        }

        internal static void RaiseLanguageChanged()
        {
            // Calls made before the queued run starts add nothing, so several changes produce one
            // run.
            if (_languagePending) return;
            _languagePending = true;
            HotkeyKeys.Later(RunLanguageChanged);
        }

        private static void RunLanguageChanged()
        {
            // Cleared before the handlers run, so a change raised during them queues another run.
            _languagePending = false;
            CoreLog.Info("texts: redrawing for the language '" + TextLanguage.Current + "'");
            var list = LanguageChanged;
            if (list == null) return;
            foreach (var h in list.GetInvocationList()) {
                try { ((Action)h)(); }
                catch (Exception e) { CoreLog.Error("Texts.LanguageChanged handler failed: " + e); }
            }
        }

        /// <summary>
        /// NoInlining keeps GetCallingAssembly pointing at the mod that called Load.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TextSet Load(string resource = "texts.json", string section = null)
            => Load(Assembly.GetCallingAssembly(), resource, section);

        /// <summary>
        /// Loads an assembly's built-in texts, merged with a loose "&lt;assembly&gt;.texts.json"
        /// beside it when there is one.
        /// </summary>
        public static TextSet Load(Assembly assembly, string resource = "texts.json", string section = null)
        {
            Core.Ensure();
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            var name = assembly.GetName().Name;
            // This empty set remains when the resource is missing or cannot be read, so Load still
            // returns and registers a set.
            var texts = new TextSet { Source = name };
            try {
                using (var stream = FindResource(assembly, resource)) {
                    if (stream != null) {
                        using (var reader = new StreamReader(stream)) texts = TextSet.Parse(reader.ReadToEnd(), section, name);
                    } else {
                        CoreLog.Warn("texts: '" + resource + "' is not built into " + name + " (EmbeddedResource with LogicalName=\"" + resource + "\")");
                    }
                }
            } catch (Exception e) {
                CoreLog.Error("texts: " + name + " '" + resource + "' could not be read: " + e.Message);
            }
            var loose = LooseFile(assembly);
            if (loose != null && File.Exists(loose)) {
                try {
                    // The loose file is parsed without a section; if parsing throws, Merge is
                    // skipped and the embedded texts stay as they were.
                    var extra = TextSet.Parse(File.ReadAllText(loose), null, loose);
                    texts.Merge(extra);
                    CoreLog.Info("texts: " + name + " uses " + extra.Count + " key(s) from " + Path.GetFileName(loose));
                } catch (Exception e) {
                    CoreLog.Warn("texts: " + Path.GetFileName(loose) + " has a mistake and was left out (" + e.Message + ")");
                }
            }
            // Only the count and the first missing key are logged.
            var missing = texts.MissingEnglish();
            if (missing.Count > 0)
                CoreLog.Warn("texts: " + name + " has " + missing.Count + " key(s) without English (the fallback language), e.g. " + missing[0]);
            // Each Load adds its set to GameTexts, including a repeated load for the same
            // assembly.
            GameTexts.Add(texts);
            ByAssembly[name] = texts;
            return texts;
        }

        public static string LooseFile(Assembly assembly)
        {
            var location = assembly?.Location;
            if (!string.IsNullOrEmpty(location))
                return Path.Combine(Path.GetDirectoryName(location) ?? "", Path.GetFileNameWithoutExtension(location) + ".texts.json");
            return null;
        }

        private static Stream FindResource(Assembly assembly, string resource)
        {
            // An exact resource name is tried first, then the first name ending in "." plus the
            // resource, ignoring case, such as "Foo.Resources.texts.json".
            var stream = assembly.GetManifestResourceStream(resource);
            if (stream != null) return stream;
            foreach (var name in assembly.GetManifestResourceNames()) {
                if (name.EndsWith("." + resource, StringComparison.OrdinalIgnoreCase))
                    return assembly.GetManifestResourceStream(name);
            }
            return null;
        }
    }
}
