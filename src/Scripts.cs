using System.Collections.Generic;
using System.Linq;

namespace Strafchat;

/// <summary>
/// The writing systems a message can mix, and the families they fall into
/// (the Cyrillic Supplement is Cyrillic, conjoining jamo is Hangul,
/// Devanagari and Bengali are Indic).
/// </summary>
internal static partial class Scripts
{
	/// <summary>The script block a character belongs to.</summary>
	internal static Script Of(char c)
	{
		// The checks rise through the code points, so each needs only an upper bound; moving one
		// above a lower one would swallow the blocks below it.
		int code = c;
		if (code < 0x0250) return Script.Latin;
		if (code < 0x0370) return Script.Phonetic;
		if (code < 0x0400) return Script.Greek;
		if (code < 0x0500) return Script.Cyrillic;
		// Cyrillic Supplement: the letters Serbian, Kazakh and Komi use
		// that bare Cyrillic lacks
		if (code < 0x0530) return Script.CyrillicExtended;
		if (code < 0x0590) return Script.Armenian;
		if (code < 0x0600) return Script.Hebrew;
		if (code < 0x0700) return Script.Arabic;
		if (code < 0x0900) return Script.Other;
		if (code < 0x0980) return Script.Devanagari;
		if (code < 0x0A00) return Script.Bengali;
		if (code < 0x0E00) return Script.Indic;
		if (code < 0x0E80) return Script.Thai;
		if (code < 0x1100) return Script.Other;
		// conjoining jamo: the same Korean text, one block away
		if (code < 0x1200) return Script.Jamo;
		if (code < 0x1E00) return Script.Other;
		// The range 0x1E00 to 0x1EFF is Latin again, for the extra accented letters such as
		// Vietnamese ones.
		if (code < 0x1F00) return Script.Latin;
		if (code < 0x3040) return Script.Other;
		if (code < 0x3100) return Script.Kana;
		// The ranges 0x3100 to 0x33FF and 0xA000 to 0xABFF fall through to Other.
		if (code is >= 0x3400 and < 0xA000) return Script.Han;
		if (code is >= 0xAC00 and < 0xD7B0) return Script.Hangul;
		return Script.Other;
	}

	/// <summary>
	/// Whether <paramref name="text"/> writes in <paramref name="script"/>.
	/// Only letters count — a reply's em dash or arrow is punctuation, not
	/// a language.
	/// </summary>
	internal static bool Has(string text, Script script)
	{
		// An empty text has no letters and so gives false.
		foreach (var c in text)
			if (Of(c) == script && char.IsLetter(c)) return true;
		return false;
	}

	/// <summary>
	/// The family a script belongs to: the Cyrillic Supplement is Cyrillic,
	/// conjoining jamo is Hangul, Devanagari and Bengali are Indic.
	/// </summary>
	internal static Script Family(Script script) => script switch
	{
		Script.CyrillicExtended => Script.Cyrillic,
		Script.Jamo => Script.Hangul,
		Script.Bengali or Script.Devanagari => Script.Indic,
		_ => script,
	};

	/// <summary>The distinct families <paramref name="text"/> writes in.</summary>
	internal static IEnumerable<Script> Families(string text) =>
		In(text).Select(Family).Distinct();

	/// <summary>The scripts a language is written in, or null when the
	/// language cannot be told. Unlisted languages get Latin plus the
	/// phonetic extensions.
	/// </summary>
	internal static Script[] Of(string language) => Languages.Short(language) switch
	{
		null => null,
		"el" => new[] { Script.Greek },
		// plain Cyrillic only: sr/kk/ru share the Supplement's letters
		"bg" or "ru" or "uk" or "mn" or "kk" => new[] { Script.Cyrillic },
		// Serbian writes both alphabets as its own, Latin first
		"sr" => new[] { Script.Latin, Script.Cyrillic },
		"he" => new[] { Script.Hebrew },
		"ar" or "fa" or "ur" or "ug" => new[] { Script.Arabic },
		"hi" or "mr" or "bn" => new[] { Script.Indic },
		"th" => new[] { Script.Thai },
		"ko" => new[] { Script.Hangul, Script.Han },
		"ja" => new[] { Script.Kana, Script.Han },
		"zh" or "yue" => new[] { Script.Han },
		_ => new[] { Script.Latin, Script.Phonetic },
	};

	/// <summary>
	/// True only for a language written in Latin or its phonetic extensions alone, so Serbian gives
	/// false for its Cyrillic, and so does a language that cannot be told.
	/// </summary>
	internal static bool Latin(string language)
	{
		var scripts = Of(language);
		return scripts != null
			&& scripts.All(s => s is Script.Latin or Script.Phonetic);
	}
}
