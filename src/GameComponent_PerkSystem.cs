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
        if (!_lookup.TryGetValue(pawnID, out var value))
        {
            value = new PawnPerkData
            {
                pawnID = pawnID
            };
            _pawnDataList.Add(value);
            _lookup[pawnID] = value;
        }

        return value;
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

        PawnPerkData orCreate = GetOrCreate(pawn.thingIDNumber);
        foreach (SkillRecord skill in pawn.skills.skills)
        {
            int level = skill.Level;
            if (level >= 1)
            {
                string defName = skill.def.defName;
                PerkPointTableDef perkPointTableDef = FindTable(skill.def);
                // The level is recorded even for skills that have no table, so later milestone
                // checks start from it.
                orCreate.maxReachedLevels[defName] = level;
                if (perkPointTableDef != null)
                {
                    orCreate.perkPoints[defName] = perkPointTableDef.GetTotalPointsUpToLevel(level);
                }
            }
        }

        ApplyPassionBonusIfNeeded(pawn, orCreate);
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
                data.perkPoints.TryGetValue(defName, out var value);
                data.perkPoints[defName] = value + passionBonus;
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
        List<PerkPointTableDef> allDefsListForReading = DefDatabase<PerkPointTableDef>.AllDefsListForReading;
        for (int i = 0; i < allDefsListForReading.Count; i++)
        {
            if (allDefsListForReading[i].skill == skill)
            {
                return allDefsListForReading[i];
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
        PerkPointTableDef perkPointTableDef = FindTable(skill);
        if (perkPointTableDef == null)
        {
            return;
        }

        // Seeding must come first. A pawn seen for the first time has its current level recorded
        // and paid during seeding, so the comparison below returns instead of paying those levels
        // again.
        EnsureInitialized(pawn);
        PawnPerkData orCreate = GetOrCreate(pawn.thingIDNumber);
        string defName = skill.defName;
        orCreate.maxReachedLevels.TryGetValue(defName, out var value);
        if (newLevel <= value)
        {
            return;
        }

        int num = 0;
        for (int i = value + 1; i <= newLevel; i++)
        {
            num += perkPointTableDef.GetPointsForLevel(i);
        }

        // The new highest level is stored even when these levels carried no reward.
        orCreate.maxReachedLevels[defName] = newLevel;
        if (num > 0)
        {
            orCreate.perkPoints.TryGetValue(defName, out var value2);
            orCreate.perkPoints[defName] = value2 + num;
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
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0;
        }

        int value2;
        return value.perkPoints.TryGetValue(skill.defName, out value2) ? value2 : 0;
    }

    /// <summary>
    /// Only reads: an unknown pawn has no perks, and no entry is created.
    /// </summary>
    public bool HasPerk(Pawn pawn, PerkDef perk)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return false;
        }

        return value.acquiredPerks.Contains(perk.defName);
    }

    private static readonly List<string> _empty = new List<string>();

    /// <summary>
    /// Returns the stored list itself, so changes a caller makes change the pawn's perks; unknown
    /// pawns all get one shared empty list.
    /// </summary>
    public List<string> GetAcquiredPerkNames(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return _empty;
        }

        return value.acquiredPerks;
    }

    /// <summary>
    /// Sums collapseDamageReduction over every acquired perk of any skill, and names with no
    /// matching PerkDef add nothing. The getters below follow the same pattern of summing one field
    /// over the acquired perks.
    /// </summary>
    public float GetCollapseDamageReduction(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0f;
        }

        float num = 0f;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail != null)
            {
                num += namedSilentFail.collapseDamageReduction;
            }
        }

        return num;
    }

    public int GetConstructionHPBonus(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0;
        }

        int num = 0;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail != null)
            {
                num += namedSilentFail.constructionHPBonus;
            }
        }

        return num;
    }

    /// <summary>
    /// Total cost of the acquired perks tied to this skill, computed from the current def costs
    /// rather than stored at purchase.
    /// </summary>
    public int GetSpentPerkPoints(Pawn pawn, SkillDef skill)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0;
        }

        int num = 0;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail != null && namedSilentFail.skill == skill)
            {
                num += namedSilentFail.cost;
            }
        }

        return num;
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
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return;
        }

        string defName = skill.defName;
        List<string> list = new List<string>();
        int num = 0;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail == null || namedSilentFail.skill != skill)
            {
                continue;
            }

            list.Add(value.acquiredPerks[i]);
            num += namedSilentFail.cost;
            for (int j = 0; j < namedSilentFail.hediffsToApply.Count; j++)
            {
                Hediff firstHediffOfDef = pawn.health.hediffSet.GetFirstHediffOfDef(namedSilentFail.hediffsToApply[j]);
                if (firstHediffOfDef != null)
                {
                    pawn.health.RemoveHediff(firstHediffOfDef);
                }
            }
        }

        for (int k = 0; k < list.Count; k++)
        {
            value.acquiredPerks.Remove(list[k]);
        }

        value.perkPoints.TryGetValue(defName, out var value2);
        value.perkPoints[defName] = value2 + num;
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
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return;
        }

        string defName = skill.defName;

        // 取得済み特技をリストから除去（ポイント返却なし）
        List<string> list = new List<string>();
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail == null || namedSilentFail.skill != skill)
            {
                continue;
            }

            list.Add(value.acquiredPerks[i]);
            for (int j = 0; j < namedSilentFail.hediffsToApply.Count; j++)
            {
                Hediff firstHediffOfDef = pawn.health.hediffSet.GetFirstHediffOfDef(namedSilentFail.hediffsToApply[j]);
                if (firstHediffOfDef != null)
                {
                    pawn.health.RemoveHediff(firstHediffOfDef);
                }
            }
        }
        for (int k = 0; k < list.Count; k++)
        {
            value.acquiredPerks.Remove(list[k]);
        }

        // 現在レベルと情熱から事実上の値を再計算
        SkillRecord skillRecord = pawn.skills?.GetSkill(skill);
        int newTotal = skillRecord?.Level ?? 0;

        PerkPointTableDef perkPointTableDef = FindTable(skill);
        int levelReward = (perkPointTableDef != null) ? perkPointTableDef.GetTotalPointsUpToLevel(newTotal) : 0;

        int passionBonus = GetPassionBonus(skillRecord?.passion ?? Passion.None);
        value.perkPoints[defName] = levelReward + passionBonus;

        // A level of 0, or a missing skill record, leaves the stored highest level as it was.
        if (newTotal > 0)
        {
            value.maxReachedLevels[defName] = newTotal;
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
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0f;
        }

        float num = 0f;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail != null && namedSilentFail.skill == skill)
            {
                num += namedSilentFail.constructionQualityCenterBonus;
            }
        }

        return num;
    }

    public int GetConstructionQualityUpgrade(Pawn pawn, SkillDef skill)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0;
        }

        int num = 0;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail != null && namedSilentFail.skill == skill)
            {
                num += namedSilentFail.constructionQualityUpgrade;
            }
        }

        return num;
    }

    public float GetMaterialReturnFraction(Pawn pawn)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0f;
        }

        float num = 0f;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail != null)
            {
                num += namedSilentFail.materialReturnFraction;
            }
        }

        return num;
    }

    /// <summary>
    /// Every matching offset entry is added, so a perk that lists the same stat twice counts twice;
    /// two perks at +0.1 each give +0.2.
    /// </summary>
    public float GetStatOffset(Pawn pawn, StatDef stat)
    {
        if (!_lookup.TryGetValue(pawn.thingIDNumber, out var value))
        {
            return 0f;
        }

        float num = 0f;
        for (int i = 0; i < value.acquiredPerks.Count; i++)
        {
            PerkDef namedSilentFail = DefDatabase<PerkDef>.GetNamedSilentFail(value.acquiredPerks[i]);
            if (namedSilentFail != null)
            {
                for (int j = 0; j < namedSilentFail.statOffsets.Count; j++)
                {
                    if (namedSilentFail.statOffsets[j].stat == stat)
                    {
                        num += namedSilentFail.statOffsets[j].value;
                    }
                }
            }
        }

        return num;
    }

    /// <summary>
    /// Fails without spending when the skill has no points entry, has too few points, or the perk
    /// is already owned. On success it deducts the cost, records the perk and adds each listed
    /// health effect the pawn lacks; 3 points and cost 2 leave 1. The entry is created even when
    /// the purchase fails.
    /// </summary>
    public bool AcquirePerk(Pawn pawn, PerkDef perk)
    {
        PawnPerkData orCreate = GetOrCreate(pawn.thingIDNumber);
        string defName = perk.skill.defName;
        if (!orCreate.perkPoints.TryGetValue(defName, out var value) || value < perk.cost)
        {
            return false;
        }

        if (orCreate.acquiredPerks.Contains(perk.defName))
        {
            return false;
        }

        orCreate.perkPoints[defName] = value - perk.cost;
        orCreate.acquiredPerks.Add(perk.defName);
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
            foreach (Pawn freeColonist in map.mapPawns.FreeColonists)
            {
                EnsureInitialized(freeColonist);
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

        foreach (Map map2 in Find.Maps)
        {
            foreach (Pawn freeColonist2 in map2.mapPawns.FreeColonists)
            {
                if (_lookup.TryGetValue(freeColonist2.thingIDNumber, out var value))
                {
                    ApplyPassionBonusIfNeeded(freeColonist2, value);
                }
            }
        }

        if (Find.WorldObjects?.Caravans != null)
        {
            foreach (Caravan caravan2 in Find.WorldObjects.Caravans)
            {
                foreach (Pawn pawn2 in caravan2.PawnsListForReading)
                {
                    if (pawn2.IsColonist && _lookup.TryGetValue(pawn2.thingIDNumber, out var value2))
                    {
                        ApplyPassionBonusIfNeeded(pawn2, value2);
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
        int num = 0;
        IEnumerable<ThingDef> allDefs = DefDatabase<ThingDef>.AllDefs;
        foreach (ThingDef item in allDefs)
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

            num++;
        }

        if (num > 0)
        {
            Log.Message($"[PawnMastery] Injected ITab_Perks into {num} humanlike ThingDefs.");
        }
    }

    /// <summary>
    /// Adds the HP comp properties to every building def that lacks them, reusing one properties
    /// object for all of them.
    /// </summary>
    private static void InjectBuilderPerkHP()
    {
        CompProperties_BuilderPerkHP compProperties = new CompProperties_BuilderPerkHP();
        int num = 0;
        IEnumerable<ThingDef> allDefs = DefDatabase<ThingDef>.AllDefs;
        foreach (ThingDef item in allDefs)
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
            num++;
        }

        if (num > 0)
        {
            Log.Message($"[PawnMastery] Injected Comp_BuilderPerkHP into {num} building ThingDefs.");
        }
    }

    /// <summary>
    /// Adds one StatPart_PerkBonus to each stat named in any perk's offsets. The set stops a stat
    /// from being handled twice in one pass. The scan of existing parts stops a second part from
    /// being added when this runs again on a later load.
    /// </summary>
    private static void InjectStatParts()
    {
        HashSet<StatDef> hashSet = new HashSet<StatDef>();
        IEnumerable<PerkDef> allDefs = DefDatabase<PerkDef>.AllDefs;
        foreach (PerkDef item in allDefs)
        {
            for (int i = 0; i < item.statOffsets.Count; i++)
            {
                StatDef stat = item.statOffsets[i].stat;
                if (stat == null || hashSet.Contains(stat))
                {
                    continue;
                }

                hashSet.Add(stat);
                if (stat.parts == null)
                {
                    stat.parts = new List<StatPart>();
                }

                bool flag = false;
                for (int j = 0; j < stat.parts.Count; j++)
                {
                    if (stat.parts[j] is StatPart_PerkBonus)
                    {
                        flag = true;
                        break;
                    }
                }

                if (!flag)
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
