/*
 * Applies construction perks at three points. For quality generation, the outer patch sets a
 * thread-static center bonus that the inner GenerateFromGaussian patch reads to shift the Gaussian
 * center, and the outer postfix then adds a flat upgrade to the result. Completing a frame
 * snapshots its materials and location first; the postfix then gives the built thing bonus max HP
 * and drops part of the materials near the site. The MaxHitPoints getter patch adds that stored
 * bonus for any thing carrying Comp_BuilderPerkHP.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace PawnMastery
{
    /// <summary>
    /// Patches QualityUtility.GenerateQualityCreatedByPawn (Pawn, SkillDef, bool) overload
    /// to inject construction quality perks for player-faction pawns.
    ///
    /// The Prefix stores a Gaussian center bonus in a ThreadStatic field that
    /// Patch_GenerateFromGaussian reads during the same synchronous call.
    /// The Postfix clears that field and applies any flat quality upgrade to the result.
    /// </summary>
    [HarmonyPatch(typeof(QualityUtility), nameof(QualityUtility.GenerateQualityCreatedByPawn),
        new[] { typeof(Pawn), typeof(SkillDef), typeof(bool)})]
    static class Patch_GenerateQualityCreatedByPawn
    {
        // Set by the Prefix, consumed by the GenerateFromGaussian prefix within the same
        // synchronous call. Cleared in the Postfix to avoid leaking to other callers.
        [System.ThreadStatic]
        internal static float _qualityCenterBonus;

        static void Prefix(Pawn pawn, SkillDef relevantSkill)
        {
            // This resets first, so a value left by an earlier call on this thread never carries
            // over when the pawn is not eligible.
            _qualityCenterBonus = 0f;
            if (pawn?.Faction != Faction.OfPlayer || Current.Game == null) return;
            var comp = Current.Game.GetComponent<GameComponent_PerkSystem>();
            _qualityCenterBonus = comp?.GetConstructionQualityCenterBonus(pawn, relevantSkill) ?? 0f;
        }

        static void Postfix(Pawn pawn, SkillDef relevantSkill, ref QualityCategory __result)
        {
            _qualityCenterBonus = 0f; // always clear, even if GenerateFromGaussian wasn't reached
            if (pawn?.Faction != Faction.OfPlayer || Current.Game == null) return;
            var comp = Current.Game.GetComponent<GameComponent_PerkSystem>();
            if (comp == null) return;
            int upgrade = comp.GetConstructionQualityUpgrade(pawn, relevantSkill);
            if (upgrade <= 0) return;
            // The upgrade steps up through QualityCategory and is clamped to the 0..6 range. For
            // example, a result of 5 plus an upgrade of 2 gives 7, which is clamped to 6.
            __result = (QualityCategory)Mathf.Clamp((byte)__result + upgrade, 0, 6);
        }
    }

    /// <summary>
    /// Shifts the Gaussian center upward for quality generation when the pawn has an active
    /// construction quality bonus (set by Patch_GenerateQualityCreatedByPawn above).
    /// </summary>
    [HarmonyPatch(typeof(QualityUtility), "GenerateFromGaussian")]
    static class Patch_GenerateFromGaussian
    {
        static void Prefix(ref QualityCategory center)
        {
            // _qualityCenterBonus is set by the preceding Prefix when the caller was
            // GenerateQualityCreatedByPawn on this thread. It stays 0 for all other
            // callers, so those are unaffected.
            if (Patch_GenerateQualityCreatedByPawn._qualityCenterBonus == 0f) return;
            // RoundRandom turns a fractional bonus into a whole step with matching odds. For
            // example, 0.4 becomes 1 about 40% of the time and 0 otherwise, in which case center
            // is left as it is.
            int rounded = GenMath.RoundRandom(Patch_GenerateQualityCreatedByPawn._qualityCenterBonus);
            if (rounded == 0) return;
            center = (QualityCategory)Mathf.Clamp((byte)center + rounded, 0, 6);
        }
    }

    /// <summary>
    /// Material return and builder HP bonus on Frame.CompleteConstruction.
    /// </summary>
    [HarmonyPatch(typeof(Frame), nameof(Frame.CompleteConstruction))]
    static class Patch_Frame_CompleteConstruction_Perks
    {
        /// <summary>
        /// Carries frame data from Prefix to Postfix, so the postfix works with the values the
        /// frame held before CompleteConstruction ran.
        /// </summary>
        class FrameState
        {
            public IntVec3 pos;
            public Map map;
            public ThingDef builtDef;
            public System.Collections.Generic.List<(ThingDef def, int count)> materials;
        }

        static void Prefix(Frame __instance, out FrameState __state)
        {
            // Null, defless or empty stacks are skipped. A material held in several stacks gives
            // several entries.
            var mats = new System.Collections.Generic.List<(ThingDef, int)>();
            var rc = __instance.resourceContainer;
            if (rc != null)
            {
                for (int i = 0; i < rc.Count; i++)
                {
                    var t = rc[i];
                    if (t?.def != null && t.stackCount > 0)
                        mats.Add((t.def, t.stackCount));
                }
            }

            __state = new FrameState
            {
                pos      = __instance.Position,
                map      = __instance.Map,
                builtDef = __instance.def.entityDefToBuild as ThingDef,
                materials = mats
            };
        }

        static void Postfix(Frame __instance, Pawn worker, FrameState __state)
        {
            // If the snapshot has no map, there is nowhere to find the building or place
            // materials.
            if (__state?.map == null) return;
            if (worker?.Faction != Faction.OfPlayer) return;
            if (Current.Game == null) return;

            var comp = Current.Game.GetComponent<GameComponent_PerkSystem>();
            if (comp == null) return;

            // --- Builder HP bonus ---
            int hpBonus = comp.GetConstructionHPBonus(worker);
            if (hpBonus > 0 && __state.builtDef != null)
            {
                Thing built = null;
                // The built thing is taken as the first thing at the frame's old position whose
                // def equals entityDefToBuild.
                foreach (var t in __state.map.thingGrid.ThingsAt(__state.pos))
                    if (t.def == __state.builtDef) { built = t; break; }

                if (built != null)
                {
                    var hpComp = built.TryGetComp<Comp_BuilderPerkHP>();
                    if (hpComp != null)
                    {
                        // The bonus is set before HitPoints, so the patched MaxHitPoints getter
                        // already includes it when health is filled.
                        hpComp.bonusMaxHP = hpBonus;
                        built.HitPoints = built.MaxHitPoints; // start at full HP
                    }
                }
            }

            // --- Material return ---
            float returnFrac = comp.GetMaterialReturnFraction(worker);

            if (returnFrac > 0f && __state.materials?.Count > 0)
            {
                foreach (var (matDef, matCount) in __state.materials)
                {
                    // Stacks of one are skipped. For example, 10 steel at a fraction of 0.25 gives
                    // 2.5, which is randomly rounded to 2 or 3.
                    if (matCount <= 1) continue; // can't return a fraction of 1

                    int returnCount = GenMath.RoundRandom(matCount * returnFrac);
                    if (returnCount <= 0) continue;

                    Thing mat = ThingMaker.MakeThing(matDef);
                    // The count is capped at the def's stack limit, so each entry places at most
                    // one stack.
                    mat.stackCount = Mathf.Min(returnCount, matDef.stackLimit);

                    GenPlace.TryPlaceThing(mat, __state.pos, __state.map, ThingPlaceMode.Near);
                }
            }
        }
    }

    /// <summary>
    /// Adds the bonus max HP stored in Comp_BuilderPerkHP to Thing.MaxHitPoints.
    /// </summary>
    [HarmonyPatch(typeof(Thing), nameof(Thing.MaxHitPoints), MethodType.Getter)]
    static class Patch_Thing_MaxHitPoints_BuilderBonus
    {
        static void Postfix(Thing __instance, ref int __result)
        {
            // Only ThingWithComps can hold the comp, so plain things keep the base value.
            var tc = __instance as ThingWithComps;
            var comp = tc != null ? tc.TryGetComp<Comp_BuilderPerkHP>() : null;
            if (comp != null && comp.bonusMaxHP > 0)
                __result += comp.bonusMaxHP;
        }
    }
}
