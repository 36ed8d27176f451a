using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using FishNet.Object;
using HarmonyLib;
using HeathenEngineering.DEMO;
using HeathenEngineering.SteamworksIntegration;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Strafchat
{
	// Captions what people say over voice chat. Each finished phrase goes to
	// the model for a transcript, which is then translated into the player's
	// language. The result is shown under that player's row in a copy of the
	// game's list of players who are talking.
	//
	// The audio is taken where it is decoded. One hook sits on the
	// DecompressVoice call in `VoiceStream.PlayVoiceData` for other players.
	// The other sits on the GetVoice call in `VoiceRecorder.Update` for the
	// local microphone. Both are found by IL, so a build where either call is
	// gone hooks nothing and the captions stay silent.
	internal sealed class VoiceCaptions : IDisposable
	{
		// The live session, while there is one.
		internal static VoiceCaptions Listening;

		// How many call sites the two hooks landed on, per transpile.
		// Reported once, so a game update that removes either hook is found
		// in the log.
		internal static int StreamHooks;
		internal static int MicHooks;

		// How long a clip may wait for the model before it is dropped.
		private const float Stale = 10f;

		// Clips kept waiting on the model. It serves one at a time.
		private const int MostWaiting = 6;

		// Transcripts the panel keeps queued per person, behind the one shown.
		private const int MostQueued = 2;

		// The height of the cloned list row above a caption.
		private const float HeaderHeight = 46f;

		private const float Gap = 2f;

		// One speaker's audio as it arrives.
		private sealed class Speaker
		{
			// The player behind it, found from the stream where there is one.
			internal ClientInstance Player;

			// `true` for the local player's own voice, off the microphone.
			internal bool Self;

			internal readonly VoiceClip Clip = new VoiceClip();
		}

		// One clip, while it is being transcribed and translated.
		private sealed class VoiceJob
		{
			// Stamped per clip, so a translation lands on the caption line
			// of the clip it came from.
			internal int Id;

			internal Speaker Speaker;

			internal byte[] Wav;

			/// <summary>
			/// When the clip was queued. It is measured against `Stale`.
			/// </summary>
			internal float At;

			internal string Text;

			internal string Language;
			internal Task<VoiceReply> Transcription;
			internal Task<string> Translation;
		}

		// One line of the caption block. `Since` is `-1` until it is first
		// shown: the clock on it starts then rather than when it was written.
		private sealed class Line
		{
			internal int Id;

			// Lengths of the transcript and the translation shown.
			internal int Said;

			internal int Translated;

			internal string Text;

			internal float Since = -1f;
		}

		// The list's own rows, read for who is in it.
		private static readonly AccessTools.FieldRef<VoiceChatUI, List<VoiceChatUIObject>> Rows =
			AccessTools.FieldRefAccess<VoiceChatUI, List<VoiceChatUIObject>>("_voiceChatUIObjects");

		// The key the local player's own clips are kept under.
		private static readonly object Mine = new object();

		// The audio taken in, per voice stream, plus the microphone under
		// `Mine`. Entries for destroyed streams are dropped in `Update`.
		private readonly Dictionary<object, Speaker> speakers = new Dictionary<object, Speaker>();

		// Clips waiting for the model, oldest first.
		private readonly List<VoiceJob> waiting = new List<VoiceJob>();

		// The one the model is working on. Others wait and go out from
		// `Update` once the translator is idle again.
		private VoiceJob current;

		// Transcripts being translated and waiting to show.
		private readonly List<VoiceJob> translating = new List<VoiceJob>();

		// Stamps a clip's identity.
		private int clips;

		// Cancels whatever is in flight when the session is torn down.
		private readonly CancellationTokenSource stop = new CancellationTokenSource();

		private readonly Action<string> log;
		private readonly Action<string> warn;
		private readonly LanguageHistory languages;
		internal readonly bool HearMine;
		internal readonly bool OnlyTranslation;

		// Every row built for someone here, by who it is for, each with its
		// caption block. Kept across frames so the text and the height of a
		// block can be reused on frames the block did not change.
		private readonly Dictionary<ClientInstance, VoiceRow> entries =
			new Dictionary<ClientInstance, VoiceRow>();

		// Rendered material for one person: the row, its header and the text
		// under it.
		private sealed class VoiceRow
		{
			internal RectTransform Root;
			internal LayoutElement Layout;
			internal CanvasGroup Header;
			internal TextMeshProUGUI Label;
			internal RectTransform Dots;
			internal Image[] Dot;
			internal string Caption = "";
			internal readonly List<Line> Lines = new List<Line>();

			// The text's preferred height is costly to query every frame, so
			// it is kept and only re-queried when the text, the width or the
			// size changes.
			internal string MeasuredText;
			internal float MeasuredWidth, MeasuredSize, MeasuredHeight;
		}

		// The container the captions are drawn into.
		private RectTransform panel;

		// The list `panel` was built inside. The game creates and destroys
		// one with each session, so the container is rebuilt when it does.
		private VoiceChatUI panelList;

		// The text's size and the panel's width, taken from the list the
		// panel goes over. `measuredFor` is the screen width both were taken
		// at, remeasured on a change.
		private float size = 16f;
		private float width = 560f;
		private float nameLeft = 50f;
		private float measuredFor = -1f;
		/// <summary>
		/// These three are reused each frame instead of being allocated anew.
		/// </summary>
		private readonly List<ClientInstance> scratch = new List<ClientInstance>();
		private readonly HashSet<ClientInstance> busy = new HashSet<ClientInstance>();
		private readonly List<object> gone = new List<object>();

		internal VoiceCaptions(bool hearMine, bool onlyTranslation, LanguageHistory languages,
			Action<string> log, Action<string> warn)
		{
			HearMine = hearMine;
			OnlyTranslation = onlyTranslation;
			this.languages = languages;
			this.log = log;
			this.warn = warn;

			Once($"Voice captions: own voice {(hearMine ? "on" : "off")}, " +
				$"{(onlyTranslation ? "translation only" : "transcript and translation")}. " +
				$"Hooks: {StreamHooks} in VoiceStream.PlayVoiceData, {MicHooks} in VoiceRecorder.Update.");

			if (StreamHooks == 0)
			{
				Once("Voice captions cannot hear other players: VoiceStream.PlayVoiceData has no " +
					"DecompressVoice call to hook.", true);
			}

			if (hearMine && MicHooks == 0)
			{
				Once("Voice captions cannot hear your voice: VoiceRecorder.Update has no GetVoice call to hook.",
					true);
			}
		}

		// Lines already logged this run: each is said once.
		private static readonly HashSet<string> noted = new HashSet<string>();

		private void Once(string line, bool warning = false)
		{
			// Keyed on the full text, so a message that embeds a number or a path is logged once
			// per distinct value.
			if (!noted.Add(line)) return;

			if (warning) warn(line);
			else log(line);
		}

		private Speaker Get(object key)
		{
			// Creates the entry on first use, so every key has exactly one `Speaker`.
			return speakers.TryGetValue(key, out var speaker) ? speaker : speakers[key] = new Speaker();
		}

		// A packet decoded from `stream`: its samples are in `pcm`, at `rate`.
		internal void Packet(VoiceStream stream, byte[] pcm, int bytes, int rate)
		{
			if (stream == null) return;

			var speaker = Get(stream);
			// Looked up until found, then kept. A stream with no player is retried on each packet.
			if (speaker.Player == null) speaker.Player = Owner(stream);

			// A voice stream with no player behind it has no row to caption.
			if (speaker.Player == null)
			{
				Once($"Voice captions: packets on {PathOf(stream.transform)} have no player, ignored.");
				return;
			}

			// A muted output is not captioned.
			var sink = stream.outputSource;

			// Checked on every packet, so muting cuts a clip off from the packet where it takes
			// effect.
			if (sink != null && sink.mute) return;

			speaker.Clip.Add(pcm, bytes, rate, Time.realtimeSinceStartup);
		}

		// A packet from the microphone, decoded to PCM.
		internal void Mic(byte[] pcm, int bytes, int rate)
		{
			if (!HearMine) return;
			var speaker = Get(Mine);

			speaker.Self = true;
			if (speaker.Player == null) speaker.Player = ClientInstance.Instance;
			speaker.Clip.Add(pcm, bytes, rate, Time.realtimeSinceStartup);
		}

		// A transform's chain of parents, root first.
		private static string PathOf(Transform item)
		{
			var path = item.name;

			for (var up = item.parent; up != null; up = up.parent)
			{
				path = $"{up.name}/{path}";
			}

			return path;
		}

		// Who a voice stream's packets are from.
		private static ClientInstance Owner(VoiceStream stream)
		{
			var player = stream.GetComponentInParent<ClientInstance>();

			if (player != null) return player;

			var spawned = stream.GetComponentInParent<NetworkObject>();

			// A negative owner id has no client to match.
			if (spawned == null || spawned.OwnerId < 0) return null;

			foreach (var instance in ClientInstance.playerInstances.Values)
			{
				if (instance != null && instance.OwnerId == spawned.OwnerId) return instance;
			}

			return null;
		}

		// Frame driver.
		internal void Update(Translator translator, string myLanguage)
		{
			var now = Time.realtimeSinceStartup;

			// Takes in whatever finished speaking since last frame, and lets
			// go of streams that were destroyed.
			gone.Clear();

			foreach (var pair in speakers)
			{
				var speaker = pair.Value;

				// UnityEngine.Object's operator== answers whether the native
				// object is gone.
				if (pair.Key is UnityEngine.Object destroyed && destroyed == null)
				{
					gone.Add(pair.Key);
					continue;
				}

				var clip = speaker.Clip.Take(now);

				if (speaker.Clip.Ended == null) continue;

				// The speaker went quiet: the clip goes to the model, and the
				// next words start a new one.
				if (clip != null)
				{
					waiting.Add(new VoiceJob
					{
						Id = ++clips,
						Speaker = speaker,
						Wav = VoiceClip.Wav(clip),
						At = now
					});
				}

				// Cleared here so the same ending is not queued again on the next frame.
				speaker.Clip.Ended = null;
				speaker.Clip.Packets = 0;
			}

			foreach (var key in gone)
			{
				speakers.Remove(key);
			}

			// A clip that waited too long is let go, and so is the oldest
			// when the model falls behind.
			for (var i = waiting.Count - 1; i >= 0; i--)
			{
				if (now - waiting[i].At <= Stale) continue;

				Once($"Voice captions: clips dropped after waiting over {Stale:0} s for the model.");
				waiting.RemoveAt(i);
			}

			// This runs after the age check, so only clips still young enough count toward the
			// limit, and the oldest go first.
			while (waiting.Count > MostWaiting)
			{
				Once($"Voice captions: clips dropped with more than {MostWaiting} waiting.");
				waiting.RemoveAt(0);
			}

			// The one in flight comes back.
			if (current != null && current.Transcription.IsCompleted)
			{
				// `Finish` clears `current` before the next clip is picked below, so a new
				// transcription can start on the same frame the last one came back.
				Finish(translator, myLanguage, now);
			}

			if (current == null && waiting.Count > 0 && translator != null && translator.Idle)
			{
				current = waiting[0];
				waiting.RemoveAt(0);

				// Muted after being queued: nothing is sent for it.
				if (Muted(current.Speaker))
				{
					current = null;
				}
				else
				{
					// Sent with the session's token, so `Dispose` cancels a request still in
					// flight.
					current.Transcription = translator.Transcribe(current.Wav, stop.Token);
				}
			}

			// Translations that came back, shown under the line they belong
			// to.
			for (var i = translating.Count - 1; i >= 0; i--)
			{
				var job = translating[i];

				if (!job.Translation.IsCompleted) continue;
				translating.RemoveAt(i);

				if (Muted(job.Speaker)) continue;

				// A faulted or cancelled translation counts as no answer. With translations only,
				// the transcript is then shown in its place.
				var answer = job.Translation.Status == TaskStatus.RanToCompletion ? job.Translation.Result : null;

				// Dropped when the answer reads back the line it translates,
				// or is not in the language that was asked for.
				if (answer != null && TranslationCheck.Untranslated(job.Text, answer, job.Language, myLanguage))
				{
					answer = null;
				}

				else if (answer != null)
				{
					answer = FilterSystem.FilterString(ChatText.Inert(answer), false, 500);
				}

				if (answer != null)
				{
					Show(job, OnlyTranslation ? null : job.Text, answer, now);
				}
				else if (OnlyTranslation)
				{
					Show(job, job.Text, null, now);
				}
			}

			DrawList(now);
		}

		// The players whose caption block gets a busy indicator: someone
		// still being heard or worked on.
		private void GatherBusy()
		{
			busy.Clear();

			foreach (var speaker in speakers.Values)
			{
				if (speaker.Clip.HasSpeech && speaker.Player != null) busy.Add(speaker.Player);
			}

			if (current?.Speaker.Player != null) busy.Add(current.Speaker.Player);

			foreach (var job in waiting)
			{
				if (job.Speaker.Player != null) busy.Add(job.Speaker.Player);
			}

			// Only with the captions showing translations alone: otherwise
			// the transcript is already up while the translation is made.
			if (OnlyTranslation)
			{
				foreach (var job in translating)
				{
					if (job.Speaker.Player != null) busy.Add(job.Speaker.Player);
				}
			}
		}

		private static bool Muted(Speaker speaker)
		{
			// The local player's own voice is never treated as muted.
			return !speaker.Self && speaker.Player != null && speaker.Player.voiceChatSource != null &&
				speaker.Player.voiceChatSource.mute;
		}

		// A finished transcription: its language is decided and remembered,
		// the transcript is filtered and shown, and the translation is sent
		// off when the language is not the one asked for.
		private void Finish(Translator translator, string myLanguage, float now)
		{
			var job = current;
			current = null;

			// Done with the audio whatever the outcome.
			job.Wav = null;

			if (Muted(job.Speaker))
			{
				return;
			}

			// A faulted or cancelled request becomes a failed reply, so the code below handles a
			// single shape.
			var reply = job.Transcription.Status == TaskStatus.RanToCompletion
				? job.Transcription.Result
				: new VoiceReply().Fail(job.Transcription.Exception?.GetBaseException() is Exception ex
					? ex.GetType().Name + ": " + ex.Message : "cancelled");

			if (reply.Text == null)
			{
				// Only a problem that means the model never answered is
				// reported here.
				if (reply.Problem != null && (reply.Problem.StartsWith("HTTP", StringComparison.Ordinal) || reply.Problem.Contains("Exception")))
				{
					Once($"Voice captions: transcription failed, {reply.Problem} " +
						$"(waited {reply.WaitMs} ms, model {reply.Ms} ms, {reply.PromptTokens} prompt tokens).", true);
				}

				return;
			}

			var said = FilterSystem.FilterString(ChatText.Inert(reply.Text), false, 500);
			job.Text = said;

			var code = VoiceClip.SpokenLanguage(reply.Language, said);

			// Text that reads as the language asked for is taken as such.
			if (TranslationCheck.ReadsAs(said, myLanguage, code)) code = myLanguage;

			job.Language = code;

			if (!OnlyTranslation)
			{
				Show(job, said, null, now);
			}

			if (translator == null) return;

			// The language each other player speaks is remembered.
			if (!job.Speaker.Self && job.Speaker.Player != null)
			{
				// Recorded before the check below, so players who already speak the local language
				// are remembered too.
				languages.Observe(job.Speaker.Player.PlayerSteamID, code);
			}

			// Already in the language that was asked for: nothing to
			// translate.
			if (code == myLanguage)
			{
				// With translations only, nothing else would show this line, so the transcript
				// stands in for it.
				if (OnlyTranslation) Show(job, said, null, now);
				return;
			}

			// The transcript goes through the same translation path as an
			// incoming chat message.
			var analysis = ChatText.Analyze(said, myLanguage);

			job.Translation = translator.TranslateIncoming(said, analysis, null, myLanguage, null);
			translating.Add(job);
		}

		// Caption text as the label draws it: rich text is on, so everything
		// in a caption is fenced off from being read as a tag.
		private static string EscapeText(string text)
		{
			// Any closing tag inside the text is removed first, or it would end the fence early
			// and the rest would be read as tags.
			return "<noparse>" + text.Replace("</noparse>", "") + "</noparse>";
		}

		// How long a line is shown when it is the last one: longer lines
		// last longer, never less than five seconds nor more than twelve.
		private static float Lasting(Line line)
		{
			// For example, 30 characters said and 30 translated last 4 + 60 / 15 = 8 s.
			return Mathf.Clamp(4f + (line.Said + line.Translated) / 15f, 5f, 12f);
		}

		// How long a line stays while there are others to show after it.
		private static float ReadTime(Line line)
		{
			// Uses the longer of the two texts: 60 characters give 1 + 60 / 20 = 4 s.
			return Mathf.Clamp(1f + Mathf.Max(line.Said, line.Translated) / 20f, 2f, 6f);
		}

		// The language a transcript was spoken in, small and faint ahead of
		// its words.
		internal static string LanguageTag(string code)
		{
			return code == null
				? ""
				: $"<size=80%><color=#FFFFFF80>[{Languages.Short(code)}]</color></size> ";
		}

		private void Show(VoiceJob job, string text, string translation, float now)
		{
			var row = RowFor(job.Speaker.Player);
			if (row == null)
			{
				return;
			}

			text = Drawable(row.Label, text);
			translation = Drawable(row.Label, translation);

			if (text == null && translation == null)
			{
				return;
			}

			var block = LanguageTag(job.Language) +
				(text == null ? "" : EscapeText(text)) +
				(translation == null ? "" : (text == null ? "" : "\n") +
					$"<color={ChatText.Shown}><i>{EscapeText(translation)}</i></color>");

			// The same clip's line is updated in place; a new clip adds a
			// line, and the oldest waiting one goes when too many are queued.
			var line = row.Lines.FirstOrDefault(l => l.Id == job.Id);

			if (line == null)
			{
				line = new Line { Id = job.Id };
				row.Lines.Add(line);

				// Index 0 is the line on screen and is kept, so the oldest queued line behind it
				// goes instead. With `MostQueued` at 2, at most three lines are held, and a fourth
				// drops the second.
				if (row.Lines.Count > MostQueued + 1) row.Lines.RemoveAt(1);
			}
			else if (line.Since >= 0 && line.Text != block)
			{
				// A line already shown whose text changed, such as when its translation arrives,
				// restarts its clock so the new text gets its full time.
				line.Since = now;
			}

			line.Text = block;
			line.Said = text?.Length ?? 0;
			line.Translated = translation?.Length ?? 0;
		}

		// `text` as it can be drawn: `null` when the label's font lacks a
		// character in it, which hides that caption.
		private string Drawable(TMP_Text label, string text)
		{
			if (text == null || label.font == null)
			{
				return text;
			}

			var missing = GameFonts.Missing(label.font, text);

			if (missing == 0) return text;

			Once($"Voice captions: no font has U+{missing:X4}, captions with it are hidden.");
			return null;
		}

		// Picks the line due in an entry's block and shows it, returning how
		// long it has left, or `0` when there is nothing left to show.
		private static float Advance(VoiceRow entry, float now)
		{
			while (entry.Lines.Count > 0)
			{
				var head = entry.Lines[0];
				if (head.Since < 0) head.Since = now;

				var spare = head.Since +
					(entry.Lines.Count > 1 ? ReadTime(head) : Lasting(head)) - now;

				if (spare > 0)
				{
					entry.Caption = head.Text;

					// While more lines wait, the full lasting time is returned instead of what is
					// left. It is never under 5 s, so `Draw` does not fade a caption that is about
					// to be replaced.
					return entry.Lines.Count > 1 ? Lasting(head) : spare;
				}

				entry.Lines.RemoveAt(0);
			}

			entry.Caption = "";

			return 0;
		}

		// How big the captions' text is, taken from the lobby chat's input
		// text and converted from its canvas's scale into the list's.
		private static float TextSize(Canvas canvas)
		{
			float listScale = canvas != null && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;

			var lobby = LobbyChatUILogic.Instance;
			var input = lobby != null ? Plugin.Input(lobby) : null;
			var lobbyCanvas = input != null ? input.GetComponentInParent<Canvas>()?.rootCanvas : null;

			if (input != null && input.textComponent != null && lobbyCanvas != null && lobbyCanvas.scaleFactor > 0)
			{
				// The lobby font size is scaled by 18/14, moved from the lobby canvas's scale into
				// the list's, and taken at 90%. A 14-point input with equal scales gives 14 × 18 /
				// 14 × 0.9 = 16.2.
				return Mathf.Clamp(
					input.textComponent.fontSize * 18f / 14f * lobbyCanvas.scaleFactor / listScale * 0.9f,
					10f,
					28f);
			}

			return 16f;
		}

		// The container the captions go in, built inside the game's voice
		// list and rebuilt when the list is a new one.
		private RectTransform ListRoot()
		{
			var list = VoiceChatUI.Instance;
			if (list == null)
			{
				return null;
			}

			if (panel != null && panelList == list)
			{
				return panel;
			}

			if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);

			// Rows built under the old panel are destroyed with it and rebuilt on demand.
			foreach (var stale in entries.Values)
			{
				if (stale.Root != null) UnityEngine.Object.Destroy(stale.Root.gameObject);
			}

			entries.Clear();
			panelList = list;
			// Forces `Measure` to run again for the new list. `nameLeft` is read first because the
			// width depends on it.
			measuredFor = -1f;

			// The name label's left edge in the list's own terms, so the
			// caption starts where the names do.
			var name = list.voiceChatUIObject != null ? list.voiceChatUIObject.playerNameText : null;

			if (name != null) nameLeft = name.rectTransform.offsetMin.x;

			Measure(list);

			var item = new GameObject("STRAFCHAT voice list", typeof(RectTransform));
			item.transform.SetParent(list.transform, false);

			var sizer = item.AddComponent<LayoutElement>();
			// Kept out of the list's own layout so the game's rows are not moved by it.
			sizer.ignoreLayout = true;

			var stack = item.AddComponent<VerticalLayoutGroup>();
			stack.childControlHeight = stack.childControlWidth = true;
			stack.childForceExpandHeight = stack.childForceExpandWidth = false;
			stack.childAlignment = TextAnchor.UpperLeft;
			stack.spacing = 5;

			item.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

			panel = (RectTransform) item.transform;
			panel.anchorMin = panel.anchorMax = new Vector2(0, 0.5f);
			panel.pivot = new Vector2(0, 1);
			panel.anchoredPosition = new Vector2(0, 23);
			panel.sizeDelta = new Vector2(width, 0);

			return panel;
		}

		// The text size and the panel's width, out of the canvas the list is
		// drawn in: 24 characters of text, capped at 22% of the screen.
		private void Measure(VoiceChatUI list)
		{
			var canvas = list.GetComponentInParent<Canvas>()?.rootCanvas;
			var screen = canvas != null ? ((RectTransform) canvas.transform).rect.width : 1920f;

			// Within a pixel of the last measure, nothing is redone.
			if (Mathf.Abs(screen - measuredFor) < 1) return;
			measuredFor = screen;

			size = TextSize(canvas);
			// At a screen width of 1920 and size 16: min(16 × 24 = 384, 1920 × 0.22 = 422.4) =
			// 384, plus a `nameLeft` of 50, gives 434.
			width = nameLeft + Mathf.Min(size * 24, screen * 0.22f);

			if (panel != null) panel.sizeDelta = new Vector2(width, panel.sizeDelta.y);
		}

		// One person's entry, made if the list is up and it has none: a clone
		// of the list's own row with the caption block under it. `null` when
		// there is nothing to build into.
		private VoiceRow RowFor(ClientInstance player)
		{
			if (player == null) return null;
			if (entries.TryGetValue(player, out var entry) && entry.Root != null) return entry;

			var list = VoiceChatUI.Instance;
			var container = ListRoot();

			if (container == null || list.voiceChatUIObject == null) return null;

			entry = new VoiceRow();

			var outer = new GameObject("STRAFCHAT voice entry", typeof(RectTransform));
			outer.transform.SetParent(container, false);

			entry.Root = (RectTransform) outer.transform;
			entry.Layout = outer.AddComponent<LayoutElement>();
			entry.Layout.preferredWidth = width;

			// The header is a clone of the list's row, with the row's own
			// component taken off so the game does not drive it.
			var header = UnityEngine.Object.Instantiate(list.voiceChatUIObject, entry.Root);
			var name = header.playerNameText;
			var copy = (RectTransform) header.transform;
			var fade = header.GetComponent<CanvasGroup>();

			entry.Header = fade != null ? fade : header.gameObject.AddComponent<CanvasGroup>();

			// `LateUpdate` sets the list's rows to alpha 0, so a clone of one can carry that 0. It
			// is put back to full here.
			if (header.canvasGroup != null && header.canvasGroup != entry.Header) header.canvasGroup.alpha = 1;

			// Removed at once instead of at the end of the frame, so the game's row script never
			// runs on the copy. The name label, the transform and the fade were read from it
			// first, because the component cannot be used after this.
			UnityEngine.Object.DestroyImmediate(header);

			copy.pivot = new Vector2(0, 1);
			copy.anchorMin = copy.anchorMax = new Vector2(0, 1);
			copy.anchoredPosition = Vector2.zero;
			copy.sizeDelta = new Vector2(width, HeaderHeight);

			if (name != null)
			{
				name.text = player.PlayerName;
			}

			copy.gameObject.SetActive(true);

			var caption = new GameObject("Caption", typeof(RectTransform));
			caption.transform.SetParent(entry.Root, false);

			var text = caption.AddComponent<TextMeshProUGUI>();

			// The caption uses the name label's font.
			if (name != null && name.font != null) text.font = name.font;

			text.fontSize = size;
			text.color = Color.white;
			text.enableWordWrapping = true;
			text.raycastTarget = false;

			text.alignment = TextAlignmentOptions.TopLeft;

			var line = text.rectTransform;
			line.pivot = new Vector2(0, 1);
			line.anchorMin = line.anchorMax = new Vector2(0, 1);
			line.anchoredPosition = new Vector2(nameLeft, -(HeaderHeight + Gap));
			line.sizeDelta = new Vector2(width - nameLeft, size);

			entry.Label = text;

			// Three dots that pulse in turn while the person is still being
			// heard or worked on.
			var dots = new GameObject("Busy", typeof(RectTransform));
			dots.transform.SetParent(entry.Root, false);

			entry.Dots = (RectTransform) dots.transform;
			entry.Dots.anchorMin = entry.Dots.anchorMax = new Vector2(0, 1);
			entry.Dots.pivot = new Vector2(0, 0.5f);
			entry.Dot = new Image[3];

			// A dot is never under 3 units. At size 16 it is 4.8.
			var dot = Mathf.Max(3, size * 0.3f);

			for (var d = 0; d < 3; d++)
			{
				var dotObject = new GameObject("Dot", typeof(RectTransform));
				dotObject.transform.SetParent(entry.Dots, false);

				var mark = dotObject.AddComponent<Image>();
				mark.raycastTarget = false;

				var placed = mark.rectTransform;
				placed.pivot = new Vector2(0, 0.5f);
				placed.anchorMin = placed.anchorMax = new Vector2(0, 1);
				placed.sizeDelta = new Vector2(dot, dot);
				placed.anchoredPosition = new Vector2(d * dot * 1.7f, 0);

				entry.Dot[d] = mark;
			}

			// Three dots spaced 1.7 dot widths apart: the last starts at 3.4 and ends at 4.4.
			entry.Dots.sizeDelta = new Vector2(dot * 4.4f, dot);

			entries[player] = entry;

			return entry;
		}

		// Fits the entries to who is in the list: rows are made for players
		// talking or being worked on, entries whose player is gone are
		// removed, and the rest are drawn.
		private void DrawList(float now)
		{
			var list = VoiceChatUI.Instance;
			if (list == null) return;

			// Measured here so a change in screen size is picked up.
			if (panel != null && panelList == list)
			{
				Measure(list);
			}

			GatherBusy();

			// The list's rows are only read, never changed.
			scratch.Clear();

			foreach (var row in Rows(list))
			{
				if (row != null && row.playerClientInstance != null) scratch.Add(row.playerClientInstance);
			}

			if (HearMine && ClientInstance.Instance != null) scratch.Add(ClientInstance.Instance);

			foreach (var key in scratch)
			{
				// Rows are only built for players talking or still being worked on. One already
				// made is reused.
				if (!entries.ContainsKey(key) && (key.IsTalking || busy.Contains(key))) RowFor(key);
			}

			// One pass over the entries: removed, or drawn.
			scratch.Clear();
			// The keys are copied first because entries are removed inside the loop. `key == null`
			// also catches a destroyed player, through UnityEngine.Object's operator.
			scratch.AddRange(entries.Keys);

			foreach (var key in scratch)
			{
				var entry = entries[key];

				if (key == null || entry.Root == null)
				{
					if (entry.Root != null) UnityEngine.Object.Destroy(entry.Root.gameObject);
					entries.Remove(key);
					continue;
				}

				Draw(entry, key.IsTalking, busy.Contains(key), now);
			}
		}

		private void Draw(VoiceRow entry, bool talking, bool busy, float now)
		{
			// The block comes off the moment its last line does.
			var remaining = Advance(entry, now);
			var reading = remaining > 0;
			var shown = talking || busy || reading;

			if (entry.Root.gameObject.activeSelf != shown) entry.Root.gameObject.SetActive(shown);
			if (!shown) return;

			entry.Layout.preferredWidth = width;
			entry.Label.fontSize = size;

			var copy = (RectTransform) entry.Header.transform;

			if (copy.sizeDelta.x != width) copy.sizeDelta = new Vector2(width, HeaderHeight);

			var withHeader = !panelList.DisableVoiceChatUI;

			// With the list turned off there is no header above the caption.
			if (entry.Header.gameObject.activeSelf != withHeader) entry.Header.gameObject.SetActive(withHeader);

			// Full while someone is speaking, faint when not.
			entry.Header.alpha = talking ? 1 : 0.35f;

			var top = withHeader ? HeaderHeight : 0;

			// Only set on a change.
			if (entry.Label.text != entry.Caption)
			{
				entry.Label.text = entry.Caption;
			}

			// The caption fades out over its last second.
			entry.Label.alpha = talking | busy ? 1 : Mathf.Clamp01(remaining);

			var dotsHeight = size * 1.25f;

			if (reading)
			{
				var wrap = width - nameLeft;
				if (entry.MeasuredText != entry.Caption || entry.MeasuredWidth != wrap ||
					entry.MeasuredSize != size)
				{
					entry.MeasuredText = entry.Caption; entry.MeasuredWidth = wrap; entry.MeasuredSize = size;
					// Measured again only when the text, the wrap width or the size changed.
					entry.MeasuredHeight = entry.Label.GetPreferredValues(entry.Caption, wrap, float.PositiveInfinity).y;
				}
			}

			var words = reading ? entry.MeasuredHeight : 0f;
			// Never shorter than one line of text, even with nothing to show.
			entry.Label.rectTransform.sizeDelta = new Vector2(width - nameLeft, Mathf.Max(words, size));
	
			entry.Label.rectTransform.anchoredPosition = new Vector2(nameLeft, -(top + Gap));

			var height = top + (reading ? Gap + words : 0);

			if (busy)
			{
				entry.Dots.anchoredPosition = new Vector2(nameLeft, -(height + Gap + dotsHeight / 2));

				for (var d = 0; d < entry.Dot.Length; d++)
				{
					// Each dot lags the one before by 0.9 radians, so they pulse in turn about
					// once a second (2π / 6 ≈ 1.05 s). Alpha stays between 0.3 and 1.
					entry.Dot[d].color = new Color(1, 1, 1, 0.3f + 0.7f * Mathf.Max(0, Mathf.Sin(now * 6 - d * 0.9f)));
				}

				height += Gap + dotsHeight;
			}

			if (entry.Dots.gameObject.activeSelf != busy) entry.Dots.gameObject.SetActive(busy);

			entry.Root.sizeDelta = new Vector2(width, height);
			entry.Layout.preferredHeight = height;
		}

		// Hides the list's own rows while the captions' copies stand in for
		// them, after everything that touched them this frame.
		internal void LateUpdate()
		{
			var list = VoiceChatUI.Instance;
			if (list == null || panel == null || panelList != list) return;

			foreach (var row in Rows(list))
			{
				// The rows are faded, not deactivated, so the game's own handling of them is left
				// as it is.
				if (row != null && row.canvasGroup != null) row.canvasGroup.alpha = 0;
			}
		}

		// End of the session: whatever is still going is cancelled and the
		// panel goes.
		public void Dispose()
		{
			// Cancels every request sent with the session's token.
			stop.Cancel();

			if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
			entries.Clear();

			speakers.Clear();
			waiting.Clear();
			translating.Clear();
		}

		// Closes the session and hands the failure to the mod.
		private static void Failed(Exception error)
		{
			// Cleared first, so both hooks stop calling into this session.
			Listening = null;
			Plugin.Self?.VoiceFailed(error);
		}

		// Hands every packet the library decodes for a voice stream to the
		// captions too, with the stream it was decoded for.
		[HarmonyPatch(typeof(VoiceStream), "PlayVoiceData")]
		private static class DecodePatch
		{
			[HarmonyTranspiler]
			private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
			{
				var decode = AccessTools.Method(typeof(HeathenEngineering.SteamworksIntegration.API.Voice.Client),
					"DecompressVoice");
				var replacement = AccessTools.Method(typeof(DecodePatch), nameof(Decompress));

				// Counted afresh on each transpile, so the number reflects the current method
				// body.
				StreamHooks = 0;

				foreach (var code in instructions)
				{
					if (!code.Calls(decode))
					{
						yield return code;
						continue;
					}

					StreamHooks++;

					// The stream goes on the stack as one more argument, and
					// the call goes to `Decompress` instead.
					code.opcode = OpCodes.Ldarg_0;
					code.operand = null;
					yield return code;
					yield return new CodeInstruction(OpCodes.Call, replacement);
				}
			}

			/// <summary>
			/// The parameters must match `DecompressVoice` in type and order, with the stream last,
			/// or the rewritten IL no longer lines up with the stack. The status is always handed
			/// back unchanged, so the game plays the voice as before.
			/// </summary>
			private static EVoiceResult Decompress(byte[] compressed, byte[] result, out uint written, uint rate,
				VoiceStream stream)
			{
				var status = HeathenEngineering.SteamworksIntegration.API.Voice.Client.DecompressVoice(
					compressed, result, out written, rate);
				var captions = Listening;

				// A failed or empty decode is handed straight back without captioning.
				if (captions == null || status != EVoiceResult.k_EVoiceResultOK || written == 0) return status;

				try
				{
					captions.Packet(stream, result, (int) written, (int) rate);
				}

				catch (Exception error)
				{
					// The exception stops here so the game's playback goes on. `Failed` clears
					// `Listening`, so later packets are no longer captioned.
					Failed(error);
				}

				return status;
			}
		}

		// Takes the local microphone's packets as the recorder reads them,
		// decoding a copy for the captions.
		[HarmonyPatch(typeof(VoiceRecorder), "Update")]
		private static class MicPatch
		{
			// Where a microphone packet is decoded to, grown when too small.
			private static byte[] decoded = new byte[32000];

			[HarmonyTranspiler]
			private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
			{
				var take = AccessTools.Method(typeof(SteamUser), nameof(SteamUser.GetVoice));
				var replacement = AccessTools.Method(typeof(MicPatch), nameof(GetVoice));

				MicHooks = 0;

				foreach (var code in instructions)
				{
					if (!code.Calls(take))
					{
						yield return code;
						continue;
					}

					MicHooks++;

					// Same arguments, same result: only the target changes.
					code.operand = replacement;
					yield return code;
				}
			}

			/// <summary>
			/// This stands in for `SteamUser.GetVoice`: the call site is only retargeted, so this
			/// signature must stay identical to it, down to the `out` parameter.
			/// </summary>
			private static EVoiceResult GetVoice(bool compressed, byte[] buffer, uint size, out uint written)
			{
				var result = SteamUser.GetVoice(compressed, buffer, size, out written);

				var captions = Listening;

				// Only compressed reads are decoded. An uncompressed read is handed back
				// untouched.
				if (captions == null || !captions.HearMine || !compressed ||
					result != EVoiceResult.k_EVoiceResultOK || written == 0) return result;

				try
				{
					// The caller's buffer is reused for the next packet, so a
					// copy of what came back is decoded.
					var packet = new byte[(int) written];
					Array.Copy(buffer, packet, written);

					// Decoded at a fixed 16000 Hz. At that rate the 32000-byte buffer holds one
					// second of 16-bit samples.
					var status = SteamUser.DecompressVoice(packet, written, decoded, (uint) decoded.Length,
						out var length, VoiceClip.Rate);

					// The library reports the size it needs in `length`, so the buffer is grown to
					// that and the decode is tried once more.
					if (status == EVoiceResult.k_EVoiceResultBufferTooSmall)
					{
						decoded = new byte[(int) length];
						status = SteamUser.DecompressVoice(packet, written, decoded, (uint) decoded.Length, out length, VoiceClip.Rate);
					}

					if (status == EVoiceResult.k_EVoiceResultOK && length > 0)
					{
						captions.Mic(decoded, (int) length, VoiceClip.Rate);
					}
				}

				catch (Exception error)
				{
					Failed(error);
				}

				return result;
			}
		}
	}
}
