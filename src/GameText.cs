using DiceKingdoms.Interface;
using UnityEngine;

namespace MelsaNex.ModCore;

// A text made of wording and players, keeping each of them as it is, so the game can draw
// a player's name the way it draws its own. A display still holds it as a plain string
// through ToString().
public sealed class GameText
{
    private readonly System.Collections.Generic.List<object> _parts = new();

    // Adds wording.
    public GameText Text(string text)
    {
        // Null or empty wording is dropped, so no placeholder is left empty.
        if (!string.IsNullOrEmpty(text)) _parts.Add(text);
        return this;
    }

    // Adds a player, drawn by the game.
    public GameText Player(MatchPlayer player)
    {
        // Null or invalid players are dropped.
        if (player != null && player.IsValid) _parts.Add(player);
        return this;
    }

    // The text as the game draws it; the plain text where that fails.
    public string Render()
    {
        // If ToGame gives null, the result is "".
        try { return ToGame()?.Render() ?? ""; }
        catch { return Plain(); }
    }

    public string Plain()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var part in _parts)
            sb.Append(part is MatchPlayer p ? p.Name : (string)part);
        return sb.ToString();
    }

    public override string ToString() => Plain();

    // Puts the text together as the game's own structured text: one placeholder for each
    // part, never two parts written into the same one.
    public StructuredText ToGame()
    {
        var format = new System.Text.StringBuilder();
        var args = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>(_parts.Count);
        for (int i = 0; i < _parts.Count; i++)
        {
            // For wording, player, wording this gives "{0}{1}{2}". Wording never goes into the
            // format itself, so braces in it are not read as placeholders.
            format.Append('{').Append(i).Append('}');
            // A player goes in as the game's own Player object, so the game draws the name itself.
            args[i] = _parts[i] is MatchPlayer p ? (Il2CppSystem.Object)p.Game : (Il2CppSystem.String)(string)_parts[i];
        }
        return new StructuredText(Il2CppSystem.Runtime.CompilerServices.FormattableStringFactory.Create(format.ToString(), args));
    }
}
