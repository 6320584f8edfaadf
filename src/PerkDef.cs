/*
 * Defines a perk: the skill whose points pay for it, its cost and its prerequisites. It also lists
 * the effects the perk grants, from stat offsets and health effects to building and weapon
 * bonuses, plus its label and position in the perk tree.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace PawnMastery;

public class PerkDef : Def
{
    public SkillDef skill;

    public int cost = 1;

    public List<string> prerequisites = new List<string>();

    public List<StatModifier> statOffsets = new List<StatModifier>();

    public List<HediffDef> hediffsToApply = new List<HediffDef>();

    public float collapseDamageReduction;

    public int constructionHPBonus;

    public List<WeaponBonusEntry> weaponBonuses = new List<WeaponBonusEntry>();

    public float constructionQualityCenterBonus;

    public int constructionQualityUpgrade;

    public float materialReturnFraction;

    public string treeLabel;

    public float uiX;

    public float uiY;

    public string TreeLabelCap
    {
        get
        {
            if (!string.IsNullOrEmpty(treeLabel))
            {
                return treeLabel.CapitalizeFirst();
            }

            return LabelCap;
        }
    }

    /// <summary>
    /// Prerequisite names are resolved against the def database each time this is enumerated. A
    /// name with no matching PerkDef is skipped silently and yields nothing.
    /// </summary>
    public IEnumerable<PerkDef> PrerequisiteDefs
    {
        get
        {
            for (int i = 0; i < prerequisites.Count; i++)
            {
                PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(prerequisites[i]);
                if (perk != null)
                {
                    yield return perk;
                }
            }
        }
    }
}
