using System.Linq;

namespace Strafchat
{
    internal sealed partial class VoiceClip
    {
        /// <summary>
        /// The transcript of a reply of the form "words", new line, code, or "words. code" on one
        /// line; the code becomes <paramref name="language"/> through TwoLetter. A dash, a reply
        /// without letters or digits, and a refusal give null.
        /// </summary>
        internal static string Transcript(string reply, out string language)
        {
            language = null;
            if (string.IsNullOrWhiteSpace(reply)) return null;
            string[] lines = reply.Trim().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            string code = lines[lines.Length - 1].ToLowerInvariant();
            string text;
            if (lines.Length > 1 && Code.IsMatch(code))
                text = string.Join(" ", lines.Take(lines.Length - 1));
            else
            {
                text = string.Join(" ", lines);
                var trailing = TrailingCode.Match(text);
                code = trailing.Success ? trailing.Groups[1].Value : null;
                if (trailing.Success) text = text.Substring(0, trailing.Index).Trim();
            }
            if (!text.Any(char.IsLetterOrDigit) || Refusal(text)) return null;
            language = code == null ? null : TwoLetter(code);
            return text;
        }

        /// <summary>
        /// The model's code when the letters said fit it, else the language ChatText finds in them.
        /// </summary>
        internal static string SpokenLanguage(string heard, string said)
        {
            var evidence = ChatText.Analyze(said);
            string letters = TranslationCheck.Letters(said);
            bool cyrillic = Scripts.Families(letters).Contains(Script.Cyrillic);
            return heard != null && Fits(heard, evidence, letters, cyrillic) ? heard : evidence.Language;
        }
    }
}
