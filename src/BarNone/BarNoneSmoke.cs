using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BarNone;

/// <summary>
/// Lets smoke through the building pieces on the smoke list:<br />
/// - Puffs (<see cref="SmokePasser"/>): the collisions between a puff and a listed piece it
///   touches are turned off, and put back when the part is turned off or the piece leaves the list.<br />
/// - Fires: a listed piece above a fire need not count as cover, and the clear space looked for
///   above a fire can be set.
/// </summary>
internal static class SmokePart
{
    /// <summary>
    /// The part counts as on only while the module runs, the smoke setting is set and no rival mod
    /// has taken smoke over; puffs and fires each also need their game hooks ready and not marked
    /// broken.
    /// </summary>
    internal static bool On => Module.IsOn && Settings.SmokeThrough.Value && !Rivals.SmokeStandsAside;
    internal static bool PuffsOn => On && !Broken.Is(Feature.SmokePuffs) && GameHooks.SmokeReady;
    internal static bool FiresOn => On && !Broken.Is(Feature.Fires) && GameHooks.FireReady;

    /// <summary>
    /// -2 marks "not looked up yet", since NameToLayer answers -1 for a missing layer; the lookup
    /// runs once, and a missing layer stays -1.
    /// </summary>
    internal static int SmokeLayer =>
        smokeLayer == -2 ? smokeLayer = LayerMask.NameToLayer("smoke") : smokeLayer;

    /// <summary>
    /// Gives a puff that has just woken up its <see cref="SmokePasser"/>, once.
    /// </summary>
    internal static void AfterSmokeAwake(Smoke puff)
    {
        // Both the awake hook and Follow may reach a puff, so the check keeps it to one passer.
        if (puff != null && puff.GetComponent<SmokePasser>() == null)
        {
            puff.gameObject.AddComponent<SmokePasser>();
        }
    }

    /// <summary>
    /// Follow the switch, the list and the fire settings while the game runs:<br />
    /// - Turning puffs on takes in the puffs already about; turning them off puts back what was
    ///   changed.<br />
    /// - A changed list is followed by every live puff at once.<br />
    /// - A changed fire setting has every fire checked again, a little later.
    /// </summary>
    internal static void Follow()
    {
        bool puffsOn = PuffsOn;
        // With puffs off the list is held as null, so turning them on again always counts as a
        // change.
        string listed = puffsOn ? Settings.SmokePieces.Value : null;

        // A switch over is handled on its own; the list is compared only while puffs stay on, so a
        // list change and a switch in one frame take the switch's path, which reads the list
        // fresh.
        if (puffsOn != wasOn)
        {
            wasOn = puffsOn;
            puffList = listed;
            if (puffsOn)
            {
                // The ones already about, as well as the ones to come.
                foreach (IMonoUpdater updater in Smoke.Instances.ToArray())
                {
                    if (updater is Smoke puff && puff != null)
                    {
                        var pair = puff.GetComponent<SmokePasser>();
                        if (pair == null)
                        {
                            pair = puff.gameObject.AddComponent<SmokePasser>();
                        }

                        pair.PassWhatItTouches();
                    }
                }
            }
            else
            {
                RestorePairs();
            }
        }
        else if (puffsOn && !string.Equals(listed, puffList, StringComparison.Ordinal))
        {
            puffList = listed;
            foreach (SmokePasser pair in SmokePasser.Live.ToArray())
            {
                if (pair != null)
                {
                    pair.FollowTheList();
                }
            }
        }

        // StateOf folds the settings that make no difference (everything with the part off, the
        // list while listed pieces are not skipped), so only a change that matters sets off a
        // recheck.
        FireState fireState = FireRules.StateOf(FiresOn, Settings.FiresUnderPieces.Value,
            Settings.FireClearSpace.Value, Settings.SmokePieces.Value);
        if (!fireStateKnown || !fireState.Equals(CheckedWith))
        {
            // On the first frame the state is just taken in; fires are checked then only when the
            // part is on, since with it off they already have the game's answer.
            bool first = !fireStateKnown;
            fireStateKnown = true;
            CheckedWith = fireState;
            if (!first || fireState.On)
            {
                // A new change before the time is up pushes the recheck back, so a slider dragged
                // over many frames checks the fires once, 0.25 s after the last change.
                retestAt = Time.unscaledTime + FireRetestDelay;
            }
        }

        // Check the fires again once, a little after a change.
        if (retestAt >= 0f && Time.unscaledTime >= retestAt)
        {
            retestAt = -1f;
            CheckFiresAgain();
        }
    }

    internal const float FireRetestDelay = 0.25f;

    /// <summary>Puts back everything the part changed.</summary>
    internal static void RestoreAll()
    {
        RestorePairs();
        // Recorded as the off state, so Follow does not recheck again at once; the fires are then
        // checked with the game's own rules.
        CheckedWith = FireRules.StateOf(false, false, 0.5f, null);
        fireStateKnown = true;
        retestAt = -1f;
        CheckFiresAgain();
    }

    private static void RestorePairs()
    {
        foreach (SmokePasser pair in SmokePasser.Live.ToArray())
        {
            if (pair != null)
            {
                pair.Restore();
                Object.Destroy(pair);
            }
        }

        // Destroy takes effect at the end of the frame, so the list is emptied here instead of
        // waiting on OnDestroy.
        SmokePasser.Live.Clear();
        // wasOn is cleared so the next Follow with puffs on takes in the live puffs again.
        wasOn = false;
    }

    private static bool wasOn;
    private static string puffList;
    private static bool fireStateKnown;
    private static float retestAt = -1f;

    /// <summary>The fire settings the fires were last checked with.</summary>
    private static FireState CheckedWith = FireRules.StateOf(false, false, 0.5f, null);

    /// <summary>
    /// Runs <c>Fireplace.CheckUnderTerrain</c> again on every live fire, so a changed setting
    /// takes effect on a fire that is already burning.
    /// </summary>
    internal static void CheckFiresAgain()
    {
        // Without the game's method there is nothing to run again, so fires keep what they have.
        if (GameHooks.CheckUnderTerrain == null)
        {
            return;
        }

        foreach (Fireplace fire in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            // A fire whose smoke is already blocked is left as it is.
            SmokeSpawner spawner = fire.m_smokeSpawner;
            if (spawner != null && spawner.gameObject.activeInHierarchy && spawner.IsBlocked())
            {
                continue;
            }

            try
            {
                GameHooks.CheckUnderTerrain.Invoke(fire, null);
            }
            catch (Exception)
            {
                // One fire in a bad state is not a reason to leave the rest with the old answer.
            }
        }
    }

    /// <summary>
    /// The listed pieces that the parts in «own» are touching. The list is reused by the next call.
    /// </summary>
    internal static List<Collider> ListedTouching(Collider[] own)
    {
        // The same list is handed back every call; a caller must be done with it before calling
        // again.
        kept.Clear();
        int mask = TouchMask();
        foreach (Collider part in own)
        {
            if (part == null)
            {
                continue;
            }

            Bounds bounds = part.bounds;
            // A sphere round each part's bounds, 0.05 larger, reaches pieces that touch the part
            // without overlapping it. At most 64 hits are read per part.
            int found = Physics.OverlapSphereNonAlloc(bounds.center, bounds.extents.magnitude + 0.05f,
                touching, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Collider other = touching[i];
                if (other != null && !kept.Contains(other) && PieceLists.Has(PieceLists.Smoke, other))
                {
                    kept.Add(other);
                }
            }
        }

        return kept;
    }

    /// <summary>
    /// The layers a smoke part could meet a piece on: every layer other than its own that its own
    /// layer does not ignore.
    /// </summary>
    private static int TouchMask()
    {
        // Worked out once and kept; a mask of 0 means not worked out yet. Without a smoke layer
        // (-1) every layer is taken.
        if (touchMask == 0)
        {
            int own = SmokeLayer;
            for (int layer = 0; layer < 32; layer++)
            {
                if (layer != own && (own < 0 || !Physics.GetIgnoreLayerCollision(own, layer)))
                {
                    touchMask |= 1 << layer;
                }
            }
        }

        return touchMask;
    }

    private static int smokeLayer = -2;
    private static int touchMask;
    private static readonly Collider[] touching = new Collider[64];
    private static readonly List<Collider> kept = new();

    /// <summary>
    /// Right after <c>Fireplace.CheckUnderTerrain</c>, decide again whether the fire is covered,
    /// when the settings ask for something the game's own check does not do. The fire is covered
    /// by ground above it, by a piece above it that is not let through, or by blocked smoke.
    /// </summary>
    internal static void AfterCheckUnderTerrain(Fireplace fire)
    {
        bool skipListed = Settings.FiresUnderPieces.Value;
        // Kept to 0 to 3, so a setting out of range cannot look farther or turn negative.
        float space = Mathf.Clamp(Settings.FireClearSpace.Value, 0f, 3f);
        // When the settings match the game's own check, the game's answer stands untouched; a fire
        // with its cover check turned off is never changed.
        if (!FireRules.Differs(skipListed, space) || fire.m_disableCoverCheck)
        {
            return;
        }

        Vector3 at = fire.transform.position;

        bool groundAbove =
            Heightmap.GetHeight(at, out float height) && height > at.y + fire.m_checkTerrainOffset;

        bool pieceAbove = false;
        bool smokeTrapped = false;
        if (!groundAbove)
        {
            pieceAbove = PieceAbove(at + Vector3.up * fire.m_coverCheckOffset, space, skipListed);
            // Smoke is asked only when nothing above has covered the fire already, as the three
            // parts are joined by "or".
            if (!pieceAbove && fire.m_smokeSpawner)
            {
                smokeTrapped = fire.m_smokeSpawner.IsBlocked();
            }
        }

        GameHooks.SetBlocked(fire, FireRules.Blocked(groundAbove, pieceAbove, smokeTrapped));
    }

    /// <summary>
    /// Whether a solid piece lies within «space» straight above the fire and is not let through.
    /// A space of 0 or less looks for nothing.
    /// </summary>
    private static bool PieceAbove(Vector3 from, float space, bool skipListed)
    {
        if (space <= 0f)
        {
            return false;
        }

        int count = Physics.RaycastNonAlloc(from, Vector3.up, above, space, GameHooks.FireSolidMask);
        listed.Clear();
        // count is also capped by the buffer so the read never runs past it; a full buffer counts
        // as covered anyway.
        for (int i = 0; i < count && i < above.Length; i++)
        {
            listed.Add(PieceLists.Has(PieceLists.Smoke, above[i].collider));
        }

        return FireRules.PieceAbove(count, above.Length, listed, skipListed);
    }

    private static readonly RaycastHit[] above = new RaycastHit[16];
    private static readonly List<bool> listed = new(16);
}

/// <summary>
/// The fire settings the fires were checked with, so a change in them can be told apart from none.
/// </summary>
internal readonly struct FireState : IEquatable<FireState>
{
    internal readonly bool On;
    internal readonly bool SkipListed;
    internal readonly float Space;
    internal readonly string List;

    internal FireState(bool on, bool skipListed, float space, string list)
    {
        On = on;
        SkipListed = skipListed;
        Space = space;
        List = list;
    }

    /// <summary>
    /// Space is compared exactly, so any change in the setting, however small, counts as a change.
    /// </summary>
    public bool Equals(FireState other) =>
        On == other.On && SkipListed == other.SkipListed && Space.Equals(other.Space) &&
        string.Equals(List, other.List, StringComparison.Ordinal);

    public override bool Equals(object obj) => obj is FireState other && Equals(other);

    /// <summary>
    /// The list is left out of the hash; states that differ only in it share a hash but still
    /// compare unequal.
    /// </summary>
    public override int GetHashCode() =>
        (On ? 1 : 0) + (SkipListed ? 2 : 0) + Space.GetHashCode() * 4;
}

/// <summary>
/// The rules <see cref="SmokePart"/> decides a fire's cover with, kept apart from the game so that
/// they are plain arithmetic.
/// </summary>
internal static class FireRules
{
    /// <summary>The clear space above a fire that the game itself looks for.</summary>
    internal const float GameClearSpace = 0.5f;

    /// <summary>
    /// Whether the settings ask for anything the game's own check does not do: letting listed
    /// pieces through, or a clear space other than the game's.
    /// </summary>
    internal static bool Differs(bool skipListed, float space) =>
        skipListed || Math.Abs(space - GameClearSpace) > 0.0001f;

    /// <summary>
    /// The fire settings as they are now. With the part off they read as the game's own, and the
    /// list only counts while listed pieces are let through.
    /// </summary>
    internal static FireState StateOf(bool on, bool skipListed, float space, string list) =>
        on
            ? new FireState(true, skipListed, space, skipListed ? list : null)
            : new FireState(false, false, GameClearSpace, null);

    /// <summary>Whether a piece above a fire is let through: only a listed one, and only when asked.</summary>
    internal static bool Passes(bool skipListed, bool listed) => skipListed && listed;

    /// <summary>
    /// Whether the cast found a piece above the fire that is not let through. A cast that filled
    /// the buffer counts as covered, since not every hit could be read.
    /// </summary>
    internal static bool PieceAbove(int count, int bufferSize, IReadOnlyList<bool> listed,
        bool skipListed)
    {
        // 16 hits in a 16-long buffer may have left more uncounted, so the fire counts as covered.
        if (count >= bufferSize)
        {
            return true;
        }

        for (int i = 0; i < count; i++)
        {
            if (!Passes(skipListed, listed[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>What the fire's cover check will say, from its three parts.</summary>
    internal static bool Blocked(bool groundAbove, bool pieceAbove, bool smokeTrapped) =>
        groundAbove || pieceAbove || smokeTrapped;
}
