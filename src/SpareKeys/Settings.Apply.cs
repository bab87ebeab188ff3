using BepInEx.Configuration;
using UnityEngine;

namespace SpareKeys;

/// <summary>
///     Reading the settings into the core's terms, and giving a Status its colour;
///     apart, so the settings' own file is shorter.
/// </summary>
internal static partial class Settings
{
    /// <summary>
    /// These defaults feed the Bind calls in Settings.cs, so they must stay static readonly fields
    /// that are set before Bind runs. Changing one only affects config files that have no stored
    /// value yet.
    /// </summary>
    internal static readonly Color DefaultFree = new(0.33f, 0.68f, 0.31f, 1f);
    internal static readonly Color DefaultModifier = new(0.30f, 0.52f, 0.85f, 1f);
    internal static readonly Color DefaultUsed = new(0.42f, 0.42f, 0.42f, 1f);
    internal static readonly Color DefaultShared = new(0.58f, 0.36f, 0.78f, 1f);
    internal static readonly Color DefaultClash = new(0.82f, 0.22f, 0.18f, 1f);
    internal static readonly Color DefaultMaybe = new(0.93f, 0.66f, 0.15f, 1f);
    /// <summary>
    /// The same orange is the default for both the key names and the panel titles, so the two share
    /// one field.
    /// </summary>
    internal static readonly Color DefaultHintKey = new(1.0f, 0.631f, 0.235f, 1f);

    /// <summary>
    ///     The settings the core works on, with whether debug mode is on.
    /// </summary>
    internal static Options ReadOptions(bool debugModeOn) =>
        new()
        {
            Plain = Plain.Value,
            Code = Code.Value,
            MenusTypingWindows = MenusTypingWindows.Value,
            Debug = Debug.Value,
            DebugModeOn = debugModeOn,
            ConsoleBinds = ConsoleBinds.Value,
            SwitchedOffModules = SwitchedOffModules.Value,
            Gamepad = Gamepad.Value,
            Shared = SharedKeys.Value,
            Unknown = UnknownWhen.Value
        };

    /// <summary>A key's colour in the picture.</summary>
    internal static Color ColourOf(Status status) =>
        status switch
        {
            Status.Free => FreeColour.Value,
            Status.WithModifier => ModifierColour.Value,
            Status.Used => UsedColour.Value,
            Status.Shared => SharedColour.Value,
            Status.Clash => ClashColour.Value,
            Status.MaybeClash or Status.Maybe => MaybeColour.Value,
            Status.Held => new Color(0.92f, 0.86f, 0.62f, 1f),
            _ => new Color(0.13f, 0.12f, 0.11f, 1f)
        };
}
