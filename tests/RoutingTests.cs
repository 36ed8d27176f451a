/*
 * Checks the pieces that decide which language chat goes out in and how a typed line is replayed.
 * LanguageHistory weighs language clues per player, and RecentChat keeps the last few lines.
 * OutgoingLanguage picks a lobby target, a consensus and a mentioned peer. SubmissionReplay sends
 * translations with a fallback and swaps the text of an input field around a submission. Every
 * test builds fresh objects, so no state passes between tests, and the Peer, Strength and Field
 * helpers only shorten setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Strafchat.Tests;

public class RoutingTests
{
	[Fact]
	public void LanguageHistory_needs_certain_points_and_twice_the_runner_up()
	{
		var history = new LanguageHistory();
		for (int i = 0; i < 5; i++) history.Observe(1, "fr");
		// Five plain clues for one language, with no Certain clue among them, still give no
		// answer.
		Assert.Null(history.ForPlayer(1));
		history.Observe(2, "de", LanguageHistory.Certain);
		Assert.Equal("de", history.ForPlayer(2));
		// A player who was never observed gives null.
		Assert.Null(history.ForPlayer(3));

		// 4 against 2 passes; a tie gives null.
		history.Observe(4, "de", LanguageHistory.Certain);
		history.Observe(4, "de");
		history.Observe(4, "fr", LanguageHistory.Vote);
		Assert.Equal("de", history.ForPlayer(4));
		history.Observe(5, "de", LanguageHistory.Certain);
		history.Observe(5, "fr", LanguageHistory.Certain);
		Assert.Null(history.ForPlayer(5));

		// The named language tips 2 points to 3 for this call only.
		history.Observe(6, "es", LanguageHistory.Vote);
		Assert.Equal("es", history.ForPlayer(6, "es"));
		Assert.Null(history.ForPlayer(6));

		// Clear forgets every player, including one that had a Certain answer.
		history.Clear();
		Assert.Null(history.ForPlayer(2));
	}

	[Fact]
	public void LanguageHistory_keeps_the_newest_eight_clues_and_null_evicts_nothing()
	{
		var history = new LanguageHistory();
		history.Observe(1, "fr", LanguageHistory.Certain);
		history.Observe(1, "de", LanguageHistory.Certain);
		for (int i = 0; i < 6; i++) history.Observe(1, "de");
		history.Observe(1, null);
		// de 5 against fr 3.
		Assert.Null(history.ForPlayer(1));
		history.Observe(1, "de");
		// This ninth clue pushes the oldest one, the Certain fr clue, out of the eight kept, so fr
		// has no points left and de wins.
		Assert.Equal("de", history.ForPlayer(1));
	}

	[Fact]
	public void RecentChat_keeps_three_young_visible_lines_of_1_to_96_characters()
	{
		var chat = new RecentChat();
		chat.Add(1, "first", 10f);
		chat.Add(2, "gg", 5f);
		chat.Add(3, "nice", 10f);
		chat.Add(1, "again", 10f);
		// Four lines went in but only the newest three come back, oldest first, so "first" was
		// dropped.
		Assert.Equal(new[] { "gg", "nice", "again" }, chat.Snapshot(25f, _ => true));
		// gg, stamped 5, is kept at 25 but gone at 25.5, while the lines stamped 10 remain, so the
		// age cut falls between 20 and 20.5.
		Assert.Equal(new[] { "nice", "again" }, chat.Snapshot(25.5f, _ => true));
		// The filter takes sender ids, and hiding sender 3 does not bring back the evicted
		// "first".
		Assert.Equal(new[] { "gg", "again" }, chat.Snapshot(25f, id => id != 3));

		chat.Add(1, "", 10f);
		chat.Add(1, new string('x', 97), 10f);
		chat.Add(1, new string('y', 96), 10f);
		// After the empty, 97-character and 96-character lines, only the last one is returned, and
		// none of the earlier lines remain.
		Assert.Equal(new[] { new string('y', 96) }, chat.Snapshot(10f, _ => true));
		chat.Clear();
		Assert.Empty(chat.Snapshot(10f, _ => true));
	}

	/// <summary>
	/// The display name defaults to "p" plus the id, and language and named go to Recipient in that
	/// order.
	/// </summary>
	static Recipient Peer(ulong id, string language, string named = null, string name = null) => new(id, name ?? "p" + id, language, named);

	[Fact]
	public void Update_picks_the_largest_group_of_readers_not_on_the_source()
	{
		var outgoing = new OutgoingLanguage();
		outgoing.Update([Peer(1, "en"), Peer(2, "en"), Peer(3, "en"), Peer(4, "fr")], "en", "ja");
		// The three en readers share the source and are not counted, so the lone fr reader wins.
		Assert.Equal("fr", outgoing.LobbyTarget);
		outgoing.Update([Peer(1, "fr"), Peer(2, "de"), Peer(3, "de"), Peer(4, "ja")], "en", null);
		// de has two readers against one each for fr and ja.
		Assert.Equal("de", outgoing.LobbyTarget);

		// A tie keeps the current choice, else the title, else the source.
		outgoing.Update([Peer(1, "de"), Peer(2, "fr")], "en", "fr");
		// de and fr tie one to one, and de is the choice kept from the last call.
		Assert.Equal("de", outgoing.LobbyTarget);
		outgoing.Update([Peer(1, "ja"), Peer(2, "fr")], "en", "fr");
		// ja and fr tie and the current de is not among them, so the title fr is taken.
		Assert.Equal("fr", outgoing.LobbyTarget);
		outgoing.Update([Peer(1, "ja"), Peer(2, "ko")], "en", "fr");
		// Neither the current de nor the title fr is among the tied ja and ko, so the source en is
		// used.
		Assert.Equal("en", outgoing.LobbyTarget);
	}

	[Fact]
	public void Update_without_other_readers_takes_source_title_or_the_name_of_most()
	{
		var outgoing = new OutgoingLanguage();
		outgoing.Update([Peer(1, "en"), Peer(2, null)], "en", "ja");
		// The only reader reads the source, and that gives the source rather than the title ja.
		Assert.Equal("en", outgoing.LobbyTarget);
		outgoing.Update([Peer(1, null)], "en", "ja");
		// No one has a read language, so the title ja is used.
		Assert.Equal("ja", outgoing.LobbyTarget);
		outgoing.Update([Peer(1, null, "pt"), Peer(2, null, "pt"), Peer(3, null, "pt"), Peer(4, null), Peer(5, null)], "en", null);
		// Three of five peers name pt, which is more than half, and with no title it wins over the
		// source.
		Assert.Equal("pt", outgoing.LobbyTarget);
		// Two of four is not more than half.
		outgoing.Update([Peer(1, null, "pt"), Peer(2, null, "pt"), Peer(3, null), Peer(4, null)], "en", null);
		Assert.Equal("en", outgoing.LobbyTarget);
	}

	[Fact]
	public void Consensus_needs_two_visible_readers_besides_the_sender_agreeing()
	{
		List<Recipient> peers = [Peer(1, "fr"), Peer(2, "fr"), Peer(3, "de"), Peer(4, null)];
		// With sender 3 left out, peers 1 and 2 both read fr, and peer 4 has no language and is
		// ignored.
		Assert.Equal("fr", OutgoingLanguage.Consensus(peers, 3, _ => true));
		// The sender is not in the list, so de from peer 3 disagrees with fr and there is no
		// consensus.
		Assert.Null(OutgoingLanguage.Consensus(peers, 9, _ => true));
		Assert.Equal("fr", OutgoingLanguage.Consensus(peers, 9, id => id != 3));
		// Sender 1 is left out and peer 3 hidden, which leaves one fr reader, too few.
		Assert.Null(OutgoingLanguage.Consensus(peers, 1, id => id != 3));
	}

	[Fact]
	public void Mention_finds_one_peer_and_refuses_ties_and_two_peers()
	{
		List<Recipient> peers = [Peer(1, "fr", name: "Samuel"), Peer(2, "de", name: "Samantha"), Peer(3, "ja", name: "Big Bob"), Peer(4, "ko", name: "Bob")];
		Assert.Equal(2ul, OutgoingLanguage.Mention("samantha come here", peers).Id);
		// "sam" scores the same for Samuel and Samantha, so the tie gives null.
		Assert.Null(OutgoingLanguage.Mention("sam come here", peers));
		Assert.Null(OutgoingLanguage.Mention("samuel and samantha", peers));
		Assert.Null(OutgoingLanguage.Mention("nobody here", peers));
		// "Bob" inside the whole name "Big Bob" is skipped.
		Assert.Equal(3ul, OutgoingLanguage.Mention("hi Big Bob!", peers).Id);
		// A tie is cleared by a later peer scoring higher.
		peers.Add(Peer(5, "es", name: "Sam"));
		// Sam matches "sam" as a whole name and outscores the two earlier tied peers.
		Assert.Equal(5ul, OutgoingLanguage.Mention("sam come here", peers).Id);
	}

	/// <summary>
	/// Finds the first run of letters, marks, digits, underscores or hyphens equal to typed and
	/// scores that match against name. Brackets are not in the set, so "[GG]" yields the run "GG".
	/// </summary>
	static int Strength(string text, string typed, string name) =>
		OutgoingLanguage.MatchName(text, Regex.Matches(text, @"[\p{L}\p{M}\p{N}_-]+").First(m => m.Value == typed), name);

	[Fact]
	public void MatchName_scores_whole_names_words_starts_and_one_edit()
	{
		// The asserts show the scores: 4 for the whole name read around the match, 3 for a word
		// equal to the name, 2 for "alex" as the start of Alexander or "smith" as one word of John
		// Smith, 1 for one edit away, and 0 otherwise.
		Assert.Equal(4, Strength("hey [GG] Ann!", "GG", "[GG] Ann"));
		Assert.Equal(3, Strength("thanks ann", "ann", "Ann"));
		Assert.Equal(2, Strength("alex go", "alex", "Alexander"));
		Assert.Equal(2, Strength("smith go", "smith", "John Smith"));
		Assert.Equal(0, Strength("al go", "al", "Alexander"));
		// Followed by a letter, the name is not whole.
		Assert.Equal(1, Strength("anne go", "anne", "Ann"));
		Assert.Equal(1, Strength("jhon go", "jhon", "John Smith"));
		// bbo against the three-letter Bob scores 0, while the four-letter jhon against John
		// scores 1.
		Assert.Equal(0, Strength("bbo go", "bbo", "Bob"));
		Assert.Equal(0, Strength("bob go", "bob", ""));
		// A name with no word characters, empty or "[]", never scores.
		Assert.Equal(0, Strength("bob go", "bob", "[]"));
	}

	[Fact]
	public void Send_falls_back_to_the_original_only_for_translations()
	{
		var sent = new List<string>();
		Func<string, bool> refuse = text => { sent.Add(text); return false; }, accept = text => { sent.Add(text); return true; };
		string longText = new('a', 501);

		// Without a translation, a 501-character line is still offered as is.
		Assert.True(SubmissionReplay.Send(longText, "hi", false, accept, o => "f:" + o));
		Assert.False(SubmissionReplay.Send("hi", "hi", false, refuse, o => "f:" + o));
		// A refused untranslated line is not retried with the filtered original.
		Assert.Equal(new[] { longText, "hi" }, sent);

		sent.Clear();
		Assert.True(SubmissionReplay.Send(longText, "hi", true, accept, o => "f:" + o));
		// A 501-character translation is never offered, and only the filtered original goes out.
		Assert.Equal(new[] { "f:hi" }, sent);
		sent.Clear();
		Assert.False(SubmissionReplay.Send("hola", "hi", true, refuse, o => "f:" + o));
		// The refused translation is followed by the filtered original, and the result is false
		// because that was refused too.
		Assert.Equal(new[] { "hola", "f:hi" }, sent);
		// The same filtered text is not sent twice.
		sent.Clear();
		Assert.False(SubmissionReplay.Send("f:hi", "hi", true, refuse, o => "f:" + o));
		Assert.Equal(new[] { "f:hi" }, sent);
	}

	sealed class Field
	{
		/// <summary>
		/// Records the current text and counts writes made through Set, so a test can tell a
		/// write-back from text left by the callback.
		/// </summary>
		internal string Text;
		internal int Sets;
		internal void Set(string text) { Text = text; Sets++; }
	}

	[Fact]
	public void Submit_shows_the_wire_form_to_the_field_and_restores_the_draft()
	{
		var replay = new SubmissionReplay();
		var field = new Field { Text = "typing" };
		var kept = new List<string>();
		string seen = null;
		replay.Submit(field, "hi", "hi [wire]", () => field.Text, field.Set,
			() => seen = replay.Read(field, field.Text) + "|" + replay.Read(new object(), "other"), kept.Add);
		// Inside the submit callback, Read gives the wire form for the field being submitted and
		// passes the text of any other object through.
		Assert.Equal("hi [wire]|other", seen);
		// After Submit returns, Active is false and Read passes text through again.
		Assert.False(replay.Active);
		Assert.Equal("hi", replay.Read(field, "hi"));
		// The draft typed before Submit is put back in the field.
		Assert.Equal("typing", field.Text);
		// The original left in the field goes to keepDraft.
		Assert.Equal(new[] { "hi" }, kept);

		// An empty draft adopts what the submission leaves, written back only if changed.
		field = new Field { Text = "" };
		replay.Submit(field, "hi", "w", () => field.Text, field.Set, () => field.Text = "left", kept.Add);
		Assert.Equal("left", field.Text);
		// Sets stays at one because the field already holds "left" when the submission ends, so it
		// is not written again.
		Assert.Equal(1, field.Sets);
		// The adopted leftover is not passed to keepDraft.
		Assert.Single(kept);

		field.Text = "";
		Assert.Throws<InvalidOperationException>(() => replay.Submit(field, "hi", "w", () => field.Text, field.Set,
			() => { field.Text = ""; throw new InvalidOperationException(); }));
		// The callback emptied the field and threw, yet the field ends with the original hi, and
		// Active is reset below.
		Assert.Equal("hi", field.Text);
		Assert.False(replay.Active);
		field.Text = "typing";
		Assert.Throws<InvalidOperationException>(() => replay.Submit(field, "hi", "w", () => field.Text, field.Set,
			() => throw new InvalidOperationException(), kept.Add));
		Assert.Equal("typing", field.Text);
		// With the draft "typing", a throwing submission still restores the draft and passes the
		// original left in the field to keepDraft.
		Assert.Equal(new[] { "hi", "hi" }, kept);
	}
}
