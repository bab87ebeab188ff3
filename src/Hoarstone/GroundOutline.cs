/*
 * Lays dashed outlines on the ground around the local player, using copies of the Ward's circle
 * marker prefab. Show decides whether to hide the dashes, keep them or lay them again. Make finds
 * the prefab and creates the holder, and Lay walks each line and calls Place for each dash within
 * reach. Place reuses pooled copies by index and grows the pool when it runs out. The pool, its
 * parallel tint list and the used count are shared static state: Hide resets them and Clear tears
 * them down completely.
 */
using System.Collections.Generic;
using Hoarstone.Shapes;
using UnityEngine;

namespace Hoarstone
{
    internal static class GroundOutline
    {
        /// <summary>
        /// These are the distances in world units between dash centres, along a kept line and along
        /// any other line.
        /// </summary>
        private const float KeptSpacing = 1.6f;
        private const float OtherSpacing = 3.2f;
        /// <summary>
        /// Only dashes within this horizontal distance of the player are placed. Dashes farther
        /// away are still counted along the line, so the spacing stays even.
        /// </summary>
        private const float Reach = 110f;
        /// <summary>
        /// The player has to move this far from where the dashes were last laid before they are
        /// laid again; the check compares squared distances.
        /// </summary>
        private const float MoveAgain = 12f;
        /// <summary>
        /// This caps the number of dashes in one lay, counted across all lines together.
        /// </summary>
        private const int MostDashes = 2000;
        private static readonly List<GameObject> pool = new List<GameObject>();
        /// <summary>
        /// tints[i] is the colour last given to pool[i]. The two lists grow together so that their
        /// indexes match.
        /// </summary>
        private static readonly List<Color> tints = new List<Color>();
        private static GameObject holder;
        private static GameObject dash;
        /// <summary>
        /// This is set once the prefab lookup fails, and nothing resets it. After that, Make gives
        /// up at once and the warning is logged only once.
        /// </summary>
        private static bool noDash;
        /// <summary>
        /// This is how many pool entries, counted from index 0, the last lay used. Entries from
        /// this index on are hidden.
        /// </summary>
        private static int used;
        /// <summary>
        /// The list is compared by reference. Together with laidAround and the two colours, it lets
        /// Show skip a new lay when none of them has changed.
        /// </summary>
        private static object laidFor;
        private static Vector3 laidAround;
        private static Color laidKept;
        private static Color laidOther;

        internal static void Show(IReadOnlyList<OutlineLine> lines, bool wanted, float now)
        {
            Player player = Player.m_localPlayer;
            if (!wanted || lines.Count == 0 || player == null || ZoneSystem.instance == null)
            {
                Hide();
                return;
            }

            // When the prefab can't be found, the method returns without hiding anything and
            // without touching the laid state.
            if (!Make())
            {
                return;
            }

            Vector3 around = player.transform.position;
            Color kept = Settings.KeptColour.Value;
            Color other = Settings.OthersColour.Value;
            // For example, a move of 11 m gives 121, which is below 144, so the dashes stay where
            // they are. A move of 13 m gives 169 and they are laid again.
            if (laidFor == (object)lines && (around - laidAround).sqrMagnitude < MoveAgain * MoveAgain &&
                kept == laidKept && other == laidOther)
            {
                return;
            }

            laidFor = lines;
            laidAround = around;
            laidKept = kept;
            laidOther = other;
            Lay(lines, around, kept, other);
        }

        private static void Lay(IReadOnlyList<OutlineLine> lines, Vector3 around, Color kept, Color other)
        {
            used = 0;
            foreach (OutlineLine line in lines)
            {
                float spacing = line.Kept ? KeptSpacing : OtherSpacing;
                Color colour = line.Kept ? kept : other;
                // The first dash starts half a spacing into each line. With a spacing of 3.2 and a
                // first segment 5 long, dashes fall at 1.6 and 4.8, and at ends at 8.0.
                float carry = spacing / 2f;
                for (int i = 1; i < line.Points.Count && used < MostDashes; i++)
                {
                    Flat a = line.Points[i - 1];
                    Flat b = line.Points[i];
                    Vector3 from = new Vector3((float)a.X, 0f, (float)a.Z);
                    Vector3 along = new Vector3((float)b.X, 0f, (float)b.Z) - from;
                    float length = along.magnitude;
                    // A segment of zero length is skipped without changing carry, so the spacing
                    // continues across it.
                    if (length <= 0f)
                    {
                        continue;
                    }

                    Vector3 direction = along / length;
                    float at = carry;
                    while (at <= length && used < MostDashes)
                    {
                        Vector3 mark = from + direction * at;
                        float dx = mark.x - around.x;
                        float dz = mark.z - around.z;
                        if (dx * dx + dz * dz <= Reach * Reach)
                        {
                            // Each dash is set on the terrain height at its spot and lifted 0.05
                            // so that it isn't buried in the ground.
                            mark.y = ZoneSystem.instance.GetGroundHeight(mark) + 0.05f;
                            Place(mark, direction, colour);
                        }
                        at += spacing;
                    }
                    // The overshoot carries into the next segment. In the example, 8.0 - 5 = 3.0,
                    // so the next dash lands 3.0 into that segment, which is exactly 3.2 after the
                    // previous dash, even across the corner.
                    carry = at - length;
                }
            }

            // Pool entries this lay didn't reach are switched off rather than destroyed, so a
            // later lay can reuse them.
            for (int w = used; w < pool.Count; w++)
            {
                if (pool[w] != null && pool[w].activeSelf)
                {
                    pool[w].SetActive(false);
                }
            }
        }

        private static void Place(Vector3 at, Vector3 along, Color colour)
        {
            GameObject mark;
            bool fresh = false;
            // Under Unity's equality, a pool entry that has been destroyed reads as null. Such an
            // entry is replaced in the same slot, which keeps the indexes of pool and tints
            // aligned.
            if (used < pool.Count && pool[used] != null)
            {
                mark = pool[used];
            }
            else
            {
                mark = Object.Instantiate<GameObject>(dash, holder.transform);
                mark.name = "Hoarstone_Dash";
                fresh = true;
                if (used < pool.Count)
                {
                    pool[used] = mark;
                }
                else
                {
                    pool.Add(mark);
                    // Color.clear only fills the slot. A fresh dash always gets its real tint
                    // below because fresh is true.
                    tints.Add(Color.clear);
                }
            }

            int slot = used++;
            // LookRotation turns the dash's forward axis along the line's direction, keeping its
            // up axis vertical.
            mark.transform.SetPositionAndRotation(at, Quaternion.LookRotation(along, Vector3.up));
            if (!mark.activeSelf)
            {
                mark.SetActive(true);
            }
            // The material value is set only on a new dash or when the colour differs from the one
            // recorded, so a relay with unchanged colours doesn't touch the materials.
            if (MaterialMan.instance != null && (fresh || tints[slot] != colour))
            {
                MaterialMan.instance.SetValue(mark, ShaderProps._Color, colour, false);
                tints[slot] = colour;
            }
        }

        private static bool Make()
        {
            if (holder != null && dash != null)
            {
                return true;
            }

            if (noDash || ZNetScene.instance == null)
            {
                return false;
            }

            // The marker is taken from the guard_stone prefab's CircleProjector, including
            // inactive children.
            GameObject ward = ZNetScene.instance.GetPrefab("guard_stone");
            CircleProjector projector = ward != null ? ward.GetComponentInChildren<CircleProjector>(true) : null;
            dash = projector != null ? projector.m_prefab : null;
            if (dash == null)
            {
                noDash = true;
                Module.Log.LogWarning("The Ward's circle marker wasn't found, so outlines show on the map only.");
                return false;
            }

            holder = new GameObject("Hoarstone_GroundOutline");
            // DontDestroyOnLoad keeps the holder and its dashes alive across scene loads until
            // Clear destroys them.
            Object.DontDestroyOnLoad(holder);
            return true;
        }

        private static void Hide()
        {
            if (used == 0)
            {
                return;
            }

            for (int i = 0; i < used && i < pool.Count; i++)
            {
                if (pool[i] != null)
                {
                    pool[i].SetActive(false);
                }
            }
            used = 0;
            // Clearing laidFor makes the next Show lay the dashes again, even for the same list in
            // the same spot.
            laidFor = null;
        }

        internal static void Clear()
        {
            if (holder != null)
            {
                // Destroying the holder also destroys every dash parented under it, so the pool's
                // references are dropped just after.
                Object.Destroy(holder);
            }
            holder = null;
            // dash and noDash stay as they are. After a Clear, Make looks the prefab up again and
            // makes a new holder, unless noDash is already set.
            pool.Clear();
            tints.Clear();
            used = 0;
            laidFor = null;
        }
    }
}
