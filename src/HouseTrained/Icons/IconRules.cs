using System.Collections.Generic;

// The rules the icons over a creature are decided by, free of the game's own
// types: which icons are switched on, which of them a creature is in, and where
// they go.
namespace HouseTrained.Icons
{
    internal static class IconRules
    {
        internal const float BesideGapShare = 0.2f;

        /// <summary>The state icons in the order they are tried; the first that applies and is switched on is drawn.</summary>
        internal static readonly TameIcon[] Order =
        {
            TameIcon.Ridden,
            TameIcon.Attack,
            TameIcon.Fighting,
            TameIcon.Returning,
            TameIcon.Patrolling,
            TameIcon.Staying,
            TameIcon.Following,
            TameIcon.Free
        };

        /// <summary>
        /// One bit per icon, by the enum's value; the "on" masks that Pick tests are built from
        /// these bits.
        /// </summary>
        internal static int Bit(TameIcon icon)
        {
            return 1 << (int)icon;
        }

        /// <summary>Whether a creature is in what an icon is about. Returning, Patrolling, Staying and Free do not apply while the creature follows anyone.</summary>
        internal static bool Applies(TameIcon icon, TameFacts facts)
        {
            // True when the creature follows anyone at all, you included.
            bool followsAnyone = facts.FollowsYou || facts.FollowsOther;
            switch (icon)
            {
                case TameIcon.Ridden:
                    return facts.Ridden;
                case TameIcon.Attack:
                    return facts.InAttack;
                case TameIcon.Fighting:
                    return facts.HasTarget;
                case TameIcon.Returning:
                    return facts.GoingHome && !followsAnyone;
                case TameIcon.Patrolling:
                    return facts.Stays && facts.PatrolMark && !followsAnyone;
                case TameIcon.Staying:
                    return facts.Stays && !facts.PatrolMark && !followsAnyone;
                case TameIcon.Following:
                    return followsAnyone;
                case TameIcon.Free:
                    return !followsAnyone && !facts.Stays && !facts.GoingHome;
            }
            return false;
        }

        /// <summary>The first icon in Order that applies and is switched on, or none. None while you ride the creature.</summary>
        internal static TameIcon Pick(TameFacts facts, int on)
        {
            if (facts.RiddenByYou)
            {
                return TameIcon.None;
            }
            // The order sets the priority: for example, a creature both riding and fighting shows
            // Ridden when both icons are switched on.
            foreach (TameIcon icon in Order)
            {
                if ((on & Bit(icon)) != 0 && Applies(icon, facts))
                {
                    return icon;
                }
            }
            return TameIcon.None;
        }

        /// <summary>Whether a creature is in the current Attack: it follows the commander, the command is active, it heard this command, and the command came after the last release.</summary>
        internal static bool InAttack(bool followsCommander, bool commandActive, long seq, long heard, long letGo)
        {
            // seq > letGo means a release that came after the command ends the attack, even while
            // the command is still active.
            return followsCommander && commandActive && heard == seq && seq > letGo;
        }

        /// <summary>Whether a creature's patrol is shown: patrol on and marked.</summary>
        internal static bool PatrolShown(bool patrolOn, bool marked)
        {
            return patrolOn && marked;
        }

        /// <summary>Whether a creature's icons are shown for whose it is: always when it does not follow someone else, otherwise only when the config asks for friends' creatures too.</summary>
        internal static bool Whose(IconWhose whose, bool followsOther)
        {
            return !followsOther || whose == IconWhose.YoursAndFriends;
        }

        /// <summary>Whether a distance is within a range.</summary>
        internal static bool Within(float distance, float range)
        {
            return distance <= range;
        }

        /// <summary>Whether an Attack target gets the head icon: switched on, the command active, the target alive and within range.</summary>
        internal static bool TargetShows(bool on, bool active, bool alive, float distance, float range)
        {
            return on && active && alive && Within(distance, range);
        }

        /// <summary>A head icon's size: the game's measured icon size times the percentage.</summary>
        internal static float Size(float gameSize, int percent)
        {
            return gameSize * percent / 100f;
        }

        /// <summary>Where an icon's centre goes above a top edge: the gap plus half its own height past it, so that it sits on top and not in it.</summary>
        internal static float Above(float gameTop, float gap, float size)
        {
            return gameTop + gap + size / 2f;
        }

        /// <summary>A name-bar icon's size: the measured star size times the percentage.</summary>
        internal static float StarSize(float starSize, int percent)
        {
            return starSize * percent / 100f;
        }

        /// <summary>What a name bar's icons are placed beside: the two-star group, the one-star group, or the name text.</summary>
        internal enum Anchor
        {
            TwoStars,
            OneStar,
            Name
        }

        /// <summary>A rectangle an icon should not be drawn over, in the bar's own coordinates.</summary>
        internal struct Box
        {
            internal float Left;
            internal float Right;
            internal float Low;
            internal float High;

            internal Box(float left, float right, float low, float high)
            {
                Left = left;
                Right = right;
                Low = low;
                High = high;
            }
        }

        internal static Anchor AnchorOf(bool twoStarsShown, bool oneStarShown)
        {
            return twoStarsShown ? Anchor.TwoStars : oneStarShown ? Anchor.OneStar : Anchor.Name;
        }

        /// <summary>Where the centre of the icon at an index sits across, left to right, from the right edge it is placed beside.</summary>
        internal static float BesideX(float right, float size, float gap, int index)
        {
            return right + gap + size / 2f + index * (size + gap);
        }

        /// <summary>Moves the icons' row right past every box it overlaps, until it is clear of all of them at once.</summary>
        internal static float ClearOf(float right, float middle, float size, float gap, int count, List<Box> parts)
        {
            // The row's width includes a gap after each icon. For example, 2 icons of size 16 with
            // gap 3.2 span 38.4.
            float span = count * (size + gap);
            float low = middle - size / 2f;
            float high = middle + size / 2f;
            // At most one pass per box plus one; each move goes right past a box, so the loop ends
            // even if boxes push into one another.
            for (int pass = 0; pass <= parts.Count; pass++)
            {
                bool moved = false;
                for (int part = 0; part < parts.Count; part++)
                {
                    Box box = parts[part];
                    // Touching edges do not count as overlap, so a row that starts exactly at a
                    // box's right edge stays where it is.
                    if (box.High <= low || box.Low >= high || box.Right <= right || box.Left >= right + span)
                    {
                        continue;
                    }
                    // This box is in the way: move past it and look again from there.
                    right = box.Right;
                    moved = true;
                }
                if (!moved)
                {
                    break;
                }
            }
            return right;
        }

        /// <summary>Where the head icon goes: above the name bar's top when the bar is shown, otherwise above 0.</summary>
        internal static float TargetY(bool barShown, float barTop, float gap, float size)
        {
            // A negative bar top is raised to 0, so the icon is never set below the head point.
            return Above(barShown ? System.Math.Max(0f, barTop) : 0f, gap, size);
        }

        /// <summary>Folds a saved When setting into the tames switch: anything but Never is carried over and follows the switch; Never stays off.</summary>
        internal static bool FoldWhen(IconWhen saved, bool tamesOn, out bool carried)
        {
            carried = saved != IconWhen.Never;
            return saved != IconWhen.Never && tamesOn;
        }
    }
}
