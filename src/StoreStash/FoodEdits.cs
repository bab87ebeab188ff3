using System.Globalization;
using DrareVex.Catalogue;

namespace StoreStash;

/// <summary>
/// The setup window's food rules as they are edited: a rule found by its token, its numbers, and a typed number
/// written into it (a changed rule has a new token).
/// </summary>
internal static class FoodEdits
{
    /// <summary>The setup's food rule with this token, or null.</summary>
    internal static SetupFood ByToken(ItemPicks picks, string token)
    {
        if (picks == null || token == null) return null;
        foreach (SetupFood food in picks.Foods)
            if (food.Token(true) == token) return food;
        return null;
    }

    /// <summary>A rule's span of one number: 0 health, 1 stamina, 2 eitr.</summary>
    internal static StatSpan SpanOf(SetupFood food, int stat)
    {
        if (food == null) return default;
        switch (stat)
        {
            case 0: return food.Health;
            case 1: return food.Stamina;
            default: return food.Eitr;
        }
    }

    /// <summary>
    /// The rule a number typed for <paramref name="typedFor"/> lands on: that rule while it is there, the open one
    /// when it was typed with none named, or null when its rule is gone.
    /// </summary>
    internal static string Target(ItemPicks picks, string typedFor, string open)
    {
        if (typedFor != null) return ByToken(picks, typedFor) != null ? typedFor : null;
        return ByToken(picks, open) != null ? open : null;
    }

    /// <summary>A clicked rule's token after its rule changed from <paramref name="from"/> to <paramref name="to"/>.</summary>
    internal static string Followed(string clicked, string from, string to)
        => clicked != null && from != null && to != null && clicked == from ? to : clicked;

    /// <summary>Writes a typed number (empty: any) into one end of a rule's span.</summary>
    internal static TypedResult ApplyTyped(ItemPicks picks, string token, int stat, bool top, string text, out string edited)
    {
        edited = token;
        SetupFood food = ByToken(picks, token);
        if (food == null) return TypedResult.Gone;

        int? value = null;
        string typed = (text ?? string.Empty).Trim();
        if (typed.Length > 0)
        {
            if (!int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number > SetupFood.MaxStat)
                return TypedResult.Invalid;
            value = number;
        }

        StatSpan span = SpanOf(food, stat);
        StatSpan now = top ? new StatSpan(span.From, value) : new StatSpan(value, span.To);
        if (now.Equals(span)) return TypedResult.Unchanged;

        SetupFood changed = food.Copy();
        switch (stat)
        {
            case 0: changed.Health = now; break;
            case 1: changed.Stamina = now; break;
            default: changed.Eitr = now; break;
        }
        if (!picks.ReplaceFood(food, changed)) return TypedResult.Full;
        edited = changed.Token(true);
        return TypedResult.Changed;
    }
}
