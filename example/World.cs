// The host's part, over the stand-ins in stubs/: BepInEx's chainloader (folders, config file, the
// plugin's component), the game's lobby, chat, menus and voice, and Unity's frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HeathenEngineering.DEMO;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.UI;
using ModMenu.Behaviours.OptionList;
using Steamworks;
using Strafchat;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

public sealed class World
{
    public const float FrameSeconds = 1f / 60f;
    public readonly CSteamID Lobby;
    public readonly Plugin Plugin;
    public readonly LobbyChatUILogic Chat;
    public readonly TMP_InputField ChatInput;
    public readonly PauseManager Pause;
    public readonly SteamLobby Steam;
    readonly Transform canvas;
    readonly Dictionary<string, ClientInstance> players = new Dictionary<string, ClientInstance>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lays out the folders under data, starts the plugin as BepInEx does, then loads the lobby the
    /// local player hosts with that title.
    /// </summary>
    public World(string data, string name, string title)
    {
        Application.persistentDataPath = Path.GetFullPath(Path.Combine(data, "persistent"));
        Paths.ConfigPath = Path.GetFullPath(Path.Combine(data, "BepInEx", "config"));
        Directory.CreateDirectory(Application.persistentDataPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        CSteamID me = SteamWorld.SignIn(name);
        Lobby = SteamWorld.CreateLobby(title);

        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        SceneManager.LoadScene("Lobby");

        canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        ((RectTransform)canvas).sizeDelta = new Vector2(Screen.width, Screen.height);
        ((RectTransform)canvas).anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        Steam = new GameObject("SteamLobby").AddComponent<SteamLobby>();
        Steam.inSteamLobby = true;
        Steam.CurrentLobbyID = Lobby.m_SteamID;
        AddPlayer(name, me);
        var chat = new GameObject("LobbyChat", typeof(RectTransform));
        chat.transform.SetParent(canvas, false);
        chat.AddComponent<LobbyManager>().Lobby = Lobby;
        Chat = chat.AddComponent<LobbyChatUILogic>();
        ChatInput = chat.GetComponentInChildren<TMP_InputField>();
        ChatInput.ActivateInputField();
        Pause = new GameObject("PauseManager").AddComponent<PauseManager>();
        new GameObject("MatchChat").AddComponent<MatchChat>();
        var voices = new GameObject("VoiceChatUI", typeof(RectTransform));
        voices.transform.SetParent(canvas, false);
        voices.AddComponent<VoiceChatUI>();
    }

    /// <summary>A player in the match: a client instance with its voice stream; the local one records too.</summary>
    void AddPlayer(string name, CSteamID id)
    {
        var root = new GameObject("Player " + name);
        root.SetActive(false);
        var player = root.AddComponent<ClientInstance>();
        player.OwnerId = players.Count;
        player.PlayerSteamID = id.m_SteamID;
        player.PlayerName = name;
        player.voiceChatSource = root.AddComponent<AudioSource>();
        root.AddComponent<VoiceStream>().outputSource = player.voiceChatSource;
        if (players.Count == 0) root.AddComponent<VoiceRecorder>();
        root.SetActive(true);
        players[name] = player;
    }

    public ClientInstance Player(string name) =>
        players.TryGetValue(name, out ClientInstance player) ? player : throw new ArgumentException("No player " + name + ".");

    /// <summary>NAME joins the lobby; with a code, NAME shares that language as lobby member data.</summary>
    public void Join(string name, string code = null)
    {
        CSteamID id = SteamWorld.Join(Lobby, name);
        AddPlayer(name, id);
        if (code != null) SteamWorld.SetMemberData(Lobby, id, "strafchat.lang", code);
    }

    public void Say(string name, string text) => SteamWorld.Say(Lobby, new CSteamID(Player(name).PlayerSteamID), text);

    public void Frame() => Frames.Step(FrameSeconds);

    public void Run(float seconds)
    {
        for (float run = 0; run < seconds; run += FrameSeconds) Frame();
    }

    /// <summary>Types the text into the chat input and presses Enter.</summary>
    public void Type(string text)
    {
        ChatInput.ActivateInputField();
        ChatInput.text = text;
        Press(KeyCode.Return);
    }

    /// <summary>A key down for one frame, also handed to the focused input field.</summary>
    public void Press(KeyCode key)
    {
        UnityEngine.Input.Press(key);
        TMP_InputField focused = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(field => field.isFocused);
        focused?.KeyPressed(new Event { keyCode = key, character = key == KeyCode.Return ? '\n' : '\0' });
        Frame();
    }

    /// <summary>The chat rows' texts, oldest first.</summary>
    public string[] Rows() => UnityEngine.Object.FindObjectsOfType<BasicChatMessage>()
        .Select(row => row.GetComponent<TextMeshProUGUI>().text).ToArray();

    public string Hud => GameObject.Find("STRAFCHAT language")?.GetComponent<TextMeshProUGUI>().text;

    /// <summary>The open mod menu, or null.</summary>
    public OptionList Menu => UnityEngine.Object.FindObjectsOfType<OptionList>().FirstOrDefault();

    /// <summary>Changes a setting the way the mod menu's Other page does: in the config file.</summary>
    public void Set(string section, string key, string value)
    {
        string path = Plugin.Config.ConfigFilePath, at = "";
        string[] lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith('[')) at = line.Trim('[', ']');
            else if (at == section && line.StartsWith(key + " =")) lines[i] = key + " = " + value;
        }
        File.WriteAllLines(path, lines);
    }

    /// <summary>Plays 16-bit mono PCM at 16 kHz as NAME's voice, in 20 ms packets, a packet a frame.</summary>
    public void Voice(string name, byte[] pcm)
    {
        VoiceStream stream = Player(name).GetComponent<VoiceStream>();
        foreach (byte[] packet in Packets(pcm))
        {
            stream.PlayVoiceData(packet);
            Frame();
        }
    }

    /// <summary>Queues 16-bit mono PCM at 16 kHz as the local microphone and lets the recorder read it.</summary>
    public void Mic(byte[] pcm)
    {
        foreach (byte[] packet in Packets(pcm)) SteamWorld.QueueMicrophone(packet);
        Frame();
    }

    static IEnumerable<byte[]> Packets(byte[] pcm)
    {
        const int size = VoiceStream.SampleRate / 50 * 2;
        for (int at = 0; at < pcm.Length; at += size) yield return pcm[at..Math.Min(pcm.Length, at + size)];
    }

    /// <summary>The game quits: Application.quitting, then the plugin's object and then the rest are destroyed.</summary>
    public void Quit()
    {
        Application.Quit();
        UnityEngine.Object.Destroy(Plugin.gameObject);
        foreach (GameObject item in Resources.FindObjectsOfTypeAll<GameObject>())
            if (item != null && item.transform.parent == null) UnityEngine.Object.Destroy(item);
    }
}
