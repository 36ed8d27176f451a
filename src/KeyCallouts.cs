using System.Text.RegularExpressions;

namespace Strafchat
{
    internal static partial class KeyboardKeys
    {
        /// <summary>
        /// A match glued to a letter is part of a longer word, except beside Han, which is written
        /// without spaces ("按E键"). A bare letter or digit, and a key name written as a lowercase
        /// word ("enter the arena"), count only after a cue word such as "press".
        /// </summary>
        private static bool IsKey(string text, Match match)
        {
            int end = match.Index + match.Length;
            if (match.Index > 0 && char.IsLetter(text[match.Index - 1]) && !IsHan(text[match.Index - 1])) return false;
            if (end < text.Length && char.IsLetter(text[end]) && !IsHan(text[end])) return false;
            string value = match.Value;
            if (value.Length > 1 && !(Names.Contains(value) && value == value.ToLowerInvariant())) return true;
            return Cue.IsMatch(text.Substring(0, match.Index));
        }
    }
}
