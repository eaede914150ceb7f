// Stand-in for the game's Skills: the skill kinds and the experience raised in each.
using System.Collections.Generic;

public class Skills
{
    public readonly Dictionary<SkillType, float> m_skillData = new Dictionary<SkillType, float>();

    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999,
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
            return;
        m_skillData.TryGetValue(skillType, out float value);
        // Here factor is only summed into one float per skill; the game raises a per-skill
        // accumulator that turns into levels.
        m_skillData[skillType] = value + factor;
    }

    public float GetSkillExperience(SkillType skillType) => m_skillData.TryGetValue(skillType, out float value) ? value : 0f;
}
