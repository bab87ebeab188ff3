/*
 * Lets wild creatures hurt their own side by switching the game's friendly-hit flags on attacks,
 * area objects and projectiles. Each change is listed so that it can be undone later. Judge then
 * asks FriendlyRules, hit by hit, whether a friendly hit is dropped, scaled or left to the game.
 * AfterHurt records grudges between wild creatures that are not enemies. Tidy prunes stale
 * entries, Follow undoes the flags of a kind whose setting was switched off, and PutBack undoes
 * all of them and clears the grudges.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained;

/// <summary>
/// Friendly fire among wild creatures: melee, area attacks, area objects, shots and blasts, with
/// the rules in FriendlyRules and the grudges in Grudges.
/// </summary>
internal static class Friendly
{
    /// <summary>Set while the game's own enemy check is asked, so grudges stay out of it.</summary>
    internal static bool AsTheGame;

    /// <summary>How long a flagged attack is kept at most, in seconds.</summary>
    internal const float AttackLasts = 60f;

    internal static readonly Grudges Grudges = new();

    private static readonly List<AreaChange> AreaObjects = new();
    private static readonly List<ShotChange> Shots = new();
    private static readonly List<AttackChange> Attacks = new();

    /// <summary>
    /// The time passed to Tidy, set before the removal so that the shared AttackOver predicate can
    /// compare against it.
    /// </summary>
    private static float tidyNow;

    /// <summary>
    /// An attack leaves the list once it is done or was flagged more than AttackLasts ago: flagged
    /// at 10 and tidied at 71, it goes.
    /// </summary>
    private static readonly Predicate<AttackChange> AttackOver =
        change => change.Attack.IsDone() || tidyNow - change.At > AttackLasts;
    private static readonly Predicate<AttackChange> AreaAttack = change => change.Area;
    private static readonly Predicate<AttackChange> Swing = change => !change.Area;

    /// <summary>Whether this attacker's hits reach its own side.</summary>
    internal static bool Deals(Character attacker)
    {
        // Tames, players and player-spawned creatures never deal friendly hits.
        if (attacker == null || !Wild(attacker)) return false;

        var onlyAll = Settings.FfOnlyAll.Value;
        // EveryoneNearbyDeals is asked only when the only-all setting is on; otherwise mayDeal is
        // false.
        var mayDeal = onlyAll && Hello.EveryoneNearbyDeals(attacker.transform.position, Settings.FfNearby.Value, Time.time);
        return FriendlyRules.Deals(true, attacker.IsBoss(), Settings.FfBosses.Value,
            Tames.Of(attacker).FriendlyNever, onlyAll, mayDeal);
    }

    internal static bool Wild(Character creature) =>
        creature.IsPlayer() == false && creature.IsTamed() == false &&
        creature.GetFaction() != Character.Faction.Players && creature.GetFaction() != Character.Faction.PlayerSpawned;

    internal static void AtAttackStart(Attack attack, Humanoid attacker, float now)
    {
        if (FriendlyRules.FlagsAttack(attack.m_attackType, attack.m_multiHit, attack.m_hitFriendly,
                Settings.FfAreaAttacks.Value, Settings.FfMelee.Value) && Deals(attacker))
            Flag(attack, now, attack.m_attackType == Attack.AttackType.Area);
    }

    internal static void Flag(Attack attack, float now, bool area)
    {
        // LowerAttacks later sets this flag to false rather than back to an earlier value.
        attack.m_hitFriendly = true;
        Attacks.Add(new AttackChange(attack, now, area));
    }

    /// <summary>Puts back what a setting that was switched off had flagged.</summary>
    internal static void Follow(bool areaAttacks, bool melee, bool areaObjects, bool shots)
    {
        // Compares against the settings seen on the last call, so only a switch from on to off
        // undoes flags; right after PutBack every had flag is false, and nothing is undone.
        if (hadAreaAttacks && !areaAttacks) LowerAttacks(AreaAttack);
        if (hadMelee && !melee) LowerAttacks(Swing);
        if (hadAreaObjects && !areaObjects) PutBackAreas();
        if (hadShots && !shots) PutBackShots();

        hadAreaAttacks = areaAttacks;
        hadMelee = melee;
        hadAreaObjects = areaObjects;
        hadShots = shots;
    }

    private static bool hadAreaAttacks, hadMelee, hadAreaObjects, hadShots;

    internal static void AfterAreaSetup(Aoe area, Character owner)
    {
        if (owner == null) return;

        // FlagsArea decides from the area's enemy flag, whether the area is the owner's trample
        // object, and the area-objects setting.
        if (!FriendlyRules.FlagsArea(area.m_hitEnemy, IsTrample(area, owner), Settings.FfAreaObjects.Value)) return;
        if (!Deals(owner)) return;

        var sameKind = Settings.FfOwnKind.Value;
        // Nothing changes when the area already hits friends and either already hits its own kind
        // or own-kind hits are not wanted.
        if (area.m_hitFriendly && (area.m_hitSame || !sameKind)) return;

        // The original flags are saved first, so PutBackAreas restores exactly them.
        AreaObjects.Add(new AreaChange(area, area.m_hitFriendly, area.m_hitSame));
        area.m_hitFriendly = true;
        if (sameKind) area.m_hitSame = true;
    }

    internal static void AfterProjectileSetup(Projectile shot, Character owner)
    {
        // Shots that already hit friends are neither changed nor listed, so PutBackShots clears
        // only flags set here.
        if (!Settings.FfProjectiles.Value || shot.m_hitFriendly || !Deals(owner)) return;

        Shots.Add(new ShotChange(shot));
        shot.m_hitFriendly = true;
    }

    internal static void BeforeBlast(Projectile shot)
    {
        var blastsOn = Settings.FfBlasts.Value;
        // The owner is looked up only with blasts on and the lookup hook present; a null owner
        // counts as not dealing.
        var owner = blastsOn && GameHooks.ProjectileOwner != null ? GameHooks.ProjectileOwner(shot) : null;
        var hitFriendly = shot.m_hitFriendly;
        var noDamage = shot.m_noDamageFriendly;
        // The third argument marks a shot that was flagged here while blasts are now off.
        FriendlyRules.ForBlast(blastsOn, owner != null && Deals(owner), !blastsOn && hitFriendly && IsOurs(shot),
            ref hitFriendly, ref noDamage);
        shot.m_hitFriendly = hitFriendly;
        shot.m_noDamageFriendly = noDamage;
    }

    /// <summary>
    /// Puts back the flags held in BlastState; a shot that no longer exists is skipped.
    /// </summary>
    internal static void AfterBlast(Projectile shot, BlastState state)
    {
        if (shot == null) return;
        shot.m_hitFriendly = state.HitFriendly;
        shot.m_noDamageFriendly = state.NoDamageFriendly;
    }

    internal static bool Judge(Character target, HitData hit)
    {
        var attacker = hit?.GetAttacker();
        // Returning true lets the hit go ahead as the game would have it; only a Drop outcome
        // returns false.
        if (attacker == null || target == null) return true;
        if (!Wild(attacker)) return true;

        var facts = new FriendlyFacts
        {
            WildAttacker = true,
            AttackerIsBoss = attacker.IsBoss(),
            AttackerInNever = Tames.Of(attacker).FriendlyNever,
            AttackerMayDeal = !Settings.FfOnlyAll.Value
                || Hello.EveryoneNearbyDeals(attacker.transform.position, Settings.FfNearby.Value, Time.time),
            TargetIsSelf = target == attacker,
            TargetIsPlayer = target.IsPlayer(),
            TargetIsTamed = target.IsTamed(),
            TargetIsEnemy = BaseAI.IsEnemy(attacker, target),
            SameKind = target.m_name == attacker.m_name
        };

        var choices = new FriendlyChoices
        {
            OwnKind = Settings.FfOwnKind.Value,
            Bosses = Settings.FfBosses.Value,
            HurtTames = Settings.FfHurtTames.Value,
            SharePercent = Settings.FfShare.Value
        };

        // An AsTheGame outcome returns before logging, so the log shows only hits decided by
        // friendly fire.
        var outcome = FriendlyRules.Judge(facts, choices, out var factor);
        if (outcome == FriendlyOutcome.AsTheGame) return true;

        if (Settings.FfLog.Value)
            Module.Log.LogInfo(outcome == FriendlyOutcome.Drop
                ? $"A friendly hit of {Utils.GetPrefabName(attacker.gameObject)} on {Utils.GetPrefabName(target.gameObject)} was dropped (friendly fire)."
                : $"A friendly hit of {Utils.GetPrefabName(attacker.gameObject)} on {Utils.GetPrefabName(target.gameObject)}: " +
                  $"{hit.GetTotalDamage() * factor:0.#} damage (friendly fire).");

        if (outcome == FriendlyOutcome.Drop) return false;

        // A factor of 1 leaves the hit untouched; 0.5 halves it through Modify.
        if (factor != 1f) hit.m_damage.Modify(factor);
        return true;
    }

    internal static void AfterHurt(Character hurt, Character attacker)
    {
        if (hurt == null || attacker == null || hurt == attacker || !Wild(hurt) || !Wild(attacker)) return;

        // While AsTheGame is set, Grudge answers false, so the game's enemy check sees no grudge;
        // the finally clears the flag even when the check throws.
        AsTheGame = true;
        bool enemies;
        try { enemies = BaseAI.IsEnemy(hurt, attacker); }
        finally { AsTheGame = false; }
        if (enemies) return;

        // The grudge runs until FfGrudge seconds from now.
        Grudges.Hold(hurt, attacker, Time.time + Settings.FfGrudge.Value);
    }

    internal static bool Grudge(Character a, Character b)
    {
        // Tamed creatures never count a grudge, and an empty store is answered without a lookup.
        if (AsTheGame || Grudges.Count == 0 || a == null || b == null || a.IsTamed() || b.IsTamed()) return false;
        return Grudges.Between(a, b, Time.time);
    }

    internal static void Tidy(float now)
    {
        Grudges.Prune(now);

        // Areas and shots that were destroyed fall out of their lists here, through Unity's null
        // comparison.
        AreaObjects.RemoveAll(change => change.Area == null);
        Shots.RemoveAll(change => change.Shot == null);
        tidyNow = now;
        Attacks.RemoveAll(AttackOver);
    }

    internal static void PutBack()
    {
        // A null predicate lowers every flagged attack and empties the list.
        LowerAttacks(null);
        PutBackAreas();
        PutBackShots();
        Grudges.Clear();
        hadShots = hadAreaObjects = hadMelee = hadAreaAttacks = false;
    }

    private static void LowerAttacks(Predicate<AttackChange> which)
    {
        foreach (var change in Attacks)
            if (which == null || which(change))
                change.Attack.m_hitFriendly = false;

        if (which == null) Attacks.Clear();
        else Attacks.RemoveAll(which);
    }

    private static void PutBackAreas()
    {
        foreach (var change in AreaObjects)
        {
            // An area destroyed in the meantime is skipped, and the list is cleared anyway.
            if (change.Area == null) continue;
            change.Area.m_hitFriendly = change.HitFriendly;
            change.Area.m_hitSame = change.HitSame;
        }

        AreaObjects.Clear();
    }

    private static void PutBackShots()
    {
        foreach (var change in Shots)
            if (change.Shot != null)
                change.Shot.m_hitFriendly = false;

        Shots.Clear();
    }

    internal static void ForgetGrudges() => Grudges.Clear();

    /// <summary>
    /// A straight scan of the listed shots, comparing by reference.
    /// </summary>
    private static bool IsOurs(Projectile shot)
    {
        foreach (var change in Shots)
            if (change.Shot == shot) return true;

        return false;
    }

    private static bool IsTrample(Aoe area, Character owner)
    {
        var movement = owner.GetComponent<MovementDamage>();
        // An area counts as trample when it is the owner's run damage object.
        return movement != null && movement.m_runDamageObject == area.gameObject;
    }

    private readonly struct AreaChange
    {
        internal readonly Aoe Area;
        internal readonly bool HitFriendly;
        internal readonly bool HitSame;

        internal AreaChange(Aoe area, bool hitFriendly, bool hitSame)
        {
            Area = area;
            HitFriendly = hitFriendly;
            HitSame = hitSame;
        }
    }

    private readonly struct ShotChange
    {
        internal readonly Projectile Shot;
        internal ShotChange(Projectile shot) { Shot = shot; }
    }

    private readonly struct AttackChange
    {
        internal readonly Attack Attack;

        internal readonly float At;

        /// <summary>Whether the attack is an area one.</summary>
        internal readonly bool Area;

        internal AttackChange(Attack attack, float at, bool area)
        {
            Attack = attack;
            At = at;
            Area = area;
        }
    }
}

/// <summary>
/// Before a blast, what the projectile had; put back once the blast is over.
/// </summary>
internal readonly struct BlastState
{
    /// <summary>
    /// Saved before the blast so that AfterBlast can restore it.
    /// </summary>
    internal readonly bool HitFriendly;
    internal readonly bool NoDamageFriendly;

    internal BlastState(bool hitFriendly, bool noDamageFriendly)
    {
        HitFriendly = hitFriendly;
        NoDamageFriendly = noDamageFriendly;
    }
}
