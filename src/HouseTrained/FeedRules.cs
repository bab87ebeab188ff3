using System.Collections.Generic;

namespace HouseTrained;

// The decisions Feeding makes, with no game behind them: whether the creature is fed, and what to
// say when it is not.
internal static class FeedRules
{
    // Whether the mod feeds the creature, leaves it to the game, or says it is not hungry.
    // - dead creatures, creatures that do not eat the item, and wild ones while wild feeding is off
    //   are left to the game;
    // - a wild one is fed when it is hungry (or feeding is allowed any time) and not alerted;
    //   otherwise it is left to the game;
    // - a tame one is fed when it is hungry (or feeding is allowed any time); otherwise it is told
    //   not hungry, unless its refusal is EatItYourself, which is left to the game.
    internal static FeedVerdict Decide(bool tamed, bool wildToo, bool eats, bool hungry, FeedWhen when,
        TameRefusal refusal, bool alerted, bool dead)
    {
        if (dead || !eats || (!tamed && !wildToo))
        {
            return FeedVerdict.Game;
        }
        // Feeding allowed any time stands in for hunger in both the wild and the tame branch.
        bool peckish = hungry || when == FeedWhen.AnyTime;
        if (!tamed)
        {
            // An alerted wild creature is left to the game even when it is hungry.
            if (!peckish || alerted)
            {
                return FeedVerdict.Game;
            }
            return FeedVerdict.Feed;
        }
        // EatItYourself passes a full tame creature on to the game instead of the not-hungry
        // answer.
        return !peckish
            ? (refusal == TameRefusal.EatItYourself ? FeedVerdict.Game : FeedVerdict.NotHungry)
            : FeedVerdict.Feed;
    }

    // The verdict as an answer: fed, not hungry, or not fed.
    internal static FeedAnswer AnswerFor(FeedVerdict verdict)
    {
        switch (verdict)
        {
            case FeedVerdict.Feed:
                return FeedAnswer.Fed;
            case FeedVerdict.NotHungry:
                return FeedAnswer.NotHungry;
            // Game and any other verdict give NotFed.
            default:
                return FeedAnswer.NotFed;
        }
    }

    // Whether one name is in a list - on an ordinal comparison, never a case-insensitive one.
    // Null and empty never count.
    internal static bool Eats(IEnumerable<string> eaten, string item)
    {
        if (eaten == null || string.IsNullOrEmpty(item))
        {
            return false;
        }
        foreach (string name in eaten)
        {
            // A null name in the list never matches, since item is checked not empty.
            if (name == item)
            {
                return true;
            }
        }
        return false;
    }

    // Whether the thing left the player's hand: the game said it was removed or it was thrown,
    // and the count went down by one across the call.
    internal static bool LeftHim(bool removedSaid, bool threw, int before, int after)
    {
        // A count drop of two or more, or a rise, does not count as one item leaving, even when
        // removed or thrown.
        return (removedSaid || threw) && after == before - 1;
    }

    // A creature's heal from a meal: the given percentage of its maximum health. No health or no
    // percentage gives nothing.
    internal static float MealHeal(float maxHealth, int percent) =>
        maxHealth <= 0f || percent <= 0 ? 0f : maxHealth * percent / 100f;
}
