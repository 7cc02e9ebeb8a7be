namespace MelsaNex.ModCore;

/// <summary>A text that can differ by the player's language.</summary>
public interface ILocalText
{
    /// <summary>The text in a language, by the game's language id (e.g. <c>en</c> or <c>pt-br</c>); null where it has none.</summary>
    string For(string language);
}
