using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Terraformer;
// The keys that change the tool with the mouse wheel: which of them a wheel turn has taken, and the
// crouch that Left Ctrl would otherwise toggle while one of them is held.
internal static class WheelKeys
{
    // The two reads looked up at start: Player.m_crouchToggled, and the input layer's key-to-path
    // conversion - each only an enhancement, the rest still working with it missing.
    private static AccessTools.FieldRef<Player, bool> crouchOf;
    /// <summary>
    /// Null when the game doesn't have the method; GameButtonWaits then always answers false.
    /// </summary>
    private static Func<KeyCode, bool, string> pathOf;

    // Sets both up; each that can't is added to the missing list.
    internal static void Resolve(List<string> missingOptional)
    {
        crouchOf = null;
        try
        {
            FieldInfo crouch = AccessTools.Field(typeof(Player), "m_crouchToggled");
            if (crouch != null && crouch.FieldType == typeof(bool))
            {
                crouchOf = AccessTools.FieldRefAccess<Player, bool>(crouch);
            }
        }
        catch (Exception)
        {
            crouchOf = null;
        }

        // Both reads are optional: a missing one is reported and its feature turns off, the rest
        // carry on.
        if (crouchOf == null)
        {
            missingOptional.Add("Player.m_crouchToggled (pressing Left Ctrl for a Terraformer key toggles crouch, as in the game)");
        }

        pathOf = null;
        try
        {
            MethodInfo pathFor = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) });
            if (pathFor != null && pathFor.IsStatic && pathFor.ReturnType == typeof(string))
            {
                pathOf = (Func<KeyCode, bool, string>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool, string>), pathFor);
            }
        }
        catch (Exception)
        {
            pathOf = null;
        }

        if (pathOf == null)
        {
            missingOptional.Add("ZInput.KeyCodeToPath (with a square tool, the width key's Left Shift also picks the game's own \"where you point\" height while it resizes)");
        }
    }

    private static bool Read(KeyCode key)
    {
        try
        {
            return ZInput.GetKey(key, false);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A key the input layer can't read counts as up.
            return false;
        }
    }

    // Whether a key held now is still taken by a wheel turn, when the setting asks keys to wait after the wheel.
    internal static bool Waits(ConfigEntry<KeyboardShortcut> entry)
    {
        if (entry == null || Settings.KeyWaitsAfterWheel == null || !Settings.KeyWaitsAfterWheel.Value)
        {
            return false;
        }

        KeyboardShortcut shortcut = entry.Value;
        return Taken.HoldsAny(shortcut.MainKey, shortcut.Modifiers);
    }

    // Whether a key is taken by a wheel turn now - `Waits` without asking the setting.
    internal static bool TakenNow(ConfigEntry<KeyboardShortcut> entry)
    {
        if (entry == null)
        {
            return false;
        }

        KeyboardShortcut shortcut = entry.Value;
        return Taken.HoldsAny(shortcut.MainKey, shortcut.Modifiers);
    }

    // Whether an entry's keys are held for a click: held, and not still waiting after a wheel turn.
    internal static bool HeldForClick(ConfigEntry<KeyboardShortcut> entry)
    {
        return Settings.Held(entry) && !Waits(entry);
    }

    // Whether a game button, looked up by name ("Jump", "AttackOrConfirm", ...), is bound to a key that is
    // still taken by a wheel turn; keys and the button are compared by their input paths.
    internal static bool GameButtonWaits(string button)
    {
        // A path match needs the converter, at least one taken key and the setting on; otherwise
        // game buttons never wait.
        if (pathOf == null || !Taken.Any || Settings.KeyWaitsAfterWheel == null || !Settings.KeyWaitsAfterWheel.Value)
        {
            return false;
        }

        string path;
        try
        {
            path = ZInput.instance?.GetButtonDef(button)?.GetActionPath(true);
        }
        catch (Exception)
        {
            return false;
        }

        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // A copy is walked because checking whether a key is still held may change the taken set.
        foreach (KeyCode key in new List<KeyCode>(Taken.Keys))
        {
            if (Taken.Holds(key) && string.Equals(PathOf(key), path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string PathOf(KeyCode key)
    {
        // Each key's path is looked up once and cached, a failure included, so a failing
        // conversion is not retried every frame.
        if (!Paths.TryGetValue(key, out string path))
        {
            try
            {
                path = pathOf(key, false);
            }
            catch (Exception)
            {
                path = null;
            }

            Paths[key] = path;
        }

        return path;
    }

    // Called on each wheel turn: marks the keys the turn used as taken, then puts the player's crouch back.
    internal static void WheelTurned(Player player, bool radius, bool sharpness, bool width)
    {
        if (radius)
        {
            Take(Settings.RadiusKey);
        }

        if (sharpness)
        {
            Take(Settings.SharpnessKey);
        }

        if (width)
        {
            Take(SlopeTool.WidthKey);
        }

        // The paint-only key is told separately when a wheel turn took it.
        if (TakenNow(PaintOnly.Key))
        {
            PaintOnly.WheelTook();
        }

        // Crouch goes back after the keys are taken, since Left Ctrl as a modifier would otherwise
        // have toggled it.
        PutCrouchBack(player);
    }

    private static void Take(ConfigEntry<KeyboardShortcut> entry)
    {
        if (entry != null)
        {
            Taken.Take(entry.Value.MainKey, entry.Value.Modifiers);
        }
    }

    internal static void PutCrouchBack(Player player)
    {
        if (player == null || crouchOf == null)
        {
            return;
        }

        Crouch.PutBack(KeysHeld(), player.InPlaceMode(), Time.time,
            () => crouchOf(player), value => crouchOf(player) = value);
    }

    // Runs once per frame: lets go of released keys and watches the crouch while the module is on.
    internal static void Tick(Player player)
    {
        // With the module off every taken key and the crouch watch are dropped, so nothing carries
        // over when it is switched back on.
        if (!Module.IsOn)
        {
            Forget();
            return;
        }

        Taken.LetGo();
        if (player == null || crouchOf == null)
        {
            Crouch.Forget();
            return;
        }

        Crouch.Watch(KeysHeld(), player.InPlaceMode(), Time.time,
            () => crouchOf(player), value => crouchOf(player) = value);
    }

    // Drops all taken keys and the watched crouch.
    internal static void Forget()
    {
        Taken.Clear();
        Crouch.Forget();
    }

    // Whether any of the keys one of these actions is bound to is still held, with or without its main key.
    private static bool KeysHeld()
    {
        // The undo and reset keys count only through their modifiers, since their main keys don't
        // share the wheel.
        return AnyHeld(Settings.RadiusKey, true) || AnyHeld(Settings.SharpnessKey, true)
            || AnyHeld(SlopeTool.WidthKey, true) || AnyHeld(Settings.UndoKey, false) || AnyHeld(Settings.ResetKey, false);
    }

    private static bool AnyHeld(ConfigEntry<KeyboardShortcut> entry, bool withMain)
    {
        if (entry == null)
        {
            return false;
        }

        KeyboardShortcut shortcut = entry.Value;
        if (withMain && shortcut.MainKey != KeyCode.None && Read(shortcut.MainKey))
        {
            return true;
        }

        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (modifier != KeyCode.None && Read(modifier))
            {
                return true;
            }
        }

        return false;
    }

    internal static readonly TakenKeys Taken = new(Read);
    private static readonly CrouchKeeper Crouch = new();
    private static readonly Dictionary<KeyCode, string> Paths = new();
}
