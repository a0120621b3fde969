// Stand-in for Steamworks (interop'd Steam API): lobby member data and P2P packets between local processes, via a shared lobby folder and loopback UDP.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;
    }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public enum EP2PSend { k_EP2PSendUnreliable, k_EP2PSendReliable }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new(SteamLocalSession.SteamId);
    }

    public static class SteamMatchmaking
    {
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID user, string key) =>
            SteamLocalSession.InLobby && lobby.m_SteamID == SteamLocalSession.LobbyId
                ? SteamLocalSession.ReadMember(user.m_SteamID).GetValueOrDefault("data." + key, "")
                : "";

        public static bool SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            if (!SteamLocalSession.InLobby || lobby.m_SteamID != SteamLocalSession.LobbyId) return false;
            SteamLocalSession.s_memberData[key] = value;
            SteamLocalSession.WriteOwnFile();
            return true;
        }
    }

    public static class SteamNetworking
    {
        public static bool AcceptP2PSessionWithUser(CSteamID remote)
        {
            if (!SteamLocalSession.InLobby) return false;
            SteamLocalSession.Accept(remote.m_SteamID);
            return true;
        }

        /// <summary>
        /// sendType is ignored, so every packet goes out as one loopback UDP datagram and
        /// k_EP2PSendReliable gets no resend or ordering, unlike Steam, where reliable sends are
        /// retried and arrive in order.
        /// </summary>
        public static bool SendP2PPacket(CSteamID remote, Il2CppStructArray<byte> data, uint size, EP2PSend sendType, int channel) =>
            SteamLocalSession.Send(remote.m_SteamID, data, size, channel);

        public static bool IsP2PPacketAvailable(out uint size, int channel)
        {
            size = 0;
            if (!SteamLocalSession.InLobby) return false;
            SteamLocalSession.Drain();
            if (!SteamLocalSession.s_queues.TryGetValue(channel, out var queue) || queue.Count == 0) return false;
            size = (uint)queue.Peek().Payload.Length;
            return true;
        }

        public static bool ReadP2PPacket(Il2CppStructArray<byte> dest, uint cap, ref uint size, ref CSteamID remote, int channel)
        {
            if (!SteamLocalSession.s_queues.TryGetValue(channel, out var queue) || queue.Count == 0) return false;
            var (sender, payload) = queue.Dequeue();
            size = Math.Min((uint)payload.Length, cap);
            for (int i = 0; i < size; i++) dest[i] = payload[i];
            remote = new CSteamID(sender);
            return true;
        }
    }

    // Stand-in session (not a Steam API): members are <lobbyDir>/<steamId>.member files holding
    // "port=<n>" and "data.<key>=<value>" lines; packets are UDP datagrams on 127.0.0.1 carrying
    // sender id (8 bytes), channel (4 bytes) and the payload.
    public static class SteamLocalSession
    {
        private static Socket s_socket;
        private static string s_dir;
        internal static readonly Dictionary<string, string> s_memberData = new();
        internal static readonly Dictionary<int, Queue<(ulong Sender, byte[] Payload)>> s_queues = new();
        private static readonly Dictionary<ulong, List<(int Channel, byte[] Payload)>> s_held = new();
        private static readonly HashSet<ulong> s_accepted = new();

        public static ulong SteamId { get; private set; }

        public static ulong LobbyId { get; private set; }

        public static bool InLobby => s_socket != null;

        private static string OwnFile => Path.Combine(s_dir, SteamId + ".member");

        public static void Join(ulong steamId, ulong lobbyId, string lobbyDir)
        {
            Leave();
            SteamId = steamId;
            LobbyId = lobbyId;
            s_dir = lobbyDir;
            Directory.CreateDirectory(lobbyDir);
            s_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s_socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            WriteOwnFile();
        }

        public static void JoinFromEnvironment()
        {
            string id = Environment.GetEnvironmentVariable("STEAM_ID"), lobby = Environment.GetEnvironmentVariable("STEAM_LOBBY");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(lobby)) return;
            string dir = Environment.GetEnvironmentVariable("STEAM_LOBBY_DIR");
            Join(ulong.Parse(id), ulong.Parse(lobby), string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "steam-lobby-" + lobby) : dir);
        }

        public static void Leave()
        {
            if (s_socket == null) return;
            File.Delete(OwnFile);
            s_socket.Dispose();
            s_socket = null;
            LobbyId = 0;
            s_memberData.Clear();
            s_queues.Clear();
            s_held.Clear();
            s_accepted.Clear();
        }

        internal static IEnumerable<ulong> Members() =>
            Directory.GetFiles(s_dir, "*.member")
                .Select(file => ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var id) ? id : 0)
                .Where(id => id != 0).Order();

        internal static Dictionary<string, string> ReadMember(ulong steamId)
        {
            var values = new Dictionary<string, string>();
            string[] lines;
            try { lines = File.ReadAllLines(Path.Combine(s_dir, steamId + ".member")); }
            catch (IOException) { return values; } // not a member (or just left)
            foreach (var line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line[..eq]] = line[(eq + 1)..];
            }
            return values;
        }

        internal static void WriteOwnFile()
        {
            var port = ((IPEndPoint)s_socket.LocalEndPoint).Port;
            var temp = Path.Combine(s_dir, SteamId + ".tmp");
            File.WriteAllLines(temp, s_memberData.Select(kv => $"data.{kv.Key}={kv.Value}").Prepend("port=" + port));
            File.Move(temp, OwnFile, true);
        }

        internal static bool Send(ulong remote, Il2CppStructArray<byte> data, uint size, int channel)
        {
            if (!InLobby || !int.TryParse(ReadMember(remote).GetValueOrDefault("port"), out var port)) return false;
            var packet = new byte[12 + size];
            BinaryPrimitives.WriteUInt64LittleEndian(packet, SteamId);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), channel);
            for (int i = 0; i < size; i++) packet[12 + i] = data[i];
            s_socket.SendTo(packet, new IPEndPoint(IPAddress.Loopback, port));
            Accept(remote);
            return true;
        }

        internal static void Accept(ulong remote)
        {
            s_accepted.Add(remote);
            if (!s_held.Remove(remote, out var held)) return;
            foreach (var (channel, payload) in held) Queue(channel).Enqueue((remote, payload));
        }

        internal static void Drain()
        {
            var buffer = new byte[65536];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (s_socket != null && s_socket.Available > 0)
            {
                int n = s_socket.ReceiveFrom(buffer, ref from);
                if (n < 12) continue;
                ulong sender = BinaryPrimitives.ReadUInt64LittleEndian(buffer);
                int channel = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(8));
                var payload = buffer.AsSpan(12, n - 12).ToArray();
                if (s_accepted.Contains(sender))
                {
                    Queue(channel).Enqueue((sender, payload));
                    continue;
                }
                bool first = !s_held.ContainsKey(sender);
                if (first) s_held[sender] = new();
                s_held[sender].Add((channel, payload));
                if (first) SNet_Core_STEAM.OnP2PSessionRequest(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(sender) });
            }
        }

        private static Queue<(ulong Sender, byte[] Payload)> Queue(int channel)
        {
            if (!s_queues.TryGetValue(channel, out var queue)) s_queues[channel] = queue = new();
            return queue;
        }
    }
}
