/*
 * Describes each build the mod adds to the hoe and the cultivator as a Tool: the vanilla piece it
 * copies, its picture, where it sits in the build list, what its square work is, what its grid
 * shows, its names, and an optional Adjust that rewrites the copied land tool's settings. The
 * static All table holds every description, and the static constructor indexes it by prefab name
 * so Named can find a tool from a piece's name, while WithSettings finds one by scanning for the
 * Op whose settings object is the one given. Object, Piece and Op are not set here and stay null
 * until assigned, so OpSettings gives null and WithSettings skips a tool before then. PointRecord
 * holds one ground point's recorded height and paint, and SameAs compares two records field by
 * field, skipping the values its flags mark as unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// What a tool is: the piece it appears as, how its piece is built, and how it marks and paints.
    /// </summary>
    internal sealed class Tool
    {
        /// <summary>The tool's own id.</summary>
        internal string Id;
        /// <summary>The build (prefab) name.</summary>
        internal string Prefab;
        /// <summary>The vanilla piece whose prefab and recipe are copied.</summary>
        internal string Base;
        /// <summary>A piece whose pictures are copied instead of the base's.</summary>
        internal string PictureFrom;
        /// <summary>What the build's picture shows; the base's own when left None.</summary>
        internal Picture Picture;
        /// <summary>The hoe or the cultivator.</summary>
        internal ToolTable Table;
        /// <summary>The build this one is added after, keeping the tools together.</summary>
        internal string After;
        /// <summary>
        /// Backing field of Square, set by every entry of All; the getter reads it for every tool
        /// but the Slope.
        /// </summary>
        private bool square;
        /// <summary>What the tool does to the points of its square.</summary>
        internal SquareKind Kind;
        /// <summary>The build's name; a game key for a vanilla one.</summary>
        internal string Name;
        /// <summary>Its name in English, the last to turn to when no language supplies one.</summary>
        internal string EnglishName;
        /// <summary>Its description in English, the last to turn to when no language supplies one.</summary>
        internal string EnglishDescription;
        /// <summary>What the grid shows.</summary>
        internal Mark Mark;
        /// <summary>Adjusts the settings of the land tool copied from the base; null keeps them as they are.</summary>
        internal Action<TerrainOp.Settings> Adjust;

        /// <summary>Lower ground's id.</summary>
        internal const string LowerGroundId = "LowerGround";

        /// <summary>Raise ground's precision variant's id.</summary>
        internal const string PrecisionRaiseId = "RaiseGroundPrecision";

        /// <summary>Lower ground's precision variant's id.</summary>
        internal const string PrecisionLowerId = "LowerGroundPrecision";

        /// <summary>Flatten's id: levels to one height all the way across.</summary>
        internal const string FlattenId = "Flatten";

        /// <summary>Flatten's square build's id.</summary>
        internal const string FlattenSquareId = "FlattenSquare";

        /// <summary>
        /// The Slope piece's id: lays the ground of its area onto one even slope, its edge blended soft or
        /// sharp.
        /// </summary>
        internal const string SlopeId = "Slope";

        /// <summary>The radius a tool starts with.</summary>
        internal const float StartRadius = 2f;

        /// <summary>The tool's registered prefab.</summary>
        internal GameObject Object;

        /// <summary>The piece the player picks.</summary>
        internal Piece Piece;

        /// <summary>The land tool the build carries.</summary>
        internal TerrainOp Op;

        /// <summary>Every tool this mod adds, in the order they are listed.</summary>
        internal static readonly Tool[] All =
        {
            new Tool
            {
                // Each After names either the vanilla piece a group follows or the prefab of the
                // entry listed just before it, e.g. Flatten follows Terraformer_level_square and
                // Flatten (square) follows Terraformer_flatten, so each group of tools stays in a
                // row. Entries with no Adjust keep the base piece's land tool settings exactly as
                // copied.
                Id = "LevelGroundSquare",
                Prefab = "Terraformer_level_square",
                Base = "mud_road_v2",
                Table = ToolTable.Hoe,
                After = "mud_road_v2",
                Square = true,
                Kind = SquareKind.SmoothAndPaint,
                Mark = Mark.Frame,
                Name = "$piece_levelground (square)",
                EnglishName = "Level ground (square)",
                EnglishDescription = "smooths a square of the ground's points to the height of the ground you stand on (hold the game's place-anywhere key, Left Shift, for where you point), by at most 1 m in all, as the game's Level ground does, and makes it dirt."
            },
            new Tool
            {
                Id = FlattenId,
                Prefab = "Terraformer_flatten",
                Base = "mud_road_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_level_square",
                Square = false,
                Mark = Mark.Level,
                Name = FlattenId,
                EnglishName = FlattenId,
                EnglishDescription = "levels the ground to one height, all the way (up to the game's 8 m from the world's own ground): your feet's, or another the Flatten keys pick as you click (the lowest, highest, median or average point, or where you point), and makes it dirt.",
                Adjust = settings =>
                {
                    // Raise off, smooth on, and made dirt.
                    settings.m_level = false;
                    settings.m_raise = false;
                    settings.m_smooth = true;
                    // Smooth and paint radius are both 2, so the dirt reaches exactly as far as
                    // the smoothing does.
                    settings.m_smoothRadius = 2f;
                    settings.m_smoothPower = 30f;
                    settings.m_paintCleared = true;
                    settings.m_paintRadius = 2f;
                }
            },
            new Tool
            {
                Id = FlattenSquareId,
                Prefab = "Terraformer_flatten_square",
                Base = "mud_road_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_flatten",
                Square = true,
                Kind = SquareKind.FlattenAndPaint,
                Mark = Mark.FramedLevel,
                Name = "Flatten (square)",
                EnglishName = "Flatten (square)",
                EnglishDescription = "levels a square of the ground's points to one height, all the way (up to the game's 8 m from the world's own ground), picked as Flatten's, and makes it dirt."
            },
            new Tool
            {
                Id = SlopeId,
                Prefab = "Terraformer_slope",
                Base = "mud_road_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_flatten_square",
                Square = true,
                Kind = SquareKind.Slope,
                Mark = Mark.Slope,
                Name = SlopeId,
                EnglishName = SlopeId,
                EnglishDescription = "lays the ground of its area onto one even slope: from its highest point down to its lowest, the slope closest to the ground there, or from one click to another (the setting \"How the slope is found\"), its edge blended soft or sharp, up to the game's 8 m from the world's own ground. The grid shows the slope before you click.",
                Adjust = settings =>
                {
                    // Same switches as Flatten, but both radii are StartRadius so the land tool
                    // matches the size a tool starts with.
                    settings.m_level = false;
                    settings.m_raise = false;
                    settings.m_smooth = true;
                    settings.m_smoothRadius = StartRadius;
                    // The smoothing power is not given directly but worked out by
                    // Facts.SmoothPowerOf from the value passed in.
                    settings.m_smoothPower = Facts.SmoothPowerOf(50f);
                    settings.m_paintCleared = true;
                    settings.m_paintRadius = StartRadius;
                }
            },
            new Tool
            {
                Id = PrecisionRaiseId,
                Prefab = "Terraformer_raise_precise",
                Base = "raise_v2",
                Table = ToolTable.Hoe,
                After = "raise_v2",
                Square = true,
                Kind = SquareKind.RaiseAndPaint,
                Mark = Mark.Frame,
                Name = "$piece_raise (precision)",
                EnglishName = "Raise ground (precision)",
                EnglishDescription = "raises a square of the ground's points by the lift a click (the sharpness key and the wheel set it), up to the height where you point plus the lift, never lowering any.",
            },
            new Tool
            {
                Id = LowerGroundId,
                Prefab = "Terraformer_lower",
                Base = "raise_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_raise_precise",
                Square = false,
                Mark = Mark.DownArrow,
                Picture = Picture.UpsideDown,
                Name = "Lower ground",
                EnglishName = "Lower ground",
                EnglishDescription = "digs where you point, like a pickaxe hit (the Shovel's dig, in the hoe).",
                Adjust = settings =>
                {
                    // Raise is on with a negative m_raiseDelta of -0.5, so the copied raise_v2
                    // land tool lowers the ground instead of lifting it.
                    settings.m_raise = true;
                    settings.m_raiseRadius = 2f;
                    settings.m_raisePower = 0.5f;
                    settings.m_raiseDelta = -0.5f;
                    settings.m_paintCleared = true;
                    // The paint radius of 3 reaches one unit past the raise radius of 2 set above,
                    // so the painted ring is wider than the dug area.
                    settings.m_paintRadius = 3f;
                }
            },
            new Tool
            {
                Id = PrecisionLowerId,
                Prefab = "Terraformer_lower_precise",
                Base = "raise_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_lower",
                Square = true,
                Kind = SquareKind.LowerAndPaint,
                Mark = Mark.FramedDownArrow,
                Picture = Picture.UpsideDown,
                Name = "Lower ground (precision)",
                EnglishName = "Lower ground (precision)",
                EnglishDescription = "digs a square of the ground's points down by the depth a click (the sharpness key and the wheel set it), down to the height where you point minus the depth, never raising any.",
                Adjust = settings =>
                {
                    // Only raise and its delta change: the delta turns negative so the land tool
                    // digs, while radius, power and paint stay as copied from raise_v2. Being a
                    // Square tool, its OwnWork is true, so its square work is the tool's own.
                    settings.m_raise = true;
                    settings.m_raiseDelta = -0.5f;
                }
            },
            new Tool
            {
                Id = "PathenSquare",
                Prefab = "Terraformer_path_square",
                Base = "path_v2",
                Table = ToolTable.Hoe,
                After = "path_v2",
                Square = true,
                Kind = SquareKind.Paint,
                Mark = Mark.FramedBand,
                Name = "$piece_path (square)",
                EnglishName = "Pathen (square)",
                EnglishDescription = "makes a square of the ground dirt, with no height change."
            },
            new Tool
            {
                Id = "PavedRoadSquare",
                Prefab = "Terraformer_paved_square",
                Base = "paved_road_v2",
                Table = ToolTable.Hoe,
                After = "paved_road_v2",
                Square = true,
                Kind = SquareKind.SmoothAndPaint,
                Mark = Mark.Frame,
                Name = "$piece_pavedroad (square)",
                EnglishName = "Paved road (square)",
                EnglishDescription = "smooths a square like Level ground (square) and paves it."
            },
            new Tool
            {
                Id = "PavedRoadPath",
                Prefab = "Terraformer_paved_path",
                Base = "paved_road_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_paved_square",
                Square = false,
                Mark = Mark.None,
                PictureFrom = "path_v2",
                Picture = Picture.InPathenStroke,
                Name = "$piece_pavedroad (path)",
                EnglishName = "Paved road (path)",
                EnglishDescription = "paves the ground with no height change.",
                Adjust = settings =>
                {
                    // Smoothing off leaves only painting, so this path changes no height; the
                    // paint radius is fixed at 2 instead of the base's own.
                    settings.m_smooth = false;
                    settings.m_paintRadius = 2f;
                }
            },
            new Tool
            {
                Id = "PavedRoadPathSquare",
                Prefab = "Terraformer_paved_path_square",
                Base = "paved_road_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_paved_path",
                Square = true,
                Kind = SquareKind.Paint,
                Mark = Mark.Frame,
                PictureFrom = "path_v2",
                Picture = Picture.InPathenStroke,
                Name = "$piece_pavedroad (path, square)",
                EnglishName = "Paved road (path, square)",
                EnglishDescription = "paves a square of the ground with no height change.",
                Adjust = settings =>
                {
                    // Only smoothing is switched off; as a Square tool of SquareKind.Paint, the
                    // paint radius copied from paved_road_v2 is kept.
                    settings.m_smooth = false;
                }
            },
            new Tool
            {
                Id = "RemoveTerrainChanges",
                Prefab = "Terraformer_remove",
                Base = "mud_road_v2",
                Table = ToolTable.Hoe,
                After = "Terraformer_paved_path_square",
                Square = true,
                Kind = SquareKind.Remove,
                Mark = Mark.Cross,
                Name = "Remove terrain changes",
                EnglishName = "Remove terrain changes",
                EnglishDescription = "puts a square of the ground back to the world's own height and paint.",
                Adjust = settings =>
                {
                    // Neither levels, raises, smooths nor paints.
                    settings.m_level = false;
                    // All four switches off, so the copied land tool changes neither height nor
                    // paint by itself; the Remove kind of square work is left to the tool's
                    // OwnWork, which is true as the entry is Square.
                    settings.m_raise = false;
                    settings.m_smooth = false;
                    settings.m_paintCleared = false;
                }
            },
            new Tool
            {
                Id = "CultivateSquare",
                Prefab = "Terraformer_cultivate_square",
                Base = "cultivate_v2",
                Table = ToolTable.Cultivator,
                After = "cultivate_v2",
                Square = true,
                Kind = SquareKind.SmoothAndPaint,
                Mark = Mark.Frame,
                Name = "$piece_cultivate (square)",
                EnglishName = "Cultivate (square)",
                EnglishDescription = "smooths a square of the ground's points to the height where you point, by at most 1 m in all, and cultivates it, lined up for planting."
            },
            new Tool
            {
                Id = "CultivatePath",
                Prefab = "Terraformer_cultivate_path",
                Base = "cultivate_v2",
                Table = ToolTable.Cultivator,
                After = "Terraformer_cultivate_square",
                Square = false,
                Mark = Mark.None,
                PictureFrom = "path_v2",
                Picture = Picture.InPathenStroke,
                Name = "$piece_cultivate (path)",
                EnglishName = "Cultivate (path)",
                EnglishDescription = "cultivates the ground with no height change.",
                Adjust = settings =>
                {
                    // Same as Paved road (path) but on the cultivator's base, so what it paints
                    // comes from cultivate_v2's settings while smoothing is off and the radius is
                    // 2.
                    settings.m_smooth = false;
                    settings.m_paintRadius = 2f;
                }
            },
            new Tool
            {
                Id = "CultivatePathSquare",
                Prefab = "Terraformer_cultivate_path_square",
                Base = "cultivate_v2",
                Table = ToolTable.Cultivator,
                After = "Terraformer_cultivate_path",
                Square = true,
                Kind = SquareKind.Paint,
                Mark = Mark.Frame,
                PictureFrom = "path_v2",
                Picture = Picture.InPathenStroke,
                Name = "$piece_cultivate (path, square)",
                EnglishName = "Cultivate (path, square)",
                EnglishDescription = "cultivates a square of the ground with no height change.",
                Adjust = settings =>
                {
                    // Only smoothing is turned off, as for Paved road (path, square), keeping
                    // cultivate_v2's paint and radius.
                    settings.m_smooth = false;
                }
            },
            new Tool
            {
                Id = "GrassSquare",
                Prefab = "Terraformer_grass_square",
                Base = "replant_v2",
                Table = ToolTable.Cultivator,
                After = "replant_v2",
                Square = true,
                Kind = SquareKind.Paint,
                Mark = Mark.Frame,
                Name = "$piece_replant (square)",
                EnglishName = "Grass (square)",
                EnglishDescription = "grows grass back on a square of the ground, as the game's Grass does, with no height change."
            }
        };

        /// <summary>The tools by their prefab names.</summary>
        private static readonly Dictionary<string, Tool> ByPrefab =
            new Dictionary<string, Tool>();

        /// <summary>Whether the tool works on a square; the slope follows its own area setting.</summary>
        internal bool Square
        {
            // For the Slope the stored value is passed over and the answer follows
            // SlopeTool.AreaIsSquare, so it can change between reads as that setting changes; for
            // every other tool it is the value the entry set. OwnWork reads this too.
            get { return IsSlope ? SlopeTool.AreaIsSquare : square; }
            // The setter stores the value for every tool, the Slope included.
            set { square = value; }
        }

        /// <summary>
        /// Each of these compares Id with a constant by string value, so a tool is known here by
        /// its id, not by its prefab name.
        /// </summary>
        internal bool IsLowerGround { get { return Id == LowerGroundId; } }
        internal bool IsPrecisionRaise { get { return Id == PrecisionRaiseId; } }
        internal bool IsPrecisionLower { get { return Id == PrecisionLowerId; } }

        /// <summary>Whether the tool is one of the Lower ground tools.</summary>
        internal bool Digs { get { return IsLowerGround || IsPrecisionLower; } }

        /// <summary>Whether the tool is one of the Flatten tools.</summary>
        internal bool Flattens { get { return Id == FlattenId || Id == FlattenSquareId; } }

        /// <summary>Whether the tool is the Slope.</summary>
        internal bool IsSlope { get { return Id == SlopeId; } }

        /// <summary>
        /// Whether the tool does its own work: a square tool, Flatten or the Slope.
        /// </summary>
        internal bool OwnWork
        {
            // True for all square tools, for Flatten even though it is not square, and for the
            // Slope whatever its area setting; e.g. Lower ground, Paved road (path) and Cultivate
            // (path) give false and work only through their adjusted land tool.
            get { return Square || Id == FlattenId || IsSlope; }
        }

        /// <summary>The land tool's settings; null while there is no land tool.</summary>
        internal TerrainOp.Settings OpSettings
        {
            // Null until Op is assigned; a tool with no land tool then has nothing for
            // WithSettings to match.
            get { return Op != null ? Op.m_settings : null; }
        }

        /// <summary>The tool by its prefab name, null for any other.</summary>
        internal static Tool Named(string prefab)
        {
            Tool tool;
            // The null check is needed because Dictionary.TryGetValue throws on a null key; any
            // name not in All, vanilla pieces included, falls through to null.
            if (prefab != null && ByPrefab.TryGetValue(prefab, out tool))
            {
                return tool;
            }
            return null;
        }

        /// <summary>The tool whose land tool carries the given settings, null for another.</summary>
        internal static Tool WithSettings(TerrainOp.Settings settings)
        {
            // Without this return, a null argument would equal the null OpSettings of the first
            // tool whose Op is not yet set, and that tool would be returned.
            if (settings == null)
            {
                return null;
            }
            // A linear scan over All in list order, comparing with == against each Op's own
            // settings object; the first match wins.
            foreach (Tool tool in All)
            {
                if (tool.OpSettings == settings)
                {
                    return tool;
                }
            }
            return null;
        }

        /// <summary>
        /// Static field initializers run before this body, so All is already built and ByPrefab is
        /// empty when the loop fills it.
        /// </summary>
        static Tool()
        {
            foreach (Tool tool in All)
            {
                // Assigning through the indexer means a repeated prefab name would keep the later
                // tool rather than throw.
                ByPrefab[tool.Prefab] = tool;
            }
        }
    }

    /// <summary>
    /// What a point held: its height and paint, and whether each was changed.
    /// </summary>
    internal struct PointRecord
    {
        /// <summary>
        /// Height values of the point; SameAs compares Level and Smooth only while HeightChanged is
        /// set.
        /// </summary>
        internal float Level;
        internal float Smooth;
        internal bool HeightChanged;
        /// <summary>
        /// Paint colour of the point; SameAs compares it only while Painted is set.
        /// </summary>
        internal Color Paint;
        internal bool Painted;

        /// <summary>
        /// Two records are the same when both flags match and, for each flag that is set, its
        /// values match exactly; values under a cleared flag are ignored. E.g. two records with
        /// HeightChanged false and Levels 1 and 3 count as the same, while with HeightChanged true
        /// they differ.
        /// </summary>
        internal bool SameAs(PointRecord other)
        {
            // Float == is exact, so a Level 0.0001 off counts as different, and a NaN value never
            // matches, not even against the same record; Paint is compared channel by channel,
            // alpha included.
            return HeightChanged == other.HeightChanged && Painted == other.Painted &&
                (!HeightChanged || Level == other.Level && Smooth == other.Smooth) &&
                (!Painted ||
                    Paint.r == other.Paint.r && Paint.g == other.Paint.g && Paint.b == other.Paint.b && Paint.a == other.Paint.a);
        }
    }
}
