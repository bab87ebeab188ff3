using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BarNone
{
    /// <summary>
    /// Reach: when the look is blocked by a listed piece, the look's hits are walked again,
    /// nearest first, so that what lies behind the piece can be used or picked up, and a
    /// creature behind it shows.
    /// </summary>
    internal static class ReachPart
    {
        /// <summary>The length of the look's ray, as in Player.FindHoverObject.</summary>
        internal const float RayLength = 50f;

        // Cache so the mask isn't fetched again on every frame.
        private static int maskOf;
        /// <summary>
        /// maskOf holds the instance id of the player the mask was fetched for. A mask of 0 counts
        /// as not fetched yet, so it is fetched again on the next call.
        /// </summary>
        private static int mask;

        internal static bool On
        {
            get
            {
                // With no main key set (MainKey 0), reaching through works always. With a key set,
                // it works only while that key and all its modifiers are held.
                return Module.IsOn && Settings.ReachThrough.Value && !Broken.Is(Feature.Reach) && GameHooks.ReachReady
                    && (Settings.ReachKey.Value.MainKey == KeyCode.None || Settings.Held(Settings.ReachKey.Value));
            }
        }

        /// <summary>
        /// Runs after the game found what is hovered: unless that is already something to use,
        /// the look's hits are walked and the hover and the hovered creature are set to what
        /// lies behind the listed pieces.
        /// </summary>
        internal static void AfterFindHoverObject(Player player, ref GameObject hover, ref Character hoverCreature)
        {
            // If the game already hovers something usable, its answer stands. A gate or shutter in
            // front of the player is therefore never looked through.
            if (hover != null && PieceNames.IsUsable(hover))
            {
                return;
            }

            GameCamera camera = GameCamera.instance;
            if (camera == null || player.m_eye == null)
            {
                return;
            }

            Transform look = camera.transform;
            // The ray starts at the camera, as the game's look does. Only 64 hits fit the buffer,
            // and any hits past that are never seen.
            int hitCount = Physics.RaycastNonAlloc(look.position, look.forward, hits, RayLength, MaskOf(player));
            // RaycastNonAlloc returns hits in no set order, but the walk relies on the nearest hit
            // coming first.
            Array.Sort(hits, 0, hitCount, byDistance);
            for (int i = 0; i < hitCount; i++)
            {
                // Only the first hitCount rows are refreshed. Rows past them may hold hits from an
                // earlier frame, but Choose reads only up to hitCount.
                live[i].Set(hits[i], player);
            }

            bool inReach;
            bool showsCreature;
            int useful = ReachWalk.Choose(live, hitCount, Settings.ReachCreatures.Value,
                                          player.m_maxInteractDistance, out inReach, out showsCreature);
            // With -1, hover and hoverCreature stay as the game set them.
            if (useful < 0)
            {
                return;
            }

            Collider collider = hits[useful].collider;
            // Both values are overwritten. A shown creature beyond reach clears hover but still
            // shows. A hit within reach that is no creature clears the hovered creature.
            hoverCreature = showsCreature ? CreatureOf(collider) : null;
            hover = inReach ? HoverObjectOf(collider) : null;
        }

        /// <summary>
        /// The Character a collider belongs to (on its rigidbody, else on itself).
        /// </summary>
        internal static Character CreatureOf(Collider collider)
        {
            return collider.attachedRigidbody
                ? collider.attachedRigidbody.GetComponent<Character>()
                : collider.GetComponent<Character>();
        }

        /// <summary>
        /// The game object a collider's hover belongs to (Player.FindHoverObject's: its hoverable,
        /// else its rigidbody's, else its own).
        /// </summary>
        private static GameObject HoverObjectOf(Collider collider)
        {
            if (collider.GetComponent<Hoverable>() != null)
            {
                return collider.gameObject;
            }

            return collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject;
        }

        /// <summary>The player's interact mask, fetched once per player.</summary>
        private static int MaskOf(Player player)
        {
            int instance = player.GetInstanceID();
            // A different player instance fetches the mask again, so a stale mask from another
            // Player object is never used.
            if (maskOf != instance || mask == 0)
            {
                mask = GameHooks.InteractMask(player);
                maskOf = instance;
            }
            return mask;
        }

        /// <summary>The writable side of the hit rows the walk reads.</summary>
        private sealed class LiveHit : ReachWalk.IHit
        {
            private RaycastHit hit;
            private Player player;

            internal void Set(RaycastHit newHit, Player newPlayer)
            {
                hit = newHit;
                player = newPlayer;
            }

            public bool IsSelf
            {
                // The player's own body is recognised through the rigidbody only, so a collider
                // without one never counts as self.
                get { return hit.collider.attachedRigidbody && hit.collider.attachedRigidbody.gameObject == player.gameObject; }
            }
            public bool IsListed
            {
                get { return PieceLists.Has(PieceLists.Reach, hit.collider); }
            }
            public bool IsUsable
            {
                get { return PieceNames.IsUsable(hit.collider); }
            }
            public bool IsCreature
            {
                get { return CreatureOf(hit.collider) != null; }
            }
            /// <summary>A sleeping creature doesn't show, nor does one behind mist.</summary>
            public bool CreatureShows
            {
                get
                {
                    Character creature = CreatureOf(hit.collider);
                    return creature != null
                        && !(creature.GetBaseAI() && creature.GetBaseAI().IsSleeping())
                        && !ParticleMist.IsMistBlocked(player.GetCenterPoint(), creature.GetCenterPoint());
                }
            }
            public float EyeDistance
            {
                // Reach is measured from the eye to the hit point, not from the camera the ray
                // started at.
                get { return Vector3.Distance(player.m_eye.position, hit.point); }
            }
            /// <summary>The hoverable's own allowance on the reach, if it has one.</summary>
            public float HoverOffset
            {
                get
                {
                    Hoverable hoverable = hit.collider.GetComponentInParent<Hoverable>();
                    // Without a hoverable the allowance is 0, so only the player's interact
                    // distance counts.
                    return hoverable != null ? hoverable.GetHoverOffset() : 0f;
                }
            }
        }

        private static LiveHit[] CreateLive(int size)
        {
            LiveHit[] rows = new LiveHit[size];
            for (int i = 0; i < size; i++)
            {
                rows[i] = new LiveHit();
            }
            return rows;
        }

        /// <summary>
        /// There is one LiveHit per buffer row. The rows are made once and refilled each frame, so
        /// the look allocates nothing.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[64];
        private static readonly LiveHit[] live = CreateLive(hits.Length);

        /// <summary>
        /// Nearest first.
        /// </summary>
        private static readonly IComparer<RaycastHit> byDistance = new ByDistance();

        private sealed class ByDistance : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit x, RaycastHit y)
            {
                // Equal distances compare as 0. Array.Sort is not stable, so hits at the same
                // distance may come in either order.
                return x.distance.CompareTo(y.distance);
            }
        }
    }
}
