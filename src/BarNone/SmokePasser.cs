using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BarNone;

/// <summary>
/// Lets a puff go through the listed pieces it touches: the collisions between the puff's parts
/// and such a piece are turned off, and put back when the piece leaves the list or the part is
/// turned off.
/// </summary>
internal sealed class SmokePasser : MonoBehaviour
{
    internal static readonly List<SmokePasser> Live = new();

    private readonly List<Collider> ignored = new();
    private static SmokePasser waitingPasser;
    private static Collider waitingOther;
    private static readonly Action ignoreWaiting = IgnoreWaiting;
    private Collider[] own;

    private void Awake()
    {
        // The parts are read once at wake; parts added later are not passed through pieces.
        own = GetComponentsInChildren<Collider>();
        Live.Add(this);
    }

    private void OnDestroy() => Live.Remove(this);

    /// <summary>
    /// The puff touched something: if it is a listed piece, the puff is let through it, under the
    /// module's guard.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        Collider other = collision.collider;
        // A passer of a puff with no parts, or with puffs off, does nothing.
        if (own == null || own.Length == 0 || other == null || !SmokePart.PuffsOn)
        {
            return;
        }

        // Another puff is not a piece.
        if (other.gameObject.layer == SmokePart.SmokeLayer)
        {
            return;
        }

        // The puff and the piece are handed over in statics so the guarded call needs no closure
        // for each collision; IgnoreWaiting clears them at once.
        waitingPasser = this;
        waitingOther = other;
        // The guard wraps the work so that a failure is caught by the module instead of breaking
        // the collision callback.
        Module.Guard("letting smoke through a piece", ignoreWaiting);
    }

    /// <summary>
    /// Lets the puff through every listed piece it is touching now.
    /// </summary>
    internal void PassWhatItTouches()
    {
        if (own == null)
        {
            return;
        }

        foreach (Collider other in SmokePart.ListedTouching(own))
        {
            Ignore(other);
        }
    }

    internal void FollowTheList()
    {
        // Put back the pieces that are no longer listed, then let in what is listed and touched now.
        for (int i = ignored.Count - 1; i >= 0; i--)
        {
            Collider other = ignored[i];
            if (other != null && PieceLists.Has(PieceLists.Smoke, other))
            {
                continue;
            }

            if (other != null)
            {
                foreach (Collider part in own)
                {
                    if (part != null)
                    {
                        Physics.IgnoreCollision(part, other, false);
                    }
                }
            }

            ignored.RemoveAt(i);
        }

        PassWhatItTouches();
    }

    internal void Restore()
    {
        foreach (Collider other in ignored)
        {
            if (other == null)
            {
                continue;
            }

            foreach (Collider part in own)
            {
                if (part != null)
                {
                    Physics.IgnoreCollision(part, other, false);
                }
            }
        }

        ignored.Clear();
    }

    internal int IgnoredCount => ignored.Count;

    private void Ignore(Collider other)
    {
        foreach (Collider part in own)
        {
            if (part != null)
            {
                Physics.IgnoreCollision(part, other, true);
            }
        }

        // A piece is kept once, however often it is touched, so Restore puts each back once.
        if (!ignored.Contains(other))
        {
            ignored.Add(other);
        }
    }

    private static void IgnoreWaiting()
    {
        SmokePasser passer = waitingPasser;
        Collider other = waitingOther;
        waitingPasser = null;
        waitingOther = null;
        // The list is checked here, inside the guard, as the piece may not be listed.
        if (passer != null && other != null && PieceLists.Has(PieceLists.Smoke, other))
        {
            passer.Ignore(other);
        }
    }
}
