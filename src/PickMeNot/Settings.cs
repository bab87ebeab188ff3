/*
 * Turns the pack's config entries into live values and answers keyboard questions about the lock
 * key. Bind must run first: it creates every entry, attaches the plant picker to the start-locked
 * list, and fills the key cache through KeyChanged. After that, ReadKey and KeyModifiersHeld read
 * only the cached main key and modifiers, never the entry itself. A key the game's input can't
 * read is flagged once and then treated as never pressed until the setting changes. TakesKeys and
 * WorldShows tell callers whether a key press should count now and whether anything should be
 * drawn.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Kit;
using DrareVex.ListPicker;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace PickMeNot
{
    /// <summary>
    /// All the settings, one file for the pack. Locking and unlocking is one key, on what you point at.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Set by Bind and read elsewhere through Value, so every reader sees the setting as it
        /// stands at that moment, including edits made while playing.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> Key { get; private set; }
        internal static ConfigEntry<Unlocker> WhoMayUnlock { get; private set; }
        internal static ConfigEntry<bool> LockOnlyWhereYouBuild { get; private set; }
        internal static ConfigEntry<Lockables> WhatCanBeLocked { get; private set; }
        internal static ConfigEntry<bool> NoRemoving { get; private set; }
        internal static ConfigEntry<StartLocking> StartLocked { get; private set; }
        internal static ConfigEntry<string> StartLockedList { get; private set; }
        internal static ConfigEntry<bool> ShowWho { get; private set; }
        internal static ConfigEntry<bool> ShowKeyHint { get; private set; }
        internal static ConfigEntry<PadlockShow> Padlocks { get; private set; }
        internal static ConfigEntry<float> PadlockRange { get; private set; }
        internal static ConfigEntry<bool> SayWhy { get; private set; }
        internal static ConfigEntry<bool> UnlockAnything { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            // Enabled is the entry the module settings already hold, so it is shared rather than
            // bound a second time here.
            Enabled = settings.Enabled;

            Key = settings.Bind("General", nameof(Key),
                new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt),
                "Key to lock or unlock the plant you point at", 60,
                "Locks the plant you're pointing at (flowers, berry bushes, mushrooms, crops, and what you plant), or " +
                "unlocks it if it's locked and you may. While a plant is locked nobody with Pick Me Not can pick it. " +
                "Left Alt + E by default, the pack's key for what you point at; the game's E doesn't pick the plant " +
                "while it's held. Works on an empty bush too, and on a growing crop, whose lock carries on to what it " +
                "grows into.");
            // The handler keeps the cached key in step with the entry. The direct call after it
            // fills the cache at start; without that call, keyMain would stay None and the key
            // would read as never pressed until someone changed it.
            Key.SettingChanged += (sender, args) => KeyChanged();
            KeyChanged();

            WhoMayUnlock = settings.Bind("General", nameof(WhoMayUnlock),
                Unlocker.OnlyMe, "Who may unlock the plants you lock", 59,
                "Saved with each plant as you lock it, so every player with Pick Me Not follows it, whatever their " +
                "own setting says. OnlyMe: only you (the character that locked it, or you on another character of " +
                "the same account). MeAndWardBuilders: you, and anyone the ward over the plant lets build (where no " +
                "ward covers it, anyone, as with building). Anyone: anyone with Pick Me Not. A change applies to " +
                "plants you lock from then on; unlock a plant and lock it again to give it the new rule.");
            LockOnlyWhereYouBuild = settings.Bind("General", nameof(LockOnlyWhereYouBuild),
                true, "Lock only where you may build", 58,
                "On: you can lock a plant only where you may build, as the game decides it: not where a ward " +
                "keeps you from building, nor in the places nobody may build in (the start's stones, a trader's " +
                "camp). Off: anywhere.");
            WhatCanBeLocked = settings.Bind("General", nameof(WhatCanBeLocked),
                Lockables.Plants, "What can be locked", 57,
                "Plants: what grows back once picked (berries, flowers, mushrooms, thistle), crops as they grow and " +
                "once grown, and whatever a build tool can plant (another mod's flowers too), wild ones as well. " +
                "AnythingPickable: anything picked with the use key, a dungeon's one-off finds too. Either way, " +
                "every plant already locked stays locked.");
            NoRemoving = settings.Bind("General", nameof(NoRemoving),
                true, "Locked plants can't be removed", 56,
                "On: a build tool's remove leaves a locked plant alone (the hammer's, and the cultivator's with " +
                "PlantEverything), and says why. Off: a locked plant can be removed as without the mod. Neither " +
                "stops damage (a weapon or a pickaxe still breaks what it breaks) nor another mod\'s own delete " +
                "tool.");
            StartLocked = settings.Bind("General", nameof(StartLocked),
                StartLocking.Off, "Plants you plant start locked", 55,
                "Off: nothing you plant is locked until you lock it. Listed: what's in \"Which plants start " +
                "locked\". Everything: everything you plant that can be picked or grows into something that can. " +
                "A planted crop keeps its lock when it grows, in the game that looks after it as it grows (yours, " +
                "or a friend's with Pick Me Not); a friend's game without it drops the lock then.");
            StartLockedList = settings.Bind("General", nameof(StartLockedList), "",
                "Which plants start locked", 54,
                "With \"Plants you plant start locked\" on Listed: the plants that start locked, by their prefab " +
                "names, separated by commas (Pickable_Dandelion, sapling_carrot). Empty: nothing.");
            ShowWho = settings.Bind("General", nameof(ShowWho),
                true, "Say who locked it", 53,
                "On: a locked plant's hover text says who locked it (\"Locked by Ada\"). Off: just \"Locked\".");
            ShowKeyHint = settings.Bind("General", nameof(ShowKeyHint),
                false, "Show the key on unlocked plants", 52,
                "Adds the key and Lock to the hover text of every plant you could lock, as the game shows its own " +
                "keys. A locked plant always shows Locked, and the key to unlock it if you may.");
            Padlocks = settings.Bind("General", nameof(Padlocks),
                PadlockShow.WhileModifierHeld, "Padlocks over locked plants", 51,
                "A small padlock over each locked plant near you, so you can see which ones are. WhileModifierHeld: " +
                "while you hold the lock key's modifier (Left Alt), so they never spoil the look of your garden. " +
                "Always. Never.");
            // The acceptable range makes the config clamp the distance to between 5 and 60 metres,
            // whatever is typed in.
            PadlockRange = settings.Bind("General", nameof(PadlockRange),
                20f, "Padlocks show within (m)", 50,
                "How far from you padlocks show over locked plants.", new AcceptableValueRange<float>(5f, 60f));
            SayWhy = settings.Bind("General", nameof(SayWhy),
                true, "Say why a locked plant won't pick", 49,
                "On: pressing the use key on a locked plant, or removing one, says it's locked and who locked it. " +
                "Off: nothing happens, without a word. The lock key always says what it did.");
            UnlockAnything = settings.Bind("General", nameof(UnlockAnything),
                false, "Unlock any plant", 48,
                "Only for the world's host (single player, or a world you host) or a server admin: on, you may " +
                "unlock any locked plant, whoever locked it and whatever its lock says, for a plant whose locker " +
                "has left your group. An admin is one the server's admin list names (Steam_ and the number, or the " +
                "bare Steam number); the list arrives as you join, so a newly added admin rejoins first. For " +
                "anyone else it does nothing, so no friend can switch it on to undo your locks. Off: as each " +
                "plant's lock says.");

            // the picker for the plants that start locked when you plant them: any piece that is a plant
            PickerSettings.Bind(settings);
            // Holds accepts only pieces that Plants.IsPlant passes, so the picker offers only
            // pieces that can be picked or grow into something pickable. Entries are split on
            // commas and joined with commas, matching how the start-locked list is written.
            Lists.Attach(StartLockedList, new ListSpec
            {
                Module = "Pick Me Not",
                Kinds = new[] { ThingKind.Pieces },
                Holds = thing => thing.Piece != null && Plants.IsPlant(thing.Piece.gameObject),
                Format = new ListFormat { Separators = ",", Joiner = "," },
                Says = "The plants that start locked when you plant them (with \"Plants you plant start locked\" on Listed).",
                EmptyMeans = "nothing starts locked",
                Warn = text => Module.Log?.LogWarning(text),
            });
        }

        /// <summary>
        /// These fields cache the key that KeyChanged last read. KeyChanged is the only place that
        /// writes keyMain, keyModifiers and keyText. keyUnreadable is set by KeyUnreadable and
        /// cleared only by KeyChanged.
        /// </summary>
        private static KeyCode keyMain = KeyCode.None;
        private static KeyCode[] keyModifiers = new KeyCode[0];
        private static string keyText;
        private static bool keyUnreadable;

        private static void KeyChanged()
        {
            KeyboardShortcut key = Key.Value;
            keyMain = key.MainKey;
            // Copied to an array once, so each per-frame read walks a plain array instead of the
            // shortcut's modifier collection.
            keyModifiers = key.Modifiers.ToArray();
            // The display text lists the modifiers before the main key. The default of Left Alt
            // with E reads as "Left Alt + E". With no main key the text is null.
            keyText = keyMain == KeyCode.None
                ? null
                : string.Join(" + ", keyModifiers.Concat(new[] { keyMain }).Select(Spaced));
            // Choosing any key clears the unreadable flag, so the new key gets its own chance to
            // be read.
            keyUnreadable = false;
        }

        /// <summary>
        /// KeyPressed is true only on the frame the main key goes down while every modifier is
        /// already held. Pressing E first and Left Alt after it gives no press. KeyHeld stays true
        /// for as long as the whole combination is down.
        /// </summary>
        internal static bool KeyPressed() => ReadKey(down: true, mainOnly: false);
        internal static bool KeyHeld() => ReadKey(down: false, mainOnly: false);
        /// <summary>Whether the key itself is held, whatever the modifiers.</summary>
        internal static bool MainKeyHeld() => ReadKey(down: false, mainOnly: true);

        /// <summary>Whether the key has modifiers and all of them are held now (a bare key counts as not held).</summary>
        internal static bool KeyModifiersHeld(out bool hasModifiers)
        {
            // hasModifiers is reported even when the key is unreadable, so a caller can still tell
            // a bare key from modifiers that aren't held.
            hasModifiers = keyModifiers.Length > 0;
            if (!hasModifiers || keyUnreadable)
            {
                return false;
            }
            // The input calls can throw for a key code the game's input doesn't know. Any throw
            // marks the key unreadable, so the check gives false from then on.
            try
            {
                foreach (KeyCode modifier in keyModifiers)
                {
                    if (!ZInput.GetKey(modifier, false))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                KeyUnreadable();
                return false;
            }
        }

        private static bool ReadKey(bool down, bool mainOnly)
        {
            // A key with no main key, or one already found unreadable, reads as not pressed
            // without asking the game's input at all.
            if (keyMain == KeyCode.None || keyUnreadable)
            {
                return false;
            }
            try
            {
                if (!(down ? ZInput.GetKeyDown(keyMain, false) : ZInput.GetKey(keyMain, false)))
                {
                    return false;
                }
                // With mainOnly, the modifiers are ignored, so holding E alone counts as held.
                if (mainOnly)
                {
                    return true;
                }
                // Every modifier must be held, but extra keys held alongside them aren't checked.
                // Left Alt with Shift and E still matches a Left Alt + E key.
                foreach (KeyCode modifier in keyModifiers)
                {
                    if (!ZInput.GetKey(modifier, false))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (System.Exception)
            {
                KeyUnreadable();                            // a key the game doesn't have
                return false;
            }
        }

        /// <summary>
        /// Both read paths return early once the flag is set. The warning is therefore logged once
        /// per chosen key rather than every frame.
        /// </summary>
        private static void KeyUnreadable()
        {
            keyUnreadable = true;
            Module.Log?.LogWarning("The key \"" + keyText + "\" in Pick Me Not's settings can't be read by the game " +
                "(it isn't in the game's own key map), so it does nothing. Pick another one.");
        }

        internal static string KeyText() => keyText;

        /// <summary>The key's glyph spelled out: a number without the game's "Alpha", and the names the game writes
        /// together spaced ("LeftAlt" as "Left Alt").</summary>
        private static string Spaced(KeyCode code)
        {
            // The name comes from the KeyCode enum, so a key is shown by its enum name.
            string name = code.ToString();
            // The length test limits this to Alpha0 through Alpha9, which are shown as the bare
            // digit ("Alpha1" becomes "1").
            if (name.StartsWith("Alpha") && name.Length == 6)
            {
                return name.Substring(5);
            }
            System.Text.StringBuilder spaced = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes before a capital letter that follows a non-capital. "LeftAlt"
                // becomes "Left Alt", while "F12" stays whole because digits aren't capitals.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    spaced.Append(' ');
                }
                spaced.Append(name[i]);
            }
            return spaced.ToString();
        }

        /// <summary>
        /// Whether a press of the lock key should be acted on now. It is false without a living
        /// local player outside a cutscene. It is also false while chat has focus, while the
        /// console, a text input, the menu, a text viewer, the map, the inventory or a store is up,
        /// or while the radial menu is open.
        /// </summary>
        internal static bool TakesKeys()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InCutscene())
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            {
                return false;
            }
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
            {
                return false;
            }
            if (Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible())
            {
                return false;
            }
            return !Hud.InRadial();
        }

        /// <summary>The world is on screen and the player is here, with no menu or other window up.</summary>
        internal static bool WorldShows()
        {
            // Unlike TakesKeys, this is also false while the player has hidden the HUD. It doesn't
            // check chat focus, text input or the radial menu, so the world counts as showing
            // while the player types in chat.
            Player player = Player.m_localPlayer;
            return player != null && !player.IsDead() && !player.InCutscene()
                && !Hud.IsUserHidden() && !Menu.IsVisible() && !Minimap.IsOpen() && !InventoryGui.IsVisible()
                && !StoreGui.IsVisible() && !Console.IsVisible()
                && (TextViewer.instance == null || !TextViewer.instance.IsVisible());
        }
    }
}
