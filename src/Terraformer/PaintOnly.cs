using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Terraformer;

// PAINT ONLY: with a Paved road or a Cultivate piece - the game's own, or Terraformer's square forms - in hand, a key (Left Alt by default, rebindable) makes the tool only paint: its paving or its tilled soil lands as the ground lies, and the ground isn't reshaped. Each of the four pieces has its own switch in settings.
//
// Two ways to use it, chosen in settings. Hold: the key works while held. Toggle: one press turns it on, the next turns it off; a press during which the wheel turns changes nothing. Toggle can also turn off when the tool that turned it on is put away or another tool is taken up.
//
// The toggle can say so: a small on-screen message when it turns on and another when it turns off, placed as chosen in settings.
internal static class PaintOnly
{
    /// <summary>
    /// The settings section name for every paint-only option.
    /// </summary>
    internal const string Part = "Paint only";

    /// <summary>
    /// Every piece the key is read for. A null value marks a piece that only paints already, so the
    /// key is read but never applies; a non-null value names the switch in Switches that governs
    /// it.
    /// </summary>
    internal static readonly Dictionary<string, string?> Painters =
        new()
        {
            ["path_v2"] = null,
            ["paved_road_v2"] = "PavedRoad",
            ["cultivate_v2"] = "Cultivate",
            ["replant_v2"] = null,
            ["Terraformer_path_square"] = null,
            ["Terraformer_paved_square"] = "PavedRoadSquare",
            ["Terraformer_paved_path"] = null,
            ["Terraformer_paved_path_square"] = null,
            ["Terraformer_cultivate_square"] = "CultivateSquare",
            ["Terraformer_cultivate_path"] = null,
            ["Terraformer_cultivate_path_square"] = null,
            ["Terraformer_grass_square"] = null,
        };

    // Each mode's own switch, in the order the settings list them.
    internal static readonly (string Part, string Name)[] Switches =
    {
        ("PavedRoad", "Paved road"),
        ("Cultivate", "Cultivate"),
        ("PavedRoadSquare", "Paved road (square)"),
        ("CultivateSquare", "Cultivate (square)"),
    };

    /// <summary>
    /// Filled by Bind, keyed by the part names in Switches and in Painters' values.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> SwitchEntries = new();

    /// <summary>The key that makes the tool paint only.</summary>
    internal static ConfigEntry<KeyboardShortcut> Key { get; private set; } = null!;

    /// <summary>Held or toggled.</summary>
    internal static ConfigEntry<PaintOnlyMode> Mode { get; private set; } = null!;

    /// <summary>Whether the build bar says "paint only" after the tool's name while paint only is on.</summary>
    internal static ConfigEntry<bool> InBuildBar { get; private set; } = null!;

    /// <summary>Toggle forgets itself when the tool that is carrying it is put away or swapped.</summary>
    internal static ConfigEntry<bool> ToggleOffWhenPutAway { get; private set; } = null!;

    /// <summary>What each "Paint only" message shows, if anywhere.</summary>
    internal static ConfigEntry<MessageChoice> Message { get; private set; } = null!;

    /// <summary>
    /// Toggle state persists across frames; Tick and Forget clear it.
    /// </summary>
    private static bool toggled;
    /// <summary>
    /// The build tool in hand when the toggle turned on; Tick compares it to the current tool.
    /// </summary>
    private static PieceTable? toggledWith;

    /// <summary>
    /// Tracks one press of the key across frames, so a press during which the wheel turned can be
    /// discounted.
    /// </summary>
    private static readonly Tap Press = new();

    internal static void Bind(DrareVex.Kit.ModuleSettings settings)
    {
        // Settings are bound in descending order from the section's first ordinal, so they list in
        // the order written here.
        FoldPart key = new(settings, Part, Part, 899);
        int ordinal = key.First;
        Key = key.Bind("PaintOnlyKey", new KeyboardShortcut(KeyCode.LeftAlt, System.Array.Empty<KeyCode>()),
            "Paint-only key", ordinal--, "With Paved road or Cultivate in hand (the game's, or Terraformer's squares of them), hold this key and the tool only paints: its paving or tilled soil lands on the ground exactly as it lies, and not one point of the ground is raised, lowered, leveled or smoothed. Let go and the tool works as before. The preview grid shows only the paint while it's held. Pathen, Grass and Terraformer's paths already only paint, so the key changes nothing there. Left Alt is none of the game's own keys; it's also Flatten key 3, which works only with Flatten in hand, the grown tree's preview key, which works only with a sapling in hand, and the sharpness key: once the wheel turns while you hold it, it sharpens and doesn't paint only until you let go (\"After the wheel, a key waits\").");
        Mode = key.Bind("PaintOnlyMode", PaintOnlyMode.Hold, "Hold or toggle", ordinal--,
            "While held: paint only while the key is held down. Pressed once on, again off: one press turns paint only on, the next turns it off; a press during which the wheel turns (to sharpen) changes nothing.");
        // Cleared first so binding again doesn't keep stale entries.
        SwitchEntries.Clear();
        foreach ((string part, string name) in Switches)
        {
            SwitchEntries[part] = key.Bind("PaintOnly" + part, true, "Paint only: " + name, ordinal--,
                "On: the paint-only key makes " + name + " only paint. Off: " + name + " shapes the ground as it paints, key or not.");
        }
        InBuildBar = key.Bind("PaintOnlyInBuildBar", true, "\"Paint only\" by the tool's name", ordinal--,
            "On: while paint only is on for the tool in your hand, the build bar at the bottom of the screen says \"paint only\" after the tool's name.");
        ToggleOffWhenPutAway = key.Bind("PaintOnlyToggleOff", true, "Toggle turns off when the tool is put away", ordinal--,
            "With \"Pressed once on, again off\". On: paint only turns off when you put the hoe or cultivator away or take up another building tool. Off: it stays on until you press the key again.");
        Message = key.Bind("PaintOnlyMessage", MessageChoice.TopLeft, "Message as the toggle turns on and off", ordinal--,
            "With \"Pressed once on, again off\": where \"Paint only: on\" and \"Paint only: off\" show: Centre (the middle of the screen), TopLeft, or Off.");
        key.End();
    }

    /// <summary>Whether this piece is one the paint-only key is read for at all.</summary>
    internal static bool IsPainter(string? prefab) => prefab is not null && Painters.ContainsKey(prefab);

    /// <summary>Whether the tool's own mode is switched on in settings (paved road and cultivate each their options, the square forms theirs).</summary>
    internal static bool SwitchedOn(string? prefab) => prefab is not null && Painters.TryGetValue(prefab, out string? mode) && mode is not null && SwitchEntries.TryGetValue(mode, out ConfigEntry<bool>? on) && on.Value;

    /// <summary>Whether the paint-only key is currently the thing that is wanted: held, or the toggle is on.</summary>
    internal static bool Wanted => Mode is not null && (Mode.Value != PaintOnlyMode.Toggle
        ? WheelKeys.HeldForClick(Key)
        : Press.Flipped(toggled));

    /// <summary>The single gate: Terraformer is on, this piece's switch is on, and its key or toggle is on.</summary>
    internal static bool AppliesTo(string? prefab) => Module.IsOn && SwitchedOn(prefab) && Wanted;

    /// <summary>Once per frame, from the placement pass: read the toggle, or forget the press when not toggling or not holding a painter.</summary>
    internal static void Frame(Player player, string? prefab)
    {
        // Outside toggle mode, or with no painter in hand, a half-finished press is dropped so it
        // can't flip the toggle later.
        if (Mode.Value != PaintOnlyMode.Toggle || !IsPainter(prefab))
        {
            Press.Forget();
            return;
        }
        // Step reports a completed press that the wheel didn't take; only then does the toggle
        // flip.
        if (!Press.Step(Settings.Pressed(Key), Settings.Held(Key), WheelKeys.TakenNow(Key)))
        {
            return;
        }
        // The toggle remembers the tool that turned it on, so putting that tool away can turn it off.
        toggled = !toggled;
        toggledWith = toggled ? player.GetBuildTool() : null;
        Say(player, toggled ? "Paint only: on" : "Paint only: off");
    }

    /// <summary>The key's press was spent turning the wheel: not a press of the toggle.</summary>
    internal static void WheelTook() => Press.Taken();

    /// <summary>The player isn't aiming: forget the press.</summary>
    internal static void NotAiming() => Press.Forget();

    /// <summary>What puts it away: the tool that carried the toggle yields the build bar (put away, or another tool taken up).</summary>
    internal static void Tick(Player player)
    {
        if (!toggled)
        {
            return;
        }
        // The mod switched off or the mode changed from toggle: the toggle is dropped quietly,
        // with no message.
        if (!Module.IsOn || Mode is null || Mode.Value != PaintOnlyMode.Toggle)
        {
            Forget();
            return;
        }
        if (!ToggleOffWhenPutAway.Value)
        {
            return;
        }
        // Out of placement mode the tool counts as null, so putting the tool away differs from the
        // remembered one.
        PieceTable? now = player != null && player.InPlaceMode() ? player.GetBuildTool() : null;
        if (now != toggledWith)
        {
            Forget();
            if (player != null)
            {
                Say(player, "Paint only: off");
            }
        }
    }

    /// <summary>Forget a toggle.</summary>
    internal static void Forget()
    {
        toggled = false;
        toggledWith = null;
        Press.Forget();
    }

    // THE BUILD BAR LINE. The piece last asked about and its prefab are kept, so the name isn't looked up again for the same piece.
    private static Piece? barPiece;
    private static string? barPrefab;

    /// <summary>The tool-name suffix the build bar should show for the piece it is describing: " · paint only" while paint only is on (and "\"Paint only\" by the tool's name" is on), or null to leave the line untouched.</summary>
    internal static string? BarSuffix(Piece? piece)
    {
        if (piece == null || InBuildBar is null)
        {
            return null;
        }
        // The name is looked up only when the piece changes; the on-state is checked every call.
        if (!ReferenceEquals(piece, barPiece))
        {
            barPiece = piece;
            barPrefab = BarPrefabOf(piece.gameObject.name);
        }
        // Only painters with a switch can show the suffix; AppliesTo is still checked each time.
        return barPrefab is null ? null : BarSuffix(InBuildBar.Value, AppliesTo(barPrefab));
    }

    /// <summary>The gameobject name when paint only could be on for the piece it names (the game's paved road or cultivate, Terraformer's square forms of them), or null for any other piece.</summary>
    internal static string? BarPrefabOf(string prefab) => prefab is not null && Painters.TryGetValue(prefab, out string? mode) && mode is not null ? prefab : null;

    /// <summary>The suffix text alone: " · paint only" when the label is on and the tool is effective, otherwise null (meaning: no suffix at all).</summary>
    internal static string? BarSuffix(bool inBuildBar, bool applies) => inBuildBar && applies ? " · paint only" : null;

    private static void Say(Player player, string text)
    {
        // MessageChoice.Off, or any other value, shows nothing.
        switch (Message.Value)
        {
            case MessageChoice.Centre:
                DrareVex.Kit.Say.Center(text);
                break;
            case MessageChoice.TopLeft:
                DrareVex.Kit.Say.TopLeft(text, false);
                break;
        }
    }
}
