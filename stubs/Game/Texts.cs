// Stand-in for the game's texts (namespace DiceKingdoms.Interface): ITextElement and its Localized
// element, which draws a localization key in the selected language with its own arguments;
// StructuredText and its Builder, which put formattable sentences together; and the text table the
// game's assets load. Not the game's code: plain objects doing that work.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace DiceKingdoms.Interface
{
    /// <summary>A piece of text the interface draws (an IL2CPP interface, a class through Il2CppInterop).</summary>
    public class ITextElement : Il2CppSystem.Object
    {
        public ITextElement() { }
        public ITextElement(IntPtr pointer) : base(pointer) { }

        /// <summary>The text of a localization key, its placeholders filled by the arguments.</summary>
        public static Localized L(string key, Il2CppReferenceArray<ITextElement> arguments) =>
            new Localized { key = key, arguments = arguments ?? new Il2CppReferenceArray<ITextElement>(0) };

        /// <summary>The text as it is drawn now.</summary>
        public virtual string Render => "";

        /// <summary>A localization key with its arguments.</summary>
        public sealed class Localized : ITextElement
        {
            public string key;
            public Il2CppReferenceArray<ITextElement> arguments;

            public Localized() { }
            public Localized(IntPtr pointer) : base(pointer) { }

            /// <summary>The key's text in the selected language, "{n}" filled by argument n.</summary>
            public override string Render
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    string code = LocalizationSettings.SelectedLocale?.Identifier.Code ?? "";
                    if (TextTable.Current == null || !TextTable.Current.TryGet(code, key, out var text))
                        return "No translation found for '" + key + "' in " + code;
                    return StructuredText.Fill(text, arguments);
                }
            }
        }
    }

    /// <summary>
    /// A text made of formattable sentences, each with the elements its placeholders may name; drawn
    /// anew on every Render, so it follows the language.
    /// </summary>
    public class StructuredText : Il2CppSystem.Object
    {
        private readonly List<(Il2CppSystem.FormattableString Sentence, Il2CppReferenceArray<ITextElement> Elements)> _parts = new();

        public StructuredText() { }
        public StructuredText(IntPtr pointer) : base(pointer) { }

        /// <summary>One sentence, put together by the builder as the game's code does.</summary>
        public StructuredText(Il2CppSystem.FormattableString sentence)
        {
            var builder = new Builder();
            builder.Add(sentence, new Il2CppReferenceArray<ITextElement>(0));
            _parts.AddRange(builder.Build()._parts);
        }

        private StructuredText Own => Self as StructuredText ?? this;

        public string Render()
        {
            var text = new System.Text.StringBuilder();
            foreach (var (sentence, elements) in Own._parts)
                text.Append(Fill(string.Format(sentence.Format,
                    sentence.GetArguments().Select(a => (object)Draw(a)).ToArray()), elements));
            return text.ToString();
        }

        /// <summary>One text after the other.</summary>
        public static StructuredText operator +(StructuredText a, StructuredText b)
        {
            var sum = new StructuredText();
            if (a is not null) sum._parts.AddRange(a.Own._parts);
            if (b is not null) sum._parts.AddRange(b.Own._parts);
            return sum;
        }

        private static readonly Regex Placeholder = new(@"\{(\d+)\}", RegexOptions.Compiled);

        /// <summary>"{n}" in a text replaced by element n drawn; other braces stay.</summary>
        internal static string Fill(string text, Il2CppReferenceArray<ITextElement> elements)
        {
            if (string.IsNullOrEmpty(text) || elements == null || elements.Length == 0) return text;
            return Placeholder.Replace(text, m =>
                int.TryParse(m.Groups[1].Value, out int i) && i < elements.Length ? elements[i]?.Render ?? "" : m.Value);
        }

        /// <summary>An argument as the game draws it: a player by name.</summary>
        private static string Draw(Il2CppSystem.Object argument) => argument switch
        {
            null => "",
            DiceKingdoms.Game.Player player => player.UserName,
            _ => argument.ToString(),
        };

        /// <summary>Puts sentences together into a structured text.</summary>
        public sealed class Builder : Il2CppSystem.Object
        {
            private readonly List<(Il2CppSystem.FormattableString, Il2CppReferenceArray<ITextElement>)> _parts = new();

            public Builder() { }
            public Builder(IntPtr pointer) : base(pointer) { }

            /// <summary>Adds a whole formattable sentence; its text may name the elements as "{n}".</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Add(Il2CppSystem.FormattableString formattable, Il2CppReferenceArray<ITextElement> arguments)
            {
                if (formattable != null)
                    ((Self as Builder) ?? this)._parts.Add((formattable, arguments ?? new Il2CppReferenceArray<ITextElement>(0)));
            }

            public StructuredText Build()
            {
                var text = new StructuredText();
                text._parts.AddRange(((Self as Builder) ?? this)._parts);
                return text;
            }
        }
    }

    /// <summary>The game's localization table: per language code, the text of each key.</summary>
    public class TextTable : ScriptableObject
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new();

        public TextTable() { }
        public TextTable(IntPtr pointer) : base(pointer) { }

        /// <summary>The table the game loaded.</summary>
        public static TextTable Current { get; set; }

        private TextTable Own => Self as TextTable ?? this;

        public void Set(string code, string key, string text)
        {
            var languages = Own._languages;
            if (!languages.TryGetValue(code, out var texts)) languages[code] = texts = new Dictionary<string, string>();
            texts[key] = text;
        }

        /// <summary>The key's text in the language.</summary>
        public bool TryGet(string code, string key, out string text)
        {
            text = null;
            return Own._languages.TryGetValue(code, out var texts) && texts.TryGetValue(key, out text);
        }
    }
}
