using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace Outfitter.Stands
{
    // The configuration section for marked armor stands, and its options, so the
    // player may decide how they behave (and turn all of it off).
    //
    // "Stands" off makes marked stands ordinary stands again: their gear stays on
    // them, the keys do nothing, and E works as in the game.
    internal static class StandSettings
    {
        /// <summary>
        /// Section name for every option below; renaming it moves them all to a new section, and
        /// players' saved values under the old name are no longer read.
        /// </summary>
        internal const string Part = "Loadout Stands";

        /// <summary>
        /// Master switch. Everything else in this section is read only while it is on; off leaves
        /// marked stands with their gear and their marks.
        /// </summary>
        internal static ConfigEntry<bool> On { get; private set; }

        // Click a marked armor stand while holding this key: its loadout goes onto
        // you and the gear comes off the stand. Click again (once it's on you): the
        // loadout hangs back. While it's held, the game's E doesn't also take
        // everything off the stand.
        internal static ConfigEntry<KeyboardShortcut> EquipKey { get; private set; }
        // Click a stand: what you carry and wear becomes a loadout, and the stand
        // its stand.
        internal static ConfigEntry<KeyboardShortcut> SaveKey { get; private set; }
        /// <summary>
        /// How much of the player a save takes: everything, only worn pieces, or picked cells.
        /// </summary>
        internal static ConfigEntry<StandSaves> Saves { get; private set; }
        /// <summary>
        /// Whether a new stand loadout's name is asked for or taken as filled in.
        /// </summary>
        internal static ConfigEntry<StandNaming> Naming { get; private set; }
        /// <summary>
        /// Whether saving only records the loadout or also hangs the worn pieces on the stand at
        /// once.
        /// </summary>
        internal static ConfigEntry<StandSaving> Saving { get; private set; }
        /// <summary>
        /// Where worn gear goes when a stand's loadout is put on: to its own stand when near, or
        /// onto this stand.
        /// </summary>
        internal static ConfigEntry<WhatIWoreGoes> WhatIWore { get; private set; }
        /// <summary>
        /// Range in meters for WhatIWore's Home; bound to 5 to 60 below.
        /// </summary>
        internal static ConfigEntry<float> HomeRange { get; private set; }
        // Loadout pieces that went back onto a stand because the loadout didn't
        // need them: on, a line names the piece and says why. A piece that could
        // not be put on at all is always said.
        internal static ConfigEntry<bool> SayNotNeeded { get; private set; }
        // The equip mode at a stand: Outfitter's own setting, or one of its three
        // modes just for stands.
        internal static ConfigEntry<StandMode> Mode { get; private set; }
        // What is needed beyond the stand's own gear: from the chests next to the
        // stand first, then from Outfitter's chests alike; off: from Outfitter's
        // chests alike.
        internal static ConfigEntry<bool> NearFirst { get; private set; }
        /// <summary>
        /// Meters from the stand within which a chest counts as next to it; 0 to 10. At 0, in
        /// practice no chest comes first and NearFirst on behaves much like off.
        /// </summary>
        internal static ConfigEntry<float> NearRange { get; private set; }
        // Which stands may carry a recorded loadout: any one may use (the game's
        // ward check) or only those built by the player.
        internal static ConfigEntry<WhichStands> Which { get; private set; }
        // A stand another player (or another character) saved: the key does
        // nothing there ("LeaveThemAlone"), or its loadout may be put on and hung
        // back ("IMayPutTheirLoadoutOn").
        internal static ConfigEntry<OthersStands> Others { get; private set; }
        // Outfitter's window key at a stand: on opens Outfitter on it (with a bar
        // for that stand: its name, Unassign, Personal; Assign to stand for the
        // loadout picked on the left). The loadout list always shows each loadout's
        // stand, and Move to stand... moves a loadout to another stand.
        internal static ConfigEntry<bool> PanelKey { get; private set; }
        // Only stands this close to the player show in the window's bar: only those
        // may be changed anyway.
        internal static ConfigEntry<float> ListRange { get; private set; }
        // Moving a loadout onto another stand: its gear goes straight there too, each
        // piece into its place; a place taken there is said and left.
        internal static ConfigEntry<bool> MoveGear { get; private set; }
        // Moving a loadout onto a stand that holds another loadout: the two trade
        // stands, their gear too, or it asks first and the other loadout leaves the
        // stand.
        internal static ConfigEntry<OntoAnother> Onto { get; private set; }
        // A stand's name stands for "Armor stand" where the game shows it. Others'
        // games with the pack show it too.
        internal static ConfigEntry<bool> ShowName { get; private set; }
        // Point at a marked stand: lines over the game's prompt.
        //
        // The loadout's name.
        internal static ConfigEntry<bool> HoverName { get; private set; }
        // What the key does: put on / hang back.
        internal static ConfigEntry<bool> HoverKeys { get; private set; }
        // What the loadout lacks on the stand (neither on the stand nor on you).
        internal static ConfigEntry<bool> HoverLacks { get; private set; }
        // Whose personal stand.
        internal static ConfigEntry<bool> HoverPersonal { get; private set; }
        // Every armor stand you may use shows the save key. Off: only marked stands
        // show lines.
        internal static ConfigEntry<bool> HoverEveryStand { get; private set; }
        // After a swap, the stand stays yours this long (seconds), so another
        // player's game has your change before the stand is their turn: their E
        // does nothing until then (their next E works), and an item they hang on it
        // by hand meanwhile goes on when their game gets the stand.
        internal static ConfigEntry<int> HoldSeconds { get; private set; }
        // Turn a marked stand to its next pose (the game's armor stand has 15
        // poses; the game itself offers no way to change one).
        internal static ConfigEntry<bool> ChangePose { get; private set; }
        /// <summary>
        /// Read only while ChangePose is on.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> PoseKey { get; private set; }

        // Click a stand you may use: it becomes your personal stand, or stops
        // being one. Other players' Outfitter keys and buttons leave a personal
        // stand alone, and only its owner takes it off. Left Alt + H.
        internal static ConfigEntry<KeyboardShortcut> PersonalKey { get; private set; }
        // Saving to a stand, assigning a loadout to it or moving one onto it: make
        // it your personal stand too, unless it is someone else's. Off: a stand
        // becomes personal by the key or the stand bar's Personal only.
        internal static ConfigEntry<bool> BecomePersonal { get; private set; }

        // Putting a loadout on, a piece it needs that is neither with you nor in the
        // chests nearby comes off another of your stands nearby, the nearest first
        // (one Lox cape or one build hammer can serve every loadout). LendRange: how
        // near that stand must be. Lends: what may be lent, and when.
        internal static ConfigEntry<bool> Lend { get; private set; }
        /// <summary>
        /// Meters; 5 to 60. Measured from the stand being put on at, or from the player when the
        /// window equips a loadout that is on no stand nearby.
        /// </summary>
        internal static ConfigEntry<float> LendRange { get; private set; }
        /// <summary>
        /// Which pieces may be lent and whether only at a stand or also for the window's Equip.
        /// </summary>
        internal static ConfigEntry<LendWhat> Lends { get; private set; }
        // What may lend: your own loadout stands (the ones you saved or assigned a
        // loadout to), or those and armor stands you built that hold no loadout with
        // whatever hangs on them, a friend's gear too if a friend hung it there. Never
        // a friend's loadout stand, someone else's personal stand, or one you may not
        // use.
        internal static ConfigEntry<LendFrom> LendingStands { get; private set; }
        // Window "Equip" puts a stand's loadout on at its stand (a loadout on one of
        // your own loadout stands within ListRange). What's needed is taken from the
        // chests around the STAND (those next to it first) and from what your other
        // loadout stands lend; what you wear goes home. Off: the window's Equip takes
        // from the chests around you only.
        internal static ConfigEntry<bool> WindowEquip { get; private set; }
        // A marked stand may draw the loadout's pieces it lacks, each in its place,
        // only in your game. Nothing is on the stand in truth; friends see the stand
        // as it is. OnMyStands: your stands' loadouts. OnEveryMarkedStand: any marked
        // stand. Off: every stand shows only what it holds.
        internal static ConfigEntry<ShowLacks> Show { get; private set; }

        /// <summary>
        /// Registers every option in one fold. The order of the Add calls is the order the player
        /// sees them, so related options sit next to the ones they refer to as "below" or "above".
        /// </summary>
        internal static void Bind(SettingsBinder b)
        {
            // Must pair with EndFold at the end; an option added after EndFold falls outside this
            // section's fold.
            b.BeginFold(Part);
            // The key given here ("Stands") is what the config file stores. Changing any key
            // string below drops the player's saved value for that option back to its default.
            On = b.Add(Part, "Stands", true, Part,
                "The game's own armor stand as a loadout's stand: marked with Save " +
                "(below), it wears that loadout's gear while you don't, and its key " +
                "puts the loadout on (the rest from the chests nearby) and hangs it " +
                "back. Nothing changes on a stand nobody marked. Off: marked stands " +
                "are ordinary stands again, their gear still on them; the keys do " +
                "nothing and E works as in the game.");
            // Left Alt + E matches another mod's chest key on purpose; at a stand it is only this
            // mod's.
            EquipKey = b.Add(Part, "EquipKey", new KeyboardShortcut(KeyCode.E,
                    new[] { KeyCode.LeftAlt }),
                "Put on a stand's loadout (again: hang it back)",
                "Pointing at a marked stand: its gear comes to you and the loadout goes on, the rest " +
                "from the chests nearby (as Outfitter's window does), and what you wore goes home " +
                "(below). The same key again, once it's on you, hangs it back on the stand. While " +
                "this key is held, E doesn't also take everything off the stand. Left Alt + E as " +
                "Reserve Stock's key on chests; another armor-stand mod may use it on stands too " +
                "(switch one off).");
            // Adds Left Shift to the equip key's combination, so save and equip share E and Left
            // Alt and differ only by Shift.
            SaveKey = b.Add(Part, "SaveKey", new KeyboardShortcut(KeyCode.E,
                    new[] { KeyCode.LeftAlt, KeyCode.LeftShift }),
                "Save what I carry and wear to a stand",
                "Pointing at an armor stand: what you carry and wear becomes a loadout in Outfitter's " +
                "list, and the stand its stand. On a stand that already holds your loadout it asks to " +
                "save over it (or to make it an ordinary stand again); on a stand someone else saved " +
                "it asks first.");
            // Left Alt + H is shared with a chest-marking key that does nothing at stands.
            PersonalKey = b.Add(Part, "PersonalKey", new KeyboardShortcut(
                    KeyCode.H, new[] { KeyCode.LeftAlt }),
                "Personal stand key",
                "Pointing at an armor stand you may use: makes it your personal stand, or an ordinary " +
                "stand again (the stand bar's Personal does the same). Other players' Outfitter keys " +
                "and buttons leave your personal stand alone: their save, put on, hang back, pose, " +
                "rename, assign and moving a loadout onto it. The game's own E isn't stopped (the ward " +
                "decides who may touch a stand). Only you can take it off. Left Alt + H as StoreStash's " +
                "key that marks a chest yours (it does nothing at a stand); the game doesn't use H.");

            // WhatIWear together with FullyReplace sends everything else carried into chests at
            // each put-on, which is why the text steers toward the two swap modes.
            Saves = b.Add(Part, "Saves", StandSaves.EverythingICarryAndWear,
                "Saving to a stand takes",
                "EverythingICarryAndWear (your words: \"save current inventory to that stand\"). WhatIWear: " +
                "only the pieces you wear (pair it with an equip mode for stands of SwapGearOnly or " +
                "SwapGearAndAddTheRest: with FullyReplace everything else you carry goes into the chests " +
                "at each put-on). TheCellsIPicked: the cells you picked with \"Pick what you carry to save: " +
                "hold this and click\" in the game's own inventory, or highlighted in Outfitter's window " +
                "(as New from inventory does), else everything.");
            Naming = b.Add(Part, "Naming", StandNaming.Ask, "Name a new stand's loadout",
                "Ask: a name box opens with a name filled in (Enter keeps it). UseTheNameFilledIn: that name, " +
                "without asking. Either way it's a loadout like any other: rename it in Outfitter's window.");
            Saving = b.Add(Part, "Saving", StandSaving.RecordsIt, "Saving to a stand",
                "RecordsIt: the loadout is recorded there and nothing is taken off you; its gear goes onto the stand " +
                "the next time you hang it back (the key above). RecordsItAndHangsMyGearNow: the pieces you wear go " +
                "onto the stand at once.");
            BecomePersonal = b.Add(Part, "BecomePersonal", true, "Stands I save to become personal",
                "On: saving to a stand, assigning a loadout to it or moving one onto it also makes it your personal " +
                "stand (as the personal stand key does), unless it's someone else's. Off: only the key and the stand bar's " +
                "Personal do.");
            WhatIWore = b.Add(Part, "WhatIWoreGoes", WhatIWoreGoes.Home, "What I wore goes",
                "When you put a stand's loadout on. Home: a piece of the loadout of another of your own stands goes back onto " +
                "that stand, when it's near (below) and you may use it; everything else goes where Outfitter sends gear (the " +
                "chests nearby). OntoThisStand: what you wore goes onto this stand, a plain swap (what the stand can't hold goes " +
                "where Outfitter sends gear).");
            // Clamped to 5 to 60 meters; a hand-edited value outside that range is brought back
            // into it by the config system.
            HomeRange = b.Add(Part, "HomeRange", 30f, "Its own stand counts within (meters)",
                "How near another loadout's stand must be for its pieces to go back onto it. Farther, they go where Outfitter " +
                "sends gear.", new AcceptableValueRange<float>(5f, 60f));
            SayNotNeeded = b.Add(Part, "SayNotNeeded", true, "Say why a stand's piece went back",
                "On: when a piece that came off a stand goes back onto it (or onto the stand that lent it) because the loadout " +
                "didn't need it, a line names the piece and says why: what you wear or carry counted instead (your own belt), or " +
                "it's incompatible with this stand's loadout (not in it, or another quality). Off: nothing is said for those. A " +
                "piece that couldn't be put on is always said.");
            Lend = b.Add(Part, "Lend", true, "Take missing pieces from my other stands",
                "On: putting a loadout on, a piece of gear it needs that is neither with you nor in the chests nearby (nor on the " +
                "stand you put it on at) comes off another of your stands nearby (below) that holds one, the nearest first: one Lox " +
                "cape or one build hammer can serve every loadout. If you cancel, everything lent goes back; otherwise a piece the " +
                "loadout wears goes back onto its stand if you don't end up wearing it, and one it carries stays with you, as " +
                "anything you carry. Hung back later, a piece the stand shows goes onto the stand you hang it on. Off: such a piece " +
                "is missing, and the missing-items list says it's on a stand.");
            // Same 5 to 60 range as HomeRange.
            LendRange = b.Add(Part, "LendRange", 30f, "Other stands lend within (meters)",
                "How near another of your stands must be to lend a piece: to the stand you put a loadout on at, or to you when the " +
                "window puts on a loadout that's on no stand near you.", new AcceptableValueRange<float>(5f, 60f));
            Lends = b.Add(Part, "LendWhat", LendWhat.AnyPieceAnyEquip, "What my stands lend",
                "AnyPieceAnyEquip: any piece of gear the loadout needs, worn or carried (your build hammer, a cape kept in your bag), whether its stand shows it or not, and for Equip in the window too. " +
                "AnyPieceAtAStand: the same, but only when you put on a stand's loadout (its key, or Equip in the window through its " +
                "stand). WhatTheStandShows: only the pieces the loadout's stand shows (Displayed), only at a stand.");
            LendingStands = b.Add(Part, "LendFrom", LendFrom.MyLoadoutStands, "Which stands lend",
                "MyLoadoutStands: your own loadout stands (the ones you saved or assigned a loadout to), never a friend's, someone " +
                "else's personal stand or one you may not use. AlsoStandsIBuilt: those, and armor stands you built that hold no loadout, whatever " +
                "hangs on them (a friend's gear too, if a friend hung it there).");
            Mode = b.Add(Part, "Mode", StandMode.AsOutfittersSetting, "Equip mode at a stand",
                "AsOutfittersSetting: Outfitter's own \"Equip mode\" (Equipping). Or one for stands: " +
                "FullyReplace, SwapGearOnly, SwapGearAndAddTheRest (as Outfitter's setting describes them).");
            NearFirst = b.Add(Part, "NearFirst", true, "Chests near the stand first",
                "On: what the loadout needs beyond the stand's own gear comes from the chests next to the stand first (below), " +
                "then from Outfitter's chests. Off: from Outfitter's chests alike.");
            // 0 to 10 meters. The default of 3 keeps only chests beside the stand.
            NearRange = b.Add(Part, "NearRange", 3f, "Near the stand (meters)",
                "How near a chest must be to the stand to come first.",
                new AcceptableValueRange<float>(0f, 10f));
            Which = b.Add(Part, "WhichStands", WhichStands.AnyICanUse, "Which stands can be loadout stands",
                "AnyICanUse: any armor stand you may use (the game's ward check). OnlyOnesIBuilt: only stands you built.");
            Others = b.Add(Part, "OthersStands", OthersStands.LeaveThemAlone, "Stands someone else saved",
                "LeaveThemAlone: your key does nothing at a stand another player (or another of your characters) saved. " +
                "IMayPutTheirLoadoutOn: you may put it on (their stand's gear, and the rest from your chests) and hang it back. " +
                "The game's own E takes a stand's gear either way, as for any stand.");
            PanelKey = b.Add(Part, "PanelKey", true, "Outfitter's key at a stand opens it on the stand",
                "On: Outfitter's window key (L), pointing at an armor stand you may use, opens the window with a bar for that " +
                "stand: its name (Rename), the loadout it holds (Unassign), whether it's personal (Personal), and Assign to " +
                "stand for the loadout picked on the left. The loadout list shows each loadout's stand; Move to stand... moves " +
                "the loadout to another stand.");
            WindowEquip = b.Add(Part, "WindowEquip", true, "Equip in the window puts a stand's loadout on at its stand",
                "On: Equip in Outfitter's window, for a loadout on one of your stands within \"Stands listed within\" (below), " +
                "does what the put-on key does at that stand, without walking there: the stand's pieces come to you (and what your other stands lend), the " +
                "rest comes from the chests around the stand (those next to it first), and what you wore goes home. It only ever " +
                "puts on, never hangs back; the window's mode buttons choose the mode. Off: the window's Equip takes from the " +
                "chests around you only, and a stand's pieces count as missing.");
            // 10 to 150 meters. Only stands this close appear in the window's bar or in "Move to
            // stand...".
            ListRange = b.Add(Part, "ListRange", 60f, "Stands listed within (meters)",
                "The stands the window lists and moves loadouts between: those within this distance of you (only stands near you " +
                "can be changed).", new AcceptableValueRange<float>(10f, 150f));
            MoveGear = b.Add(Part, "MoveGear", true, "Moving a loadout moves its gear",
                "On: moving a loadout to another stand moves its pieces on the old stand straight onto the new one, each into its " +
                "place (a piece whose place there is taken stays, and you're told). Off: only the loadout moves; its gear stays " +
                "where it is.");
            // SwapThem routes the other loadout's gear through the player's inventory, so it
            // either moves wholly or not at all.
            Onto = b.Add(Part, "OntoAnother", OntoAnother.SwapThem, "Moving onto a stand that holds another loadout",
                "SwapThem: the two loadouts trade stands, their gear too (the other's gear comes through your inventory, so it " +
                "needs room for it: all or nothing). AskThenReplace: asks first, then the other loadout leaves the stand (its " +
                "gear comes to you; the loadout stays in your list).");
            ShowName = b.Add(Part, "ShowName", true, "A stand's name replaces \"Armor stand\"",
                "On: pointing at a stand you renamed (the stand bar's Rename) shows its name where the game shows \"Armor " +
                "stand\". The name is kept on the stand: friends with the pack see it too; a game without it shows the game's.");
            Show = b.Add(Part, "ShowLacks", ShowLacks.OnMyStands, "Show what a stand's loadout lacks on it",
                "A marked stand draws, in your game only, each piece of its loadout that isn't on it now (you wear it, another " +
                "stand has it, it's in a chest) in its place, so it looks like its loadout from the moment it's saved, and three " +
                "stands can all show one Lox cape. Nothing is on the stand in truth: E takes only what's really there, a friend sees " +
                "the stand as it is, and pointing at it says \"Shown, not on it\". OnMyStands: the stands you saved. OnEveryMarkedStand: " +
                "friends' too. Off: every stand shows only what it holds.");
            HoverName = b.Add(Part, "HoverName", true, "Hover: the loadout's name",
                "Pointing at a marked stand: a line with its loadout's name (and whose, when it isn't yours).");
            HoverKeys = b.Add(Part, "HoverKeys", true, "Hover: what the key does",
                "Pointing at a marked stand: the key, and whether it puts the loadout on or hangs it back.");
            HoverLacks = b.Add(Part, "HoverLacks", true, "Hover: what it lacks",
                "Pointing at a marked stand: the loadout's pieces neither on the stand nor on you (taken by hand, say).");
            HoverPersonal = b.Add(Part, "HoverPersonal", true, "Hover: whose personal stand",
                "Pointing at a personal stand: \"Personal: yours\", or whose it is (\"Personal: Astrid's\").");
            HoverEveryStand = b.Add(Part, "HoverEveryStand", false, "Show the save key on every stand",
                "On: pointing at any armor stand you may use shows the save key. Off: only marked stands show lines.");
            // Whole seconds, 1 to 10. Too short a hold and another player's game may act on the
            // stand before this change reaches it.
            HoldSeconds = b.Add(Part, "HoldSeconds", 3, "Hold the stand after a swap (seconds)",
                "After a swap the stand stays yours this long, so another player's game has your change first: their E does " +
                "nothing until then (their next press works), and an item they hang on it by hand goes on once their game gets " +
                "the stand (the game rechecks the item and the place then, so nothing is lost).",
                new AcceptableValueRange<int>(1, 10));
            ChangePose = b.Add(Part, "ChangePose", false, "Change a marked stand's pose",
                "On: the key below, pointing at a marked stand you may use, turns it to its next pose (the game's armor stand " +
                "has 15; the game itself offers no way).");
            // Backspace with Left Alt was picked to avoid the other keys listed in the
            // description.
            PoseKey = b.Add(Part, "PoseKey", new KeyboardShortcut(KeyCode.Backspace,
                    new[] { KeyCode.LeftAlt }), "Pose key",
                "With \"Change a marked stand's pose\" on. Neither the game, nor EquipmentAndQuickSlots (its quick slots are on Z, V, B, Y, U " +
                "and I), nor the pack's other mods use Backspace with Left Alt (Terraformer's reset is Right Ctrl + Backspace, with the hoe out).");
            // Closes the fold opened by BeginFold.
            b.EndFold();
        }
    }
}
