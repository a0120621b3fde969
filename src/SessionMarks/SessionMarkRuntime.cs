using System;
using System.Collections.Generic;
using SNetwork;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers;
using Solrelix.ItemMarker.Managers;
using Steamworks;

namespace Solrelix.ItemMarker.SessionMarks;

/// <summary>
/// The session-mark runtime: runs the NB command from terminals and chat, keeps the marks in the
/// store across the level's lifecycle, and shares them with capable peers over the Steam link.
/// </summary>
internal static class SessionMarkRuntime
{
    private const int MaxReadsPerPoll = 16;

    private static readonly SessionMarkStore Store = new();
    private static readonly SessionMarkDispatch Dispatch = new();
    private static readonly SessionMarkFrameGate Gate = new();
    private static readonly SteamSessionMarkLink Link = new();
    private static readonly List<SessionMarkTarget> Targets = new();

    /// <summary>Stored marks that no live marker has shown yet.</summary>
    private static readonly List<SessionMarkItem> Unresolved = new();

    /// <summary>Marks each peer gave us, under the capability record it advertised then.</summary>
    private static readonly Dictionary<ulong, (string Capability, List<SessionMarkItem> Items)> RemoteMarks = new();

    private static bool _attached;
    private static SessionMarkPhase _phase;
    private static bool _recallInProgress;
    private static bool _refreshPending;
    private static int _sharedEpoch = -1;

    internal static void Attach()
    {
        if (_attached)
            return;
        _attached = true;
        GameEventAPI.OnGameStateChanged += OnGameStateChanged;
        SNetEventAPI.OnResetSession += BeginSession;
        SNetEventAPI.OnBufferCommand += OnBufferCommand;
        SNetEventAPI.OnRecallComplete += OnRecallComplete;
    }

    internal static bool TryHandleTerminal(LevelGeneration.LG_ComputerTerminalCommandInterpreter interpreter, string inputString)
    {
        if (!SessionMarkPlan.IsCommandLine(inputString, SessionMarkEntryPoint.Typed))
            return false;
        // The terminal's own zone is the origin; without one, the local player's.
        var terminalItem = interpreter?.m_terminal != null ? interpreter.m_terminal.m_terminalItem : null;
        var line = Execute(inputString, SessionMarkEntryPoint.Typed, terminalItem?.SpawnNode ?? SessionMarkScanner.LocalNode());
        if (line != null)
            interpreter?.AddOutput(line);
        return true;
    }

    internal static bool TryHandleChat(Player.PlayerAgent fromPlayer, string message, Player.PlayerAgent toPlayer)
    {
        // Only the local player's own line is a command; a remote sender's text is just chat.
        if (!SessionMarkVisibility.ChatLineIsOurs(SessionMarkPlan.IsCommandLine(message, SessionMarkEntryPoint.Chat),
                fromPlayer != null && fromPlayer == Player.PlayerManager.GetLocalPlayerAgent()))
            return false;
        Execute(message, SessionMarkEntryPoint.Chat, SessionMarkScanner.LocalNode());
        return true;
    }

    /// <summary>Runs one NB line and returns the reply line for its entry point, or null.</summary>
    private static string Execute(string line, SessionMarkEntryPoint entryPoint, AIGraph.AIG_CourseNode origin)
    {
        try
        {
            if (!SessionMarkCommand.TryParse(line, entryPoint, out var plan))
                return SessionMarkOutput.Rejection(entryPoint, plan.Rejection);
            if (plan.Reset)
            {
                // The checkpoint captures stay; the fresh nonce tells the peers to drop what this
                // client shared.
                ClearMarks();
                Rotate();
                return SessionMarkOutput.Result(entryPoint, 0);
            }

            var zone = origin?.m_zone;
            int dimension = SessionMarkScanner.DimensionIndex(origin);
            if (plan.ExplicitZoneNumber > 0)
            {
                var status = SessionMarkZones.Resolve(plan.ExplicitZoneNumber, SessionMarkScanner.ReadZones(), dimension, out var row, out _);
                if (status != SessionMarkZoneStatus.Resolved)
                    return SessionMarkOutput.ZoneUnresolved(entryPoint, status);
                zone = ZoneOf(row);
                dimension = row.DimensionIndex;
            }
            if (zone == null)
                return SessionMarkOutput.Failure(entryPoint);

            // Another zone than the origin's is a cross-zone scan: only facilities come from it.
            bool crossZone = origin?.m_zone == null || origin.m_zone.ID != zone.ID;
            SessionMarkScanner.Scan(in plan, zone, dimension, crossZone, Targets);
            var tally = new SessionMarkKindTally();
            var shared = new List<SessionMarkItem>();
            int unusable = 0;
            foreach (var target in Targets)
            {
                if (!SessionMarkVisibility.IsUsableTarget(target.Marker.SessionMarkUsable))
                {
                    unusable++;
                    continue;
                }
                Store.Add(in target.Data);
                target.Marker.SessionMarkHighlighted = true;
                if (target.Identified)
                    shared.Add(target.Data);
                tally.Add(target.Kind, target.Identified, target.Data.Kind);
            }
            int marked = SessionMarkVisibility.MarkedCount(Targets.Count, unusable);
            Share(shared);
            Logs.LogInfo("NB (" + entryPoint + "): " + marked + " marked in zone " + zone.ID + " [" + tally.Describe() + "]");
            return SessionMarkOutput.Result(entryPoint, marked);
        }
        catch (Exception exception)
        {
            Logs.LogException(exception);
            return SessionMarkOutput.Failure(entryPoint);
        }
    }

    private static LevelGeneration.LG_Zone ZoneOf(in SessionMarkZoneInfo row)
    {
        foreach (var zone in UnityEngine.Object.FindObjectsOfType<LevelGeneration.LG_Zone>())
        {
            if (zone != null && SessionMarkZones.IsInZone(in row, zone.ID, SessionMarkScanner.DimensionIndex(zone)))
                return zone;
        }
        return null;
    }

    private static void Share(IReadOnlyList<SessionMarkItem> items)
    {
        if (items.Count > 0 && SteamSessionMarkLink.InSession)
            Dispatch.Share(items, SteamSessionMarkLink.Peers, Link);
    }

    internal static void Tick(float now)
    {
        if (_phase == SessionMarkPhase.InLevel)
            SessionMarkScanner.WarmupStep();
        ulong nonce = Dispatch.LocalNonce;
        var work = Gate.Decide(now, _phase, _recallInProgress, SteamSessionMarkLink.InSession,
            SteamSessionMarkLink.NeedsPublish(nonce), SteamSessionMarkLink.InstalledPeers, SteamSessionMarkLink.RosterEpoch);
        if ((work & SessionMarkFrameWork.ProbeScope) != 0)
        {
            bool inSession = SteamSessionMarkLink.ProbeScope();
            Gate.NoteProbe(now, inSession);
            Dispatch.LocalId = inSession ? SteamUser.GetSteamID().m_SteamID : 0UL;
        }
        if ((work & SessionMarkFrameWork.RefreshRoster) != 0)
        {
            SteamSessionMarkLink.RefreshRoster();
            DropWithdrawnPeers();
        }
        // A peer that newly joined the roster is sent every shareable mark held so far.
        if ((work & SessionMarkFrameWork.Publish) != 0 && SteamSessionMarkLink.Publish(nonce)
            && _sharedEpoch != SteamSessionMarkLink.RosterEpoch)
        {
            _sharedEpoch = SteamSessionMarkLink.RosterEpoch;
            Share(Store.Snapshot());
        }
        if ((work & SessionMarkFrameWork.Poll) != 0)
            Gate.NotePoll(now, Dispatch.Poll(Link, SteamSessionMarkLink.Peers, ApplyRemote, MaxReadsPerPoll) > 0);
    }

    /// <summary>Shows the stored marks that no marker showed yet, once the scene is swept.</summary>
    internal static void ProcessPending(float now)
    {
        if (!SessionMarkScanner.SceneReady)
            return;
        if (_refreshPending)
        {
            _refreshPending = false;
            Unresolved.Clear();
            Unresolved.AddRange(Store.Snapshot());
        }
        if (Unresolved.Count == 0)
            return;
        var snapshot = ItemMarkerManager.SnapshotMarkers();
        Unresolved.RemoveAll(item => Show(item, snapshot));
    }

    private static bool Show(SessionMarkItem item, List<ItemMarkerBase> snapshot)
    {
        if (!SessionMarkScanner.TryResolve(in item, out var marker, snapshot))
            return false;
        marker.SessionMarkHighlighted = true;
        return true;
    }

    private static void ApplyRemote(SessionMarkBatch batch)
    {
        if (!RemoteMarks.TryGetValue(batch.Sender, out var remote))
            RemoteMarks[batch.Sender] = remote = (CapabilityOf(batch.Sender), new List<SessionMarkItem>());
        var snapshot = ItemMarkerManager.SnapshotMarkers();
        foreach (var item in batch.Items)
        {
            // Refused while no session has begun (after an expedition ended), and for a mark
            // already held.
            if (!Store.AddRemote(Store.SessionToken, in item))
                continue;
            remote.Items.Add(item);
            if (!SessionMarkScanner.SceneReady || !Show(item, snapshot))
                Unresolved.Add(item);
        }
    }

    /// <summary>
    /// A peer whose capability record changed (a new nonce after NB -R or a new level) or vanished
    /// (it left the lobby) takes back the marks it gave.
    /// </summary>
    private static void DropWithdrawnPeers()
    {
        foreach (var sender in new List<ulong>(RemoteMarks.Keys))
        {
            var remote = RemoteMarks[sender];
            if (CapabilityOf(sender) == remote.Capability)
                continue;
            RemoteMarks.Remove(sender);
            var snapshot = ItemMarkerManager.SnapshotMarkers();
            foreach (var item in remote.Items)
            {
                Store.Remove(item.Id);
                Unresolved.Remove(item);
                if (SessionMarkScanner.TryResolve(in item, out var marker, snapshot))
                    marker.SessionMarkHighlighted = false;
            }
        }
    }

    private static string CapabilityOf(ulong peer)
    {
        foreach (var candidate in SteamSessionMarkLink.Peers)
        {
            if (candidate.Id == peer)
                return candidate.Capability;
        }
        return null;
    }

    /// <summary>A container that opens may hold items not hosted yet: sweep again and show every mark.</summary>
    internal static void OnContainerChanged(LevelGeneration.LG_ResourceContainer_Sync sync)
    {
        SessionMarkScanner.InvalidateSceneSweep();
        _refreshPending = true;
    }

    internal static void OnSteamSessionRequest(ulong steamId) => SteamSessionMarkLink.AcceptCompatibleRequest(steamId);

    private static void OnGameStateChanged(eGameStateName previous, eGameStateName next)
    {
        _phase = PhaseOf(next);
        switch (SessionMarkLifecycle.Transition(PhaseOf(previous), _phase, _recallInProgress))
        {
            case SessionMarkTransition.Rotate:
                SessionMarkScanner.ForgetPerLevelState();
                BeginSession();
                break;
            case SessionMarkTransition.EndExpedition:
                ClearMarks();
                // A zero token refuses every remote mark until the next level begins a session.
                Store.BeginSession(0UL);
                break;
        }
    }

    private static SessionMarkPhase PhaseOf(eGameStateName state) => state switch
    {
        eGameStateName.InLevel => SessionMarkPhase.InLevel,
        eGameStateName.ExpeditionFail => SessionMarkPhase.LevelEnd,
        eGameStateName.ExpeditionSuccess => SessionMarkPhase.Result,
        _ => SessionMarkPhase.Outside,
    };

    /// <summary>Drops every mark and capture and starts a new mark session under a fresh nonce.</summary>
    private static void BeginSession()
    {
        ClearMarks();
        Store.BeginSession(Rotate());
    }

    /// <summary>
    /// Draws a new nonce: the peers see a new capability record and drop the marks this client gave
    /// them, and datagrams stamped with the old nonce are refused.
    /// </summary>
    private static ulong Rotate()
    {
        Dispatch.DropPending();
        RemoteMarks.Clear();
        return Dispatch.Rotate();
    }

    private static void ClearMarks()
    {
        Store.Clear();
        Unresolved.Clear();
        foreach (var marker in ItemMarkerManager.SnapshotMarkers())
            marker.SessionMarkHighlighted = false;
    }

    private static void OnBufferCommand(pBufferCommand command)
    {
        if (command.operation == eBufferOperationType.Store)
        {
            // Only marks that still name a live marker are captured.
            var snapshot = ItemMarkerManager.SnapshotMarkers();
            Store.Capture((int)command.type, item => SessionMarkScanner.TryResolve(in item, out _, snapshot));
        }
        else if (SessionMarkLifecycle.StartsRecall(command.operation == eBufferOperationType.Recall, false))
            _recallInProgress = true;
    }

    /// <summary>A recall restores the marks captured at that buffer; the recalled level is swept again.</summary>
    private static void OnRecallComplete(eBufferType bufferType)
    {
        _recallInProgress = false;
        var captured = Store.Recall((int)bufferType);
        if (!SessionMarkLifecycle.RollbackRestores(captured != null))
            return;
        ClearMarks();
        foreach (var item in captured)
            Store.Add(in item);
        SessionMarkScanner.InvalidateSceneSweep();
        _refreshPending = true;
    }
}
