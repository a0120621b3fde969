using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Solrelix.ItemMarker.Framework;
using SNetwork;
using Steamworks;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrelix.ItemMarker.SessionMarks
{
    /// <summary>
    /// Steam transport for session marks. A peer advertises its capability in its lobby-member data
    /// under MemberKey, and datagrams travel on a P2P channel. All state is static, so every
    /// instance shares one roster, one receive buffer and one publish ledger.
    /// </summary>
    internal sealed class SteamSessionMarkLink : ISessionMarkLink
    {
        /// <summary>Steam P2P channel reserved for session marks.</summary>
        private const int Channel = 1229803074;

        /// <summary>Lobby-member key under which a peer advertises its capability.</summary>
        internal const string MemberKey = "imnb1";

        /// <summary>
        /// One buffer large enough for any datagram we accept, reused across reads.
        /// <see cref="TryReceive"/> copies the bytes before returning.
        /// </summary>
        private static Il2CppStructArray<byte> _receive;

        /// <summary>Lobby members that are not bots, with their advertised capability record.</summary>
        private static readonly List<SessionMarkPeer> Roster = new List<SessionMarkPeer>();

        /// <summary>Steam ids of capable members of <see cref="Roster"/> minus this client.</summary>
        private static readonly List<ulong> InstalledIds = new List<ulong>();

        /// <summary>The previous scan's ids, for keeping <see cref="InstalledPeers"/> and <see cref="RosterEpoch"/> stable.</summary>
        private static readonly List<ulong> PreviousInstalledIds = new List<ulong>();

        /// <summary>One datagram's worth of fixed-header bytes, filled straight from the Steam buffer.</summary>
        private static readonly byte[] MagicScratch = new byte[SessionMarkWire.MagicLengthValue];

        /// <summary>
        /// The publish/clear protocol. This class owns only its storage
        /// (the lobby id the value describes), <see cref="Withdraw"/> and <see cref="Reset"/>.
        /// </summary>
        private static readonly SessionMarkPublishLedger Published = new SessionMarkPublishLedger();

        /// <summary>
        /// Set by the first transport failure and never cleared in this class, so only that first
        /// failure is logged.
        /// </summary>
        private static bool _transportFailureLogged;
        /// <summary>
        /// Zero means no usable scope. ApplyScope sets both ids together or zeroes both, and most
        /// entry points return early on zero.
        /// </summary>
        private static ulong _lobbyId;
        private static ulong _selfId;
        private static bool _inSession;

        /// <summary>Datagrams handed to Steam.</summary>
        internal static int SentDatagrams;

        /// <summary>Datagrams this build read off the wire. Non-zero means another capable build was here.</summary>
        internal static int ReceivedDatagrams;

        /// <summary>The lobby's capability records, one per member.</summary>
        internal static IReadOnlyList<SessionMarkPeer> Peers => Roster;

        /// <summary>True while this client is in an online lobby session.</summary>
        internal static bool InSession => _inSession;

        /// <summary>Capable members excluding this client.</summary>
        internal static int InstalledPeers { get; private set; }

        /// <summary>
        /// Bumps whenever the set of capable members changes, also when a swap keeps the count equal;
        /// callers compare this alongside <see cref="InstalledPeers"/>.
        /// </summary>
        internal static int RosterEpoch { get; private set; }

        /// <summary>True when <paramref name="nonce"/> should be (re)announced by this client.</summary>
        internal static bool NeedsPublish(ulong nonce)
            => !Published.IsCurrent(_lobbyId, _selfId, nonce);

        /// <summary>
        /// Rescans the lobby roster and the installed-capability set, returning the number of
        /// members in the roster.
        /// </summary>
        internal static int RefreshRoster()
        {
            // Cleared before the scope check so no early return leaves an earlier scan in Peers.
            // ForgetRoster still clears the installed set on those returns, because its empty
            // check also looks at InstalledIds and InstalledPeers.
            Roster.Clear();
            if (_lobbyId == 0UL || _selfId == 0UL)
            {
                ForgetRoster();
                return 0;
            }

            try
            {
                var hub = SNet.SessionHub;
                var players = hub != null ? hub.PlayersInSession : null;
                if (players == null)
                {
                    ForgetRoster();
                    return 0;
                }

                // Cleared only once the player list is readable. The null-list path clears it
                // through ForgetRoster instead.
                InstalledIds.Clear();
                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    if (player == null) continue;

                    ulong lookup;
                    bool isBot;
                    try
                    {
                        lookup = player.Lookup;
                        isBot = player.IsBot;
                    }
                    catch (Exception)
                    {
                        // One unreadable entry must not empty the whole roster; the next refresh redoes it.
                        continue;
                    }

                    // Bots and zero ids never enter the roster or the installed set.
                    if (lookup == 0UL || isBot) continue;

                    // Stays null when the lookup throws. The member is still listed, and TryParse
                    // alone decides whether that null record counts as installed.
                    string member = null;
                    try
                    {
                        member = SteamMatchmaking.GetLobbyMemberData(new CSteamID(_lobbyId), new CSteamID(lookup), MemberKey);
                    }
                    catch (Exception ex)
                    {
                        ReportTransportFailure(ex);
                    }

                    // This client appears in Roster but is never added to InstalledIds, so it is
                    // never a send target.
                    Roster.Add(new SessionMarkPeer(lookup, true, member));
                    if (lookup != _selfId && SessionMarkCapability.TryParse(member, lookup, out _, out _))
                        InstalledIds.Add(lookup);
                }
            }
            catch (Exception ex)
            {
                // Clearing both lists keeps Peers and the broadcast set describing the same scan.
                ReportTransportFailure(ex);
                Roster.Clear();
                InstalledIds.Clear();
            }

            // Also runs after a failed scan, so a drop from a non-empty installed set to empty
            // bumps RosterEpoch.
            UpdateInstalledPeers();
            return Roster.Count;
        }

        /// <summary>
        /// Recomputes <see cref="InstalledPeers"/> over the freshly captured <see cref="InstalledIds"/>
        /// (a count-neutral membership swap bumps <see cref="RosterEpoch"/>) and remembers them.
        /// </summary>
        private static void UpdateInstalledPeers()
        {
            // The comparison is positional: previous [A, B] and current [B, A] keep InstalledPeers
            // at 2 but still bump RosterEpoch. The order follows PlayersInSession.
            bool changed = InstalledIds.Count != PreviousInstalledIds.Count;
            if (!changed)
            {
                for (int i = 0; i < InstalledIds.Count; i++)
                    if (InstalledIds[i] != PreviousInstalledIds[i]) { changed = true; break; }
            }

            // The snapshot is replaced whether or not anything changed.
            PreviousInstalledIds.Clear();
            PreviousInstalledIds.AddRange(InstalledIds);

            InstalledPeers = InstalledIds.Count;
            if (changed) RosterEpoch++;
        }

        /// <summary>
        /// Writes this client's capability record and fresh nonce into its own lobby-member data.
        /// Returns true only when the record is now current.
        /// </summary>
        internal static bool Publish(ulong nonce)
        {
            // A zero nonce or a missing scope never publishes.
            if (nonce == 0UL || _lobbyId == 0UL || _selfId == 0UL) return false;
            // An already-current record returns true without calling Steam.
            if (Published.IsCurrent(_lobbyId, _selfId, nonce)) return true;

            var record = Published.Describe(_lobbyId, _selfId, nonce);
            if (record == null) return false;

            try
            {
                SteamMatchmaking.SetLobbyMemberData(new CSteamID(_lobbyId), MemberKey, record);
                // Commit follows a successful write only. If SetLobbyMemberData throws,
                // NeedsPublish stays true and the next call retries.
                Published.Commit(_lobbyId, _selfId, nonce);
                return true;
            }
            catch (Exception ex)
            {
                ReportTransportFailure(ex);
                return false;
            }
        }

        /// <summary>Clears this client's capability record, so others stop targeting it.</summary>
        internal static void Withdraw()
        {
            // Nothing was published, so there is no record to clear and no Steam call.
            if (!Published.HasValue) return;
            // The hint stops describing this lobby before the clear is attempted: a failed clear must
            // re-announce the nonce rather than strand it behind a record that may no longer exist.
            var lobby = Published.Invalidate();
            // The ledger held no lobby id, so there is no member data to address.
            if (lobby == 0UL) return;

            try
            {
                // An empty value clears the record. A failure is only logged; the ledger is
                // already invalidated, so the next Publish writes again.
                SteamMatchmaking.SetLobbyMemberData(new CSteamID(lobby), MemberKey, string.Empty);
            }
            catch (Exception ex)
            {
                ReportTransportFailure(ex);
            }
        }

        /// <summary>
        /// Drops every per-session fact: the roster, captured scope and publish cache. Does not touch
        /// the datagram counters or the once-logged failure guard.
        /// </summary>
        internal static void Reset()
        {
            // Unlike ForgetRoster, this clears unconditionally and always bumps RosterEpoch, even
            // when the lists are already empty.
            Roster.Clear();
            InstalledIds.Clear();
            PreviousInstalledIds.Clear();
            InstalledPeers = 0;
            RosterEpoch++;

            // Withdraw addresses the lobby returned by the ledger, not _lobbyId.
            Withdraw();
            // Dropped with the session. TryReceive allocates a fresh buffer on next use.
            _receive = null;
            _lobbyId = 0UL;
            _selfId = 0UL;
            _inSession = false;
        }

        /// <summary>Empties the roster and the installed-peer count.</summary>
        internal static void ForgetRoster()
        {
            // Returning here when already empty keeps RosterEpoch from bumping on every scan
            // outside a session.
            if (Roster.Count == 0 && InstalledIds.Count == 0 && InstalledPeers == 0) return;

            Roster.Clear();
            InstalledIds.Clear();
            PreviousInstalledIds.Clear();
            InstalledPeers = 0;
            RosterEpoch++;
        }

        /// <summary>Reads the current lobby scope and applies it; returns whether a session is active.</summary>
        internal static bool ProbeScope()
        {
            bool inSession = TryGetScope(out var lobbyId, out var selfId);
            ApplyScope(inSession, lobbyId, selfId);
            return inSession;
        }

        /// <summary>
        /// Captures the session scope, or reports it ended. A "no session" answer clears the roster
        /// and the published record, because those describe a session rather than a client.
        /// </summary>
        private static void ApplyScope(bool inSession, ulong lobbyId, ulong selfId)
        {
            if (inSession)
            {
                // A changed scope withdraws the old record and forgets the roster rather than calling
                // Reset, so the receive buffer is kept.
                if (_lobbyId != lobbyId || _selfId != selfId)
                {
                    // Runs before the fields below are overwritten, so the withdraw and forget act
                    // on the previous scope.
                    Withdraw();
                    ForgetRoster();
                }
            }
            _inSession = inSession;
            // TryGetScope can return false with selfId already filled (when the lobby id is zero),
            // so both ids are forced to zero whenever there is no session.
            _lobbyId = inSession ? lobbyId : 0UL;
            _selfId = inSession ? selfId : 0UL;
            // Runs after the ids are zeroed, so Reset finds the scope already gone.
            if (!inSession)
                SyncSessionScope();
        }

        /// <summary>
        /// Resets the per-session link state when anything of an ended session is still held.
        /// </summary>
        internal static void SyncSessionScope()
        {
            // Resets only when something is still held, so repeated probes outside a session do
            // not bump RosterEpoch each time. A held publish record on its own is enough.
            if (Published.HasValue || Roster.Count > 0 || InstalledPeers > 0)
                Reset();
        }

        /// <summary>
        /// Reads the active lobby scope when readable. Returns false on an unreadable answer or
        /// when not in an online lobby.
        /// </summary>
        private static bool TryGetScope(out ulong lobbyId, out ulong selfId)
        {
            lobbyId = 0UL;
            selfId = 0UL;
            try
            {
                // Only online lobbies count. Any other core type means no session.
                if (!SNet.IsInLobby || SNet.CoreType != SNet_CoreType.ONLINE) return false;

                var lobby = SNet.Lobby;
                if (lobby == null || lobby.Identifier == null) return false;

                var steam = SteamUser.GetSteamID().m_SteamID;
                var local = SNet.LocalPlayer;
                // The game's local player must be the Steam user. A mismatch or a zero Steam id
                // means no session.
                if (steam == 0UL || local == null || local.Lookup != steam) return false;

                lobbyId = lobby.Identifier.ID;
                selfId = steam;
                // A zero lobby id reports no session, even though selfId is already set.
                return lobbyId != 0UL;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a peer's Steam P2P session request when the sender is a non-bot member of this
        /// lobby that advertises the session-mark capability.
        /// </summary>
        internal static void AcceptCompatibleRequest(ulong sender)
        {
            try
            {
                if (sender == 0UL || sender == _selfId || !_inSession || _lobbyId == 0UL) return;
                // The live lobby is checked against the captured one, so a request that arrives
                // after a lobby change but before the next ProbeScope is not accepted.
                if (!SNet.IsInLobby || SNet.Lobby?.Identifier?.ID != _lobbyId) return;

                var players = SNet.SessionHub?.PlayersInSession;
                if (players == null) return;
                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    // Only non-bot session members are matched. A sender not in the session is
                    // never accepted.
                    if (player == null || player.IsBot || player.Lookup != sender) continue;
                    var steam = new CSteamID(sender);
                    if (SessionMarkCapability.TryParse(
                        SteamMatchmaking.GetLobbyMemberData(new CSteamID(_lobbyId), steam, MemberKey),
                        sender, out _, out _))
                        SteamNetworking.AcceptP2PSessionWithUser(steam);
                    // The first member with the sender's id decides. Without a parseable
                    // capability record the request is left unaccepted.
                    return;
                }
            }
            catch (Exception ex)
            {
                ReportTransportFailure(ex);
            }
        }

        /// <summary>Sends one datagram to a peer with a reliable send.</summary>
        public bool Send(ulong peerId, byte[] payload)
        {
            // Zero peers and empty payloads are refused before reaching Steam.
            if (peerId == 0UL || payload == null || payload.Length == 0)
                return false;

            try
            {
                if (!SteamNetworking.SendP2PPacket(new CSteamID(peerId), payload, (uint)payload.Length, EP2PSend.k_EP2PSendReliable, Channel))
                    return false;

                // Counts only sends that Steam accepted.
                SentDatagrams++;
                return true;
            }
            catch (Exception ex)
            {
                ReportTransportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads one datagram from the session channel, returning its bytes and claimed sender.
        /// </summary>
        public bool TryReceive(out ulong senderId, out byte[] payload)
        {
            senderId = 0UL;
            payload = null;
            uint size = 0;
            CSteamID remote = default;

            try
            {
                if (!SteamNetworking.IsP2PPacketAvailable(out uint available, Channel) || available == 0)
                    return false;

                if (available > SessionMarkWire.MaxPacketLength)
                {
                    // Too large to be ours; take it off the queue so it cannot starve smaller packets
                    // behind it, and report nothing.
                    ReadAndDrop(available);
                    return false;
                }

                // Allocated lazily at the maximum packet length and then reused. Reset drops it,
                // so it is recreated after a session ends.
                _receive ??= new Il2CppStructArray<byte>(SessionMarkWire.MaxPacketLength);
                if (!SteamNetworking.ReadP2PPacket(_receive, (uint)_receive.Length, ref size, ref remote, Channel))
                    return false;

                // The packet is already off Steam's queue here, so every false return below
                // discards it.
                if (size == 0 || size > _receive.Length)
                    return false;

                senderId = remote.m_SteamID;
                if (senderId == 0UL) return false;

                // Decide on the fixed header's handful of bytes before copying the rest.
                if (size < SessionMarkWire.MagicLengthValue) return false;
                // Only the header bytes are copied out of the IL2CPP array for the magic check.
                // The full copy waits until the header matches.
                for (int i = 0; i < MagicScratch.Length; i++)
                    MagicScratch[i] = _receive[i];
                if (!SessionMarkWire.LooksLikeOurs(MagicScratch, MagicScratch.Length))
                    return false;

                // size is at most the buffer length here, so the cast to int cannot overflow.
                return TryCopyAndAccept(senderId, (int)size, out payload);
            }
            catch (Exception ex)
            {
                ReportTransportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Copies one datagram out of the shared receive buffer into an exact-size array, keeping only
        /// datagrams that really are session marks. Failures inside are caught by the caller, so one
        /// hostile packet cannot tear the whole Steam callback pass down.
        /// </summary>
        private bool TryCopyAndAccept(ulong senderId, int size, out byte[] payload)
        {
            payload = null;
            // Rechecked because this method indexes _receive directly.
            if (size <= 0 || size > SessionMarkWire.MaxPacketLength) return false;

            // The caller keeps this exact-size copy, because the next read overwrites _receive.
            var copy = new byte[size];
            for (int i = 0; i < size; i++)
                copy[i] = _receive[i];

            // Only datagrams that fully decode are returned and counted in ReceivedDatagrams.
            if (!SessionMarkWire.TryDecode(copy, copy.Length, out _))
                return false;

            payload = copy;
            ReceivedDatagrams++;
            return true;
        }

        /// <summary>Reads and discards one datagram so an oversized packet cannot block the queue.</summary>
        private static void ReadAndDrop(uint available)
        {
            uint size = 0;
            CSteamID remote = default;
            try
            {
                // The read buffer is capped at 512 * 1024 = 524,288 bytes, so a 600,000-byte
                // packet is read into a 524,288-byte buffer. The read's result is ignored either
                // way.
                int length = (int)Math.Min(available, 512u * 1024u);
                SteamNetworking.ReadP2PPacket(new Il2CppStructArray<byte>(length), (uint)length, ref size, ref remote, Channel);
            }
            catch (Exception ex)
            {
                ReportTransportFailure(ex);
            }
        }

        /// <summary>
        /// Every transport path returns its failure value whether or not this logs.
        /// </summary>
        private static void ReportTransportFailure(Exception exception)
        {
            if (_transportFailureLogged)
                return;

            _transportFailureLogged = true;
            Logs.LogWarning("The dedicated session-mark channel is unavailable; the marks on this machine are unaffected and sharing is simply off. This line is written once per session: " + exception.Message);
        }
    }
}
