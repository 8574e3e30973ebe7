// Stand-in for the game: keyed translations from Languages/<language>/Keyed/*.xml and text helpers.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string text) { rawText = text; }

        public static implicit operator string(TaggedString s) => s.rawText;

        public static implicit operator TaggedString(string s) => new TaggedString(s);

        public override string ToString() => rawText ?? string.Empty;
    }

    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static void LoadKeyedFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                foreach (XElement entry in XDocument.Load(file).Root.Elements())
                {
                    Keyed[entry.Name.LocalName] = entry.Value.Replace("\\n", "\n");
                }
            }
        }
    }

    public static class Translator
    {
        public static bool CanTranslate(this string key) => key != null && LanguageDatabase.Keyed.ContainsKey(key);

        /// <summary>A missing key logs an error once and gives the key back, as the game does.</summary>
        public static TaggedString Translate(this string key, params object[] args)
        {
            if (!LanguageDatabase.Keyed.TryGetValue(key, out string text))
            {
                if (MissingKeys.Add(key))
                {
                    Log.Error("Translation key missing: " + key);
                }

                return key;
            }

            return Regex.Replace(text, @"\{(\d+)\}", m =>
            {
                int index = int.Parse(m.Groups[1].Value);
                return index < args.Length ? args[index]?.ToString() ?? string.Empty : m.Value;
            });
        }

        private static readonly HashSet<string> MissingKeys = new HashSet<string>();
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string CapitalizeFirst(this string s) => s.NullOrEmpty() ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        public static string ToCommaList(this IEnumerable<string> items) => string.Join(", ", items.ToArray());

        public static string Colorize(this string s, Color color) =>
            string.Format("<color=#{0:X2}{1:X2}{2:X2}>{3}</color>", (int)(color.r * 255), (int)(color.g * 255), (int)(color.b * 255), s);
    }

    public static class ColorLibrary
    {
        public static readonly Color RedReadable = new Color(1f, 0.2f, 0.2f);
    }
}
