/*
 * Declares the chest-setup section of the mod's settings and turns part of it into the rules that
 * stacking code reads. Bind must run before anything reads these entries: until then each property
 * is null, Active is false and Routing returns null. Bind registers each entry, hooks change
 * handlers that refresh the pointing keys or the setup window, and then files the entries into
 * folds under the section's On switch. Routing reads the entries on every call, so a changed
 * setting takes effect on the next stack without binding again.
 */
using BepInEx.Configuration;
using DrareVex.Chests;
using DrareVex.Kit;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// The settings of chest setups: what a chest takes, set in its setup window, and the keys,
    /// buttons and lines that go with it.
    /// </summary>
    internal static class SetupSettings
    {
        /// <summary>The settings' part of the file, where chest setups' old switches were kept too.</summary>
        internal const string Part = "Chest setups";

        /// <summary>
        /// Each entry stays null until Bind sets it, and the private setters keep that assignment
        /// inside this class.
        /// </summary>
        internal static ConfigEntry<bool> On { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> Key { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> CopyKey { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> PasteKey { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> CopyKeyPointing { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> PasteKeyPointing { get; private set; }
        internal static ConfigEntry<bool> ShowButton { get; private set; }
        internal static ConfigEntry<Vector2> ButtonOffset { get; private set; }
        internal static ConfigEntry<bool> CopyButtons { get; private set; }
        internal static ConfigEntry<bool> CopyHint { get; private set; }
        internal static ConfigEntry<PasteMode> Paste { get; private set; }
        internal static ConfigEntry<bool> SystemClipboard { get; private set; }
        internal static ConfigEntry<bool> HoverLine { get; private set; }
        internal static ConfigEntry<bool> KeyHint { get; private set; }
        internal static ConfigEntry<bool> SayWhere { get; private set; }
        internal static ConfigEntry<bool> KeepHeld { get; private set; }
        internal static ConfigEntry<bool> Overflow { get; private set; }
        internal static ConfigEntry<bool> Vehicles { get; private set; }
        internal static ConfigEntry<bool> HideUnknown { get; private set; }
        internal static ConfigEntry<bool> QuickPicks { get; private set; }
        internal static ConfigEntry<bool> FoodRules { get; private set; }
        internal static ConfigEntry<bool> Rename { get; private set; }

        /// <summary>Chest setups work: the mod is on, and so are they. False before Bind.</summary>
        internal static bool Active => Module.IsOn && On != null && On.Value;

        internal static void Bind(ModuleSettings settings)
        {
            // The numbers passed after each label step down from 499 to 446 in the order the
            // entries are declared. Each group's entries sit just under its group number: 490,
            // 470, 460 and 450.
            On = settings.Bind(Part, "SetupOn", true, Part, 499,
                "On: a chest can be set up to take kinds of things (its setup window: the key, or the button in its window), and quick stack puts them there by the rules below. Off: no setups are read or shown (the chests keep them for when it's on again).");
            // By default this is Alt+S: KeyboardShortcut takes the main key first and the modifier
            // after it.
            Key = settings.Bind(Part, "SetupKey", new KeyboardShortcut(KeyCode.S, KeyCode.LeftAlt),
                "Setup key", 489,
                "With a chest's window open: opens or closes its setup window. Pointing at a chest: opens the chest, and its setup window with it. Never while you type.");
            // CopyKey and CopyKeyPointing both default to Ctrl+C, and the two paste keys both
            // default to Ctrl+V. They are still separate entries, so one can be moved or set to
            // none while the other keeps its key.
            CopyKey = settings.Bind(Part, "SetupCopyKey", new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl),
                "Copy key", 488,
                "With a chest's window open: copies its setup, to paste onto other chests.");
            PasteKey = settings.Bind(Part, "SetupPasteKey", new KeyboardShortcut(KeyCode.V, KeyCode.LeftControl),
                "Paste key", 487,
                "With a chest's window open: pastes the setup copied last onto it (\"Paste\" below says how).");
            CopyKeyPointing = settings.Bind(Part, "SetupCopyKeyPointing", new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl),
                "Copy key, pointing at a chest", 486,
                "Pointing at a chest, with no window open: copies its setup. The game's own buttons on the same key (walking, auto pickup) do nothing then. None: off.");
            PasteKeyPointing = settings.Bind(Part, "SetupPasteKeyPointing", new KeyboardShortcut(KeyCode.V, KeyCode.LeftControl),
                "Paste key, pointing at a chest", 485,
                "Pointing at a chest, with no window open: pastes the setup copied last onto it. None: off.");
            // This is called once after both pointing keys are bound, then again whenever either
            // one changes. SetupKeys therefore sees the values loaded from the file as well as
            // later edits.
            SetupKeys.PointingKeysChanged();
            CopyKeyPointing.SettingChanged += (sender, args) => SetupKeys.PointingKeysChanged();
            PasteKeyPointing.SettingChanged += (sender, args) => SetupKeys.PointingKeysChanged();

            ShowButton = settings.Bind(Part, "SetupButton", true,
                "Setup button in the chest window", 479,
                "A button beside an open chest's Place stacks that opens its setup window; lit while the chest has a setup.");
            // Vector2.zero leaves the button exactly at its place right of Place stacks. Any other
            // value moves it by that amount.
            ButtonOffset = settings.Bind(Part, "SetupButtonOffset", Vector2.zero,
                "Setup button position (offset)", 478,
                "Moves the setup button from its place right of Place stacks, in the chest window's own units: x to the right, y up.");
            CopyButtons = settings.Bind(Part, "SetupCopyButtons", true,
                "Copy and Paste buttons in the setup window", 477,
                "The setup window's Copy and Paste buttons.");
            CopyHint = settings.Bind(Part, "SetupCopyHint", false,
                "Copy and paste keys in a chest's hover text", 476,
                "Pointing at a chest shows the pointing copy and paste keys, each where it would do something.");
            // Replace is the default, so a paste onto a chest that already has a setup overwrites
            // it unless Add is chosen.
            Paste = settings.Bind(Part, "SetupPaste", PasteMode.Replace,
                "Paste", 475,
                "Replace: a pasted setup takes the place of the chest's own. Add: it is added to what the chest already takes.");
            // Off by default, so a copied setup stays inside the game unless this is switched on.
            SystemClipboard = settings.Bind(Part, "SetupSystemClipboard", false,
                "Use the system clipboard too", 474,
                "On: a copied setup also goes to your computer's clipboard as text, and a paste with nothing copied in this game reads a setup from there (to share setups with friends).");

            HoverLine = settings.Bind(Part, "SetupHoverLine", true,
                "What a chest takes, in its hover text", 469,
                "Pointing at a set-up chest shows a line \"Takes: ...\".");
            KeyHint = settings.Bind(Part, "SetupKeyHint", false,
                "The setup key in every chest's hover text", 468,
                "Pointing at a chest you could set up shows the setup key.");
            SayWhere = settings.Bind(Part, "SetupSayWhere", true,
                "Say where things went", 467,
                "After a quick stack, a line for each set-up chest it put things into (\"4 Trophy Greyling → Forge\"), in the place of \"Message after a quick stack\" (top left while that is off).");

            KeepHeld = settings.Bind(Part, "SetupKeepHeld", true,
                "Set-up chests take more of what they hold", 459,
                "On: a set-up chest also takes more of what it already holds, set up for it or not. Off: only what its setup takes.");
            // A change to KeepHeld refreshes the setup window straight away, without waiting for
            // the window to be reopened.
            KeepHeld.SettingChanged += (sender, args) => SetupWindow.SettingsChanged();
            Overflow = settings.Bind(Part, "SetupOverflow", true,
                "What set-up chests can't fit goes on", 458,
                "On: what the chests set up for it can't fit goes on into other chests, as quick stack's other rules say. Off: an item with a chest set up for it goes there or stays with you.");
            Vehicles = settings.Bind(Part, "SetupVehicles", true,
                "Carts and ships can be set up", 457,
                "Off: carts' and ships' chests can't have a setup, and any they have is not read.");

            HideUnknown = settings.Bind(Part, "SetupHideUnknown", false,
                "Only what I've found, in the setup window", 449,
                "On: the setup window lists only the things this character has found. Off: everything.");
            // HideUnknown, QuickPicks and FoodRules each refresh the setup window when they
            // change, because each one alters what the window lists.
            HideUnknown.SettingChanged += (sender, args) => SetupWindow.SettingsChanged();
            QuickPicks = settings.Bind(Part, "SetupQuickPicks", true,
                "Quick picks in the setup window", 448,
                "Rows that take a useful group at once (all the arrows, the metals, ...) at the top of a family's page.");
            QuickPicks.SettingChanged += (sender, args) => SetupWindow.SettingsChanged();
            FoodRules = settings.Bind(Part, "SetupFoodRules", true,
                "Food rules in the setup window", 447,
                "Rules that take food ready to eat by its making, its biomes and its numbers, on the food page.");
            FoodRules.SettingChanged += (sender, args) => SetupWindow.SettingsChanged();
            Rename = settings.Bind(Part, "SetupRename", true,
                "Rename a chest in its setup window", 446,
                "The setup window's title is a box for the chest's name, which the game shows on the chest.");

            // The outer fold is given On, and each group below is given this fold, so the four
            // groups nest under it. Every entry other than On appears in exactly one group's
            // array; together the arrays hold 21 of the 22 entries declared above.
            Folds.Fold fold = Folds.Add(settings, Part, "SetupUnfolded", Part, 500, On);
            // Keys and buttons holds all eleven entries bound at 489 down to 474, in the order
            // they were bound.
            Folds.AddGroup(settings, Part, "SetupKeysUnfolded", "Keys and buttons", 490,
                new ConfigEntryBase[] { Key, CopyKey, PasteKey, CopyKeyPointing, PasteKeyPointing, ShowButton, ButtonOffset, CopyButtons, CopyHint, Paste, SystemClipboard }, fold);
            Folds.AddGroup(settings, Part, "SetupToldUnfolded", "What you're told", 470,
                new ConfigEntryBase[] { HoverLine, KeyHint, SayWhere }, fold);
            Folds.AddGroup(settings, Part, "SetupRulesUnfolded", "What set-up chests take", 460,
                new ConfigEntryBase[] { KeepHeld, Overflow, Vehicles }, fold);
            Folds.AddGroup(settings, Part, "SetupWindowUnfolded", "The setup window", 450,
                new ConfigEntryBase[] { HideUnknown, QuickPicks, FoodRules, Rename }, fold);
        }

        /// <summary>
        /// How chests with a setup take things: by quick stack, or by hand at one chest (Place stacks, holding E),
        /// where the chest was chosen and takes what it holds. Null while setups are off, so no setup is read.
        /// </summary>
        internal static SetupRules Routing(bool byHand)
        {
            // Active also checks On for null. Calling Routing before Bind therefore returns null
            // instead of failing on KeepHeld or Overflow, which are still null then.
            if (!Active) return null;
            // A fresh SetupRules is built on each call. By hand, KeepHeld and Overflow are both
            // true whatever the settings say. For a quick stack with KeepHeld off and Overflow on,
            // the result has KeepHeld false and Overflow true. Others is true in both cases.
            return new SetupRules
            {
                Of = Setups.Reading,
                KeepHeld = byHand || KeepHeld.Value,
                Overflow = byHand || Overflow.Value,
                Others = true,
            };
        }
    }
}
