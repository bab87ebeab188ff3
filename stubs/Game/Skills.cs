// Stand-in for the game's skills: each character's skill levels, raised a step at a time; a level is reached when its
// steps add up to the level's worth, and what is left over is thrown away.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Pickaxes = 12, Farming = 13, Crafting = 107, Cooking = 105, Blacksmithing = 108 }

    /// <summary>How many steps a level takes.</summary>
    public const float StepsPerLevel = 3f;

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_accumulator = new Dictionary<SkillType, float>();
    /// <summary>Stand-in record, not the game's: every raise, as it was called.</summary>
    public readonly List<KeyValuePair<SkillType, float>> m_raises = new List<KeyValuePair<SkillType, float>>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    /// <summary>The level as a share of the highest, 100.</summary>
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        m_raises.Add(new KeyValuePair<SkillType, float>(skillType, factor));
        float steps = (m_accumulator.TryGetValue(skillType, out float had) ? had : 0f) + factor;
        if (steps >= StepsPerLevel)
        {
            m_levels[skillType] = GetSkillLevel(skillType) + 1f;
            steps = 0f;
        }
        m_accumulator[skillType] = steps;
    }
}
