using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using Terraformer;

namespace Terraformer
{
    /// <summary>
    /// Slope's settings, state and logic: it lays a square or round area's ground onto an even
    /// slope — from the area's highest point to its lowest, the plane closest to the ground, or a
    /// ramp between two clicks — with a soft or sharp edge, cutting, filling or both. The plane is
    /// built out of every point's ground as the read stands.
    /// </summary>
    internal static class SlopeTool
    {
        internal const string Part = "Slope";

        /// <summary>
        /// A new and reset area's edge when no default is bound.
        /// </summary>
        internal const float DefaultEdge = 50f;

        /// <summary>
        /// How the slope is found.
        /// </summary>
        internal static ConfigEntry<SlopeWay> Way { get; private set; }

        internal static ConfigEntry<SlopeBeyond> Beyond { get; private set; }

        internal static ConfigEntry<SlopeShape> Shape { get; private set; }

        /// <summary>
        /// What the width key makes rectangles of.
        /// </summary>
        internal static ConfigEntry<RectanglesFor> Rectangles { get; private set; }

        internal static ConfigEntry<KeyboardShortcut> WidthKey { get; private set; }

        /// <summary>
        /// The area edge it starts at and resets to.
        /// </summary>
        internal static ConfigEntry<int> Edge { get; private set; }

        internal static ConfigEntry<SlopeMoves> Moves { get; private set; }

        internal static ConfigEntry<SlopeGround> Ground { get; private set; }

        internal static ConfigEntry<bool> CostsAsRaise { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            FoldPart part = new FoldPart(settings, Part, Part, 879);
            int step = part.First;
            Way = part.Bind("SlopeWay", SlopeWay.HighToLow, "How the slope is found",
                step--,
                "High to low: one even slope from the highest point in the tool's area down to its lowest, falling the way the ground there falls, level across it (an even slope already there is left as it is). Closest to the ground: the even slope nearest the ground already there, which moves the least earth and irons out bumps. Two clicks: the first click marks where the slope starts and its height, the second where it ends; between them the tool lays a ramp as wide as the tool, turned in the square tools' steps. The heights are where you point, or what a Flatten key picks while it's held (the lowest, highest, median or average point of the tool's area there, or your feet). The reset key, another tool or leaving building forgets the first click. The preview grid shows the result before you click: points that rise green, those that drop orange.");
            Beyond = part.Bind("SlopeBeyond", SlopeBeyond.Level, "Past the high and low points", step--,
                "Level: the slope never goes above its high point or below its low point; past them the ground is leveled at their heights (a soft edge still blends it into the ground around). Keep sloping: the slope carries on to the area's edge.");
            Shape = part.Bind("SlopeArea", SlopeShape.Square, "Area", step--,
                "Square: Slope works on a square of the ground's points, turned and resized as the other square tools (and a rectangle with the width key). Round: on the points within its radius, resized with the radius key.");
            Edge = part.Bind("SlopeEdge", (int)DefaultEdge, "Edge", step--,
                "How sharp Slope's edge is until you change it with Terraformer's \"Sharpness key\" and the wheel, which Slope remembers: at 100 % the whole area lies on the slope, with a step where it meets the ground around; softer, a band inside the edge blends from the slope back to the ground, as wide as (100 % − this) of half the area's smaller side. The reset key goes back to this.",
                new AcceptableValueRange<int>(0, 100));
            Moves = part.Bind("SlopeMoves", SlopeMoves.Both, "Only lower, only raise, or both", step--,
                "Both: Slope raises and lowers the ground onto the slope. Only lower: it only cuts, leaving ground below the slope as it is. Only raise: it only fills, leaving ground above the slope as it is.");
            Ground = part.Bind("SlopeGround", SlopeGround.Dirt, "Its ground", step--,
                "Dirt: the ground Slope moves becomes dirt, as Level ground and Flatten leave it. As it was: its paint (grass, paving, cultivated soil) stays.");
            CostsAsRaise = part.Bind("SlopeCostsAsRaise", false, "Costs as Raise ground", step--,
                "Off: Slope is free and needs no workbench, as Flatten. On: each click costs what Raise ground costs (two stone) and needs a workbench near, as Raise ground does.");
            part.End();
        }

        /// <summary>
        /// Slope's width key: while it is held, the wheel makes a square tool's area wider or
        /// narrower (a row of points on each side at a time), the length staying with the command's
        /// way; and which square tools it applies to.
        /// </summary>
        internal static void BindRectangles(ModuleSettings settings, string part, ref int order)
        {
            Rectangles = settings.Bind(part, "RectanglesFor", RectanglesFor.EverySquareTool,
                "Rectangles for", order--,
                "Which square tools the width key makes rectangles of: Slope only, or every square tool (Level ground (square), Flatten (square), Raise ground (precision), Lower ground (precision) and the rest). A square stays a square until the width key changes it.");
            WidthKey = settings.Bind(part, "WidthKey", new KeyboardShortcut(KeyCode.LeftShift),
                "Width key", order--,
                "Hold this key and turn the mouse wheel to make a square tool's area wider or narrower, a row of points on each side at a time, while its length stays: a rectangle, its length along the way it faces (the radius key and the wheel still grow or shrink both sides). Each side goes up to \"Largest square\"; the reset key makes it a square again. While it's held, the wheel doesn't turn the tool or zoom the camera; with a tool \"Rectangles for\" leaves out (or \"Square tools resize\" off) it does nothing, and the wheel works as usual. Left Shift is also the game's run and its key for a square tool's height where you point, and Flatten key 1 (see \"After the wheel, a key waits\").");
            // Users who kept the old Right Shift default are moved to the new default.
            settings.MovedDefault(WidthKey, OldWidthKey, 1);
        }

        /// <summary>
        /// The area edge a new or reset Slope area starts with.
        /// </summary>
        internal static float StartingEdge => Edge == null
            ? DefaultEdge
            : Mathf.Clamp(Edge.Value, 0, 100);

        internal static bool AreaIsSquare => Shape == null || Shape.Value == SlopeShape.Square;

        /// <summary>
        /// What the width key makes rectangles of now.
        /// </summary>
        internal static RectanglesFor RectanglesNow => Rectangles == null
            ? RectanglesFor.EverySquareTool
            : Rectangles.Value;

        internal static SlopeFlags FlagsNow()
        {
            // An unbound setting acts as Dirt.
            SlopeFlags flags = Ground == null || Ground.Value == SlopeGround.Dirt
                ? SlopeFlags.Dirt
                : SlopeFlags.None;
            // The two move limits exclude each other; Both adds neither.
            if (Moves != null && Moves.Value == SlopeMoves.OnlyLower) flags |= SlopeFlags.OnlyLower;
            else if (Moves != null && Moves.Value == SlopeMoves.OnlyRaise) flags |= SlopeFlags.OnlyRaise;
            return flags;
        }

        /// <summary>
        /// The turn step a two-clicks run's way is rounded to.
        /// </summary>
        internal static double StripStep(TurnChoice choice)
        {
            switch (choice)
            {
                case TurnChoice.FortyFiveDegrees: return 45;
                case TurnChoice.TwentyTwoAndAHalfDegrees: return 22.5;
                // Any other turn choice steps by 90 degrees.
                default: return 90;
            }
        }

        /// <summary>
        /// The square's nearest whole width to a round area's diameter, per the radius key's 2 m
        /// steps (2·floor(diameter / 2) + 1), inside the area range.
        /// </summary>
        internal static int RoundWidth(float radius)
        {
            // The small offset keeps a radius just under a whole number from dropping a step
            // through float error; a radius of 3 gives width 7.
            return Footprint.OddWithin(2 * (int)Math.Floor(radius + 1e-4) + 1);
        }

        /// <summary>
        /// Whether the first click has been done: a square corner and its height, until the second
        /// click, the reset key, another tool or leaving building forgets them.
        /// </summary>
        internal static bool HasStart { get; private set; }

        internal static int StartX { get; private set; }

        internal static int StartZ { get; private set; }

        internal static float StartHeight { get; private set; }

        internal static void MarkStart(int x, int z, float height)
        {
            HasStart = true;
            StartX = x;
            StartZ = z;
            StartHeight = height;
        }

        internal static void Forget(Player player, bool say)
        {
            // Forgetting twice says nothing the second time.
            if (!HasStart) return;
            HasStart = false;
            if (say && player != null) Say(player, "Slope start forgotten");
        }

        /// <summary>
        /// Forget the start when the command has left Building or it isn't Slope any longer.
        /// </summary>
        internal static void Tick(Player player)
        {
            if (!HasStart) return;
            // A start only has meaning in two-clicks mode with the module on; it is dropped
            // quietly when either changes.
            if (!Module.IsOn || Way == null || Way.Value != SlopeWay.TwoClicks)
            {
                Forget(player, false);
                return;
            }

            Piece piece = player != null && player.InPlaceMode()
                ? player.GetBuildTool()?.GetSelectedPiece()
                : null;
            Tool now = piece != null ? Tool.Named(piece.gameObject.name) : null;
            // A player out of building mode or holding a non-Slope piece loses the start, with a
            // message.
            if (now == null || !now.IsSlope) Forget(player, true);
        }

        /// <summary>
        /// A tool message's place (Terraformer → Messages).
        /// </summary>
        internal static void Say(Player player, string text)
        {
            switch (Settings.Messages.Value)
            {
                case MessageChoice.Centre: DrareVex.Kit.Say.Center(text); break;
                case MessageChoice.TopLeft: DrareVex.Kit.Say.TopLeft(text, false); break;
                // Any other choice falls back to the centre.
                default: DrareVex.Kit.Say.Center(text); break;
            }
        }

        /// <summary>
        /// The area Slope works on at this spot: the two-clicks run from its start once it has one,
        /// else a square turned as the pointer or a round area. The end is the run's end, or the
        /// pointed square itself.
        /// </summary>
        internal static SlopeStroke AreaAt(Vector3 at, Numbers numbers, float turn, bool square,
            TurnChoice turning, out double endX, out double endZ)
        {
            int x = Preview.Nearest(at.x);
            int z = Preview.Nearest(at.z);
            endX = x;
            endZ = z;
            float sharpness = numbers.Sharpness;
            SlopeFlags flags = FlagsNow();
            if (Way != null && Way.Value == SlopeWay.TwoClicks && HasStart)
            {
                // A round area's run uses the square width nearest its diameter, since the run is
                // always a square strip.
                int width = square ? numbers.Across : RoundWidth(numbers.Radius);
                return SlopeStroke.Square(
                    SlopeMath.Strip(StartX, StartZ, x, z, width, StripStep(turning),
                        out endX, out endZ), sharpness, flags);
            }

            if (square)
            {
                return SlopeStroke.Square(new Footprint(x, z, numbers.Points, numbers.Across,
                    turn), sharpness, flags);
            }

            return SlopeStroke.Circle(x, z, numbers.Radius, sharpness, flags);
        }

        /// <summary>
        /// Slope's work where this click lands: the area and its plane — for two clicks from the
        /// start to the height measured at the end (no plane before a start), else fitted out of the
        /// area's ground heights as read by <paramref name="ground"/>; null where nothing is read.
        /// </summary>
        internal static SlopeStroke Work(Player player, Vector3 at, Numbers numbers, float turn, bool square,
            TurnChoice turning, GroundReader ground)
        {
            SlopeStroke stroke = AreaAt(at, numbers, turn, square, turning,
                out double endX, out double endZ);
            // An unbound setting acts as Level.
            bool beyond = Beyond == null || Beyond.Value == SlopeBeyond.Level;
            SlopeWay way = Way != null ? Way.Value : SlopeWay.HighToLow;
            Plane plane;
            if (way == SlopeWay.TwoClicks)
            {
                if (!HasStart)
                {
                    // Before the first click there is no plane: the stroke is still returned for
                    // showing the area, but its Step moves nothing.
                    stroke.HasPlane = false;
                    return stroke;
                }

                // The end height is measured over an area of the tool's own shape at the run's
                // snapped end, as the first click's was at the start.
                SlopeStroke endArea = OwnArea(new Vector3((float)endX, at.y, (float)endZ), numbers, turn,
                    square);
                float height = Measure(player, new Vector3((float)endX, at.y, (float)endZ), endArea,
                    ground);
                // The start is a whole square; the end may be fractional along the snapped way.
                plane = SlopeMath.TwoPoints((StartX, StartZ, StartHeight),
                    (endX, endZ, height), beyond);
            }
            else
            {
                // Heights is a shared static buffer, cleared on every call; its contents are valid
                // only until the next one.
                Heights.Clear();
                foreach ((int pointX, int pointZ) in stroke.Points())
                {
                    if (ground(pointX, pointZ, out PointState point))
                        Heights.Add((pointX, pointZ, point.Height));
                }

                // No point read gives no plane, and BestFit would divide by zero.
                if (Heights.Count == 0) return null;
                plane = way == SlopeWay.ClosestToGround
                    ? SlopeMath.BestFit(Heights, beyond)
                    : SlopeMath.HighToLow(Heights, beyond);
            }

            stroke.Plane = SlopePlane.Of(plane, stroke.CentreX, stroke.CentreZ);
            stroke.HasPlane = true;
            return stroke;
        }

        /// <summary>
        /// Whether the work would change ground — a height that moves, or paint under Slope's
        /// dirt setting.
        /// </summary>
        internal static bool ChangesAnything(List<PointChange> changes, SlopeFlags flags)
        {
            bool paints = (flags & SlopeFlags.Dirt) != 0;
            foreach (PointChange change in changes)
            {
                if (change.Moves || (paints && change.Painted)) return true;
            }

            return false;
        }

        /// <summary>
        /// The area a height is measured over at this spot: a square turned as the pointer, or a
        /// round area, without flags.
        /// </summary>
        internal static SlopeStroke OwnArea(Vector3 at, Numbers numbers, float turn, bool square)
        {
            int x = Preview.Nearest(at.x);
            int z = Preview.Nearest(at.z);
            if (!square)
            {
                return SlopeStroke.Circle(x, z, numbers.Radius, numbers.Sharpness,
                    SlopeFlags.None);
            }

            return SlopeStroke.Square(new Footprint(x, z, numbers.Points, numbers.Across, turn),
                numbers.Sharpness, SlopeFlags.None);
        }

        private static readonly List<(double X, double Z, double Height)> Heights =
            new List<(double X, double Z, double Height)>();

        /// <summary>
        /// The height a held flatten key's statistic picks over the area — the first held in
        /// Flatten's keys' order — or the player's feet, or where you point when none is held.
        /// Where nothing is read, the pointed ground's height.
        /// </summary>
        internal static float Measure(Player player, Vector3 at, SlopeStroke area, GroundReader ground)
        {
            FlattenHeight height = FlattenHeight.Pointed;
            foreach ((ConfigEntry<KeyboardShortcut> key, ConfigEntry<FlattenHeight> setting)
                in Settings.FlattenKeys)
            {
                if (WheelKeys.HeldForClick(key))
                {
                    height = setting.Value;
                    break;
                }
            }

            ZoneSystem zones = ZoneSystem.instance;
            // Without a zone system the pointer's own height stands in.
            float mine = zones ? zones.GetGroundHeight(at) : at.y;
            if (height == FlattenHeight.Feet)
                return zones && player ? zones.GetGroundHeight(player.transform.position) : mine;
            if (height == FlattenHeight.Pointed) return mine;

            Measured.Clear();
            foreach ((int x, int z) in area.Points())
            {
                if (ground(x, z, out PointState point)) Measured.Add(point.Height);
            }

            // When the statistic gives nothing, such as with no point read, the pointed height is
            // used.
            return Preview.HeightOf(height, Measured) ?? mine;
        }

        private static readonly List<float> Measured = new List<float>();

        /// <summary>
        /// The first click of the two-clicks mode: its square and the height Slope measures there,
        /// saying the fact; true when the click was the start's.
        /// </summary>
        internal static bool FirstClick(Player player, Vector3 at, Numbers numbers, float turn,
            bool square, GroundReader ground)
        {
            // Only the first click of a two-clicks run is taken here; with a start held, the click
            // is the second and belongs to Work.
            if (Way == null || Way.Value != SlopeWay.TwoClicks || HasStart) return false;

            SlopeStroke area = OwnArea(at, numbers, turn, square);
            float height = Measure(player, at, area, ground);
            MarkStart(Preview.Nearest(at.x), Preview.Nearest(at.z), height);
            Say(player, "Slope starts here — click where it ends");
            return true;
        }

        /// <summary>
        /// Slope's width key's old default (Right Shift).
        /// </summary>
        internal static readonly KeyboardShortcut OldWidthKey =
            new KeyboardShortcut(KeyCode.RightShift);
    }
}
