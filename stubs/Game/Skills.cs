// Stand-in for the game's skills and player statistics: a character's skill levels (0 to 100) by type, raised by use,
// and the counts the game keeps of what a player did.
using System.Collections.Generic;

public class Skills
{
    public enum SkillType { None, Cooking }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out float level) ? level : 0f;

    /// <summary>A skill's level as a share of its most, 0 to 1.</summary>
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;

    /// <summary>Use raises the skill by the amount, up to 100.</summary>
    public void RaiseSkill(SkillType type, float amount) => m_levels[type] = System.Math.Min(100f, GetSkillLevel(type) + amount);
}

public enum PlayerStatType { Cooked, CookingBonus }
