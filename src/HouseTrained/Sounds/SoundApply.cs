/*
 * Looks through a game object and all its children, inactive ones included, for ZSFX and
 * AudioSource components, and changes them by a SoundPlan: it either silences every one or scales
 * their volume and reach. The two shared static lists are scratch buffers filled by
 * GetComponentsInChildren and cleared before each method returns, so no call keeps references to
 * components afterward. Mark writes a reason, a kind and a key onto the object's ZDO under three
 * fixed hashed keys, and ReadMark reads them back from any ZDO.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained.Sounds;

internal static class SoundApply
{
    private static readonly int WhyKey = "obtetia.housetrained.soundwhy".GetStableHashCode();
    private static readonly int KindKey = "obtetia.housetrained.soundkind".GetStableHashCode();
    private static readonly int RollKey = "obtetia.housetrained.soundkey".GetStableHashCode();

    /// <summary>
    /// Shared by every call as buffers, so these methods expect one call at a time; each one clears
    /// its list once it is done with it.
    /// </summary>
    private static readonly List<ZSFX> sfx = new List<ZSFX>();
    private static readonly List<AudioSource> sources = new List<AudioSource>();

    internal static bool HasSound(GameObject go)
    {
        // The true argument makes the search include inactive children.
        return go && (go.GetComponentInChildren<ZSFX>(true) || go.GetComponentInChildren<AudioSource>(true));
    }

    /// <summary>
    /// Largest maxDistance among all AudioSources under the object; 0 when there are none or the
    /// object is null.
    /// </summary>
    internal static float Farthest(GameObject go)
    {
        float far = 0f;

        if (go == null) return far;

        go.GetComponentsInChildren(true, sources);

        foreach (AudioSource audio in sources)
        {
            if (audio && audio.maxDistance > far) far = audio.maxDistance;
        }

        sources.Clear();
        return far;
    }

    /// <summary>
    /// Returns true if any ZSFX or AudioSource was found, even when the plan left them unchanged.
    /// </summary>
    internal static bool Apply(GameObject go, SoundPlan plan)
    {
        if (!go) return false;

        bool any = false;

        go.GetComponentsInChildren(true, sfx);

        foreach (ZSFX sound in sfx)
        {
            if (!sound) continue;
            any = true;

            if (!plan.Sounds)
            {
                // With sounds off, the ZSFX won't play when it wakes, and its volume modifier is
                // set to 0.
                sound.m_playOnAwake = false;
                sound.SetVolumeModifier(0f);
            }
            else if (plan.Volume != 1f)
            {
                // Multiplies the current modifier, so applying twice compounds: a modifier of 0.8
                // with Volume 0.5 becomes 0.4, then 0.2.
                sound.SetVolumeModifier(sound.GetVolumeModifier() * plan.Volume);
            }
        }

        sfx.Clear();

        go.GetComponentsInChildren(true, sources);

        foreach (AudioSource audio in sources)
        {
            if (!audio) continue;
            any = true;

            if (!plan.Sounds)
            {
                // Stopping alone would not hold, because a later Play would start it again; muting
                // keeps it silent.
                audio.Stop();
                audio.mute = true;
            }
            else
            {
                // Reach only changes AudioSources; a ZSFX keeps its own settings.
                if (plan.Reach != 1f) Scale(audio, plan.Reach);

                // An AudioSource with its own ZSFX has already taken its volume through it.
                if (plan.Volume != 1f && !audio.GetComponent<ZSFX>()) audio.volume *= plan.Volume;
            }
        }

        sources.Clear();
        return any;
    }

    private static void Scale(AudioSource source, float reach)
    {
        float min = SoundRules.Scaled(source.minDistance, reach);
        float max = SoundRules.Scaled(source.maxDistance, reach);

        // Set in whichever order keeps max >= min at every step.
        if (reach >= 1f)
        {
            source.maxDistance = max;
            source.minDistance = min;
        }
        else
        {
            source.minDistance = min;
            source.maxDistance = max;
        }
    }

    internal static void Mark(GameObject go, SoundWhy why, int kind, int key)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        // Only the owner of a valid network view writes, so on any other game nothing is marked.
        if (!view || !view.IsValid() || !view.IsOwner()) return;

        ZDO zdo = view.GetZDO();
        zdo.Set(WhyKey, (int)why, false);
        zdo.Set(KindKey, kind, false);
        zdo.Set(RollKey, key, false);
    }

    internal static SoundWhy ReadMark(ZDO zdo, out int kind, out int key)
    {
        kind = 0;
        key = 0;

        if (zdo == null) return SoundWhy.None;

        int why = zdo.GetInt(WhyKey, 0);
        // Only values 1 to 6 count as a mark; 0, which an unmarked ZDO gives, and anything out of
        // range give None, with kind and key left at 0.
        if (why <= 0 || why > 6) return SoundWhy.None;

        kind = zdo.GetInt(KindKey, 0);
        key = zdo.GetInt(RollKey, 0);
        return (SoundWhy)why;
    }
}
