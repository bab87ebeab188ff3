using System.Collections.Generic;
using DrareVex.Kit;
using UnityEngine;

namespace HouseTrained.Sounds
{
/// <summary>
/// Which tame each creature's prefab is, and the knobs for its sounds.
/// </summary>
internal sealed class SoundTable
{
    /// <summary>
    /// Prefab name to kind name, ordinal.
    /// </summary>
    private readonly Dictionary<string, string> kindOf;
    private readonly Dictionary<string, IKindKnobs> knobsOf;

    internal SoundTable(Dictionary<string, string> kindOf,
        Dictionary<string, IKindKnobs> knobsOf)
    {
        // Null maps become empty ones, so lookups never throw and every sound falls back to the
        // game's.
        this.kindOf = kindOf ??
            new Dictionary<string, string>(System.StringComparer.Ordinal);
        this.knobsOf = knobsOf ??
            new Dictionary<string, IKindKnobs>(System.StringComparer.Ordinal);
    }

    /// <summary>
    /// The tame kind a creature's prefab is (null when none).
    /// </summary>
    internal string KindOf(string prefab) =>
        prefab != null && kindOf.TryGetValue(prefab, out var kind) ? kind : null;

    /// <summary>
    /// What its sounds do for it, by why: the settings at play; the
    /// game's own for a kind with none, so a kind never bound plays as
    /// the game made it, and "other" always.
    /// </summary>
    internal Knobs For(string prefab, SoundWhy why) =>
        ForKind(KindOf(prefab), why);

    internal Knobs ForKind(string kind, SoundWhy why)
    {
        // Other never takes a kind's knobs, even for a known kind.
        if (why == SoundWhy.Other) return Knobs.Game;
        // A kind without knobs, or with a null entry, plays as the game made it.
        return kind != null && knobsOf.TryGetValue(kind, out var one) && one != null
            ? one.Of(why) : Knobs.Game;
    }

    /// <summary>The number of kinds with knobs.</summary>
    internal int Kinds => knobsOf.Count;

    /// <summary>
    /// No kind known: every sound the game's own.
    /// </summary>
    internal static SoundTable Empty { get; } = new SoundTable(null, null);
}
}
