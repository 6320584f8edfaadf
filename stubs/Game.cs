// A plain stand-in for the game's game object, components, world, messages and saving, not the game: a game
// creates every GameComponent subclass of the loaded assemblies, and Scribe writes and reads an XML save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RimWorld.Planet;
using Verse;

namespace Verse
{
    public abstract class GameComponent : IExposable
    {
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class Game : IExposable
    {
        public List<GameComponent> components;
        public List<Map> Maps = new List<Map>();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();

        public Game()
        {
            Current.Game = this;
            components = LoadedModManager.assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract)
                .Select(t => (GameComponent)Activator.CreateInstance(t, this)).ToList();
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void FinalizeInit() => components.ForEach(c => c.FinalizeInit());

        public void ExposeData()
        {
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref worldObjects.caravans, "caravans", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }
    }

    public static class Current
    {
        public static Game Game { get; set; }
    }

    public class Selector
    {
        public Thing SingleSelectedThing { get; set; }
    }

    public static class Find
    {
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly Selector Selector = new Selector();
        public static List<Map> Maps => Current.Game.Maps;
        public static WorldObjectsHolder WorldObjects => Current.Game?.worldObjects;
    }

    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();

        /// <summary>
        /// The look target is ignored here. RimWorld keeps it with the message so the player can
        /// jump to the thing.
        /// </summary>
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true) => Message(text, def, historical);

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            // Messages are printed to the console and kept in Received instead of being shown on
            // screen as in RimWorld.
            Received.Add(text);
            Console.WriteLine($"[{def?.defName}] {text}");
        }
    }

    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, PostLoadInit }

    public enum LookMode { Value, Def, Deep }

    /// <summary>
    /// Saving writes each looked-at value as an element of the current node. Loading reads them back in
    /// LoadingVars, then calls ExposeData once more in PostLoadInit on every object it made, inner ones first.
    /// </summary>
    public static class Scribe
    {
        public static LoadSaveMode mode;
        private static XElement node;
        private static readonly List<IExposable> loaded = new List<IExposable>();

        internal static void Look<T>(ref T value, string label, LookMode lookMode, T defaultValue, object[] ctorArgs)
        {
            if (mode == LoadSaveMode.Saving && !EqualityComparer<T>.Default.Equals(value, defaultValue))
                Write(Child(label), value, typeof(T), lookMode);
            else if (mode == LoadSaveMode.LoadingVars)
                value = Element(label) is XElement el ? (T)Read(el, typeof(T), lookMode, ctorArgs) : defaultValue;
        }

        internal static XElement Element(string label) => node.Element(label);

        internal static XElement Child(string label)
        {
            XElement el = new XElement(label);
            node.Add(el);
            return el;
        }

        internal static void Write(XElement el, object item, Type declared, LookMode lookMode)
        {
            if (lookMode != LookMode.Deep)
            {
                el.Value = lookMode == LookMode.Def ? ((Def)item).defName : Convert.ToString(item, CultureInfo.InvariantCulture);
                return;
            }

            if (item.GetType() != declared)
                el.SetAttributeValue("Class", item.GetType().FullName);
            Within(el, ((IExposable)item).ExposeData);
        }

        internal static object Read(XElement el, Type declared, LookMode lookMode, object[] ctorArgs)
        {
            if (lookMode == LookMode.Def)
                return LoadedModManager.FindDef(declared, el.Value);
            if (lookMode == LookMode.Value)
                return declared == typeof(IntVec3) ? IntVec3.FromString(el.Value)
                    : declared.IsEnum ? Enum.Parse(declared, el.Value)
                    : Convert.ChangeType(el.Value, declared, CultureInfo.InvariantCulture);
            string className = (string)el.Attribute("Class");
            IExposable obj = (IExposable)Activator.CreateInstance(className == null ? declared : GenTypes.GetTypeInAnyAssembly(className), ctorArgs);
            Within(el, obj.ExposeData);
            loaded.Add(obj);
            return obj;
        }

        internal static void Within(XElement el, Action expose)
        {
            XElement parent = node;
            node = el;
            expose();
            node = parent;
        }

        public static void SaveGame(string file)
        {
            XElement root = new XElement("game");
            mode = LoadSaveMode.Saving;
            Within(root, Current.Game.ExposeData);
            mode = LoadSaveMode.Inactive;
            new XDocument(new XElement("savegame", root)).Save(file);
        }

        /// <summary>Makes a new game from the save, then finalizes it as a loaded game.</summary>
        public static Game LoadGame(string file)
        {
            Game game = new Game();
            loaded.Clear();
            loaded.Add(game);
            mode = LoadSaveMode.LoadingVars;
            Within(XDocument.Load(file).Root.Element("game"), game.ExposeData);
            mode = LoadSaveMode.PostLoadInit;
            foreach (IExposable obj in loaded.Skip(1).Append(game))
                obj.ExposeData();
            mode = LoadSaveMode.Inactive;
            game.FinalizeInit();
            return game;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default) =>
            Scribe.Look(ref value, label, LookMode.Value, defaultValue, null);
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def => Scribe.Look(ref value, label, LookMode.Def, null, null);
    }

    public static class Scribe_Collections
    {
        /// <summary>A null list writes nothing, and a missing node reads back as null.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
            {
                XElement el = Scribe.Child(label);
                foreach (T item in list)
                {
                    XElement li = new XElement("li");
                    el.Add(li);
                    Scribe.Write(li, item, typeof(T), lookMode);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                list = Scribe.Element(label)?.Elements("li").Select(li => (T)Scribe.Read(li, typeof(T), lookMode, ctorArgs)).ToList();
        }

        /// <summary>Written as a list of keys and a list of values, in the same order.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving && dict == null || Scribe.mode != LoadSaveMode.Saving && Scribe.mode != LoadSaveMode.LoadingVars)
                return;
            XElement el = Scribe.mode == LoadSaveMode.Saving ? Scribe.Child(label) : Scribe.Element(label);
            List<K> keys = dict?.Keys.ToList();
            List<V> values = dict?.Values.ToList();
            if (el != null)
                Scribe.Within(el, () =>
                {
                    Look(ref keys, "keys", keyLookMode);
                    Look(ref values, "values", valueLookMode);
                });
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                dict = el == null ? null : keys.Zip(values).ToDictionary(p => p.First, p => p.Second);
        }
    }
}

namespace RimWorld.Planet
{
    public class Caravan : IExposable
    {
        public List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> PawnsListForReading => pawns;
        public void ExposeData() => Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
    }

    public class WorldObjectsHolder
    {
        public List<Caravan> caravans = new List<Caravan>();
        public List<Caravan> Caravans => caravans;
    }
}
