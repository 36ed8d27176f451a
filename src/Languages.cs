using System;
using System.Collections.Generic;
using System.Linq;

namespace Strafchat
{
    /// <summary>The language table from model-languages.tsv: code, English name, the ids of the models
    /// that recognize it, and an optional native name.</summary>
    internal static class Languages
    {
        internal const string Auto = "Auto";
        /// <summary>
        /// The first line is a header. Duplicate codes, or names equal ignoring case, make the type
        /// fail to initialize.
        /// </summary>
        private static readonly string[][] Rows = ChatText.Lines("model-languages.tsv").Skip(1).Select(row => row.Split('\t')).ToArray();
        private static readonly Dictionary<string, string> Names = Rows.ToDictionary(row => row[0], row => row[1]);
        private static readonly Dictionary<string, string> Codes = Rows.ToDictionary(row => row[1], row => row[0], StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Natives = Rows.Where(row => row.Length > 3 && row[3].Length > 0)
            .ToDictionary(row => row[0], row => row[3]);

        // Display label: the name, followed by the native name in brackets when there is one.
        private static readonly Dictionary<string, string> Labels = Rows.ToDictionary(row => row[0],
            row => row.Length > 3 && row[3].Length > 0 ? row[1] + " (" + row[3] + ")" : row[1]);
        internal static string Label(string code)
        { string label; return code != null && Labels.TryGetValue(code, out label) ? label : null; }
        internal static string[] ForModel(string id)
        { return Rows.Where(row => row[2].Split(' ').Contains(id)).Select(row => row[0]).ToArray(); }
        /// <summary>
        /// Rows whose model column is exactly "unreadable" are never offered.
        /// </summary>
        internal static readonly string[] Selectable = Rows.Where(row => row[2] != "unreadable").Select(row => row[0]).ToArray();

        internal static string Native(string code)
        { string native; return code != null && Natives.TryGetValue(code, out native) ? native : null; }
        /// <summary>
        /// Unknown codes come back unchanged here, while Label gives null.
        /// </summary>
        internal static string Name(string code) { string name; return code != null && Names.TryGetValue(code, out name) ? name : code; }
        /// <summary>
        /// "zh-hant" gives "zh".
        /// </summary>
        internal static string Short(string code) { return code?.Split('-')[0]; }
        internal static bool Known(string code) { return code != null && Names.ContainsKey(code); }

        /// <summary>A code, name, or label to its language code; null when the value is none of ours.</summary>
        internal static string Code(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            string lower = value.ToLowerInvariant();
            if (lower == "zh-hans" || lower == "zh-cn") return "zh";
            if (lower == "zh-hant-tw") return "zh-hant";
            // Codes are matched lowercased, so table codes must be lowercase.
            if (Names.ContainsKey(lower)) return lower;
            string code;
            if (Codes.TryGetValue(value, out code)) return code;
            // A name followed by more text, such as a label with its native name, resolves through
            // the longest matching name. This keeps a shorter name that is a prefix of it from
            // winning.
            string prefix = Codes.Keys.Where(n => value.StartsWith(n + " ", StringComparison.OrdinalIgnoreCase)).OrderByDescending(n => n.Length).FirstOrDefault();
            return prefix == null ? null : Codes[prefix];
        }

        /// <summary>The one the option shows for a config value: Auto, or that code's own label.</summary>
        internal static string Selection(string value, string[] supported)
        {
            string code = Code(value);
            // Unknown or unsupported values show Auto.
            return supported.Contains(code) ? Label(code) : Auto;
        }

        /// <summary>The default language for a locale: the exact tag when supported, else its base
        /// language, else English.</summary>
        internal static string LocalDefault(string locale, string[] supported)
        {
            string tag = (locale ?? "").Replace('_', '-').ToLowerInvariant();
            // Traditional Chinese regions and scripts all become "zh-hant".
            if (tag == "zh-tw" || tag == "zh-hk" || tag == "zh-mo" || tag.StartsWith("zh-hant", StringComparison.Ordinal)) tag = "zh-hant";
            if (supported.Contains(tag)) return tag;
            string tongue = tag.Split('-')[0];
            // Table codes for these base languages differ from the locale's.
            if (tongue == "nb") tongue = "no";
            if (tongue == "fil") tongue = "tl";
            return supported.Contains(tongue) ? tongue : "en";
        }
    }
}
