namespace HouseTrained;

/// <summary>
/// Follow's decisions, without the game in them.
/// </summary>
internal static class FollowRules
{
    /// <summary>A creature is a summon when it unsummons by distance or on logout, or raises a skill.</summary>
    internal static bool IsSummon(float unsummonDistance, float unsummonOnLogout, bool raisesSkill) =>
        (unsummonDistance > 0f || unsummonOnLogout > 0f) | raisesSkill;

    /// <summary>Whether Follow commands this pet.</summary>
    internal static bool Commands(
        bool on, bool tamed, bool hasMonsterAi, bool commandable, bool chosen, bool summon, bool summonsToo) =>
        on & tamed & hasMonsterAi && !commandable && chosen && (!summon || summonsToo);

    /// <summary>Whether a pet that is still following, but not commanded here, may be told to stay.</summary>
    internal static bool Undoes(
        bool moduleOn, bool tamed, bool hasMonsterAi, bool commandable, bool following, bool summon) =>
        moduleOn & tamed & hasMonsterAi && !commandable && following && !summon;

    /// <summary>The game's own command, or the stay marker.</summary>
    internal static bool ToldToStay(bool commandable, bool stayMark) => commandable | stayMark;

    /// <summary>The game's own command or this module's, either one.</summary>
    internal static bool Follows(bool commandedByGame, bool commandedHere) => commandedByGame | commandedHere;

    /// <summary>The order a pet would be given next.</summary>
    internal static string Word(bool following) => following ? "Stay" : "Follow";

    /// <summary>The tooltip with the pet word after a key bracket replaced by the order.</summary>
    internal static string Reworded(string hover, string petWord, string word)
    {
        if (string.IsNullOrEmpty(hover) || string.IsNullOrEmpty(petWord) || string.IsNullOrEmpty(word)) return hover;

        // Matches "] Pet" just after a key bracket, so the word elsewhere is left alone.
        var clause = "] " + petWord;
        var at = hover.IndexOf(clause, System.StringComparison.Ordinal);
        if (at < 0) return hover;

        var next = at + clause.Length;
        // A following letter means a longer word, e.g. "] Petal", which is not replaced.
        if (next < hover.Length && char.IsLetter(hover[next])) return hover;
        // E.g. "[E] Pet" with word Stay becomes "[E] Stay".
        return hover.Substring(0, at) + "] " + word + hover.Substring(next);
    }

    /// <summary>A tooltip line for the key, drawn the way the game draws its own key lines.</summary>
    internal static string KeyLine(string key, string what) => $"\n[<color=yellow><b>{key}</b></color>] {what}";
}
