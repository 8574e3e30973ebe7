// Stand-in for the game: defs, their database and a reflection loader for Defs/*.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class DefModExtension
    {
    }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public List<DefModExtension> modExtensions;

        public string LabelCap => label.CapitalizeFirst();

        public T GetModExtension<T>() where T : DefModExtension => modExtensions?.OfType<T>().FirstOrDefault();

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> Defs = new List<T>();

        public static List<T> AllDefsListForReading => Defs;

        public static IEnumerable<T> AllDefs => Defs;

        public static void Add(T def)
        {
            Defs.RemoveAll(d => d.defName == def.defName);
            Defs.Add(def);
        }

        public static T GetNamedSilentFail(string defName) => Defs.FirstOrDefault(d => d.defName == defName);

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Error("Could not find " + typeof(T).Name + " named " + defName);
            }

            return def;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class GenTypes
    {
        private static readonly string[] Namespaces = { "", "Verse.", "RimWorld.", "Verse.AI.", "RimWorld.Planet." };

        public static IEnumerable<Type> AllTypes => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } });

        public static Type GetTypeInAnyAssembly(string name) =>
            Namespaces.Select(ns => AllTypes.FirstOrDefault(t => t.FullName == ns + name)).FirstOrDefault(t => t != null);
    }

    /// <summary>
    /// Reads defs by reflection: the element name (or a Class attribute) names the type, child
    /// elements fill fields, &lt;li&gt; fills lists, and a def field takes a defName that is
    /// resolved once every file is read.
    /// </summary>
    public static class DirectXmlLoader
    {
        private static readonly List<Action> PendingReferences = new List<Action>();

        public static void LoadDefsFromFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                {
                    if (ObjectFrom(element, typeof(Def)) is Def def)
                    {
                        typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
                    }
                }
            }
        }

        /// <summary>Resolves def references and fills every [DefOf] class.</summary>
        public static void ResolveAll()
        {
            // Only cross-references and DefOf fields are set here. The game also calls each def's
            // ResolveReferences after loading, which this stub has no counterpart for.
            PendingReferences.ForEach(a => a());
            PendingReferences.Clear();
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    object def = FindDef(field.FieldType, field.Name);
                    if (def == null)
                    {
                        Log.Error("DefOf " + type.Name + "." + field.Name + " found no def.");
                    }

                    field.SetValue(null, def);
                }
            }
        }

        public static object FindDef(Type defType, string defName) =>
            typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });

        /// <summary>
        /// Only the Class attribute is read. The game applies ParentName and Abstract inheritance
        /// before building defs, but this stub does not, so an inheriting def gets only the fields
        /// written in its own element.
        /// </summary>
        private static object ObjectFrom(XElement element, Type expected)
        {
            string className = (string)element.Attribute("Class") ?? (expected == typeof(Def) ? element.Name.LocalName : null);
            Type type = className == null ? expected : GenTypes.GetTypeInAnyAssembly(className);
            if (type == null || !expected.IsAssignableFrom(type))
            {
                Log.Error("Could not find a type named " + className + " for " + element.Name);
                return null;
            }

            object obj = Activator.CreateInstance(type);
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    Log.Error("XML error: " + type.Name + " has no field " + child.Name);
                    continue;
                }

                SetField(obj, field, child);
            }

            return obj;
        }

        private static void SetField(object obj, FieldInfo field, XElement child)
        {
            Type fieldType = field.FieldType;
            if (typeof(Def).IsAssignableFrom(fieldType))
            {
                string defName = child.Value.Trim();
                PendingReferences.Add(() =>
                {
                    object def = FindDef(fieldType, defName);
                    if (def == null)
                    {
                        Log.Error("Could not resolve cross-reference to " + fieldType.Name + " named " + defName);
                    }

                    field.SetValue(obj, def);
                });
            }
            else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = fieldType.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(fieldType);
                field.SetValue(obj, list);
                foreach (XElement li in child.Elements("li"))
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        int index = list.Add(null);
                        string defName = li.Value.Trim();
                        PendingReferences.Add(() => list[index] = FindDef(itemType, defName));
                    }
                    else
                    {
                        list.Add(ValueFrom(li, itemType));
                    }
                }
            }
            else
            {
                field.SetValue(obj, ValueFrom(child, fieldType));
            }
        }

        private static object ValueFrom(XElement element, Type type)
        {
            if (!element.HasElements && (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Type) || type == typeof(Vector3) || type == typeof(IntVec3)))
            {
                return ParseHelper.FromString(element.Value.Trim(), type);
            }

            return ObjectFrom(element, type);
        }
    }

    public static class ParseHelper
    {
        public static object FromString(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            if (type == typeof(Type))
            {
                return GenTypes.GetTypeInAnyAssembly(text);
            }

            if (type == typeof(Vector3) || type == typeof(IntVec3))
            {
                float[] parts = text.Trim('(', ')').Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return type == typeof(IntVec3)
                    ? (object)new IntVec3((int)parts[0], (int)parts[1], (int)parts[2])
                    : new Vector3(parts[0], parts[1], parts[2]);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public RaceProperties race;
        public List<CompProperties> comps = new List<CompProperties>();
        public bool hasInteractionCell;
        public IntVec3 interactionCellOffset;
        public int stackLimit = 1;
        public List<string> weaponTags;
        public float equippedDistanceOffset;
        public float BaseMarketValue;
    }

    public class RaceProperties
    {
        public bool humanlike;
        public ThingDef corpseDef;
        public List<LifeStageAge> lifeStageAges = new List<LifeStageAge>();

        public bool Humanlike => humanlike;
    }

    public class LifeStageAge
    {
        public LifeStageDef def;
        public float minAge;
    }

    public class LifeStageDef : Def
    {
        public Vector3 bodyDrawOffset;
        public float equipmentDrawDistanceFactor = 1f;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count = 1;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public List<string> weaponTags;
        public List<ThingDef> apparelRequired;
        public List<ThingDefCountClass> fixedInventory;
        public List<PawnKindLifeStage> lifeStages = new List<PawnKindLifeStage>();

        public RaceProperties RaceProps => race?.race;
    }

    public class PawnKindLifeStage
    {
        public GraphicData bodyGraphicData;
    }

    public class JobDef : Def
    {
        public bool neverShowWeapon;
    }
}

namespace RimWorld
{
    using Verse;

    public enum Passion { None, Minor, Major }

    [Flags]
    public enum WorkTags
    {
        None = 0, ManualDumb = 1, ManualSkilled = 2, Violent = 4, Caring = 8, Social = 16, Intellectual = 32,
        Animals = 64, Artistic = 128, Crafting = 256, Cooking = 512, Firefighting = 1024, Cleaning = 2048,
        Hauling = 4096, PlantWork = 8192, Mining = 16384
    }

    public enum BackstorySlot { Childhood, Adulthood }

    public class SkillDef : Def
    {
        public string skillLabel;
        public int listOrder;
    }

    public class WorkTypeDef : Def
    {
        public string labelShort;
        public int naturalPriority;
        public WorkTags workTags;
    }

    public class BackstoryDef : Def
    {
        public string title;
        public string titleShort;
        public BackstorySlot slot;
        public WorkTags workDisables;
    }

    public class MessageTypeDef : Def
    {
    }

    [DefOf]
    public static class ThingDefOf
    {
        public static ThingDef Silver;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef PositiveEvent;
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef RejectInput;
    }
}
