/*
 * Stores one pawn's perk state and saves it. pawnID matches a pawn's thingIDNumber, the two
 * dictionaries are keyed by skill defName, and acquiredPerks holds PerkDef defNames.
 */
using System.Collections.Generic;
using Verse;

namespace PawnMastery;

public class PawnPerkData : IExposable
{
    public int pawnID;

    /// <summary>
    /// The highest level already paid out for each skill, which is where milestone awards start
    /// counting.
    /// </summary>
    public Dictionary<string, int> maxReachedLevels = new Dictionary<string, int>();

    public Dictionary<string, int> perkPoints = new Dictionary<string, int>();

    public List<string> acquiredPerks = new List<string>();

    public bool passionBonusApplied;

    public void ExposeData()
    {
        Scribe_Values.Look(ref pawnID, "pawnID", 0);
        Scribe_Collections.Look(ref maxReachedLevels, "maxReachedLevels", LookMode.Value, LookMode.Value);
        Scribe_Collections.Look(ref perkPoints, "perkPoints", LookMode.Value, LookMode.Value);
        Scribe_Collections.Look(ref acquiredPerks, "acquiredPerks", LookMode.Value);
        Scribe_Values.Look(ref passionBonusApplied, "passionBonusApplied", false);
        // A node missing from a save loads as null; replacing it with an empty collection keeps
        // later reads and writes from failing.
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            if (maxReachedLevels == null)
            {
                maxReachedLevels = new Dictionary<string, int>();
            }

            if (perkPoints == null)
            {
                perkPoints = new Dictionary<string, int>();
            }

            if (acquiredPerks == null)
            {
                acquiredPerks = new List<string>();
            }
        }
    }
}
