// Stand-in for the Steamworks.NET calls this plugin and the game's stand-ins make (user, voice,
// lobbies, persona names), over an in-memory Steam world the host fills; not Steamworks.NET.
using System;
using System.Collections.Generic;
using HeathenEngineering.SteamworksIntegration;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;

        public static explicit operator ulong(CSteamID id) => id.m_SteamID;
        public static explicit operator CSteamID(ulong id) => new CSteamID(id);
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EChatEntryType
    {
        k_EChatEntryTypeInvalid = 0,
        k_EChatEntryTypeChatMsg = 1
    }

    public enum EVoiceResult
    {
        k_EVoiceResultOK = 0,
        k_EVoiceResultNotInitialized = 1,
        k_EVoiceResultNoData = 3,
        k_EVoiceResultBufferTooSmall = 4
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamWorld.LocalUser;

        /// <summary>
        /// Hands out the next packet the host queued as the local microphone. The stand-in codec
        /// does not compress, so both forms are the queued 16-bit PCM.
        /// </summary>
        public static EVoiceResult GetVoice(bool wantCompressed, byte[] buffer, uint size, out uint written)
        {
            written = 0;
            if (SteamWorld.LocalUser.m_SteamID == 0) return EVoiceResult.k_EVoiceResultNotInitialized;
            if (SteamWorld.Microphone.Count == 0) return EVoiceResult.k_EVoiceResultNoData;
            byte[] packet = SteamWorld.Microphone.Peek();
            if (packet.Length > Math.Min(size, (uint)buffer.Length)) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            SteamWorld.Microphone.Dequeue();
            Array.Copy(packet, buffer, packet.Length);
            written = (uint)packet.Length;
            return EVoiceResult.k_EVoiceResultOK;
        }

        /// <summary>
        /// Copies the packet, which the stand-in codec leaves as PCM at the rate it was recorded. A
        /// short destination gets BufferTooSmall with the size it needs in written.
        /// </summary>
        public static EVoiceResult DecompressVoice(byte[] compressed, uint size, byte[] dest, uint destSize,
            out uint written, uint desiredSampleRate)
        {
            written = size;
            if (size > Math.Min(destSize, (uint)dest.Length)) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            Array.Copy(compressed, dest, size);
            return size == 0 ? EVoiceResult.k_EVoiceResultNoData : EVoiceResult.k_EVoiceResultOK;
        }
    }

    public static class SteamMatchmaking
    {
        public static int GetNumLobbyMembers(CSteamID lobby) => SteamWorld.Find(lobby)?.Members.Count ?? 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            List<CSteamID> members = SteamWorld.Find(lobby)?.Members;
            return members != null && index >= 0 && index < members.Count ? members[index] : default;
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby) => SteamWorld.Find(lobby)?.Owner ?? default;

        public static string GetLobbyData(CSteamID lobby, string key) =>
            SteamWorld.Find(lobby)?.Data.GetValueOrDefault(key) ?? "";

        /// <summary>Sets the local user's data in a lobby it is a member of.</summary>
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) =>
            SteamWorld.SetMemberData(lobby, SteamWorld.LocalUser, key, value);

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key)
        {
            SteamWorld.Lobby room = SteamWorld.Find(lobby);
            return room != null && room.Members.Contains(member) ? room.MemberData.GetValueOrDefault((member, key)) ?? "" : "";
        }
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID user) => SteamWorld.Names.GetValueOrDefault(user) ?? "";
    }

    /// <summary>
    /// The host's side of the Steam stand-in: users with persona names, lobbies with a title, an
    /// owner, members in join order and member data, the chat, and the local microphone.
    /// </summary>
    public static class SteamWorld
    {
        internal sealed class Lobby
        {
            internal CSteamID Owner;
            internal readonly List<CSteamID> Members = new List<CSteamID>();
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            internal readonly Dictionary<(CSteamID, string), string> MemberData = new Dictionary<(CSteamID, string), string>();
        }

        // Individual accounts and lobbies have their own id ranges, as on Steam.
        private const ulong Individuals = 0x0110000100000000UL, Lobbies = 0x0186000000000000UL;
        private static ulong users, lobbies;
        private static readonly Dictionary<CSteamID, Lobby> rooms = new Dictionary<CSteamID, Lobby>();
        internal static readonly Dictionary<CSteamID, string> Names = new Dictionary<CSteamID, string>();
        internal static readonly Queue<byte[]> Microphone = new Queue<byte[]>();

        /// <summary>The signed-in user; 0 before SignIn.</summary>
        public static CSteamID LocalUser { get; private set; }

        /// <summary>A new user with that persona name becomes the local user.</summary>
        public static CSteamID SignIn(string name) => LocalUser = NewUser(name);

        private static CSteamID NewUser(string name)
        {
            var id = new CSteamID(Individuals + ++users);
            Names[id] = name;
            return id;
        }

        internal static Lobby Find(CSteamID lobby) => rooms.GetValueOrDefault(lobby);

        /// <summary>A lobby titled as given (lobby data "name"), owned by the local user, its first member.</summary>
        public static CSteamID CreateLobby(string title)
        {
            if (LocalUser.m_SteamID == 0) throw new InvalidOperationException("No user is signed in.");
            var id = new CSteamID(Lobbies + ++lobbies);
            var room = new Lobby { Owner = LocalUser };
            room.Data["name"] = title;
            room.Members.Add(LocalUser);
            rooms[id] = room;
            return id;
        }

        /// <summary>A new user with that persona name joins the lobby last. Returns the user's id.</summary>
        public static CSteamID Join(CSteamID lobby, string name)
        {
            Lobby room = Find(lobby) ?? throw new ArgumentException("No lobby " + lobby + ".", nameof(lobby));
            CSteamID user = NewUser(name);
            room.Members.Add(user);
            return user;
        }

        /// <summary>Sets a member's data; nothing for someone not in the lobby.</summary>
        public static void SetMemberData(CSteamID lobby, CSteamID member, string key, string value)
        {
            Lobby room = Find(lobby);
            if (room == null || !room.Members.Contains(member)) return;
            room.MemberData[(member, key)] = value ?? "";
        }

        /// <summary>
        /// The member sends text to the lobby chat, delivered the way the local player's messages
        /// are. False when the member is not in the lobby.
        /// </summary>
        public static bool Say(CSteamID lobby, CSteamID member, string text) => LobbyChat.Send(lobby, member, text);

        /// <summary>One packet of 16-bit PCM for the local microphone; GetVoice hands packets out in order.</summary>
        public static void QueueMicrophone(byte[] pcm) => Microphone.Enqueue(pcm ?? throw new ArgumentNullException(nameof(pcm)));

        internal static bool IsMember(CSteamID lobby, CSteamID user) => Find(lobby)?.Members.Contains(user) == true;
    }
}
