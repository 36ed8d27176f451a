/*
 * Fixes by example how language codes are read and shown, which languages each model reads, and
 * how a locale picks a default. It also covers what the bundled language model answers and how
 * scripts and keyboard keys are found in text. The rest covers the TranslationCheck tests that
 * tell a real translation from output that must be rejected.
 */
using System.Linq;
using Xunit;

namespace Strafchat.Tests;

public class LanguagesTests
{
	[Fact]
	public void Code_reads_codes_names_labels_and_chinese_tags()
	{
		// Codes are trimmed and matched without case, and English names and full labels are read
		// too.
		Assert.Equal("fr", Languages.Code(" FR "));
		Assert.Equal("fr", Languages.Code("french"));
		Assert.Equal("fr", Languages.Code("French (Français)"));
		// Simplified tags read as zh, and any Hant tag reads as zh-hant.
		Assert.Equal("zh", Languages.Code("zh-CN"));
		Assert.Equal("zh", Languages.Code("zh-Hans"));
		Assert.Equal("zh-hant", Languages.Code("zh-Hant-TW"));
		Assert.Equal("zh-hant", Languages.Code("Traditional Chinese (繁體中文)"));
		// Null, blank, a near-name, a native name alone and an unknown language give null.
		foreach (var value in new[] { null, " ", "Frenchy", "Français", "Klingon" })
			Assert.Null(Languages.Code(value));
	}

	[Fact]
	public void Label_and_Selection_show_the_native_name_or_Auto()
	{
		// A label adds the native name in brackets, except for English.
		Assert.Equal("French (Français)", Languages.Label("fr"));
		Assert.Equal("English", Languages.Label("en"));
		Assert.Null(Languages.Label("xx"));
		Assert.Null(Languages.Label(null));
		// Selection shows a label only when the code is among those given, else Auto.
		Assert.Equal("German (Deutsch)", Languages.Selection("german", new[] { "en", "de" }));
		Assert.Equal(Languages.Auto, Languages.Selection("de", new[] { "en" }));
		Assert.Equal(Languages.Auto, Languages.Selection("Klingon", new[] { "en" }));
	}

	[Fact]
	public void ForModel_lists_the_languages_a_model_reads()
	{
		// Lists are keyed by exact model family, so a prefix such as gem gives an empty list.
		var tencent = Languages.ForModel("tencent");
		var gemma = Languages.ForModel("gemma");
		Assert.Contains("yue", tencent);
		Assert.DoesNotContain("sq", tencent);
		Assert.Contains("sq", gemma);
		Assert.DoesNotContain("yue", gemma);
		Assert.Contains("en", tencent.Intersect(gemma));
		Assert.Empty(Languages.ForModel("gem"));
	}

	[Fact]
	public void LocalDefault_takes_the_exact_tag_else_its_base_else_English()
	{
		string[] supported = { "en", "pt", "zh", "zh-hant", "no", "tl" };
		// Locales may use either separator, and the region is dropped unless it marks traditional
		// Chinese.
		Assert.Equal("pt", Languages.LocalDefault("pt_BR", supported));
		Assert.Equal("zh", Languages.LocalDefault("zh_CN", supported));
		// TW, HK, MO and a Hant script give zh-hant when it is listed, else zh.
		foreach (var traditional in new[] { "zh_TW", "zh-HK", "zh-MO", "zh-Hant-SG" })
			Assert.Equal("zh-hant", Languages.LocalDefault(traditional, supported));
		Assert.Equal("zh", Languages.LocalDefault("zh_TW", new[] { "en", "zh" }));
		// nb maps to no and fil to tl; an unlisted language, or null, falls back to en.
		Assert.Equal("no", Languages.LocalDefault("nb-NO", supported));
		Assert.Equal("tl", Languages.LocalDefault("fil_PH", supported));
		Assert.Equal("en", Languages.LocalDefault("de_DE", supported));
		Assert.Equal("en", Languages.LocalDefault(null, supported));
	}

	[Fact]
	public void LanguageId_names_the_language_of_sentences_among_known_languages()
	{
		foreach (var (text, code) in new[] {
			("oggi è una bella giornata per giocare insieme", "it"),
			("eu não sei por que ele saiu tão rápido", "pt"),
			("ik weet niet waarom hij zo snel vertrok", "nl"),
			("bugün çok güzel bir gün ve oyun oynamak istiyorum", "tr"),
			("dzisiaj jest bardzo ładna pogoda", "pl") })
		{
			// Each sentence must be named with more than 99% of the share.
			Assert.Equal(code, LanguageId.Model.Best(text, out var share));
			Assert.True(share > 0.99f, text);
		}
		// Esperanto is the model's answer here but not one of the table's languages.
		var other = LanguageId.Model.Best("Mi estas feliĉa ĉar la vetero estas bela hodiaŭ", out var low);
		Assert.True(Languages.Known(other) && other != "eo" && low < 0.5f);
	}

	[Fact]
	public void LanguageId_ignores_label_tokens_and_scores_unknown_words_on_the_line_end()
	{
		// Blank text gives no answer and a share of 0.
		Assert.Null(LanguageId.Model.Best(" \t\n", out var share));
		Assert.Equal(0, share);
		// A __label__ token in the text is ignored, so the share equals that of the text without
		// it.
		Assert.Equal("fr", LanguageId.Model.Best("__label__de bonjour tout le monde", out var labelled));
		LanguageId.Model.Best("bonjour tout le monde", out var plain);
		Assert.Equal(plain, labelled);
		// An unknown word scores as the line-end token does, giving en with a positive share.
		Assert.Equal("en", LanguageId.Model.Best("龘", out var unknown));
		LanguageId.Model.Best("</s>", out var lineEnd);
		Assert.True(unknown > 0 && unknown == lineEnd);
	}

	[Fact]
	public void Scripts_In_lists_the_scripts_of_letters_in_first_seen_order() =>
		Assert.Equal(new[] { Script.Cyrillic, Script.Latin, Script.Greek, Script.Han, Script.Kana },
			Scripts.In("мир, hi — 42 → Ωmega 漢字かな ж").ToArray());

	[Fact]
	public void Standalone_key_is_a_whole_short_message_naming_a_key()
	{
		// A key name alone, bracketed, joined by + with spaces, or a long chain ending in Alt
		// counts.
		foreach (var key in new[] { "F5", "[F5]", " Ctrl + Shift + F5 ", "Space bar", "Enter", "wasd", string.Concat(Enumerable.Repeat("Ctrl+", 9)) + "Alt" })
			Assert.True(KeyboardKeys.Standalone(key), key);
		// Empty text, empty brackets, a bare letter, a lower-case name, a sentence and the same
		// chain ending in Shift do not count.
		foreach (var text in new[] { "", "[]", "E", "enter", "[e]", "press F5 now", string.Concat(Enumerable.Repeat("Ctrl+", 9)) + "Shift" })
			Assert.False(KeyboardKeys.Standalone(text), text);
	}

	[Fact]
	public void Keys_in_text_need_a_cue_when_a_bare_letter_or_lowercase_name()
	{
		string[] Keys(string text) => KeyboardKeys.In(text).Select(m => m.Value).ToArray();
		// A bare letter or lower-case name needs a cue such as press, hold down or hit, while
		// upper-case names and combos need none.
		Assert.Equal(new[] { "e" }, Keys("press e to jump"));
		Assert.Equal(new[] { "E" }, Keys("hold down the E"));
		Assert.Equal(new[] { "enter" }, Keys("hit enter"));
		Assert.Equal(new[] { "SHIFT", "Ctrl+F5" }, Keys("a SHIFT then Ctrl+F5"));
		// Han around a letter still lets it be a key; an accented letter next to it, a cue-less
		// enter, a lone digit or a plain word does not.
		Assert.Equal(new[] { "E" }, Keys("按E键"));
		foreach (var text in new[] { "enter the arena", "I need 2 more", "éF5", "F5é", "refresh" })
			Assert.Empty(Keys(text));
	}

	[Fact]
	public void SameWords_allows_a_quarter_of_the_letters_changed()
	{
		// Letters keeps only letters, in lower case, across scripts.
		Assert.Equal("dontgoпривет", TranslationCheck.Letters("Don't GO! Привет 1"));
		Assert.True(TranslationCheck.SameWords("Good game!", "goodgame"));
		// Two of eight letters changed is a quarter and passes, but three do not; two texts with
		// no letters match, while one with a letter does not.
		Assert.True(TranslationCheck.SameWords("abcdefgh", "abcdefxy"));
		Assert.False(TranslationCheck.SameWords("abcdefgh", "abcdexyz"));
		Assert.True(TranslationCheck.SameWords("!!", "123"));
		Assert.False(TranslationCheck.SameWords("!!", "a"));
	}

	[Fact]
	public void ReadsAs_needs_three_function_words_a_quarter_of_the_text_and_none_of_the_other()
	{
		const string french = "je ne sais pas ce que tu veux";
		// The French line passes against en and against a null other language, but not against es,
		// against French itself, or with a null source.
		Assert.True(TranslationCheck.ReadsAs(french, "fr", "en"));
		Assert.True(TranslationCheck.ReadsAs(french, "fr", null));
		Assert.False(TranslationCheck.ReadsAs(french, "fr", "es"));
		Assert.False(TranslationCheck.ReadsAs(french, "fr", "fr"));
		Assert.False(TranslationCheck.ReadsAs(french, null, "en"));
		Assert.False(TranslationCheck.ReadsAs("je ne pas", "fr", "en"));
		const string nouns = " chat chien maison voiture arbre soleil lune étoile fleur";
		// With nine nouns, the three function words are 3 of 12 words, a quarter, and pass; one
		// more noun makes 3 of 13 and fails.
		Assert.True(TranslationCheck.ReadsAs("je ne pas" + nouns, "fr", "en"));
		Assert.False(TranslationCheck.ReadsAs("je ne pas" + nouns + " mer", "fr", "en"));
	}

	[Fact]
	public void IsCopyEdit_finds_one_respelled_word_or_only_function_words_dropped()
	{
		const string line = "where are you going now";
		// One word respelled once counts, as does nooo wayyy cut to no way; a second changed word,
		// two letters changed in a word, or cat to cot does not.
		Assert.True(TranslationCheck.IsCopyEdit(line, "where are you goinng now", "en", false));
		Assert.True(TranslationCheck.IsCopyEdit("nooo wayyy", "no way", "en", false));
		Assert.False(TranslationCheck.IsCopyEdit(line, "where are you goinng noww", "en", false));
		Assert.False(TranslationCheck.IsCopyEdit(line, "where are you goinqq now", "en", false));
		Assert.False(TranslationCheck.IsCopyEdit("the cat sat here", "the cot sat here", "en", false));
		// A single word counts only when the source language is unclear.
		Assert.True(TranslationCheck.IsCopyEdit("amazing", "amazimg", "en", true));
		Assert.False(TranslationCheck.IsCopyEdit("amazing", "amazimg", "en", false));
		// A length change in one word needs the result to be a known phrase of the target.
		Assert.True(TranslationCheck.IsCopyEdit("welcom", "welcome", "en", true));
		Assert.False(TranslationCheck.IsCopyEdit("welcom", "welcome", "fr", true));
		// Punctuation alone is not a copy edit.
		Assert.False(TranslationCheck.IsCopyEdit("!!!", "!!!", "en", true));
		const string shop = "i want to go to the shop";
		// Dropping only to and to counts, while dropping i and the as well, swapping shop for
		// store, or adding words does not.
		Assert.True(TranslationCheck.IsCopyEdit(shop, "i want go the shop", "en", false));
		Assert.False(TranslationCheck.IsCopyEdit(shop, "want go shop", "en", false));
		Assert.False(TranslationCheck.IsCopyEdit(shop, "i want go the store", "en", false));
		Assert.False(TranslationCheck.IsCopyEdit(shop, "i want go the shop now please", "en", false));
	}

	[Fact]
	public void Untranslated_catches_same_words_wrong_script_source_reading_or_half_the_words_kept()
	{
		// The same words with other case and punctuation count as untranslated, and so does output
		// in a script the target does not write; markers with digits, and Han for ko, do not.
		Assert.True(TranslationCheck.Untranslated("good game all", "Good game, all!"));
		Assert.True(TranslationCheck.WrongScript("Привет", "en"));
		Assert.False(TranslationCheck.WrongScript("ZXQ0QXZ 42", "ru"));
		Assert.False(TranslationCheck.WrongScript("漢字", "ko"));
		// Output in a script en does not write is untranslated, as is output that reads as the
		// given source language.
		Assert.True(TranslationCheck.Untranslated("bonjour", "Привет", null, "en"));
		Assert.True(TranslationCheck.Untranslated("x", "je ne sais pas ce que tu veux", "fr", "en"));
		Assert.False(TranslationCheck.Untranslated("привет как дела друг", "hi how are you"));
		// Keeping the, left and door, half of the six words, is untranslated, while keeping two is
		// not.
		Assert.True(TranslationCheck.Untranslated("go to the left door now", "va à the left door maintenant"));
		Assert.False(TranslationCheck.Untranslated("go to the left door now", "va à la left door maintenant"));
	}

	[Fact]
	public void SafeTranslation_rejects_overlong_output_controls_new_lines_and_prompt_leaks()
	{
		// For a two-letter source, 28 letters pass and 29 do not. Blank output, a control token, a
		// new line and a marker the source lacks are rejected.
		Assert.True(TranslationCheck.SafeTranslation("hi", new string('a', 28)));
		Assert.False(TranslationCheck.SafeTranslation("hi", new string('a', 29)));
		Assert.False(TranslationCheck.SafeTranslation("hi", " "));
		Assert.False(TranslationCheck.SafeTranslation("hi", "salut<|im_end|>"));
		Assert.False(TranslationCheck.SafeTranslation("hi", "salut\nok"));
		Assert.False(TranslationCheck.SafeTranslation("hi", "salut ZXQ0QXZ"));
		Assert.True(TranslationCheck.SafeTranslation("hi ZXQ0QXZ", "salut ZXQ0QXZ"));
	}

	[Fact]
	public void RepeatsReference_IsEcho_and_ExplainsTerm_spot_leaked_context()
	{
		const string reference = "[\"good luck\",\"ok\",\"こんにちは\"]";
		// Output repeating the reference, JSON, or a reference phrase inside other text counts as
		// a leak. The source saying the same, a reply of ok, or goodluck run together does not.
		Assert.True(TranslationCheck.RepeatsReference("hola", "Ready.", reference));
		Assert.False(TranslationCheck.RepeatsReference("ready", "Ready", reference));
		Assert.True(TranslationCheck.RepeatsReference("hola", "{\"text\":1}", reference));
		Assert.True(TranslationCheck.RepeatsReference("suerte", "Good luck!", reference));
		Assert.False(TranslationCheck.RepeatsReference("good luck", "good luck", reference));
		Assert.False(TranslationCheck.RepeatsReference("vale", "ok", reference));
		Assert.False(TranslationCheck.RepeatsReference("suerte", "goodluck", reference));
		Assert.True(TranslationCheck.RepeatsReference("hola", "はいこんにちは", reference));
		// IsEcho ignores case, spaces and end punctuation, and ExplainsTerm spots a term followed
		// by = and a gloss, but not the term repeated.
		Assert.True(TranslationCheck.IsEcho("Hello.", " hello "));
		Assert.True(TranslationCheck.ExplainsTerm("bhop", "bhop = bunny hop"));
		Assert.False(TranslationCheck.ExplainsTerm("a - b", "a - b"));
	}
}
