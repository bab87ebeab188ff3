/*
 * Pure helpers for sounds that arrive in objects sent by other games: deciding whether all of a
 * sound's users are one creature kind, merging the settings of several reasons into one, and
 * picking the nearest creature within Reach. None of them touches game objects, so their results
 * depend only on their arguments.
 */
using System;
using System.Collections.Generic;

namespace HouseTrained.Sounds;

internal static class SoundCopies
{
    /// <summary>
    /// Fails, with kind null and reasons empty, as soon as one user lacks a prefab, a kind or a
    /// reason, or has a different kind; an empty set of users also fails. Reasons are kept once
    /// each, in the order they are first seen.
    /// </summary>
    internal static bool Guessable(IEnumerable<(string Prefab, SoundWhy Why)> users, Func<string, string> kindOf, out string kind, out List<SoundWhy> reasons)
    {
        kind = null;
        reasons = new List<SoundWhy>();

        foreach (var (Prefab, Why) in users)
        {
            string of = Prefab != null ? kindOf(Prefab) : null;

            if (of == null || Why == SoundWhy.None || kind != null && of != kind)
            {
                kind = null;
                reasons.Clear();
                return false;
            }

            kind = of;

            if (!reasons.Contains(Why))
            {
                reasons.Add(Why);
            }
        }

        return kind != null;
    }

    internal static Knobs Combined(IEnumerable<SoundWhy> reasons, Func<SoundWhy, Knobs> knobsOf)
    {
        var knobs = new List<(SoundWhy Why, Knobs Knobs)>();
        bool onceOnly = false;

        foreach (SoundWhy why in reasons)
        {
            knobs.Add((why, knobsOf(why)));
            // If any reason lacks an Often setting, Often is set to 100 and Loud and Far take the
            // largest; otherwise all three take the smallest. For example (50, 0.8, 1) and (70,
            // 0.6, 1.2) give (50, 0.6, 1).
            onceOnly |= !SoundRules.HasOften(why);
        }

        if (knobs.Count == 0) return Knobs.Game;

        var combined = knobs[0].Knobs;
        foreach (var (_, each) in knobs)
        {
            combined = onceOnly
                ? new Knobs(100, Math.Max(combined.Loud, each.Loud), Math.Max(combined.Far, each.Far))
                : new Knobs(Math.Min(combined.Often, each.Often), Math.Min(combined.Loud, each.Loud), Math.Min(combined.Far, each.Far));
        }

        return combined;
    }

    internal const float Reach = 4f;

    internal static float FromBody(float centerDistance, float radius)
    {
        // Distance from the body's edge rather than its center: center 5 and radius 2 give 3; a
        // negative radius counts as 0, and the result is never below 0.
        return Math.Max(0f, centerDistance - Math.Max(0f, radius));
    }

    // The nearest one within Reach, or -1 if there is none or the nearest isn't found.
    internal static int Pick(IList<(float Distance, bool Found)> near)
    {
        int best = -1;

        for (int i = 0; i < near.Count; i++)
        {
            (float distance, bool found) = near[i];

            if (float.IsNaN(distance) || distance > Reach) continue;

            // A tie goes to the entry that wasn't found, so two entries both at 3, one found and
            // one not, give -1. NaN distances are skipped.
            if (best < 0 || distance < near[best].Distance || (distance == near[best].Distance && !found))
            {
                best = i;
            }
        }

        return best >= 0 && near[best].Found ? best : -1;
    }
}
