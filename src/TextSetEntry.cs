namespace MelsaNex.ModCore;

/// <summary>An ILocalText backed by one entry of a TextSet.</summary>
internal sealed class TextSetEntry : ILocalText
{
    private readonly TextSet _set;
    private readonly string _key;

    public TextSetEntry(TextSet set, string key)
    {
        _set = set;
        _key = key;
    }

    /// <summary>
    /// Nothing is cached: each call asks the set again.
    /// </summary>
    public string For(string language) => _set.Get(_key, language);
}
