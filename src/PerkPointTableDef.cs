/*
 * Maps levels of one skill to point rewards. GetPointsForLevel gives the reward for exactly one
 * level: the first matching entry, or 0 if none matches. GetTotalPointsUpToLevel sums every entry
 * at or below a level, so rewards (4,1), (8,2) and (12,3) total 3 up to level 10.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace PawnMastery;

public class LevelReward
{
    public int level;

    public int points;
}

public class PerkPointTableDef : Def
{
    public SkillDef skill;

    public List<LevelReward> rewards = new List<LevelReward>();

    public int GetPointsForLevel(int level)
    {
        for (int i = 0; i < rewards.Count; i++)
        {
            if (rewards[i].level == level)
            {
                return rewards[i].points;
            }
        }

        return 0;
    }

    public int GetTotalPointsUpToLevel(int maxLevel)
    {
        int total = 0;
        for (int i = 0; i < rewards.Count; i++)
        {
            if (rewards[i].level <= maxLevel)
            {
                total += rewards[i].points;
            }
        }

        return total;
    }
}
