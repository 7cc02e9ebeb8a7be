/*
 * Keeps custom civilization names and per-civilization text overrides, and substitutes them when
 * the game renders a localized text element. Install puts a prefix on the Render getter and hooks
 * the Rules panel's enable and disable to track which panel is open. The open panel's civilization
 * decides which override is shown, falling back to the local player's. RenderPrefix tries
 * per-civilization overrides first, then game-key texts from GameTexts, then keys shaped
 * civilization.<part>.name, and otherwise lets the game render. Every replacement goes through
 * RenderLikeGame so placeholders still get the element's arguments.
 */
using System.Collections.Generic;
using System.Reflection;
using DiceKingdoms.Interface;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Runtime.CompilerServices;
using UnityEngine;

namespace MelsaNex.ModCore;

/// <summary>Custom civilization names over the game's own rule lookup.</summary>
internal static class CivilizationText
{
	/// <summary>
	/// For example, the name of id 7 is looked up as "civilization." + KeyPart(7) + ".name".
	/// </summary>
	const string Prefix = "civilization.", Suffix = ".name";

	/// <summary>
	/// The text-set key that SetTexts turns into the civilization name instead of a text override.
	/// </summary>
	public const string NameKey = Prefix + "name";

	/// <summary>
	/// Keyed by KeyPart rather than id, so RenderPrefix can match the middle of a render key
	/// directly.
	/// </summary>
	static readonly Dictionary<string, ILocalText> Names = new();

	/// <summary>
	/// The outer key is the game's text key and the inner key a civilization id. Emptied inner maps
	/// are removed, so Texts.Count == 0 keeps meaning no overrides.
	/// </summary>
	static readonly Dictionary<string, Dictionary<int, ILocalText>> Texts =
		new(System.StringComparer.Ordinal);

	/// <summary>The <c>Rules</c> panel while it is open.</summary>
	static DiceKingdoms.Meta.Rules _rules;

	/// <summary>The middle part of the lookup key <c>civilization.&lt;part&gt;.name</c> for a civilization id.</summary>
	public static string KeyPart(int id)
		=> id >= 0 && id <= (int)Civilization.Mongols ? ((Civilization)id).ToString() : id.ToString();

	public static void Set(int id, ILocalText name)
	{
		// A null name drops the custom name, and the game's own name shows again.
		if (name == null) {
			Names.Remove(KeyPart(id));
			return;
		}

		Names[KeyPart(id)] = name;
	}

	public static string NameFor(int id, string fallback)
	{
		try {
			// A null from For also gives the fallback, and so does any exception.
			return Names.TryGetValue(KeyPart(id), out var name) ? name.For(TextLanguage.Current) ?? fallback : fallback;
		} catch {
			return fallback;
		}
	}

	/// <summary>Overrides, by civilization, a game text with the given key.</summary>
	public static void SetText(int civilization, string key, ILocalText text)
	{
		if (string.IsNullOrEmpty(key))
			throw new System.ArgumentException("empty text key", nameof(key));

		// A null text for a key with no entry does nothing instead of creating an empty map.
		if (!Texts.TryGetValue(key, out var byCiv)) {
			if (text == null)
				return;
			Texts[key] = byCiv = new Dictionary<int, ILocalText>();
		}

		if (text == null) {
			byCiv.Remove(civilization);
			// Removing the emptied map keeps the early exit in RenderPrefix valid.
			if (byCiv.Count == 0)
				Texts.Remove(key);
		} else {
			byCiv[civilization] = text;
		}
	}

	/// <summary>
	/// Makes a text set the civilization's own: its name key sets the civilization name and every other
	/// key, bar the game's own ones, overrides that text. Texts from an earlier set are removed first.
	/// </summary>
	public static void SetTexts(int civilization, TextSet set)
	{
		// With onlySets true, overrides set directly through SetText survive a change of set.
		RemoveTexts(civilization, true);
		if (set == null)
			return;

		foreach (var key in set.Keys) {
			// These keys are skipped here; RenderPrefix reads GameKeyPrefix keys from the sets in
			// GameTexts.Keys.
			if (key.StartsWith(TextSet.GameLiteralPrefix, System.StringComparison.Ordinal)
				|| key.StartsWith(TextSet.GameKeyPrefix, System.StringComparison.Ordinal))
				continue;
			if (key == NameKey)
				Set(civilization, new TextSetEntry(set, key));
			else
				SetText(civilization, key, new TextSetEntry(set, key));
		}
	}

	/// <summary>
	/// Removes a civilization's text overrides; with <paramref name="onlySets"/>, only those taken from a
	/// text set. The custom civilization name is kept.
	/// </summary>
	public static void RemoveTexts(int civilization, bool onlySets = false)
	{
		// Emptied keys are collected and removed after the loop, since Texts cannot change while
		// it is enumerated.
		var empty = new List<string>();
		foreach (var (key, byCiv) in Texts) {
			// Without onlySets every override of the civilization goes; with it only TextSetEntry
			// ones.
			if (!onlySets || (byCiv.TryGetValue(civilization, out var text) && text is TextSetEntry))
				byCiv.Remove(civilization);
			if (byCiv.Count == 0)
				empty.Add(key);
		}

		foreach (var key in empty)
			Texts.Remove(key);
	}

	public static void RulesOpened(DiceKingdoms.Meta.Rules __instance) => _rules = __instance;

	public static void RulesClosed(DiceKingdoms.Meta.Rules __instance)
	{
		// Comparing native pointers means disabling some other Rules instance leaves the tracked
		// panel in place.
		if (_rules != null && _rules.Pointer == __instance.Pointer)
			_rules = null;
	}

	/// <summary>The civilization of the open <c>Rules</c> panel, -1 when unknown.</summary>
	internal static int RulesCivilization()
	{
		try {
			return (_rules != null ? _rules.Skins : null) is { } skins ? (int)skins.civilization : -1;
		} catch {
			return -1;
		}
	}

	static int ViewerCivilization()
	{
		// An open Rules panel takes precedence over the local player's own civilization.
		try {
			if (_rules != null && _rules.Skins is { } skins)
				return (int)skins.civilization;
		} catch {
			// A panel whose Skins throws is dropped, so later calls go straight to the local
			// player.
			_rules = null;
		}

		try {
			var player = DiceKingdoms.Game.Player.LocalPlayer;
			return player != null && player.Skins is { } mine ? (int)mine.civilization : -1;
		} catch {
			return -1;
		}
	}

	public static void Install(Harmony harmony)
	{
		try {
			var render = AccessTools.PropertyGetter(typeof(ITextElement.Localized), "Render");
			// Returning here also skips the Rules hooks.
			if (render == null) {
				CoreLog.Warn("ITextElement.Localized.Render not found; civilization names are not shown");
				return;
			}

			harmony.Patch(render,
				prefix: new HarmonyMethod(typeof(CivilizationText), nameof(RenderPrefix)));

			// The Rules hooks are optional; without them ViewerCivilization only uses the local
			// player.
			var opened = AccessTools.Method(typeof(DiceKingdoms.Meta.Rules), "OnEnable");
			var closed = AccessTools.Method(typeof(DiceKingdoms.Meta.Rules), "OnDisable");
			if (opened != null)
				harmony.Patch(opened,
					postfix: new HarmonyMethod(typeof(CivilizationText), nameof(RulesOpened)));
			if (closed != null)
				harmony.Patch(closed,
					postfix: new HarmonyMethod(typeof(CivilizationText), nameof(RulesClosed)));
		} catch (System.Exception ex) {
			CoreLog.Error("civilization name hook failed: " + ex);
		}
	}

	/// <summary>
	/// Renders a text that holds placeholders the way the game does, with the element's own arguments.
	/// </summary>
	static string RenderLikeGame(ITextElement.Localized element, string text)
	{
		// A text without '{' holds no placeholders and is returned unchanged.
		if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
			return text;

		try {
			var arguments = new Il2CppReferenceArray<Il2CppSystem.Object>(1);
			// The text is the single argument of a "{0}" format, built together with the element's
			// own arguments.
			arguments[0] = (Il2CppSystem.String)text;
			var builder = new StructuredText.Builder();
			builder.Add(FormattableStringFactory.Create("{0}", arguments), element.arguments);
			return builder.Build().Render();
		} catch (System.Exception ex) {
			CoreLog.Once("civ:text:render", "text render: " + ex.Message);
			// On failure the unformatted text is shown.
			return text;
		}
	}

	public static bool RenderPrefix(ITextElement.Localized __instance, ref string __result)
	{
		try {
			// With nothing registered anywhere, the game renders as usual without reading the key.
			if (Names.Count == 0 && Texts.Count == 0 && GameTexts.Keys.Count == 0) {
				return true;
			}
			var key = __instance.key;
			if (key == null) {
				return true;
			}

			// Returning false skips the game's getter and uses __result. ViewerCivilization only
			// runs for keys that have overrides.
			if (Texts.TryGetValue(key, out var byCiv) && byCiv.TryGetValue(ViewerCivilization(), out var text)) {
				__result = RenderLikeGame(__instance, text.For(TextLanguage.Current));
				return false;
			}

			// These texts apply whatever the civilization; the first set with its own text for the
			// current language wins.
			if (GameTexts.Keys.TryGetValue(key, out var sets)) {
				var language = TextLanguage.Current;
				foreach (var set in sets)
					if (set.TryGetOwn(TextSet.GameKeyPrefix + key, language, out var own, out _)) {
						__result = RenderLikeGame(__instance, own);
						return false;
					}
			}

			// The length check needs a non-empty middle: the 13-character prefix plus the
			// 5-character suffix make 18, so "civilization.X.name" (19 characters) passes.
			if (Names.Count == 0 || key.Length <= Prefix.Length + Suffix.Length
				|| !key.StartsWith(Prefix, System.StringComparison.Ordinal)
				|| !key.EndsWith(Suffix, System.StringComparison.Ordinal)) {
				return true;
			}

			// For "civilization.7.name" the middle is "7", which matches KeyPart(7) for an id past
			// Mongols.
			if (!Names.TryGetValue(key.Substring(Prefix.Length, key.Length - Prefix.Length - Suffix.Length), out var name)) {
				return true;
			}

			__result = RenderLikeGame(__instance, name.For(TextLanguage.Current));
			return false;
		} catch (System.Exception ex) {
			CoreLog.Once("civ:text", "civilization name hook: " + ex.Message);
			// Any error falls back to the game's own rendering.
			return true;
		}
	}
}

/// <summary>A civilization name, optionally varying by the player's language.</summary>
public sealed class CivilizationName : ILocalText
{
	/// <summary>Languages in the game's language ids, e.g. <c>en</c> or <c>pt-br</c>.</summary>
	public System.Collections.Generic.Dictionary<string, string> ByLanguage { get; } =
		new(System.StringComparer.OrdinalIgnoreCase);

	public CivilizationName(string name, System.Collections.Generic.IReadOnlyDictionary<string, string> byLanguage = null)
	{
		// A null name throws, so For always has a Default to fall back on.
		Default = name ?? throw new System.ArgumentNullException(nameof(name));
		// Null or empty values are skipped, leaving Default to cover those languages.
		if (byLanguage != null)
			foreach (var (language, value) in byLanguage)
				if (!string.IsNullOrEmpty(value))
					ByLanguage[language] = value;
	}

	public string Default { get; }

	/// <summary>
	/// Default is used when Pick finds no text for the code.
	/// </summary>
	public string For(string code)
		=> TextLanguage.Pick(ByLanguage, code, true, out var text, out _) ? text : Default;
}
