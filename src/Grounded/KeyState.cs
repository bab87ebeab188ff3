using System;
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Grounded;

/// <summary>
/// Whether rugs are laid on the floor, read live, so a changed setting counts at once.
///
/// The key works one of three ways: Hold keeps the module working while the key is down,
/// Toggle switches it on with one tap and off with the next, and Always ignores the key.
/// </summary>
internal static class KeyState
{
    /// <summary>The state itself; only toggling writes it, the other modes look at the key.</summary>
    private static bool toggledOn;
    /// <summary>Whether the press that is waiting for its matching release is a real tap.</summary>
    private static bool armed;
    /// <summary>Counts changes of <see cref="Settings.Key"/>, so the key is read only when it changes.</summary>
    private static int keyVersion;

    /// <summary>
    /// Starts unequal to the version counter, so the first read takes the main key and modifiers.
    /// </summary>
    private static int cachedVersion = -1;
    private static KeyCode mainKey;
    private static KeyCode[] modifiers = new KeyCode[0];

    internal static bool Active
    {
        get
        {
            var mode = Settings.HowKeyWorks.Value;
            if (mode == KeyMode.Always) return true;
            var key = CurrentKey();
            var set = mainKey != KeyCode.None;
            // Only Hold looks at the key here; Toggle uses the state that Update flips, so the
            // key's down state is read only when needed.
            var held = mode == KeyMode.Hold && set && safeKey.Read(key, keyVersion, HeldRead);
            return KeyRules.IsActive(mode, set, held, toggledOn);
        }
    }

    /// <summary>Called when the key in the settings is changed, so the key is read and checked again.</summary>
    internal static void KeyChanged()
    {
        keyVersion++;
    }

    /// <summary>
    /// Reads the key for this frame and, in the Toggle way, announces a flip on the screen.
    /// </summary>
    internal static void Update()
    {
        var mode = Settings.HowKeyWorks.Value;
        var key = CurrentKey();
        var set = mainKey != KeyCode.None;
        var pressed = false;
        var released = false;
        var building = false;
        var typing = false;
        var focused = false;
        var interrupted = false;
        if (mode == KeyMode.Toggle && set)
        {
            // Only the Toggle way needs the key events, the other two read the key when asked.
            pressed = safeKey.Read(key, keyVersion, PressedRead);
            released = safeKey.Read(key, keyVersion, ReleasedRead);
            var player = Player.m_localPlayer;
            building = player != null && player.InPlaceMode();
            typing = Typing();
            focused = Application.isFocused;
            // Only sampled while a press is armed.
            interrupted = armed && !pressed && OtherInputDown();
        }
        // The message is shown only on a flip and only while the screen's message display exists,
        // which is not the case outside a world.
        if (KeyRules.ToggleStep(ref armed, ref toggledOn, mode, set,
                pressed, released, building, typing, focused, interrupted)
            && MessageHud.instance != null)
            Say.Center(toggledOn
                ? "Grounded on: rugs lie on the floor"
                : "Grounded off");
    }

    /// <summary>Drops the toggled state and any armed press, so a fresh world begins idle.</summary>
    internal static void Reset()
    {
        toggledOn = false;
        armed = false;
    }

    /// <summary>
    /// The key the settings currently hold. Its main key and modifiers are cached and only
    /// taken again after the key changed.
    /// </summary>
    private static KeyboardShortcut CurrentKey()
    {
        var key = Settings.Key.Value;
        // The setting is still read every frame, but its main key and modifiers are taken again
        // only after KeyChanged raised the version.
        if (cachedVersion != keyVersion)
        {
            cachedVersion = keyVersion;
            mainKey = key.MainKey;
            // Copied once, so the reads of every frame don't enumerate it again.
            modifiers = key.Modifiers.ToArray();
        }
        return key;
    }

    private static bool ModifiersHeld()
    {
        foreach (var modifier in modifiers)
            if (!ZInput.GetKey(modifier, false)) return false;
        return true;
    }

    /// <summary>
    /// Whether any key or one of the five mouse buttons went down this frame, which cancels
    /// an armed press.
    /// </summary>
    private static bool OtherInputDown()
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.anyKey.wasPressedThisFrame) return true;
        var mouse = Mouse.current;
        return mouse != null && (mouse.leftButton.wasPressedThisFrame
                                 || mouse.rightButton.wasPressedThisFrame
                                 || mouse.middleButton.wasPressedThisFrame
                                 || mouse.forwardButton.wasPressedThisFrame
                                 || mouse.backButton.wasPressedThisFrame);
    }

    /// <summary>Whether the game's input can read the main key and every modifier.</summary>
    private static bool Readable(KeyboardShortcut key)
    {
        // Every key is checked, with no early stop, so one unreadable modifier makes the whole key
        // unreadable.
        var readable = ZInput.IsKeyCodeValid(mainKey);
        foreach (var modifier in modifiers) readable &= ZInput.IsKeyCodeValid(modifier);
        return readable;
    }

    private static void Warn(KeyboardShortcut key, string why)
    {
        Module.Log.LogWarning(
            $"The key {key} of the setting \"Key\" can't be read ({why}); it counts as never held " +
            "until the setting is changed.");
    }

    /// <summary>
    /// Whether the player is typing or has a menu open - the chat, the console, a text box,
    /// the menu or the inventory - where a press of the key must not toggle.
    /// </summary>
    private static bool Typing()
    {
        return (Chat.instance != null && Chat.instance.HasFocus())
               || Console.IsVisible()
               || TextInput.IsVisible()
               || Menu.IsVisible()
               || InventoryGui.IsVisible();
    }

    /// <summary>
    /// The three reads share one SafeKey, so an unreadable key is warned about once per version,
    /// not once per read.
    /// </summary>
    private static readonly SafeKey safeKey = new SafeKey(Readable, Warn);
    private static readonly Func<KeyboardShortcut, bool> HeldRead =
        _ => ZInput.GetKey(mainKey, false) && ModifiersHeld();
    private static readonly Func<KeyboardShortcut, bool> PressedRead =
        _ => ZInput.GetKeyDown(mainKey, false) && ModifiersHeld();
    /// <summary>
    /// A release counts without the modifiers, so letting go of a modifier first still ends the
    /// tap.
    /// </summary>
    private static readonly Func<KeyboardShortcut, bool> ReleasedRead =
        _ => ZInput.GetKeyUp(mainKey, false);
}
