/*
 * Checks the mod's perk effects in play: stat offsets with explanation lines, reduced collapse
 * damage, melee bonuses from weapon-matched perks, raised quality, and builder hit points and
 * refunds on finished frames. Each test compares a colonist given perks through StartWith with one
 * without perks or with base weapon values.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace PawnMastery.Tests;

public class EffectTests : GameTest
{
    [Fact]
    public void AcquiredPerkOffsetsStatAndExplainsIt()
    {
        Pawn builder = Colonist(construction: 4);
        Pawn other = Colonist(construction: 4);
        StartWith(builder, "SolidFoundations");
        StatDef speed = DefDatabase<StatDef>.GetNamed("ConstructionSpeed");

        // The perk adds 0.1 to the base 1 and the explanation names it; the colonist without perks
        // stays at exactly 1 with no perk line.
        Assert.Equal(1.1f, speed.GetValue(builder), 4);
        Assert.Contains("Perks: +0.1", speed.GetExplanation(builder));
        Assert.Equal(1f, speed.GetValue(other));
        Assert.DoesNotContain("Perks", speed.GetExplanation(other));
    }

    [Fact]
    public void CollapseDamageIsCutForColonistsWithThePerkOnly()
    {
        Pawn survivor = Colonist(construction: 4, constructionPassion: Passion.Minor);
        Pawn other = Colonist(construction: 4);
        StartWith(survivor, "Thrift", "CollapseSurvivor");

        // Collapse damage of 10 takes only 7 off the perk holder (100 to 93), ordinary damage of
        // 10 is not cut (93 to 83), and the colonist without the perk loses the full 10.
        survivor.TakeDamage(new DamageInfo(10f, 0f, DamageInfo.SourceCategory.Collapse));
        Assert.Equal(93, survivor.HitPoints);
        survivor.TakeDamage(new DamageInfo(10f));
        Assert.Equal(83, survivor.HitPoints);
        other.TakeDamage(new DamageInfo(10f, 0f, DamageInfo.SourceCategory.Collapse));
        Assert.Equal(90, other.HitPoints);
    }

    /// <summary>
    /// Equips the weapon, builds a melee verb from the tool at that index of the weapon def, and
    /// returns the one damage record the hit produces; Single fails the test otherwise.
    /// </summary>
    private static DamageInfo Hit(Pawn attacker, string weapon, int tool, Thing target)
    {
        attacker.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(Thing(weapon));
        Verb_MeleeAttackDamage verb = new Verb_MeleeAttackDamage { caster = attacker, tool = Thing(weapon).tools[tool] };
        return verb.ApplyMeleeDamageToTarget(target).Single();
    }

    [Fact]
    public void MeleeHitsGainTheBonusesOfMatchingWeaponPerks()
    {
        Pawn fighter = Colonist(construction: 0, melee: 8);
        Pawn target = Colonist(construction: 0);
        StartWith(fighter, "BladeTraining", "SwordMaster");

        DamageInfo sword = Hit(fighter, "MeleeWeapon_LongSword", 1, target);
        // Both sword perks stack on the base 23 damage (to 28) and the base 0.3 penetration (to
        // 0.55), and the target loses those 28 points.
        Assert.Equal(23f + 2f + 3f, sword.Amount);
        Assert.Equal(0.3f + 0.1f + 0.15f, sword.ArmorPenetrationInt, 4);
        Assert.Equal(100 - 28, target.HitPoints);

        // The club matches neither perk, so it keeps 16 damage and 0.1 penetration, and a colonist
        // without perks hitting with the sword gets the bare 23.
        DamageInfo club = Hit(fighter, "MeleeWeapon_Club", 0, target);
        Assert.Equal(16f, club.Amount);
        Assert.Equal(0.1f, club.ArmorPenetrationInt, 4);
        Assert.Equal(23f, Hit(target, "MeleeWeapon_LongSword", 1, fighter).Amount);
    }

    [Fact]
    public void WeaponBonusEntryFiltersByDefCapacityAndTag()
    {
        ThingWithComps sword = (ThingWithComps)ThingMaker.MakeThing(Thing("MeleeWeapon_LongSword"));
        ThingWithComps club = (ThingWithComps)ThingMaker.MakeThing(Thing("MeleeWeapon_Club"));
        ThingWithComps steel = (ThingWithComps)ThingMaker.MakeThing(Thing("Steel"));
        // The sword passes the capacity filter and only the club the tag filter, steel passes
        // neither, and an entry with no filters accepts any thing, steel included, but rejects
        // null.
        WeaponBonusEntry byDef = new WeaponBonusEntry { weaponDefs = { Thing("MeleeWeapon_Club") } };
        WeaponBonusEntry byCapacity = new WeaponBonusEntry { requiredDamageCapacities = { DefDatabase<ToolCapacityDef>.GetNamed("Cut"), DefDatabase<ToolCapacityDef>.GetNamed("Stab") } };
        WeaponBonusEntry byTag = new WeaponBonusEntry { requiredWeaponTags = { "MedievalMeleeBasic" } };

        Assert.True(byDef.MatchesWeapon(club));
        Assert.False(byDef.MatchesWeapon(sword));
        Assert.True(byCapacity.MatchesWeapon(sword));
        Assert.False(byCapacity.MatchesWeapon(club));
        Assert.False(byCapacity.MatchesWeapon(steel));
        Assert.True(byTag.MatchesWeapon(club));
        Assert.False(byTag.MatchesWeapon(sword));
        Assert.False(byTag.MatchesWeapon(steel));
        Assert.True(new WeaponBonusEntry().MatchesWeapon(steel));
        Assert.False(new WeaponBonusEntry().MatchesWeapon(null));
    }

    private static List<QualityCategory> Qualities(Pawn pawn, SkillDef skill)
    {
        // Resetting the seed before every run gives both pawns the same random draws, so any
        // difference in the 400 results comes from perks alone.
        Rand.Seed = 7;
        return Enumerable.Range(0, 400).Select(_ => QualityUtility.GenerateQualityCreatedByPawn(pawn, skill)).ToList();
    }

    [Fact]
    public void MasterBuilderRaisesConstructionQualityOnly()
    {
        Pawn master = Colonist(construction: 8, melee: 8);
        Pawn plain = Colonist(construction: 8, melee: 8);
        StartWith(master, "SolidFoundations", "MasterBuilder");

        // The construction perk raises the average quality by about two categories, while
        // melee-made quality is identical item for item.
        double raised = Qualities(master, Construction).Average(q => (int)q) - Qualities(plain, Construction).Average(q => (int)q);
        Assert.InRange(raised, 1.7, 2.1);
        Assert.Equal(Qualities(plain, Melee), Qualities(master, Melee));

        // At level 20 with the perk, no result falls below Normal and Legendary shows up.
        master.skills.GetSkill(Construction).levelInt = 20;
        Assert.All(Qualities(master, Construction), q => Assert.InRange(q, QualityCategory.Normal, QualityCategory.Legendary));
        Assert.Contains(QualityCategory.Legendary, Qualities(master, Construction));
    }

    private Frame FrameWithMaterials(IntVec3 at, params (string def, int count)[] materials)
    {
        Frame frame = (Frame)Spawn("Frame_Wall", 1, at, map);
        foreach ((string def, int count) in materials)
            frame.resourceContainer.Add(Make(def, count));
        return frame;
    }

    [Fact]
    public void FinishedFrameGetsBuilderHitPointsAndReturnsMaterials()
    {
        Pawn builder = Colonist(construction: 8);
        StartWith(builder, "SolidFoundations", "Thrift");
        IntVec3 at = new IntVec3(3, 0, 3);

        // The wall ends at 300 plus 50 from the builder's perks, at full health, with the bonus
        // explained; 2 of the 8 steel come back, the silver does not, and the frame is gone.
        FrameWithMaterials(at, ("Steel", 8), ("Silver", 1)).CompleteConstruction(builder);

        Thing wall = map.thingGrid.ThingsAt(at).Single(t => t.def == Thing("Wall"));
        Assert.Equal(350, wall.MaxHitPoints);
        Assert.Equal(350, wall.HitPoints);
        Assert.Equal(350f, StatDefOf.MaxHitPoints.GetValue(wall));
        Assert.Contains("Builder's perks: +50", StatDefOf.MaxHitPoints.GetExplanation(wall));
        Assert.Equal(2, map.listerThings.ThingsOfDef(Thing("Steel")).Single().stackCount);
        Assert.Empty(map.listerThings.ThingsOfDef(Thing("Silver")));
        Assert.Empty(map.listerThings.ThingsOfDef(Thing("Frame_Wall")));
    }

    [Fact]
    public void FrameFinishedWithoutPerksGivesNoBonus()
    {
        Pawn builder = Colonist(construction: 8);
        game.FinalizeInit();
        IntVec3 at = new IntVec3(4, 0, 4);

        // Without perks the wall keeps 300 hit points and all 8 steel is used up.
        FrameWithMaterials(at, ("Steel", 8)).CompleteConstruction(builder);

        Thing wall = map.thingGrid.ThingsAt(at).Single();
        Assert.Equal(300, wall.MaxHitPoints);
        Assert.DoesNotContain("Builder's perks", StatDefOf.MaxHitPoints.GetExplanation(wall));
        Assert.Empty(map.listerThings.ThingsOfDef(Thing("Steel")));
    }
}
