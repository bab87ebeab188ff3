using UnityEngine;

namespace DrareVex.ItemStands
{
    /// <summary>
    /// What the marks look like. It holds which fits are marked, the style, colour and size of the marks, and where on the socket each is placed and how far it is moved. It needs nothing of the game to be built.
    /// </summary>
    internal sealed class StandLook
    {
        /// <summary>
        /// The look used when none has been set.
        /// </summary>
        internal static readonly StandLook Default = new StandLook(true, true, true, true, MarkLook.DrawnArrows, BothShape.SideBySide, Color.white, true, DefaultSize, MarkPlace.LeftMiddle, 0f, 0f, MarkPlace.RightMiddle, 0f, 0f);

        /// <summary>
        /// The smallest size a mark can be set to.
        /// </summary>
        internal const float SmallestSize = 8f;

        /// <summary>
        /// The largest size a mark can be set to.
        /// </summary>
        internal const float LargestSize = 24f;

        /// <summary>
        /// The size of a mark when none has been set.
        /// </summary>
        internal const float DefaultSize = 14f;

        /// <summary>
        /// How far a mark keeps from the edges of its own side.
        /// </summary>
        internal const float Inset = 3f;

        /// <returns>True when the settings say to mark this fit.</returns>
        internal bool Shows(Fit fit)
        {
            // Each fit is checked against its own setting; None, or any other combined value, is
            // never marked.
            return fit == Fit.Both ? Both : fit == Fit.Flat ? Flat : fit == Fit.Wall ? Wall : fit == Fit.Armor && Armor;
        }

        /// <summary>
        /// The text a fit is marked with. Armour is "A". In the letter style the marks are H, V or VH, and otherwise they are arrows.
        /// </summary>
        internal string TextOf(Fit fit)
        {
            if (fit == Fit.Armor)
            {
                return "A";
            }
            if (Look == MarkLook.Letters)
            {
                switch (fit)
                {
                    case Fit.Flat:
                        return "H";
                    case Fit.Wall:
                        return "V";
                    // Both, and any fit that is none of the others, fall through to the two-sided
                    // mark.
                    default:
                        return "VH";
                }
            }
            switch (fit)
            {
                case Fit.Flat:
                    // In the arrow style, a right arrow marks flat and an up arrow marks wall,
                    // matching H and V in the letter style.
                    return "\u2192";
                case Fit.Wall:
                    return "\u2191";
                default:
                    return "\u2191\u2192";
            }
        }

        /// <returns>Where the mark for this fit is placed. The armour mark has its own place.</returns>
        internal MarkPlace PlaceOf(Fit fit)
        {
            return fit == Fit.Armor ? ArmorPlace : Place;
        }

        /// <summary>
        /// How far the mark for this fit is moved from its place. The armour mark has its own nudge.
        /// </summary>
        internal Vector2 NudgeOf(Fit fit)
        {
            return fit == Fit.Armor ? new Vector2(ArmorNudgeRight, ArmorNudgeUp) : new Vector2(NudgeRight, NudgeUp);
        }

        internal StandLook(bool wall, bool flat, bool both, bool armor, MarkLook look, BothShape bothShape, Color colour, bool outline, float size, MarkPlace place, float nudgeRight, float nudgeUp, MarkPlace armorPlace, float armorNudgeRight, float armorNudgeUp)
        {
            Wall = wall;
            Flat = flat;
            Both = both;
            Armor = armor;
            Look = look;
            BothShape = bothShape;
            Colour = colour;
            Outline = outline;
            // Sizes out of range are pulled in rather than refused. For example 30 becomes 24 and
            // 4 becomes 8.
            Size = Mathf.Clamp(size, SmallestSize, LargestSize);
            Place = place;
            NudgeRight = nudgeRight;
            NudgeUp = nudgeUp;
            ArmorPlace = armorPlace;
            ArmorNudgeRight = armorNudgeRight;
            ArmorNudgeUp = armorNudgeUp;
        }

        /// <summary>
        /// Whether wall-only fits are marked.
        /// </summary>
        internal bool Wall { get; }

        /// <summary>
        /// Whether flat-only fits are marked.
        /// </summary>
        internal bool Flat { get; }

        /// <summary>
        /// Whether fits on both sides are marked.
        /// </summary>
        internal bool Both { get; }

        /// <summary>
        /// Whether armour stand fits are marked.
        /// </summary>
        internal bool Armor { get; }

        internal MarkLook Look { get; }

        internal BothShape BothShape { get; }

        internal Color Colour { get; }

        internal bool Outline { get; }

        /// <summary>
        /// The size of a mark, kept between SmallestSize and LargestSize.
        /// </summary>
        internal float Size { get; }

        internal MarkPlace Place { get; }

        internal float NudgeRight { get; }

        internal float NudgeUp { get; }

        internal MarkPlace ArmorPlace { get; }

        internal float ArmorNudgeRight { get; }

        internal float ArmorNudgeUp { get; }
    }
}
