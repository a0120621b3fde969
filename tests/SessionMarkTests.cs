/*
 * Drives the NB session-mark command end to end on small levels built by TestLevel: typed at a
 * terminal, sent through chat, refused for bad arguments, limited to one zone, cleared by a reset,
 * brought back by a checkpoint recall, and applied again when a container's content is replaced.
 * Each test builds its zones and items first, then calls Enter to run the warm-up frames. It then
 * issues the command and checks the terminal's new output lines and each item's ItemMarkerBase
 * highlight flag. Where an effect is checked only after time passes, the test steps FrameLoop
 * before asserting.
 */
using LevelGeneration;
using Player;
using SNetwork;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers;
using UnityEngine;
using Xunit;

namespace ItemMarker.Tests;

public class SessionMarkTests
{
    /// <summary>
    /// Chains onto GetComponent, so it throws on an item that has no ItemMarkerBase yet. Call it
    /// only on items that the warm-up or a later frame has hosted.
    /// </summary>
    private static bool Marked(Component item) => item.GetComponent<ItemMarkerBase>().SessionMarkHighlighted;

    private static List<string> Type(LG_ComputerTerminal terminal, string line)
    {
        // The count is taken before evaluating so that only the lines this one input produced are
        // returned. For example, with 4 lines already present and 1 added, Skip(4) yields just
        // that one line.
        int from = terminal.m_command.m_outputLines.Count;
        terminal.m_command.EvaluateInput(line);
        return terminal.m_command.m_outputLines.Skip(from).ToList();
    }

    [Fact]
    public void NbTypedAtATerminalMarksTheMatchingItemsOfItsZoneInsteadOfTheGamesHandler()
    {
        using var level = new TestLevel();
        var first = level.Zone(1);
        var second = level.Zone(2);
        var terminal = level.Terminal(first);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_1", first);
        var tool = level.Item<Gear.ResourcePackPickup>("TOOL_REFILL_2", first);
        var farAmmo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_3", second);
        // The player stands in the second zone while the terminal sits in the first, so the
        // results below show that the terminal's zone, not the player's, decides what is matched.
        level.Player(second);
        level.Enter();

        // Lower-case input is accepted. Only AMMO_PACK_1 counts: the tool refill shares the zone
        // but not the word, and AMMO_PACK_3 lies in the other zone.
        Assert.Equal(new[] { "NB: 1 marked" }, Type(terminal, "nb ammo"));
        Assert.True(Marked(ammo));
        Assert.False(Marked(tool));
        Assert.False(Marked(farAmmo));
        // Marked items show from any zone; the others only in the player's zone.
        Assert.True(TestLevel.MarkerOf(ammo).m_visible);
        Assert.False(TestLevel.MarkerOf(tool).m_visible);

        // The reset reports 0 marked at once, but the flag is checked only after a frame step.
        Assert.Equal(new[] { "NB: 0 marked" }, Type(terminal, "NB -R"));
        FrameLoop.Step(0.1f);
        Assert.False(Marked(ammo));
        Assert.False(TestLevel.MarkerOf(ammo).m_visible);
        // Input other than NB still gets the interpreter's invalid-command line.
        Assert.Equal(new[] { "'LIST' is not a valid command." }, Type(terminal, "LIST"));
    }

    /// <summary>
    /// Each case pairs a refused line with the rejection it must print: a zone given twice, a
    /// timeout flag, and -R with a word after it.
    /// </summary>
    [Theory]
    [InlineData("NB ZONE_1 E_2", SessionMarkRejection.ZoneRepeated)]
    [InlineData("NB -T 30", SessionMarkRejection.TimeoutNotSupported)]
    [InlineData("NB -R AMMO", SessionMarkRejection.ResetWithArguments)]
    public void ARefusedNbPrintsItsRejectionLineAndMarksNothing(string line, SessionMarkRejection rejection)
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var terminal = level.Terminal(zone);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_1", zone);
        level.Enter();

        // The expected text is taken from SessionMarkOutput.RejectionLine rather than written out,
        // so a change of wording does not break the test.
        Assert.Equal(new[] { SessionMarkOutput.RejectionLine(rejection) }, Type(terminal, line));
        Assert.False(Marked(ammo));
    }

    [Fact]
    public void AnExplicitZoneMarksOnlyItsFacilitiesAndAnUnknownZoneIsReported()
    {
        using var level = new TestLevel();
        var first = level.Zone(1);
        var second = level.Zone(2);
        var terminal = level.Terminal(first);
        var farAmmo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_3", second);
        // Placed with Place rather than Item, so it carries a terminal key but is not an
        // ItemInLevel.
        var hsu = level.Place<LG_HSU>("hsu", second, "HSU_9");
        level.Enter();

        // With only a zone given, the one mark is the HSU; the ammo pack in the same zone stays
        // unmarked.
        Assert.Equal(new[] { "NB: 1 marked" }, Type(terminal, "NB ZONE_2"));
        Assert.True(Marked(hsu));
        Assert.False(Marked(farAmmo));
        // No zone built here has number 7, so the command reports that instead of a count.
        Assert.Equal(new[] { "NB: no zone of this level carries that number" }, Type(terminal, "NB ZONE_7"));
        // A zone alone matches by the default words.
        Assert.True(SessionMarkCommand.TryParse("NB ZONE_2", SessionMarkEntryPoint.Typed, out var plan));
        Assert.True(SessionMarkFilters.Matches(in plan, SessionMarkCategory.KeyItem, "KEY_BLUE_2", null, null));
    }

    [Fact]
    public void SlashNbInChatMarksAndIsNotSentWhileOtherChatIs()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var consumable = level.Item<ConsumablePickup_Core>("GLOWSTICK_1", zone);
        var key = level.Item<KeyItemPickup_Core>("KEY_BLUE_2", zone);
        var player = level.Player(zone);
        level.Enter();
        // Drops whatever was recorded while the level was set up, so the assertion below sees only
        // the three messages sent here.
        PlayerChatManager.SentMessages.Clear();

        // The /NB line is consumed rather than sent, and the word cons marks the glowstick but not
        // the key.
        PlayerChatManager.WantToSentTextMessage(player, "/NB cons", null);
        PlayerChatManager.WantToSentTextMessage(player, "hello", null);
        // With no player agent, the same /NB text is sent like any other message.
        PlayerChatManager.WantToSentTextMessage(null, "/NB", null);
        Assert.Equal(new[] { "hello", "/NB" }, PlayerChatManager.SentMessages);
        Assert.True(Marked(consumable));
        Assert.False(Marked(key));
    }

    [Fact]
    public void AResetClearsTheMarksAndARecallRestoresTheCapturedOnes()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var terminal = level.Terminal(zone);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_1", zone);
        var key = level.Item<KeyItemPickup_Core>("KEY_RED_2", zone);
        level.Enter();

        Type(terminal, "NB AMMO");
        // The checkpoint is stored while only the ammo is marked; the key is marked after it.
        SNet_Capture.OnBufferCommand(new pBufferCommand { type = eBufferType.Checkpoint, operation = eBufferOperationType.Store });
        Type(terminal, "NB KEY");
        // A session reset clears every mark, including those made before the store.
        SNet_SyncManager.OnResetSession();
        Assert.False(Marked(ammo));
        Assert.False(Marked(key));

        // The reset began a new session, which drops the captures too; NB -R keeps them.
        Type(terminal, "NB AMMO");
        SNet_Capture.OnBufferCommand(new pBufferCommand { type = eBufferType.Checkpoint, operation = eBufferOperationType.Store });
        Type(terminal, "NB KEY");
        // The -R reset clears the ammo mark, yet the capture stored above survives it.
        Type(terminal, "NB -R");
        Assert.False(Marked(ammo));
        SNet_Capture.OnBufferCommand(new pBufferCommand { type = eBufferType.Checkpoint, operation = eBufferOperationType.Recall });
        SNet_SyncManager.OnRecallDone(eBufferType.Checkpoint);
        // The recall restores the captured marks, and these frames let that restoration take
        // effect.
        FrameLoop.Run(0.5f);
        Assert.True(Marked(ammo));
        // The key was marked after the store, so the recall does not bring it back.
        Assert.False(Marked(key));

        // A repeated change into the state already in effect is no new level.
        GameStateManager.DoChangeState(eGameStateName.InLevel);
        Assert.True(Marked(ammo));

        // Leaving the level ends the expedition: every mark goes.
        GameStateManager.DoChangeState(eGameStateName.ExpeditionSuccess);
        Assert.False(Marked(ammo));
    }

    [Fact]
    public void OpeningAContainerShowsTheMarksOfItemsHostedAfterTheMark()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var terminal = level.Terminal(zone);
        var container = level.Place<LG_ResourceContainer_Storage>("container", zone);
        var sync = container.gameObject.AddComponent<LG_ResourceContainer_Sync>();
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_1", zone);
        level.Enter();
        Type(terminal, "NB AMMO");

        // The item is replaced, as when the game respawns a container's content.
        var fresh = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_1", zone);
        // The replacement copies the old item's replication data and position, so it stands for
        // the same item.
        fresh.pItemData = ammo.pItemData;
        fresh.transform.position = ammo.transform.position;
        UnityEngine.Object.Destroy(ammo.gameObject);
        FrameLoop.Run(0.5f);
        // The mark does not carry over by itself: after the frames the new object still has no
        // marker component.
        Assert.Null(fresh.GetComponent<ItemMarkerBase>());

        // An open status on the container's sync makes the hosting pass run. After a second of
        // frames, the replaced item shows the earlier mark.
        sync.OnStateChange(sync.m_currentState, new pResourceContainerItemState { status = eResourceContainerStatus.Open }, false);
        FrameLoop.Run(1f);
        Assert.True(Marked(fresh));
    }
}
