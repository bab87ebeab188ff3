/*
 * Registers every setting of the pack through one ModuleSettings and keeps each returned
 * ConfigEntry in a static property that the rest of the pack reads. Bind also wires the change
 * handlers. Settings that change how a key is drawn bump LookVersion. Settings tied to the two
 * hide keys go through Unhide, which asks Hints.Unhides which stored hidden-by-key flags to clear.
 * Bind then moves the hidden old HintsAnywhere choice into HintsGeneral and resets the hidden
 * flags when they are not remembered. The order inside Bind matters, because the migration writes
 * before any handler is attached and before the flags it could reach are bound.
 */
using BepInEx.Configuration;
using DrareVex.Kit;
using DrareVex.Widgets;
using UnityEngine;

namespace SpareKeys;

/// <summary>
///     The pack's own settings: where to look, what counts, the F1 panel, and Key
///     hints.
/// </summary>
internal static partial class Settings
{
    /// <summary>
    /// Each entry below is filed under one of these four section names or under "General".
    /// HintsPart also serves as the display name of the KeyHints entry.
    /// </summary>
    internal const string WindowPart = "Window";
    internal const string CountsPart = "What counts";
    internal const string PickingPart = "While picking a key";
    internal const string HintsPart = "Key hints";

    /// <summary>
    /// Every property starts as null! and stays null until Bind assigns it, so reading one before
    /// Bind has run throws a NullReferenceException. The private setters leave Bind as the only
    /// place that fills them.
    /// </summary>
    internal static ConfigEntry<bool> Enabled { get; private set; } = null!;
    internal static ConfigEntry<bool> FOneButton { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> OpenKey { get; private set; } = null!;
    internal static ConfigEntry<WindowSize> Size { get; private set; } = null!;
    internal static ConfigEntry<int> ButtonRoom { get; private set; } = null!;
    internal static ConfigEntry<float> Opacity { get; private set; } = null!;
    internal static ConfigEntry<KeyboardKind> Keyboard { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowMouse { get; private set; } = null!;
    internal static ConfigEntry<ShowWhat> Show { get; private set; } = null!;
    internal static ConfigEntry<OpensOn> Opens { get; private set; } = null!;
    internal static ConfigEntry<bool> Letters { get; private set; } = null!;
    internal static ConfigEntry<bool> Suggest { get; private set; } = null!;
    internal static ConfigEntry<Color> FreeColour { get; private set; } = null!;
    internal static ConfigEntry<Color> ModifierColour { get; private set; } = null!;
    internal static ConfigEntry<Color> UsedColour { get; private set; } = null!;
    internal static ConfigEntry<Color> SharedColour { get; private set; } = null!;
    internal static ConfigEntry<Color> ClashColour { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowWhen { get; private set; } = null!;
    internal static ConfigEntry<SharedRule> SharedKeys { get; private set; } = null!;
    internal static ConfigEntry<UnknownRule> UnknownWhen { get; private set; } = null!;
    /// <summary>
    /// A raw string of "mod: setting = when" lines split by ";". It is not one of the fields
    /// ReadOptions copies into Options.
    /// </summary>
    internal static ConfigEntry<string> WhensList { get; private set; } = null!;
    internal static ConfigEntry<Color> MaybeColour { get; private set; } = null!;
    internal static ConfigEntry<PlainRule> Plain { get; private set; } = null!;
    internal static ConfigEntry<CodeRule> Code { get; private set; } = null!;
    internal static ConfigEntry<bool> MenusTypingWindows { get; private set; } = null!;
    internal static ConfigEntry<DebugRule> Debug { get; private set; } = null!;
    internal static ConfigEntry<bool> ConsoleBinds { get; private set; } = null!;
    internal static ConfigEntry<bool> SwitchedOffModules { get; private set; } = null!;
    internal static ConfigEntry<bool> Gamepad { get; private set; } = null!;
    /// <summary>
    /// A plain flag that ReadOptions does not copy into Options.
    /// </summary>
    internal static ConfigEntry<bool> LogClashes { get; private set; } = null!;
    internal static ConfigEntry<PanelKind> F1Panel { get; private set; } = null!;
    internal static ConfigEntry<PanelKind> ControlsPanel { get; private set; } = null!;
    internal static ConfigEntry<HintLook> HintsLook { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsHammer { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsHoe { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsCultivator { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsServingTray { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsOtherBuildTools { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsRiding { get; private set; } = null!;
    internal static ConfigEntry<HintSize> HintsSize { get; private set; } = null!;
    internal static ConfigEntry<float> HintsGap { get; private set; } = null!;
    internal static ConfigEntry<int> HintsLines { get; private set; } = null!;
    internal static ConfigEntry<float> HintsOpacity { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsModNames { get; private set; } = null!;
    internal static ConfigEntry<HintGamepad> HintsGamepad { get; private set; } = null!;
    /// <summary>
    /// The hidden old setting. Bind only reads it to migrate its value into HintsGeneral.
    /// </summary>
    internal static ConfigEntry<bool> HintsAnywhere { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsFollowGame { get; private set; } = null!;
    internal static ConfigEntry<int> HintsAnywhereMost { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsTitle { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsGlide { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsByScreen { get; private set; } = null!;
    internal static ConfigEntry<float> HintsLineGap { get; private set; } = null!;
    internal static ConfigEntry<float> HintsLineWidth { get; private set; } = null!;
    internal static ConfigEntry<float> HintsWordsWidth { get; private set; } = null!;
    internal static ConfigEntry<Color> HintsKeyColour { get; private set; } = null!;
    internal static ConfigEntry<HintKeyLook> HintsKeyLook { get; private set; } = null!;
    internal static ConfigEntry<float> HintsKeyRoom { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> HintsKey { get; private set; } = null!;
    internal static ConfigEntry<string> HintsTitleWords { get; private set; } = null!;
    internal static ConfigEntry<Color> HintsTitleColor { get; private set; } = null!;
    internal static ConfigEntry<HintGeneral> HintsGeneral { get; private set; } = null!;
    internal static ConfigEntry<string> HintsGeneralTitle { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> HintsGeneralKey { get; private set; } = null!;
    internal static ConfigEntry<string> HintsGeneralLeftOut { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsRemember { get; private set; } = null!;
    internal static ConfigEntry<bool> HintsKeysSay { get; private set; } = null!;
    internal static ConfigEntry<float> HintsPanelsGap { get; private set; } = null!;
    /// <summary>
    /// Stores, across restarts, whether the hide key has hidden all hints. Unhide sets it back to
    /// false, and Bind clears it at start when HintsRemember is off.
    /// </summary>
    internal static ConfigEntry<bool> HintsHiddenAll { get; private set; } = null!;
    /// <summary>
    /// The same stored flag for the general keybindings' own hide key, cleared by the same paths.
    /// </summary>
    internal static ConfigEntry<bool> HintsHiddenGeneral { get; private set; } = null!;

    /// <summary>
    ///     Ticks every time a setting that changes how a key is drawn changes, so a
    ///     panel redraws; the letters, the suggestions, the when lines, the colours.
    /// </summary>
    internal static int LookVersion { get; private set; }

    /// <summary>
    /// Each entry follows one pattern: section, key in the settings file, default, F1 name, order
    /// number, description, and an optional range or drawer. The order numbers run downward from
    /// 99, and the button at 99 is the one the description puts at the top. Each call subscribes a
    /// new set of SettingChanged handlers, so a second call on the same entries would fire every
    /// handler twice.
    /// </summary>
    internal static void Bind(ModuleSettings settings)
    {
        // Enabled is taken from ModuleSettings as it is, not bound here.
        Enabled = settings.Enabled;

        // The drawer argument hands F1's drawing of this entry to F1Button.Draw, which lets a
        // button stand where a plain true or false box would be.
        FOneButton = settings.Bind(
            "General",
            "FOneButton",
            true,
            "A button in F1",
            99,
            "On: a \"Show the key map\" button here, at the top of Spare Keys' "
            + "settings, opens the key map in a world (and closes this window so "
            + "you can see it). Off: no button; the key below still opens it.",
            drawer: F1Button.Draw);
        // A KeyboardShortcut built from Insert alone has no modifiers. The description mentions
        // Bindrune, but no Bindrune check happens here.
        OpenKey = settings.Bind(
            "General",
            "OpenKey",
            new KeyboardShortcut(KeyCode.Insert),
            "Key to open the key map",
            98,
            "Opens and closes the key map, in a world: a picture of your keyboard "
            + "and mouse with every key colored by who uses it. Insert is free in "
            + "the game. Not set: only the button in F1 opens it. With Bindrune "
            + "installed (it uses Insert too), Insert is left to Bindrune and the "
            + "log says so; pick another key here to use one of your own.");
        // WidgetSettings binds its own entries between the General ones and the Window part.
        // ButtonRoom then borrows that class's OwnDescription and OwnRange, so its text and
        // allowed range are set there, not here.
        WidgetSettings.Bind(settings);
        ButtonRoom = settings.Bind(
            WindowPart,
            "ButtonRoomHere",
            0,
            "Room beside a button's words",
            91,
            WidgetSettings.OwnDescription,
            WidgetSettings.OwnRange);
        // Window entries take order numbers 91 down to 76, one step each, so F1 lists them in the
        // order they are bound.
        Size = settings.Bind(
            WindowPart,
            "WindowSize",
            WindowSize.Large,
            "Window size",
            90,
            "How big the window is drawn, over the game's own GUI scale. Small: the "
            + "game's scale. Medium: a quarter bigger. Large (the default): half as "
            + "big again. Kept to what fits your screen; the text stays sharp.");
        // With an AcceptableValueRange, BepInEx clamps the value to 0.2 to 1. A file value of 0.05
        // therefore reads back as 0.2.
        Opacity = settings.Bind(
            WindowPart,
            "WindowOpacity",
            1f,
            "Window opacity",
            89,
            "How solid the window's background is: 1 as solid as the game's own "
            + "windows, less to see the game through it. The keys and the text stay "
            + "solid.",
            new AcceptableValueRange<float>(0.2f, 1f));
        // KeyboardKind picks the layout that is drawn. The description's note that Print Screen
        // and similar keys are still listed when used is handled where the picture is built, not
        // here.
        Keyboard = settings.Bind(
            WindowPart,
            "Keyboard",
            KeyboardKind.Full,
            "Keyboard",
            88,
            "Which keyboard the picture draws. Full: with the number pad. "
            + "WithoutNumberPad: a keyboard without one. Laptop: a compact one, Home, "
            + "Page Up, Page Down and End in a column at the right, no Print Screen, "
            + "Scroll Lock or Pause (they are still listed when something uses them).");
        ShowMouse = settings.Bind(
            WindowPart,
            "ShowMouse",
            true,
            "Show the mouse",
            87,
            "On: a mouse beside the keyboard, its buttons colored the same way "
            + "(Mouse3 and Mouse4 are the side buttons).");
        Show = settings.Bind(
            WindowPart,
            "Show",
            ShowWhat.PictureAndList,
            "Show",
            86,
            "PictureAndList: the keyboard picture, and under it a list of keys with "
            + "the list to pick from on the left. Picture: only the picture. List: only "
            + "the list.");
        Opens = settings.Bind(
            WindowPart,
            "OpensOn",
            OpensOn.WhatIPickedLast,
            "Opens on",
            85,
            "What the list on the left has picked when the window opens. "
            + "WhatIPickedLast: as you left it (this game session; Everything the "
            + "first time).");
        // One of the three non-colour entries whose change bumps LookVersion further down.
        Letters = settings.Bind(
            WindowPart,
            "LettersOnKeys",
            false,
            "Letters on keys (color-blind)",
            84,
            "On: every key carries a small letter as well as its color: F free, M "
            + "used only with a modifier, U used, 2 shared (two that never work at "
            + "once), C a clash, ? maybe used or maybe a clash.");
        // Also bumps LookVersion when changed, since the suggestions are part of how a key is
        // drawn.
        Suggest = settings.Bind(
            WindowPart,
            "SuggestFreeKeys",
            true,
            "Suggest nearby free keys",
            83,
            "On: a key in use, under the pointer or in the list of clashes, names up "
            + "to three free keys to use instead: the same key with a modifier where "
            + "that is free, then the free keys nearest it.");
        // The third non-colour entry hooked to LookVersion.
        ShowWhen = settings.Bind(
            WindowPart,
            "ShowWhenOnHover",
            true,
            "Show the when on hover",
            82,
            "On: the line about a key under the pointer says when each of its users "
            + "works (\"pointing at a chest\", \"the hammer in hand\", \"the inventory "
            + "open\"), and for a clash or a shared key why. Off: only who uses it.");
        // The six key colours default to the Default fields in Settings.Apply, and ColourOf there
        // reads these entries back when it maps a Status to a colour.
        FreeColour = settings.Bind(
            WindowPart,
            "FreeColour",
            DefaultFree,
            "Color: free",
            81,
            "The color of a key nothing uses.");
        ModifierColour = settings.Bind(
            WindowPart,
            "ModifierColour",
            DefaultModifier,
            "Color: used only with a modifier",
            80,
            "The color of a key that is free with the modifiers shown, but used "
            + "with others (its corner says which: C Ctrl, A Alt, S Shift).");
        UsedColour = settings.Bind(
            WindowPart,
            "UsedColour",
            DefaultUsed,
            "Color: used",
            79,
            "The color of a key in use.");
        // ColourOf gives this colour to Status.Shared only.
        SharedColour = settings.Bind(
            WindowPart,
            "SharedColour",
            DefaultShared,
            "Color: shared",
            78,
            "The color of a key two or more things use, but never at the same "
            + "moment: each works only somewhere the others never do (pointing at a "
            + "chest, pointing at an armor stand), so one press never does both. "
            + "Beside F1, while you pick a key for a setting: a key used, but never "
            + "where that setting works, so free for it.");
        // ColourOf gives this colour to Status.Clash.
        ClashColour = settings.Bind(
            WindowPart,
            "ClashColour",
            DefaultClash,
            "Color: clash",
            77,
            "The color of a key two or more things use at once.");
        // Bound after ClashColour but ordered 76, the last of the Window part. ColourOf uses it
        // for both Status.MaybeClash and Status.Maybe.
        MaybeColour = settings.Bind(
            WindowPart,
            "MaybeColour",
            DefaultMaybe,
            "Color: maybe used",
            76,
            "The color of a key that may be in use: found only in a mod's code "
            + "(see \"Look inside mods' code\"), or a mod's button with no setting "
            + "behind it (often a key of its own window).");

        // Each handler ignores the event arguments and adds one, so only a change of the number
        // means anything, not its value. Turning Letters on and back off moves LookVersion up by
        // two.
        Letters.SettingChanged += (_, _) => LookVersion++;
        Suggest.SettingChanged += (_, _) => LookVersion++;
        ShowWhen.SettingChanged += (_, _) => LookVersion++;
        // The six key colours only. HintsKeyColour and HintsTitleColor are not in this array, so
        // changing them leaves LookVersion as it is.
        foreach (var colour in new[]
                 {
                     FreeColour, ModifierColour, UsedColour, SharedColour, ClashColour,
                     MaybeColour
                 })
        {
            // The lambda does not use the loop variable. It only ticks the shared counter, so
            // every colour has the same effect.
            colour.SettingChanged += (_, _) => LookVersion++;
        }

        // What counts.
        Plain = settings.Bind(
            CountsPart,
            "PlainKeyUnderModifiers",
            PlainRule.Always,
            "A plain key counts as used under any modifier",
            75,
            "Whether a key (or a combination) still counts as used when more "
            + "modifiers are held. Always (the default, safe): the game's own keys "
            + "and many mods' fire whatever else is held, so Alt + Q still auto-runs. "
            + "GameAndLooseReadersOnly: only the game's keys, KeyCode settings, "
            + "console binds and the pack's own keys; other mods' shortcuts are "
            + "taken to refuse extra keys, as BepInEx's own check does. "
            + "Never: every key counts only with exactly its own modifiers.");
        // Copied into Options.Code by ReadOptions. Order numbers for the "What counts" part run
        // from 75 down to 65.
        Code = settings.Bind(
            CountsPart,
            "LookInsideModsCode",
            CodeRule.MaybeUsed,
            "Look inside mods' code",
            74,
            "Some mods read a key in their code with no setting for it. Spare Keys "
            + "reads every mod's code once, when the game starts, off the game's "
            + "main thread (about half a second), and finds most of them. MaybeUsed "
            + "(the default): such keys show in amber, as maybe used, since many "
            + "are only Escape or Enter inside the mod's own window. CountAsUsed: "
            + "they count as used. Off: not read. A mod's buttons with no setting "
            + "behind them (often keys of its own window) stay amber whatever this "
            + "says.");
        // Reaches the core as Options.MenusTypingWindows.
        MenusTypingWindows = settings.Bind(
            CountsPart,
            "MenusTypingWindows",
            false,
            "Keys used only in menus, while typing or with a window open",
            73,
            "On: keys the game or a mod reads only in the main menu, the pause menu "
            + "or the server list, while you type in chat or the console, or with a "
            + "window open (the inventory or a chest, the map, the split window, the "
            + "build menu's search, a mod's own window: StoreStash's sort key, "
            + "Shift-click in the inventory) count as used. Off (the default): they "
            + "don't, since a key for walking about never meets them; turn it on when "
            + "you pick a key for a window.");
        // ReadOptions copies this rule and also passes the live debug-mode state as DebugModeOn.
        // That way the core can apply OnlyWhileDebugModeIsOn without reading the game itself.
        Debug = settings.Bind(
            CountsPart,
            "DebugModeKeys",
            DebugRule.OnlyWhileDebugModeIsOn,
            "Debug-mode keys",
            72,
            "The game's keys for debug mode with cheats (Z fly, B no building cost, K "
            + "kill, L remove drops, and a few more). OnlyWhileDebugModeIsOn (the "
            + "default): they count while it is on. Never, or Always.");
        // Copied into Options.ConsoleBinds.
        ConsoleBinds = settings.Bind(
            CountsPart,
            "ConsoleBinds",
            true,
            "The game's console binds",
            71,
            "On: keys you bound to console commands with the game's \"bind\" command count as used.");
        // Copied into Options.SwitchedOffModules. Off by default, so a switched-off module's keys
        // are left free.
        SwitchedOffModules = settings.Bind(
            CountsPart,
            "SwitchedOffModules",
            false,
            "Keys of the pack's switched-off modules",
            70,
            "On: keys of telsalix's QoL Pack's mods that are switched off (Enabled off) count as used too. Off (the default): a switched-off mod's keys are free.");
        // Copied into Options.Gamepad.
        Gamepad = settings.Bind(
            CountsPart,
            "GamepadButtons",
            false,
            "Gamepad buttons",
            69,
            "On: gamepad buttons the game and mods use are listed too (in the list; the picture is a keyboard and mouse).");
        // Bound as SharedKeys but copied into Options.Shared. The enum's three values choose how a
        // key used in places that are never true at once is classed.
        SharedKeys = settings.Bind(
            CountsPart,
            "SharedKeys",
            SharedRule.ShownAsShared,
            "Keys shared by places never true at once",
            68,
            "A key two things use, each only where the other never works (Left Alt + E "
            + "pointing at a chest for one, pointing at an armor stand for another): one "
            + "press can't do both. ShownAsShared (the default): in its own color, "
            + "listed under Shared Keys, not a clash. ShownAsUsed: simply used. "
            + "CountedAsClashes: red, as a clash. Two things that can both work at the "
            + "same moment are a clash whatever this says: both anywhere, one anywhere "
            + "and one pointing at something, both pointing at the same kind of thing, "
            + "or a tool in hand and a thing pointed at (but not a build tool: the game "
            + "points at nothing while one is in hand).");
        // Bound as UnknownWhen and copied into Options.Unknown. The default, Anywhere, treats an
        // unknown when as meeting everything.
        UnknownWhen = settings.Bind(
            CountsPart,
            "UnknownWhen",
            UnknownRule.Anywhere,
            "A key whose when isn't known counts as",
            67,
            "Spare Keys knows when the game's keys and the pack's work, and the keys of "
            + "some other mods (their when is on hover). Another mod's key it knows no "
            + "when for is taken to work anywhere. Anywhere (the default, safe): it "
            + "clashes with anything else on its key. Maybe: a clash only it could make "
            + "shows in amber, as maybe a clash. Tell it the when in the list below.");
        // Defaults to an empty string, meaning no lines to read. The long description here is the
        // only statement of the line format that appears in this code.
        WhensList = settings.Bind(
            CountsPart,
            "WhensForOtherModsKeys",
            string.Empty,
            "Whens for other mods' keys",
            66,
            "When other mods' keys work, for those Spare Keys doesn't know or knows "
            + "wrongly: lines split by \";\", each \"mod: setting = when\". The mod as F1 names "
            + "it (or its id), the setting as F1 names it (or its key in the settings file). "
            + "The when, in parts split by commas: where (world, walking about (no build or "
            + "radial menu open), build menu, radial menu, inventory, chest open, split "
            + "window, map, menu, typing, window <its name>, anywhere); what's in hand "
            + "(hand the hammer, hand the hoe, hand the cultivator, hand a terrain tool, "
            + "hand a build tool, hand another mod's build tool, hand anything but a build "
            + "tool, while riding, on foot (not riding, no build tool in hand)); what it "
            + "points at (at a chest, at a container (a chest, a cart's or a ship's), at an "
            + "armor stand, at an item stand, at a crafting station, at a smelter (kilns, "
            + "the windmill and the spinning wheel too), at a fire (torches too), at a "
            + "cooking station, at a piece, at anything you can use, at a saddle, at an "
            + "egg, at a wild creature, at nothing; in the inventory, over an item). "
            + "Several of one kind split by \"/\"; another way it works after \"|\"; "
            + "\"unused\" for a setting its mod never reads. A name it doesn't know is "
            + "taken to meet every other. For example: "
            + "\"Some Mod: Toggle key = world, hand the hammer; Some Mod: Copy key = "
            + "world, at a chest/an armor stand | chest open\". A line here wins over what "
            + "Spare Keys knows; one it can't read is named in the log.");
        // Ordered 65, the last of the "What counts" part, with a gap down to 60 where the picking
        // part starts.
        LogClashes = settings.Bind(
            CountsPart,
            "LogClashesAtStart",
            false,
            "Log clashes at start",
            65,
            "On: once the game has started, every clash goes into the log (BepInEx\\LogOutput.log).");

        // The panel beside F1, while a key setting waits for a key.
        F1Panel = settings.Bind(
            PickingPart,
            "PanelInFOne",
            PanelKind.KeyboardPicture,
            "Beside F1 while picking a key",
            60,
            "While a key setting in the configuration manager's window (F1) waits for "
            + "a key, a panel beside the window shows which keys are free. "
            + "KeyboardPicture (the default): the keyboard picture. List: the free keys "
            + "in words. Off: no panel. It only shows: a click on it would be taken as "
            + "the new key, so it takes none. Works with shudnal's configuration manager.");
        // Uses the same PanelKind enum and default as F1Panel. It is ordered 59, right under
        // F1Panel's 60.
        ControlsPanel = settings.Bind(
            PickingPart,
            "PanelInControls",
            PanelKind.KeyboardPicture,
            "Beside the game's Controls while rebinding",
            59,
            "While the game's Settings, Controls tab waits for a key, a panel shows "
            + "which keys are free of the game and every mod (the game's keys fire "
            + "whatever else is held, so only keys free with every modifier are green). "
            + "KeyboardPicture (the default), List, or Off. It only shows: a click "
            + "there would be bound, so it takes none.");

        // Key hints under the status effects, with a tool in hand or while riding.
        HintsLook = settings.Bind(
            HintsPart,
            "KeyHints",
            HintLook.Panel,
            HintsPart,
            58,
            "With a tool in hand (the hammer, the hoe, the cultivator) or while riding, "
            + "the keys telsalix's QoL Pack gives it, as you have them bound, each with "
            + "a few words, and the pack's general keybindings (keys that work anywhere). "
            + "Panel (the default): a panel on the right, under the game's status "
            + "effects. InTheGamesHints: a line in the look of the game's own key hints, "
            + "at the bottom just above them. Both. Off. The game's own hints never "
            + "change.");
        // KeyboardShortcut takes the main key first and then the modifiers, so this default is
        // Slash held with Left Shift. Ordered 57, and HintsHiddenAll, bound much later at 56,
        // shows right under it in F1.
        HintsKey = settings.Bind(
            HintsPart,
            "HintsHideKey",
            new KeyboardShortcut(KeyCode.Slash, KeyCode.LeftShift),
            "Key to hide or show the key hints",
            57,
            "Hides every key hint at once (the panels and the line), and brings them "
            + "back. In the world, the build menu open too; not while typing or with the "
            + "inventory, the map or a menu open; nothing while \"Key hints\" is Off. "
            + "Left Shift + Slash by default (the key left of Right Shift; / on a US "
            + "keyboard): free in the game and the pack. Not set: no key, and the hints "
            + "show again.");
        // The six tool switches, ordered 55 to 50, are what HintsFor returns for each HintTool
        // value.
        HintsHammer = settings.Bind(
            HintsPart,
            "HintsHammer",
            true,
            "Hammer keybindings",
            55,
            "On: the pack's keys for the hammer show while it's in hand.");
        HintsHoe = settings.Bind(
            HintsPart,
            "HintsHoe",
            true,
            "Hoe keybindings",
            54,
            "On: the pack's keys for the hoe show while it's in hand.");
        HintsCultivator = settings.Bind(
            HintsPart,
            "HintsCultivator",
            true,
            "Cultivator keybindings",
            53,
            "On: the pack's keys for the cultivator show while it's in hand.");
        HintsServingTray = settings.Bind(
            HintsPart,
            "HintsServingTray",
            true,
            "Serving tray keybindings",
            52,
            "On: the pack's keys for the serving tray show while it's in hand.");
        HintsOtherBuildTools = settings.Bind(
            HintsPart,
            "HintsOtherBuildTools",
            true,
            "Build tool keybindings",
            51,
            "On: the pack's keys that work with any build tool show while another mod's build tool is in hand.");
        // Riding is handled like a tool. HintsFor returns this entry's value for HintTool.Riding.
        HintsRiding = settings.Bind(
            HintsPart,
            "HintsRiding",
            true,
            "Riding keybindings",
            50,
            "On: the pack's keys for riding a tame show while you ride.");
        HintsTitle = settings.Bind(
            HintsPart,
            "HintsPanelTitle",
            true,
            "Panel title",
            49,
            "On: each panel names what it's for at its top (\"Hammer keybindings\", \"General keybindings\"). Off: only the keys.");
        // {0} and {1} are composite-format places. With the default, the Hammer panel reads
        // "Hammer keybindings". The description says an empty value means the default, but nothing
        // here enforces that.
        HintsTitleWords = settings.Bind(
            HintsPart,
            "HintsTitleWords",
            "{0} keybindings",
            "Panel title words",
            48,
            "The words of a tool's panel title. {0} is the tool's name as it starts a title (Hammer, Hoe, "
            + "Cultivator, Serving tray, Build tool, Riding), {1} the same in small letters: \"{0} keybindings\" "
            + "(the default) reads \"Hammer keybindings\", \"Additional {1} keybindings\" reads "
            + "\"Additional hammer keybindings\". Empty: the default.");
        // Shares DefaultHintKey with HintsKeyColour, so the title and the key names start out in
        // the same orange.
        HintsTitleColor = settings.Bind(
            HintsPart,
            "HintsTitleColor",
            DefaultHintKey,
            "Key hints: title color",
            47,
            "The color of each panel's title and of the general keybindings' heading "
            + "(out of the box the game's orange), and of the line across a panel's top.");
        // Its default can be overwritten further down: if the old HintsAnywhere entry was off,
        // Bind sets this entry to Off once.
        HintsGeneral = settings.Bind(
            HintsPart,
            "HintsGeneralKeys",
            HintGeneral.UnderTheToolsKeys,
            "General keybindings",
            46,
            "The pack's keys that work anywhere in the world whatever is in hand (Hoarstone's outlines, Outfitter's "
            + "window, StoreStash's quick stacks, the key map and the like). UnderTheToolsKeys (the default): under "
            + "a tool's own keys, after their own heading, while a tool is in hand. OwnPanel: a panel of their own, "
            + "under the tool's (or under the status effects with nothing in hand), shown also with no tool in hand; "
            + "in the line's look, a line of their own. Off: not shown.");
        // A plain string with a non-empty default. The description says an empty value reads as
        // that default.
        HintsGeneralTitle = settings.Bind(
            HintsPart,
            "HintsGeneralTitle",
            "General keybindings",
            "General keybindings' title",
            45,
            "What the general keybindings' heading (under a tool's keys) and their own panel's title say. "
            + "Empty: the default, \"General keybindings\".");
        // Left Alt plus Slash by default. Ordered 44, so HintsHiddenGeneral at 43 follows it in
        // F1.
        HintsGeneralKey = settings.Bind(
            HintsPart,
            "HintsGeneralHideKey",
            new KeyboardShortcut(KeyCode.Slash, KeyCode.LeftAlt),
            "Key to hide or show the general keybindings",
            44,
            "Hides the general keybindings, wherever they show, and brings them back. "
            + "In the world, the build menu open too; not while typing or with the "
            + "inventory, the map or a menu open; nothing while \"Key hints\" or "
            + "\"General keybindings\" is Off. Left Alt + Slash by default (the key "
            + "left of Right Shift; / on a US keyboard): free in the game and the pack. "
            + "Not set: no key, and they show again.");
        // Ordered 42, under HintsHiddenGeneral. GeneralKeysDrawer.Draw takes over how F1 draws it,
        // while the stored value stays a ";"-split string.
        HintsGeneralLeftOut = settings.Bind(
            HintsPart,
            "HintsGeneralLeftOut",
            string.Empty,
            "General keybindings left out",
            42,
            "General keybindings that never show, split by \";\": a mod's name for all of its (\"Hoarstone\"), or \"mod: key\" for one, "
            + "the key by its name in F1 or its key in the settings file (\"StoreStash: Personal quick stack key\"). "
            + "Empty (the default): all of them. With shudnal's configuration manager, a box for each general key shows here to tick instead.",
            drawer: GeneralKeysDrawer.Draw);
        // Clamped to 0 to 40. With 12 general keys and the default 8, the description puts 8 in
        // the list and the rest in one "and 4 more" line. 0 lists all 12.
        HintsAnywhereMost = settings.Bind(
            HintsPart,
            "HintsAnywhereMost",
            8,
            "General keybindings, at most",
            41,
            "How many of the general keybindings are listed; the rest are counted in one line, \"and 3 more\" (the "
            + "line in the game's hints' look leaves them out). 0: all of them.",
            new AcceptableValueRange<int>(0, 40));
        // Bind reads this once, further down, before hooking any handler. Turning it off later
        // clears nothing until the next time Bind runs.
        HintsRemember = settings.Bind(
            HintsPart,
            "HintsKeysRemembered",
            true,
            "What the keys hide stays hidden",
            40,
            "On: what \"Key to hide or show the key hints\" and \"... the general "
            + "keybindings\" hid stays hidden after the game restarts, until the key shows "
            + "it again. Off: everything shows again at each start.");
        HintsKeysSay = settings.Bind(
            HintsPart,
            "HintsKeysSay",
            true,
            "Say what the keys did",
            39,
            "On: a short line at the top left says what the two keys above hid or showed, and with which key it comes back. Off: no line.");
        HintsSize = settings.Bind(
            HintsPart,
            "HintsPanelSize",
            HintSize.Medium,
            "Panel size",
            38,
            "How big the panels are drawn, over the game's own GUI scale: Small, "
            + "Medium (the default) or Large.");
        // Clamped to 0 to 300 GUI pixels. A file value of 500 reads back as 300.
        HintsGap = settings.Bind(
            HintsPart,
            "HintsGap",
            24f,
            "Gap under the status effects",
            37,
            "How far below the game's status effects the panel starts, in the game's GUI pixels. It follows them down as effects come and up as they go.",
            new AcceptableValueRange<float>(0f, 300f));
        // Clamped to 0 to 200. Used only when the general keybindings have their own panel.
        HintsPanelsGap = settings.Bind(
            HintsPart,
            "HintsPanelsGap",
            12f,
            "Gap between the panels",
            36,
            "With the general keybindings in a panel of their own: how far below the tool's panel it starts, in the game's GUI pixels.",
            new AcceptableValueRange<float>(0f, 200f));
        // Clamped to 3 to 40. With the default 16 and 20 keys, the description gives 16 in the
        // first column and 4 in a second.
        HintsLines = settings.Bind(
            HintsPart,
            "HintsLinesBeforeFold",
            16,
            "Lines before it folds",
            35,
            "How many keys a panel lists one under another before it goes on in a second column beside the first.",
            new AcceptableValueRange<int>(3, 40));
        // 0 to 1, where 0 leaves only the text on screen.
        HintsOpacity = settings.Bind(
            HintsPart,
            "HintsOpacity",
            0.6f,
            "Panel background opacity",
            34,
            "How solid the panels' dark background is: 0 none (the text alone), 1 solid.",
            new AcceptableValueRange<float>(0f, 1f));
        HintsModNames = settings.Bind(
            HintsPart,
            "HintsModNames",
            false,
            "Name each key's mod",
            33,
            "On: each key says which of the pack's mods it belongs to (\"Terraformer\"), in the panels and in the line at the bottom.");
        HintsGamepad = settings.Bind(
            HintsPart,
            "HintsGamepad",
            HintGamepad.GamepadButtonsOnly,
            "With a gamepad",
            32,
            "While you play with a gamepad. GamepadButtonsOnly (the default): only "
            + "the pack's keys bound to a gamepad's buttons show (none are, out of the "
            + "box, so nothing shows). Hide: nothing shows. AllKeys: the keyboard's "
            + "keys too.");
        // Affects only the line in the game's hints' look, never the panel.
        HintsFollowGame = settings.Bind(
            HintsPart,
            "HintsFollowGamesHints",
            true,
            "The line hides with the game's key hints off",
            31,
            "On: the line in the look of the game's own key hints shows only while the game's own key hints are on (its Settings, \"Key hints\"). With \"Key hints\" at InTheGamesHints nothing shows then; at Both the panel still does; at Panel this changes nothing. Off: the line shows whatever the game's setting says.");
        HintsGlide = settings.Bind(
            HintsPart,
            "HintsPanelGlides",
            true,
            "Panel glides",
            30,
            "On: the panels glide to their new place as status effects come and go. Off: they move there at once.");
        // On by default. Only the build menu and the radial menu are named here as menus that hide
        // keys.
        HintsByScreen = settings.Bind(
            HintsPart,
            "HintsOnlyWhatWorksNow",
            true,
            "Only keys that work with the menu that's up",
            29,
            "On: a key that doesn't work while the build menu or the radial menu is open hides while it's open. Off: the keys show whatever is open.");
        // Clamped to 0 to 200 GUI pixels.
        HintsLineGap = settings.Bind(
            HintsPart,
            "HintsLineGap",
            6f,
            "Gap above the game's hints",
            28,
            "How far above the game's own key hints the line in their look sits, in the game's GUI pixels.",
            new AcceptableValueRange<float>(0f, 200f));
        // A share of the screen width, clamped to 0.3 to 1. The line wraps upward once it would
        // pass that share.
        HintsLineWidth = settings.Bind(
            HintsPart,
            "HintsLineWidth",
            0.9f,
            "The line's widest, of the screen",
            27,
            "How wide the line in the look of the game's own key hints may grow before it goes on in another line above, as a share of the screen's width.",
            new AcceptableValueRange<float>(0.3f, 1f));
        // Clamped to 120 to 800. Longer words are drawn smaller instead of being cut off.
        HintsWordsWidth = settings.Bind(
            HintsPart,
            "HintsWordsWidth",
            340f,
            "Words' widest in the panel",
            26,
            "How wide a key's words may be in a panel, in the game's GUI pixels; longer words are drawn smaller to fit.",
            new AcceptableValueRange<float>(120f, 800f));
        // The same default as HintsTitleColor. It is not in the LookVersion colour list above.
        HintsKeyColour = settings.Bind(
            HintsPart,
            "HintsKeyColour",
            DefaultHintKey,
            "Key hints: key color",
            25,
            "The color of the keys' names in the panels (the words keep the game's text color).");
        // Ordered 23. The hidden HintsAnywhere entry takes 24, between this one and
        // HintsKeyColour's 25.
        HintsKeyLook = settings.Bind(
            HintsPart,
            "HintsKeyLook",
            HintKeyLook.KeyPictures,
            "Panel keys drawn as",
            23,
            "How the panels draw each key. KeyPictures (the default): every key of the keyboard as a key in the "
            + "look of the game's own key hints, Shift, Ctrl and Alt too, with an R inside for a right-hand Shift, "
            + "Ctrl or Alt (the left ones carry no mark); mouse buttons in words beside them. Words: the keys' names "
            + "written out (\"Alt + E\", \"R Ctrl + Z\"). The line in the game's hints' look always draws its keys "
            + "as the game's own.");
        // Clamped to 0 to 16. The same room applies on every side of a key's name.
        HintsKeyRoom = settings.Bind(
            HintsPart,
            "HintsKeyRoom",
            5f,
            "Room around a key's name",
            22,
            "The empty space between a key's name and the edge of its key, the same on every side, in the game's GUI pixels: in the panels' key pictures (they grow to hold it) and either side of the name in the line in the game's hints' look.",
            new AcceptableValueRange<float>(0f, 16f));

        // The old setting for the keys that work anywhere: hidden, and read once as
        // the game starts; off there starts "General keybindings" Off.
        HintsAnywhere = settings.Bind(
            HintsPart,
            "HintsAnywhereKeys",
            true,
            "Also the keys that work anywhere (old)",
            24,
            "Replaced by \"General keybindings\" (OwnPanel or Off there); read once, as the game starts.");
        // The entry still lives in the settings file and is read below. It only stops being shown
        // in the configuration manager.
        Hide(HintsAnywhere);

        // A false value means the old setting had been turned off, so its meaning is carried over
        // to HintsGeneral.
        if (!HintsAnywhere.Value)
        {
            // HintsGeneral's SettingChanged handler is only attached further down, so this write
            // calls no Unhide. Attached earlier, that Unhide could reach HintsHiddenAll, which is
            // still null at this point.
            HintsGeneral.Value = HintGeneral.Off;
            // Writing true back makes the migration run once. On every later start this branch is
            // skipped, so the user's own HintsGeneral choice is kept.
            HintsAnywhere.Value = true;
            // The log may be null at this point, and the null-conditional call then skips the
            // message instead of throwing.
            Module.Log?.LogInfo(
                "\"Also the keys that work anywhere\" was off: \"General keybindings\" starts Off, as you had it.");
        }

        // Bound after the migration but ordered 56, so F1 shows it right under HintsKey.
        HintsHiddenAll = settings.Bind(
            HintsPart,
            "HintsHiddenByKey",
            false,
            "Key hints hidden by their key",
            56,
            "On while \"Key to hide or show the key hints\" has hidden them: switch it off to show them again. Changing \"Key hints\", or setting the key to nothing, shows them again too.");
        HintsHiddenGeneral = settings.Bind(
            HintsPart,
            "HintsGeneralHiddenByKey",
            false,
            "General keybindings hidden by their key",
            43,
            "On while \"Key to hide or show the general keybindings\" has hidden them: switch it off to show them again. Changing \"General keybindings\" or \"General keybindings left out\", or setting the key to nothing, shows them again too.");

        // Not remembered: what the keys hid shows again at each start.
        if (!HintsRemember.Value)
        {
            // Runs before any handler below is attached. With HintsRemember on, the saved flags
            // stand and hints hidden before a restart stay hidden.
            HintsHiddenAll.Value = false;
            // The general keybindings' stored flag is cleared the same way.
            HintsHiddenGeneral.Value = false;
        }

        // Changing what the keys hide, or the keys themselves, shows it again.
        HintsLook.SettingChanged += (_, _) => Unhide(HintsLook);
        // When HintsKey is changed to no key, Unhide sees MainKey None and passes nothing as true
        // to Hints.Unhides.
        HintsKey.SettingChanged += (_, _) => Unhide(HintsKey);
        // Any change to HintsGeneral, including from F1, goes through Unhide with atStart false,
        // so Hints.Unhides decides which flags to clear.
        HintsGeneral.SettingChanged += (_, _) => Unhide(HintsGeneral);
        // A change to the left-out list also goes through Unhide. Its value is a string, so
        // nothing is always false for it.
        HintsGeneralLeftOut.SettingChanged += (_, _) => Unhide(HintsGeneralLeftOut);
        // Like HintsKey, clearing this key to no key reaches Hints.Unhides with nothing true.
        HintsGeneralKey.SettingChanged += (_, _) => Unhide(HintsGeneralKey);

        // A hide key set to nothing shows what it hid.
        Unhide(HintsKey, atStart: true);
        // At start, only a key saved as no key acts. If HintsGeneralKey is saved empty while
        // HintsHiddenGeneral is true, Unhide passes nothing as true, and the flag is cleared when
        // Hints.Unhides reports theKeys. Without this, the general keys could stay hidden with no
        // key left to bring them back.
        Unhide(HintsGeneralKey, atStart: true);
    }

    /// <summary>Shows again what the keys hid, after a key hint setting changed.</summary>
    private static void Unhide(ConfigEntryBase entry, bool atStart = false)
    {
        // Only a KeyboardShortcut entry can count as set to nothing. For HintsLook, HintsGeneral
        // and HintsGeneralLeftOut the pattern fails and nothing is false. A shortcut whose main
        // key is KeyCode.None counts as nothing even if modifiers are stored.
        var nothing = entry.BoxedValue is KeyboardShortcut value
                      && value.MainKey == KeyCode.None;

        // At the start, only a key set to nothing shows again what it hid.
        if (atStart && !nothing)
        {
            // A call at start with a key that is set returns without asking Hints, so the stored
            // flags keep what was saved.
            return;
        }

        // Passes the entry's key in the settings file, such as "HintsHideKey" or "KeyHints", along
        // with the nothing flag. The two out values tell which of the two stored hidden flags this
        // change should clear.
        Hints.Unhides(entry.Definition.Key, nothing, out var all, out var theKeys);

        // The flag is only written when it is on, so a change that finds it already off writes
        // nothing.
        if (all && HintsHiddenAll.Value)
        {
            // Clearing the flag brings back all the hints that the hide key had hidden.
            HintsHiddenAll.Value = false;
        }

        if (theKeys && HintsHiddenGeneral.Value)
        {
            // Clears only the general keybindings' flag. HintsHiddenAll is left as it is.
            HintsHiddenGeneral.Value = false;
        }
    }

    /// <summary>Hides a setting from the configuration manager.</summary>
    private static void Hide(ConfigEntryBase entry)
    {
        // ModuleSettings.HintsOf can return null for an entry. Hide then does nothing, and the
        // setting stays visible.
        var hints = ModuleSettings.HintsOf(entry);
        if (hints != null)
        {
            // Browsable false hides the entry in the configuration manager's window, while BepInEx
            // still saves its value to the settings file.
            hints.Browsable = false;
        }
    }

    /// <summary>The hint setting for the tool in hand (or on a mount).</summary>
    internal static bool HintsFor(HintTool tool) =>
        tool switch
        {
            HintTool.Hammer => HintsHammer.Value,
            HintTool.Hoe => HintsHoe.Value,
            HintTool.Cultivator => HintsCultivator.Value,
            HintTool.ServingTray => HintsServingTray.Value,
            HintTool.OtherBuildTool => HintsOtherBuildTools.Value,
            HintTool.Riding => HintsRiding.Value,
            _ => false
        };
}
