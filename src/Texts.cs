using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelsaNex.ModCore;

/// <summary>
/// A set of texts by key, each written in one or more languages.
/// </summary>
public sealed class TextSet
{
    /// <summary>
    /// Keys starting with this stand for a literal text of the game's own.
    /// </summary>
    public const string GameLiteralPrefix = "game:";

    /// <summary>
    /// Keys starting with this stand for a key of the game's own texts.
    /// </summary>
    public const string GameKeyPrefix = "gamekey:";

    /// <summary>
    /// Keys are matched exactly. The language dictionaries for each key are made in Parse and Merge
    /// and ignore case, so "EN" and "en" are one language.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _texts = new(StringComparer.Ordinal);

    /// <summary>
    /// Where the texts were read from.
    /// </summary>
    public string Source { get; internal set; } = "";

    /// <summary>
    /// All keys in the set.
    /// </summary>
    public IEnumerable<string> Keys => _texts.Keys;

    /// <summary>
    /// How many keys the set holds.
    /// </summary>
    public int Count => _texts.Count;

    /// <summary>
    /// Whether the set holds a key.
    /// </summary>
    public bool Has(string? key) => key != null && _texts.ContainsKey(key);

    /// <summary>
    /// Every language any text of the set is written in.
    /// </summary>
    public IReadOnlyCollection<string> Languages
    {
        get
        {
            // Built anew on each read. It ignores case, so "pt-br" and "pt-BR" on different keys
            // count once.
            var languages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var byLanguage in _texts.Values)
                foreach (var language in byLanguage.Keys)
                    languages.Add(language);
            return languages;
        }
    }

    /// <summary>
    /// The text for a key in the game's current language, or the key itself when there is none.
    /// </summary>
    public string Get(string? key) => Get(key, TextLanguage.Current);

    /// <summary>
    /// The text for a key in the game's current language, with its plural forms picked
    /// and the values put in. A text that does not format is returned as it is.
    /// </summary>
    public string Get(string? key, params object[] values)
    {
        // Read once, so the text and its plural rules are picked for the same code.
        var language = TextLanguage.Current;
        var text = Get(key, language);
        if (values == null || values.Length == 0) return text;
        try
        {
            // Plural rules follow the language the text was found in, not the game's. With the
            // game in "ru" and only an english text, "{0:turn|turns}" is counted the english way.
            text = TextPlural.Resolve(text, UsedLanguage(key, language), i =>
            {
                // Only whole-number types count. A missing position, a floating-point or decimal
                // value or a string gives null, and so the last form.
                if (i >= values.Length || !IsWhole(values[i])) return null;
                return Convert.ToInt64(values[i], CultureInfo.InvariantCulture);
            });
            // The plural phrases are plain words by now, so only placeholders like "{0}" take
            // values here.
            return string.Format(CultureInfo.InvariantCulture, text, values);
        }
        catch (FormatException)
        {
            // The text comes back with its plural forms picked but no values put in.
            return text;
        }
    }

    /// <summary>
    /// The text for a key in a language, falling back to english, or the key itself when there is none.
    /// </summary>
    public string Get(string? key, string? language)
    {
        // A null key gives an empty text, not the key.
        if (key == null) return "";
        if (_texts.TryGetValue(key, out var byLanguage) && TextLanguage.Pick(byLanguage, language, true, out var text, out _))
            return text!;
        // An unknown key, or one with no text in this language or english, shows as the key
        // itself.
        return key;
    }

    /// <summary>
    /// The text for a key in a language or one of its regions, without falling back to english.
    /// </summary>
    public bool TryGetOwn(string? key, string? language, out string? text, out string? usedLanguage)
    {
        text = null;
        usedLanguage = null;
        // With english left out, a caller can tell a real translation from the fallback.
        return key != null && _texts.TryGetValue(key, out var byLanguage)
            && TextLanguage.Pick(byLanguage, language, false, out text, out usedLanguage);
    }

    private string UsedLanguage(string? key, string? language)
    {
        // This makes the same pick as Get, so the plural rules match the returned text. It gives
        // "en" when nothing is found, where Get shows the key.
        if (key == null || !_texts.TryGetValue(key, out var byLanguage) || !TextLanguage.Pick(byLanguage, language, true, out _, out var used))
            return "en";
        return used!;
    }

    private static bool IsWhole(object? value) =>
        value is int || value is long || value is short || value is byte || value is uint || value is ushort || value is sbyte;

    /// <summary>
    /// Takes over the texts of another set; where both have a language of a key, the other set's wins.
    /// </summary>
    public void Merge(TextSet? over)
    {
        if (over == null) return;
        foreach (var entry in over._texts)
        {
            // A new key gets its own case-insensitive dictionary, as Parse makes. The other set's
            // dictionaries are not shared.
            if (!_texts.TryGetValue(entry.Key, out var byLanguage))
                _texts[entry.Key] = byLanguage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only the languages the other set has are overwritten. This set's other languages for
            // the key stay.
            foreach (var language in entry.Value)
                byLanguage[language.Key] = language.Value;
        }
    }

    /// <summary>
    /// The keys of the set's own texts that have no english text.
    /// </summary>
    public List<string> MissingEnglish()
    {
        var missing = new List<string>();
        // Keys that point at the game's texts need no english of their own.
        foreach (var entry in _texts)
            if (!entry.Key.StartsWith(GameLiteralPrefix, StringComparison.Ordinal)
                && !entry.Key.StartsWith(GameKeyPrefix, StringComparison.Ordinal)
                && !entry.Value.ContainsKey("en"))
                missing.Add(entry.Key);
        return missing;
    }

    /// <summary>
    /// Reads a set from JSON: an object of keys, each either a text in english or an
    /// object of texts by language. With a section, only that member of the root is read,
    /// and a missing section gives an empty set.
    /// </summary>
    public static TextSet Parse(string json, string? section = null, string source = "")
    {
        var set = new TextSet { Source = source };
        // Comments and trailing commas are accepted. JSON that still does not parse throws from
        // here.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
        var root = document.RootElement;
        if (section != null)
        {
            // A missing section, or a root that is not an object, is no error: the set is simply
            // empty.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(section, out var inner)) return set;
            root = inner;
        }
        // Texts that are not an object throw here, whether read from the root or from a section.
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("the texts must be an object: { \"key\": { \"en\": \"...\" } }");
        foreach (var entry in root.EnumerateObject())
        {
            var byLanguage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A bare string is the english text.
            if (entry.Value.ValueKind == JsonValueKind.String && entry.Value.GetString()!.Length > 0)
                byLanguage["en"] = entry.Value.GetString()!;
            else if (entry.Value.ValueKind == JsonValueKind.Object)
                foreach (var language in entry.Value.EnumerateObject())
                    if (language.Value.ValueKind == JsonValueKind.String && language.Value.GetString()!.Length > 0)
                        byLanguage[language.Name] = language.Value.GetString()!;
            // A key with no usable text is left out, so it shows as the key. When a key is written
            // twice, the last one stays.
            if (byLanguage.Count > 0) set._texts[entry.Name] = byLanguage;
        }
        return set;
    }
}

/// <summary>
/// The languages a set's texts are written in, keyed by their code.
/// </summary>
internal static class TextLanguage
{
    /// <summary>
    /// Null means the language was never read. Empty means the game has no language selected.
    /// </summary>
    private static string? _current;
    private static int _frame = -1;
    private static bool _listening;

    // Whether the language was asked for before the game could answer, and whether the
    // game can answer now.
    private static bool _early, _ready;

    /// <summary>
    /// The language the game is currently in, as its code, read from the game at most
    /// once a frame. When the game has no selection at all the code is empty.
    /// If the game cannot say yet, the last known code is used, or an empty one, and
    /// the texts are told to pick again once the game's language is first known.
    /// </summary>
    public static string Current
    {
        get
        {
            int frame = UnityEngine.Time.frameCount;
            // The code is cached only for the frame it was read in, and only once a code is known.
            if (_current != null && frame == _frame) return _current;

            var code = Read();
            // The game cannot answer yet. Remember that texts were wanted, so they can pick again
            // later.
            if (code == null)
            {
                _early = true;
                return _current ?? "";
            }

            // The frame is stamped only on a successful read, so a failed read is tried again on
            // the next call.
            _frame = frame;
            var previous = _current;
            _current = code;
            // Reported only when it changed.
            if (previous != code) CoreLog.Info($"texts: the game's language is '{code}'");
            // A switch between two known codes always tells the texts. The first known code tells
            // them only when it is not empty and texts were asked for earlier.
            if (previous != null && previous != code) ModCore.Texts.RaiseLanguageChanged();
            else if (previous == null && _early && code != "")
            {
                // Texts were asked for before the language was known: they pick again now.
                _early = false;
                ModCore.Texts.RaiseLanguageChanged();
            }
            return code;
        }
    }

    /// <summary>
    /// Whether <see cref="Current"/> can be read from the game yet.
    /// </summary>
    internal static bool Ready => _ready;

    private static string? Read()
    {
        // Nothing is read from the game until the callback in Listen has run.
        if (!_ready) return null;
        try
        {
            // No selected locale gives "". That counts as known, unlike null.
            return UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
        }
        catch (Exception ex)
        {
            // Logged once under this key, because a failing read repeats on every use.
            CoreLog.Once("texts:locale",
                $"texts: the game's language could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Hears the game's language change, and marks the language as readable once the
    /// game gets to it.
    /// </summary>
    public static void Listen()
    {
        // This is queued on every call, even when already listening. The language becomes readable
        // only once it runs.
        HotkeyKeys.Later(() =>
        {
            _ready = true;
            CoreLog.Info("texts: the game's language can be read now");
        });
        if (_listening) return;
        try
        {
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged +=
                Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<UnityEngine.Localization.Locale>>(
                    new Action<UnityEngine.Localization.Locale>(OnLocale));
            // Marked only after subscribing worked, so a failed subscription is tried again on the
            // next Listen.
            _listening = true;
        }
        catch (Exception ex)
        {
            // Not listening only means the language is read every frame instead - the
            // texts still pick it up a frame after every change, just without the event.
            CoreLog.Warn($"texts: the game's language-change event is not available, the language is read on every use: {ex.Message}");
        }
    }

    private static void OnLocale(UnityEngine.Localization.Locale? locale)
    {
        // The frame stamp is left alone, so for the rest of this frame Current returns the code
        // from the event.
        var old = _current;
        try { _current = locale == null ? "" : locale.Identifier.Code ?? ""; }
        catch { _current = null; }
        if (_current != old)
        {
            CoreLog.Info($"texts: the game switched its language to '{_current}'");
            ModCore.Texts.RaiseLanguageChanged();
        }
    }

    /// <summary>
    /// "pt-BR" gives "pt". A code with no dash, or one starting with a dash, comes back whole.
    /// </summary>
    private static string BaseOf(string code)
    {
        var dash = code.IndexOf('-');
        return dash <= 0 ? code : code.Substring(0, dash);
    }

    /// <summary>
    /// Picks the text for a language code: the exact code first, then the language
    /// without its region ("pt-BR" and "pt" over each other), then all regions of the
    /// language one by one; and only when nothing else answers - english, when allowed.
    /// Each level is walked over the whole set before the next one is tried, so the
    /// exact code always stands before the language in general, its other regions or
    /// english, no matter which comes first in the file.
    /// </summary>
    public static bool Pick(Dictionary<string, string> byLanguage, string? code, bool english,
        out string? text, out string? used)
    {
        text = null;
        used = null;
        if (byLanguage == null) return false;

        // A null or empty code, as when the game has no selection, goes straight to english.
        if (!string.IsNullOrEmpty(code))
        {
            // A region-less code is as good as itself and the same language's variants:
            // "pt-BR" is tried as "pt-BR" then "pt", and its own variants are last.
            if (byLanguage.TryGetValue(code!, out text))
            {
                used = code;
                return true;
            }
            var baseCode = BaseOf(code!);
            // This is tried only when the code had a region. For "pt" the base is the code itself,
            // which was already tried.
            if (baseCode.Length != code!.Length && byLanguage.TryGetValue(baseCode, out text))
            {
                used = baseCode;
                return true;
            }
            // Regions are compared without case, and the first match the dictionary yields wins.
            // So "pt-PT" can get "pt-BR", and a bare "pt" reaches "pt-BR" here too.
            foreach (var language in byLanguage)
                if (language.Key.IndexOf('-') > 0 && BaseOf(language.Key).Equals(baseCode, StringComparison.OrdinalIgnoreCase))
                {
                    text = language.Value;
                    used = language.Key;
                    return true;
                }
        }
        // TryGetOwn passes false, so it never gets an english text here.
        if (english && byLanguage.TryGetValue("en", out text))
        {
            used = "en";
            return true;
        }
        return false;
    }
}

/// <summary>
/// Picks the form of a plural phrase out of its forms, written inside a text
/// itself: "{0:turn|turns}". The first form is for 1, the second for every other
/// number, and a few languages are counted in their own way. Without a whole number
/// for the position, the last form is used.
/// </summary>
internal static class TextPlural
{
    /// <summary>
    /// This matches "{digits:a|b}" with two or more alternatives and no braces inside them. "{0}"
    /// and "{0:N2}" are left for string.Format.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Choice = new(
        @"\{(\d+):([^{}|]*(?:\|[^{}|]*)+)\}",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    public static string Resolve(string? text, string? language, Func<int, long?> number)
    {
        // A text without a bar holds no plural phrase. Null comes back as null.
        if (text == null || text.IndexOf('|') < 0) return text!;
        return Choice.Replace(text, m =>
        {
            // The position and the alternatives are the text's own, and only formatting
            // puts a value in there - the form is picked now, the value is put in after.
            var position = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var n = number(position);
            var alternatives = m.Groups[2].Value.Split('|');
            // Negative numbers count by their size, so -1 takes the first form. Forms past the
            // written ones are clamped: "ru" with 5 asks for form 2, but "{0:a|b}" only has forms
            // 0 and 1, so the result is "b".
            var form = Math.Min(n == null ? alternatives.Length - 1 : Form(language, Math.Abs(n.Value)),
                alternatives.Length - 1);
            return alternatives[form];
        });
    }

    /// <summary>
    /// The form for a whole number. Most languages count one and not-one, Russian by
    /// its own rules, a few do not make the difference at all.
    /// </summary>
    private static int Form(string? language, long n)
    {
        var code = language ?? "";
        var dash = code.IndexOf('-');
        // Only the language counts, not its region: "pt-BR" is counted as "pt".
        if (dash > 0) code = code.Substring(0, dash);
        switch (code.ToLowerInvariant())
        {
            case "ru": case "uk": case "be":
                // 1, 21 and 101 take form 0. 11 does not.
                if (n % 10 == 1 && n % 100 != 11) return 0;
                // 2 to 4 and 22 to 24 take form 1. 12 to 14 fall through to form 2.
                if (n % 10 is >= 2 and <= 4 && !(n % 100 is >= 12 and <= 14)) return 1;
                return 2;
            case "zh": case "ja": case "ko": case "tr": case "th": case "vi":
                // These languages make no plural difference, so the first form is always used.
                return 0;
            case "fr": case "pt":
                // 0 counts as one here: both 0 and 1 take the first form.
                return n > 1 ? 1 : 0;
            default:
                // 0 takes the second form, like every number but 1.
                return n == 1 ? 0 : 1;
        }
    }
}
