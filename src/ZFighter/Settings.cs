/*
 * Binds the mod's configuration entries to a ModuleSettings object and keeps each one in a static
 * property for other code to read. Bind must run before any of these properties is read, because
 * each one stays null until then. Enabled is taken from the settings object itself, not bound
 * here. After the entries are bound, the picker settings are bound, and the two prefab-name lists
 * get list pickers built from one shared spec.
 */
using System;
using BepInEx.Configuration;
using DrareVex.Kit;
using DrareVex.ListPicker;

namespace ZFighter
{
    internal static class Settings
    {
        /// <summary>
        /// Default for LeftAlone: prefab names joined by commas with no spaces, the same form the
        /// picker reads and writes with the comma separator and joiner set in PieceList.
        /// </summary>
        internal const string RugsDefault = "rug_straw,rug_deer,rug_bjorn,rug_wolf,rug_fur,rug_hare,rug_asksvin,rug_seal,rug_moose,jute_carpet,jute_carpet_blue";

        /// <summary>
        /// Only Bind assigns these properties, because their setters are private.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<OnTop> WhichOnTop { get; private set; }
        internal static ConfigEntry<float> NudgeMm { get; private set; }
        internal static ConfigEntry<WhichPieces> Pieces { get; private set; }
        internal static ConfigEntry<string> Listed { get; private set; }
        internal static ConfigEntry<string> LeftAlone { get; private set; }
        internal static ConfigEntry<OthersPieces> Others { get; private set; }
        internal static ConfigEntry<bool> LogDetails { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            Enabled = settings.Enabled;

            // Each call passes the section, key, default value, display name, a number,
            // description, an optional value range and a final null. The numbers here run from 9
            // down to 1 across the entries.
            WhichOnTop = settings.Bind("General", "WhichOnTop", OnTop.SmallerPiece,
                "Which one shows on top", 9,
                "Where two pieces are laid into each other, which one's surface is drawn over the other's. " +
                "SmallerPiece (the default): the smaller of the two, so a 1x1 floor laid into a 2x2 shows. " +
                "BiggerPiece: the bigger one. " +
                "ByKind: beams and poles over roofs, roofs over walls, walls over floors, furniture and decor over everything. " +
                "NoPreference: each overlap is still kept apart, and which one shows is picked by the pieces' places, the same every time. " +
                "Pieces of nearly one size (within a quarter) are only kept apart, never ordered by size. " +
                "The game keeps no record of when a piece was built, so the newer of two can't be told apart from the older.",
                null, null);

            // Values outside 0.5 to 5 are rejected by the range. With the default of 1, the
            // description gives a 1 mm growth on each side and a 0.5 mm lift.
            NudgeMm = settings.Bind("General", "NudgeMm", 1f, "Nudge (mm)", 8,
                "How far apart two overlapping surfaces are drawn, in millimeters. One of the two pieces is drawn " +
                "this much bigger on every side (and lifted by half of it); a third piece laid into both, twice " +
                "as much, and so on. Bigger stops the flicker farther away; smaller changes the look less. " +
                "Nothing moves where it's saved, and the piece is never moved for anyone else.",
                new AcceptableValueRange<float>(0.5f, 5f), null);

            Pieces = settings.Bind("General", "WhichPieces", WhichPieces.EveryPiece, "Which pieces", 7,
                "EveryPiece (the default): every building piece, except those on \"Pieces left alone\". " +
                "OnlyListedPieces: only the pieces on \"Listed pieces\". A piece left out is drawn as the game " +
                "draws it, and the pieces laid into it are still kept apart from it.",
                null, null);

            // Empty by default, so choosing OnlyListedPieces before anything is listed leaves no
            // piece on the list.
            Listed = settings.Bind("General", "ListedPieces", string.Empty, "Listed pieces", 6,
                "The pieces fixed with \"Which pieces\" set to OnlyListedPieces: their prefab names, separated by " +
                "commas (wood_floor is the 2x2 wood floor, wood_floor_1x1 the 1x1, wood_beam the wood beam).",
                null, null);

            LeftAlone = settings.Bind("General", "LeftAlone", RugsDefault, "Pieces left alone", 5,
                "Pieces always drawn as the game draws them: their prefab names, separated by commas. The rugs by " +
                "default, which the game, and Grounded, already lay at heights of their own.",
                null, null);

            Others = settings.Bind("General", "OthersPieces", OthersPieces.FixedToo, "Pieces built by others", 4,
                "FixedToo (the default): pieces anyone built are fixed. " +
                "OnlyMine: only the pieces you built are drawn nudged, and others' pieces as the game draws them; " +
                "where yours is laid into theirs, yours is drawn off theirs.",
                null, null);

            LogDetails = settings.Bind("General", "LogDetails", false, "Log what it does", 1,
                "Writes to the log how many pieces are laid into others and how many are drawn nudged, each time " +
                "that changes. Off by default.",
                null, null);

            // Both lists get a picker from the same spec shape, differing only in the help text
            // passed to PieceList.
            PickerSettings.Bind(settings);
            Lists.Attach(Listed, PieceList("The pieces fixed while \"Which pieces\" is OnlyListedPieces."));
            Lists.Attach(LeftAlone, PieceList("Pieces always drawn as the game draws them."));
        }

        /// <summary>
        /// Builds a fresh ListSpec on each call, so the two lists share no spec object. Picker
        /// warnings go to the module log, and the null-conditional call drops them without error
        /// when Module.Log is null.
        /// </summary>
        private static ListSpec PieceList(string says)
        {
            // Kinds is a one-element array holding the default ThingKind value.
            return new ListSpec { Module = "Z-Fighter", Kinds = new ThingKind[1],
                                  Format = new ListFormat { Separators = ",", Joiner = "," }, Says = says,
                                  Warn = new Action<string>(text => Module.Log?.LogWarning(text)) };
        }
    }
}
