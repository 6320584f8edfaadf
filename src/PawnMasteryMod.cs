/*
 * At mod load, applies every Harmony patch in this assembly. It then adds the assembly's types to
 * the game's non-public name-to-type dictionary, so name lookups through that dictionary can find
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace PawnMastery;

public class PawnMasteryMod : Mod
{
    public PawnMasteryMod(ModContentPack content)
        : base(content)
    {
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        new Harmony("quasatia.pawnmastery").PatchAll(executingAssembly);
        RegisterTypesInGenTypes(executingAssembly);
    }

    /// <summary>
    /// Looks for the dictionary by trying known field names first. If none match, it takes the
    /// first static non-public field of type Dictionary&lt;string, Type&gt;. If neither works, or
    /// the field holds null, it logs a warning and adds nothing.
    /// </summary>
    private static void RegisterTypesInGenTypes(Assembly asm)
    {
        FieldInfo fieldInfo = null;
        string[] fieldNames = { "typesByName", "allTypesByName", "cachedTypesByName" };
        foreach (string fieldName in fieldNames)
        {
            fieldInfo = typeof(GenTypes).GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (fieldInfo != null)
            {
                break;
            }
        }

        if (fieldInfo == null)
        {
            fieldInfo = typeof(GenTypes).GetFields(BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault((FieldInfo f) => f.FieldType == typeof(Dictionary<string, Type>));
        }

        if (fieldInfo == null)
        {
            Log.Warning("[PawnMastery] Could not find GenTypes type dictionary — Def types may not load correctly.");
            return;
        }

        if (!(fieldInfo.GetValue(null) is Dictionary<string, Type> dictionary))
        {
            Log.Warning("[PawnMastery] GenTypes type dictionary is null — Def types may not load correctly.");
            return;
        }

        int count = 0;
        foreach (Type type in asm.GetTypes())
        {
            // Each type is added under both its short name and its full name. Existing keys are
            // kept, so a name already mapped to another type is not replaced. The count covers
            // short names only.
            if (!dictionary.ContainsKey(type.Name))
            {
                dictionary.Add(type.Name, type);
                count++;
            }

            if (!dictionary.ContainsKey(type.FullName))
            {
                dictionary.Add(type.FullName, type);
            }
        }

        Log.Message($"[PawnMastery] Injected {count} types into GenTypes lookup.");
    }
}
