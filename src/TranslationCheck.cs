/*
 * Heuristic checks on a model's chat translation. They test whether the output is safe to show,
 * whether it only repeats or lightly edits the source, whether it leaked prompt or reference text,
 * and whether it is still in the source language or in a wrong script. Each check is a standalone
 * predicate on the source text and the translation, with optional language arguments passed to
 * Scripts and ChatText. WordsOf, Word and the regexes normalise text into lowercase words for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Strafchat;

internal static partial class TranslationCheck
{
	private static readonly string[] NoteMarks = new string[] { "=", ":", "：", "—", "–", " - " };

	private static readonly Regex ChatWords = new Regex("[\\p{L}\\p{M}\\p{N}]+(?:['’][\\p{L}\\p{M}\\p{N}]+)*");

	private static readonly Regex Stretch = new Regex("(.)\\1{2,}");

	private static readonly string[] PromptMarkers = new string[]
	{
		"〖", "〗", "<think", "</think", "<|", "ZXQ", "QXZ", "STRAFTAT", "Return only the translated", "Treat the message as text",
		"Earlier chat (quoted):", "Output only the translation", "Detect the language of each span", "Do not correct spelling", "Return only the message", "Translate foreign words in mixed messages", "goofy arena shooter", "types in game chat", "[Background Information]", "[Source Text]",
		"when used as one", "background information", "message to translate into"
	};

	private static readonly Regex Words = new Regex("\\p{L}[\\p{L}\\p{M}'’]*");

	/// <summary>
	/// Compares the strings after Letters using a two-row Levenshtein distance, and accepts when at
	/// most a quarter of the longer string differs. For example, 5 and 4 letters at distance 1
	/// gives 4 &lt;= 5, so true. Two empty results count as the same; one empty result does not.
	/// </summary>
	internal static bool SameWords(string text, string translation)
	{
		string left = Letters(text);
		string right = Letters(translation);
		if (left.Length == 0 || right.Length == 0)
		{
			return left == right;
		}
		int[] previous = new int[right.Length + 1];
		int[] current = new int[right.Length + 1];
		for (int i = 0; i <= right.Length; i++)
		{
			previous[i] = i;
		}
		for (int j = 1; j <= left.Length; j++)
		{
			current[0] = j;
			for (int k = 1; k <= right.Length; k++)
			{
				current[k] = Math.Min(Math.Min(current[k - 1], previous[k]) + 1, previous[k - 1] + ((left[j - 1] != right[k - 1]) ? 1 : 0));
			}
			// After the swap, previous holds the row just computed, which is why the result reads
			// previous[right.Length].
			int[] swap = current;
			current = previous;
			previous = swap;
		}
		return previous[right.Length] * 4 <= Math.Max(left.Length, right.Length);
	}

	/// <summary>
	/// Flags output that brings in outside text: a bare Ready reply, a reply that looks like JSON,
	/// or a reference entry of four or more characters found as a whole word in the translation but
	/// not in the source. reference must parse as a JSON array, or JArray.Parse throws.
	/// </summary>
	internal static bool RepeatsReference(string text, string translation, string reference)
	{
		if (IsEcho("Ready", translation) && !IsEcho("Ready", text))
		{
			return true;
		}
		if (translation.TrimStart().StartsWith('{') && !text.TrimStart().StartsWith('{'))
		{
			return true;
		}
		foreach (string item in JArray.Parse(reference).Values<string>())
		{
			if (item.Length >= 4 && ContainsWords(translation, item) && !text.Contains(item, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}

	private static bool ContainsWords(string text, string part)
	{
		for (int index = text.IndexOf(part, StringComparison.OrdinalIgnoreCase); index >= 0; index = text.IndexOf(part, index + 1, StringComparison.OrdinalIgnoreCase))
		{
			if (Edge(text, index - 1) && Edge(text, index + part.Length))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A position outside the string, or one that is not a letter or digit, counts as a word
	/// boundary. A Kana or Han neighbour also counts, so "cat" is not found inside "concatenate"
	/// but is found next to kanji.
	/// </summary>
	private static bool Edge(string text, int i)
	{
		if (i >= 0 && i < text.Length && char.IsLetterOrDigit(text[i]))
		{
			Script script = Scripts.Of(text[i]);
			return script == Script.Kana || script == Script.Han;
		}
		return true;
	}

	internal static bool ExplainsTerm(string source, string translation)
	{
		// Example: source "gg" and translation "gg = good game" returns true, since "=" appears
		// only in the translation.
		return NoteMarks.Any(mark => translation.Contains(mark) && !source.Contains(mark));
	}

	internal static bool IsEcho(string source, string translation)
	{
		return string.Equals(source.Trim().TrimEnd('.'), translation.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
	}

	internal static bool IsCopyEdit(string original, string translation, string target, bool ambiguous)
	{
		MatchCollection originalWords = ChatWords.Matches(original.ToLowerInvariant());
		MatchCollection translatedWords = ChatWords.Matches(translation.ToLowerInvariant());
		if (originalWords.Count == 0 || translatedWords.Count == 0)
		{
			return false;
		}
		// This path needs equal word counts and allows at most one differing word. Words that
		// match after collapsing runs of three or more repeated characters ("sooo" and "so") count
		// as the same. The one edit must pass ChatText.OneEdit, and the translated word must
		// either have lost an apostrophe and begin with the original word, or both words must be
		// at least five letters long. A single-word original passes only when ambiguous or
		// unchanged.
		if (originalWords.Count == translatedWords.Count)
		{
			int edits = 0;
			int i;
			for (i = 0; i < originalWords.Count; i++)
			{
				string before = Word(originalWords[i]);
				string after = Word(translatedWords[i]);
				if (before != after && Stretch.Replace(before, "$1") != Stretch.Replace(after, "$1"))
				{
					bool extended = translatedWords[i].Length > after.Length && after.StartsWith(before, StringComparison.Ordinal);
					bool longEnough = Math.Min(before.Length, after.Length) >= 5 && (originalWords.Count > 1 || before.Length == after.Length || ChatText.KnownPhrase(after, target));
					if (!ambiguous && originalWords.Count == 1)
					{
						break;
					}
					if (++edits > 1 || !(extended || longEnough) || !ChatText.OneEdit(before, after))
					{
						break;
					}
				}
			}
			if (i == originalWords.Count)
			{
				return true;
			}
		}
		// This path needs at least three original words. Some words must be dropped, and every
		// dropped word must be a function word of target. At least two kept words must be function
		// words, and at most one new word may appear.
		if (originalWords.Count < 3)
		{
			return false;
		}
		HashSet<string> source = originalWords.Select(Word).ToHashSet();
		HashSet<string> translated = translatedWords.Select(Word).ToHashSet();
		return source.Any(w => !translated.Contains(w)) && (from w in source
			where translated.Contains(w)
			where ChatText.FunctionWord(w, target)
			select w).Count() >= 2 && source.Where(w => !translated.Contains(w)).All(w => ChatText.FunctionWord(w, target)) && translated.Except(source).Take(2).Count() <= 1;
	}

	private static string Word(Match token)
	{
		return token.Value.Replace("’", "").Replace("'", "");
	}

	internal static bool SafeTranslation(string source, string translation)
	{
		// A 10-character source allows at most 76 characters of translation (16 + 10 × 6).
		if (string.IsNullOrWhiteSpace(translation) || translation.Length > 16 + source.Length * 6)
		{
			return false;
		}
		if (ChatText.ContainsModelControl(translation))
		{
			return false;
		}
		if (translation.Trim().Contains('\n') && !source.Contains('\n'))
		{
			return false;
		}
		return !PromptMarkers.Any(marker => translation.Contains(marker, StringComparison.OrdinalIgnoreCase) && !source.Contains(marker, StringComparison.OrdinalIgnoreCase));
	}

	internal static bool Untranslated(string text, string translation, string source = null, string target = null)
	{
		if (SameWords(text, translation) || WrongScript(translation, target) || ReadsAs(translation, source, target))
		{
			return true;
		}
		// If a script family of the source is missing from the translation, the script changed, so
		// the text counts as translated.
		if (Scripts.Families(text).Except(Scripts.Families(translation)).Any())
		{
			return false;
		}
		HashSet<string> sourceWords = WordsOf(text).ToHashSet();
		List<string> words = WordsOf(translation);
		if (words.Count < 3)
		{
			return false;
		}
		// Example: 4 translated words with 2 found in the source gives 4 >= 4, so the text counts
		// as untranslated.
		return words.Count(word => sourceWords.Contains(word)) * 2 >= words.Count;
	}

	internal static bool WrongScript(string translation, string target)
	{
		Script[] expected = Scripts.Of(target);
		if (expected == null || translation == null)
		{
			return false;
		}
		List<Script> found = Scripts.Families(ChatText.Markers.Replace(translation, " ")).ToList();
		// A translation with no script letters, such as digits only, is never flagged. Otherwise
		// it is wrong only when none of its families is expected.
		if (found.Count > 0)
		{
			return !found.Intersect(expected).Any();
		}
		return false;
	}

	internal static bool ReadsAs(string text, string reader, string other)
	{
		if (reader == null || reader == other)
		{
			return false;
		}
		List<string> words = WordsOf(text);
		if (words.Count < 4)
		{
			return false;
		}
		int count = words.Count(word => ChatText.FunctionWord(word, reader));
		// Example: 3 reader function words among 12 words gives 12 >= 12. The text then reads as
		// reader unless some word is also a function word of other.
		if (count >= 3 && count * 4 >= words.Count)
		{
			return other == null || !words.Any(word => ChatText.FunctionWord(word, other));
		}
		return false;
	}

	private static List<string> WordsOf(string text)
	{
		// Lowercases the text and keeps runs that start with a letter and may carry marks and
		// apostrophes, so digits split words.
		return Words.Matches(text.ToLowerInvariant()).Select(match => match.Value).ToList();
	}
}
