/*
 * Checks what loading the mod and starting a game do: Harmony patches and type registration,
 * injection of stat parts, the inspector tab and the building comp, seeding of perk points for
 * colonists, level-up rewards, and keeping all of it through save and load.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace PawnMastery.Tests;

public class LoadTests : GameTest
{
    [Fact]
    public void ModLoadPatchesTheGameAndRegistersItsTypes()
    {
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(SkillRecord), nameof(SkillRecord.Learn))));
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
        game.FinalizeInit();
        // A bonus of 10 on the wall's comp lifts its 300 maximum hit points to 310.
        Thing wall = ThingMaker.MakeThing(Thing("Wall"));
        wall.TryGetComp<Comp_BuilderPerkHP>().bonusMaxHP = 10;
        Assert.Equal(310, wall.MaxHitPoints);
        Assert.Same(typeof(PerkDef), GenTypes.GetTypeInAnyAssembly("PerkDef"));
        Assert.Same(typeof(PerkDef), GenTypes.GetTypeInAnyAssembly("PawnMastery.PerkDef"));
        Assert.Matches(@"\[PawnMastery\] Injected \d+ types into GenTypes lookup\.", LoadLog);
    }

    [Fact]
    public void GameStartInjectsPartsTabCompAndSeedsColonistsOnce()
    {
        Pawn builder = Colonist(construction: 9, constructionPassion: Passion.Major);
        Pawn traveller = Colonist(construction: 4, constructionPassion: Passion.Minor);
        // The traveller is despawned into a caravan, so seeding must reach colonists off the map;
        // the two FinalizeInit calls check that injection and seeding happen once.
        traveller.DeSpawn();
        game.worldObjects.caravans.Add(new RimWorld.Planet.Caravan { pawns = { traveller } });

        game.FinalizeInit();
        game.FinalizeInit();

        Assert.Contains(DefDatabase<StatDef>.GetNamed("ConstructionSpeed").parts, p => p is StatPart_PerkBonus);
        Assert.Contains(StatDefOf.MaxHitPoints.parts, p => p is StatPart_BuilderPerkHP);
        Assert.Contains(typeof(ITab_Perks), Thing("Human").inspectorTabs);
        Assert.Single(Thing("Human").inspectorTabsResolved.OfType<ITab_Perks>());
        Assert.Single(Thing("Wall").comps.OfType<CompProperties_BuilderPerkHP>());
        Assert.Empty(Thing("Steel").comps);
        // Level 9 with a major passion seeds 3 + 5 points and level 4 with a minor one 1 + 2,
        // while melee at level 0 gives none.
        Assert.Equal(3 + 5, Perks.GetPerkPoints(builder, Construction));
        Assert.Equal(1 + 2, Perks.GetPerkPoints(traveller, Construction));
        Assert.Equal(0, Perks.GetPerkPoints(builder, Melee));
    }

    [Fact]
    public void LevelUpAwardsEachNewMaximumLevelOnce()
    {
        Pawn pawn = Colonist(construction: 3);
        game.FinalizeInit();
        SkillRecord skill = pawn.skills.GetSkill(Construction);

        // One level-up from 3 to 4 pays 1 point and posts one message.
        skill.Learn(skill.XpRequiredForLevelUp);

        Assert.Equal(4, skill.Level);
        Assert.Equal(1, Perks.GetPerkPoints(pawn, Construction));
        Assert.Equal(new[] { "Ada earned perk points in Construction." }, Messages.Received);

        // Falling back to 3 and climbing to 4 again pays nothing, since 4 was already reached; the
        // next 26000 XP climbs from 4 to 8 and pays 2 more with a single further message.
        skill.levelInt = 3;
        skill.Learn(skill.XpRequiredForLevelUp);
        skill.Learn(5000f + 6000f + 7000f + 8000f);
        Assert.Equal(8, skill.Level);
        Assert.Equal(1 + 2, Perks.GetPerkPoints(pawn, Construction));
        Assert.Equal(2, Messages.Received.Count);
    }

    [Fact]
    public void LevelUpOfAPawnOutsideTheColonyPaysNothing()
    {
        Pawn stranger = Colonist(construction: 3);
        stranger.Faction = null;
        game.FinalizeInit();

        stranger.skills.GetSkill(Construction).Learn(4000f);

        Assert.Empty(Messages.Received);
    }

    [Fact]
    public void SaveAndLoadKeepPointsLevelsPerksAndBuildingBonus()
    {
        Pawn pawn = Colonist(construction: 8, constructionPassion: Passion.Major);
        StartWith(pawn, "SolidFoundations");
        Frame frame = (Frame)Spawn("Frame_Wall", 1, new IntVec3(3, 0, 3), map);
        frame.CompleteConstruction(pawn);
        string file = Path.GetTempFileName();

        Scribe.SaveGame(file);
        // Dropping the comp from the wall def mimics a fresh launch, so the load must add it again
        // for the wall to keep 350.
        Thing("Wall").comps.RemoveAll(c => c is CompProperties_BuilderPerkHP); // as after a fresh launch
        Game loaded = Scribe.LoadGame(file);

        Pawn again = loaded.Maps[0].mapPawns.FreeColonists.Single();
        // The 8 seeded points less the 1 spent on the perk.
        Assert.Equal(3 + 5 - 1, Perks.GetPerkPoints(again, Construction));
        Assert.True(Perks.HasPerk(again, Perk("SolidFoundations")));
        Assert.Equal(350, loaded.Maps[0].listerThings.ThingsOfDef(Thing("Wall")).Single().MaxHitPoints);
        SkillRecord skill = again.skills.GetSkill(Construction);
        // Level 8 was already reached before saving, so climbing back to it pays nothing and the 7
        // points stay.
        skill.levelInt = 7;
        skill.Learn(skill.XpRequiredForLevelUp);
        Assert.Equal(7, Perks.GetPerkPoints(again, Construction));
        File.Delete(file);
    }
}
