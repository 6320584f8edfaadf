/*
 * Adds a building's stored perk HP bonus to a stat value and shows it in the stat breakdown. A
 * request without a thing, or a thing without the comp, gives 0. A zero bonus leaves the value
 * unchanged and adds no explanation line.
 */
using RimWorld;
using Verse;

namespace PawnMastery;

public class StatPart_BuilderPerkHP : StatPart
{
    public override void TransformValue(StatRequest req, ref float val)
    {
        int bonus = GetBonus(req);
        if (bonus != 0)
        {
            val += bonus;
        }
    }

    public override string ExplanationPart(StatRequest req)
    {
        int bonus = GetBonus(req);
        if (bonus == 0)
        {
            return null;
        }

        return "PM_StatPartBuilderHP".Translate() + ": +" + bonus;
    }

    private static int GetBonus(StatRequest req)
    {
        if (!req.HasThing)
        {
            return 0;
        }

        return req.Thing.TryGetComp<Comp_BuilderPerkHP>()?.bonusMaxHP ?? 0;
    }
}
