/*
 * Holds one weapon filter along with melee and ranged damage and armor-penetration offsets, and
 * tests a weapon against that filter. MatchesWeapon checks the def list, the damage capacities and
 * the tags in turn, and rejects the weapon at the first check that fails. An empty list places no
 * constraint, so an entry whose lists are all empty matches any non-null weapon.
 */
using System.Collections.Generic;
using Verse;

namespace PawnMastery;

public class WeaponBonusEntry
{
    public List<ThingDef> weaponDefs = new List<ThingDef>();

    public List<ToolCapacityDef> requiredDamageCapacities = new List<ToolCapacityDef>();

    public List<string> requiredWeaponTags = new List<string>();

    public float meleeDamageOffset;

    public float meleeArmorPenetrationOffset;

    public float rangedDamageOffset;

    public float rangedArmorPenetrationOffset;

    public bool MatchesWeapon(ThingWithComps weapon)
    {
        if (weapon == null)
        {
            return false;
        }

        if (weaponDefs.Count > 0 && !weaponDefs.Contains(weapon.def))
        {
            return false;
        }

        if (requiredDamageCapacities.Count > 0)
        {
            List<Tool> tools = weapon.def.tools;
            if (tools == null)
            {
                return false;
            }

            // Each required capacity must appear on at least one tool, and the tools need not be
            // the same one. With capacities A and B required, a weapon whose first tool has A and
            // whose second has B passes.
            foreach (ToolCapacityDef requiredDamageCapacity in requiredDamageCapacities)
            {
                bool found = false;
                for (int i = 0; i < tools.Count; i++)
                {
                    List<ToolCapacityDef> capacities = tools[i].capacities;
                    if (capacities != null && capacities.Contains(requiredDamageCapacity))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }
        }

        if (requiredWeaponTags.Count > 0)
        {
            List<string> weaponTags = weapon.def.weaponTags;
            foreach (string requiredWeaponTag in requiredWeaponTags)
            {
                // Every required tag must be present, so a def with no tag list fails as soon as
                // any tag is required.
                if (weaponTags == null || !weaponTags.Contains(requiredWeaponTag))
                {
                    return false;
                }
            }
        }

        return true;
    }
}
