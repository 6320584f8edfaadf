// Test helper: loads the mod folder once as the game does, and gives each test a new game with one map.
using System;
using System.IO;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PawnMastery.Tests;

public abstract class GameTest
{
    /// <summary>What the mod load wrote to the console.</summary>
    protected static readonly string LoadLog;
    protected readonly Game game = new Game();
    protected readonly Map map = new Map();

    static GameTest()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "About", "About.xml")))
            root = Path.GetDirectoryName(root);
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        LoadedModManager.LoadMod(root);
        Console.SetOut(console);
        LoadLog = log.ToString();
    }

    protected GameTest()
    {
        Messages.Received.Clear();
        Find.WindowStack.Windows.Clear();
        Prefs.DevMode = false;
        game.Maps.Add(map);
    }

    protected static GameComponent_PerkSystem Perks => Current.Game.GetComponent<GameComponent_PerkSystem>();
    protected static SkillDef Construction => DefDatabase<SkillDef>.GetNamed("Construction");
    protected static SkillDef Melee => DefDatabase<SkillDef>.GetNamed("Melee");
    protected static PerkDef Perk(string name) => DefDatabase<PerkDef>.GetNamed("PM_" + name);
    protected static ThingDef Thing(string defName) => DefDatabase<ThingDef>.GetNamed(defName);

    /// <summary>A colonist on the map with these construction and melee levels.</summary>
    protected Pawn Colonist(int construction, int melee = 0, Passion constructionPassion = Passion.None)
    {
        Pawn pawn = (Pawn)ThingMaker.MakeThing(Thing("Human"));
        pawn.Faction = Faction.OfPlayer;
        pawn.Name = "Ada";
        pawn.skills.GetSkill(Construction).levelInt = construction;
        pawn.skills.GetSkill(Construction).passion = constructionPassion;
        pawn.skills.GetSkill(Melee).levelInt = melee;
        return (Pawn)GenSpawn.Spawn(pawn, new IntVec3(1, 0, 1), map);
    }

    /// <summary>Starts the game, then acquires the perks in order, as the window's acquire button does.</summary>
    protected void StartWith(Pawn pawn, params string[] perks)
    {
        game.FinalizeInit();
        foreach (string perk in perks)
            Assert.True(Perks.AcquirePerk(pawn, Perk(perk)));
    }

    protected static Thing Make(string defName, int count)
    {
        Thing thing = ThingMaker.MakeThing(Thing(defName));
        thing.stackCount = count;
        return thing;
    }

    protected static Thing Spawn(string defName, int count, IntVec3 at, Map onMap) => GenSpawn.Spawn(Make(defName, count), at, onMap);
}
