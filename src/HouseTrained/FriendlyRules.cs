/*
 * Pure friendly-fire rules that take plain flags and return decisions, with no game state read
 * here. Deals decides whether a wild attacker may hurt its own side at all. FlagsAttack, FlagsArea
 * and ForBlast decide which attacks, area hits and blasts get marked friendly. Judge then turns
 * one landed hit's facts and choices into an outcome and a damage factor.
 */
using UnityEngine;

namespace HouseTrained {

// What becomes of a hit: as the game has it, dropped, or scaled.
internal enum FriendlyOutcome { AsTheGame, Drop, Scale }

// Friendly-fire rules for wild attackers and tames, kept out of the patches.
internal static class FriendlyRules {
    /// <summary>
    /// Every condition must hold: a boss deals only with bosses on, and with onlyAll set it deals
    /// only if everyone nearby deals.
    /// </summary>
    internal static bool Deals(bool wild, bool boss, bool bossesOn, bool never, bool onlyAll, bool everyoneNearbyDeals) =>
        wild && (!boss || bossesOn) && !never && (!onlyAll || everyoneNearbyDeals);

    internal static bool FlagsAttack(Attack.AttackType type, bool multiHit, bool alreadyFriendly, bool areaOn, bool meleeOn) {
        if (alreadyFriendly) return false;
        bool area = type == Attack.AttackType.Area && areaOn;
        bool melee = (type == Attack.AttackType.Horizontal || type == Attack.AttackType.Vertical) && multiHit && meleeOn;
        return area || melee;
    }

    internal static bool FlagsArea(bool hitEnemy, bool trample, bool objectsOn) =>
        objectsOn && hitEnemy && !trample;

    internal static void ForBlast(bool blastsOn, bool deals, bool ours, ref bool hitFriendly, ref bool noDamageFriendly) {
        if (blastsOn) {
            // With blasts on, only a dealing attacker makes the blast friendly, and it also clears
            // noDamageFriendly. With blasts off, a friendly blast of ours is made unfriendly
            // again.
            if (deals) { hitFriendly = true; noDamageFriendly = false; }
        } else if (hitFriendly && ours) hitFriendly = false;
    }

    internal static FriendlyOutcome Judge(in FriendlyFacts facts, in FriendlyChoices choices, out float factor) {
        factor = 1f;
        if (!facts.WildAttacker || facts.TargetIsSelf || facts.TargetIsEnemy) return FriendlyOutcome.AsTheGame;
        // Players, and tames while HurtTames is off, are dropped before AttackerMayDeal is asked,
        // so they stay unhurt even from an attacker that may deal.
        if (facts.TargetIsPlayer || facts.TargetIsTamed && !choices.HurtTames) return FriendlyOutcome.Drop;
        if (!facts.AttackerMayDeal) return FriendlyOutcome.AsTheGame;
        if ((facts.SameKind && !choices.OwnKind) || facts.AttackerInNever || facts.AttackerIsBoss && !choices.Bosses || choices.SharePercent <= 0)
            return FriendlyOutcome.Drop;
        // For example, a SharePercent of 25 gives factor 0.25 and Scale. A share of 0 or less
        // never reaches here.
        factor = choices.SharePercent / 100f;
        return FriendlyOutcome.Scale;
    }
}
}
