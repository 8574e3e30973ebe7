// Stand-in for the game: the Scribe save system (an XML file, references by load ID) and mod settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    /// <summary>
    /// Saving writes one XML tree. Loading walks the same tree twice: LoadingVars makes the objects
    /// and reads values, ResolvingCrossRefs walks the made objects again and fills references.
    /// </summary>
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        private static XElement node;
        private static readonly Dictionary<string, ILoadReferenceable> Loaded = new Dictionary<string, ILoadReferenceable>();

        public static void Save(IExposable root, string rootName, string path)
        {
            mode = LoadSaveMode.Saving;
            node = new XElement(rootName);
            try
            {
                root.ExposeData();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                new XDocument(node).Save(path);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        public static void Load(IExposable root, string path)
        {
            XElement rootNode = XDocument.Load(path).Root;
            Loaded.Clear();
            try
            {
                // Only these two passes run here, while the game calls ExposeData once more in a
                // PostLoadInit pass, which this stub's LoadSaveMode lacks.
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs })
                {
                    mode = pass;
                    node = rootNode;
                    root.ExposeData();
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                Loaded.Clear();
            }
        }

        public static void ExposeChild(IExposable obj, string label)
        {
            XElement child = mode == LoadSaveMode.Saving ? Write(label, null) : node.Element(label);
            if (child != null)
            {
                Inside(child, obj.ExposeData);
            }
        }

        internal static XElement Write(string label, string value)
        {
            var child = new XElement(label, value);
            node.Add(child);
            return child;
        }

        internal static XElement Read(string label) => node.Element(label);

        internal static void Inside(XElement child, Action action)
        {
            XElement parent = node;
            node = child;
            try
            {
                action();
            }
            finally
            {
                node = parent;
            }
        }

        internal static string ValueText(object value) => value switch
        {
            null => null,
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            Def def => def.defName,
            _ => value.ToString(),
        };

        internal static object ValueFrom(XElement element, Type type)
        {
            if (typeof(Def).IsAssignableFrom(type))
            {
                return DirectXmlLoader.FindDef(type, element.Value);
            }

            return ParseHelper.FromString(element.Value, Nullable.GetUnderlyingType(type) ?? type);
        }

        /// <summary>Writes a deep object with its class, or makes and reads one while loading.</summary>
        internal static void Deep<T>(XElement element, ref T obj)
        {
            if (mode == LoadSaveMode.Saving)
            {
                element.SetAttributeValue("Class", obj.GetType().FullName);
            }
            else if (mode == LoadSaveMode.LoadingVars)
            {
                obj = (T)Activator.CreateInstance(GenTypes.GetTypeInAnyAssembly((string)element.Attribute("Class")) ?? typeof(T));
            }

            var exposable = (IExposable)obj;
            Inside(element, exposable.ExposeData);
            if (mode == LoadSaveMode.LoadingVars && obj is ILoadReferenceable referenceable)
            {
                Loaded[referenceable.GetUniqueLoadID()] = referenceable;
            }
        }

        internal static T Resolve<T>(string id) =>
            id != null && Loaded.TryGetValue(id, out ILoadReferenceable found) && found is T typed ? typed : default;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    Scribe.Write(label, Scribe.ValueText(value));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.Read(label);
                value = element == null ? defaultValue : (T)Scribe.ValueFrom(element, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def => Scribe_Values.Look(ref value, label);
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label) where T : IExposable
        {
            // A null target writes nothing, and a missing element leaves the target as it was,
            // while the game writes an IsNull marker and sets the target to null when it is
            // missing.
            if (Scribe.mode == LoadSaveMode.Saving ? target != null : Scribe.Read(label) != null)
            {
                Scribe.Deep(Scribe.mode == LoadSaveMode.Saving ? Scribe.Write(label, null) : Scribe.Read(label), ref target);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : ILoadReferenceable
        {
            // A null reference writes no element in this stub, where the game writes the text
            // null.
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
            {
                Scribe.Write(label, refee.GetUniqueLoadID());
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                refee = Scribe.Resolve<T>(Scribe.Read(label)?.Value);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            XElement element = Scribe.mode == LoadSaveMode.Saving ? (list == null ? null : Scribe.Write(label, null)) : Scribe.Read(label);
            if (element == null)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    list = null;
                }

                return;
            }

            List<XElement> items = element.Elements("li").ToList();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = new List<T>(items.Select(_ => default(T)));
            }

            for (int i = 0; i < (Scribe.mode == LoadSaveMode.Saving ? list.Count : items.Count); i++)
            {
                T item = list[i];
                XElement li = Scribe.mode == LoadSaveMode.Saving ? new XElement("li") : items[i];
                if (Scribe.mode == LoadSaveMode.Saving)
                {
                    element.Add(li);
                }

                Item(li, ref item, lookMode);
                list[i] = item;
            }
        }

        /// <summary>
        /// Without working lists, the keys and values read while loading are gone when references
        /// resolve, so reference entries keep null values.
        /// </summary>
        public static void Look<TKey, TValue>(ref Dictionary<TKey, TValue> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            List<TKey> keys = null;
            List<TValue> values = null;
            Look(ref dict, label, keyLookMode, valueLookMode, ref keys, ref values);
        }

        /// <summary>Keys and values are two lists, held in the working lists from loading until references resolve.</summary>
        public static void Look<TKey, TValue>(ref Dictionary<TKey, TValue> dict, string label, LookMode keyLookMode, LookMode valueLookMode,
            ref List<TKey> keysWorkingList, ref List<TValue> valuesWorkingList)
        {
            List<TKey> keys = Scribe.mode == LoadSaveMode.Saving ? dict?.Keys.ToList() : keysWorkingList;
            List<TValue> values = Scribe.mode == LoadSaveMode.Saving ? dict?.Values.ToList() : valuesWorkingList;
            XElement element = Scribe.mode == LoadSaveMode.Saving ? (dict == null ? null : Scribe.Write(label, null)) : Scribe.Read(label);
            if (element == null || (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && keys == null))
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    dict = null;
                }
                else if (element != null && (keyLookMode == LookMode.Reference || valueLookMode == LookMode.Reference))
                {
                    Log.Error(label + ": a dictionary with references needs working lists to load");
                }

                return;
            }

            Scribe.Inside(element, () =>
            {
                Look(ref keys, "keys", keyLookMode);
                Look(ref values, "values", valueLookMode);
            });
            keysWorkingList = keys;
            valuesWorkingList = values;
            if (Scribe.mode != LoadSaveMode.Saving)
            {
                dict = new Dictionary<TKey, TValue>();
                for (int i = 0; i < keys.Count; i++)
                {
                    dict[keys[i]] = values[i];
                }
            }
        }

        private static void Item<T>(XElement li, ref T item, LookMode lookMode)
        {
            // LookMode.Undefined falls through to the value path here, while the game picks Deep,
            // Reference or Def from the item type itself.
            if (lookMode == LookMode.Deep)
            {
                Scribe.Deep(li, ref item);
            }
            else if (lookMode == LookMode.Reference)
            {
                if (Scribe.mode == LoadSaveMode.Saving)
                {
                    li.Value = ((ILoadReferenceable)item)?.GetUniqueLoadID() ?? "null";
                }
                else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                {
                    item = Scribe.Resolve<T>(li.Value);
                }
            }
            else if (Scribe.mode == LoadSaveMode.Saving)
            {
                li.Value = Scribe.ValueText(item);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                item = (T)Scribe.ValueFrom(li, typeof(T));
            }
        }
    }

    public static class GenFilePaths
    {
        /// <summary>Where mod settings files live; a host points it at a folder of its own.</summary>
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "GameStandIn", "Config");
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;

        public string FolderName => Path.GetFileName(Path.GetFullPath(RootDir).TrimEnd(Path.DirectorySeparatorChar));
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData()
        {
        }

        public void Write() => Scribe.Save(this, "SettingsBlock", Mod.SettingsFilePath);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public ModContentPack Content { get; }

        internal string SettingsFilePath =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Content.FolderName + "_" + GetType().Name + ".xml");

        /// <summary>Reads the settings file the first time, or makes defaults when there is none.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                if (File.Exists(SettingsFilePath))
                {
                    Scribe.Load(modSettings, SettingsFilePath);
                }
            }

            // Asking for a second settings type throws InvalidCastException in this stub, while
            // the game logs an error and returns null.
            return (T)modSettings;
        }

        public virtual string SettingsCategory() => string.Empty;

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }
}
