using System;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained;

/// <summary>
/// Who the pet stays put for. Applies when the game lets the player give the orders.
/// </summary>
internal static class Following
{
    /// <summary>The stay marker, held on the creature's record.</summary>
    internal static readonly int StayHash = "modprojects.housetrained.stay".GetStableHashCode();

    /// <summary>
    /// A pet whose menu is open here counts as not commandable by the game.
    /// </summary>
    internal static Tameable Opened;

    /// <summary>The game's own rules, before anything this module added.</summary>
    internal static bool CommandableByGame(Tameable tameable) =>
        tameable.m_commandable && (object)tameable != Opened;

    /// <summary>Would Follow visibly do anything here, or is it not the player's say?</summary>
    internal static bool CommandsHere(Tameable tameable) => CommandedHere(tameable) || Undone(tameable);

    internal static bool CommandedHere(Tameable tameable)
    {
        var creature = tameable.GetComponent<Character>();
        if (creature == null) return false;

        var info = Tames.Of(creature);
        return FollowRules.Commands(
            Parts.FollowOn, tameable.IsTamed(), tameable.GetComponent<MonsterAI>() != null,
            CommandableByGame(tameable), info.Follows, info.Summon, Settings.FollowSummons.Value);
    }

    /// <summary>A pet that still follows someone, though no longer commanded here, can still be told to stay.</summary>
    private static bool Undone(Tameable tameable)
    {
        var creature = tameable.GetComponent<Character>();
        if (creature == null) return false;

        var info = Tames.Of(creature);
        return FollowRules.Undoes(
            Parts.ModuleOn, tameable.IsTamed(), tameable.GetComponent<MonsterAI>() != null,
            CommandableByGame(tameable), FollowsSomeone(tameable), info.Summon);
    }

    /// <summary>Whether the pet holds still, whoever is asking. The marker is read at most once a second.</summary>
    internal static bool ToldToStay(Character tame, TameInfo info)
    {
        // A pet the game commands itself counts as staying, with no marker read.
        if (info.Commandable) return true;

        var now = Time.time;
        // The record is read at most once a second per pet; a stale value lasts up to a second.
        if (now >= info.StayMarkUntil)
        {
            info.StayMarkUntil = now + 1f;
            var nview = tame.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // An invalid view or missing record reads as not staying.
            info.StayMark = zdo != null && zdo.GetBool(StayHash, false);
        }

        return FollowRules.ToldToStay(false, info.StayMark);
    }

    internal static bool FollowingHere(Tameable tameable)
    {
        var ai = tameable != null ? tameable.GetComponent<MonsterAI>() : null;
        return ai != null && ai.GetFollowTarget() != null;
    }

    /// <summary>Keeps the stay marker in step with the order, where the game does not command the pet itself.</summary>
    internal static void AfterCommand(Tameable tameable, bool followedBefore)
    {
        // The game keeps its own pets' state, so the marker is touched only for the rest.
        if (tameable == null || CommandableByGame(tameable)) return;

        var nview = tameable.GetComponent<ZNetView>();
        // Only the owner writes the record, so two clients never fight over it.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || tameable.GetComponent<MonsterAI>() == null) return;

        var following = FollowingHere(tameable);
        // Nothing changed means no write, sparing network traffic.
        if (following == followedBefore) return;

        var zdo = nview.GetZDO();
        // Written only when different, to avoid a needless sync.
        if (zdo.GetBool(StayHash, false) != !following)
            zdo.Set(StayHash, !following);

        var creature = tameable.GetComponent<Character>();
        // Zero forces the next ToldToStay to reread the new marker at once.
        if (creature != null) Tames.Of(creature).StayMarkUntil = 0f;
    }

    /// <summary>Only where the say is the player's and only where the game would obey.</summary>
    internal static bool Follows(Tameable tameable) =>
        FollowRules.Follows(
            CommandableByGame(tameable) && tameable.IsTamed() && tameable.GetComponent<MonsterAI>() != null,
            CommandsHere(tameable));

    /// <summary>The follow target on the creature's own record.</summary>
    internal static bool FollowsSomeone(Tameable tameable)
    {
        var nview = tameable.GetComponent<ZNetView>();
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        return zdo != null && !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, ""));
    }

    /// <summary>Rewords the tooltip's pet command into the order it would give.</summary>
    internal static string Hover(Tameable tameable, string hover)
    {
        // With Follow off, only pets it can still undo are reworded.
        var here = Parts.FollowOn ? Settings.FollowHover.Value && Follows(tameable) : Undone(tameable);
        if (!here || !tameable.IsTamed()) return hover;

        var petWord = Localization.instance != null ? Localization.instance.Localize("$hud_pet") : "Pet";
        return FollowRules.Reworded(hover, petWord, FollowRules.Word(FollowsSomeone(tameable)));
    }

    /// <summary>The follow key's line is added to the saddle's own tooltip.</summary>
    internal static string SaddleHover(Sadle saddle, string hover)
    {
        var tameable = saddle.GetTameable();
        var key = Keys.Text(Settings.FollowSaddleKey.Value);
        // An unbound key gives an empty text and adds no line.
        if (!Parts.FollowOn || tameable == null || key.Length == 0 || !Follows(tameable) || SameKeySendsHome(tameable))
            return hover;

        return hover + FollowRules.KeyLine(key, FollowRules.Word(FollowsSomeone(tameable)));
    }

    /// <summary>When the same key sends the pet home through Ground, Follow leaves it be.</summary>
    private static bool SameKeySendsHome(Tameable tameable) =>
        Settings.GroundReturnKey.Value.Equals(Settings.FollowSaddleKey.Value) && Ground.ReturnApplies(tameable);

    /// <summary>With the follow key held, the saddle is not opened.</summary>
    internal static bool SkipSaddle(Sadle saddle, Humanoid user)
    {
        // Only the local player's own key press counts.
        if (!Parts.FollowOn || user == null || user != Player.m_localPlayer || !Keys.Held(Settings.FollowSaddleKey.Value))
            return false;

        var tameable = saddle.GetTameable();
        return tameable != null && Follows(tameable);
    }

    /// <summary>Gives the order to the hovered saddle's pet when the follow key is pressed.</summary>
    internal static void Tick()
    {
        // Ignored while typing or in menus, when keys go elsewhere.
        if (!Parts.FollowOn || !Keys.Pressed(Settings.FollowSaddleKey.Value) || !Keys.TakesKeys()) return;

        var player = Player.m_localPlayer;
        var hover = player.GetHoverObject();
        var saddle = hover != null ? hover.GetComponentInParent<Sadle>() : null;
        var tameable = saddle != null ? saddle.GetTameable() : null;
        // Skipped where Ground uses the same key, so one press never does both.
        if (tameable != null && tameable.IsTamed() && Follows(tameable) && !SameKeySendsHome(tameable))
            tameable.Command(player, true);
    }
}
