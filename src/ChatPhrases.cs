using System;
using System.Linq;

namespace Strafchat;

static partial class ChatText
{
 /// <summary>
 /// The one selectable language whose scripts hold every script family of the words, or null when
 /// none or several do. Greek gives "el" and kana "ja", while Cyrillic or Han alone give null.
 /// </summary>
 static string ScriptLanguage(string words)
 {
  var families = Scripts.Families(words).ToArray();
  if (families.Length == 0) return null;
  var fitting = Languages.Selectable
   .Where(code => Scripts.Of(code) is { } written && families.All(written.Contains)).Take(2).ToArray();
  return fitting.Length == 1 ? fitting[0] : null;
 }

 /// <summary>
 /// The phrasebook's answer: the target's phrase from the row that holds the text in source. A null
 /// source takes the one language that holds the phrase. A spelling stretched to a letter three times,
 /// such as "thaaanks", finds its phrase through Stretched.
 /// </summary>
 internal static string Phrase(string text, string source, string target)
 {
  var exact = Key(text);
  var collapsed = TripleLetter.IsMatch(exact) ? Repeats.Replace(exact, "$1") : null;
  if (source == null)
  {
   var holders = PhraseLanguages.TryGetValue(exact, out var languages) ? languages.ToArray()
    : Stretched.Keys.Where(key => key.EndsWith("|" + collapsed, StringComparison.Ordinal))
     .Select(key => key[..key.IndexOf('|')]).Distinct().ToArray();
   if (holders.Length != 1) return null;
   source = holders[0];
  }
  if (!Phrases.TryGetValue(source + "|" + exact, out var row) &&
   !(collapsed != null && Stretched.TryGetValue(source + "|" + collapsed, out var spelled) && Phrases.TryGetValue(source + "|" + spelled, out row)))
   return null;
  return target != null && row.TryGetValue(target, out var phrase) ? phrase : null;
 }
}
