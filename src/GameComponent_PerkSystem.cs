/*
 * Keeps per-pawn perk state for the whole game and awards, spends, refunds and totals perk points.
 * Entries live in a saved list plus an unsaved dictionary keyed by thingIDNumber, which is rebuilt
 * after loading. A pawn's first seeding gives points from its current skill levels and passions.
 * NotifySkillLevelReached then pays milestones as levels rise, AcquirePerk spends the points, and
 * the Get methods sum the effects of acquired perks. FinalizeInit injects the stat parts, the
 * inspector tab and the building HP comp into defs, then seeds colonists on maps and in caravans;
 * the constructor already injects the HP comp, before a save's buildings are loaded.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace PawnMastery;

public class GameComponent_PerkSystem : GameComponent
{
    /// <summary>
    /// This is the saved list; _lookup indexes the same objects by pawnID and is not saved, so it
    /// is rebuilt from this list after loading.
    /// </summary>
    private List<PawnPerkData> _pawnDataList = new List<PawnPerkData>();

    private Dictionary<int, PawnPerkData> _lookup = new Dictionary<int, PawnPerkData>();

    /// <summary>
    /// A game is made before its save is read, so building defs get the HP comp here, before the
    /// loaded buildings create their comps and read their saved bonus.
    /// </summary>
    public GameComponent_PerkSystem(Game game)
    {
        InjectBuilderPerkHP();
    }

    /// <summary>
    /// Adds the new entry to both the list and the dictionary so the two stay in step; an entry
    /// made here has no points and no passion bonus yet.
    /// </summary>
    private PawnPerkData GetOrCreate(int pawnID)
    {
        if (!_lookup.TryGetValue(pawnID, out var data))
        {
            data = new PawnPerkData
            {
                pawnID = pawnID
            };
            _pawnDataList.Add(data);
            _lookup[pawnID] = data;
        }

        return data;
    }

    /// <summary>
    /// Seeds a pawn's entry once, when the pawn is first seen. For each skill at level 1 or higher
    /// it records that level as the highest reached and grants the table's total up to it, then
    /// adds the passion bonus. For example, level 9 with rewards at 4 worth 1 and at 8 worth 2
    /// gives 3 points. An existing entry, however it was created, counts as already seeded, and
    /// pawns without skills get no entry.
    /// </summary>
    private void EnsureInitialized(Pawn pawn)
    {
        if (pawn?.skills == null || _lookup.ContainsKey(pawn.thingIDNumber))
        {
            return;
        }

        PawnPerkData data = GetOrCreate(pawn.thingIDNumber);
        foreach (SkillRecord skill in pawn.skills.skills)
        {
            int level = skill.Level;
            if (level >= 1)
            {
                string defName = skill.def.defName;
                PerkPointTableDef table = FindTable(skill.def);
                // The level is recorded even for skills that have no table, so later milestone
                // checks start from it.
                data.maxReachedLevels[defName] = level;
                if (table != null)
                {
                    data.perkPoints[defName] = table.GetTotalPointsUpToLevel(level);
                }
            }
        }

        ApplyPassionBonusIfNeeded(pawn, data);
    }

    /// <summary>
    /// Adds the passion bonus to each passionate skill once per pawn; the passionBonusApplied flag
    /// stops repeats on later loads or calls. A skill with no points yet starts from 0, so Major
    /// passion alone gives 5.
    /// </summary>
    private static void ApplyPassionBonusIfNeeded(Pawn pawn, PawnPerkData data)
    {
        if (data.passionBonusApplied || pawn?.skills == null)
        {
            return;
        }

        foreach (SkillRecord skill in pawn.skills.skills)
        {
            int passionBonus = GetPassionBonus(skill.passion);
            if (passionBonus > 0)
            {
                string defName = skill.def.defName;
                data.perkPoints.TryGetValue(defName, out var points);
                data.perkPoints[defName] = points + passionBonus;
            }
        }

        data.passionBonusApplied = true;
    }

    private static int GetPassionBonus(Passion passion)
    {
        if (passion == Passion.Major)
        {
            return 5;
        }

        if (passion == Passion.Minor)
        {
            return 2;
        }

        return 0;
    }
    /// <summary>
    /// Scans all tables on each call and returns the first whose skill matches, or null when the
    /// skill has none, which callers treat as no points.
    /// </summary>
    private static PerkPointTableDef FindTable(SkillDef skill)
    {
        List<PerkPointTableDef> tables = DefDatabase<PerkPointTableDef>.AllDefsListForReading;
        for (int i = 0; i < tables.Count; i++)
        {
            if (tables[i].skill == skill)
            {
                return tables[i];
            }
        }

        return null;
    }

    /// <summary>
    /// If two entries share a pawnID, the later one replaces the earlier in the dictionary.
    /// </summary>
    private void RebuildLookup()
    {
        _lookup.Clear();
        for (int i = 0; i < _pawnDataList.Count; i++)
        {
            _lookup[_pawnDataList[i].pawnID] = _pawnDataList[i];
        }
    }

    /// <summary>
    /// Pays the rewards for every level between the highest one already counted and newLevel.
    /// Skipped levels therefore lose nothing, and levels that are lost and regained are not paid
    /// twice. For example, highest counted 5, newLevel 8, and rewards at 6 worth 1 and at 8 worth 2
    /// give 3 points. Skills without a table are ignored, and no message appears when the sum is 0.
    /// </summary>
    public void NotifySkillLevelReached(Pawn pawn, SkillDef skill, int newLevel)
    {
        PerkPointTableDef table = FindTable(skill);
        if (table == null)
        {
            return;
        }

        // Seeding must come first. A pawn seen for the first time has its current level recorded
        // and paid during seeding, so the comparison below returns instead of paying those levels
        // again.
        EnsureInitialized(pawn);
        PawnPerkData data = GetOrCreate(pawn.thingIDNumber);
        string defName = skill.defName;
        data.maxReachedLevels.TryGetValue(defName, out var maxReached);
        if (newLevel <= maxReached)
        {
            return;
        }

        int award = 0;
        for (int i = maxReached + 1; i <= newLevel; i++)
        {
            award += table.GetPointsForLevel(i);
        }

        // The new highest level is stored even when these levels carried no reward.
        data.maxReachedLevels[defName] = newLevel;
        if (award > 0)
        {
            data.perkPoints.TryGetValue(defName, out var points);
            data.perkPoints[defName] = points + award;
            Messages.Message("PM_PerkPointAwarded".Translate(pawn.LabelShortCap, skill.LabelCap), pawn, MessageTypeDefOf.PositiveEvent);
        }
    }

    /// <summary>
    /// Unlike the other getters, this one seeds the pawn's entry first, so calling it adds a
    /// skilled pawn to the system.
    /// </summary>
    public int GetPerkPoints(Pawn pawn, SkillDef skill)
    {
        EnsureInitialized(pawn);
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0;
        }

        return data.perkPoints.TryGetValue(skill.defName, out int points) ? points : 0;
    }

    /// <summary>
    /// Only reads: an unknown pawn has no perks, and no entry is created.
    /// </summary>
    public bool HasPerk(Pawn pawn, PerkDef perk)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return false;
        }

        return data.acquiredPerks.Contains(perk.defName);
    }

    private static readonly List<string> _empty = new List<string>();

    /// <summary>
    /// Returns the stored list itself, so changes a caller makes change the pawn's perks; unknown
    /// pawns all get one shared empty list.
    /// </summary>
    public List<string> GetAcquiredPerkNames(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return _empty;
        }

        return data.acquiredPerks;
    }

    /// <summary>
    /// Sums collapseDamageReduction over every acquired perk of any skill, and names with no
    /// matching PerkDef add nothing. The getters below follow the same pattern of summing one field
    /// over the acquired perks.
    /// </summary>
    public float GetCollapseDamageReduction(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0f;
        }

        float total = 0f;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk != null)
            {
                total += perk.collapseDamageReduction;
            }
        }

        return total;
    }

    public int GetConstructionHPBonus(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0;
        }

        int total = 0;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk != null)
            {
                total += perk.constructionHPBonus;
            }
        }

        return total;
    }

    /// <summary>
    /// Total cost of the acquired perks tied to this skill, computed from the current def costs
    /// rather than stored at purchase.
    /// </summary>
    public int GetSpentPerkPoints(Pawn pawn, SkillDef skill)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0;
        }

        int total = 0;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk != null && perk.skill == skill)
            {
                total += perk.cost;
            }
        }

        return total;
    }

    /// <summary>
    /// Refunds the current cost of each of the pawn's perks for this skill, then removes those
    /// perks and the first health effect of each def they list. For example, perks costing 1 and 2
    /// with 3 points left give 6. Names are collected first and removed afterwards, so the removal
    /// does not shift indexes under the running loop. Unknown pawns are left untouched and get no
    /// message.
    /// </summary>
    public void ResetSkillPerks(Pawn pawn, SkillDef skill)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return;
        }

        string defName = skill.defName;
        List<string> toRemove = new List<string>();
        int refund = 0;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk == null || perk.skill != skill)
            {
                continue;
            }

            toRemove.Add(data.acquiredPerks[i]);
            refund += perk.cost;
            for (int j = 0; j < perk.hediffsToApply.Count; j++)
            {
                Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(perk.hediffsToApply[j]);
                if (hediff != null)
                {
                    pawn.health.RemoveHediff(hediff);
                }
            }
        }

        for (int k = 0; k < toRemove.Count; k++)
        {
            data.acquiredPerks.Remove(toRemove[k]);
        }

        data.perkPoints.TryGetValue(defName, out var points);
        data.perkPoints[defName] = points + refund;
        Messages.Message("PM_ResetDone".Translate(pawn.LabelShortCap, skill.LabelCap), pawn, MessageTypeDefOf.PositiveEvent);
    }
    /// <summary>
    /// Rebuilds the skill's points from the pawn's present state rather than from its history.
    /// After dropping the skill's perks and their health effects, points become the table total at
    /// the current level plus the passion bonus. For example, level 8 with rewards at 4 worth 1 and
    /// at 8 worth 2, plus Major passion, gives 3 + 5 = 8. The passion bonus is added whatever
    /// passionBonusApplied holds.
    /// </summary>
    public void RecalculateSkillPerkPoints(Pawn pawn, SkillDef skill)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return;
        }

        string defName = skill.defName;

        // 取得済み特技をリストから除去（ポイント返却なし）
        List<string> toRemove = new List<string>();
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk == null || perk.skill != skill)
            {
                continue;
            }

            toRemove.Add(data.acquiredPerks[i]);
            for (int j = 0; j < perk.hediffsToApply.Count; j++)
            {
                Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(perk.hediffsToApply[j]);
                if (hediff != null)
                {
                    pawn.health.RemoveHediff(hediff);
                }
            }
        }
        for (int k = 0; k < toRemove.Count; k++)
        {
            data.acquiredPerks.Remove(toRemove[k]);
        }

        // 現在レベルと情熱から事実上の値を再計算
        SkillRecord skillRecord = pawn.skills?.GetSkill(skill);
        int level = skillRecord?.Level ?? 0;

        PerkPointTableDef table = FindTable(skill);
        int levelReward = (table != null) ? table.GetTotalPointsUpToLevel(level) : 0;

        int passionBonus = GetPassionBonus(skillRecord?.passion ?? Passion.None);
        data.perkPoints[defName] = levelReward + passionBonus;

        // A level of 0, or a missing skill record, leaves the stored highest level as it was.
        if (level > 0)
        {
            data.maxReachedLevels[defName] = level;
        }

        Log.Message($"[PawnMastery] Recalculated {pawn.LabelShortCap} / {skill.LabelCap}: " +
            $"level={levelReward} passion={passionBonus} total={levelReward + passionBonus}");
    }

    /// <summary>
    /// Only perks of the given skill count here and in GetConstructionQualityUpgrade, while
    /// GetMaterialReturnFraction sums over all perks.
    /// </summary>
    public float GetConstructionQualityCenterBonus(Pawn pawn, SkillDef skill)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0f;
        }

        float total = 0f;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk != null && perk.skill == skill)
            {
                total += perk.constructionQualityCenterBonus;
            }
        }

        return total;
    }

    public int GetConstructionQualityUpgrade(Pawn pawn, SkillDef skill)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0;
        }

        int total = 0;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk != null && perk.skill == skill)
            {
                total += perk.constructionQualityUpgrade;
            }
        }

        return total;
    }

    public float GetMaterialReturnFraction(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0f;
        }

        float total = 0f;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk != null)
            {
                total += perk.materialReturnFraction;
            }
        }

        return total;
    }

    /// <summary>
    /// Every matching offset entry is added, so a perk that lists the same stat twice counts twice;
    /// two perks at +0.1 each give +0.2.
    /// </summary>
    public float GetStatOffset(Pawn pawn, StatDef stat)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var data))
        {
            return 0f;
        }

        float total = 0f;
        for (int i = 0; i < data.acquiredPerks.Count; i++)
        {
            PerkDef perk = DefDatabase<PerkDef>.GetNamedSilentFail(data.acquiredPerks[i]);
            if (perk != null)
            {
                for (int j = 0; j < perk.statOffsets.Count; j++)
                {
                    if (perk.statOffsets[j].stat == stat)
                    {
                        total += perk.statOffsets[j].value;
                    }
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Fails without spending when the skill has no points entry, has too few points, or the perk
    /// is already owned. On success it deducts the cost, records the perk and adds each listed
    /// health effect the pawn lacks; 3 points and cost 2 leave 1. The entry is created even when
    /// the purchase fails.
    /// </summary>
    public bool AcquirePerk(Pawn pawn, PerkDef perk)
    {
        PawnPerkData data = GetOrCreate(pawn.thingIDNumber);
        string defName = perk.skill.defName;
        if (!data.perkPoints.TryGetValue(defName, out var points) || points < perk.cost)
        {
            return false;
        }

        if (data.acquiredPerks.Contains(perk.defName))
        {
            return false;
        }

        data.perkPoints[defName] = points - perk.cost;
        data.acquiredPerks.Add(perk.defName);
        for (int i = 0; i < perk.hediffsToApply.Count; i++)
        {
            HediffDef hediffDef = perk.hediffsToApply[i];
            if (!pawn.health.hediffSet.HasHediff(hediffDef))
            {
                pawn.health.AddHediff(hediffDef);
            }
        }

        Messages.Message("PM_PerkAcquired".Translate(pawn.LabelShortCap, perk.LabelCap), pawn, MessageTypeDefOf.PositiveEvent);
        return true;
    }

    /// <summary>
    /// Runs each time a game is started or loaded, so every injection guards against adding
    /// duplicates. The first two loops seed colonists on maps and in caravans. The last two apply
    /// the passion bonus to entries that already existed, such as loaded ones, because
    /// EnsureInitialized returns early for those.
    /// </summary>
    public override void FinalizeInit()
    {
        base.FinalizeInit();
        InjectStatParts();
        InjectITab();
        InjectBuilderPerkHP();

        foreach (Map map in Find.Maps)
        {
            foreach (Pawn colonist in map.mapPawns.FreeColonists)
            {
                EnsureInitialized(colonist);
            }
        }

        if (Find.WorldObjects?.Caravans != null)
        {
            foreach (Caravan caravan in Find.WorldObjects.Caravans)
            {
                foreach (Pawn pawn in caravan.PawnsListForReading)
                {
                    if (pawn.IsColonist)
                    {
                        EnsureInitialized(pawn);
                    }
                }
            }
        }

        foreach (Map map in Find.Maps)
        {
            foreach (Pawn colonist in map.mapPawns.FreeColonists)
            {
                if (_lookup.TryGetValue(colonist.thingIDNumber, out var data))
                {
                    ApplyPassionBonusIfNeeded(colonist, data);
                }
            }
        }

        if (Find.WorldObjects?.Caravans != null)
        {
            foreach (Caravan caravan in Find.WorldObjects.Caravans)
            {
                foreach (Pawn pawn in caravan.PawnsListForReading)
                {
                    if (pawn.IsColonist && _lookup.TryGetValue(pawn.thingIDNumber, out var data))
                    {
                        ApplyPassionBonusIfNeeded(pawn, data);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the perks tab type to every humanlike race def that lacks it. The resolved tab list
    /// also gets the shared tab instance, because adding only the type leaves an already resolved
    /// list unchanged. The count covers only defs that gained the type.
    /// </summary>
    private static void InjectITab()
    {
        Type type = typeof(ITab_Perks);
        int count = 0;
        foreach (ThingDef item in DefDatabase<ThingDef>.AllDefs)
        {
            if (item.race == null || !item.race.Humanlike)
            {
                continue;
            }

            if (item.inspectorTabs == null)
            {
                item.inspectorTabs = new List<Type>();
            }

            if (item.inspectorTabs.Contains(type))
            {
                continue;
            }

            item.inspectorTabs.Add(type);
            if (item.inspectorTabsResolved == null)
            {
                item.inspectorTabsResolved = new List<InspectTabBase>();
            }

            if (!item.inspectorTabsResolved.Exists((InspectTabBase t) => t is ITab_Perks))
            {
                item.inspectorTabsResolved.Add(InspectTabManager.GetSharedInstance(type));
            }

            count++;
        }

        if (count > 0)
        {
            Log.Message($"[PawnMastery] Injected ITab_Perks into {count} humanlike ThingDefs.");
        }
    }

    /// <summary>
    /// Adds the HP comp properties to every building def that lacks them, reusing one properties
    /// object for all of them.
    /// </summary>
    private static void InjectBuilderPerkHP()
    {
        CompProperties_BuilderPerkHP compProperties = new CompProperties_BuilderPerkHP();
        int count = 0;
        foreach (ThingDef item in DefDatabase<ThingDef>.AllDefs)
        {
            if (item.category != ThingCategory.Building)
            {
                continue;
            }

            if (item.comps == null)
            {
                item.comps = new List<CompProperties>();
            }

            if (item.comps.Exists((CompProperties c) => c is CompProperties_BuilderPerkHP))
            {
                continue;
            }

            item.comps.Add(compProperties);
            count++;
        }

        if (count > 0)
        {
            Log.Message($"[PawnMastery] Injected Comp_BuilderPerkHP into {count} building ThingDefs.");
        }
    }

    /// <summary>
    /// Adds one StatPart_PerkBonus to each stat named in any perk's offsets. The set stops a stat
    /// from being handled twice in one pass. The scan of existing parts stops a second part from
    /// being added when this runs again on a later load.
    /// </summary>
    private static void InjectStatParts()
    {
        HashSet<StatDef> handled = new HashSet<StatDef>();
        foreach (PerkDef item in DefDatabase<PerkDef>.AllDefs)
        {
            for (int i = 0; i < item.statOffsets.Count; i++)
            {
                StatDef stat = item.statOffsets[i].stat;
                if (stat == null || handled.Contains(stat))
                {
                    continue;
                }

                handled.Add(stat);
                if (stat.parts == null)
                {
                    stat.parts = new List<StatPart>();
                }

                bool hasPart = false;
                for (int j = 0; j < stat.parts.Count; j++)
                {
                    if (stat.parts[j] is StatPart_PerkBonus)
                    {
                        hasPart = true;
                        break;
                    }
                }

                if (!hasPart)
                {
                    stat.parts.Add(new StatPart_PerkBonus(stat));
                }
            }
        }
    }

    /// <summary>
    /// Only the list is saved. In PostLoadInit a missing list becomes empty and the dictionary is
    /// rebuilt, because every lookup-based method reads it.
    /// </summary>
    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Collections.Look(ref _pawnDataList, "pawnPerkData", LookMode.Deep);
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            if (_pawnDataList == null)
            {
                _pawnDataList = new List<PawnPerkData>();
            }

            RebuildLookup();
        }
    }
}
