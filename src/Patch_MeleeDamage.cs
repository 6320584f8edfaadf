/*
 * Changes damage through the perk system at two points. When a pawn takes collapse-category
 * damage, its amount is scaled down by the pawn's collapse reduction before the original method
 * runs. Melee damage infos from a caster pawn get flat damage and armor penetration offsets,
 * summed from every acquired perk whose weapon bonuses match the equipped primary. DamageInfo is a
 * struct whose values sit in private fields, so both patches write through reflection on a boxed
 * copy and assign it back.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace PawnMastery
{
    /// <summary>
    /// Patches Thing.TakeDamage to apply the collapse damage reduction perk to pawns.
    ///
    /// DamageInfo's amount is backed by the private field amountInt with no public setter,
    /// so the value is read via the public Amount property and written via FieldInfo reflection.
    /// </summary>
    [HarmonyPatch(typeof(Thing), nameof(Thing.TakeDamage))]
    static class Patch_Thing_TakeDamage_CollapseResist
    {
        // Private field on DamageInfo struct that backs the `Amount` property.
        static readonly FieldInfo _amountField = AccessTools.Field(typeof(DamageInfo), "amountInt");

        static bool Prefix(Thing __instance, ref DamageInfo dinfo)
        {
            // The prefix returns true on every path, so the original TakeDamage always runs, only
            // with a reduced amount when the perk applies.
            if (!(__instance is Pawn pawn)) return true;
            if (dinfo.Category != DamageInfo.SourceCategory.Collapse) return true;
            if (Current.Game == null) return true;

            var comp = Current.Game.GetComponent<GameComponent_PerkSystem>();
            if (comp == null) return true;

            // Reduction is capped at 1. For example, 0.3 on 20 damage leaves 14, and a reduction
            // of 1 or more leaves 0.
            float reduction = Mathf.Min(comp.GetCollapseDamageReduction(pawn), 1f);
            if (reduction <= 0f) return true;

            // Box the struct so the reflection write lands on the copy written back to dinfo.
            object box = dinfo;
            _amountField.SetValue(box, dinfo.Amount * (1f - reduction));
            dinfo = (DamageInfo)box;

            return true;
        }
    }

    /// <summary>
    /// Adds primaryDamageBonus and armorPenetrationBonus from owned perks' weapon bonuses
    /// to every DamageInfo produced by Verb_MeleeAttackDamage.DamageInfosToApply.
    ///
    /// DamageInfo fields are backed by private fields (amountInt, armorPenetrationInt),
    /// which are read and written via FieldInfo reflection on a boxed copy.
    /// </summary>
    [HarmonyPatch(typeof(Verb_MeleeAttackDamage), "DamageInfosToApply")]
    static class Patch_Verb_MeleeAttackDamage_DamageInfosToApply
    {
        static readonly FieldInfo _amountField  = AccessTools.Field(typeof(DamageInfo), "amountInt");
        static readonly FieldInfo _apField      = AccessTools.Field(typeof(DamageInfo), "armorPenetrationInt");

        /// <summary>
        /// This iterator replaces the original sequence. No bonus is computed until the caller
        /// starts enumerating.
        /// </summary>
        static IEnumerable<DamageInfo> Postfix(IEnumerable<DamageInfo> __result, Verb_MeleeAttackDamage __instance)
        {
            Pawn casterPawn = __instance.CasterPawn;
            if (casterPawn == null || Current.Game == null)
            {
                foreach (var d in __result) yield return d;
                yield break;
            }

            var comp = Current.Game.GetComponent<GameComponent_PerkSystem>();
            if (comp == null)
            {
                foreach (var d in __result) yield return d;
                yield break;
            }

            ThingWithComps weapon = casterPawn.equipment?.Primary;
            var (dmgBonus, apBonus) = CalcWeaponBonuses(comp, casterPawn, weapon);

            if (dmgBonus == 0f && apBonus == 0f)
            {
                foreach (var d in __result) yield return d;
                yield break;
            }

            foreach (var info in __result)
            {
                object box = info; // box struct so the reflection writes land on the yielded copy
                // Amount never drops below 0 and penetration stays within 0..1. For example,
                // amount 12 and penetration 0.9 with bonuses of 3 and 0.2 give 15 and 1.
                float newAmount = Mathf.Max(0f, (float)_amountField.GetValue(box) + dmgBonus);
                float newAp     = Mathf.Clamp01((float)_apField.GetValue(box) + apBonus);
                _amountField.SetValue(box, newAmount);
                _apField.SetValue(box, newAp);
                yield return (DamageInfo)box;
            }
        }

        // -----------------------------------------------------------------
        // Helper
        // -----------------------------------------------------------------

        static (float dmgBonus, float apBonus) CalcWeaponBonuses(
            GameComponent_PerkSystem comp, Pawn pawn, ThingWithComps weapon)
        {
            float totalDmg = 0f;
            float totalAp  = 0f;

            // Names are resolved with GetNamedSilentFail, so a name with no matching PerkDef is
            // skipped instead of throwing.
            var perks = comp.GetAcquiredPerkNames(pawn);
            for (int i = 0; i < perks.Count; i++)
            {
                var perk = DefDatabase<PerkDef>.GetNamedSilentFail(perks[i]);
                if (perk == null || perk.weaponBonuses.Count == 0) continue;

                for (int wi = 0; wi < perk.weaponBonuses.Count; wi++)
                {
                    var wb = perk.weaponBonuses[wi];
                    // The weapon is null for a pawn with no primary equipment, and MatchesWeapon
                    // receives that null and decides whether the bonus applies.
                    if (!wb.MatchesWeapon(weapon)) continue;
                    totalDmg += wb.meleeDamageOffset;
                    // Offsets add up across every matching bonus of every perk with no cap here;
                    // the clamps in the postfix bound the final values.
                    totalAp  += wb.meleeArmorPenetrationOffset;
                }
            }

            return (totalDmg, totalAp);
        }
    }
}
