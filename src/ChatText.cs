/*
 * Detects the language of chat text and lobby titles, shields special terms from translation, and
 * adds translations to outgoing messages or reads them back from incoming ones. Analyze and
 * GuessLanguage rely on script checks, letters unique to a language, exact phrasebook rows and the
 * score from LanguageId.Model.Best. ProtectTerms swaps game terms, censored runs, kept shorthand
 * and keyboard keys for numbered ZXQnQXZ markers, and RestoreTerms puts them back only if every
 * marker returns once. Append adds a translation block within WireLimit; Original and
 * FormatReceived split such blocks off and shrink rows to fit. The static constructor fills every
 * table and term regex from embedded TSV resources, and a missing resource makes type
 * initialization throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Strafchat;

static partial class ChatText
{
 /// <summary>
 /// Matches runs of ASCII letters and of the Latin-1 Supplement, Latin Extended-A/B and Latin
 /// Extended Additional blocks; GuessLanguage removes these runs to see whether any non-Latin
 /// letters remain.
 /// </summary>
 static readonly Regex LatinWords = new("[A-Za-z\u00C0-\u024F\u1E00-\u1EFF]+");
 /// <summary>
 /// Filler words and runs of two or more x are blanked before GuessLanguage asks the model, so they
 /// cannot tip the guess for a short title.
 /// </summary>
 static readonly Regex TitleFiller = new(@"\b(?:straftat|lobby|private|public|ffa|1v1|2v2|gg|wp|ez|lol|ok|pls|only|welcome|x{2,})\b", IgnoreCase);
 /// <summary>
 /// Blanks everything except letters, marks, digits and apostrophes, and also any standalone run of
 /// digits.
 /// </summary>
 static readonly Regex NotWords = new(@"[^\p{L}\p{M}\p{Nd}']+|\b\p{Nd}+\b");
 /// <summary>
 /// A title ending in "'s lobby", with a straight or curly apostrophe, makes GuessLanguage return
 /// null.
 /// </summary>
 static readonly Regex DefaultTitle = new(@"['’]s\s+lobby\s*$", IgnoreCase);
 /// <summary>
 /// If kana or Hangul occurs together with any of these Han characters, Analyze reports the text as
 /// Mixed.
 /// </summary>
 const string ChineseOnly = "吗们这说么";
 /// <summary>
 /// Han-only text containing any of these characters is reported as "zh". Otherwise it gets only
 /// the HanLanguages candidates.
 /// </summary>
 const string ChineseWithoutKana = "吗们这说么没";
 /// <summary>
 /// Model score thresholds. GuessLanguage needs 0.9 for a single Latin word and 0.7 otherwise.
 /// ProfileLanguage needs 0.9 before a result counts as strong.
 /// </summary>
 const float NameShare = 0.7f, LatinWordShare = 0.9f;
 /// <summary>
 /// Candidate lists used when the script alone cannot settle the language; Evidence.Hint keeps an
 /// earlier language only if it is in the list.
 /// </summary>
 static readonly string[] HanLanguages = ["ja", "zh", "zh-hant", "yue"];
 static readonly string[] ArabicLanguages = ["ar", "fa", "ur", "ug"];
 static readonly string[] DevanagariLanguages = ["hi", "mr"];
 static readonly string[] CyrillicLanguages = ["ru", "uk", "sr", "bg", "kk", "mn"];
 /// <summary>
 /// Checked in order and the first set with any letter in the text wins, so a text with both ñ and
 /// ł gives "es". Only lowercase letters are listed, and both callers lowercase their input first.
 /// </summary>
 static readonly (string letters, string language)[] OwnLetters =
 [
  ("әғқңөұүһ", "kk"), ("іїєґ", "uk"), ("ђјљњћџ", "sr"), ("ơư", "vi"), ("șț", "ro"),
  ("ñ", "es"), ("ł", "pl"), ("şğı", "tr"), ("řůě", "cs")
 ];
 /// <summary>
 /// OpenTagsClosed ignores these tags whether opening or closing, so it never closes them. The set
 /// compares ordinally, so only all-lower or all-upper spellings are listed.
 /// </summary>
 static readonly HashSet<string> NeverClosedTags = new() { "size", "mark", "scale", "SIZE", "MARK", "SCALE" };
 /// <summary>
 /// Tags with no closing pair; OpenTagsClosed never puts them on its open stack.
 /// </summary>
 static readonly HashSet<string> StandaloneTags = new(
  new[] { "br", "sprite", "space", "page", "pos", "alpha", "nbsp", "zwsp" }
   .SelectMany(tag => new[] { tag, tag.ToUpperInvariant() }));
 static readonly Regex TagName = new(@"\A[a-zA-Z][a-zA-Z0-9-]*\z");
 /// <summary>
 /// Groups scripts for the mixed-script test. Hangul, kana and Han fold into one group so Japanese
 /// or Korean with Han does not count as two scripts, and every unlisted script becomes Other.
 /// </summary>
 static Script DetectedRun(Script script) => script switch
 {
  Script.Latin or Script.Greek or Script.Cyrillic or Script.Hebrew or Script.Arabic
  or Script.Devanagari or Script.Bengali or Script.Thai => script,
  Script.Hangul or Script.Kana or Script.Han => Script.Han,
  _ => Script.Other
 };

 /// <summary>
 /// Default titles give null. The ignore term is removed as a whole word, then filler, non-word
 /// characters and extra spaces are stripped and the text is lowercased. If letters remain after
 /// the Latin runs are removed, only those non-Latin letters are scored. A guess below its
 /// threshold falls back to LetterLanguage and then ScriptLanguage. For example, "привет all" is
 /// reduced to "привет" and needs only the 0.7 threshold.
 /// </summary>
 internal static string GuessLanguage(string text, string ignore = null)
 {
  var plain = Plain(text ?? "");
  if (DefaultTitle.IsMatch(plain)) return null;
  if (!string.IsNullOrWhiteSpace(ignore))
   plain = Regex.Replace(plain, Words([ignore]), " ", IgnoreCase);
  var words = Spaces.Replace(NotWords.Replace(TitleFiller.Replace(plain, " "), " "), " ")
   .Trim().ToLowerInvariant();
  var latinWords = Spaces.Replace(LatinWords.Replace(words, " "), " ").Trim();
  if (HasLetters(latinWords)) words = latinWords;
  if (!HasLetters(words)) return null;
  var language = LanguageId.Model.Best(words, out var score);
  // True only for a single token made entirely of Latin letters, the case that needs the stricter
  // 0.9 share.
  bool oneWord = !words.Contains(' ') && !HasLetters(LatinWords.Replace(words, ""));
  return score >= (oneWord ? LatinWordShare : NameShare) ? language
   : LetterLanguage(words) ?? ScriptLanguage(words);
 }

 /// <summary>
 /// Returns the first OwnLetters match. Otherwise any character from Ạ through ỹ gives "vi", and
 /// anything else gives null.
 /// </summary>
 static string LetterLanguage(string text)
 {
  foreach (var rule in OwnLetters)
   if (Has(text, rule.letters)) return rule.language;
  return Has(text, 'Ạ', 'ỹ') ? "vi" : null;
 }

 internal static string Detect(string text) => Analyze(text).Language;

 /// <summary>
 /// Result of Analyze. Language is set when one language is chosen. PossibleLanguages lists
 /// candidates when it is not, and is also set for Cyrillic text. Mixed, Certain, Vote and Neutral
 /// are set by the branch that decided.
 /// </summary>
 internal struct Evidence
 {
  internal string Language;
  internal bool Mixed, Certain, Vote, Neutral;
  internal string[] PossibleLanguages;

  /// <summary>
  /// For undecided text with candidates, the text looks foreign only when reading is not among
  /// them. Arabic-script text read as "fa" is not foreign, but read as "en" it is.
  /// </summary>
  internal bool LooksForeignTo(string reading) =>
   Mixed || (Language == null ? PossibleLanguages != null && Hint(reading) == null
    : Language != reading);

  /// <summary>
  /// When the evidence settles nothing, the previous language carries over if there are no
  /// candidates or it is one of them. For Mixed evidence this returns its Language, which is null.
  /// </summary>
  internal string Hint(string previous) =>
   Mixed || Language != null ? Language :
   previous == null || PossibleLanguages == null ? previous :
   PossibleLanguages.Contains(previous) ? previous : null;
 }

 /// <summary>
 /// Checks run from cheapest to most costly: emoticons, an exact phrasebook entry in one language,
 /// protected terms, mixed scripts, single-script languages, Han, Arabic and Devanagari candidates,
 /// and finally the letter and model profile. An exact phrase votes only if it is not English and
 /// is longer than three characters.
 /// </summary>
 internal static Evidence Analyze(string text, string target = null)
 {
  var exact = Key(text);
  if (IsEmoticon(text)) return new() { Neutral = true };
  if (PhraseLanguages.TryGetValue(exact, out var exactLanguages) && exactLanguages.Count == 1)
  {
   var exactLanguage = exactLanguages.First();
   return new() { Language = exactLanguage, Certain = true, Vote = exactLanguage != "en" && exact.Length > 3 };
  }

  var needsLocalization = false;
  // Protected spans are blanked so they do not affect detection. A shorthand term that is not kept
  // for the target still marks the text as needing localization.
  var plain = Protected.Replace(text, match =>
  {
   if (!Keep(match.Value, target)) needsLocalization = true;
   return " ";
  });
  var words = NonLetters.Replace(plain.ToLowerInvariant(), " ").Trim();
  // A message with no letters is Neutral only when none of its blanked terms needed localization.
  if (words.Length == 0) return new() { Neutral = !needsLocalization && !HasLetters(plain) };
  var letters = words.Replace(" ", "");
  if (Scripts.In(letters).Select(DetectedRun).Distinct().Count() > 1) return new() { Mixed = true };
  bool kana = Scripts.Has(words, Script.Kana), hangul = Scripts.Has(words, Script.Hangul);
  bool han = Scripts.Has(words, Script.Han);
  if (kana && hangul || (kana || hangul) && Has(words, ChineseOnly))
   return new() { Mixed = true };
  string script = null;
  if (kana) script = "ja";
  else if (hangul) script = "ko";
  else if (Scripts.Has(words, Script.Greek)) script = "el";
  else if (Scripts.Has(words, Script.Hebrew)) script = "he";
  else if (Scripts.Has(words, Script.Thai)) script = "th";
  else if (Scripts.Has(words, Script.Bengali)) script = "bn";
  // Kana, Hangul, Greek, Hebrew, Thai or Bengali decide the language outright. The result is
  // Certain only when no term needs localization and there is no Han in the text, and it votes
  // from three letters up.
  if (script != null)
   return new()
   {
    Language = script, Certain = !needsLocalization && !han, Vote = letters.Length >= 3
   };
  if (han)
   return Has(words, ChineseWithoutKana)
    ? new() { Language = "zh", Vote = letters.Length >= 3 } : new() { PossibleLanguages = HanLanguages };
  if (Scripts.Has(words, Script.Arabic)) return new() { PossibleLanguages = ArabicLanguages };
  if (Scripts.Has(words, Script.Devanagari)) return new() { PossibleLanguages = DevanagariLanguages };

  var language = ProfileLanguage(words, text, out bool strong);
  // Latin or Cyrillic text needs at least eight letters to vote, and English also needs at least
  // four words, because a short English reply says little.
  bool clear = letters.Length >= 8 && (language != "en" || words.Split(' ').Length >= 4);
  return new()
  {
   Language = language, Vote = clear && strong,
   PossibleLanguages = Scripts.Has(words, Script.Cyrillic) ? CyrillicLanguages : null
  };
 }

 /// <summary>
 /// Distinctive letters, or ¿ or ¡ in the raw text (punctuation is already gone from words), give a
 /// strong answer at once. Otherwise words shorter than four characters give null. The model result
 /// is kept at a score of 0.5 or more, and it is strong only at 0.9 or more with Cyrillic script or
 /// at least four words.
 /// </summary>
 static string ProfileLanguage(string words, string text, out bool strong)
 {
  strong = true;
  var language = LetterLanguage(words) ?? (Has(text, "¿¡") ? "es" : null);
  if (language != null) return language;
  strong = false;
  if (words.Length < 4) return null;
  language = LanguageId.Model.Best(words, out var score);
  strong = score >= LatinWordShare && (Scripts.Has(words, Script.Cyrillic)
   || words.Split(' ').Length >= 4);
  return score >= 0.5f ? language : null;
 }

 static bool Has(string s, char from, char to)
 {
  foreach (var letter in s) if (letter >= from && letter <= to) return true;
  return false;
 }

 static bool Has(string s, string chars) => s.IndexOfAny(chars.ToCharArray()) >= 0;

 /// <summary>
 /// Walks the text once and replaces each protected span with a marker numbered by the current
 /// names.Count, adding the original to names. The first span gets ZXQ0QXZ, the next ZXQ1QXZ, and
 /// numbering continues if names already has entries. Keyboard keys are found only when a target is
 /// given, and a key that starts at the same spot as a term wins. A shorthand term not kept for the
 /// target is copied as is, so it gets translated.
 /// </summary>
 internal static string ProtectTerms(string text, List<string> names, string target = null)
 {
  var keys = target == null ? [] : KeyboardKeys.In(text).ToArray();
  var term = Protected.Match(text);
  var replaced = new StringBuilder();
  int index = 0, keyIndex = 0; // a keyboard key is a complete protected target
  while (index < text.Length)
  {
   while (keyIndex < keys.Length && keys[keyIndex].Index < index) keyIndex++;
   if (keyIndex < keys.Length && keys[keyIndex].Index == index)
   {
    var key = keys[keyIndex++].Value;
    replaced.Append(Marker(names.Count));
    names.Add(key);
    index += key.Length;
    while (term.Success && term.Index < index) term = term.NextMatch();
    continue;
   }

   if (!term.Success || term.Index != index) { replaced.Append(text[index++]); continue; }
   var value = term.Value;
   term = term.NextMatch();
   index += value.Length;
   if (!Keep(value, target)) { replaced.Append(value); continue; }
   replaced.Append(Marker(names.Count));
   names.Add(value);
  }
  return replaced.ToString();
 }

 /// <summary>
 /// True when the strings differ, ignoring case, by exactly one insertion, deletion, substitution
 /// or swap of two adjacent characters, provided no digit is involved in the edit. Strings that are
 /// equal ignoring case give false. The shorter string always becomes typed, and first is the
 /// length of their common prefix.
 /// </summary>
 internal static bool OneEdit(string typed, string name)
 {
  if (Math.Abs(typed.Length - name.Length) > 1) return false;
  if (typed.Length > name.Length) return OneEdit(name, typed);
  int first = 0;
  while (first < typed.Length && char.ToUpperInvariant(typed[first]) == char.ToUpperInvariant(name[first])) first++;
  // Here typed is a prefix of name. Same length means equal, so false; otherwise name has one
  // extra trailing character, and "Ace" against "Aces" is true but against "Ace2" is false.
  if (first == typed.Length) return typed.Length != name.Length
   && !char.IsDigit(name[first]);
  if (char.IsDigit(typed[first]) || char.IsDigit(name[first]))
   return false;                                     // reflex1ve/reflex2ve
  if (typed.Length != name.Length)
   return string.Compare(typed, first, name, first + 1, typed.Length - first,
    StringComparison.OrdinalIgnoreCase) == 0;
  // Substitution: everything after the mismatch must agree.
  if (string.Compare(typed, first + 1, name, first + 1, typed.Length - first - 1,
   StringComparison.OrdinalIgnoreCase) == 0) return true;
  // Adjacent swap: "rfelex" against "reflex" mismatches at index 1, typed[1] and typed[2] equal
  // name[2] and name[1], and "lex" matches after them, so the result is true.
  return first + 1 < typed.Length && !char.IsDigit(typed[first + 1])
   && !char.IsDigit(name[first + 1])
   && char.ToUpperInvariant(typed[first]) == char.ToUpperInvariant(name[first + 1])
   && char.ToUpperInvariant(typed[first + 1]) == char.ToUpperInvariant(name[first])
   && string.Compare(typed, first + 2, name, first + 2, typed.Length - first - 2,
    StringComparison.OrdinalIgnoreCase) == 0;
 }

 /// <summary>
 /// Every marker must parse, be in range, be written exactly as Marker writes it (so ZXQ01QXZ
 /// fails) and appear only once. Every name must also be used, or the result is null. With names A
 /// and B, "ZXQ1QXZ x ZXQ0QXZ" gives "B x A", while "ZXQ0QXZ ZXQ0QXZ" gives null.
 /// </summary>
 internal static string RestoreTerms(string text, List<string> names)
 {
  if (text == null) return null;
  var used = new HashSet<int>();
  bool valid = true;
  string restored = Markers.Replace(text, m =>
  {
   var token = m.Value;
   if (int.TryParse(token.Substring(3, token.Length - 3 - 3), out int index)
    && index < names.Count && m.Value == Marker(index) && used.Add(index))
    return names[index];
   valid = false;
   return "";
  });
  return valid && used.Count == names.Count ? restored : null;
 }

 /// <summary>
 /// Your own messages are translated only in solo practice and only while they carry no
 /// translation. Other players' messages are translated when the target language is not already
 /// attached.
 /// </summary>
 internal static bool NeedsIncomingTranslation(HashSet<string> translations, string target,
  bool mine, bool soloPractice) => mine ? soloPractice && translations.Count == 0
  : !translations.Contains(target);

 /// <summary>
 /// Returns the text in front of the translation blocks and fills langs with their lowercased
 /// codes. The blocks must be one unbroken run that ends the string; otherwise the wire comes back
 /// unchanged with an empty set. A row wrapped in a size tag from 80% to 99% is unwrapped first,
 /// and kept whole if it has no blocks. The 7 in the slices is the length of "&lt;/size&gt;".
 /// </summary>
 internal static string Original(string wire, out HashSet<string> langs)
 {
  var size = LocalSize.Match(wire);
  if (size.Success && wire.EndsWith("</size>", StringComparison.Ordinal))
  {
   var wrappedOriginal = Original(wire[size.Length..^7], out langs);
   return langs.Count > 0 ? wrappedOriginal : wire;
  }
  langs = new();
  var matches = Translation.Matches(wire);
  if (matches.Count == 0) return wire;
  int start = matches[0].Index, end = start;
  foreach (Match match in matches)
  {
   if (match.Index != end) return wire;
   end += match.Length;
  }
  if (end != wire.Length) return wire;
  foreach (Match match in matches) langs.Add(match.Groups["lang"].Value.ToLowerInvariant());
  var original = wire[..start];
  var originalSize = LocalSize.Match(original);
  return originalSize.Success && original.EndsWith("</size>", StringComparison.Ordinal)
   ? original[originalSize.Length..^7] : original;
 }

 /// <summary>
 /// Rows that are already size-wrapped, or that have no translation, come back unchanged. The rest
 /// are rebuilt and, if they are too wide, shrunk with SizeRow. Because SizeRow only writes 80% to
 /// 99%, which is exactly what LocalSize matches, a sized row is left alone the next time it
 /// arrives.
 /// </summary>
 internal static string FormatReceived(string wire, float width, Func<string, float> measure)
 {
  var original = Original(wire, out var langs);
  if (langs.Count == 0 || LocalSize.IsMatch(wire) && wire.EndsWith("</size>", StringComparison.Ordinal))
   return wire;
  var translation = Translation.Match(wire);
  if (LocalSize.IsMatch(wire) &&
   wire[..translation.Index].EndsWith("</size>", StringComparison.Ordinal)) return wire;
  var translationBlocks = wire[translation.Index..];
  // An original framed by 10 leading and 7 trailing asterisks, with a block in the 16-asterisk
  // form, loses those frames on both sides before display.
  if (original.StartsWith("**********", StringComparison.Ordinal) &&
   original.EndsWith("*******", StringComparison.Ordinal) && original.Length >= 17 &&
   translation.Value.Contains(">****************<color=#FFE29A>"))
  {
   original = original[10..^7];
   translationBlocks = translationBlocks.Replace(
    ">****************<color=#FFE29A>", "><color=#FFE29A>"
   ).Replace("</color>*******</link>", "</color></link>");
  }
  var row = original + translationBlocks;
  // A width of zero or less turns fitting off.
  if (width <= 0 || measure(row) <= width) return row;
  // Binary search for the largest percent that fits, assuming a smaller size never measures wider.
  // If only 95% fits, the probes are 90, 95, 97 and 96, and the result is 95. If nothing fits, 80%
  // is used.
  int low = 80, high = 99;
  while (low < high)
  {
   int percent = (low + high + 1) / 2;
   if (measure(SizeRow(row, percent)) <= width) low = percent; else high = percent - 1;
  }
  return SizeRow(row, low);
 }

 static string SizeRow(string text, int percent) => $"<size={percent}%>{text}</size>";

 /// <summary>
 /// Returns closing tags, innermost first, for tags left open in text, so an appended block does
 /// not inherit them. For "&lt;b&gt;hi &lt;color=red&gt;x" it returns "&lt;/color&gt;&lt;/b&gt;". A
 /// closing tag closes its most recent match and any tags opened after it. A "#RRGGBB" tag counts
 /// as color, and "&lt;g=" and "&lt;/g&gt;" count as gradient.
 /// </summary>
 static string OpenTagsClosed(string text)
 {
  var open = new List<string>();
  for (int i = 0; i < text.Length; i++)
  {
   if (text[i] != '<') continue;
   int end = text.IndexOfAny(new[] { '>', '<' }, i + 1);
   // A '<' with no '>' after it, or with another '<' first, is treated as text.
   if (end < 0 || text[end] == '<') continue;
   var body = text[(i + 1)..end];
   i = end;
   int split = 0;
   while (split < body.Length && body[split] != '=' && body[split] != ' ') split++;
   var name = body[..split];
   if (string.Equals(name, "g", StringComparison.OrdinalIgnoreCase) &&
    split < body.Length && body[split] == '=') name = "gradient";
   else if (string.Equals(body, "/g", StringComparison.OrdinalIgnoreCase))
    name = "/gradient";
   if (NeverClosedTags.Contains(name)) continue;
   if (name.StartsWith("/", StringComparison.Ordinal) && NeverClosedTags.Contains(name[1..]))
    continue;
   bool closing = name.StartsWith("/", StringComparison.Ordinal);
   var value = (closing ? name[1..] : name).TrimEnd('/');
   bool color = value.StartsWith("#", StringComparison.Ordinal);
   bool known = color || TagName.IsMatch(value);
   if (color) value = "color";
   if (closing && known)
   {
    int at = open.FindLastIndex(tag => string.Equals(tag, value, StringComparison.OrdinalIgnoreCase));
    if (at >= 0) open.RemoveRange(at, open.Count - at);
   }
   else if (known && !StandaloneTags.Contains(value)) open.Add(value);
  }
  return string.Concat(open.AsEnumerable().Reverse().Select(name => $"</{name}>"));
 }

 /// <summary>
 /// The result is left unchanged if it is blank, the target is not a language code, or there is no
 /// room. Whitespace is collapsed and markup is made inert, so the block fits TranslationBody and
 /// Original can find it again. Text that is too long is cut at a text-element boundary so that it
 /// plus "..." fits. With space 10 and 20 ASCII characters, the cut is at 7, giving 10 characters.
 /// A first element that is too long on its own, or less than 6 characters of room, leaves the wire
 /// unchanged.
 /// </summary>
 internal static string Append(string wire, string target, string result, int limit = WireLimit)
 {
  if (string.IsNullOrWhiteSpace(result) || !LanguageCode.IsMatch(target)) return wire;
  var text = Spaces.Replace(result, " ").Trim();
  text = Inert(text);
  string prefix = $"{OpenTagsClosed(wire)}  <link=\"sc-{target}\">{TranslationStyle}";
  int space = limit - wire.Length - prefix.Length - TranslationEnd.Length;
  if (space < 1) return wire;
  if (text.Length > space)
  {
   if (space < 6) return wire;
   int fit = 0;
   foreach (int boundary in StringInfo.ParseCombiningCharacters(text))
   {
    if (boundary > space - 3) break;
    fit = boundary;
   }
   if (fit == 0) return wire;
   text = text[..fit] + "...";
  }
  return wire + prefix + text + TranslationEnd;
 }

 internal const int WireLimit = 500;
 internal const float RowToInputSize = 1.2857143f;
 /// <summary>
 /// Two or three lowercase letters, optionally followed by a hyphen and four letters, as in
 /// "zh-hant".
 /// </summary>
 internal const string LanguageCodePattern = "[a-z]{2,3}(?:-[a-z]{4})?";
 internal const string TranslationColor = "#FFE29A";
 internal const string DangerColor = "#FF4949";
 const string TranslationStyle = $"<color={TranslationColor}><i>";
 const string TranslationEnd = "</i></color></link>";
 /// <summary>
 /// A block body may hold any character except a line break, and a '&lt;' only when no letter, '#'
 /// or '/' follows it. This is what Spaces and Inert leave behind.
 /// </summary>
 const string TranslationBody = @"(?:[^<\r\n]|<(?!/?[a-zA-Z#]))+";
 /// <summary>
 /// Runs of three or more asterisks are protected so they pass through translation untouched.
 /// </summary>
 const string Censored = @"\*{3,}";
 const string Edges = @"[\p{L}\p{N}_]";
 const RegexOptions IgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
 /// <summary>
 /// Color used on screen; ForDisplay swaps only the exact "&lt;color=#FFE29A&gt;" spelling for it.
 /// </summary>
 internal static string Shown = TranslationColor;
 internal static readonly string[,] Colors =
 {
  { "Gold", "#FFE29A" }, { "Lime", "#E4FF88" }, { "Mint", "#8CFFD9" },
  { "Yellow (high contrast)", "#FFFF00" }
 };

 /// <summary>
 /// Control tokens from chat-model prompt formats; StripModelControls replaces each with a space.
 /// </summary>
 static readonly Regex ModelControl = new(@"
  <\|(?:im_start|im_end|im_sep|begin_of_text|end_of_text|start_header_id|end_header_id|eot_id|eom_id
  |endoftext|fim_prefix|fim_middle|fim_suffix|system|developer|user|assistant|tool|observation
  |end|start|message|channel|return|call|constrain|think|endofturn
  |START_OF_TURN_TOKEN|END_OF_TURN_TOKEN|SYSTEM_TOKEN|USER_TOKEN|CHATBOT_TOKEN|TOOL_TOKEN)\|>
  |<｜(?:User|Assistant|System|begin▁of▁sentence|end▁of▁sentence|tool▁(?:calls?|outputs?)▁(?:begin|end)|tool▁sep)｜>
  |\[(?:gMASK|sMASK)\]
  |\[/?(?:INST|SYSTEM_PROMPT|AVAILABLE_TOOLS|TOOL_CALLS|TOOL_RESULTS|THINK)\]
  |<</?SYS>>
  |<\|(?:turn|channel|tool|tool_call|tool_response)>
  |<(?:turn|channel|tool|tool_call|tool_response)\|>
  |<(?:start_of_turn|end_of_turn|bos|eos|sop|eop|/?s|/?think|/?tool_call|/?tool_response)>",
  RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
 /// <summary>
 /// Every ModelControl alternative starts with one of these, so text without either skips the
 /// regex.
 /// </summary>
 static readonly char[] ControlPrefixes = ['<', '['];

 /// <summary>
 /// Any bracketed tag, with an optional '/' and a name that runs up to '=', whitespace or another
 /// bracket.
 /// </summary>
 static readonly Regex TagLike =
  new(@"<(?<close>/?)(?<name>[^<>=\s]*)[^<>]*>");
 // Unity's TextMeshPro core names, including spellings that never take a closing
 // form.
 static readonly HashSet<string> TmpTags = new(new[]
 {
  "a", "align", "allcaps", "alpha", "b", "br", "class", "color", "cspace", "font",
  "font-weight", "frac", "g", "gradient", "i", "indent", "liga", "line-height",
  "line-indent", "link", "lowercase", "margin", "margin-left", "margin-right",
  "mark", "material", "mspace", "nbsp", "nobr", "noparse", "page", "pos", "rotate",
  "s", "scale", "shy", "size", "smallcaps", "space", "sprite", "style", "sub",
  "sup", "u", "uppercase", "voffset", "width", "zwsp"
 }, StringComparer.OrdinalIgnoreCase);
 static readonly Regex NonLetters = new(@"[^\p{L}]+");
 static readonly Regex Spaces = new(@"\s+");

 /// <summary>
 /// Matches only the 80% to 99% range that SizeRow writes.
 /// </summary>
 static readonly Regex LocalSize =
  new(@"^<size=(?:8[0-9]|9[0-9])%>");

 /// <summary>
 /// Three block forms: the one Append writes, with any six-digit hex color; a form with a marked
 /// background; and the asterisk-framed form that FormatReceived unframes.
 /// </summary>
 static readonly Regex Translation = new($@"  <link=""sc-(?<lang>{LanguageCodePattern})""><color=#[0-9A-F]{{6}}><i>{TranslationBody}{Regex.Escape(TranslationEnd)}|  <link=""sc-(?<lang>{LanguageCodePattern})""><mark=#20180FCC><color=#FFE29A><i>{TranslationBody}</i></color></mark></link>|  <link=""sc-(?<lang>{LanguageCodePattern})"">\*{{16}}<color=#FFE29A><i>{TranslationBody}</i></color>\*{{7}}</link>",
  RegexOptions.IgnoreCase);

 static readonly Regex LanguageCode = new($"^{LanguageCodePattern}$");

 /// <summary>
 /// Each '&lt;' that could start a tag; Inert replaces it with a fullwidth '＜'.
 /// </summary>
 static readonly Regex MarkupStart =
  new(@"<(?=/?[a-zA-Z#])");

 internal static readonly Regex Markers = new(@"ZXQ[0-9]+QXZ");

 /// <summary>
 /// Set in the static constructor. It matches markers first, then censored runs, then game terms
 /// and the shorthand not marked "alone".
 /// </summary>
 static readonly Regex Protected;

 /// <summary>
 /// The key is "language|lowercased phrase". The value is the whole phrasebook row, shared by every
 /// language in it and mapping each language to its phrase.
 /// </summary>
 static readonly Dictionary<string, Dictionary<string, string>> Phrases =
  new(StringComparer.Ordinal);
 /// <summary>
 /// Same key with repeated characters collapsed, mapping back to the exact phrase key.
 /// </summary>
 static readonly Dictionary<string, string> Stretched = new(StringComparer.Ordinal);
 /// <summary>
 /// Lowercased phrase to every language it appears in; Analyze trusts only a phrase found in a
 /// single language.
 /// </summary>
 static readonly Dictionary<string, HashSet<string>> PhraseLanguages =
  new(StringComparer.Ordinal);
 static readonly Dictionary<string, HashSet<string>> FunctionWords = new(StringComparer.Ordinal);
 /// <summary>
 /// Term to the language codes it is kept for; "*" keeps it for every target.
 /// </summary>
 static readonly Dictionary<string, string[]> Shorthand = new(StringComparer.OrdinalIgnoreCase);
 static readonly Regex AloneTerms;

 /// <summary>
 /// Built from translation-context.tsv. Rows with two fields give Hints for Context; rows with more
 /// go to PlainWords for SpellOut, using the third field.
 /// </summary>
 static readonly Dictionary<string, string> Hints =
  new(StringComparer.OrdinalIgnoreCase);
 static readonly Regex HintTerms;
 static readonly Dictionary<string, string> PlainWords =
  new(StringComparer.OrdinalIgnoreCase);
 static readonly Regex SlangTerms;

 static readonly HashSet<string> Emoticons = new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Collapses runs of one character, so emoticons and phrase keys match however long they are
 /// stretched.
 /// </summary>
 static readonly Regex Repeats = new(@"(.)\1+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
 static readonly Regex TripleLetter = new(@"(.)\1\1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

 /// <summary>
 /// A duplicate first column in function words, shorthand or context throws from Add during type
 /// initialization.
 /// </summary>
 static ChatText()
 {
  var lines = Lines("phrasebook.tsv");
  // The phrasebook header names the language of each column. Missing trailing cells are fine
  // because Zip stops at the shorter list, and blank cells are dropped. A later row with the same
  // phrase in the same language replaces the earlier Phrases entry.
  var languages = lines[0].Split('\t');
  foreach (var line in lines.Skip(1))
  {
   var values = line.Split('\t');
   if (values.Length > languages.Length)
    throw new InvalidDataException("Too many columns in phrasebook.tsv");
   var row = languages.Zip(values, (language, phrase) => (language, phrase: phrase.Trim()))
    .Where(value => value.phrase.Length > 0).ToDictionary(value => value.language, value => value.phrase);
   foreach (var language in row.Keys)
   {
    var exact = Key(row[language]);
    Phrases[language + "|" + exact] = row;
    Stretched[language + "|" + Repeats.Replace(exact, "$1")] = exact;
    if (!PhraseLanguages.TryGetValue(exact, out var locales))
     PhraseLanguages[exact] = locales = new();
    locales.Add(language);
   }
  }
  foreach (var line in Lines("function-words.tsv").Skip(1))
  {
   var pair=line.Split('\t');
   FunctionWords.Add(pair[0],new(pair[1].Split(' '), StringComparer.Ordinal));
  }
  var alone=new List<string>();
  var same=new List<string>();
  foreach(var line in Lines("shorthand.tsv").Skip(1))
  {
   var fields=line.Split('\t');
   Shorthand.Add(fields[0],fields[1].Split(' '));
   (fields.Length>2 && fields[2]=="alone"?alone:same).Add(fields[0]);
  }
  AloneTerms=new(Words(alone),IgnoreCase | RegexOptions.Compiled);
  // The emoticon list has no header, so every line is used.
  foreach (var emoticon in Lines("emoticons.tsv")) Emoticons.Add(Repeats.Replace(emoticon, "$1"));
  foreach (var line in Lines("translation-context.tsv").Skip(1))
  {
   var fields = line.Split('\t');
   if (fields.Length > 2) PlainWords.Add(fields[0], fields[2]);
    else Hints.Add(fields[0], fields[1]);
  }
  SlangTerms = new(Words(PlainWords.Keys), IgnoreCase);
  var gameTerms = Lines("game-terms.tsv").Skip(1);
  HintTerms = new Regex(Words(Hints.Keys), IgnoreCase);
  Protected = new Regex($"{Markers}|{Censored}|{Words(gameTerms.Concat(same))}",
   IgnoreCase | RegexOptions.Compiled);
 }

 /// <summary>
 /// Reads an embedded resource by its exact manifest name and drops blank or whitespace-only lines,
 /// so lines[0] is the first real row.
 /// </summary>
 internal static string[] Lines(string name)
 {
  var manifest = typeof(ChatText).Assembly.GetManifestResourceStream(name)
   ?? throw new InvalidDataException("Missing language resource: " + name);
  using var reader = new StreamReader(manifest);
  var lines = new List<string>();
  while (reader.ReadLine() is { } line)
   if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
  return lines.ToArray();
 }

 internal static string SourceTag(string code) => code == null ? "" : $"[{Languages.Short(code)}] ";
 internal static string ForDisplay(string text) =>
  Shown == TranslationColor ? text : text.Replace($"<color={TranslationColor}>", $"<color={Shown}>");

 internal static bool IsCommand(string text) => text.TrimStart().StartsWith("/", StringComparison.Ordinal);

 /// <summary>
 /// Removes model control tokens, then TextMeshPro and hex-color tags, turning br into a space.
 /// Closing tags with a valid name are removed even if unknown, and any other tag stays as text.
 /// "&lt;b&gt;hi&lt;/b&gt;&lt;br&gt;there" becomes "hi there".
 /// </summary>
 internal static string Plain(string s)
 {
  return TagLike.Replace(StripModelControls(s), tag =>
  {
   string name = tag.Groups["name"].Value;
   if (name.StartsWith("#", StringComparison.Ordinal) || TmpTags.Contains(name))
    return name.Equals("br", StringComparison.OrdinalIgnoreCase) ? " " : "";
   return tag.Groups["close"].Length > 0 && TagName.IsMatch(name) ? "" : tag.Value;
  }).Trim();
 }

 internal static string Inert(string text) => MarkupStart.Replace(text, "＜");

 internal static string StripModelControls(string text)
 {
  if (string.IsNullOrEmpty(text)) return "";
  return text.IndexOfAny(ControlPrefixes) < 0 ? text.Trim() : ModelControl.Replace(text, " ").Trim();
 }

 internal static bool ContainsModelControl(string text) => ModelControl.IsMatch(text);

 internal static bool KnownPhrase(string text, string language) =>
  Phrases.ContainsKey(language + "|" + Key(text));

 static string Key(string s) => s.Trim().ToLowerInvariant();
 /// <summary>
 /// Every whitespace-separated token must be a known emoticon after repeats are collapsed, so
 /// ":)))" counts as ":)". Empty or all-blank text gives false.
 /// </summary>
 internal static bool IsEmoticon(string s)
 {
  var tokens = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
  return tokens.Length > 0
   && tokens.All(token => Emoticons.Contains(Repeats.Replace(token, "$1")));
 }

 /// <summary>
 /// Terms kept for the target are blanked, while terms that need localization stay in as letters.
 /// The text is neutral when no letters remain.
 /// </summary>
 internal static bool NeutralText(string s, string target = null)
 {
  if (IsEmoticon(s)) return true;
  MatchEvaluator replace = match => Keep(match.Value, target) ? " " : match.Value;
  var text = AloneTerms.Replace(Protected.Replace(s, replace), replace);
  return !HasLetters(text);
 }

 /// <summary>
 /// Tokens that are not shorthand (game terms, markers, censored runs) are always kept. With a null
 /// target, only shorthand marked "*" is kept.
 /// </summary>
 static bool Keep(string token, string target) =>
  !Shorthand.TryGetValue(token, out var languages) || languages.Contains("*") || languages.Contains(target);

 static bool HasLetters(string words)
 {
  for (int i = 0; i < words.Length; i++) if (char.IsLetter(words, i)) return true;
  return false;
 }
 internal static bool FunctionWord(string word, string language) =>
  FunctionWords.TryGetValue(language, out var words) && words.Contains(word);

 internal static string SpellOut(string text) =>
  SlangTerms.Replace(text, m => PlainWords[m.Value]);

 /// <summary>
 /// Builds hints to send with a translation request: one note per distinct term with its game
 /// meaning, plus a keyboard note when a key is found. Returns an empty string when neither
 /// applies.
 /// </summary>
 internal static string Context(string text)
 {
  var notes = HintTerms.Matches(text).Select(m => $"\"{m.Value}\" means {Hints[m.Value]}")
   .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  var hints = new List<string>();
  if (notes.Length > 0) hints.Add("Meanings in this game, for understanding only (translate the meaning in natural target-language gamer words; never output these notes): " + string.Join("; ", notes) + ".");
  if (KeyboardKeys.In(text).Any()) hints.Add("This is a keyboard callout. Use the keyboard sense of press, hold or release.");
  return string.Join(" ", hints);
 }

 static string Marker(int index) => "ZXQ" + index + "QXZ";
 /// <summary>
 /// Builds an alternation of the distinct, escaped terms, longest first so the longer of two
 /// overlapping terms wins. The lookarounds stop a match when a letter, digit or underscore touches
 /// either end.
 /// </summary>
 static string Words(IEnumerable<string> terms) => $@"(?<!{Edges})(?:{string.Join("|", terms.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(s => s.Length).Select(Regex.Escape))})(?!{Edges})";
}
