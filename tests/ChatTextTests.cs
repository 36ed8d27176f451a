/*
 * Pins down ChatText by example. It covers how a translation is appended to a chat line as an
 * inert tagged block within a length limit, and how those blocks are taken back off. It also
 * covers how received rows are scaled to fit, how terms are swapped for numbered markers and
 * restored, and how a language is read from scripts, letters, a phrasebook and a model. Expected
 * wires are built from the Fr and End constants, so they must follow any change to the block
 * format that Append writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Strafchat.Tests;

public class ChatTextTests
{
	/// <summary>
	/// Fr is the French block's opening: two spaces, a link named "sc-" plus the code, a colour and
	/// italics, 34 characters in all; End closes those three tags innermost first and is 19
	/// characters.
	/// </summary>
	const string Fr = "  <link=\"sc-fr\"><color=#FFE29A><i>", End = "</i></color></link>";

	[Fact]
	public void Append_adds_one_inert_block_and_refuses_empty_results_and_bad_codes()
	{
		// The translation is trimmed, and its inner run of space and newline becomes one space.
		Assert.Equal("hello" + Fr + "bon jour" + End, ChatText.Append("hello", "fr", " bon \n jour "));
		// A tag's "<" becomes a fullwidth "＜" so the sender's markup cannot act, while a "<"
		// followed by a space is kept as it is.
		Assert.Equal("hi" + Fr + "＜b>x＜/b> a < b" + End, ChatText.Append("hi", "fr", "<b>x</b> a < b"));
		// Whitespace-only text, an upper-case code and a language name all leave the message as it
		// was, with no block.
		Assert.Equal("hi", ChatText.Append("hi", "fr", " \n"));
		Assert.Equal("hi", ChatText.Append("hi", "FR", "salut"));
		Assert.Equal("hi", ChatText.Append("hi", "French", "salut"));
		Assert.EndsWith("<link=\"sc-zh-hant\"><color=#FFE29A><i>你好" + End, ChatText.Append("hi", "zh-hant", "你好"));
	}

	[Fact]
	public void Append_closes_the_senders_open_tags_innermost_first_except_size()
	{
		// Open tags are closed innermost first: the <#ff0000> shorthand gets </color>, <br> needs
		// no closer and <size=90%> is left open.
		Assert.Equal("<b>hi <#ff0000>red<br><size=90%></color></b>" + Fr + "salut" + End,
			ChatText.Append("<b>hi <#ff0000>red<br><size=90%>", "fr", "salut"));
		// A closer also drops the tags opened after its match.
		Assert.Equal("<b><i>x</b>" + Fr + "salut" + End, ChatText.Append("<b><i>x</b>", "fr", "salut"));
	}

	[Fact]
	public void Append_stays_within_the_limit_cutting_on_text_elements()
	{
		// "hi", the block's prefix and its end take 55 characters, leaving 10 within 65.
		var cut = ChatText.Append("hi", "fr", new string('a', 20), 65);
		// Twenty letters exceed the 10 characters left, so seven are kept and "..." fills the last
		// three, making exactly 65.
		Assert.Equal("hi" + Fr + "aaaaaaa..." + End, cut);
		Assert.Equal(65, cut.Length);
		Assert.Equal("hi" + Fr + "aaaaaaaaaa" + End, ChatText.Append("hi", "fr", new string('a', 10), 65));
		// Each "e" plus combining accent is one text element of two chars; 7 chars remain before
		// "...", so three whole elements (6 chars) are kept, since a fourth would need 8.
		var accents = string.Concat(Enumerable.Repeat("e\u0301", 10));
		Assert.Equal("hi" + Fr + accents[..6] + "..." + End, ChatText.Append("hi", "fr", accents, 65));
		// With a limit of 60 the room is 5: five letters fit whole, six give no block at all, and
		// at 55 no block fits.
		Assert.Equal("hi" + Fr + "aaaaa" + End, ChatText.Append("hi", "fr", "aaaaa", 60));
		Assert.Equal("hi", ChatText.Append("hi", "fr", "aaaaaa", 60));
		Assert.Equal("hi", ChatText.Append("hi", "fr", "a", 55));
	}

	[Fact]
	public void Original_takes_off_only_contiguous_blocks_that_end_the_wire()
	{
		var wire = ChatText.Append("hello", "fr", "bonjour");
		// Original returns the text before the blocks and puts out each block's code.
		Assert.Equal("hello", ChatText.Original(wire, out var langs));
		Assert.Equal(new[] { "fr" }, langs);
		Assert.Equal("hello", ChatText.Original(ChatText.Append(wire, "de", "hallo"), out langs));
		// Code order is not fixed, so the list is sorted before comparing.
		Assert.Equal(new[] { "de", "fr" }, langs.Order());
		// Text after a block, or a block followed by other text and then another block, means
		// nothing is taken off, not even the last block; a bare size frame is kept too.
		foreach (var whole in new[] { wire + "!", ChatText.Append(wire + "x", "de", "hallo"), "<size=90%>hi</size>" })
		{
			Assert.Equal(whole, ChatText.Original(whole, out langs));
			Assert.Empty(langs);
		}
		// A size frame around the whole wire, as FormatReceived adds, is taken off with the
		// blocks, and so is a sender's own size frame before them.
		Assert.Equal("hello", ChatText.Original("<size=90%>" + wire + "</size>", out langs));
		Assert.Equal("hello", ChatText.Original(ChatText.Append("<size=85%>hello</size>", "fr", "salut"), out _));
		// The code in the link is given back in lower case.
		ChatText.Original("hi" + Fr.Replace("fr", "FR") + "salut" + End, out langs);
		Assert.Equal(new[] { "fr" }, langs);
	}

	[Fact]
	public void FormatReceived_shrinks_a_wide_row_to_the_largest_size_that_fits_once()
	{
		var wire = ChatText.Append("hello", "fr", "bonjour");
		// The fake measure gives a size-wrapped row the width of its two-digit percentage and any
		// other text 100, so a row fits when its percentage is at most the width given.
		Func<string, float> measure = s => s.StartsWith("<size=") ? int.Parse(s[6..8]) : 100;
		var scaled = ChatText.FormatReceived(wire, 93, measure);
		Assert.Equal("<size=93%>" + wire + "</size>", scaled);
		// An already scaled row is left alone.
		Assert.Equal(scaled, ChatText.FormatReceived(scaled, 50, measure));
		// At width 50 no percentage fits, and the row gets 80%.
		Assert.Equal("<size=80%>" + wire + "</size>", ChatText.FormatReceived(wire, 50, measure));
		// A row that fits at full size, a width of 0, a message with no block and a row framed by
		// the sender are returned unchanged.
		Assert.Equal(wire, ChatText.FormatReceived(wire, 100, measure));
		Assert.Equal(wire, ChatText.FormatReceived(wire, 0, measure));
		Assert.Equal("hello", ChatText.FormatReceived("hello", 50, measure));
		var framed = ChatText.Append("<size=85%>hello</size>", "fr", "salut");
		Assert.Equal(framed, ChatText.FormatReceived(framed, 50, measure));
	}

	[Fact]
	public void FormatReceived_drops_the_star_fences_of_original_and_block()
	{
		// Runs of stars around the original and inside the link around the translation are all
		// removed.
		var wire = "**********hello*******  <link=\"sc-fr\">****************<color=#FFE29A><i>bonjour</i></color>*******</link>";
		Assert.Equal("hello" + Fr + "bonjour" + End, ChatText.FormatReceived(wire, 0, _ => 0));
	}

	[Fact]
	public void Plain_removes_markup_and_model_controls_but_keeps_unknown_opening_tags() =>
		Assert.Equal("red a b x <foo>y z   q",
			ChatText.Plain(" <color=#FF0000>red</color> a<br>b <b>x</b> <foo>y</foo> <#00ff00>z <|im_end|> q "));

	[Fact]
	public void ProtectTerms_numbers_markers_after_earlier_names_and_protects_keys_only_with_a_target()
	{
		var names = new List<string> { "earlier" };
		// Markers ZXQ<n>QXZ count on from the names already in the list, so the first new term
		// gets 1, and each protected term is appended in order.
		Assert.Equal("ZXQ1QXZ brb, press ZXQ2QXZ on ZXQ3QXZ ZXQ4QXZ",
			ChatText.ProtectTerms("gg brb, press F5 on Steam ****", names, "fr"));
		Assert.Equal(new[] { "earlier", "gg", "F5", "Steam", "****" }, names);
		names.Clear();
		// brb is kept only for English; without a target neither it nor the key is protected.
		Assert.Equal("ZXQ0QXZ", ChatText.ProtectTerms("brb", names, "en"));
		Assert.Equal("brb press F5", ChatText.ProtectTerms("brb press F5", names));
	}

	[Fact]
	public void RestoreTerms_needs_every_marker_exactly_once()
	{
		var names = new List<string> { "gg", "Steam" };
		// Each marker's number indexes the names list.
		Assert.Equal("Steam then gg", ChatText.RestoreTerms("ZXQ1QXZ then ZXQ0QXZ", names));
		Assert.Equal("plain", ChatText.RestoreTerms("plain", new List<string>()));
		// A missing or repeated marker, an index past the list, a leading zero, a number too large
		// and null all give null.
		foreach (var bad in new[] { "ZXQ1QXZ", "ZXQ0QXZ ZXQ0QXZ ZXQ1QXZ", "ZXQ0QXZ ZXQ1QXZ ZXQ2QXZ", "ZXQ0QXZ ZXQ01QXZ", "ZXQ0QXZ ZXQ1QXZ ZXQ99999999999QXZ", null })
			Assert.Null(ChatText.RestoreTerms(bad, names));
	}

	[Fact]
	public void OneEdit_accepts_exactly_one_edit_and_none_at_a_digit()
	{
		// One deletion, insertion, substitution or swap of neighbours counts, compared without
		// case.
		foreach (var (typed, name) in new[] { ("Reflexive", "reflexiv"), ("refexive", "reflexive"), ("reflexove", "REFLEXIVE"), ("rfelexive", "reflexive") })
			Assert.True(ChatText.OneEdit(typed, name), typed);
		// Equal words, two edits, and any edit at a digit or bringing one in do not count.
		foreach (var (typed, name) in new[] { ("reflexive", "Reflexive"), ("reflex", "reflexive"), ("rfelexiev", "reflexive"), ("reflex1ve", "reflex2ve"), ("reflex", "reflex1"), ("reflex1ve", "reflexive"), ("reflexive", "reflex1ve") })
			Assert.False(ChatText.OneEdit(typed, name), typed);
	}

	[Fact]
	public void Analyze_trusts_one_language_phrasebook_entries_and_finds_neutral_text()
	{
		var merci = ChatText.Analyze("Merci");
		// Merci is a phrasebook entry of one language, longer than three characters, so it votes.
		Assert.True(merci is { Language: "fr", Certain: true, Vote: true });
		// English and entries of 3 characters or fewer never vote.
		Assert.True(ChatText.Analyze("hello") is { Language: "en", Certain: true, Vote: false });
		Assert.True(ChatText.Analyze("oui") is { Language: "fr", Certain: true, Vote: false });
		Assert.False(ChatText.Analyze("hallo").Certain);
		// Smileys, gg and stars read as neutral, and brb is neutral only for English.
		Assert.True(ChatText.Analyze(":)))) ;)").Neutral);
		Assert.True(ChatText.Analyze("gg ****").Neutral);
		Assert.True(ChatText.Analyze("brb", "en").Neutral);
		Assert.False(ChatText.Analyze("brb", "fr").Neutral);
	}

	[Fact]
	public void Analyze_reads_scripts_and_keeps_candidates_for_shared_ones()
	{
		var mixed = ChatText.Analyze("hi привет");
		// Two scripts make a text mixed and foreign to either language.
		Assert.True(mixed.Mixed && mixed.LooksForeignTo("en") && mixed.LooksForeignTo("ru"));
		Assert.True(ChatText.Analyze("안녕 こんにちは").Mixed);
		Assert.True(ChatText.Analyze("これ吗").Mixed);
		Assert.True(ChatText.Analyze("すごいね") is { Language: "ja", Certain: true, Vote: true });
		// Kana alone gives certain Japanese, while kana with Han gives ja without certainty.
		Assert.True(ChatText.Analyze("これは何") is { Language: "ja", Certain: false });
		Assert.True(ChatText.Analyze("καλημέρα") is { Language: "el", Certain: true });
		Assert.True(ChatText.Analyze("我没有") is { Language: "zh", Vote: true });
		var han = ChatText.Analyze("大丈夫");
		Assert.Null(han.Language);
		// Han alone leaves no language, only these candidates in this order, and a hint is given
		// only for one of them.
		Assert.Equal(new[] { "ja", "zh", "zh-hant", "yue" }, han.PossibleLanguages);
		Assert.Equal("ja", han.Hint("ja"));
		Assert.Null(han.Hint("fr"));
		Assert.False(han.LooksForeignTo("ja"));
		Assert.True(han.LooksForeignTo("fr"));
		Assert.Contains("fa", ChatText.Analyze("مرحبا").PossibleLanguages);
		Assert.Contains("hi", ChatText.Analyze("नमस्ते").PossibleLanguages);
		Assert.Contains("uk", ChatText.Analyze("я не знаю").PossibleLanguages);
	}

	[Fact]
	public void Analyze_decides_alphabetic_text_by_letters_then_the_model_voting_only_when_clear()
	{
		// Letters alone can decide the language: ¿ and ñ give Spanish, and ґ gives Ukrainian. One
		// such word does not vote, while two do.
		Assert.True(ChatText.Analyze("¿vienes?") is { Language: "es", Vote: false });
		Assert.True(ChatText.Analyze("mañana vamos") is { Language: "es", Vote: true });
		Assert.True(ChatText.Analyze("ґанок") is { Language: "uk", Vote: false });
		// Three consonants with no cue give no language.
		Assert.Null(ChatText.Analyze("xqz").Language);
		// A model guess votes with four words, or fewer in Cyrillic.
		Assert.True(ChatText.Analyze("thank you so much") is { Language: "en", Vote: true });
		Assert.True(ChatText.Analyze("see you later") is { Language: "en", Vote: false });
		Assert.True(ChatText.Analyze("я тебя понимаю") is { Language: "ru", Vote: true });
	}

	[Fact]
	public void GuessLanguage_reads_a_lobby_title_without_its_filler_name_or_latin_words()
	{
		// A lobby filler, the owner's name given second, and words like 1v1 or xxx leave nothing
		// to read, so these give null, while one Cyrillic word among English ones gives ru.
		Assert.Null(ChatText.GuessLanguage("Señor’s Lobby"));
		Assert.Null(ChatText.GuessLanguage("STRAFTAT 1v1 lobby xxx"));
		Assert.Equal("ru", ChatText.GuessLanguage("come play with us привет"));
		Assert.Equal("es", ChatText.GuessLanguage("Señor"));
		Assert.Null(ChatText.GuessLanguage("Señor", "SEÑOR"));
		// One Latin word needs a 0.9 share, more words 0.7.
		Assert.Null(ChatText.GuessLanguage("pourquoi"));
		Assert.Equal("fr", ChatText.GuessLanguage("bonjour ami"));
		// Below those shares the script decides when only one language writes it.
		Assert.Equal("el", ChatText.GuessLanguage("ω"));
		Assert.Equal("ja", ChatText.GuessLanguage("ぁ"));
		Assert.Equal("ko", ChatText.GuessLanguage("뷁"));
		// ъ and 龘 belong to scripts that several languages write, and ciao reaches neither share,
		// so all three give null.
		Assert.Null(ChatText.GuessLanguage("ъ"));
		Assert.Null(ChatText.GuessLanguage("龘"));
		Assert.Null(ChatText.GuessLanguage("ciao"));
	}

	[Fact]
	public void Phrase_answers_from_the_row_holding_the_text()
	{
		// The text is trimmed and matched without case, and the answer is the target's entry in
		// the same row.
		Assert.Equal("danke", ChatText.Phrase(" Merci ", "fr", "de"));
		// hellooo is matched to hello, but helloo is not.
		Assert.Equal("bonjour", ChatText.Phrase("hellooo", "en", "fr"));
		Assert.Null(ChatText.Phrase("helloo", "en", "fr"));
		Assert.Equal("thanks", ChatText.Phrase("merciii", null, "en"));
		// No row holds hallo, the it row lacks an entry, a null target gives null, and hi is not
		// taken as French.
		Assert.Null(ChatText.Phrase("hallo", null, "en"));
		Assert.Null(ChatText.Phrase("hi", "en", "it"));
		Assert.Null(ChatText.Phrase("hi", "en", null));
		Assert.Null(ChatText.Phrase("hi", "fr", "en"));
	}

	[Fact]
	public void Sentences_in_six_languages_are_told_apart_and_phrases_cross_scripts()
	{
		// Each sentence must be named both by GuessLanguage and by a voting Analyze.
		foreach (var (text, code) in new[] {
			("the weather is really nice today and I want to play", "en"),
			("je ne sais pas pourquoi il est parti si vite", "fr"),
			("no sé por qué se fue tan rápido ayer", "es"),
			("ich weiß nicht warum er so schnell gegangen ist", "de"),
			("я не знаю почему он так быстро ушёл", "ru"),
			("今日はとても楽しかったです", "ja") })
		{
			Assert.Equal(code, ChatText.GuessLanguage(text));
			Assert.True(ChatText.Analyze(text) is { Vote: true } e && e.Language == code, text);
		}
		// A phrase is looked up across scripts and languages.
		Assert.Equal("ありがとう", ChatText.Phrase("спасибо", null, "ja"));
		Assert.Equal("thank you", ChatText.Phrase("ありがとうございます", null, "en"));
	}
}
