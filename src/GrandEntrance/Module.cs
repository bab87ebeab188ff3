using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrareVex;
using DrareVex.Catalogue;
using DrareVex.Kit;
using DrareVex.ListPicker;
using UnityEngine;

namespace GrandEntrance;

/// <summary>
/// The module: a key that opens and closes, where it's pressed, a kind of door together.
/// </summary>
internal sealed class Module : QoLModule
{
    internal const string Guid = "obtetia.grandentrance";
    internal const string Name = "Grand Entrance";
    internal const string Version = "0.1.0";

    /// <summary>
    /// The one module object, for the logging and run-state the static code reaches back to the host for.
    /// </summary>
    private static Module current;

    /// <summary>
    /// The last module made is the one the static code reaches; the static members assume one
    /// exists.
    /// </summary>
    internal Module() { current = this; }

    /// <summary>
    /// The module's id, also its settings section.
    /// </summary>
    internal override string Id { get { return "GrandEntrance"; } }

    /// <summary>
    /// How the module is written for the player and in the log.
    /// </summary>
    internal override string DisplayName { get { return Name; } }

    /// <summary>
    /// Read by the host for the module's version.
    /// </summary>
    internal override string ModuleVersion { get { return Module.Version; } }

    /// <summary>
    /// Read by the host as the module's own plugin id.
    /// </summary>
    internal override string SingleGuid { get { return Guid; } }

    /// <summary>
    /// The description of the module's On/Off setting.
    /// </summary>
    internal override string EnabledDescription
    {
        get { return "Turns the mod on or off. Off: the key opens or closes only the door you point at, as the game's own E does. On brings it back."; }
    }

    /// <summary>
    /// The host's log, for the static code below the class.
    /// </summary>
    internal static ManualLogSource Log { get { return current?.Host?.Log; } }

    /// <summary>
    /// Whether the module is on, for the static code below the class.
    /// </summary>
    internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

    /// <summary>
    /// The host's guard, for the static code below the class.
    /// </summary>
    internal static void Guard(string task, Action work) { current.Host.Guard(task, work); }

    /// <summary>
    /// What the late update is doing, as the host names it.
    /// </summary>
    internal override string LateUpdateTask => "opening doors for a key the game's E doesn't share";

    internal override void BindSettings(ModuleSettings settings)
    {
        Settings.Bind(settings);
    }

    /// <summary>
    /// The game methods the module needs, and the list picker's.
    /// </summary>
    internal override void Resolve(List<string> missing, List<string> missingOptional)
    {
        Doors.Resolve(missing, missingOptional);
        Lists.Resolve(missingOptional);
    }

    /// <summary>
    /// Watches the key after the game has handled its own input for the frame.
    /// </summary>
    internal override void LateUpdate()
    {
        Doors.LateUpdate();
    }

    /// <summary>
    /// What is forgotten when the module stops or a session ends.
    /// </summary>
    internal override IEnumerable<Action> UndoSteps
    {
        get { return new Action[] { Doors.Forget }; }
    }
}

/// <summary>
/// The module's settings, and the door list's place in the list picker.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// The doors most homes have, what the list starts with.
    /// </summary>
    internal const string DefaultDoors = "darkwood_gate";

    /// <summary>
    /// The key as it reads on the page, for the warning when the game can't read it.
    /// </summary>
    private static string keyText;

    /// <summary>
    /// Set once the bound key was found unreadable by the game, so the warning is written once rather than on every press.
    /// </summary>
    private static bool keyUnreadable;

    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> Key { get; private set; }
    internal static ConfigEntry<string> Doors { get; private set; }
    internal static ConfigEntry<float> Radius { get; private set; }
    internal static ConfigEntry<bool> SameStateOnly { get; private set; }

    /// <summary>
    /// Binds the module's settings and attaches the door list to the list picker.
    /// </summary>
    internal static void Bind(ModuleSettings settings)
    {
        // The module's On/Off setting, bound by the kit.
        Enabled = settings.Enabled;

        // Left Shift plus E, so the game's own E still opens only the door pointed at and Shift
        // adds the rest.
        Key = settings.Bind("General", nameof(Key),
            new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift),
            "Key to open or close the doors nearby too",
            60,
            "Pointing at a door of a kind in \"Which doors open together\", this key opens or closes it and every door of that kind near it, each as the game's own E would. Left Shift + E by default: the game's E still opens the door you point at, and Shift adds the doors beside it. A key whose main key isn't the game's E works too. Cleared: nothing but the game's own E.");
        // Rereads the key on every change, so KeyPressed never parses the shortcut per frame.
        Key.SettingChanged += delegate { KeyChanged(); };
        KeyChanged();

        Doors = settings.Bind("General", nameof(Doors), DefaultDoors,
            "Which doors open together",
            59,
            "The kinds of door the key opens and closes together, by their prefab names, separated by commas (darkwood_gate, wood_gate, iron_grate). Only doors of the same kind as the one you point at go with it. A door that needs a key, or can't be closed again, is never moved by this mod. Empty: no door.");

        // Limited to 0.5..20 m; with gates 2 m apart the default 4 m reaches two either side.
        Radius = settings.Bind("General", nameof(Radius), 4f,
            "Doors within (m)",
            58,
            "How far from the door you point at the other doors of its kind may be, measured between the doors. Gates side by side stand 2 m apart, so 4 m reaches two gates either side of it in a row.",
            new AcceptableValueRange<float>(0.5f, 20f));

        SameStateOnly = settings.Bind("General", nameof(SameStateOnly), true,
            "Only doors in the same state",
            57,
            "On: only the doors that are as the one you point at was go with it (it opens: the closed ones open; it closes: the open ones close), and the others stay as they are. Off: every door near it of its kind opens if it was closed and closes if it was open.");

        PickerSettings.Bind(settings);

        // Inside the lambda below the name Doors would be the property, so the lambda uses
        // GrandEntrance.Doors for the class.
        Lists.Attach(Doors, new ListSpec
        {
            Module = Module.Name,
            Kinds = new[] { ThingKind.Pieces },
            Format = new ListFormat
            {
                Separators = DoorRules.Separators,
                WhitespaceSeparates = true,
                Joiner = DoorRules.Separators[0] + " ",
            },
            Holds = delegate(Thing thing) { return GrandEntrance.Doors.CanGroup(thing.Prefab); },
            Says = "The kinds of door that open and close together with the key.",
            EmptyMeans = "no door",
            OpensOn = new Selection(Pick.Category, "Doors and Windows"),
            Warn = delegate(string text) { Module.Log?.LogWarning(text); },
        });
    }

    /// <summary>
    /// The bound key as a main key and a set of modifiers, read once per change rather than on every press.
    /// </summary>
    private static void KeyChanged()
    {
        var shortcut = Key.Value;
        keyMain = shortcut.MainKey;
        keyModifiers = shortcut.Modifiers.ToArray();
        // Text for a cleared key is null; the warning never fires then, since KeyPressed returns
        // early.
        keyText = keyMain == KeyCode.None
            ? null
            : string.Join(" + ", keyModifiers.Concat(new[] { keyMain }).Select(Spaced));
        // A new key gets its own chance at being read and warned about.
        keyUnreadable = false;
    }

    private static KeyCode keyMain = KeyCode.None;
    private static KeyCode[] keyModifiers = Array.Empty<KeyCode>();

    /// <summary>
    /// The bound key, whenever its main key goes down with every modifier held. A key the game's input doesn't know throws; it is then warned about once and does nothing.
    /// </summary>
    internal static bool KeyPressed()
    {
        // A cleared or unreadable key never counts as pressed.
        if (keyMain == KeyCode.None || keyUnreadable)
            return false;
        try
        {
            if (!ZInput.GetKeyDown(keyMain))
                return false;
            // Extra modifiers held beyond those bound don't stop the key.
            foreach (var modifier in keyModifiers)
            {
                if (!ZInput.GetKey(modifier))
                    return false;
            }
            return true;
        }
        catch (Exception)
        {
            // Marked before warning, so the warning is written once until the key changes.
            keyUnreadable = true;
            Module.Log?.LogWarning(
                "The key \"" + keyText + "\" in Grand Entrance's settings can't be read by the game (it isn't in the game's own key map), so it does nothing. Pick another one.");
            return false;
        }
    }

    /// <summary>
    /// "LeftShift" reads as "Left Shift", "Alpha1" as "1", "E" stays "E".
    /// </summary>
    private static string Spaced(KeyCode code)
    {
        var name = code.ToString();
        // Only a single digit after Alpha is cut: "Alpha1" gives "1".
        if (name.StartsWith("Alpha") && name.Length == 6)
            return name.Substring(5);

        var spaced = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            // A space goes only before a capital after a non-capital, so "LeftShift" reads "Left
            // Shift" and "F12" stays whole.
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                spaced.Append(' ');
            spaced.Append(name[i]);
        }
        return spaced.ToString();
    }

    /// <summary>
    /// Whether the game would act on a key press right now at all: a living character in the world, not in a cutscene or teleporting, and none of chat, the console, a text prompt, a menu, the text viewer, the map, the inventory, a store, free fly, the barber, the build menu's search field or the radial menu holding the keys.
    /// </summary>
    internal static bool TakesKeys()
    {
        // Every check runs from the local player outward; none of these states lets a key press go
        // to the world.
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting())
            return false;
        if (Chat.instance != null && Chat.instance.HasFocus())
            return false;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            return false;
        if (TextViewer.instance != null && TextViewer.instance.IsVisible())
            return false;
        if (Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible())
            return false;
        if (GameCamera.InFreeFly() || PlayerCustomizaton.IsBarberGuiVisible() || SearchFieldFocused())
            return false;
        return !Hud.InRadial();
    }

    /// <summary>
    /// Whether the build menu's search field holds the keyboard.
    /// </summary>
    private static bool SearchFieldFocused()
    {
        var hud = Hud.instance;
        return hud != null && hud.m_buildUi != null && hud.m_buildUi.SearchFieldFocused;
    }
}
