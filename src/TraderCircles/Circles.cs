using UnityEngine;

namespace TraderCircles
{
    /// <summary>
    /// One circle on the ground: its centre and radius, and the steps around it with their inner and outer lengths.
    /// </summary>
    internal sealed class Circle
    {
        /// <summary>
        /// The arrays are kept as passed, not copied. Angles, Lo and Hi are read step by step
        /// together.
        /// </summary>
        internal Circle(Vector2 centre, float radius, float[] angles, float[] lo, float[] hi, bool fullTurn,
                        bool cut, bool placeOnGround)
        {
            Centre = centre;
            Radius = radius;
            Angles = angles;
            Lo = lo;
            Hi = hi;
            FullTurn = fullTurn;
            Cut = cut;
            PlaceOnGround = placeOnGround;
        }

        /// <summary>The centre's x and z on the ground.</summary>
        internal Vector2 Centre { get; }

        /// <summary>The circle's radius.</summary>
        internal float Radius { get; }

        /// <summary>The steps' angles around the centre.</summary>
        internal float[] Angles { get; }

        /// <summary>The steps' inner lengths.</summary>
        internal float[] Lo { get; }

        /// <summary>The steps' outer lengths.</summary>
        internal float[] Hi { get; }

        /// <summary>Whether the steps go a full turn, so the line closes.</summary>
        internal bool FullTurn { get; }

        /// <summary>Whether the circle has a part cut out.</summary>
        internal bool Cut { get; }

        /// <summary>Whether the circle is placed on the ground.</summary>
        internal bool PlaceOnGround { get; }

        /// <summary>Whether <paramref name="place"/> sits within the radius of the centre, with a small grace.</summary>
        internal bool Holds(Vector3 place)
            => (new Vector2(place.x, place.z) - Centre).magnitude <= Radius + 0.01f;
    }

    /// <summary>
    /// One circle in one colour, with its outline.
    /// </summary>
    internal struct Piece
    {
        /// <summary>
        /// SameAs compares Circle by reference, so a rebuilt circle with equal numbers counts as
        /// changed and is redrawn.
        /// </summary>
        internal Circle Circle;
        internal Color32 Fill;
        internal bool Outline;
        internal Color32 OutlineColour;

        /// <summary>Whether two pieces are the same circle in the same colour, so the frame redraws only what it must.</summary>
        internal bool SameAs(Piece other) => ReferenceEquals(Circle, other.Circle) && Outline == other.Outline
            && Same(Fill, other.Fill) && Same(OutlineColour, other.OutlineColour);

        /// <summary>
        /// The four byte channels are compared exactly, alpha included.
        /// </summary>
        private static bool Same(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
    }
}
