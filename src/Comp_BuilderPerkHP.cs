/*
 * Holds an extra maximum-HP value for each building, saves it with the building and reads it back
 * as 0 when it is absent; the properties class makes defs create this comp.
 */
using Verse;

namespace PawnMastery;

public class CompProperties_BuilderPerkHP : CompProperties
{
    public CompProperties_BuilderPerkHP()
    {
        compClass = typeof(Comp_BuilderPerkHP);
    }
}

public class Comp_BuilderPerkHP : ThingComp
{
    public int bonusMaxHP;

    public override void PostExposeData()
    {
        base.PostExposeData();
        Scribe_Values.Look(ref bonusMaxHP, "bonusMaxHP", 0);
    }
}
