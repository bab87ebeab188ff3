// Stand-in for the game's skills and player statistics: a character's skill levels (0 to 100) by type, raised by use,
// and the counts the game keeps of what a player did.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes = 12, Farming = 13, WoodCutting, Crafting = 107, Cooking = 105, Blacksmithing = 108 }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    /// <summary>Stand-in record, not the game's: every raise, as it was called.</summary>
    public readonly List<KeyValuePair<SkillType, float>> m_raises = new List<KeyValuePair<SkillType, float>>();

    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out float level) ? level : 0f;

    /// <summary>A skill's level as a share of its most, 0 to 1.</summary>
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;

    /// <summary>Use raises the skill by the amount, up to 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor)
    {
        m_raises.Add(new KeyValuePair<SkillType, float>(skillType, factor));
        m_levels[skillType] = System.Math.Min(100f, GetSkillLevel(skillType) + factor);
    }
}

public enum PlayerStatType { Cooked, CookingBonus, ItemStackChest }
