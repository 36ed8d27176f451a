// Stand-in for the Heathen Steamworks layer this game uses (lobby and user data, the lobby chat, the
// lobby manager, voice decoding, the chat row, and the demo lobby chat UI the game builds on),
// written from this plugin's and the example's calls; not Heathen's. The chat goes through the
// in-memory Steam world of Steamworks.cs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HeathenEngineering.SteamworksIntegration.UI;
using Steamworks;
using TMPro;
using UnityEngine;

namespace HeathenEngineering.SteamworksIntegration
{
    public struct UserData
    {
        public ulong SteamId;
        public string Name => SteamFriends.GetFriendPersonaName(new CSteamID(SteamId));
    }

    /// <summary>A lobby by its Steam id.</summary>
    public struct LobbyData
    {
        public ulong SteamId;

        public static implicit operator ulong(LobbyData lobby) => lobby.SteamId;
        public static implicit operator LobbyData(CSteamID id) => new LobbyData { SteamId = id.m_SteamID };

        /// <summary>Sends as the local user; false when the local user is not in the lobby.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendChatMessage(string message) =>
            LobbyChat.Send(new CSteamID(SteamId), SteamUser.GetSteamID(), message);
    }

    public struct LobbyChatMsg
    {
        public LobbyData lobby;
        public UserData sender;
        public EChatEntryType type;
        public string Message;
    }

    /// <summary>
    /// The lobby chat: a message sent to a lobby reaches the chat of every member. Only the local
    /// member has a chat here, and it takes its messages at its next frame, as Steam's callbacks come.
    /// </summary>
    internal static class LobbyChat
    {
        static readonly List<LobbyChatMsg> inbox = new List<LobbyChatMsg>();

        internal static bool Send(CSteamID lobby, CSteamID member, string text)
        {
            if (!SteamWorld.IsMember(lobby, member)) return false;
            if (SteamWorld.IsMember(lobby, SteamWorld.LocalUser))
                inbox.Add(new LobbyChatMsg { lobby = lobby, sender = new UserData { SteamId = member.m_SteamID },
                    type = EChatEntryType.k_EChatEntryTypeChatMsg, Message = text });
            return true;
        }

        /// <summary>The messages that arrived for the lobby, in order, taken out of the inbox.</summary>
        internal static List<LobbyChatMsg> Take(ulong lobby)
        {
            List<LobbyChatMsg> taken = inbox.FindAll(msg => msg.lobby == lobby);
            inbox.RemoveAll(msg => msg.lobby == lobby);
            return taken;
        }
    }

    /// <summary>The lobby a chat belongs to; the host sets it when the player joins.</summary>
    public class LobbyManager : MonoBehaviour
    {
        public LobbyData Lobby { get; set; }
    }
}

namespace HeathenEngineering.SteamworksIntegration.API
{
    public static class Voice
    {
        public static class Client
        {
            /// <summary>Decodes one packet into result, as Steam's voice decoder does.</summary>
            public static EVoiceResult DecompressVoice(byte[] compressed, byte[] result, out uint written, uint desiredSampleRate) =>
                SteamUser.DecompressVoice(compressed, (uint)compressed.Length, result, (uint)result.Length, out written, desiredSampleRate);
        }
    }
}

namespace HeathenEngineering.SteamworksIntegration.UI
{
    /// <summary>One row of the lobby chat; it shows the message's text alone.</summary>
    public class BasicChatMessage : MonoBehaviour
    {
        private TextMeshProUGUI message;

        private void Awake() => message = gameObject.AddComponent<TextMeshProUGUI>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(LobbyChatMsg msg) => message.text = msg.Message;
    }
}

namespace HeathenEngineering.DEMO
{
    using HeathenEngineering.SteamworksIntegration;

    /// <summary>
    /// The lobby chat UI: a panel of rows and an input field whose Enter sends the text to the
    /// lobby. Add it to an object that holds the LobbyManager; it builds its panel and field.
    /// </summary>
    public class LobbyChatUILogic : MonoBehaviour
    {
        public static LobbyChatUILogic Instance;
        public bool inQuickMatch;
        public LobbyManager QuickMatchScript;
        private TMP_InputField inputField;
        private LobbyManager lobbyManager;
        private GameObject chatPanel;
        private readonly List<BasicChatMessage> messages = new List<BasicChatMessage>();

        private void Awake()
        {
            lobbyManager = GetComponent<LobbyManager>();
            chatPanel = new GameObject("Panel", typeof(RectTransform));
            chatPanel.transform.SetParent(transform, false);
            var panel = (RectTransform)chatPanel.transform;
            panel.anchoredPosition = new Vector2(360f, 420f);
            panel.sizeDelta = new Vector2(600f, 400f);
            var input = new GameObject("ChatInput", typeof(RectTransform));
            input.transform.SetParent(transform, false);
            ((RectTransform)input.transform).anchoredPosition = new Vector2(360f, 200f);
            ((RectTransform)input.transform).sizeDelta = new Vector2(600f, 40f);
            inputField = input.AddComponent<TMP_InputField>();
            inputField.textComponent = input.AddComponent<TextMeshProUGUI>();
            inputField.onSubmit.AddListener(_ => OnSendChatMessage());
        }

        private void OnEnable() => Instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Each message that arrived for this chat's lobby becomes a row.</summary>
        private void Update()
        {
            LobbyData lobby = inQuickMatch && QuickMatchScript != null ? QuickMatchScript.Lobby : lobbyManager.Lobby;
            foreach (LobbyChatMsg msg in LobbyChat.Take(lobby))
            {
                var row = new GameObject("BasicChatMessage", typeof(RectTransform));
                row.transform.SetParent(chatPanel.transform, false);
                ((RectTransform)row.transform).sizeDelta = new Vector2(600f, 30f);
                var shown = row.AddComponent<BasicChatMessage>();
                shown.Initialize(msg);
                messages.Add(shown);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSendChatMessage()
        {
            if (string.IsNullOrWhiteSpace(inputField.text)) return;
            string filtered = FilterSystem.FilterString(inputField.text, true, 500);
            LobbyData lobby = inQuickMatch ? QuickMatchScript.Lobby : lobbyManager.Lobby;
            lobby.SendChatMessage(filtered);
            inputField.text = "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearChat()
        {
            foreach (BasicChatMessage row in messages)
                if (row != null) Destroy(row.gameObject);
            messages.Clear();
        }
    }
}
