// Stand-in for the game's own classes that this plugin reads and patches (players, the Steam lobby
// state, the pause menu, match chat, the chat filter, the voice list and voice playback), written
// from this plugin's and the example's calls; not the game's code. Nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HeathenEngineering.SteamworksIntegration.API;
using ModMenu.Api;
using Steamworks;
using TMPro;
using UnityEngine;

/// <summary>A player in the match. The host builds it inactive, fills it in, then activates it.</summary>
public class ClientInstance : MonoBehaviour
{
    public static readonly Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public static ClientInstance Instance;
    public int OwnerId;
    public ulong PlayerSteamID;
    public string PlayerName;
    public bool textMuted;
    public AudioSource voiceChatSource;
    internal float talkingUntil;

    /// <summary>Whether this player's voice is playing now.</summary>
    public bool IsTalking => Time.realtimeSinceStartup < talkingUntil;

    private void Awake()
    {
        playerInstances[OwnerId] = this;
        if (PlayerSteamID == SteamUser.GetSteamID().m_SteamID) Instance = this;
    }

    private void OnDestroy()
    {
        if (playerInstances.TryGetValue(OwnerId, out ClientInstance same) && ReferenceEquals(same, this)) playerInstances.Remove(OwnerId);
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// <summary>A voice packet of that many seconds starts playing now, or after the one playing.</summary>
    internal void Talk(float seconds) => talkingUntil = Math.Max(talkingUntil, Time.realtimeSinceStartup) + seconds;
}

/// <summary>The game's Steam lobby state.</summary>
public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public bool inSteamLobby;
    public ulong CurrentLobbyID;
    public bool isInExplorationMap;

    private void Awake() => Instance = this;
}

public static class FilterSystem
{
    /// <summary>The text cut to maxLength characters; this stand-in censors no words.</summary>
    public static string FilterString(string text, bool isChatMessage, int maxLength) =>
        text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength);
}

/// <summary>Escape opens and closes the pause menu, and the mod menu with it.</summary>
public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public bool paused;
    private GameObject modMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) Menu();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Menu()
    {
        paused = !paused;
        if (modMenu != null) Destroy(modMenu);
        if (paused) modMenu = ModMenuCustomisation.Open(transform);
    }
}

/// <summary>The in-match chat: Enter opens and sends, Escape closes.</summary>
public class MatchChat : MonoBehaviour
{
    public bool open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) open = !open;
        else if (Input.GetKeyDown(KeyCode.Escape)) open = false;
    }
}

/// <summary>One row of the voice list: a player's name while the player talks.</summary>
public class VoiceChatUIObject : MonoBehaviour
{
    public TextMeshProUGUI playerNameText;
    public ClientInstance playerClientInstance;
    public CanvasGroup canvasGroup;
}

/// <summary>The list of who is talking: a row, cloned from voiceChatUIObject, per talking player.</summary>
public class VoiceChatUI : MonoBehaviour
{
    public static VoiceChatUI Instance;
    public VoiceChatUIObject voiceChatUIObject;
    public bool DisableVoiceChatUI;
    private readonly List<VoiceChatUIObject> _voiceChatUIObjects = new List<VoiceChatUIObject>();

    private void Awake()
    {
        Instance = this;
        var template = new GameObject("VoiceChatUIObject", typeof(RectTransform));
        template.SetActive(false);
        template.transform.SetParent(transform, false);
        ((RectTransform)template.transform).sizeDelta = new Vector2(300f, 30f);
        voiceChatUIObject = template.AddComponent<VoiceChatUIObject>();
        voiceChatUIObject.canvasGroup = template.AddComponent<CanvasGroup>();
        var name = new GameObject("Name", typeof(RectTransform));
        name.transform.SetParent(template.transform, false);
        voiceChatUIObject.playerNameText = name.AddComponent<TextMeshProUGUI>();
        voiceChatUIObject.playerNameText.rectTransform.offsetMin = new Vector2(50f, 0f);
    }

    private void Update()
    {
        _voiceChatUIObjects.RemoveAll(row =>
        {
            if (row.playerClientInstance != null && row.playerClientInstance.IsTalking) return false;
            Destroy(row.gameObject);
            return true;
        });
        foreach (ClientInstance player in ClientInstance.playerInstances.Values)
        {
            if (!player.IsTalking || _voiceChatUIObjects.Exists(row => row.playerClientInstance == player)) continue;
            VoiceChatUIObject row = Instantiate(voiceChatUIObject, transform);
            row.playerClientInstance = player;
            row.playerNameText.text = player.PlayerName;
            row.gameObject.SetActive(!DisableVoiceChatUI);
            _voiceChatUIObjects.Add(row);
        }
    }
}

/// <summary>Plays a player's voice packets, decoded at 16 kHz.</summary>
public class VoiceStream : MonoBehaviour
{
    public const int SampleRate = 16000;
    public AudioSource outputSource;
    private readonly byte[] decoded = new byte[SampleRate * 2];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayVoiceData(byte[] data)
    {
        EVoiceResult result = Voice.Client.DecompressVoice(data, decoded, out uint written, SampleRate);
        ClientInstance player = GetComponentInParent<ClientInstance>();
        if (result == EVoiceResult.k_EVoiceResultOK && player != null) player.Talk(written / 2f / SampleRate);
    }
}

/// <summary>Reads the local microphone's packets each frame and sends them on.</summary>
public class VoiceRecorder : MonoBehaviour
{
    private readonly byte[] buffer = new byte[VoiceStream.SampleRate * 2];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        while (SteamUser.GetVoice(true, buffer, (uint)buffer.Length, out uint written) == EVoiceResult.k_EVoiceResultOK)
            ClientInstance.Instance?.Talk(written / 2f / VoiceStream.SampleRate);
    }
}
