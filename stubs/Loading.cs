// A plain stand-in for the game's mod loading, not the game: it constructs the mod's Mod subclass, reads the
// stand-in's core defs (Core.xml) and the mod's Defs/, applies the mod's Patches/, fills the def databases
// and reads the mod's Keyed strings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;

namespace Verse
{
    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
    }

    public static class Prefs
    {
        public static bool DevMode;
    }

    public static class GenText
    {
        public static string CapitalizeFirst(this string str) =>
            string.IsNullOrEmpty(str) ? str : char.ToUpperInvariant(str[0]) + str.Substring(1);
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>The loaded string for the key with {0}, {1}… filled in; an unknown key gives the key.</summary>
        public static string Translate(this string key, params object[] args) =>
            keyed.TryGetValue(key, out string text) ? string.Format(CultureInfo.InvariantCulture, text, args) : key;
    }

    public static class GenTypes
    {
        // Type names as def XML and saves give them (Class="…", element names): the game's own types by short
        // and full name. Other assemblies' types are found only once something adds them here.
        private static readonly Dictionary<string, Type> typesByName = new Dictionary<string, Type>();

        static GenTypes()
        {
            foreach (Type type in typeof(GenTypes).Assembly.GetTypes())
            {
                typesByName.TryAdd(type.Name, type);
                typesByName.TryAdd(type.FullName, type);
            }
        }

        public static Type GetTypeInAnyAssembly(string typeName) => typesByName.GetValueOrDefault(typeName);
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string PackageId;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            PackageId = LoadedModManager.ReadXml(Path.Combine(rootDir, "About", "About.xml")).DocumentElement["packageId"]?.InnerText;
        }
    }

    public abstract class Mod
    {
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content) => Content = content;
    }

    public static class LoadedModManager
    {
        public static readonly List<Mod> RunningMods = new List<Mod>();
        internal static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Mod).Assembly };
        private static readonly List<Def> allDefs = new List<Def>();

        /// <summary>
        /// Loads one mod folder as the game does: its Assemblies/ (constructing each Mod subclass with the
        /// folder's content pack), then the core defs and the mod's Defs/ with its Patches/ applied, then its
        /// English Keyed strings.
        /// </summary>
        public static void LoadMod(string rootDir)
        {
            ModContentPack content = new ModContentPack(rootDir);
            foreach (string file in Files(rootDir, "Assemblies", "*.dll"))
            {
                Assembly asm = Assembly.Load(AssemblyName.GetAssemblyName(file));
                assemblies.Add(asm);
                foreach (Type type in asm.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                    RunningMods.Add((Mod)Activator.CreateInstance(type, content));
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(typeof(Mod).Assembly.GetManifestResourceStream("Core.xml"));
            foreach (string file in Files(rootDir, "Defs", "*.xml"))
                foreach (XmlNode node in ReadXml(file).DocumentElement.ChildNodes)
                    doc.DocumentElement.AppendChild(doc.ImportNode(node, true));
            foreach (string file in Files(rootDir, "Patches", "*.xml"))
                foreach (XmlElement op in ReadXml(file).DocumentElement.ChildNodes.OfType<XmlElement>())
                    ApplyPatch(doc, op);
            LoadDefs(doc);

            foreach (string file in Files(rootDir, Path.Combine("Languages", "English", "Keyed"), "*.xml"))
                foreach (XmlElement node in ReadXml(file).DocumentElement.ChildNodes.OfType<XmlElement>())
                    Translator.keyed[node.Name] = node.InnerText;
        }

        internal static XmlDocument ReadXml(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        private static IEnumerable<string> Files(string rootDir, string folder, string pattern)
        {
            string dir = Path.Combine(rootDir, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Order() : Enumerable.Empty<string>();
        }

        private static void ApplyPatch(XmlDocument doc, XmlElement op)
        {
            if (op.GetAttribute("Class") != "PatchOperationAdd")
            {
                Log.Warning("Unsupported patch operation " + op.GetAttribute("Class"));
                return;
            }

            XmlNodeList targets = doc.SelectNodes(op["xpath"].InnerText);
            if (targets.Count == 0)
                Log.Warning("Patch operation found nothing at " + op["xpath"].InnerText);
            foreach (XmlNode target in targets)
                foreach (XmlNode value in op["value"].ChildNodes)
                    target.AppendChild(doc.ImportNode(value, true));
        }

        /// <summary>
        /// Makes every def first, so references by defName resolve whatever the order, then fills each def's
        /// fields and adds it to its database. DefOf fields are bound last.
        /// </summary>
        private static void LoadDefs(XmlDocument doc)
        {
            List<(Def def, XmlElement node)> made = new List<(Def, XmlElement)>();
            foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type type = GenTypes.GetTypeInAnyAssembly(node.Name);
                if (type == null)
                {
                    Log.Warning("Could not find a def type named " + node.Name);
                    continue;
                }

                Def def = (Def)Activator.CreateInstance(type);
                def.defName = node["defName"]?.InnerText;
                allDefs.Add(def);
                made.Add((def, node));
            }

            foreach ((Def def, XmlElement node) in made)
            {
                Fill(def, node);
                typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
            }

            foreach (Type type in new[] { typeof(ThingDefOf), typeof(StatDefOf), typeof(MessageTypeDefOf) })
                foreach (FieldInfo field in type.GetFields())
                    field.SetValue(null, FindDef(field.FieldType, field.Name));
        }

        internal static Def FindDef(Type type, string defName)
        {
            Def def = allDefs.Find(d => d.defName == defName && type.IsInstanceOfType(d));
            if (def == null)
                Log.Warning($"Could not find a {type.Name} named {defName}");
            return def;
        }

        private static object Fill(object obj, XmlNode node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = obj.GetType().GetField(child.Name);
                if (field == null)
                    Log.Warning($"{obj.GetType().Name} has no field {child.Name}");
                else
                    field.SetValue(obj, Parse(child, field.FieldType));
            }

            return obj;
        }

        /// <summary>
        /// Reads one node as the given type: Class= names a subclass, a def is named by its defName, a list
        /// holds li nodes, and a StatModifier list names each stat by its element.
        /// </summary>
        private static object Parse(XmlElement node, Type type)
        {
            string className = node.GetAttribute("Class");
            if (className != "")
                type = GenTypes.GetTypeInAnyAssembly(className) ?? throw new InvalidOperationException("Could not find a type named " + className);
            string text = node.InnerText.Trim();
            if (type == typeof(string))
                return text;
            if (type == typeof(Type))
                return GenTypes.GetTypeInAnyAssembly(text);
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type.IsPrimitive)
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (typeof(Def).IsAssignableFrom(type))
                return FindDef(type, text);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                    list.Add(itemType == typeof(StatModifier)
                        ? new StatModifier { stat = (StatDef)FindDef(typeof(StatDef), li.Name), value = (float)Parse(li, typeof(float)) }
                        : Parse(li, itemType));
                return list;
            }

            return Fill(Activator.CreateInstance(type), node);
        }
    }
}
