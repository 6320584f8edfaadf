/*
 * Adds the perk system's offset for one stat into that stat's value for pawns and shows it in the
 * breakdown. Each instance keeps the stat it was made for. GetStatOffset needs that stat as its
 * key, and ExplanationPart uses it to format the value as an offset.
 */
using RimWorld;
using Verse;

namespace PawnMastery;

public class StatPart_PerkBonus : StatPart
{
    private readonly StatDef _stat;

    public StatPart_PerkBonus(StatDef stat)
    {
        _stat = stat;
    }

    public override void TransformValue(StatRequest req, ref float val)
    {
        float bonus = GetBonus(req);
        if (bonus != 0f)
        {
            val += bonus;
        }
    }

    public override string ExplanationPart(StatRequest req)
    {
        float bonus = GetBonus(req);
        if (bonus == 0f)
        {
            return null;
        }

        return "PM_StatPartLabel".Translate() + ": " + _stat.ValueToString(bonus, ToStringNumberSense.Offset);
    }

    private float GetBonus(StatRequest req)
    {
        if (!req.HasThing || !(req.Thing is Pawn pawn))
        {
            return 0f;
        }

        // Stat values can be requested when no game is loaded, and 0 is returned then.
        if (Current.Game == null)
        {
            return 0f;
        }

        return Current.Game.GetComponent<GameComponent_PerkSystem>()?.GetStatOffset(pawn, _stat) ?? 0f;
    }
}
