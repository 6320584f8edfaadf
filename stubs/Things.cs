// A plain stand-in for the game's things, maps, pawns, damage, verbs, quality and construction, not the game:
// only the members the mod calls, doing that work plainly. Methods the mod patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace Verse
{
    public readonly record struct IntVec3(int x, int y, int z)
    {
        public override string ToString() => $"({x}, {y}, {z})";

        public static IntVec3 FromString(string str)
        {
            int[] parts = str.Trim('(', ')').Split(',').Select(int.Parse).ToArray();
            return new IntVec3(parts[0], parts[1], parts[2]);
        }
    }

    public enum DestroyMode { Vanish }

    public enum ThingPlaceMode { Near }

    public class Thing : IExposable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public int stackCount = 1;
        public int HitPoints;
        internal Map map;
        internal IntVec3 position;

        public Faction Faction { get; set; }
        public Map Map => map;
        public IntVec3 Position => position;
        public virtual string LabelShortCap => def.LabelCap;

        public int MaxHitPoints
        {
            // This reads only the def's base value and skips the stat's parts, unlike RimWorld,
            // whose MaxHitPoints rounds the thing's full stat value.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Mathf.RoundToInt(def.GetStatValueAbstract(StatDefOf.MaxHitPoints));
        }

        /// <summary>
        /// Damage here comes straight off HitPoints, rounded, with no armour or damage worker, and
        /// pawns are treated the same way. In RimWorld a pawn's damage becomes injuries on body
        /// parts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo dinfo) => HitPoints -= Mathf.RoundToInt(dinfo.Amount);

        /// <summary>A count below the stack makes a new thing of that count; the whole stack despawns instead.</summary>
        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                DeSpawn();
                return this;
            }

            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }

        public void DeSpawn()
        {
            map?.things.Remove(this);
            map = null;
        }

        /// <summary>
        /// The mode is ignored, and destroying only despawns the thing, without RimWorld's destroy
        /// handling.
        /// </summary>
        public void Destroy(DestroyMode mode = DestroyMode.Vanish) => DeSpawn();

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "health");
            Scribe_Values.Look(ref position, "pos");
            bool ofPlayer = Faction == Faction.OfPlayer;
            Scribe_Values.Look(ref ofPlayer, "ofPlayer");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Faction = ofPlayer ? Faction.OfPlayer : null;
                ThingMaker.nextID = Math.Max(ThingMaker.nextID, thingIDNumber + 1);
            }
        }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        /// <summary>One comp for each of the def's comp properties.</summary>
        public void InitializeComps() => comps = def.comps.Select(props =>
        {
            ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
            comp.parent = this;
            comp.props = props;
            return comp;
        }).ToList();

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                InitializeComps();
            foreach (ThingComp comp in comps)
                comp.PostExposeData();
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void PostExposeData() { }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.comps.OfType<T>().FirstOrDefault();
    }

    public static class ThingMaker
    {
        internal static int nextID = 1;

        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = nextID++;
            (thing as ThingWithComps)?.InitializeComps();
            thing.HitPoints = thing.MaxHitPoints;
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.position = loc;
            thing.map = map;
            map.things.Add(thing);
            return thing;
        }
    }

    public static class GenPlace
    {
        /// <summary>The stand-in's cells never block, so the thing goes on the cell itself.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            GenSpawn.Spawn(thing, center, map);
            return true;
        }
    }

    public class Map : IExposable
    {
        public bool IsPlayerHome = true;
        internal List<Thing> things = new List<Thing>();
        public readonly ListerThings listerThings;
        public readonly ThingGrid thingGrid;
        public readonly ResourceCounter resourceCounter;
        public readonly MapPawns mapPawns;

        public Map()
        {
            listerThings = new ListerThings(this);
            thingGrid = new ThingGrid(this);
            resourceCounter = new ResourceCounter(this);
            mapPawns = new MapPawns(this);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref IsPlayerHome, "isPlayerHome");
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                things.ForEach(t => t.map = this);
        }
    }

    public class ListerThings(Map map)
    {
        public List<Thing> ThingsOfDef(ThingDef def) => map.things.FindAll(t => t.def == def);
    }

    public class ThingGrid(Map map)
    {
        public IEnumerable<Thing> ThingsAt(IntVec3 c) => map.things.Where(t => t.Position == c);
    }

    public class ResourceCounter(Map map)
    {
        public int GetCount(ThingDef def) => map.listerThings.ThingsOfDef(def).Sum(t => t.stackCount);
    }

    public class MapPawns(Map map)
    {
        public List<Pawn> FreeColonists => map.things.OfType<Pawn>().Where(p => p.IsColonist).ToList();
    }

    public class Pawn : ThingWithComps
    {
        public string Name;
        public bool prisonerOfColony;
        public Pawn_SkillTracker skills;
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();

        public Pawn() => skills = new Pawn_SkillTracker(this);

        public override string LabelShortCap => Name ?? base.LabelShortCap;
        public bool IsColonist => Faction == Faction.OfPlayer && def.race is { Humanlike: true };
        public bool IsPrisonerOfColony => prisonerOfColony;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref Name, "name");
            Scribe_Collections.Look(ref skills.skills, "skills", LookMode.Deep);
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                skills.skills.ForEach(s => s.pawn = this);
        }
    }

    public class Pawn_SkillTracker(Pawn pawn)
    {
        public List<SkillRecord> skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { pawn = pawn, def = d }).ToList();

        public SkillRecord GetSkill(SkillDef skillDef) => skills.Find(s => s.def == skillDef);
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();

        public Hediff AddHediff(HediffDef def)
        {
            Hediff hediff = new Hediff { def = def };
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.Find(h => h.def == def);
        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public void ExposeData() => Scribe_Defs.Look(ref def, "def");
    }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary { get; set; }
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }

        private float amountInt;
        private float armorPenetrationInt;
        private SourceCategory categoryInt;

        public DamageInfo(float amount, float armorPenetration = 0f, SourceCategory category = SourceCategory.ThingOrUnknown)
        {
            amountInt = amount;
            armorPenetrationInt = armorPenetration;
            categoryInt = category;
        }

        public float Amount => amountInt;
        public float ArmorPenetrationInt => armorPenetrationInt;
        public SourceCategory Category => categoryInt;
    }

    public class Verb_MeleeAttackDamage
    {
        public Thing caster;
        public Tool tool;

        public Pawn CasterPawn => caster as Pawn;

        /// <summary>The hit of the verb's tool: its power and armour penetration.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual IEnumerable<DamageInfo> DamageInfosToApply(Thing target)
        {
            // This stub deals the tool's power and armour penetration as they stand and ignores
            // the target. RimWorld adjusts melee damage by the weapon's and the pawn's stats.
            yield return new DamageInfo(tool.power, tool.armorPenetration);
        }

        /// <summary>Deals each damage info to the target and returns them.</summary>
        public List<DamageInfo> ApplyMeleeDamageToTarget(Thing target)
        {
            List<DamageInfo> infos = DamageInfosToApply(target).ToList();
            infos.ForEach(target.TakeDamage);
            return infos;
        }
    }

    public static class Rand
    {
        private static Random random = new Random();
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();

        /// <summary>A standard normal draw (Box-Muller).</summary>
        public static float Gaussian() => (float)(Math.Sqrt(-2.0 * Math.Log(1.0 - random.NextDouble())) * Math.Cos(2.0 * Math.PI * random.NextDouble()));
    }

    public static class GenMath
    {
        /// <summary>Rounds up with the chance of the fraction, so 2.25 gives 3 a quarter of the time.</summary>
        public static int RoundRandom(float f)
        {
            int floor = (int)Math.Floor(f);
            return floor + (Rand.Value < f - floor ? 1 : 0);
        }
    }
}

namespace RimWorld
{
    public enum Passion { None, Minor, Major }

    public enum QualityCategory : byte { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class SkillRecord : IExposable
    {
        internal Pawn pawn;
        public SkillDef def;
        public int levelInt;
        public float xpSinceLastLevel;
        public Passion passion;

        public Pawn Pawn => pawn;
        public int Level => levelInt;
        public float XpRequiredForLevelUp => (levelInt + 1) * 1000f;

        /// <summary>Adds experience and raises the level, up to 20, each time it covers the next level's need.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Learn(float xp)
        {
            // XP is added as given, with no passion learn-rate factor or daily limit as in
            // RimWorld, and each level needs a straight (level + 1) × 1000. So a Major passion
            // changes nothing in this method.
            xpSinceLastLevel += xp;
            while (levelInt < 20 && xpSinceLastLevel >= XpRequiredForLevelUp)
            {
                xpSinceLastLevel -= XpRequiredForLevelUp;
                levelInt++;
            }
        }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
            Scribe_Values.Look(ref xpSinceLastLevel, "xp");
            Scribe_Values.Look(ref passion, "passion");
        }
    }

    public static class QualityUtility
    {
        /// <summary>Centres the draw on a quarter of the skill level (Awful to Excellent).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static QualityCategory GenerateQualityCreatedByPawn(Pawn pawn, SkillDef relevantSkill, bool consumeInspiration = true)
        {
            // consumeInspiration is ignored, and the centre is only the level divided by four,
            // clamped to 0..4. RimWorld reads the centre from its own level table and can raise it
            // for an inspiration.
            QualityCategory center = (QualityCategory)Mathf.Clamp(pawn.skills.GetSkill(relevantSkill).Level / 4, 0, 4);
            return GenerateFromGaussian(1f, QualityCategory.Legendary, center, QualityCategory.Awful);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static QualityCategory GenerateFromGaussian(float widthFactor, QualityCategory max, QualityCategory center, QualityCategory min) =>
            (QualityCategory)Mathf.Clamp(Mathf.RoundToInt((float)center + Rand.Gaussian() * widthFactor), (int)min, (int)max);
    }

    public class Frame : ThingWithComps
    {
        public List<Thing> resourceContainer = new List<Thing>();

        /// <summary>Uses up the resources and puts the built thing, of the worker's faction, where the frame stood.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteConstruction(Pawn worker)
        {
            Map frameMap = Map;
            resourceContainer.Clear();
            DeSpawn();
            Thing built = ThingMaker.MakeThing((ThingDef)def.entityDefToBuild);
            built.Faction = worker.Faction;
            GenSpawn.Spawn(built, Position, frameMap);
        }
    }
}
