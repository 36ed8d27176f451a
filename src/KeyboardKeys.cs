/*
 * Finds keyboard keys and key combinations such as Ctrl+Shift+F5 in chat text. One regex matches a
 * key followed by any number of '+'-joined keys, with no letter, digit or underscore directly
 * before or after, and IsKey then filters each match. Standalone accepts only text that is a
 * single such match, optionally inside square brackets, while In yields every accepted match found
 * in longer text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Strafchat
{
    /// <summary>Recognizes keyboard key names and key combinations in chat text.</summary>
    internal static partial class KeyboardKeys
    {
        private static readonly HashSet<string> Names = new HashSet<string>(new[]
        {
            "Enter", "Return", "Space", "Spacebar", "Space bar", "Shift", "Ctrl", "Control",
            "Alt", "Tab", "Esc", "Escape", "Backspace", "Delete", "Del"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names are tried longest first, so "Space bar" matches whole instead of stopping at
        /// "Space". IgnoreCase lets [A-Z0-9] match a lowercase letter too, and
        /// F(?:2[0-4]|1\d|[1-9]) covers F1 to F24.
        /// </summary>
        private static readonly Regex Keys = new Regex(
            @"(?<![a-z0-9_])(?:"
            + string.Join("|", Names.OrderByDescending(x => x.Length).Select(Regex.Escape))
            + @"|F(?:2[0-4]|1\d|[1-9])|WASD|ZQSD|[A-Z0-9])(?:\s*\+\s*(?:" + string.Join("|", Names.OrderByDescending(x => x.Length).Select(Regex.Escape)) + @"|F(?:2[0-4]|1\d|[1-9])|WASD|ZQSD|[A-Z0-9]))*(?![a-z0-9_])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// The $ anchor means this only matches text that ends in a press-style verb, optionally
        /// followed by filler words and then whitespace, or in 按, 按下 or 按住.
        /// </summary>
        private static readonly Regex Cue = new Regex(
            @"(?:\b(?:press|hold|tap|hit|release|push|key|touche|taste|tecla|клавишу|кнопку|appuie|appuyez|presse|drück|drücke|presiona|pulsa|aperte|premi|naciśnij|wciśnij|нажми|нажмите|жми|зажми|натисни)(?:\s+(?:down|the|sur|la|touche|die|taste|tecla|на|кнопку|клавишу))*\s+|按(?:下|住)?)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        internal static bool Standalone(string text)
        {
            string value = text.Trim();
            if (value.Length == 0 || value.Length > 48) return false;
            // "[Ctrl+C]" gives start 1 and count 6, so the search skips the brackets; the length
            // check stops "[]" from being stripped.
            int start = value.Length > 2 && value[0] == '[' && value[value.Length - 1] == ']' ? 1 : 0;
            int count = value.Length - start * 2;
            Match match = Keys.Match(value, start, count);
            return match.Success && match.Index == start && match.Length == count && IsKey(value, match);
        }

        internal static IEnumerable<Match> In(string text)
        {
            foreach (Match match in Keys.Matches(text))
                if (IsKey(text, match)) yield return match;
        }

        private static bool IsHan(char c) { return Scripts.Of(c) == Script.Han; }
    }
}
