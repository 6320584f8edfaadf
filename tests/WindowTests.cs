/*
 * These xUnit tests drive the Perks tab and its window through simulated GUI frames. Each test
 * builds a colonist, prepares its perks with FinalizeInit or StartWith, opens the tab, and clicks
 * drawn labels. It then asserts on perk points, hediffs, silver stacks, posted messages and the
 * text that Widgets recorded as drawn. Open and Press are the shared helpers. Press can only click
 * a label that an earlier frame has drawn, so every test opens the window before pressing
 * anything.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace PawnMastery.Tests;

public class WindowTests : GameTest
{
    /// <summary>
    /// Single throws if the Human thing's resolved tabs hold no ITab_Perks or more than one.
    /// </summary>
    private static ITab_Perks Tab => (ITab_Perks)Thing("Human").inspectorTabsResolved.Single(t => t is ITab_Perks);

    /// <summary>
    /// The match is exact, so leading spaces and punctuation must agree, as in the indented effect
    /// lines checked later.
    /// </summary>
    private static bool Shown(string text) => Widgets.Drawn.Any(d => d.text == text);

    /// <summary>Selects the pawn, opens its Perks tab and draws a frame.</summary>
    private static void Open(Pawn pawn)
    {
        Find.Selector.SingleSelectedThing = pawn;
        Tab.OnOpen();
        // One frame is drawn so the tab's labels exist before any Press.
        Find.WindowStack.WindowStackOnGUI();
    }

    /// <summary>Clicks where the text was drawn; the next frame takes the click and the one after shows the result.</summary>
    private static void Press(string text)
    {
        Widgets.Click(text);
        Find.WindowStack.WindowStackOnGUI();
        Find.WindowStack.WindowStackOnGUI();
    }

    [Fact]
    public void AcquireButtonSpendsPointsAddsHediffsAndPostsMessage()
    {
        Pawn pawn = Colonist(construction: 8);
        game.FinalizeInit();
        Open(pawn);

        Press("Thrift");
        Press("Acquire perk");
        Press("Collapse survivor");
        Press("Acquire perk");

        // With construction 8 the pawn keeps 1 point after two acquisitions. The reset test
        // confirms this: the same start returns to 3 once its 2 spent points come back.
        Assert.Equal(1, Perks.GetPerkPoints(pawn, Construction));
        Assert.True(Perks.HasPerk(pawn, Perk("CollapseSurvivor")));
        Assert.True(pawn.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamed("PM_SteadyFooting")));
        Assert.Contains("Ada acquired the perk Collapse survivor.", Messages.Received);
        Assert.True(Shown("Acquired"));
        Assert.True(Shown("Construction perk points: 1"));
    }

    [Fact]
    public void AcquireShowsWhyWhenPrerequisitesOrPointsAreMissing()
    {
        Pawn pawn = Colonist(construction: 4);
        game.FinalizeInit();
        Open(pawn);

        Press("Master builder");
        // Unmet prerequisites replace the acquire button rather than disabling it, so the next
        // assert finds no "Acquire perk" label.
        Assert.True(Shown("Prerequisites not met"));
        Assert.False(Shown("Acquire perk"));

        Press("Foundations");
        Press("Acquire perk");
        Press("Master builder");
        // Foundations used the pawn's only points at construction 4, leaving 0 for Master builder.
        Assert.True(Shown("Not enough perk points"));
        Assert.False(Shown("Acquire perk"));
        Assert.False(Perks.HasPerk(pawn, Perk("MasterBuilder")));
        Assert.Equal(0, Perks.GetPerkPoints(pawn, Construction));
        // Calling AcquirePerk directly is refused too, not just the button.
        Assert.False(Perks.AcquirePerk(pawn, Perk("MasterBuilder")));
    }

    [Fact]
    public void PerksTabTogglesWindowWithSkillTabsTreeAndDetails()
    {
        Pawn pawn = Colonist(construction: 0, melee: 8);
        game.FinalizeInit();
        Find.Selector.SingleSelectedThing = pawn;
        Assert.True(Tab.IsVisible);

        Open(pawn);
        Assert.Single(Find.WindowStack.Windows.OfType<Window_Perks>());
        Assert.True(Shown("Perks of Ada"));
        Assert.True(Shown("Construction") && Shown("Melee") && Shown("Foundations"));
        Assert.True(Shown("Select a perk in the tree to see its details."));

        Press("Melee");
        Assert.True(Shown("Blade training") && Shown("Sword master"));
        Assert.False(Shown("Foundations"));
        Press("Sword master");
        Assert.True(Shown("Masters the longsword and moves with a fighter's focus."));
        Assert.True(Shown("  Move speed: +0.2"));
        Assert.True(Shown("  Battle focus"));
        Assert.True(Shown("  Melee armor penetration: +15%"));
        Assert.True(Shown("  Ranged damage: +1"));
        Assert.True(Shown("Cost: 2 points"));
        Assert.True(Shown("Longsword"));

        // Calling OnOpen while the window is open closes it, leaving an empty window stack.
        Tab.OnOpen();
        Assert.Empty(Find.WindowStack.Windows);

        // A pawn without a faction no longer gets the tab.
        pawn.Faction = null;
        Assert.False(Tab.IsVisible);
    }

    [Fact]
    public void ResetForSilverTakesFiftyASpentPointAfterConfirmation()
    {
        Pawn pawn = Colonist(construction: 8);
        StartWith(pawn, "Thrift", "CollapseSurvivor");
        Thing first = Spawn("Silver", 60, new IntVec3(2, 0, 2), map);
        Thing second = Spawn("Silver", 80, new IntVec3(2, 0, 3), map);
        Open(pawn);
        // The cost is 2 spent points × 50 = 100 silver.
        Assert.True(Shown("Reset this skill's perks: 2 spent points × 50 silver = 100 silver."));

        Press("Reset perks");
        // Pressing reset only asks for confirmation, so nothing is refunded yet.
        Assert.Equal(2, Perks.GetSpentPerkPoints(pawn, Construction));
        Assert.True(Shown("Reset all Construction perks? The 2 spent points come back for 100 silver."));
        Press("Confirm");

        // The 100 silver is drawn from both stacks: all 60 of the first, which leaves the map, and
        // 40 of the 80, leaving 40.
        Assert.Null(first.Map);
        Assert.Equal(40, second.stackCount);
        Assert.Equal(40, map.resourceCounter.GetCount(ThingDefOf.Silver));
        Assert.Equal(3, Perks.GetPerkPoints(pawn, Construction));
        Assert.Empty(Perks.GetAcquiredPerkNames(pawn));
        // Resetting also strips hediffs granted by the perks, such as the one from Collapse
        // survivor.
        Assert.Empty(pawn.health.hediffSet.hediffs);
        Assert.Contains("Ada's Construction perks were reset.", Messages.Received);
    }

    [Fact]
    public void ResetRefusesWithNothingSpentOrTooLittleSilver()
    {
        Pawn pawn = Colonist(construction: 8);
        game.FinalizeInit();
        Spawn("Silver", 30, new IntVec3(2, 0, 2), map);
        Open(pawn);

        Press("Reset perks");
        // With 0 spent points, reset only posts a message.
        Assert.Equal(new[] { "No perks to reset." }, Messages.Received);

        Perks.AcquirePerk(pawn, Perk("Thrift"));
        Perks.AcquirePerk(pawn, Perk("SolidFoundations"));
        Messages.Received.Clear();
        Press("Reset perks");
        // 2 × 50 = 100 exceeds the 30 silver on the map. The Single window check shows that no
        // confirmation dialog opened.
        Assert.Equal(new[] { "Resetting costs 100 silver, but only 30 is available." }, Messages.Received);
        Assert.Single(Find.WindowStack.Windows);
        Assert.Equal(2, Perks.GetSpentPerkPoints(pawn, Construction));
    }

    [Fact]
    public void DevRecalculationRecountsPointsFromLevelAndPassion()
    {
        Pawn pawn = Colonist(construction: 8, constructionPassion: Passion.Major);
        StartWith(pawn, "SolidFoundations");
        pawn.skills.GetSkill(Construction).levelInt = 12;
        Open(pawn);
        // The recalculation button is drawn only in dev mode.
        Assert.False(Shown("Recalc"));

        Prefs.DevMode = true;
        // A new frame is needed to draw the button before Press can click it.
        Find.WindowStack.WindowStackOnGUI();
        Press("Recalc");

        // Recalculation at level 12 with a major passion recounts to 11 points and drops the
        // acquired perk.
        Assert.Equal(1 + 2 + 3 + 5, Perks.GetPerkPoints(pawn, Construction));
        Assert.False(Perks.HasPerk(pawn, Perk("SolidFoundations")));
    }
}
