/*
 * Binds the mod's configuration entries to a shared settings module and attaches list pickers to
 * the comma-separated rug and floor names. Bind assigns every property in one pass. After that,
 * the placement code reads the entries whenever it classifies or positions a piece, and it copies
 * the rug-group, floor-category and plans switches into its rules on every classification. Only
 * the key entry pushes its changes out itself, through its change event and one immediate call.
 * Both list pickers split and join on commas, which is how the defaults are written.
 */
using BepInEx.Configuration;
using DrareVex.Catalogue;
using DrareVex.ListPicker;
using UnityEngine;

namespace Grounded
{
    /// <summary>The mod's settings, and the pickers for the rugs and floors lists.</summary>
    internal static class Settings
    {
        /// <summary>The game's eleven rug pieces, straw first.</summary>
        internal const string RugsDefault = "rug_straw,rug_deer,rug_bjorn,rug_wolf,rug_fur,rug_hare,rug_asksvin,rug_seal,rug_moose,jute_carpet,jute_carpet_blue";
        /// <summary>The game's own floor pieces, then black marble blocks, an ice block and three more from other mods.</summary>
        internal const string FloorsDefault = "wood_floor,wood_floor_1x1,stone_floor_2x2,iron_floor_1x1,iron_floor_1x1_v2,iron_floor_2x2,blackmarble_floor,blackmarble_floor_triangle,blackmarble_1x1,blackmarble_2x1x1,blackmarble_2x2x2,ashwood_floor_1x1,ashwood_floor_2x2,ashwood_deco_floor,piece_grausten_floor_1x1,piece_grausten_floor_2x2,piece_grausten_floor_4x4,piece_icecube,stone_floor_1x1,wood_floor_triangular1,wood_floor_triangular2";

        /// <summary>
        /// Every property below stays null until Bind assigns it, and only Bind can.
        /// Placement.KindOf reads RugGroup, FloorCategory and PlansCount with no null check, so
        /// Bind has to run before any piece is aimed at.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> Key { get; private set; }
        internal static ConfigEntry<KeyMode> HowKeyWorks { get; private set; }
        internal static ConfigEntry<WhichPieces> Pieces { get; private set; }
        /// <summary>
        /// Placement reads this through a lambda with a null-conditional, so an unbound entry hands
        /// null to its name list instead of throwing.
        /// </summary>
        internal static ConfigEntry<string> Rugs { get; private set; }
        /// <summary>
        /// Placement pairs this switch with whether the piece's comfort group is the carpet group.
        /// </summary>
        internal static ConfigEntry<bool> RugGroup { get; private set; }
        internal static ConfigEntry<string> Floors { get; private set; }
        /// <summary>
        /// Placement pairs this switch with the piece's ForFloor usage bit, tested by masking
        /// m_usage.
        /// </summary>
        internal static ConfigEntry<bool> FloorCategory { get; private set; }
        /// <summary>
        /// Read in two places: by HitWalk.Choose when the hits are walked, and under each corner.
        /// When it is off, a terrain heightmap found under a corner ends that corner's search with
        /// false.
        /// </summary>
        internal static ConfigEntry<bool> GroundIsFloor { get; private set; }
        internal static ConfigEntry<NoFloor> WithoutFloor { get; private set; }
        /// <summary>
        /// Passed unchanged to Heights.BasePivot for pieces that may sink into what's under them,
        /// and to Heights.BaseSurface for all others.
        /// </summary>
        internal static ConfigEntry<HowLow> Height { get; private set; }
        /// <summary>
        /// Only the sinking branch uses it, together with the footprint's PickTop.
        /// </summary>
        internal static ConfigEntry<bool> KeepPickable { get; private set; }
        /// <summary>
        /// Placement divides the value by 100, so the largest allowed value of 10 cm lowers a piece
        /// by 0.1 m.
        /// </summary>
        internal static ConfigEntry<float> LowerBy { get; private set; }
        /// <summary>
        /// Placement stacks rugs only when this is above 0. The default 0.5 cm reaches
        /// Heights.Stack as 0.005 m.
        /// </summary>
        internal static ConfigEntry<float> Step { get; private set; }
        internal static ConfigEntry<Overlap> Overlapping { get; private set; }
        /// <summary>
        /// Only WholeRug adds the corner rays, and only when the ghost's drawn footprint isn't
        /// empty.
        /// </summary>
        internal static ConfigEntry<LookUnder> Look { get; private set; }
        internal static ConfigEntry<bool> PlansCount { get; private set; }

        /// <summary>
        /// Enabled comes from the module itself, so it gets no entry of its own here.
        /// </summary>
        internal static void Bind(DrareVex.Kit.ModuleSettings settings)
        {
            Enabled = settings.Enabled;
            Key = settings.Bind("General", "Key", new KeyboardShortcut(KeyCode.LeftAlt), "Key",  99,
                "The key (or mouse button: Mouse 0 to Mouse 4; the game doesn't read Mouse 5 and 6) for laying pieces on the floor. Left Alt by default: the game uses it for nothing. Empty it to have the game's own placement always (unless \"How the key works\" is \"Always on\"). A key the game can't read counts as never held, and the log says so.");
            // The change event fires only on later edits, so the direct call on the next line
            // applies the value loaded at startup.
            Key.SettingChanged += (sender, args) => KeyState.KeyChanged();
            KeyState.KeyChanged();
            HowKeyWorks = settings.Bind("General", "KeyMode", KeyMode.Hold, "How the key works", 98,
                "Hold it (the default): pieces lie on the floor while you hold the key. Press once on, once off: a press and release while building switches it on, the next off, with a message in the middle of the screen (leaving the game with Alt-Tab switches nothing). Always on: no key needed, as for a gamepad.");
            // AnyPiece also needs the hammer in the right hand, which Placement checks by the
            // item's shared name. Tools other than the hammer therefore never qualify.
            Pieces = settings.Bind("General", "Pieces", WhichPieces.Rugs, "Which pieces", 97,
                "The rugs (the default): only a rug in your hand (one on the list below) lies on the floor. Any piece: whatever you place with the hammer while the key works looks through the rugs to the floor, a table or a chair too; the hoe's, the cultivator's and the serving tray's are left to the game.");
            Rugs = settings.Bind(
                "General", "Rugs", RugsDefault, "Rugs", 96,
                "The rugs, by their prefab names (the names in the game's data), separated by commas: looked through, never landed on, and laid on the floor when in your hand. The game's eleven by default (rug_straw is the Straw rug).");
            RugGroup = settings.Bind("General", "RugComfortGroup", true, "Rugs: also the game's rug comfort group", 95,
                "On (the default): every piece that gives the game's rug comfort counts as a rug too, so another mod's rugs work without naming them.");
            Floors = settings.Bind(
                "General", "Floors", FloorsDefault, "Floors", 94,
                "The floors, by their prefab names, separated by commas: what a rug lands on. The game's floor pieces by default, the black marble blocks and the ice block too, and the MissingPieces mod's three.");
            FloorCategory = settings.Bind("General", "FloorCategory", true, "Floors: also everything filed under Floor", 93,
                "On (the default): every piece the build menu files under Floor counts as a floor too, so another mod's floors work without naming them.");
            GroundIsFloor = settings.Bind("General", "GroundIsFloor", false, "The ground counts as a floor", 92,
                "On: a rug over the bare ground lands on it the same way. Off (the default): only floor pieces count.");
            // Passed with GroundIsFloor to HitWalk.Choose. A GameOwn outcome there makes Find
            // return null.
            WithoutFloor = settings.Bind("General", "NoFloor", NoFloor.GameOwn, "With no listed floor behind the rugs", 91,
                "What happens when the first thing behind the rugs isn't a listed floor (a table, a wall, the ground). The game's own placement (the default): as without the mod. Land on whatever is behind the rugs: on it as it is, at the height the game gives it.");
            Height = settings.Bind("General", "HowLow", HowLow.WhatYouSee, "How low", 90,
                "Down to what you see (the default): the rug's lowest drawn part comes down to just above the floor's planks or stones as you see them, which on wood floors is a little lower than the game's own surface. The floor's surface as the game sees it: where the game puts a rug on a bare floor.");
            KeepPickable = settings.Bind("General", "KeepPickable", true, "Keep rugs where the hammer can point at them", 89,
                "On (the default): a rug never goes so low that it sinks into the floor's invisible box, so the hammer can still point at it to remove or copy it. Thin rugs (wolf, lox, asksvin, moose) and the deer rug then stay two or three centimeters above wood floors and about one above stone, about half as high as without the mod. Off: rugs go all the way down, but most can then only be removed by removing the floor under them first: the hammer points at the floor.");
            // The range keeps the value between 0 and 10 cm.
            LowerBy = settings.Bind("General", "LowerByCm", 0f, "Lower by (cm)", 88,
                "Lowers every piece laid on the floor by this much more, in centimeters. 0 by default. While \"Keep rugs where the hammer can point at them\" is on, a rug still stops where the hammer can point at it.", new AcceptableValueRange<float>(0f, 10f));
            // The range keeps the value between 0 and 5 cm. The value 0 turns stacking off
            // entirely instead of stacking with no gap.
            Step = settings.Bind("General", "StepCm", .5f, "Step between overlapping rugs (cm)", 87,
                "A rug laid over rugs already on the floor is kept at least this far, in centimeters, from any of them drawn at nearly its own height, so two rugs don't flicker where they overlap. Rugs drawn higher or lower than that are left as they are. 0.5 by default; 0 keeps no distance.", new AcceptableValueRange<float>(0f, 5f));
            // Passed to Heights.Stack along with the drawn bottoms of the rugs found under the new
            // one.
            Overlapping = settings.Bind("General", "Overlap", Overlap.OnTop, "Overlapping rugs", 86,
                "A step above them (the default): a new rug lies a step above the rugs under it that are drawn at nearly its height (the same kind of rug, laid the same way), so it shows on top of those. A rug drawn higher (a fur rug under straw) stays above, as it looks anyway. As low as it can without touching another: a row of rugs, each over the last, stays low instead of climbing a step each time, but a new rug may show under an older one.");
            // With WholeRug, the highest corner floor raises both the floor's top and its visible
            // top. A corner that finds no floor leaves the cursor's values as they are.
            Look = settings.Bind("General", "LookUnder", LookUnder.Cursor, "Look for the floor", 85,
                "Under the cursor (the default): the floor where you point. Under the whole rug: also under its corners, and the highest floor wins, so a rug across two floors at different heights doesn't sink into the higher one.");
            PlansCount = settings.Bind("General", "PlansCount", true, "PlanBuild plans count as their pieces", 84,
                "On (the default): a PlanBuild plan of a rug or a floor counts as that rug or floor. Off: plans are like any other piece.");
            PickerSettings.Bind(settings);
            // The rugs picker gets no selection to open on.
            Lists.Attach(Rugs, PieceList("The rugs: looked through, never landed on, and laid on the floor when in your hand.", null));
            // The floors picker opens on the Flooring category.
            Lists.Attach(Floors, PieceList("The floors a rug lands on.",
                new Selection(Pick.Category, "Flooring")));
        }

        private static ListSpec PieceList(string says, Selection? opensOn)
        {
            // Separators and Joiner are both commas, matching the default strings. Warnings go
            // through a null-conditional, so they are dropped while Module.Log is null.
            return new ListSpec
            {
                Module = "Grounded",
                Kinds = new[] { ThingKind.Pieces },
                Format = new ListFormat { Separators = ",", Joiner = "," },
                Says = says,
                OpensOn = opensOn,
                Warn = text => Module.Log?.LogWarning(text),
            };
        }
    }
}
