using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime;
using UnityEngine;
using DiceKingdoms.Interface;
using MelsaNex.ModCore.Tools;
using BepInEx;
using TMPro;
using HarmonyLib;

namespace MelsaNex.ModCore;

// Texts a mod registered under "game:<the game's own wording>" and "gamekey:<the key the
// game uses>", folded into the game's own text the moment it is built.
internal static class GameTexts
{
    // The game's wording, compared exactly as it is written in its own code, with the
    // white space round it trimmed.
    private static readonly Dictionary<string, List<(TextSet Set, string Key)>> Literals = new(StringComparer.Ordinal);
    /// <summary>
    /// Per key, sets are held newest first, like Literals.
    /// </summary>
    internal static readonly Dictionary<string, List<TextSet>> Keys = new(StringComparer.Ordinal);

    public static void Add(TextSet set)
    {
        // Keys without one of the two prefixes are ignored here.
        foreach (string key in set.Keys)
        {
            if (key.StartsWith(TextSet.GameLiteralPrefix, StringComparison.Ordinal))
            {
                string literal = key.Substring(TextSet.GameLiteralPrefix.Length).Trim();
                // A key that trims to nothing is skipped; otherwise a format of only white space
                // would match it.
                if (literal.Length == 0) continue;
                if (!Literals.TryGetValue(literal, out var list)) Literals[literal] = list = new();
                // Inserted at the front, so the set added last wins among those with a text in the
                // current language.
                list.Insert(0, (set, key));
            }
            else if (key.StartsWith(TextSet.GameKeyPrefix, StringComparison.Ordinal))
            {
                string lookup = key.Substring(TextSet.GameKeyPrefix.Length).Trim();
                if (!Keys.TryGetValue(lookup, out var list)) Keys[lookup] = list = new();
                list.Insert(0, set);
            }
        }

        // The hook is installed once, and only when the first literal arrives. Sets with only
        // "gamekey:" entries never install it.
        if (Literals.Count > 0 && !_patched)
        {
            _patched = true;
            try
            {
                // Only the Add overload that takes the whole formattable sentence is hooked.
                System.Reflection.MethodInfo add = null;
                foreach (var m in HarmonyLib.AccessTools.GetDeclaredMethods(typeof(StructuredText.Builder)))
                {
                    var ps = m.GetParameters();
                    // Takes the first declared Add whose first parameter is a FormattableString.
                    if (m.Name == "Add" && ps.Length > 0 && ps[0].ParameterType == typeof(Il2CppSystem.FormattableString)) { add = m; break; }
                }
                if (add == null)
                    CoreLog.Warn("texts: StructuredText.Builder.Add not found; texts written in the game's code stay untranslated");
                else
                    new Harmony("MelsaNex.ModCore.texts").Patch(add,
                        prefix: new HarmonyMethod(typeof(GameTexts), nameof(AddPrefix)));
            }
            catch (Exception e) { CoreLog.Error("texts: hook for texts written in the game's code failed: " + e); }
        }
    }

    public static void AddPrefix(ref Il2CppSystem.FormattableString formattable)
    {
        try
        {
            if (formattable == null) return;
            string format = formattable.Format;
            if (string.IsNullOrEmpty(format)) return;

            // Looked up trimmed and ordinal, the same way the keys were stored.
            string text = format.Trim();
            if (!Literals.TryGetValue(text, out var found)) return;

            string language = TextLanguage.Current;
            foreach (var (set, key) in found)
            {
                // A set without its own text for this language is passed over for the next, older
                // one.
                if (!set.TryGetOwn(key, language, out var value, out var count)) continue;

                // The replacement is formatted with the same arguments as the text it
                // replaces.
                var arguments = formattable.GetArguments();
                value = TextPlural.Resolve(value, count, i => WholeNumber(arguments, i));
                // Only the literal's own copy is changed; the white space round it stays.
                int at = format.IndexOf(text, StringComparison.Ordinal);
                formattable = Il2CppSystem.Runtime.CompilerServices.FormattableStringFactory.Create(
                    format.Substring(0, at) + value + format.Substring(at + text.Length), arguments);
                // Only the first matching set is used.
                return;
            }
        }
        catch (Exception e) { CoreLog.Once("texts:literal", "texts: translating a text written in the game's code failed: " + e.Message); }
    }

    // The value of the game's own argument as a whole number, or null where it is not, so
    // neither the number within the text is changed nor a form is wrongly picked. The
    // arguments arrive as boxed objects and are read by their type.
    private static long? WholeNumber(Il2CppReferenceArray<Il2CppSystem.Object> values, int index)
    {
        if (values == null || index < 0 || index >= values.Length) return null;
        var o = values[index];
        if (o == null) return null;
        nint cls = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(o.Pointer);
        // Only boxed int and long count. Any other type gives null, so no plural form is chosen
        // from it.
        if (cls == Il2CppClassPointerStore<int>.NativeClassPtr) return o.Unbox<int>();
        if (cls == Il2CppClassPointerStore<long>.NativeClassPtr) return o.Unbox<long>();
        return null;
    }
    private static bool _patched;
}
