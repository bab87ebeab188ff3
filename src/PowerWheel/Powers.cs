using UnityEngine;

namespace PowerWheel
{
    // The facts of a power for the local player, and the game's status effect
    // for a power by its name.
    internal static class Powers
    {
        internal static PowerFacts FactsOf(Player player, string power)
        {
            // Powers without a boss key leave BossBeaten null, which counts as unknown, not false.
            string bossKey = PowerRules.BossKeyOf(power);
            return new PowerFacts
            {
                Name = power,
                IsCurrent = player.GetGuardianPowerName() == power,
                TakenAtStone = player.HaveUniqueKey(power),
                BossBeaten = bossKey != null ? (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(bossKey)) : (bool?)null,
                // whether the power's boss trophy was placed, when trophies are known
                TrophyPlaced = GameHooks.TrophiesKnown && Trophies.Placed(player, power),
            };
        }

        internal static StatusEffect Find(string power)
        {
            if (ObjectDB.instance == null) return null;
            // The first status effect whose object name matches is used; null when the game's
            // database isn't loaded.
            foreach (StatusEffect seen in ObjectDB.instance.m_StatusEffects)
                if (seen != null && seen.name == power) return seen;
            return null;
        }
    }
}
