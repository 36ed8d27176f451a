using System;
using System.Collections.Generic;
using System.Linq;

namespace Strafchat
{
    /// <summary>Infers a participant's live chat language by weighting evidence by reliability and recency.</summary>
    internal sealed class LanguageHistory
    {
        // Plain heard messages count for at most MostHeard points together,
        // so a single certain clue outweighs any number of them.
        internal const int Certain = 3;
        /// <summary>
        /// Also the factor by which the leading language must beat the runner-up.
        /// </summary>
        internal const int Vote = 2;
        internal const int Heard = 1;
        private const int MostHeard = 2;
        /// <summary>
        /// Only the newest eight clues per player count; the ninth pushes out the oldest.
        /// </summary>
        private const int Kept = 8;

        private readonly Dictionary<ulong, Queue<(string language, int points)>> players =
            new Dictionary<ulong, Queue<(string, int)>>();

        internal void Observe(ulong player, string language, int points = Heard)
        {
            // A null language neither adds a clue nor evicts an older one.
            if (language == null) return;
            Queue<(string, int)> clues;
            if (!players.TryGetValue(player, out clues)) players.Add(player, clues = new Queue<(string, int)>(Kept));
            if (clues.Count == Kept) clues.Dequeue();
            clues.Enqueue((language, points));
        }

        internal string ForPlayer(ulong player, string named = null)
        {
            List<(string language, int points)> speech = players.TryGetValue(player, out Queue<(string language, int points)> clues)
                ? clues.ToList() : new List<(string, int)>();
            // The named language counts as one heard clue for this call only and is never stored.
            if (named != null) speech.Add((named, Heard));

            // Heard clues add at most MostHeard per language, while stronger clues add their full
            // points. Clues below Heard add nothing. Five heard "fr" score 2, so one certain "de"
            // at 3 wins.
            List<(string language, int points)> votes = speech
                .GroupBy(clue => clue.language)
                .Select(group => (
                    group.Key,
                    group.Where(clue => clue.points > Heard).Sum(clue => clue.points)
                        + Math.Min(MostHeard, group.Count(clue => clue.points == Heard))))
                .OrderByDescending(vote => vote.Item2).ToList();
            if (votes.Count == 0) return null;
            int rivalPoints = votes.Count > 1 ? votes[1].points : 0;
            // The leader needs at least Certain points and at least twice the runner-up: 4 against
            // 2 passes, 5 against 3 gives null. Heard clues alone never reach Certain, and a tie
            // always gives null.
            return votes[0].points >= Certain && votes[0].points >= Vote * rivalPoints
                ? votes[0].language : null;
        }

        internal void Clear() { players.Clear(); }
    }

    /// <summary>Keeps just enough recently visible speech to explain another language in a group.</summary>
    internal sealed class RecentChat
    {
        private const int Kept = 3;
        private const float Life = 20f;
        private const int LongestOriginal = 96;
        private struct Line { internal ulong Sender; internal string Original; internal float At; }
        private readonly Queue<Line> lines = new Queue<Line>(Kept);

        internal void Add(ulong sender, string original, float now)
        {
            if (lines.Count == Kept) lines.Dequeue();
            lines.Enqueue(new Line { Sender = sender, Original = original, At = now });
        }

        internal string[] Snapshot(float now, Func<ulong, bool> visible)
        {
            // Age, length and visibility are checked at read time, so stale lines still hold a
            // slot until newer ones push them out. Life is in the units of now.
            return lines.Where(line => now - line.At <= Life && line.Original.Length > 0
                && line.Original.Length <= LongestOriginal && visible(line.Sender)).Select(line => line.Original).ToArray();
        }

        internal void Clear() { lines.Clear(); }
    }

    /// <summary>A room member whom outgoing text can address, with the language that member reads.</summary>
    internal sealed class Recipient
    {
        internal readonly ulong Id;
        internal readonly string Name;
        internal readonly string Language;
        internal readonly string Named;
        internal Recipient(ulong id, string name, string language, string named = null)
        {
            // A null name is stored as empty.
            Id = id; Name = name ?? ""; Language = language; Named = named;
        }
    }

    /// <summary>The language a lobby chat message should carry for the room's readers right now.</summary>
    internal sealed partial class OutgoingLanguage
    {
        private static readonly System.Text.RegularExpressions.Regex Token
            = new System.Text.RegularExpressions.Regex(@"[\p{L}\p{M}\p{N}_-]+");

        internal string LobbyTarget { get; private set; }

        /// <summary>The single language more readers follow than any other; a tie keeps the current choice,
        /// else the title, else the source.</summary>
        internal void Update(List<Recipient> peers, string source, string title)
        {
            // Readers already on the source language are left out of the count.
            List<System.Linq.IGrouping<string, Recipient>> groups = peers.Where(p => p.Language != null && p.Language != source)
                .GroupBy(p => p.Language).ToList();
            int most = groups.Count == 0 ? 0 : groups.Max(group => group.Count());
            List<string> tied = groups.Where(group => group.Count() == most).Select(group => group.Key).ToList();
            if (tied.Count == 1) LobbyTarget = tied[0];
            else if (tied.Count > 1) LobbyTarget = tied.Contains(LobbyTarget) ? LobbyTarget : tied.Contains(title) ? title : source;
            else LobbyTarget = peers.Any(p => p.Language == source) ? source : title ?? NamedByMost(peers) ?? source;
        }

        // Only when a single precise language marks more than half the room.
        private static string NamedByMost(List<Recipient> peers)
        {
            // Strictly more than half: 3 of 5 qualifies, 2 of 4 does not.
            return peers.Where(p => p.Named != null).GroupBy(p => p.Named)
                .FirstOrDefault(group => group.Count() * 2 > peers.Count)?.Key;
        }

        internal void Clear() { LobbyTarget = null; }

        /// <summary>The one language every remaining visible reader agrees on, or null.</summary>
        internal static string Consensus(List<Recipient> peers, ulong sender, Func<ulong, bool> visible)
        {
            List<string> languages = peers.Where(p => p.Id != sender && p.Language != null && visible(p.Id))
                .Select(p => p.Language).ToList();
            // A single remaining reader never makes a consensus; at least two must agree.
            return languages.Count >= 2 && languages.All(language => language == languages[0]) ? languages[0] : null;
        }

        /// <summary>The single peer whose name the text mentions, or null when none or several are.</summary>
        internal static Recipient Mention(string text, List<Recipient> peers)
        {
            Recipient chosen = null;
            int covered = 0;
            foreach (System.Text.RegularExpressions.Match token in Token.Matches(text))
            {
                // Tokens inside a name already matched at strength 3 or more are skipped, so a
                // multi-word name counts once.
                if (token.Index < covered) continue;
                Recipient best = null; int bestMatch = 0;
                foreach (Recipient peer in peers)
                {
                    int match = MatchName(text, token, peer.Name);
                    // An equal score from another peer clears best. Such a tied token returns null
                    // below unless a later peer scores higher.
                    if (match > bestMatch) { best = peer; bestMatch = match; }
                    else if (match == bestMatch) best = null;
                }
                if (bestMatch == 0) continue;
                // Null for an ambiguous token, or when tokens point at two different peers.
                if (best == null || (chosen != null && chosen.Id != best.Id)) return null;
                chosen = best;
                if (bestMatch >= 3) covered = token.Index + best.Name.Length;
            }
            return chosen;
        }
    }

    /// <summary>Applies the translated draft and restores the player's own text through one real submission.</summary>
    internal sealed class SubmissionReplay
    {
        private object activeField;
        private string wire;
        internal bool Active { get { return activeField != null; } }
        internal string Read(object field, string draft)
        {
            // Only the field being replayed reads as the wire form, and only while Submit runs.
            return field == activeField ? wire : draft;
        }

        /// <summary>Sends the wire form, falling back to the original when a translation is too long or fails to send.</summary>
        internal static bool Send(string filtered, string original, bool translated,
            Func<string, bool> send, Func<string, string> filter)
        {
            // A translation over 500 characters is never sent, but untranslated text is sent at
            // any length.
            if ((!translated || filtered.Length <= ChatText.WireLimit) && send(filtered)) return true;
            if (!translated) return false;
            string fallback = filter(original);
            // The original is retried only when its filtered form differs, so the same failed text
            // is not sent twice.
            return fallback != filtered && send(fallback);
        }

        internal void Submit(object field, string original, string formatted,
            Func<string> getDraft, Action<string> setDraft, Action submit, Action<string> keepDraft = null)
        {
            // Read before the field is overwritten; this is the draft restored afterwards.
            string semantic = getDraft();
            activeField = field;
            wire = formatted;
            try
            {
                setDraft(original);
                submit();
                // An empty prior draft adopts whatever the submission leaves. Otherwise, original
                // still in the field is handed to keepDraft.
                if (semantic.Length == 0) semantic = getDraft();
                else if (getDraft() == original && keepDraft != null) keepDraft(original);
            }
            catch
            {
                // With no prior draft, the original becomes the draft to restore, so a failed send
                // keeps the player's text.
                if (semantic.Length == 0) semantic = original;
                else if (keepDraft != null) keepDraft(original);
                throw;
            }
            finally
            {
                activeField = null;
                wire = null;
                // Always ends the replay, and writes the draft back only when it changed.
                if (getDraft() != semantic) setDraft(semantic);
            }
        }
    }
}
