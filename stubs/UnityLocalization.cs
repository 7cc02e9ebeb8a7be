// Stand-in for Unity's Localization package (UnityEngine.Localization): locales with their
// identifier codes, and the settings' selected locale, whose change raises SelectedLocaleChanged.
namespace UnityEngine.Localization
{
    /// <summary>A locale's identity: its code, e.g. <c>en</c> or <c>pt-BR</c>.</summary>
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }

        public string Code { get; }
    }

    /// <summary>A language the game can show its texts in.</summary>
    public class Locale : ScriptableObject
    {
        private LocaleIdentifier _identifier;

        public Locale() { }
        public Locale(IntPtr pointer) : base(pointer) { }

        private Locale Own => Self as Locale ?? this;

        public LocaleIdentifier Identifier
        {
            get => Own._identifier;
            set => Own._identifier = value;
        }

        public static Locale CreateLocale(string code)
        {
            var locale = ScriptableObject.CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>The game's localization settings: the locale it shows its texts in.</summary>
    public static class LocalizationSettings
    {
        private static Locale _selected;

        /// <summary>Setting another locale raises <see cref="SelectedLocaleChanged"/> with it.</summary>
        public static Locale SelectedLocale
        {
            get => _selected != null ? _selected : null;
            set
            {
                if (value == _selected) return;
                _selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static Il2CppSystem.Action<Locale> SelectedLocaleChanged { get; set; }
    }
}
