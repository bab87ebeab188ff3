namespace StoreStash;

/// <summary>
/// The setup window's search: what was typed waits a moment before it is applied, so the list isn't laid again on
/// every letter.
/// </summary>
internal sealed class SetupSearch
{
    /// <summary>How long typing rests before the search is applied, in seconds.</summary>
    internal const float Wait = 0.3f;

    private string typed;
    private float typedAt;

    /// <summary>The search applied, never null; empty for none.</summary>
    internal string Query { get; private set; } = string.Empty;

    /// <summary>Something was typed at <paramref name="now"/>; it is applied once typing rests.</summary>
    internal void Typed(string text, float now)
    {
        typed = text ?? string.Empty;
        typedAt = now;
    }

    /// <summary>Whether typing has rested long enough for what was typed to be applied.</summary>
    internal bool Due(float now) => typed != null && now - typedAt >= Wait;

    /// <summary>Applies what was typed; true when the search changed, <paramref name="cleared"/> when it became empty.</summary>
    internal bool Apply(out bool cleared)
    {
        cleared = false;
        if (typed == null) return false;
        string text = typed.Trim();
        typed = null;
        if (text == Query) return false;
        cleared = text.Length == 0;
        Query = text;
        return true;
    }

    /// <summary>No search, and nothing waiting.</summary>
    internal void Clear()
    {
        typed = null;
        Query = string.Empty;
    }
}
