// A plain stand-in for the game's def classes and def databases, not the game: only the fields the mod and
// the stand-in's own XML use. LoadedModManager fills them from XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public string LabelCap => (label ?? defName).CapitalizeFirst();
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static List<T> AllDefsListForReading => defs;
        public static IEnumerable<T> AllDefs => defs;
        public static void Add(T def) => defs.Add(def);
        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);
        /// <summary>
        /// A defName that is not loaded throws KeyNotFoundException in this stub, unlike RimWorld,
        /// whose GetNamed logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) => GetNamedSilentFail(defName) ?? throw new KeyNotFoundException(defName);
    }

    public enum ThingCategory { None, Pawn, Item, Building }

    public class BuildableDef : Def
    {
        public List<StatModifier> statBases = new List<StatModifier>();

        public float GetStatValueAbstract(StatDef stat) => statBases.Find(m => m.stat == stat)?.value ?? stat.defaultBaseValue;
    }

    public class ThingDef : BuildableDef
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public int stackLimit = 1;
        public RaceProperties race;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Type> inspectorTabs;
        public List<InspectTabBase> inspectorTabsResolved;
        public List<Tool> tools;
        public List<string> weaponTags;
        public BuildableDef entityDefToBuild;
    }

    public class RaceProperties
    {
        public bool humanlike;
        public bool Humanlike => humanlike;
    }

    public class Tool
    {
        public string label;
        public List<ToolCapacityDef> capacities = new List<ToolCapacityDef>();
        public float power;
        public float armorPenetration;
    }

    public class ToolCapacityDef : Def { }

    public class HediffDef : Def { }

    public class MessageTypeDef : Def { }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }
}

namespace RimWorld
{
    public enum ToStringNumberSense { Absolute, Offset }

    public class SkillDef : Def
    {
        public int listOrder;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
        public List<StatPart> parts;

        public string ValueToString(float val, ToStringNumberSense sense) =>
            (sense == ToStringNumberSense.Offset && val >= 0f ? "+" : "") + val.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>The thing's base value, then each part's transform in order, as the stat screen shows it.</summary>
        public float GetValue(Thing thing)
        {
            float val = thing.def.GetStatValueAbstract(this);
            foreach (StatPart part in parts ?? new List<StatPart>())
                part.TransformValue(StatRequest.For(thing), ref val);
            return val;
        }

        /// <summary>The base value line, then each part's line that is not null.</summary>
        public string GetExplanation(Thing thing) => string.Join("\n",
            new[] { "Base value: " + ValueToString(thing.def.GetStatValueAbstract(this), ToStringNumberSense.Absolute) }
                .Concat((parts ?? new List<StatPart>()).Select(p => p.ExplanationPart(StatRequest.For(thing))).Where(s => s != null)));
    }

    public abstract class StatPart
    {
        public abstract void TransformValue(StatRequest req, ref float val);
        public abstract string ExplanationPart(StatRequest req);
    }

    public struct StatRequest
    {
        public Thing Thing { get; private set; }
        public bool HasThing => Thing != null;
        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    // The DefOf classes are bound by field name once the defs are loaded.
    public static class ThingDefOf { public static ThingDef Silver; }
    public static class StatDefOf { public static StatDef MaxHitPoints; }
    public static class MessageTypeDefOf { public static MessageTypeDef PositiveEvent, RejectInput; }
}
