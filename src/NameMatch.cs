using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Strafchat
{
    internal sealed partial class OutgoingLanguage
    {
        /// <summary>
        /// How strongly the token names the player: 2 plus the name's word count when the whole name
        /// stands there (at least 3, so Mention skips the rest of it), 2 for one of its words or the
        /// start of it (3 letters or more), 1 for a word one edit away (4 letters or more), else 0.
        /// </summary>
        internal static int MatchName(string text, Match token, string name)
        {
            MatchCollection words = Token.Matches(name);
            if (words.Count == 0) return 0;
            // The name may open with marks such as "[GG] ", which the token leaves out.
            int start = token.Index - words[0].Index, end = start + name.Length;
            if (start >= 0 && end <= text.Length
                && string.Compare(text, start, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) == 0
                && (end == text.Length || !Token.IsMatch(text[end].ToString())))
                return 2 + words.Count;
            string typed = token.Value;
            if (typed.Length >= 3 && (words[0].Value.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                || words.Any(word => string.Equals(word.Value, typed, StringComparison.OrdinalIgnoreCase))))
                return 2;
            return typed.Length >= 4 && words.Any(word => ChatText.OneEdit(typed, word.Value)) ? 1 : 0;
        }
    }
}
