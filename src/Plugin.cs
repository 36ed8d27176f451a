/*
 * Translates lobby chat in both directions with a locally run model, by patching the game's chat
 * UI with Harmony. When Enter is pressed, OnSubmit can cancel the game's send and queue a
 * PendingSend with a deadline. Update drains that queue in order and calls Deliver, which replays
 * the submission through SubmissionReplay so that the transpiled send path (SendPatch) sends the
 * text with its translation. Received rows go through OnRow, which queues a PendingRow; Update
 * writes the translation back only if the row text is still unchanged. Setting changes only raise
 * flags in SettingsChanged, and ApplyChangedSettings applies them on the next Update, which may
 * restart the LocalModel and Translator pair. A pause-menu section lists downloaded model files
 * and deletes them after two presses, once any engine shutdown has finished.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HeathenEngineering.DEMO;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.UI;
using ModMenu.Api;
using ModMenu.Behaviours.OptionList;
using ModMenu.Behaviours.OptionList.Dummies;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Strafchat;

/// <summary>
/// The dependency attribute requires the menu plugin at version 1.2.0 or later; it supplies
/// PickerValues and the option list used for the model cache rows.
/// </summary>
[BepInPlugin(Id, "STRAFCHAT", "1.1.0")]
[BepInDependency("kestrel.straftat.modmenu", "1.2.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "gardevel.straftat.strafchat";
    const string Preference = "strafchat.lang";
    const string Gpu = "GPU", Cpu = "CPU";
    /// <summary>
    /// Holds "Off" followed by F1 to F12, 13 entries in all; UpdatePicker treats "Off" as no key at
    /// all.
    /// </summary>
    static readonly string[] PickerKeys = new[] { "Off" }.Concat(Enumerable.Range(1, 12)
        .Select(n => "F" + n)).ToArray();
    string modelLine, languagesLine, notice;
    float noticeSeconds = 0;
    /// <summary>
    /// A value of -1 means nothing has been sent yet; LateUpdate also passes -1 to HudText whenever
    /// the speed display is turned off.
    /// </summary>
    int lastSendMs = -1;
    bool lastSendTimedOut;
    /// <summary>
    /// Static because the Harmony patch classes read this state through PickerHasKeys.
    /// </summary>
    static bool pickerOpen;
    /// <summary>
    /// Records the frame in which the picker closed, so the Enter or Escape press that closed it is
    /// still swallowed in that same frame.
    /// </summary>
    static int pickerClosedFrame = -1;
    int pickerIndex;
    string[] pickerShown;
    string[] pickerNative;
    /// <summary>
    /// A held arrow key moves once, waits 0.3 s, then repeats every 0.04 s.
    /// </summary>
    const float RepeatDelay = .3f, RepeatEvery = .04f;
    /// <summary>
    /// float.MaxValue means no key repeat is scheduled.
    /// </summary>
    float repeatAt = float.MaxValue;

    /// <summary>
    /// Starts as every selectable language; UpdatePickers replaces it with the list for the chosen
    /// model.
    /// </summary>
    string[] languageCodes = Languages.Selectable;
    string parsedKeyName;
    KeyCode parsedKey;
    ModelChoice pickerModel;
    bool pickersReady;
    ConfigEntryBase normalizing; // set while SetQuietly writes a value, so SettingsChanged skips that change
    /// <summary>
    /// Deliver invokes this method to run the game's own send again after the translation is ready.
    /// </summary>
    static readonly MethodInfo Submit = AccessTools.Method(typeof(LobbyChatUILogic), "OnSendChatMessage");
    /// <summary>
    /// Gives the patches access to the chat UI's private input field; SendFiltered and Deliver read
    /// the typed text through it.
    /// </summary>
    internal static readonly AccessTools.FieldRef<LobbyChatUILogic, TMP_InputField> Input =
        AccessTools.FieldRefAccess<LobbyChatUILogic, TMP_InputField>("inputField");
    static readonly AccessTools.FieldRef<LobbyChatUILogic, LobbyManager> Manager =
        AccessTools.FieldRefAccess<LobbyChatUILogic, LobbyManager>("lobbyManager");
    internal static Plugin Self;
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Recent main-lobby lines, passed to the translator as context.
    /// </summary>
    readonly RecentChat conversation = new RecentChat();
    /// <summary>
    /// Works out the outgoing target language for the lobby from the recipients and the lobby
    /// title.
    /// </summary>
    readonly OutgoingLanguage routing = new OutgoingLanguage();
    readonly List<Recipient> recipients = new List<Recipient>();
    /// <summary>
    /// Languages seen in each player's messages, used when no language has been shared.
    /// </summary>
    readonly LanguageHistory observed = new LanguageHistory();
    ConfigEntry<bool> active, shareLanguage, autoDownload;
    ConfigEntry<string> myLanguage, target, pickerKey, selectedModel, processOn, translationColor;
    ConfigEntry<bool> outgoing, incoming, showSpeed, hearVoice, hearMine, voiceOnlyTranslation, hideTheirs;
    ConfigEntry<int> maxWait;
    /// <summary>
    /// SettingsChanged and WatchModelFile set these flags and ApplyChangedSettings consumes them;
    /// restartEngine and rerouteChat only take effect once settingsDirty is also set.
    /// </summary>
    volatile bool settingsDirty, restartEngine, rerouteChat;
    /// <summary>
    /// The config file's write time after the last save or reload; PollConfig compares against it.
    /// </summary>
    DateTime configStamp;
    float nextConfigCheck;

    // language values of the translations being read or written
    string Reading;
    /// <summary>
    /// Set when the outgoing target is not Auto, and then it overrides every routing choice.
    /// </summary>
    string fixedTarget;
    Harmony patches;

    // engine
    LocalModel modelRuntime;
    Translator translator;
    /// <summary>
    /// Chains the Stopped tasks of every disposed runtime; a new LocalModel and each model deletion
    /// are handed this task.
    /// </summary>
    Task engineShutdown = Task.CompletedTask;
    VoiceCaptions voice;
    /// <summary>
    /// The last voice caption state that was logged, so Listen logs only when it changes.
    /// </summary>
    string voiceState;
    bool voiceBroken;

    // lobby
    ulong lobbyId;
    /// <summary>
    /// The language code last written to this player's lobby member data, or null.
    /// </summary>
    string published;
    float nextPoll, nextTypedCheck;
    string typedTarget;
    /// <summary>
    /// The input field that inputStatus reports as shown; TrackTypedTarget prefers it over the chat
    /// UI's own field.
    /// </summary>
    TMP_InputField visibleInput;
    string startupError;

    /// <summary>
    /// Masks the user profile folder as "~" in both its backslash and forward-slash forms, so a
    /// home of C:\Users\p turns "C:/Users/p/AppData" into "~/AppData".
    /// </summary>
    static string Private(string line) =>
        string.IsNullOrEmpty(Home) ? line : line.Replace(Home, "~").Replace(Home.Replace('\\', '/'), "~");
    internal void Note(string line) => Logger.LogInfo(Private(line));
    internal void Warn(string line) => Logger.LogWarning(Private(line));

    /// <summary>
    /// The usable width is the rect width minus the left and right margins; each candidate line is
    /// measured by its preferred width with unbounded space.
    /// </summary>
    static string FitChatRow(TextMeshProUGUI body, string text)
    {
        float width = body.rectTransform.rect.width - body.margin.x - body.margin.z;
        return ChatText.ForDisplay(ChatText.FormatReceived(text, width,
                candidate => body.GetPreferredValues(candidate, float.PositiveInfinity, float.PositiveInfinity).x));
    }

    /// <summary>
    /// Runs from ReceivePatch for every chat row that is built; any exception here makes the patch
    /// restore the row's original text.
    /// </summary>
    internal void OnRow(LobbyChatMsg msg, TextMeshProUGUI body)
    {
        if (!active.Value) return;
        // Only plain chat messages and entries of the invalid type are handled; other entry types
        // are left alone.
        if (body == null || (msg.type != EChatEntryType.k_EChatEntryTypeChatMsg && msg.type != EChatEntryType.k_EChatEntryTypeInvalid)) return;
        ulong lobby = (ulong)msg.lobby, him = msg.sender.SteamId;
        // A sender with no player instance counts as muted, because IsTextUnmuted returns false
        // when it finds no match.
        if (lobby == 0 || !IsTextUnmuted(him)) return;

        // content is the row without translations attached by a sender using this mod, and
        // finishedTags holds the tags of those attached translations.
        string content = ChatText.Original(body.text, out HashSet<string> finishedTags);
        if (ChatText.IsCommand(content)) return;
        bool mine = him == SteamUser.GetSteamID().m_SteamID;
        // Hiding is applied before the translator check, so it still works while the engine is
        // stopped.
        if (!mine && hideTheirs.Value && finishedTags.Count != 0)
        {
            body.text = content;
            finishedTags.Clear();
        }
        if (translator == null) return;

        string wire = body.text;
        // Only rows that carry attached translations are reflowed to fit the row width.
        if (finishedTags.Count != 0)
        {
            string rendered = FitChatRow(body, wire);
            if (rendered != wire) body.text = rendered;
        }
        // The player's own warning rows are never translated.
        if (mine && content.StartsWith("<color=#A00>[WARNING]", StringComparison.OrdinalIgnoreCase)) return;
        // A row from the lobby that is now current moves all lobby state over to it first.
        if (lobby != lobbyId && lobby == CurrentLobby()) SwitchLobby(lobby);

        bool mainLobby = lobby == lobbyId;
        float wall = Time.realtimeSinceStartup;
        string plain = ChatText.Plain(content);
        string reading = Reading;
        // Own text is treated as practice only on an exploration map with one lobby member, and
        // only when no translation is attached.
        bool soloPractice = mine && finishedTags.Count == 0 && SteamLobby.Instance != null &&
                      SteamLobby.Instance.isInExplorationMap && SteamMatchmaking.GetNumLobbyMembers((CSteamID)lobby) == 1;

        // At most 32 rows wait for translation at once; further rows stay untranslated.
        bool translateIncoming = incoming.Value && rows.Count < 32 && ChatText.NeedsIncomingTranslation(finishedTags, reading, mine, soloPractice);
        bool observe = mainLobby && !mine;
        // The text is analyzed only when it will be translated or observed, otherwise evidence
        // keeps its default value.
        ChatText.Evidence evidence = translateIncoming || observe ? ChatText.Analyze(plain, reading) : default;

        string voted = null, named = null;
        string[] context = null;
        if (mainLobby)
        {
            // Own messages get no player language. For others, voted is the detected language when
            // certain, or a vote that matches the player's known language.
            string own = mine ? null : PlayerLanguage((CSteamID)lobby, (CSteamID)him, NameLanguage(msg.sender.Name));
            voted = evidence.Certain ? evidence.Language :
                    evidence.Vote && evidence.Language == own ? own : null;
            // Only when detection is undecided for someone else's message are hints tried, in
            // order: the player's language, what the other recipients agree on, and then the lobby
            // title's language.
            if (!mine && translateIncoming && !evidence.Mixed && evidence.Language == null && !evidence.Neutral)
            {
                context = conversation.Snapshot(wall, IsTextUnmuted);
                named = evidence.Hint(own) ?? evidence.Hint(OutgoingLanguage.Consensus(recipients, him, IsTextUnmuted)) ??
                        evidence.Hint(LobbyTitleLanguage((CSteamID)lobby));
            }
            if (observe && evidence.Vote)
                observed.Observe(him, evidence.Language, evidence.Certain ? LanguageHistory.Certain : LanguageHistory.Vote);
            // Every main-lobby row is added to the context, including the player's own rows.
            conversation.Add(him, plain, wall);
        }
        // An own message is translated only when it looks foreign to the reading language.
        if (!translateIncoming || (mine && !evidence.LooksForeignTo(reading))) return;

        Task<string> job = translator.TranslateIncoming(plain, evidence, named, reading, context);
        // A job that has already failed synchronously is dropped without queuing a row.
        if (job.IsCompleted && Completed(job) == null) return;
        // Original holds the text after reflow; Update compares against it to see whether the row
        // was rewritten in the meantime.
        rows.Add(new PendingRow { Body = body, Original = body.text, Wire = wire,
            Job = job, Language = reading, Source = voted, Sender = him });
    }

    /// <summary>
    /// Returns the quick match lobby while in quick match, otherwise the lobby manager's lobby, and
    /// 0 when neither exists.
    /// </summary>
    static ulong Lobby(LobbyChatUILogic ui)
    {
        if (ui == null) return 0;
        if (ui.inQuickMatch && ui.QuickMatchScript != null) return (ulong)ui.QuickMatchScript.Lobby;
        LobbyManager manager = Manager(ui);
        return manager != null ? (ulong)manager.Lobby : 0;
    }

    /// <summary>
    /// Prefers the quick match chat lobby, then the Steam lobby the player is in, then whatever
    /// lobby the chat UI knows.
    /// </summary>
    static ulong CurrentLobby()
    {
        LobbyChatUILogic ui = LobbyChatUILogic.Instance;
        ulong chat = Lobby(ui);
        if (ui != null && ui.inQuickMatch && chat != 0) return chat;
        SteamLobby steam = SteamLobby.Instance;
        if (steam != null && steam.inSteamLobby && steam.CurrentLobbyID != 0) return steam.CurrentLobbyID;
        return chat;
    }

    /// <summary>
    /// Member data is cleared only while still inside that lobby; otherwise only the local record
    /// of it is dropped.
    /// </summary>
    void Unpublish()
    {
        if (string.IsNullOrEmpty(published)) return;
        if (lobbyId != 0)
        {
            if (lobbyId != CurrentLobby()) return;
            SteamMatchmaking.SetLobbyMemberData((CSteamID)lobbyId, Preference, "");
        }
        published = null;
    }

    /// <summary>
    /// Queued sends are flushed before lobbyId changes; Deliver then keeps any message whose lobby
    /// is no longer current as a draft.
    /// </summary>
    void SwitchLobby(ulong id) { if (lobbyId != id) { FlushOriginals(); lobbyId = id; StopListening(); routing.Clear(); recipients.Clear(); observed.Clear(); sends.Clear(); published = null; ForgetChat(); } }
    readonly Queue<PendingSend> sends = new Queue<PendingSend>();
    readonly List<PendingRow> rows = new List<PendingRow>();
    readonly SubmissionReplay replay = new SubmissionReplay();
    readonly ChatInputStatus inputStatus = new ChatInputStatus();
    readonly Queue<string> unsent = new Queue<string>();
    readonly HashSet<string> rowErrors = new HashSet<string>();

    /// <summary>
    /// Returns false for a player who has no instance, so unknown senders count as muted.
    /// </summary>
    static bool IsTextUnmuted(ulong id)
    {
        foreach (ClientInstance player in ClientInstance.playerInstances.Values)
            if (player != null && player.PlayerSteamID == id) return !player.textMuted;
        return false;
    }

    /// <summary>
    /// Guesses from the lobby name together with the owner's persona name, and returns null when
    /// the result is not selectable for this model.
    /// </summary>
    string LobbyTitleLanguage(CSteamID lobby)
    {
        string title = SteamMatchmaking.GetLobbyData(lobby, "name");
        string owner = SteamFriends.GetFriendPersonaName(SteamMatchmaking.GetLobbyOwner(lobby));
        return Supported(ChatText.GuessLanguage(title, owner));
    }
    string Supported(string code) => languageCodes.Contains(code) ? code : null;
    /// <summary>
    /// A shared language is read only when sharing is on; otherwise, or when none is shared, the
    /// observed history is used together with the guess from the name.
    /// </summary>
    string PlayerLanguage(CSteamID lobby, CSteamID player, string named) =>
        (shareLanguage.Value ? Supported(Lang(SteamMatchmaking.GetLobbyMemberData(lobby, player, Preference))) : null)
        ?? Supported(observed.ForPlayer((ulong)player, named));
    string NameLanguage(string name) => Supported(ChatText.GuessLanguage(name, null));

    /// <summary>
    /// Rebuilds the member list without the local player each time, then lets routing pick a
    /// lobby-wide target from source and the title language.
    /// </summary>
    void RefreshRecipients(ulong id, string source)
    {
        recipients.Clear();
        CSteamID lobby = (CSteamID)id, me = SteamUser.GetSteamID();
        for (int count = SteamMatchmaking.GetNumLobbyMembers(lobby), i = 0; i < count; i++)
        {
            CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
            if (member == me) continue;
            string name = SteamFriends.GetFriendPersonaName(member);
            string named = NameLanguage(name);
            recipients.Add(new Recipient((ulong)member, name, PlayerLanguage(lobby, member, named), named));
        }
        routing.Update(recipients, source, LobbyTitleLanguage(lobby));
    }

    /// <summary>
    /// Tries, in order: the fixed target, the language of a player named in the text, the lobby
    /// target, and then Reading. The lobby is re-read on submit or when no lobby target exists yet.
    /// </summary>
    string TargetFor(string text, string source, bool submit = false)
    {
        if (fixedTarget != null) return fixedTarget;
        if (submit || routing.LobbyTarget == null) RefreshRecipients(lobbyId, source);
        Recipient mentioned = OutgoingLanguage.Mention(text, recipients);
        return Supported(mentioned != null ? mentioned.Language : null) ?? Supported(routing.LobbyTarget) ?? Reading;
    }

    /// <summary>
    /// The runtime is disposed, but its stop is only recorded in engineShutdown and is not awaited
    /// here.
    /// </summary>
    void StopEngine()
    {
        StopListening();
        translator?.Dispose();
        translator = null;
        if (modelRuntime == null) return;
        modelRuntime.Dispose();
        // If the earlier shutdown already ran to completion it is replaced; otherwise both are
        // awaited, so later waits also cover older runtimes.
        engineShutdown = engineShutdown.Status == TaskStatus.RanToCompletion ? modelRuntime.Stopped
            : Task.WhenAll(engineShutdown, modelRuntime.Stopped);
        modelRuntime = null;
    }

    /// <summary>
    /// Windows maps to "win-cpu", macOS to "macos" and every other platform to "ubuntu"; the
    /// runtime key uses the OS architecture, while the process architecture is only logged.
    /// </summary>
    void StartEngine()
    {
        string platform;
        switch (Application.platform)
        {
            case RuntimePlatform.OSXPlayer: platform = "macos"; break;
            case RuntimePlatform.WindowsPlayer: platform = "win-cpu"; break;
            default: platform = "ubuntu"; break;
        }
        Architecture game = RuntimeInformation.ProcessArchitecture, system = RuntimeInformation.OSArchitecture;
        string runtime = LocalModel.RuntimeKey(platform, system);
        NoteChange(ref modelLine, $"Model: {pickerModel.Name}, {processOn.Value}. Runtime: {runtime} (game {game}).");
        LocalModel server = new LocalModel(ModelCacheFolder, runtime, Note, pickerModel, processOn.Value == Cpu, Warn,
            PlayerPrefs.HasKey(InstalledKey(pickerModel)), hearVoice.Value, engineShutdown, autoDownload.Value);
        modelRuntime = server;
        voiceBroken = false;
        // The endpoint is read through a delegate, so the translator sees it whenever the server
        // reports it; translated text is filtered with a 2048 limit.
        translator = new Translator(() => server.Endpoint, server.Choice, server.Key, Warn,
            line => FilterSystem.FilterString(line, false, 2048), null);
        NoteChange(ref languagesLine, $"Languages: {Reading} -> {Lang(target.Value) ?? "auto"}. " +
            $"Incoming {(incoming.Value ? "on" : "off")}, outgoing {(outgoing.Value ? "on" : "off")}, timeout {maxWait.Value} ms.");
    }

    /// <summary>
    /// Logs a line only when it differs from the last one stored in that slot.
    /// </summary>
    void NoteChange(ref string last, string line)
    {
        if (line != last) Note(line);
        last = line;
    }

    string VoiceWarning()
    {
        if (!hearVoice.Value || modelRuntime == null) return null;
        if (!modelRuntime.Choice.SupportsVoice) return "Voice captions: pick a Gemma Model";
        return voiceBroken ? "Voice captions failed: turn them off and on" : null;
    }

    /// <summary>
    /// Runs every 0.12 s from Update. It gives null when no field is focused or the chat is in
    /// another lobby, so the status then falls back to the lobby target.
    /// </summary>
    void TrackTypedTarget()
    {
        LobbyChatUILogic ui = LobbyChatUILogic.Instance;
        TMP_InputField field = visibleInput != null && visibleInput.isFocused ? visibleInput : ui == null ? null : Input(ui);
        typedTarget = field == null || !field.isFocused || CurrentLobby() != lobbyId ? null
            : TargetFor(ChatText.Plain(field.text.Trim()), Reading);
    }

    /// <summary>
    /// True while a runtime exists but has no endpoint yet, or no longer has one.
    /// </summary>
    bool ModelDown => modelRuntime != null && modelRuntime.Endpoint == null;

    /// <summary>
    /// Gives null for a job that is pending, faulted or cancelled.
    /// </summary>
    static string Completed(Task<string> task) => task.Status == TaskStatus.RanToCompletion ? task.Result : null;

    /// <summary>
    /// Returning true lets the game send the typed text now; returning false skips the game's send
    /// because the message has been queued.
    /// </summary>
    internal bool OnSubmit(LobbyChatUILogic ui, TMP_InputField field)
    {
        // While a replay is active, its own resubmission passes straight through instead of being
        // queued again.
        if (translator == null || !active.Value || replay.Active || field == null) return true;
        string typed = field.text.Trim();
        if (typed.Length == 0 || ChatText.IsCommand(typed)) return true;
        ulong lobby = Lobby(ui);
        if (!outgoing.Value || lobby == 0 || lobby != CurrentLobby()) return true;
        SwitchLobby(lobby);
        string plain = ChatText.Plain(typed);
        string source = Reading;
        // With the model down, any queued messages go out untranslated first, so this one does not
        // overtake them.
        if (ModelDown)
        {
            FlushOriginals();
            return true;
        }
        string to = TargetFor(plain, source, true);
        // Text at or above the wire limit is sent as typed, because a translation could not be
        // attached to it.
        bool translate = to != source && typed.Length < ChatText.WireLimit;
        // With 12 messages already waiting, the queue is flushed untranslated and this message is
        // sent right away.
        if (sends.Count >= 12)
        {
            FlushOriginals();
            return true;
        }
        Task<string> job = translate ? translator.Translate(plain, source, to, false, null,
            conversation.Snapshot(Time.realtimeSinceStartup, IsTextUnmuted), maxWait.Value) : null;
        // An empty queue with no usable job sends immediately. Once anything is queued,
        // untranslated messages also wait, so messages keep their order.
        if (sends.Count == 0 && (job == null || (job.IsCompleted && Completed(job) == null))) return true;
        field.SetTextWithoutNotify("");
        typedTarget = null;
        sends.Enqueue(new PendingSend { Ui = ui, Lobby = lobby, Original = typed, Target = to, Job = job,
            Pressed = Time.realtimeSinceStartup, Deadline = Time.realtimeSinceStartup + maxWait.Value / 1000f });
        return false;
    }

    /// <summary>
    /// Update puts drafts back into an empty, focused chat input, one per frame.
    /// </summary>
    void KeepDraft(string text)
    {
        unsent.Enqueue(text);
        Warn("Message not sent: the chat closed or the lobby changed. It is back in the chat input.");
    }

    /// <summary>
    /// Falls back to the current chat UI when the stored one is gone or has changed lobby; if the
    /// lobby still does not match, the message becomes a draft.
    /// </summary>
    void Deliver(PendingSend pending, bool originalOnly)
    {
        LobbyChatUILogic ui = pending.Ui;
        if (ui == null || Input(ui) == null || Lobby(ui) != pending.Lobby) ui = LobbyChatUILogic.Instance;
        TMP_InputField field = ui == null ? null : Input(ui);
        if (field == null || Lobby(ui) != pending.Lobby || CurrentLobby() != pending.Lobby)
        {
            KeepDraft(pending.Original);
            return;
        }
        string text = pending.Original;
        // The reasons are checked in priority order, and a null reason means a finished
        // translation is available to attach.
        string skipped = originalOnly ? "flushing queue"
            : Time.realtimeSinceStartup >= pending.Deadline ? "deadline"
            : ModelDown ? "model unavailable"
            : pending.Job == null || Completed(pending.Job) == null ? "no translation" : null;
        if (skipped == null)
        {
            try
            {
                // Append returns the original text when the translation does not fit the wire
                // limit, and that case is reported as "chat limit".
                text = ChatText.Append(pending.Original, pending.Target, pending.Job.Result, ChatText.WireLimit);
                if (text == pending.Original) skipped = "chat limit";
            }
            catch (Exception e)
            {
                skipped = "formatting failed";
                Warn("Could not attach a translation: " + e.Message);
            }
        }
        // Flushed messages leave the speed and timeout figures on the HUD untouched.
        if (!originalOnly)
        {
            lastSendMs = (int)((Time.realtimeSinceStartup - pending.Pressed) * 1000f);
            lastSendTimedOut = skipped == "deadline";
            if (skipped != null && pending.Job != null)
                Note($"Sent without translation to {pending.Target}: {skipped}, after {lastSendMs} ms.");
        }
        try
        {
            // The replay places the full text in the field and invokes the game's send, which
            // reads it through SubmittedText; KeepDraft is the fallback when that fails.
            replay.Submit(field, pending.Original, text, () => field.text, field.SetTextWithoutNotify,
                () => Submit.Invoke(ui, null), KeepDraft);
        }
        catch (Exception e) { Warn("Could not submit a message: " + e.GetBaseException().Message); }
    }

    /// <summary>
    /// An incoming row waiting for its translation. Wire is the row text as it was received, and
    /// Source is the detected source language or null.
    /// </summary>
    sealed class PendingRow
    {
        internal TextMeshProUGUI Body;
        internal string Original;
        internal string Wire;
        internal string Language, Source;
        internal ulong Sender;
        internal Task<string> Job;
    }

    /// <summary>
    /// An outgoing message waiting in order. Job is null when no translation was requested, and
    /// Deadline is in realtimeSinceStartup seconds.
    /// </summary>
    sealed class PendingSend
    {
        internal LobbyChatUILogic Ui;
        internal string Original;
        internal ulong Lobby;
        internal string Target;
        internal Task<string> Job;
        internal float Pressed;
        internal float Deadline;
    }

    /// <summary>
    /// The prefix runs last, and it does nothing when an earlier prefix has already cancelled the
    /// original.
    /// </summary>
    [HarmonyPatch(typeof(LobbyChatUILogic), "OnSendChatMessage")]
    static class SendPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static bool Prefix(LobbyChatUILogic __instance, TMP_InputField ___inputField, bool __runOriginal)
        {
            if (!__runOriginal || Self == null) return true;
            // Any exception lets the game send the typed text unchanged.
            try { return Self.OnSubmit(__instance, ___inputField); }
            catch (Exception e) { Self.Warn("Message sent without translation (" + e.GetType().Name + "): " + e.Message); return true; }
        }
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var text = AccessTools.PropertyGetter(typeof(TMP_InputField), nameof(TMP_InputField.text));
            var visible = AccessTools.Method(typeof(SendPatch), nameof(SubmittedText));
            var send = AccessTools.Method(typeof(LobbyData), nameof(LobbyData.SendChatMessage), new[] { typeof(string) });
            var deliver = AccessTools.Method(typeof(SendPatch), nameof(SendFiltered));
            foreach (var instruction in instructions.MethodReplacer(text, visible))
            {
                if (!instruction.Calls(send)) { yield return instruction; continue; }
                instruction.opcode = OpCodes.Ldarg_0; // passes the chat UI as the last argument
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, deliver);
            }
        }
        /// <summary>
        /// Sends normally when the mod is gone, or when it is off and no replay is running.
        /// Otherwise the replay decides whether the submitted text carries a translation, and a
        /// failed send keeps the typed text as a draft.
        /// </summary>
        static bool SendFiltered(ref LobbyData lobby, string filtered, LobbyChatUILogic ui)
        {
            var mod = Self;
            if (mod == null || (!mod.replay.Active && (!mod.active.Value || !mod.outgoing.Value)))
                return lobby.SendChatMessage(filtered);
            TMP_InputField field = Input(ui);
            string typed = field.text.Trim();
            if (ChatText.IsCommand(typed)) return lobby.SendChatMessage(filtered);
            // The text counts as a translation when the replay supplies text that differs from
            // what is typed in the field.
            bool translation = mod.replay.Read(field, typed) != typed;
            bool sent = SubmissionReplay.Send(filtered, typed, translation,
                lobby.SendChatMessage, text => FilterSystem.FilterString(text, true, ChatText.WireLimit));
            if (!sent) mod.KeepDraft(typed);
            return sent;
        }
        /// <summary>
        /// Outside a replay this gives the field text unchanged, assuming Read passes the fallback
        /// value through.
        /// </summary>
        static string SubmittedText(TMP_InputField field) =>
            Self == null ? field.text : Self.replay.Read(field, field.text);
    }

    [HarmonyPatch(typeof(BasicChatMessage), nameof(BasicChatMessage.Initialize), new[] { typeof(LobbyChatMsg) })]
    static class ReceivePatch
    {
        [HarmonyPostfix]
        static void Postfix(LobbyChatMsg __0, TextMeshProUGUI ___message, bool __runOriginal)
        {
            Plugin mod = Self;
            if (!__runOriginal || mod == null) return;
            string untouched = ___message != null ? ___message.text : null;
            try { mod.OnRow(__0, ___message); }
            catch (Exception e)
            {
                if (___message != null && untouched != null) ___message.text = untouched;
                if (mod.rowErrors.Add(e.GetType().Name))
                    mod.Warn("Could not translate a chat row (" + e.GetType().Name + "): " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(LobbyChatUILogic), "ClearChat")]
    static class ClearPatch
    {
        [HarmonyPostfix]
        static void Postfix(LobbyChatUILogic __instance, bool __runOriginal)
        {
            // Only the active chat UI's clear resets the pending rows and the context.
            if (__runOriginal && Self != null && __instance == LobbyChatUILogic.Instance) Self.ForgetChat();
        }
    }

    [HarmonyPatch(typeof(LobbyChatUILogic), "OnDisable")]
    static class DisableChatPatch
    {
        [HarmonyPrefix]
        static void Prefix(LobbyChatUILogic __instance)
        {
            // Queued messages are flushed only when the first queued message belongs to the chat
            // UI that is being disabled.
            if (Self != null && Self.sends.Count > 0 && Self.sends.Peek().Ui == __instance) Self.FlushOriginals();
        }
    }

    [HarmonyPatch(typeof(TMP_InputField), "KeyPressed")]
    static class InputKeysPatch
    {
        /// <summary>
        /// While the picker holds the keys, Enter, keypad Enter, Escape and the Up to Down arrow
        /// range are blanked before the input field reacts to them.
        /// </summary>
        static void Prefix(Event evt)
        {
            if (!PickerHasKeys || evt == null || !PickerKey(evt.keyCode)) return;
            evt.keyCode = KeyCode.None;
            evt.character = '\0';
        }
    }

    [HarmonyPatch(typeof(PauseManager), "Menu")]
    static class PausePatch
    {
        /// <summary>
        /// Skips the pause menu toggle while the picker holds the keys, so Escape only closes the
        /// picker.
        /// </summary>
        static bool Prefix() => !PickerHasKeys;
    }

    [HarmonyPatch(typeof(MatchChat), "Update")]
    static class MatchChatPatch
    {
        /// <summary>
        /// Skips the match chat update in any frame where Enter or Escape is pressed while the
        /// picker holds the keys.
        /// </summary>
        static bool Prefix() => !PickerHasKeys ||
            (!Pressed(KeyCode.Return) && !Pressed(KeyCode.KeypadEnter) && !Pressed(KeyCode.Escape));
    }

    /// <summary>
    /// Drops pending row translations and the context without touching queued sends.
    /// </summary>
    void ForgetChat()
    {
        rows.Clear(); conversation.Clear(); typedTarget = null;
    }

    static bool Pressed(KeyCode key) => UnityEngine.Input.GetKeyDown(key);
    static bool Held(KeyCode key) => UnityEngine.Input.GetKey(key);

    static bool PickerKey(KeyCode key) => key is KeyCode.Return or KeyCode.Escape or >= KeyCode.UpArrow
        and <= KeyCode.DownArrow or KeyCode.KeypadEnter;
    /// <summary>
    /// True while the picker is open and throughout the frame in which it closed.
    /// </summary>
    static bool PickerHasKeys => pickerOpen || pickerClosedFrame == Time.frameCount;

    /// <summary>
    /// Closes the picker when the player leaves the lobby and parses the key again only when the
    /// setting text changes; the hotkey toggles the picker and ends the frame's handling.
    /// </summary>
    void UpdatePicker()
    {
        if (pickerOpen && lobbyId == 0) ClosePicker();
        if (parsedKeyName != pickerKey.Value)
        {
            parsedKeyName = pickerKey.Value;
            parsedKey = parsedKeyName != "Off" && Enum.TryParse(parsedKeyName, out KeyCode parsed) ? parsed : KeyCode.None;
        }
        if (parsedKey != KeyCode.None && Pressed(parsedKey))
        {
            if (pickerOpen) ClosePicker();
            else if (lobbyId != 0) OpenPicker();
            return;
        }
        if (!pickerOpen) return;
        float now = Time.unscaledTime;
        bool up = Held(KeyCode.UpArrow), down = Held(KeyCode.DownArrow);
        int step = 0;
        // A new press moves one step and schedules a repeat after 0.3 s. Holding both arrows or
        // neither cancels the repeat, and a single held arrow then steps every 0.04 s.
        if (Pressed(KeyCode.DownArrow) || Pressed(KeyCode.UpArrow)) { step = Pressed(KeyCode.UpArrow) ? -1 : 1; repeatAt = now + RepeatDelay; }
        else if (up == down) repeatAt = float.MaxValue;
        else if (now >= repeatAt) { step = up ? -1 : 1; repeatAt = now + RepeatEvery; }
        if (step != 0)
            pickerIndex = Math.Clamp(pickerIndex + step, 0, pickerShown.Length - 1);
        else if (Pressed(KeyCode.Return) || Pressed(KeyCode.KeypadEnter)) PickTarget();
        else if (Pressed(KeyCode.Escape)) ClosePicker();
    }
    void OpenPicker()
    {
        // Starts on the current target, or on Auto at index 0 when it is not found. The shown
        // names and PickerNames share the same order: Auto, then languageCodes.
        pickerIndex = Math.Max(0, Array.IndexOf(PickerNames(), target.Value));
        pickerShown = new[] { Languages.Auto }.Concat(languageCodes.Select(Languages.Name)).ToArray();
        // Auto has no native name, so its slot holds null.
        pickerNative = new string[] { null }.Concat(languageCodes.Select(Languages.Native)).ToArray();
        repeatAt = float.MaxValue;
        pickerOpen = true;
    }
    void ClosePicker()
    {
        if (!pickerOpen) return;
        pickerOpen = false;
        pickerClosedFrame = Time.frameCount;
    }
    void PickTarget()
    {
        string[] names = PickerNames();
        ClosePicker();
        // Nothing changes when the index is out of range for the current names or when the same
        // target is picked again.
        if (pickerIndex >= names.Length || target.Value == names[pickerIndex]) return;
        // Setting the value raises SettingsChanged, which marks a reroute, and the change is then
        // applied at once.
        target.Value = names[pickerIndex];
        ApplyChangedSettings();
    }

    // the Other menu writes this file directly, so settings changed there need an explicit reload
    bool SaveConfig()
    {
        try { Config.Save(); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Warn("Could not save the config file: " + e.Message); return false; }
    }
    /// <summary>
    /// Checks at most once a second and reloads only when the write time changed and the file
    /// exists; after an error it waits 10 s before the next check.
    /// </summary>
    void PollConfig()
    {
        if (Time.unscaledTime < nextConfigCheck) return;
        nextConfigCheck = Time.unscaledTime + 1;
        try
        {
            DateTime stamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            if (stamp == configStamp || !File.Exists(Config.ConfigFilePath)) return;
            Config.Reload();
            configStamp = stamp;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Warn("Could not reload the config file: " + e.Message); nextConfigCheck = Time.unscaledTime + 10; }
    }
    /// <summary>
    /// Writes made through SetQuietly are ignored here. Engine-affecting settings request a
    /// restart, and every other change still marks the settings dirty.
    /// </summary>
    void SettingsChanged(object sender, SettingChangedEventArgs args)
    {
        if (args.ChangedSetting == normalizing) return;
        if (args.ChangedSetting == selectedModel)
            PlayerPrefs.DeleteKey(InstalledKey(ModelChoice.Find(selectedModel.Value)));
        if (args.ChangedSetting == active || args.ChangedSetting == processOn || args.ChangedSetting == selectedModel ||
            args.ChangedSetting == hearVoice) restartEngine = true;
        // Turning auto download on or off restarts the engine only when it is not ready or is
        // missing the voice model.
        if (args.ChangedSetting == autoDownload &&
            (modelRuntime == null || modelRuntime.Status != LocalModel.Ready || modelRuntime.VoiceMissing))
            restartEngine = true;
        if (args.ChangedSetting == myLanguage || args.ChangedSetting == target) rerouteChat = true;
        settingsDirty = true;
    }
    /// <summary>
    /// The flags are cleared before applying, so a change raised during ApplySettings is applied
    /// again on the next frame; a restart always implies a reroute.
    /// </summary>
    void ApplyChangedSettings()
    {
        if (!settingsDirty) return;
        bool restart = restartEngine, route = rerouteChat;
        settingsDirty = restartEngine = rerouteChat = false;
        ApplySettings(restart, route || restart);
    }

    /// <summary>
    /// Each queued message is delivered untranslated, in order.
    /// </summary>
    void FlushOriginals()
    {
        while (sends.Count > 0) Deliver(sends.Dequeue(), true);
    }
    /// <summary>
    /// Rerouting flushes queued sends first and afterwards drops pending rows and the typed target,
    /// so the next Update polls the lobby and the input at once.
    /// </summary>
    void ApplySettings(bool restart, bool reroute = true)
    {
        if (reroute) FlushOriginals();
        UpdatePickers();
        // Column 0 of the color table holds the setting name and column 1 the value shown; a name
        // without a match leaves the current color.
        for (int i = 0; i < ChatText.Colors.GetLength(0); i++)
            if (ChatText.Colors[i, 0] == translationColor.Value) ChatText.Shown = ChatText.Colors[i, 1];
        string previousReading = Reading;
        // "Auto" falls back to the system UI culture, matched against this model's languages.
        Reading = Lang(myLanguage.Value) ?? Languages.LocalDefault(
            System.Globalization.CultureInfo.CurrentUICulture.Name, languageCodes);
        fixedTarget = Lang(target.Value);
        if (reroute)
        {
            rows.Clear();
            typedTarget = null;
            nextTypedCheck = nextPoll = 0;
        }
        // A new reading language invalidates the routing and the voice listener.
        if (Reading != previousReading) { routing.Clear(); StopListening(); }
        if (restart || !active.Value) StopEngine();
        if (!active.Value)
        {
            Unpublish(); observed.Clear(); conversation.Clear(); inputStatus.Clear();
            return;
        }
        ChatText.NeutralText("gg", Reading);
        // The engine is not started while one is running, or while the selected model's main file
        // is being deleted.
        if (translator != null || (deletingModel != null && !deletingModel.Voice && deletingModel.Model == pickerModel)) return;
        startupError = null;
        try { StartEngine(); }
        catch (Exception e) { startupError = "Translator crashed: restart the game"; Logger.LogError(Private("Translator failed to start: " + e)); }
    }

    string[] PickerNames() => new[] { Languages.Auto }.Concat(languageCodes.Select(Languages.Label)).ToArray();
    /// <summary>
    /// normalizing is cleared in finally, so a failing write cannot leave SettingsChanged ignoring
    /// that entry.
    /// </summary>
    void SetQuietly(ConfigEntry<string> entry, string value) { normalizing = entry; try { entry.Value = value; } finally { normalizing = null; } }
    /// <summary>
    /// Snaps the model name to a known model and rebuilds the language choices only when the model
    /// changes. Both language entries are then snapped to valid choices; the menu pickers are
    /// refreshed, but not on the first call.
    /// </summary>
    void UpdatePickers()
    {
        ModelChoice chosen = ModelChoice.Find(selectedModel.Value);
        if (selectedModel.Value != chosen.Name) SetQuietly(selectedModel, chosen.Name);
        bool changedModel = !pickersReady || pickerModel != chosen;
        string[] names = null;
        if (changedModel)
        {
            languageCodes = Languages.ForModel(chosen.LanguageSet);
            names = PickerNames();
        }
        foreach (ConfigEntry<string> entry in new[] { myLanguage, target })
        {
            if (changedModel) ((PickerValues<string>)entry.Description.AcceptableValues).Choices = names;
            string next = Languages.Selection(entry.Value, languageCodes);
            if (entry.Value != next) SetQuietly(entry, next);
        }
        if (!changedModel) return;
        pickerModel = chosen;
        SaveConfig();
        if (pickersReady) LanguagePickers.Refresh();
        pickersReady = true;
    }
    /// <summary>
    /// The stored value is rewritten as its label, and a value that maps to no language becomes
    /// Auto.
    /// </summary>
    ConfigEntry<string> BindLanguage(string key, string initial, string description)
    {
        ConfigEntry<string> entry = Config.Bind("Languages", key, initial,
            new ConfigDescription(description, new PickerValues<string>(PickerNames())));
        entry.Value = Languages.Label(Lang(entry.Value)) ?? Languages.Auto;
        return entry;
    }

    /// <summary>
    /// The reasons are checked in priority order. The listener is rebuilt when its two options
    /// change, and state changes are logged unless voice captions were never on.
    /// </summary>
    void Listen()
    {
        string blocked = !hearVoice.Value ? "off in settings"
            : voiceBroken ? "stopped after an error"
            : modelRuntime == null ? "translator not running"
            : modelRuntime.VoiceMissing ? "voice model not downloaded, Autodownload models is off"
            : !modelRuntime.VoiceEnabled ? modelRuntime.Choice.Name + " cannot hear, pick a Gemma model"
            : modelRuntime.Endpoint == null ? "waiting for the model server" : null;
        if (voice != null && (voice.HearMine != hearMine.Value || voice.OnlyTranslation != voiceOnlyTranslation.Value))
            StopListening();
        string state = blocked ?? "listening";
        if (state != voiceState && (hearVoice.Value || voiceState != null)) Note("Voice captions: " + state + ".");
        voiceState = state;
        if (blocked != null || translator == null)
        {
            StopListening();
            return;
        }
        if (voice == null)
            VoiceCaptions.Listening = voice = new VoiceCaptions(hearMine.Value, voiceOnlyTranslation.Value, observed, Note, Warn);
        voice.Update(translator, Reading);
    }

    /// <summary>
    /// Clears the static listener only if it is this plugin's own.
    /// </summary>
    void StopListening()
    {
        if (VoiceCaptions.Listening == voice) VoiceCaptions.Listening = null;
        voice?.Dispose();
        voice = null;
    }

    /// <summary>
    /// voiceBroken stays set until StartEngine clears it on the next engine start.
    /// </summary>
    internal void VoiceFailed(Exception error)
    {
        Warn("Voice captions stopped until the translator restarts (" + error.GetType().Name + "): " + error.Message);
        voiceBroken = true;
        try { StopListening(); }
        catch (Exception e) { Warn("Voice captions cleanup failed: " + e.Message); }
    }

    /// <summary>
    /// Automatic saving stays off while binding, so each normalization does not write the file;
    /// saving is enabled only if one save succeeds. Settings are applied before Self is set and the
    /// patches are installed.
    /// </summary>
    void Awake()
    {
        Config.SaveOnConfigSet = false;
        active = Config.Bind("General", "Enabled", true, "");
        myLanguage = BindLanguage("My language", "English", "Auto uses the system language.");
        target = BindLanguage("Translate my messages into", "Auto",
            "Auto picks a language from chat, voice, player names and the lobby name. A message that names a player uses that player's language. At least it tries.");
        pickerKey = Config.Bind("Languages", "Language picker key", "F3", new ConfigDescription(
            "Opens a small picker for Translate my messages into during a game. Arrows pick, Enter applies, Escape closes.",
            new AcceptableValueList<string>(PickerKeys)));
        shareLanguage = Config.Bind("Languages", "Share my language", false,
            "Tells STRAFCHAT mod users in the lobby My language, so their messages arrive already translated into it, and reads theirs the same way. Off: nothing is shared or read.");
        incoming = Config.Bind("Chat", "Translate incoming", true, "");
        outgoing = Config.Bind("Chat", "Translate outgoing", true, "");
        string[] colors = Enumerable.Range(0, ChatText.Colors.GetLength(0)).Select(i => ChatText.Colors[i, 0]).ToArray();
        translationColor = Config.Bind("Chat", "Translation color", colors[0], new ConfigDescription(
            "Color of translations and status text. Others still see gold.", new AcceptableValueList<string>(colors)));
        showSpeed = Config.Bind("Chat", "Show translation speed", false,
            "Shows how long the last message waited for translation and whether the model runs on GPU or CPU. Red means it hit the send timeout.");
        maxWait = Config.Bind("Chat", "Send timeout (ms)", 1500, new ConfigDescription(
            "How long a message can wait for translation after Enter. Then it is sent untranslated. 1000 ms = 1 second.",
            new AcceptableValueRange<int>(100, 5000)));
        hideTheirs = Config.Bind("Chat", "Hide translations sent by others", false,
            "Hides translations sent by other STRAFCHAT mod users. Translate incoming still works.");
        hearVoice = Config.Bind("Voice", "Voice captions", false,
            "Real-time voice chat captions with automatic translation. Needs a Gemma model and a 1 GB voice model download.");
        hearMine = Config.Bind("Voice", "Caption my voice", true, "Also shows captions for what you say. Just for testing.");
        voiceOnlyTranslation = Config.Bind("Voice", "Show only translation", false,
            "Hides the original words in voice captions. Speech already in My language shows as said.");
        string[] models = ModelChoice.Available.Select(m => m.Name).ToArray();
        selectedModel = Config.Bind("Engine", "Model", models[0], new ConfigDescription(
            string.Join(". ", ModelChoice.Available.Select(m => m.Name + ": " + m.Hint.ToLowerInvariant())) +
            ". Models download from Hugging Face to " + ShownCacheFolder() + ". To free space, delete a model's .gguf file there.",
            new PickerValues<string>(models)));
        processOn = Config.Bind("Engine", "Process on", Gpu, new ConfigDescription(
            "GPU falls back to CPU if it fails.", new AcceptableValueList<string>(Gpu, Cpu)));
        autoDownload = Config.Bind("Engine", "Autodownload models", true,
            "Downloads a model right away when it is picked, and the voice model when Voice captions is turned on. Off: models are never downloaded.");
        Config.SaveOnConfigSet = SaveConfig();
        // Stored after the save, so PollConfig does not reload the plugin's own write.
        configStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        Config.SettingChanged += SettingsChanged;
        ApplySettings(true, true);
        Self = this;
        patches = new Harmony(Id);
        patches.PatchAll(typeof(Plugin).Assembly);
        GameFonts.Grow();
        SceneManager.sceneLoaded += GrowFonts;
        Application.quitting += StopModelOnQuit;
    }

    /// <summary>
    /// Config reload and cache state run first, so ApplyChangedSettings sees their flags in the
    /// same frame.
    /// </summary>
    void Update()
    {
        PollConfig();
        UpdateModelCacheRows();
        WatchModelFile();
        ApplyChangedSettings();
        if (unsent.Count > 0)
        {
            LobbyChatUILogic ui = LobbyChatUILogic.Instance;
            TMP_InputField field = ui == null ? null : Input(ui);
            if (field != null && field.isFocused && field.text.Length == 0) field.text = unsent.Dequeue();
        }
        // While disabled, the picker closes and no lobby, voice or queue work runs.
        if (!active.Value)
        {
            ClosePicker();
            return;
        }
        try { Listen(); }
        catch (Exception e) { VoiceFailed(e); }
        float now = Time.realtimeSinceStartup;
        // Once a second it follows the current lobby, refreshes recipients, and publishes or
        // clears the shared language.
        if (now >= nextPoll)
        {
            nextPoll = now + 1;
            SwitchLobby(CurrentLobby());
            if (lobbyId != 0)
            {
                RefreshRecipients(lobbyId, Reading);
                if (!shareLanguage.Value) Unpublish();
                else if (Reading != published)
                {
                    SteamMatchmaking.SetLobbyMemberData((CSteamID)lobbyId, Preference, Reading);
                    published = Reading;
                }
            }
        }
        UpdatePicker();
        if (lobbyId != 0 && outgoing.Value && now >= nextTypedCheck)
        {
            nextTypedCheck = now + 0.12f;
            TrackTypedTarget();
        }
        // Stops at the first message still waiting for its job, so later messages never overtake
        // it.
        while (sends.Count > 0)
        {
            PendingSend next = sends.Peek();
            if (next.Job != null && !next.Job.IsCompleted && now < next.Deadline) break;
            sends.Dequeue();
            Deliver(next, false);
        }
        // Walks backwards so RemoveAt keeps the remaining indices valid; a destroyed row is
        // dropped without waiting.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            PendingRow row = rows[i];
            if (!row.Job.IsCompleted && row.Body != null) continue;
            rows.RemoveAt(i);
            // The translation is discarded if the row changed, incoming translation is off, the
            // reading language changed, or the sender is now muted.
            if (row.Body == null || row.Body.text != row.Original || !incoming.Value || row.Language != Reading ||
                !IsTextUnmuted(row.Sender)) continue;
            string translation = Completed(row.Job);
            if (translation != null)
                row.Body.text = FitChatRow(row.Body, ChatText.Append(row.Wire, row.Language,
                    ChatText.SourceTag(row.Source) + FilterSystem.FilterString(ChatText.Inert(translation), false, 500), 2048));
        }
    }

    void LateUpdate()
    {
        if (!active.Value) return;
        try { voice?.LateUpdate(); }
        catch (Exception e) { VoiceFailed(e); }
        // The status comes from startupError, then the model's state; when there is none or it is
        // Ready, the translator's last error is used.
        string status = startupError ?? modelRuntime?.Shown;
        if (status == null || status == LocalModel.Ready) status = translator?.LastError;
        bool noticing = noticeSeconds > 0;
        // A notice counts down only while in a lobby with no status showing.
        if (noticing && lobbyId != 0 && status == null) noticeSeconds -= Time.unscaledDeltaTime;
        string hud = LocalModel.HudText(status, showSpeed.Value ? lastSendMs : -1, modelRuntime?.Backend, lastSendTimedOut,
            noticing ? notice : modelRuntime?.Warning ?? VoiceWarning());
        float now = Time.unscaledTime;
        bool failing = status != null && status != LocalModel.Ready;
        inputStatus.Picker(pickerOpen ? pickerShown : null, pickerNative, pickerIndex);
        if (lobbyId != 0)
        {
            // Uses the same order as TargetFor, with the typed target in place of a mention, and
            // Reading when outgoing translation is off.
            string to = !outgoing.Value ? Reading : fixedTarget ?? typedTarget ?? Supported(routing.LobbyTarget) ?? Reading;
            visibleInput = inputStatus.Show(Reading, to, outgoing.Value && fixedTarget == null, sends.Count != 0, now, hud, failing);
            return;
        }
        visibleInput = null;
        // Outside a lobby, the status line is shown only when the HUD has text.
        if (hud.Length > 0) inputStatus.Show(null, null, false, false, now, hud, failing);
        else inputStatus.Clear();
    }

    void StopModelOnQuit() => modelRuntime?.Dispose();
    void GrowFonts(Scene scene, LoadSceneMode mode) => GameFonts.Grow();

    /// <summary>
    /// Queued messages are flushed before the patches are removed, so they still go through the
    /// patched send path.
    /// </summary>
    void OnDestroy()
    {
        SceneManager.sceneLoaded -= GrowFonts;
        Application.quitting -= StopModelOnQuit;
        FlushOriginals();
        inputStatus.Clear();
        Config.SettingChanged -= SettingsChanged;
        Unpublish();
        patches?.UnpatchSelf();
        StopEngine();
        Self = null;
    }

    /// <summary>
    /// Downloaded model files live in a STRAFCHAT folder under Unity's persistent data path.
    /// </summary>
    static string ModelCacheFolder => Path.Combine(Application.persistentDataPath, "STRAFCHAT");

    /// <summary>
    /// One row per deletable file: a model's main file, or its voice projector file.
    /// </summary>
    sealed class CacheFile
    {
        internal ModelChoice Model;
        internal bool Voice;
        internal string Name => Voice ? Model.Name + " voice" : Model.Name;
        internal string FileName => Voice ? Model.ProjectorFile : Model.FileName;
    }
    /// <summary>
    /// All main files come first, followed by one voice entry for each model that supports voice.
    /// </summary>
    static readonly CacheFile[] CacheFiles = ModelChoice.Available
        .Select(model => new CacheFile { Model = model })
        .Concat(ModelChoice.Available.Where(model => model.SupportsVoice)
            .Select(model => new CacheFile { Model = model, Voice = true }))
        .ToArray();
    readonly List<(CacheFile, ButtonDummy)> cacheButtons
        = new List<(CacheFile, ButtonDummy)>();
    /// <summary>
    /// confirmingDelete is armed for 5 s, deletingModel is set while deleteTask runs, and
    /// deleteFailed shows for 5 s after a failure.
    /// </summary>
    CacheFile confirmingDelete, deletingModel, deleteFailed;
    Task<long> deleteTask;
    float nextCacheCheck, confirmUntil, showFailureUntil;
    bool modelRowsRegistered;

    [HarmonyPatch(typeof(PauseManager), "Awake")]
    static class PauseMenuPatch
    {
        [HarmonyPrefix]
        static void Prefix() => Self?.RegisterModelCacheRows();
    }

    /// <summary>
    /// Registers the content builder only once, even though this runs on every pause menu Awake.
    /// </summary>
    void RegisterModelCacheRows()
    {
        if (modelRowsRegistered) return;
        modelRowsRegistered = true;
        try
        {
            ModMenuCustomisation.RegisterContentBuilder(context => Self?.AddModelCacheRows(context));
        }
        catch (InvalidOperationException e)
        {
            Warn("Downloaded models menu unavailable: " + e.Message);
        }
    }

    /// <summary>
    /// Runs each time the menu builds its content; buttons that were destroyed are pruned later in
    /// RefreshCacheButtons.
    /// </summary>
    void AddModelCacheRows(OptionListContext context)
    {
        context.AppendHeader("Downloaded models");
        foreach (CacheFile file in CacheFiles)
        {
            ButtonDummy button = context.AppendButton(file.Name, "", () => RequestModelDeletion(file));
            button.OnItemHovered += () => context.SetInfoPanelContents(file.Name, "Downloaded models",
                FileLocation(file.FileName));
            cacheButtons.Add((file, button));
            RefreshCacheButton(file, button);
        }
    }

    static string FileLocation(string fileName) => "File " + fileName + " in folder " + ShownCacheFolder();
    static string ShownCacheFolder() => ModelCache.DisplayFolder(Path.GetFullPath(ModelCacheFolder), Home,
        Application.platform == RuntimePlatform.WindowsPlayer,
        Environment.GetEnvironmentVariable("STEAM_COMPAT_DATA_PATH"));

    void UpdateModelCacheRows()
    {
        // A finished deletion is logged or marked as failed, then settings are reapplied so the
        // engine can start again if the deletion had held it back.
        if (deleteTask != null && deleteTask.IsCompleted)
        {
            if (deleteTask.Status == TaskStatus.RanToCompletion)
                Note("Deleted " + deletingModel.FileName + " (" + Headroom.Size(deleteTask.Result) + ").");
            else
            {
                Warn("Could not delete " + deletingModel.FileName + ": " + deleteTask.Exception?.GetBaseException().Message);
                deleteFailed = deletingModel;
                showFailureUntil = Time.unscaledTime + 5;
            }
            deletingModel = null; deleteTask = null;
            settingsDirty = true; nextCacheCheck = 0; // refresh local and voice file state right away
        }
        // The sizes are re-read at most once a second, and only while rows exist.
        if (cacheButtons.Count == 0 || Time.unscaledTime < nextCacheCheck) return;
        nextCacheCheck = Time.unscaledTime + 1;
        RefreshCacheButtons();
    }

    void RefreshCacheButtons()
    {
        cacheButtons.RemoveAll(row => row.Item2.button == null);
        foreach ((CacheFile model, ButtonDummy button) in cacheButtons)
            RefreshCacheButton(model, button);
    }

    /// <summary>
    /// A negative size shows "Unavailable" and a size of 0 shows "0 B". Deleting, a recent failure
    /// and an armed confirmation override that text in this order.
    /// </summary>
    void RefreshCacheButton(CacheFile model, ButtonDummy button)
    {
        long size = CachedBytes(model);
        bool idle = size > 0 && deleteTask == null;
        string text = size < 0 ? "Unavailable" : size == 0 ? "0 B" : "Delete (" + Headroom.Size(size) + ")";
        if (deletingModel == model) text = "Deleting...";
        else if (deleteFailed == model && Time.unscaledTime < showFailureUntil) text = "Delete failed";
        else if (idle && confirmingDelete == model && Time.unscaledTime < confirmUntil)
            text = UsesModel(model) ? (model.Voice ? "Turn off & delete?" : "Disable & delete?") : "Confirm delete?";
        if (button.ButtonText != text) button.ButtonText = text;
        // The button is clickable only when the file exists and no deletion is running.
        button.button.interactable = idle;
    }

    /// <summary>
    /// Returns -1 when the size cannot be read.
    /// </summary>
    long CachedBytes(CacheFile file)
    {
        try { return ModelCache.Size(file.FileName, ModelCacheFolder); }
        catch (IOException) { return -1; }
        catch (UnauthorizedAccessException) { return -1; }
    }

    /// <summary>
    /// A voice file is in use when the running engine has voice enabled for that model, or voice
    /// captions are on for the selected model; a main file is in use when running, or selected
    /// while enabled.
    /// </summary>
    bool UsesModel(CacheFile file) => file.Voice
        ? (modelRuntime?.Choice == file.Model && modelRuntime.VoiceEnabled) ||
          (active.Value && hearVoice.Value && ModelChoice.Find(selectedModel.Value) == file.Model)
        : modelRuntime?.Choice == file.Model || (active.Value && ModelChoice.Find(selectedModel.Value) == file.Model);
    /// <summary>
    /// The first press arms a 5 s confirmation and a second press within it deletes. A file in use
    /// first turns off its setting and stops the engine.
    /// </summary>
    void RequestModelDeletion(CacheFile model)
    {
        if (deleteTask != null || CachedBytes(model) <= 0) return;
        if (confirmingDelete != model || Time.unscaledTime >= confirmUntil)
        {
            confirmingDelete = model; confirmUntil = Time.unscaledTime + 5;
            RefreshCacheButtons();
            return;
        }
        confirmingDelete = deleteFailed = null; deletingModel = model;
        if (UsesModel(model))
        {
            if (model.Voice) hearVoice.Value = false; else active.Value = false;
            StopEngine();
        }
        var stopped = engineShutdown; string folder = ModelCacheFolder;
        // The shutdown task and folder are captured first, so the background task waits for every
        // stopped runtime and reads no plugin fields.
        deleteTask = Task.Run(async () => { await stopped.ConfigureAwait(false); return ModelCache.Delete(model.FileName, folder); });
        RefreshCacheButtons();
    }

    /// <summary>
    /// Records the installed marker once the running model reports being installed. If the selected
    /// model's file disappears, it switches to the first model, shows a 15 s notice and restarts
    /// the engine.
    /// </summary>
    void WatchModelFile()
    {
        if (modelRuntime == null) return;
        if (modelRuntime.Installed && !PlayerPrefs.HasKey(InstalledKey(modelRuntime.Choice)))
            PlayerPrefs.SetInt(InstalledKey(modelRuntime.Choice), 1);
        if (!modelRuntime.Removed || ModelChoice.Find(selectedModel.Value) != modelRuntime.Choice) return;
        ModelChoice fallback = ModelChoice.Available[0];
        notice = "Model file deleted, switched to " + fallback.Name;
        noticeSeconds = 15;
        SetQuietly(selectedModel, fallback.Name);
        settingsDirty = restartEngine = true;
    }
    static string InstalledKey(ModelChoice model) => "STRAFCHAT.installed." + model.Id;
    static string Lang(string value) => Languages.Code(value);
}
