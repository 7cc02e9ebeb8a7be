/*
 * Exercises ModCore's hotkey and text services inside the running game. Hotkeys are added to one
 * shared config file, pressed through the keyboard device, rebound, captured and checked for
 * clashes with each other and with the game's input actions. Texts are loaded from the embedded
 * and loose files and looked up by language, plural count and game key. Every test reads
 * Host.Plugin before any ModCore call and lets frames pass through Host.Frames so handlers run as
 * in play. Hotkeys, texts and the locale are static and outlive a test, so each test switches its
 * hotkeys off, deletes the loose file or sets the locale back to "en" in a finally block.
 */
using BepInEx;
using BepInEx.Configuration;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelsaNex.ModCore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
using Hotkeys = MelsaNex.ModCore.ModCore.Hotkeys;
using Texts = MelsaNex.ModCore.ModCore.Texts;

namespace ModCore.Tests;

// Hotkeys and texts. This assembly embeds InputTextTests.texts.json as its texts.json.
public class InputTextTests
{
    private static ConfigFile _config;
    /// <summary>
    /// Created on first use and shared by every hotkey test; the true argument to ConfigFile makes
    /// it save as soon as it is created.
    /// </summary>
    private static ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "InputTextTests.cfg"), true);

    // A chord goes down in one frame and up in the next.
    private static void Press(params Key[] keys) { Keyboard.current.Press(keys); Host.Frames(2); }

    /// <summary>
    /// Set("") stores an empty chord, which switches the hotkey off. The frame after it lets the
    /// change settle before the next test presses keys.
    /// </summary>
    private static void Off(params Hotkey[] hotkeys) { foreach (var h in hotkeys) h.Set(""); Host.Frames(1); }

    /// <summary>
    /// Builds a fresh Locale from the code and makes it the selected one; Texts.Language is
    /// expected to follow it at once.
    /// </summary>
    private static void Locale(string code) => LocalizationSettings.SelectedLocale = UnityEngine.Localization.Locale.CreateLocale(code);

    // A mod's hotkey, added after the game's data loaded, binds at once and its chord fires it.
    [Fact]
    public void HotkeyPressFiresItsHandler()
    {
        // The discarded read of Host.Plugin comes first in every test, before any ModCore call.
        _ = Host.Plugin;
        int pressed = 0;
        // Keys may be given in any case, order and spelling: "shift+control+h" is stored as
        // "Ctrl+Shift+H", with Ctrl before Shift.
        var hotkey = Hotkeys.Add(Config, "InputTextTests.job", "Job key", "shift+control+h", () => pressed++);
        try
        {
            Assert.Equal("Ctrl+Shift+H", hotkey.Keys);
            Assert.Contains(hotkey, Hotkeys.All);
            Press(Key.LeftCtrl, Key.LeftShift, Key.H);
            Assert.Equal(1, pressed);
        }
        finally { Off(hotkey); }
    }

    /// <summary>
    /// A press must be dropped while the mod's switch is off, while a text field has focus, when
    /// the held modifiers differ from the chord, and while When returns false; the first two cases
    /// are told apart by their log lines.
    /// </summary>
    [Fact]
    public void HotkeyIgnoredWhileModOffTypingOtherModifiersOrWhenFalse()
    {
        _ = Host.Plugin;
        int pressed = 0;
        var hotkey = Hotkeys.Add(Config, "InputTextTests.guards", "Guarded", "Ctrl+J", () => pressed++);
        // The switch returned for this config file gates every hotkey added with that same file.
        var modSwitch = MelsaNex.ModCore.ModCore.Mods.Switch(Config);
        var ui = new GameObject("InputTextTests ui");
        try
        {
            modSwitch.Entry.Value = false;
            Press(Key.LeftCtrl, Key.J);
            Assert.True(Host.Logged("hotkey 'Guarded' (Ctrl+J) pressed, ignored: mod switched off"));
            modSwitch.Entry.Value = true;

            // EventSystem.current is set by hand so the input field activated below belongs to the
            // current event system.
            EventSystem.current = ui.AddComponent<EventSystem>();
            var field = ui.AddComponent<TMP_InputField>();
            field.ActivateInputField();
            Press(Key.LeftCtrl, Key.J);
            Assert.True(Host.Logged("hotkey 'Guarded' (Ctrl+J) pressed, ignored: typing in a text field"));
            field.DeactivateInputField();

            // Ctrl+Shift+J has an extra modifier and a bare J has none, so neither matches Ctrl+J
            // and pressed stays 0.
            Press(Key.LeftCtrl, Key.LeftShift, Key.J);
            Press(Key.J);
            // When is asked at each press: false blocks Ctrl+J, and once it returns true the very
            // next press counts, taking pressed to 1.
            hotkey.When = () => false;
            Press(Key.LeftCtrl, Key.J);
            Assert.Equal(0, pressed);
            hotkey.When = () => true;
            Press(Key.LeftCtrl, Key.J);
            Assert.Equal(1, pressed);
        }
        finally { modSwitch.Entry.Value = true; UnityEngine.Object.Destroy(ui); Off(hotkey); }
    }

    [Fact]
    public void HotkeySetRebindsEmptySwitchesOffResetRestores()
    {
        _ = Host.Plugin;
        int pressed = 0;
        Hotkey changed = null;
        Action<Hotkey> onChanged = h => changed = h;
        Hotkeys.Changed += onChanged;
        var hotkey = Hotkeys.Add(Config, "InputTextTests.set", "Rebound", "Ctrl+K", () => pressed++);
        try
        {
            // Keys changes as soon as Set returns, but Changed is only checked after a frame. From
            // then on Ctrl+K no longer fires and Alt+1 does, so pressed ends at 1.
            hotkey.Set("alt+digit1");
            Assert.Equal("Alt+Digit1", hotkey.Keys);
            Host.Frames(1);
            Assert.Same(hotkey, changed);
            Press(Key.LeftCtrl, Key.K);
            Press(Key.LeftAlt, Key.Digit1);
            Assert.Equal(1, pressed);

            hotkey.Set("ctrl"); // modifiers alone are no chord
            // The stored chord becomes empty, which switches the hotkey off, so Alt+Digit1 no
            // longer counts and pressed stays 1.
            Assert.Equal("", hotkey.Keys);
            Host.Frames(1);
            Press(Key.LeftAlt, Key.Digit1);
            Assert.Equal(1, pressed);

            // Reset brings back the default given to Add, Ctrl+K, which fires again and takes
            // pressed to 2.
            hotkey.Reset();
            Assert.Equal("Ctrl+K", hotkey.Keys);
            Host.Frames(1);
            Press(Key.LeftCtrl, Key.K);
            Assert.Equal(2, pressed);
        }
        finally { Hotkeys.Changed -= onChanged; Off(hotkey); }
    }

    [Fact]
    public void CaptureStoresTheNextChordAndEscapeCancels()
    {
        _ = Host.Plugin;
        string done = null;
        // A hotkey may be added with a null action; this one is only captured, never pressed for
        // effect.
        var hotkey = Hotkeys.Add(Config, "InputTextTests.capture", "Captured", "Ctrl+L", null);
        try
        {
            // Capture takes the next chord pressed as the new binding and reports it to the
            // callback. Escape cancels, reporting the chord that was already stored and leaving it
            // unchanged.
            hotkey.Capture(k => done = k);
            Press(Key.Escape);
            Assert.Equal("Ctrl+L", done);
            Assert.Equal("Ctrl+L", hotkey.Keys);

            hotkey.Capture(k => done = k);
            Press(Key.LeftCtrl, Key.LeftShift, Key.G);
            Assert.Equal("Ctrl+Shift+G", done);
            Assert.Equal("Ctrl+Shift+G", hotkey.Keys);
        }
        finally { Off(hotkey); }
    }

    [Fact]
    public void ClashesNameOtherHotkeysAndTheGamesKeys()
    {
        _ = Host.Plugin;
        var first = Hotkeys.Add(Config, "InputTextTests.clashA", "First", "Ctrl+M", null);
        var second = Hotkeys.Add(Config, "InputTextTests.clashB", "Second", "control+m", null);
        // The game's actions are read from the first InputActionAsset found, by map and action
        // name; Zoom is kept here so its override can be applied and removed.
        var zoom = Resources.FindObjectsOfTypeAll<InputActionAsset>().First().FindAction("Camera/Zoom");
        try
        {
            // "control+m" normalises to the same Ctrl+M, so each hotkey names the other, prefixed
            // by its assembly's name. After the second moves away, the first has no clash left.
            Assert.Equal(["ModCore.Tests: Second"], first.Clashes());
            second.Set("F9");
            Assert.Equal(["the game: Camera / Zoom"], second.Clashes());
            Assert.Empty(first.Clashes());
            second.Set("space");
            Assert.Equal(["the game: Camera / Centre"], second.Clashes());
            // The player's saved override moves the game's key.
            zoom.ApplyBindingOverride(0, "<Keyboard>/f10");
            // With the override in place, F9 is free and F10 clashes, so the game's keys are read
            // with the player's overrides applied.
            second.Set("F9");
            Assert.Empty(second.Clashes());
            second.Set("F10");
            Assert.Equal(["the game: Camera / Zoom"], second.Clashes());
        }
        finally { zoom.RemoveAllBindingOverrides(); Off(first, second); }
    }

    // A mod loads its embedded texts, merged with the loose file beside it.
    [Fact]
    public void LoadReadsEmbeddedTextsAndMergesTheLooseFile()
    {
        _ = Host.Plugin;
        // LooseFile gives the path of the loose texts.json for this assembly. The finally block
        // deletes it and reloads, so later tests see only the embedded texts.
        var loose = Texts.LooseFile(typeof(InputTextTests).Assembly);
        try
        {
            // The loose file adds a new key and a Portuguese greeting, while the English greeting
            // still comes from the embedded texts. Merging therefore happens per language inside a
            // key, not per whole key.
            File.WriteAllText(loose, "{ \"InputTextTests.loose\": \"from the loose file\", \"InputTextTests.greeting\": { \"pt\": \"Olá!\" } }");
            var texts = Texts.Load();
            Assert.Equal("from the loose file", texts.Get("InputTextTests.loose"));
            Assert.Equal("Hello", texts.Get("InputTextTests.greeting"));
            Assert.Equal("Olá!", texts.Get("InputTextTests.greeting", "pt"));
            Assert.Same(texts, Texts.ByAssembly["ModCore.Tests"]);

            // Broken JSON drops the entire loose file and logs the mistake: "built in" and "Olá"
            // come back from the embedded texts.
            File.WriteAllText(loose, "{ broken");
            texts = Texts.Load();
            Assert.Equal("built in", texts.Get("InputTextTests.loose"));
            Assert.Equal("Olá", texts.Get("InputTextTests.greeting", "pt"));
            Assert.True(Host.Logged("texts.json has a mistake and was left out"));
        }
        finally { File.Delete(loose); Texts.Load(); }
    }

    [Fact]
    public void GetPicksLanguageAndPluralFormAndLanguageFollowsTheLocale()
    {
        _ = Host.Plugin;
        var texts = Texts.Load();
        const string greeting = "InputTextTests.greeting", turns = "InputTextTests.turns";
        // "pt-BR" has a text of its own. "pt-PT" falls back to the plain "pt" text "Olá", and
        // "it", having none, falls back to the English "Hello".
        Assert.Equal("Oi", texts.Get(greeting, "pt-BR"));
        Assert.Equal("Olá", texts.Get(greeting, "pt-PT"));
        Assert.Equal("Servus", texts.Get(greeting, "de"));
        Assert.Equal("Hello", texts.Get(greeting, "it"));

        int changed = 0;
        Action onChanged = () => changed++;
        Texts.LanguageChanged += onChanged;
        try
        {
            // Plural forms are chosen per language. English gives 1 the singular and 0 the plural,
            // and the double 1.0 also takes the plural. French puts 0 with the singular. Russian
            // splits 21, 3 and 11 into three forms. Turkish has one form for all counts.
            foreach (var (code, n, expected) in new (string, object, string)[]
            {
                ("en", 1, "1 turn"), ("en", 0, "0 turns"), ("en", 1.0, "1 turns"),
                ("fr", 0, "0 tour"), ("fr", 2, "2 tours"),
                ("ru", 21, "21 ход"), ("ru", 3, "3 хода"), ("ru", 11, "11 ходов"),
                ("tr", 5, "5 tur"),
            })
            {
                Locale(code);
                Assert.Equal(code, Texts.Language);
                Assert.Equal(expected, texts.Get(turns, n));
            }
            // Counted by the language the text was found in: English here.
            Assert.Equal("21 turns", texts.Get("InputTextTests.english", 21));
            // Many changes in one frame reach the handlers once, after the input update.
            Assert.Equal(0, changed);
            // One frame delivers the change queued by all the Locale calls above.
            Host.Frames(1);
            Assert.Equal(1, changed);
        }
        finally { Texts.LanguageChanged -= onChanged; Locale("en"); Host.Frames(1); }
    }

    [Fact]
    public void GameTextsAndTheirReplacements()
    {
        _ = Host.Plugin;
        Texts.Load();
        try
        {
            // Game looks up the game's own localised text by key; an unknown key returns the
            // fallback given.
            Assert.Equal("Europe", Texts.Game("civilization.Europe.name"));
            Assert.Equal("fallback", Texts.Game("InputTextTests.none", "fallback"));

            // game: the sentence the game's code writes, with the game's own argument.
            var arguments = new Il2CppReferenceArray<Il2CppSystem.Object>(1);
            arguments[0] = Il2CppSystem.Object.Box(1);
            // Builds the game's structured text from a format string and one boxed argument. The
            // rendered result is worded differently from the format yet still carries the argument
            // 1, so the replacement applies where the game's code formats the sentence.
            var builder = new StructuredText.Builder();
            builder.Add(Il2CppSystem.Runtime.CompilerServices.FormattableStringFactory.Create(" InputTextTests: {0} farms", arguments),
                new Il2CppReferenceArray<ITextElement>(0));
            Assert.Equal(" 1 farm raised", builder.Build().Render());

            // gamekey: only where the mod has a text of that language.
            Assert.Equal("Viking", Texts.Game("civilization.Viking.name"));
            // Under "de" the mod's text replaces the game's name; under "en" the game's own name
            // stays.
            Locale("de");
            Assert.Equal("Wikinger", Texts.Game("civilization.Viking.name"));
        }
        finally { Locale("en"); Host.Frames(1); }
    }
}
