/*
 * Declares the enumerations the framework shares: kinds of marked targets and of their identities,
 * entry points, rejection reasons, categories, node sources, phases, transitions, per-frame work,
 * door states and zone status. Only the identity kind fixes a byte size and explicit values, and
 * only the frame-work enum combines its values as flags.
 */
namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Exactly ten kinds, ordinals 0..9, as SessionMarkKindTally counts them.
/// </summary>
public enum SessionMarkTargetKind
{
    ResourcePack,
    KeyItem,
    Consumable,
    Terminal,
    HydrostasisUnit,
    BulkheadController,
    PowerGenerator,
    SecurityDoor,
    ResourceContainer,
    WeakDoor,
}

/// <summary>
/// Sent on the wire as a byte: the decoder keeps kinds 1..3 and PickupReplicator.
/// </summary>
public enum SessionMarkIdentityKind : byte
{
    None = 0,
    ContainerSlot = 1,
    Replicator = 2,
    PlacedBlock = 3,
    LocalInstance = 4,
    PickupReplicator = 5,
}

public enum SessionMarkEntryPoint
{
    Typed,
    Chat,
}

public enum SessionMarkRejection
{
    None,
    TimeoutNotSupported,
    UnknownOption,
    ZoneRepeated,
    ZoneInvalid,
    ResetWithArguments,
}

public enum SessionMarkCategory
{
    ResourcePack,
    KeyItem,
    Consumable,
    Facility,
}

public enum SessionMarkNodeSource
{
    None,
    Own,
    Terminal,
    Container,
    Area,
    PickupState,
}

public enum SessionMarkPhase
{
    Outside,
    InLevel,
    CaptureRecall,
    LevelEnd,
    Result,
}

public enum SessionMarkTransition
{
    None,
    Rotate,
    EndExpedition,
}

/// <summary>
/// The values are distinct powers of two, so several can be set at once: Publish | Poll is 12, a
/// single bit is tested with &amp; or HasFlag whatever else is set, and None (0) is the empty set.
/// </summary>
[Flags]
public enum SessionMarkFrameWork
{
    None = 0,
    ProbeScope = 1,
    RefreshRoster = 2,
    Publish = 4,
    Poll = 8,
}

public enum SessionMarkDoorState
{
    Unknown,
    Closed,
    ClosedLocked,
    ClosedBroken,
    Glued,
    Open,
    Gone,
}

public enum SessionMarkZoneStatus
{
    Unknown,
    Resolved,
    Ambiguous,
}
