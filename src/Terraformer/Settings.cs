using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// Every setting is declared in this one file, the names the player sees with
    /// descriptions above them.
    /// </summary>
    internal static class Settings
    {
        // The smallest radius a round tool can be given, in meters.
        internal const float SmallestRadius = 0.5f;
        /// <summary>
        /// The name of the dust part: the topper its switches are folded under in the settings
        /// file.
        /// </summary>
        internal const string DustPart = "Dust";

        // Where the settings of each part folded under a topper of its own start
        // in the order.
        internal const int PaintOnlyTop = 899;
        /// <summary>
        /// Each part's first setting takes the number given here and counts down from it, so the
        /// numbers must stay far enough apart that one part's settings never run into the next
        /// part's.
        /// </summary>
        internal const int SlopeTop = 879;
        internal const int TreesTop = 859;
        /// <summary>
        /// Dust starts lowest of the three, below Trees, so its switches show after the other
        /// parts.
        /// </summary>
        internal const int DustTop = 799;

        /// <summary>The number the <c>Upgraded</c> setting has when this version's defaults are in: a file below it is one an older version's settings were carried over into.</summary>
        internal const int CurrentUpgrade = 2;
        /// <summary>
        /// Set on the first call that finds Upgraded bound, so a later call does nothing even when
        /// it finds the file already upgraded.
        /// </summary>
        private static bool upgradeChecked;

        /// <summary>The turn choice an older version shipped with, which the upgrade replaces.</summary>
        internal const TurnChoice OldTurn = TurnChoice.FortyFiveDegrees;
        /// <summary>The square size cap an older version shipped with, which the upgrade increases.</summary>
        internal const int OldLargestSquare = 15;

        /// <summary>
        /// The module's own on/off switch, taken from the module's settings rather than bound here.
        /// </summary>
        internal static ConfigEntry<bool> Enabled
        {
            get; private set;
        }

        // Which tools the hoe's and the cultivator's build menus hold. On, Terraformer's
        // own tools (the square ones, Lower ground, Flatten, Slope, the paths and
        // Remove terrain changes) join the game's ready; off, the menus are the game's.
        // Terraformer's keys resize and turn them game or not.
        internal static ConfigEntry<bool> ToolsInMenus
        {
            get; private set;
        }

        // The radius key: held while the mouse wheel turns, it makes a terrain
        // tool bigger or smaller. Left Ctrl is also the game's crouch key and
        // Flatten key 2: the crouch its press toggled is put back once the wheel
        // turns.
        internal static ConfigEntry<KeyboardShortcut> RadiusKey
        {
            get; private set;
        }

        // How many meters one notch changes a round tool's radius: a radius is half
        // the tool's width, so at the default 0.5 a notch makes it 1 m wider or
        // narrower.
        internal static ConfigEntry<float> RadiusStep
        {
            get; private set;
        }

        // The largest radius a round tool can be given: 20 is 40 m across.
        internal static ConfigEntry<float> LargestRadius
        {
            get; private set;
        }

        // The sharpness key: held while the wheel turns, it steps a terrain tool's
        // sharpness (0 to 100 %) by SharpnessStep. With Raise ground (precision) it is
        // the lift instead, with Lower ground (precision) the depth, and with Slope
        // its edge; with a sapling, while its grown tree shows, the tree's size.
        // Left Alt is also Flatten key 3, the paint-only key and the grown tree's
        // preview key.
        internal static ConfigEntry<KeyboardShortcut> SharpnessKey
        {
            get; private set;
        }
        /// <summary>
        /// How many percent one notch of the wheel moves the sharpness; the file allows 1 to 25.
        /// </summary>
        internal static ConfigEntry<int> SharpnessStep
        {
            get; private set;
        }

        // On, each tool keeps its own radius, sharpness, lift, square size and width
        // when it is put away, the build menu opens or another tool is picked; off,
        // they go back to the tool's own whenever the player leaves building.
        internal static ConfigEntry<bool> Remember
        {
            get; private set;
        }

        // Whether the remembered values are kept in the settings file after quitting.
        // Off, they last until the game is quit.
        internal static ConfigEntry<bool> RememberAfterQuitting
        {
            get; private set;
        }

        // Puts the tool in hand back to the tool's own values: its radius, sharpness
        // and lift, its square size (a rectangle becomes a square again); with Slope
        // it also forgets the first of two clicks.
        internal static ConfigEntry<KeyboardShortcut> ResetKey
        {
            get; private set;
        }

        // The reset key's out-of-box key in an earlier version: kept only to tell a
        // setting never moved (the upgrade gives it the new key) from one that was
        // (which it leaves alone).
        internal static readonly KeyboardShortcut OldResetKey = new KeyboardShortcut(KeyCode.Z, KeyCode.RightControl);
        /// <summary>The radius key's out-of-box key in an earlier version: kept to tell a key the upgrade moves from one its player set.</summary>
        internal static readonly KeyboardShortcut OldRadiusKey = new KeyboardShortcut(KeyCode.RightControl);
        /// <summary>The sharpness key's out-of-box key in an earlier version, for the same test.</summary>
        internal static readonly KeyboardShortcut OldSharpnessKey = new KeyboardShortcut(KeyCode.RightAlt);
        /// <summary>The reset key's later out-of-box key in an earlier version, for the same test.</summary>
        internal static readonly KeyboardShortcut OldResetKey020 = new KeyboardShortcut(KeyCode.Backspace, KeyCode.RightControl);
        /// <summary>The undo key's out-of-box key in an earlier version, for the same test.</summary>
        internal static readonly KeyboardShortcut OldUndoKey = new KeyboardShortcut(KeyCode.Z, KeyCode.RightControl);

        // The new reset key, Left Ctrl and Backspace.
        internal static readonly KeyboardShortcut NewResetKey = new KeyboardShortcut(KeyCode.Backspace, KeyCode.LeftControl);

        /// <summary>
        /// Undo is per stroke. It refuses wherever anyone has changed that ground since the stroke.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> UndoKey
        {
            get; private set;
        }
        /// <summary>
        /// How many strokes undo can take back, 1 to 5; they last until the player quits or leaves
        /// the world.
        /// </summary>
        internal static ConfigEntry<int> UndoSteps
        {
            get; private set;
        }
        /// <summary>
        /// With a quick slot on the same key, this decides which of the two takes the undo and
        /// reset keys while a terrain tool is held.
        /// </summary>
        internal static ConfigEntry<bool> UndoBeforeQuickSlots
        {
            get; private set;
        }
        /// <summary>
        /// On, a modifier that moved the wheel counts only for the wheel until it is let go, so a
        /// click made while it is still held acts as if it weren't.
        /// </summary>
        internal static ConfigEntry<bool> KeyWaitsAfterWheel
        {
            get; private set;
        }
        internal static ConfigEntry<bool> ReverseWheel
        {
            get; private set;
        }
        /// <summary>
        /// The upgrade moves a file still on OldTurn to TwentyTwoAndAHalfDegrees.
        /// </summary>
        internal static ConfigEntry<TurnChoice> Turn
        {
            get; private set;
        }
        internal static ConfigEntry<KeyboardShortcut> StraightenKey
        {
            get; private set;
        }
        internal static ConfigEntry<float> LargestLift
        {
            get; private set;
        }
        internal static ConfigEntry<bool> SquaresResize
        {
            get; private set;
        }
        /// <summary>
        /// Odd point counts only, 3 to 31. The upgrade raises a file still at OldLargestSquare to
        /// 17.
        /// </summary>
        internal static ConfigEntry<int> LargestSquare
        {
            get; private set;
        }
        internal static ConfigEntry<float> LiftStep
        {
            get; private set;
        }
        internal static ConfigEntry<bool> LiftCanDig
        {
            get; private set;
        }
        internal static ConfigEntry<float> DigDepth
        {
            get; private set;
        }
        internal static ConfigEntry<bool> LowerNeedsWorkbench
        {
            get; private set;
        }
        internal static ConfigEntry<bool> LowerDropsStone
        {
            get; private set;
        }
        internal static ConfigEntry<FlattenHeight> FlattenTo
        {
            get; private set;
        }
        internal static ConfigEntry<bool> WholeStrokeWards
        {
            get; private set;
        }
        internal static ConfigEntry<MessageChoice> Messages
        {
            get; private set;
        }
        internal static ConfigEntry<bool> PreviewGrid
        {
            get; private set;
        }
        internal static ConfigEntry<bool> Outline
        {
            get; private set;
        }
        internal static ConfigEntry<bool> SeeThroughGround
        {
            get; private set;
        }
        internal static ConfigEntry<bool> WheelWithHoe
        {
            get; private set;
        }

        /// <summary>
        /// Puts back every setting a version updated and the player hasn't touched in a
        /// settings file from before it: the old turn choice gets the new steps, a
        /// reset key still on the old out-of-box key gets the new keys, and a largest
        /// square of 15 gets the bigger cap. The changes are applied once, on the first
        /// settings file read; a player's own keys and their choice stay.
        /// </summary>
        internal static void UpgradeOnce()
        {
            // Upgraded is null until Bind has run, so a call made before then returns without
            // setting upgradeChecked and can still run later.
            if (upgradeChecked || Upgraded == null)
            {
                return; // not bound yet, or it has run
            }
            upgradeChecked = true;
            // A file at CurrentUpgrade or above has already been brought up to date, and so has
            // one a newer version wrote.
            if (Upgraded.Value >= CurrentUpgrade)
            {
                return; // this file already has this version's defaults
            }
            (TurnChoice turn, KeyboardShortcut reset, int largestSquare) =
                UpgradedValues(Turn.Value, ResetKey.Value, LargestSquare.Value);
            // Each value is written only if it changed, so a value the upgrade leaves alone is not
            // written back.
            if (turn != Turn.Value)
            {
                Turn.Value = turn;
            }
            if (!SameKey(reset, ResetKey.Value))
            {
                ResetKey.Value = reset;
            }
            if (largestSquare != LargestSquare.Value)
            {
                LargestSquare.Value = largestSquare;
            }
            // Written last, so the file is marked up to date only after every corrected value has
            // been set.
            Upgraded.Value = CurrentUpgrade;
        }

        /// <summary>
        /// What a settings file from before <see cref="CurrentUpgrade"/>'s version gets
        /// corrected to, as values: the old turn choice becomes 22.5 degrees, a reset
        /// key still on <see cref="OldResetKey"/> becomes <see cref="NewResetKey"/> and
        /// a largest square of 15 becomes 17. The player's own keys and choices stay.
        /// </summary>
        internal static (TurnChoice turn, KeyboardShortcut resetKey, int largestSquare) UpgradedValues(
            TurnChoice turn, KeyboardShortcut reset, int largestSquare)
        {
            // Only values still exactly on the old defaults change: a turn of OldTurn, a reset key
            // equal to OldResetKey, a largest square of 15. Anything else comes back as it went
            // in.
            return (turn == OldTurn ? TurnChoice.TwentyTwoAndAHalfDegrees : turn,
                    SameKey(reset, OldResetKey) ? NewResetKey : reset,
                    largestSquare == OldLargestSquare ? 17 : largestSquare);
        }

        /// <summary>
        /// Compares the text forms, so two shortcuts with the same keys count as the same key.
        /// </summary>
        internal static bool SameKey(KeyboardShortcut a, KeyboardShortcut b)
        {
            return a.ToString() == b.ToString();
        }

        /// <summary>A tool's own on/off switch, from <see cref="ToolSwitches"/>: a tool with no switch counts as off.</summary>
        internal static bool IsSwitchedOn(Tool tool)
        {
            // TryGetValue fails for an id with no switch, so that tool counts as off.
            return ToolSwitches.TryGetValue(tool.Id, out ConfigEntry<bool> on) && on.Value;
        }

        /// <summary>A dust part's switch, from <see cref="DustSwitches"/>: a part with no switch counts as on.</summary>
        internal static bool DustOn(string key)
        {
            // The negation makes a part with no switch count as on, the opposite of the tool rule.
            return !DustSwitches.TryGetValue(key, out ConfigEntry<bool> on) || on.Value;
        }

        // A tool's own switches, by id; DustSwitches holds the dust switches, by part
        // name.
        internal static readonly Dictionary<string, ConfigEntry<bool>> ToolSwitches = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Both are filled in Bind. Before Bind runs, every tool reads as off and every dust part
        /// as on.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<bool>> DustSwitches = new Dictionary<string, ConfigEntry<bool>>();

        // The three Flatten keys, each with the height it levels to.
        internal static readonly List<(ConfigEntry<KeyboardShortcut> key, ConfigEntry<FlattenHeight> height)> FlattenKeys = new List<(ConfigEntry<KeyboardShortcut> key, ConfigEntry<FlattenHeight> height)>();

        /// <summary>True when the key is down and every modifier too.</summary>
        internal static bool Held(ConfigEntry<KeyboardShortcut> entry)
        {
            return Read(entry, false);
        }

        /// <summary>True the frame the key and its modifiers go down.</summary>
        internal static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            return Read(entry, true);
        }

        // The last key set that got the warning: a setting isn't checked again until it
        // changes, so the log gets one line for it.
        private static readonly Dictionary<ConfigEntryBase, string> Unreadable = new Dictionary<ConfigEntryBase, string>();

        /// <summary>
        /// Returns false for an unbound entry and for a key set to None. It also returns false,
        /// without asking the input again, for a key that already failed to read and hasn't been
        /// changed since.
        /// </summary>
        private static bool Read(ConfigEntry<KeyboardShortcut> entry, bool pressedNow)
        {
            if (entry == null)
            {
                return false;
            }
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None)
            {
                return false;
            }
            // The text form of the key is what Unreadable stores, so it can tell a key that was
            // changed from one that wasn't.
            string alias = shortcut.ToString();
            if (Unreadable.TryGetValue(entry, out string warned))
            {
                if (warned == alias)
                {
                    return false;
                }
                // The key has changed since the warning, so the entry is tried again and warned
                // about again if the new key fails too.
                _ = Unreadable.Remove(entry);
            }
            try
            {
                // Only the main key needs to go down this frame; the modifiers only need to be
                // held. So holding Ctrl first and then pressing Z counts as a press.
                if (!(
                pressedNow
                ? ZInput.GetKeyDown(shortcut.MainKey, false)
                : ZInput.GetKey(shortcut.MainKey, false)
                ))
                {
                    return false;
                }
                foreach (KeyCode modifierKey in shortcut.Modifiers)
                {
                    if (!ZInput.GetKey(modifierKey, false))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                Unreadable[entry] = alias;
                Module.Log.LogWarning($"The key {alias} set for \"{entry.Definition.Key}\" can't be read by the game's input, so it does nothing; pick another key in the settings.");
                return false;
            }
        }

        // Each terrain tool's remembered values, written by the mod. Hidden from the
        // configure menu.
        internal static ConfigEntry<string> Remembered
        {
            get; private set;
        }

        // Which version's defaults the settings file has reached: below
        // CurrentUpgrade, UpgradeOnce brings the changed values up to date.
        // Hidden from the configure menu.
        internal static ConfigEntry<int> Upgraded
        {
            get; private set;
        }

        /// <summary>
        /// Declares every setting in the settings file, in the order they are shown,
        /// with the name and description the player sees. Reads <c>Enabled</c> first.
        /// </summary>
        /// <param name="settings">The module's settings to bind them in.</param>
        internal static void Bind(ModuleSettings settings)
        {
            Enabled = settings.Enabled;

            // the order the settings are shown in, highest first
            int order = 999;

            // Each terrain tool's own switch, after the menus' toggle: off, it's off
            // the hoe's or the cultivator's list and the build menu.
            ToolsInMenus = settings.Bind("General", "ToolsInMenus", true, "Tools in the hoe and cultivator", order--, "On: Terraformer's own tools (the square ones, Lower ground, Flatten, Slope, the paths and Remove terrain changes) are in the hoe's and the cultivator's build menus, after the game's own. Off: the menus are the game's, and the keys below still resize and sharpen the game's own tools. Each tool also has its own switch below.");
            // Binds one switch per tool, keyed by its id. A Table of 0 is named the hoe in its
            // description, and any other value the cultivator.
            foreach (Tool terrainTool in Tool.All)
            {
                ToolSwitches[terrainTool.Id] = settings.Bind("General", terrainTool.Id, true, "Tool: " + terrainTool.EnglishName, order--, terrainTool.EnglishName + " (" + ((terrainTool.Table == 0) ? "hoe" : "cultivator") + "): " + terrainTool.EnglishDescription + " Off takes it out of the menu at once.");
            }
            RadiusKey = settings.Bind("General", "RadiusKey", new KeyboardShortcut(KeyCode.LeftControl), "Radius key", order--, "Hold this key and turn the mouse wheel to make the terrain tool in your hand bigger or smaller: every round tool of the hoe and the cultivator, the game's own included. With a square tool it adds or takes away a row of points on each side (see \"Square tools resize\"). The size shows in the middle of the screen, with its width in meters. While it's held, the wheel doesn't zoom the camera. Left Ctrl is also the game's crouch key and Flatten key 2: the crouch its press toggles is put back once the wheel turns, and see \"After the wheel, a key waits\".");
            // The new key, bound after RadiusKey exists: a player's key is not touched,
            // and one still on the old out-of-box key moves.
            settings.MovedDefault(RadiusKey, OldRadiusKey, 1);
            RadiusStep = settings.Bind("General", "RadiusStep", 0.5f, "Radius per notch", order--, "How many meters one notch of the wheel changes a round tool's radius. A radius is half the tool's width, so at 0.5 each notch makes it 1 m wider or narrower. Radius 0.5 = 1 m across, 1 = 2 m, 2 = 4 m, 4 = 8 m, 8 = 16 m. Terraformer's own round tools start at radius 2 (4 m across). The radius is the ground the tool moves up or down; a painted rim the game adds around it isn't counted. Square tools count points instead: the points are 1 m apart, so 5 × 5 is 4 m, 9 × 9 is 8 m and 17 × 17 is 16 m.", new AcceptableValueRange<float>(0.1f, 2f));
            LargestRadius = settings.Bind("General", "LargestRadius", 20f, "Largest radius", order--, "The largest radius a round tool can be given, in meters (twice that across). The smallest is 0.5 m (1 m across).", new AcceptableValueRange<float>(4f, 30f));
            SharpnessKey = settings.Bind("General", "SharpnessKey", new KeyboardShortcut(KeyCode.LeftAlt), "Sharpness key", order--, "Hold this key and turn the mouse wheel to change how sharp a round tool that changes height is: at 0 % its change fades out gently from the middle to the edge, at 100 % it's as strong at the edge as in the middle. With Raise ground (precision) it sets the lift instead, with Lower ground (precision) the depth, and with Slope its edge (soft at 0 %, sharp at 100 %); with a sapling, while its grown tree shows, the tree's size. While it's held, the wheel doesn't zoom the camera. Left Alt is none of the game's keys; it's also Flatten key 3, the paint-only key and the grown tree's preview key (see \"After the wheel, a key waits\").");
            settings.MovedDefault(SharpnessKey, OldSharpnessKey, 1);
            SharpnessStep = settings.Bind("General", "SharpnessStep", 5, "Sharpness per notch", order--, "How many percent one notch of the wheel changes a tool's sharpness.", new AcceptableValueRange<int>(1, 25));
            Remember = settings.Bind("General", "Remember", true, "Remember each tool's settings", order--, "On: each terrain tool keeps its own radius, sharpness, lift, square size and width when you put it away, open the build menu or pick another tool. Off: they go back to the tool's own whenever you leave building.");
            RememberAfterQuitting = settings.Bind("General", "RememberAfterQuitting", true, "Keep them after quitting", order--, "On: the remembered values are kept when you quit the game, in this settings file. Off: they last until you quit.");
            ResetKey = settings.Bind("General", "ResetKey", NewResetKey, "Reset key", order--, "Puts the terrain tool in your hand back to its own radius, sharpness, lift and square size (a rectangle becomes a square again); with Slope it also forgets the first of two clicks.");
            // The new key, bound after ResetKey exists: a player's key is not touched,
            // and one still on the old out-of-box key moves.
            settings.MovedDefault(ResetKey, OldResetKey020, 1);
            UndoKey = settings.Bind("General", "UndoKey", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl), "Undo key", order--, "With a hoe or cultivator tool in hand, puts back the ground your last stroke changed, its height and its paint, exactly as they were, and gives back the stone the stroke cost. Press it again for the stroke before, up to \"Strokes to undo\". It refuses, and says why, where anyone has changed that ground since (so a friend's work is never undone) or where the ground is too far away to be loaded.");
            settings.MovedDefault(UndoKey, OldUndoKey, 1);
            UndoSteps = settings.Bind("General", "UndoSteps", 5, "Strokes to undo", order--, "How many of your latest strokes the undo key can take back. They're kept until you quit or leave the world.", new AcceptableValueRange<int>(1, 5));
            UndoBeforeQuickSlots = settings.Bind("General", "UndoBeforeQuickSlots", true, "Undo and reset before quick slots", order--, "With EquipmentAndQuickSlots: with a hoe or cultivator tool in hand, holding the undo or reset key's modifier (Left Ctrl out of the box), that key is Terraformer's even when a quick slot on the same key (Z) holds something: the stroke is undone, and the slot's item isn't used. Anywhere else, and without the modifier, the key is the quick slot's as before. Off: a quick slot that holds something takes the key first.");
            ReverseWheel = settings.Bind("General", "ReverseWheel", false, "Reverse the wheel", order--, "On: turning the wheel toward you makes a tool bigger, sharper or higher, instead of away from you.");
            Turn = settings.Bind("General", "Turn", TurnChoice.TwentyTwoAndAHalfDegrees, "Square tools turn", order--, "How the square tools turn, with the mouse wheel (or a gamepad's turn), as building pieces do. They share the game's own turn, so a square takes the angle of the piece you last turned. 22.5°: the game's own steps; at 22.5° all four sides are stepped, and a small square looks the same as an unturned or 45° one. 45°: a notch turns it by 45°; turned, its north-east and south-west sides are straight, the other two stepped, as the game draws the ground. Off: always lined up with the world.");
            StraightenKey = settings.Bind("General", "StraightenKey", new KeyboardShortcut(KeyCode.Home), "Straighten key", order--, "With a square tool in hand, turns it back to line up with the world (north up). The game's build turn is one for every piece, so the next building piece starts straight too.");
            SquaresResize = settings.Bind("General", "SquaresResize", true, "Square tools resize", order--, "On: the radius key and the wheel make a square tool bigger or smaller, a row of points on each side at a time. Off: every square tool is 5 x 5 (4 m), and none can be made a rectangle.");
            LargestSquare = settings.Bind("General", "LargestSquare", 17, "Largest square", order--, "The most points along a square tool's edge, a rectangle's length and width each (odd numbers only: 3, 5, 7 …). The points are 1 m apart, so 5 points make 4 m, 9 make 8 m and 17 make 16 m (1.41 times that, turned 45°).", new AcceptableValueRange<int>(3, 31));
            // The slope tool's rectangle settings go right after Largest square and share the
            // counter, so it is passed by ref to keep counting down after them.
            SlopeTool.BindRectangles(settings, "General", ref order);
            LiftStep = settings.Bind("General", "LiftStep", 0.05f, "Lift per notch", order--, "How many meters one notch of the wheel, with the sharpness key held, changes Raise ground (precision)'s lift and Lower ground (precision)'s depth: how far one click raises or digs the square.", new AcceptableValueRange<float>(0.01f, 0.25f));
            LargestLift = settings.Bind("General", "LargestLift", 1f, "Largest lift", order--, "The highest Raise ground (precision)'s lift, and the deepest Lower ground (precision)'s depth, can be set, in meters. Each click of the raise still costs the game's two stone.", new AcceptableValueRange<float>(0.25f, 8f));
            LiftCanDig = settings.Bind("General", "LiftCanDig", false, "Precision raise can dig", order--, "On: Raise ground (precision)'s lift can go below zero, down to minus the largest lift, and then it digs the square down to that depth below the ghost instead. Off: from 0 up.");
            DigDepth = settings.Bind("General", "DigDepth", 0.5f, "Lower ground depth", order--, "How deep one click of Lower ground digs at its middle, in meters. The pickaxe digs 0.5 m.", new AcceptableValueRange<float>(0.1f, 1f));
            LowerNeedsWorkbench = settings.Bind("General", "LowerNeedsWorkbench", false, "Lower ground needs a workbench", order--, "On: Lower ground and Lower ground (precision) work only near a workbench. Off: anywhere, as a pickaxe digs.");
            LowerDropsStone = settings.Bind("General", "LowerDropsStone", false, "Lower ground drops stone", order--, "On: a click of Lower ground or Lower ground (precision) drops a stone a third of the time, as a pickaxe hit does. Off: never.");
            FlattenTo = settings.Bind("General", "FlattenTo", FlattenHeight.Feet, "Flatten to", order--, "The height Flatten and Flatten (square) level the ground to when none of the keys below is held: your feet (the ground you stand on, as the game's Level ground), where you point (the ground under the middle of the tool), the lowest or the highest point the tool covers, or the median or the average of all its points (a pillar or a pit in the tool pulls an average toward it, not a median). The preview grid shows the height before you click. No point is ever moved more than 8 m from the world's own height (the game's rule).");
            // the three keys, each with its own height: a key held while you aim and
            // click with Flatten or the square one levels to the height chosen in its
            // own list instead. The first of the held keys wins.
            var flattenKeys = new(KeyboardShortcut key, FlattenHeight height, string note)[]
            {
                (new KeyboardShortcut(KeyCode.LeftShift), FlattenHeight.Pointed, " Left Shift is also the game's own key for placing where you point, and the width key."),
                (new KeyboardShortcut(KeyCode.LeftControl), FlattenHeight.Lowest, " Left Ctrl is also the game's crouch key (a press toggles it), and the radius key."),
                (new KeyboardShortcut(KeyCode.LeftAlt), FlattenHeight.Highest, " Left Alt is also the sharpness key.")
            };
            // Cleared first, so a second Bind doesn't add the three Flatten keys again.
            FlattenKeys.Clear();
            for (int i = 0; i < flattenKeys.Length; i++)
            {
                // Numbered from 1, which gives the names FlattenKey1 to FlattenKey3 and
                // FlattenKey1To to FlattenKey3To.
                int number = i + 1;
                ConfigEntry<KeyboardShortcut> key = settings.Bind("General", $"FlattenKey{number}", flattenKeys[i].key, $"Flatten key {number}", order--, $"Held while you aim and click with Flatten or Flatten (square), it levels to the height chosen in \"Flatten key {number} levels to\" instead. The first of the keys held wins.{flattenKeys[i].note}");
                ConfigEntry<FlattenHeight> height = settings.Bind("General", $"FlattenKey{number}To", flattenKeys[i].height, $"Flatten key {number} levels to", order--, $"The height Flatten levels to while \"Flatten key {number}\" is held (the choices of \"Flatten to\").");
                FlattenKeys.Add((key, height));
            }
            KeyWaitsAfterWheel = settings.Bind("General", "KeyWaitsAfterWheel", true, "After the wheel, a key waits", order--, "The radius, sharpness and width keys (Left Ctrl, Left Alt and Left Shift out of the box) are also keys that count when you click: a Flatten key's height, the paint-only key, and the game's own Left Shift for a square tool's height where you point. On: once the wheel turns while you hold one to resize, that key counts only for the wheel until you let go of it, so the preview doesn't jump to its height or to paint only and a click while you still hold it works as without it; let go and press it again to use it at a click. Off: a held key always counts at a click too.");
            WholeStrokeWards = settings.Bind("General", "WholeStrokeWards", true, "Check wards over the whole stroke", order--, "On: a stroke bigger than its tool's own size, Lower ground, Flatten and every square are refused if any part of them would change ground inside a ward that doesn't let you in, or in a place where the game allows no building. Off: the game's own checks, at the stroke's middle only (Lower ground's over its reach, as the pickaxe's dig). A stroke of the game's own tools at their own size is always checked as the game checks it.");
            Messages = settings.Bind("General", "Messages", MessageChoice.Centre, "Messages", order--, "Where a new radius, sharpness, lift or square size is shown while you change it, and what undo did: Centre (the middle of the screen), TopLeft, or Off.");
            PreviewGrid = settings.Bind("General", "PreviewGrid", true, "Preview grid", order--, "On: while you aim a terrain tool, a grid lies on the ground over exactly the points your click will change, each as bright as its change (a soft tool fades toward its edge; at 100 % sharpness nothing fades), with a line at the edge. Ground the tool won't move stays dim, so Lower ground lights only what it can still dig. The paint tools tint it in their finish (stone gray for paved, dark soil for cultivated), and Flatten shows the ground as it will be. It replaces the game's round marker. Off: the game's round marker, grown or shrunk to a resized tool's true size, and the square outline (\"Square outline\").");
            Outline = settings.Bind("General", "Outline", true, "Square outline", order--, "On: a square tool shows a line on the ground around the square it will change, turned with it, and a second one at the lift above it for Raise ground (precision), or at the depth below it, with a post down from each corner, for Lower ground (precision). The line turns red where it can't be placed. Off: none of them; with \"Preview grid\" off too, the game's own round marker shows where it goes instead.");
            SeeThroughGround = settings.Bind("General", "OutlinesThroughGround", true, "Outlines seen through the ground", order--, "On: Raise ground (precision)'s line at the lift, and Lower ground (precision)'s outline at the depth with its four posts, show faintly where the ground hides them, so you see how deep a dig goes as you change its depth, and the lift's line behind a hill. The ground stays as it is. The faint part also shows through buildings, trees and you. Off: they show only where nothing hides them, so Lower ground (precision)'s outline, which lies under the ground until a dig reaches it, mostly doesn't show before you dig. With \"Square outline\" off, none of them show at all.");
            WheelWithHoe = settings.Bind("General", "WheelWithHoeAndCultivator", true, "The game's wheel with the hoe and cultivator", order--, "On: the game's own wheel (G out of the box, and the emote wheel) opens with the hoe or the cultivator in your hand, as with any other item; the game keeps it shut with every building tool out but the hammer's Repair. While it's open, Terraformer's keys do nothing, and the mouse wheel neither resizes nor turns the tool in hand. Off: the game's rule.");
            // the remembered values and the upgrade flag are the mod's records, not
            // settings: what they hold stays in the file, but they are not offered on
            // the configure menu.
            Remembered = settings.Bind("General", "Remembered", string.Empty, "Remembered tools", 1, "Each terrain tool's remembered radius, sharpness, lift and square size, written by the mod. Leave it alone; the reset key clears a tool's.");
            Hide(Remembered);
            Upgraded = settings.Bind("General", "Upgraded", 0, "Settings upgraded", 2, "Which version's defaults this file has reached, written by the mod. Leave it alone.");
            Hide(Upgraded);
            // The dust switches count down from dust.First, which is DustTop, under their own
            // topper, and End closes that part.
            FoldPart dust = new FoldPart(settings, DustPart, DustPart, DustTop);
            int dustAdvice = dust.First;
            foreach (Dust.Entry entry in Dust.Entries)
            {
                DustSwitches[entry.Key] = dust.Bind(entry.Key, true, "Dust: " + entry.EnglishName, dustAdvice--, "On: " + entry.EnglishName + " kicks up dust where it lands, as the game's tools do. Off: no dust; its sound stays.");
            }
            dust.End();
            PaintOnly.Bind(settings);
            SlopeTool.Bind(settings);
            Trees.TreeSettings.Bind(settings);
        }

        /// <summary>Leaves an entry out of the configure menu; an entry with no hints is left alone.</summary>
        private static void Hide(ConfigEntryBase entry)
        {
            // An entry with no hints stays in the configure menu.
            ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(entry);
            if (hints != null)
            {
                hints.Browsable = false;
            }
        }
    }
}
