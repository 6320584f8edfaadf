/*
 * Watches skill learning and reports each level gain of a player-faction pawn to the perk system
 * component, passing the new level.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace PawnMastery
{
    /// <summary>
    /// Hooks into SkillRecord.Learn to detect when a pawn's skill level increases.
    /// </summary>
    [HarmonyPatch(typeof(SkillRecord), nameof(SkillRecord.Learn))]
    static class Patch_SkillRecord_Learn
    {
        // Prefix: record the skill level before Learn runs.
        static void Prefix(SkillRecord __instance, out int __state)
        {
            // The level is captured before Learn runs, and Harmony hands it to the Postfix as
            // __state for comparison.
            __state = __instance.Level;
        }

        // Postfix: if the level increased, notify the perk system.
        static void Postfix(SkillRecord __instance, int __state)
        {
            // Unchanged or lowered levels stop here. A gain of several levels in one call is
            // reported once, with the final level.
            if (__instance.Level <= __state)
                return;

            if (Current.Game == null)
                return;

            // Only track for player-faction pawns.
            if (__instance.Pawn?.Faction != Faction.OfPlayer)
                return;

            Current.Game.GetComponent<GameComponent_PerkSystem>()
                      ?.NotifySkillLevelReached(__instance.Pawn, __instance.def, __instance.Level);
        }
    }
}
