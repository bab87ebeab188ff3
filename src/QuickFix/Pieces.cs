using BepInEx.Configuration;
using HarmonyLib;
using DrareVex;
using DrareVex.Kit;
using UnityEngine;

namespace QuickFix;

/// <summary>
/// The two repair pieces: the grinding wheel and the smith's anvil, each repairing what its setting
/// covers.
/// </summary>
internal static class Pieces
{
    internal const string WheelName = "$piece_forge_ext3", AnvilName = "$piece_forge_ext4";

    /// <summary>The piece the station extension is, if it's one of the two.</summary>
    internal static RepairPiece Which(Piece? piece)
    {
        // A null piece, such as a ghost or extension without a Piece component, is never one of
        // the two.
        if (piece == null) return RepairPiece.None;
        // Matches on the untranslated name token, so the result is the same in every language.
        return piece.m_name switch
        {
            WheelName => RepairPiece.GrindingWheel,
            AnvilName => RepairPiece.SmithsAnvil,
            _ => RepairPiece.None,
        };
    }

    internal static RepairPiece Which(GameObject? hovered, out StationExtension? extension)
    {
        // GetComponentInParent lets a hovered child collider of the piece find the extension on
        // its root.
        extension = hovered != null ? hovered.GetComponentInParent<StationExtension>() : null;
        return extension != null ? Which(extension.GetComponent<Piece>()) : RepairPiece.None;
    }

    /// <summary>
    /// Anything other than the anvil, RepairPiece.None included, reads the wheel's setting.
    /// </summary>
    internal static WhatItRepairs Setting(RepairPiece piece) =>
        piece == RepairPiece.SmithsAnvil ? Settings.Anvil.Value : Settings.Wheel.Value;

    /// <summary>The piece's own name, wherever <c>Localization.instance</c> knows it.</summary>
    internal static string NameOf(RepairPiece piece)
    {
        // The anvil gets the anvil's names; every other value, None included, gets the wheel's.
        var key = piece == RepairPiece.SmithsAnvil ? AnvilName : WheelName;
        var fallback = piece == RepairPiece.SmithsAnvil ? "Smith's Anvil" : "Grinding Wheel";
        var named = Localization.instance?.Localize(key);
        // An unknown token comes back bracketed from the game's Localize, so a result starting
        // with "[" or an empty one falls back to the English name.
        return !string.IsNullOrEmpty(named) && !named.StartsWith("[") ? named : fallback;
    }

    /// <summary>
    /// Any value other than MetallicGear or All reads as non-metallic, matching the default of the
    /// wheel.
    /// </summary>
    internal static string WhatItDoes(WhatItRepairs what) => what switch
    {
        WhatItRepairs.MetallicGear => "metallic gear",
        WhatItRepairs.All => "all gear",
        _ => "non-metallic gear",
    };

    /// <summary>
    /// A hover line, like a crafting station's of the game: the Use key's own colored text (localized
    /// where known) then what using repairs, on a line of its own.
    /// </summary>
    internal static string HoverLine(RepairPiece piece)
    {
        // Without Localization.instance the key can't be resolved, so a plain "[E]" stands in.
        var key = Localization.instance != null
            ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]")
            : "[E]";
        return "\n" + key + " Repair " + WhatItDoes(Setting(piece));
    }

    /// <summary>
    /// Repairs everything the piece's setting covers, metallic or not by the item's recipe. When asked
    /// to speak, says what was repaired, or what the piece repairs when nothing was. Returns the count.
    /// </summary>
    internal static int Repair(Player player, RepairPiece piece, StationExtension? extension, bool speak)
    {
        var what = Setting(piece);
        // The item itself is ignored; only its recipe decides, through IsMetallic, whether the
        // setting covers it.
        var repaired = Gear.MendAll(player, (item, recipe) => Rules.Covers(what, Gear.IsMetallic(recipe)));
        if (repaired > 0)
        {
            // Effects play only when a real station is behind the extension; a null extension
            // still repairs, just silently.
            var station = extension != null ? extension.m_craftingStation : null;
            if (station != null && station.m_repairItemDoneEffects != null)
                station.m_repairItemDoneEffects.Create(extension!.transform.position, Quaternion.identity);
            // The effect plays whether or not speak is set; only the message depends on it.
            if (speak) Say.Center("The " + NameOf(piece) + " repaired " + Gear.Items(repaired));
        }
        else if (speak)
            Say.Center("Nothing to repair: the " + NameOf(piece) + " repairs " + WhatItDoes(what));
        return repaired;
    }

    /// <summary>
    /// While <see cref="Settings.PlaceAnywhere"/> is on, lets one of the two pieces be placed where only
    /// a missing station nearby keeps it from being placed.
    /// </summary>
    internal static void AllowWithoutForge(Player player)
    {
        // Only this one placement failure is overridden; any other reason a placement is invalid
        // stays as it is.
        if (!Settings.PlaceAnywhere.Value || GameHooks.PlacementStatus(player) != Player.PlacementStatus.ExtensionMissingStation) return;
        var ghost = GameHooks.PlacementGhost(player);
        var piece = ghost != null ? ghost.GetComponent<Piece>() : null;
        // Ghosts of other pieces keep the game's rule.
        if (Which(piece) == RepairPiece.None) return;
        GameHooks.SetPlacementStatus(player, Player.PlacementStatus.Valid);
        // Clears the red tint the failed check set, so the ghost no longer looks invalid.
        piece!.SetInvalidPlacementHeightlight(false);
    }
}
