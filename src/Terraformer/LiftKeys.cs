using System;
using System.Collections.Generic;
using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// Keeps the keys that act while a tool's grid shows taken from any other use, while they are held.
    /// </summary>
    internal sealed class TakenKeys
    {
        /// <summary>
        /// Whether a key is down comes only from this function, so the class never reads input
        /// itself and can run on any source of key state.
        /// </summary>
        private readonly Func<KeyCode, bool> held;
        /// <summary>
        /// A set, so taking a key that is already taken changes nothing.
        /// </summary>
        private readonly HashSet<KeyCode> taken = new HashSet<KeyCode>();

        internal TakenKeys(Func<KeyCode, bool> held)
        {
            this.held = held ?? throw new ArgumentNullException(nameof(held));
        }

        /// <summary>How many times a key has newly been taken.</summary>
        internal int Takes { get; private set; }

        /// <summary>
        /// Keeps the given key, and the modifiers named with it, from other uses while they are held.
        /// </summary>
        internal void Take(KeyCode main, IEnumerable<KeyCode> modifiers)
        {
            TakeOne(main);
            if (modifiers == null)
            {
                return;
            }
            foreach (KeyCode key in modifiers)
            {
                TakeOne(key);
            }
        }

        private void TakeOne(KeyCode key)
        {
            // Only a key that is down can be taken. A key pressed and released before Take runs is
            // never kept.
            if (key == KeyCode.None || !held(key))
            {
                // An unset key or one that is not held is not taken.
                return;
            }
            // Add is false for a key already taken, so Takes counts new takes only. Taking the
            // same held key on three frames in a row raises Takes by one.
            if (taken.Add(key))
            {
                Takes++;
            }
        }

        /// <summary>Whether the key is taken and still held; a released key is let go.</summary>
        internal bool Holds(KeyCode key)
        {
            // An unset key is never held, even if KeyCode.None somehow got into the set.
            if (key == KeyCode.None || !taken.Contains(key))
            {
                return false;
            }
            if (held(key))
            {
                return true;
            }
            // Keys are let go lazily: the first ask after release removes the key. A later press
            // is not held again until Take runs.
            taken.Remove(key);
            return false;
        }

        /// <summary>Whether the key or one of its modifiers is kept from other uses.</summary>
        internal bool HoldsAny(KeyCode main, IEnumerable<KeyCode> modifiers)
        {
            // Every key is asked, with no short cut, because Holds also lets go of released keys.
            // With || the modifiers after the first held key would stay taken.
            bool any = Holds(main);
            if (modifiers != null)
            {
                foreach (KeyCode key in modifiers)
                {
                    any |= Holds(key);
                }
            }
            return any;
        }

        /// <summary>Lets go of every taken key that is no longer held.</summary>
        internal void LetGo()
        {
            // Skips building the predicate pass when nothing is taken.
            if (taken.Count > 0)
            {
                // RemoveWhere removes while it walks the set, which a foreach with Remove could
                // not do.
                taken.RemoveWhere(key => !held(key));
            }
        }

        /// <summary>Whether any key is kept from other uses.</summary>
        internal bool Any => taken.Count > 0;

        /// <summary>The kept keys, in no particular order.</summary>
        internal IEnumerable<KeyCode> Keys => taken;

        /// <summary>Lets go of every kept key.</summary>
        internal void Clear()
        {
            taken.Clear();
        }
    }

    /// <summary>
    /// Works out a key's press: it counts on the key's release, unless another use took the key meanwhile.
    /// </summary>
    internal sealed class Tap
    {
        private bool armed;

        /// <summary>
        /// One frame's work: given whether the key was pressed this frame, whether it is still down, and
        /// whether another use took it, returns whether the press counts this frame.
        /// </summary>
        internal bool Step(bool pressedNow, bool heldNow, bool takenNow)
        {
            // The order matters: a press and a take in the same frame leave nothing armed. For
            // example, pressed on frame 1 and held through frame 2 gives false, false; released on
            // frame 3 gives true, once. If the key is taken on frame 2, frame 3 gives false.
            if (pressedNow)
            {
                armed = true;
            }
            if (armed && takenNow)
            {
                // Another use took the key: the press is left to it.
                armed = false;
            }
            // A frame with pressedNow but not heldNow (press and release between frames) falls
            // through and counts at once.
            if (armed && heldNow)
            {
                // Still held: the press counts at its release.
                return false;
            }
            if (armed)
            {
                // Disarmed before returning, so one press counts at most once.
                armed = false;
                return true;
            }
            return false;
        }

        /// <summary>Tells the tap another use took the key's press: the release counts for nothing.</summary>
        internal void Taken()
        {
            armed = false;
        }

        /// <summary>Forgets the press.</summary>
        internal void Forget()
        {
            armed = false;
        }

        /// <summary>Whether a press is still waiting for its release.</summary>
        internal bool Armed => armed;

        /// <summary>The toggle, flipped while a press is waiting.</summary>
        internal bool Flipped(bool toggled)
        {
            // XOR previews the state the release would give: toggled on with a press waiting reads
            // off.
            return toggled ^ armed;
        }

        /// <summary>Whether the view shows: toggled on, or a press waiting.</summary>
        internal bool ShowsOn(bool toggled)
        {
            return toggled || armed;
        }

        /// <summary>
        /// Whether the view shows: toggled on, or a press was waiting, which is spent here.
        /// </summary>
        internal bool SizedDuringPress(bool toggled)
        {
            // The waiting press is spent, so the release that follows does not count it again as a
            // tap.
            bool down = armed;
            armed = false;
            return toggled || down;
        }
    }

    /// <summary>
    /// Keeps the player's crouch where it stood while a tool's keys are held, for a short while after.
    /// </summary>
    internal sealed class CrouchKeeper
    {
        /// <summary>How long the keeping reaches past the keys' release.</summary>
        internal const float KeepFor = 0.3f;

        private bool before;
        private bool seen;
        private bool wanted;
        /// <summary>
        /// Any negative value means no keeping is open.
        /// </summary>
        private float keepUntil = -1f;

        /// <summary>
        /// One frame's work: while the keeping holds, puts the crouch back whenever it changed; while the
        /// keys are not held, remembers the crouch for the keeping that may follow.
        /// </summary>
        internal void Watch(bool keysHeld, bool buildMode, float now, Func<bool> crouch, Action<bool> setCrouch)
        {
            if (keepUntil >= 0f)
            {
                // Keeping closes on the first frame the keys are up or the time has passed,
                // whichever comes first. PutBack at now = 10 keeps until 10.3.
                if (keysHeld && now <= keepUntil)
                {
                    // The crouch is only set when it differs, so it is not set again on every
                    // frame.
                    if (crouch() != wanted)
                    {
                        setCrouch(wanted);
                    }
                }
                else
                {
                    keepUntil = -1f;
                }
            }
            // The crouch is recorded only on frames with the keys up, so a crouch the key press
            // itself caused is never taken as the one to keep. In build mode the record is always
            // not crouched.
            if (!keysHeld)
            {
                before = !buildMode && crouch();
                seen = true;
            }
        }

        /// <summary>
        /// Puts the crouch back to what was remembered before the keys were held, and keeps it there for
        /// <see cref="KeepFor"/> seconds.
        /// </summary>
        internal void PutBack(bool keysHeld, bool buildMode, float now, Func<bool> crouch, Action<bool> setCrouch)
        {
            // With no keys-up frame seen since Forget there is nothing to put back. seen stays
            // true afterwards, so a later PutBack reuses the last record.
            if (!seen || !keysHeld)
            {
                return;
            }
            // In build mode the crouch is always put back to standing.
            wanted = before && !buildMode;
            keepUntil = now + KeepFor;
            if (crouch() != wanted)
            {
                setCrouch(wanted);
            }
        }

        /// <summary>Forgets the record.</summary>
        internal void Forget()
        {
            seen = false;
            keepUntil = -1f;
        }

        /// <summary>Whether the keeping is still open.</summary>
        internal bool Keeping => keepUntil >= 0f;
    }
}
