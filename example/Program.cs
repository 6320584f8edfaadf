// The start: does the game's part on the stand-in in stubs/. It loads the mod from this repository, starts a
// game with a map and two colonists, and lets them play through the mod's jobs, printing what each gives.
using System;
using System.IO;
using System.Linq;
using PawnMastery;
using RimWorld;
using Verse;

// Climbs from the build output folder through its parents until one holds About/About.xml. If none
// does, GetDirectoryName finally gives null and Path.Combine throws.
string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml")))
    root = Path.GetDirectoryName(root);

Console.WriteLine("1. Mod load");
// This must run first. It loads the mod's assemblies, which new Game() scans for components, and
// it fills the def databases that GetNamed reads. GetNamed throws for a name that is not there.
LoadedModManager.LoadMod(root);
SkillDef construction = DefDatabase<SkillDef>.GetNamed("Construction");
SkillDef melee = DefDatabase<SkillDef>.GetNamed("Melee");
ThingDef Def(string defName) => DefDatabase<ThingDef>.GetNamed(defName);
Thing Make(string defName, int count)
{
    Thing thing = ThingMaker.MakeThing(Def(defName));
    thing.stackCount = count;
    return thing;
}
Thing Spawn(string defName, int count, IntVec3 at, Map map) => GenSpawn.Spawn(Make(defName, count), at, map);
// Both colonists stand on (1,0,1). IsColonist needs the player faction and a humanlike race on the
// Human def, and FreeColonists relies on it after loading.
Pawn Colonist(string name, Map map, int constructionLevel, int meleeLevel, Passion passion)
{
    Pawn pawn = (Pawn)Spawn("Human", 1, new IntVec3(1, 0, 1), map);
    pawn.Faction = Faction.OfPlayer;
    pawn.Name = name;
    pawn.skills.GetSkill(construction).levelInt = constructionLevel;
    pawn.skills.GetSkill(construction).passion = passion;
    pawn.skills.GetSkill(melee).levelInt = meleeLevel;
    return pawn;
}
void Frame() => Find.WindowStack.WindowStackOnGUI();
void Press(string label)
{
    Widgets.Click(label);
    Frame();
    Frame();
}

Console.WriteLine("\n2. Game start");
Game game = new Game();
Map home = new Map();
game.Maps.Add(home);
Pawn ada = Colonist("Ada", home, 7, 3, Passion.Major);
Pawn bo = Colonist("Bo", home, 2, 8, Passion.None);
// The colonists exist before FinalizeInit, which runs each component's FinalizeInit, so the Seeded
// line shows what that step gave them.
game.FinalizeInit();
GameComponent_PerkSystem perks = game.GetComponent<GameComponent_PerkSystem>();
// The local function reads perks, ada and bo when it is called, so after loading it reports on the
// reassigned ones.
void Points(string when) => Console.WriteLine($"{when}: Ada has {perks.GetPerkPoints(ada, construction)} construction points, Bo {perks.GetPerkPoints(bo, melee)} melee points");
Points("Seeded");

Console.WriteLine("\n3. Skill level-up");
// At level 7 the next level needs (7 + 1) × 1000 = 8000 XP, so this raises Ada exactly to 8 with
// none left over.
ada.skills.GetSkill(construction).Learn(8000f);
Points("Ada reached construction level " + ada.skills.GetSkill(construction).Level);

Console.WriteLine("\n5. Perks tab and window");
// Ada is selected before the tab is asked whether it is visible and opened. Single throws unless
// the Human def resolves exactly one ITab_Perks.
Find.Selector.SingleSelectedThing = ada;
ITab_Perks tab = Def("Human").inspectorTabsResolved.OfType<ITab_Perks>().Single();
Console.WriteLine("Perks tab visible for Ada: " + tab.IsVisible);
tab.OnOpen();
Frame();
Console.WriteLine("Window shows: " + string.Join(" | ", Widgets.Drawn.Select(d => d.text).Take(8)));

Console.WriteLine("\n4. Acquire perks");
Press("Master builder");
Console.WriteLine("Master builder without its prerequisite: " + Widgets.Drawn.Any(d => d.text == "Prerequisites not met"));
void BuyConstructionPerks()
{
    // Each perk is selected by its label, then bought with the Acquire perk button. This is kept
    // as a function because step 7 buys the same four again.
    foreach (string perk in new[] { "Foundations", "Master builder", "Thrift", "Collapse survivor" })
    {
        Press(perk);
        Press("Acquire perk");
    }
    Points("After buying four perks");
}
BuyConstructionPerks();

Console.WriteLine("\n6. Reset for silver");
// resourceCounter sums the stack counts of Silver things on the map, so these 300 are what the
// reset can draw on.
Spawn("Silver", 300, new IntVec3(2, 0, 2), home);
Press("Melee");
Press("Reset perks");
Press("Construction");
Press("Reset perks");
// Single throws unless exactly one message box is open. Its text is printed before it is
// confirmed.
Console.WriteLine(Find.WindowStack.Windows.OfType<Dialog_MessageBox>().Single().text);
Press("Confirm");
Points($"Confirmed, silver left {home.resourceCounter.GetCount(ThingDefOf.Silver)}");

Console.WriteLine("\n7. Dev recalculation");
Press("Foundations");
Press("Acquire perk");
Prefs.DevMode = true;
Frame();
Press("Recalc");
Points("Recalculated");
Prefs.DevMode = false;
BuyConstructionPerks();
tab.OnOpen();

Console.WriteLine("\n8. Stat offsets");
StatDef speed = DefDatabase<StatDef>.GetNamed("ConstructionSpeed");
// GetValue starts from the Human def's base value and runs each of the stat's parts in order.
// GetExplanation lists the base line, then each part's line that is not null.
Console.WriteLine($"Ada's construction speed {speed.GetValue(ada)}:\n{speed.GetExplanation(ada)}");

Console.WriteLine("\n9. Collapse damage");
// Both colonists take the same 10-point collapse hit, so their printed hit points can be compared.
ada.TakeDamage(new DamageInfo(10f, 0f, DamageInfo.SourceCategory.Collapse));
bo.TakeDamage(new DamageInfo(10f, 0f, DamageInfo.SourceCategory.Collapse));
Console.WriteLine($"A roof falls for 10: Ada has {ada.HitPoints} HP left, Bo {bo.HitPoints}");

Console.WriteLine("\n10. Melee weapon bonuses");
perks.AcquirePerk(bo, DefDatabase<PerkDef>.GetNamed("PM_BladeTraining"));
perks.AcquirePerk(bo, DefDatabase<PerkDef>.GetNamed("PM_SwordMaster"));
foreach (string weapon in new[] { "MeleeWeapon_LongSword", "MeleeWeapon_Club" })
{
    bo.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(Def(weapon));
    // The verb uses the weapon def's last tool. ApplyMeleeDamageToTarget also deals each hit to
    // Ada, and Single throws unless exactly one damage info comes back.
    Verb_MeleeAttackDamage verb = new Verb_MeleeAttackDamage { caster = bo, tool = Def(weapon).tools.Last() };
    DamageInfo hit = verb.ApplyMeleeDamageToTarget(ada).Single();
    Console.WriteLine($"Bo hits with a {Def(weapon).label}: {hit.Amount} damage, {hit.ArmorPenetrationInt:0.##} armour penetration");
}

Console.WriteLine("\n11. Construction quality");
// Seeding makes the draws repeat from run to run. GenerateQualityCreatedByPawn centres Ada, at
// construction 8, on 8 / 4 = 2 (Normal) and Bo, at 2, on 2 / 4 = 0 (Awful).
Rand.Seed = 1;
Console.WriteLine("Ada builds: " + string.Join(", ", Enumerable.Range(0, 6).Select(_ => QualityUtility.GenerateQualityCreatedByPawn(ada, construction))));
Console.WriteLine("Bo builds: " + string.Join(", ", Enumerable.Range(0, 6).Select(_ => QualityUtility.GenerateQualityCreatedByPawn(bo, construction))));

Console.WriteLine("\n12. Frame completion");
Frame frame = (Frame)Spawn("Frame_Wall", 1, new IntVec3(5, 0, 5), home);
// The steel sits in the frame's container, not on the map, so the steel count printed below covers
// only steel lying on the map.
frame.resourceContainer.Add(Make("Steel", 8));
frame.CompleteConstruction(ada);
Thing wall = home.listerThings.ThingsOfDef(Def("Wall")).Single();
Console.WriteLine($"Ada's wall: {wall.HitPoints}/{wall.MaxHitPoints} HP, steel returned {home.resourceCounter.GetCount(Def("Steel"))}");
Console.WriteLine(StatDefOf.MaxHitPoints.GetExplanation(wall));

Console.WriteLine("\n13. Save and load");
string file = Path.Combine(Path.GetTempPath(), "pawnmastery-example.xml");
Scribe.SaveGame(file);
// Loading builds a new Game, so perks, ada and bo are fetched from it again. The colonists are
// found by name, which must be unique for Single.
game = Scribe.LoadGame(file);
perks = game.GetComponent<GameComponent_PerkSystem>();
ada = game.Maps[0].mapPawns.FreeColonists.Single(p => p.Name == "Ada");
bo = game.Maps[0].mapPawns.FreeColonists.Single(p => p.Name == "Bo");
Points("Loaded " + file);
Console.WriteLine($"Ada's perks: {string.Join(", ", perks.GetAcquiredPerkNames(ada))}; the wall has {game.Maps[0].listerThings.ThingsOfDef(Def("Wall")).Single().MaxHitPoints} max HP");
