namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Stable ordinal for container slots: `slotIndex * AlignKinds + alignKind`.
/// Anything outside the valid range is unresolved.
/// </summary>
public static class SessionMarkContainerSlot
{
    /// <summary>Number of align kinds per slot.</summary>
    public const int AlignKinds = 7;

    /// <summary>Highest valid slot index.</summary>
    public const int MaxSlotIndex = 4680;

    /// <summary>Explicit unresolved slot.</summary>
    public const int Unresolved = -1;

    public static int Encode(int slotIndex, int alignKind)
    {
        if (slotIndex < 0 || slotIndex > MaxSlotIndex)
        {
            return Unresolved;
        }

        if (alignKind < 0 || alignKind >= AlignKinds)
        {
            return Unresolved;
        }

        // Example: slot 2, align 3 gives 17. The largest value, 4680 * 7 + 6 = 32766, fits the
        // 16-bit slot field on the wire.
        return slotIndex * AlignKinds + alignKind;
    }

    /// <summary>
    /// Decode a valid ordinal into `slotIndex` and `alignKind` (0-based).
    /// Returns false for unresolved or out-of-range ordinals.
    /// </summary>
    public static bool TryDecode(int ordinal, out int slotIndex, out int alignKind)
    {
        slotIndex = Unresolved;
        alignKind = Unresolved;
        // Ordinals are bounded to the 16-bit range. Within it, 32767 decodes to slot 4681, which
        // the check below refuses.
        if (ordinal < 0 || ordinal > short.MaxValue)
        {
            return false;
        }

        slotIndex = ordinal / AlignKinds;
        alignKind = ordinal % AlignKinds;
        return slotIndex <= MaxSlotIndex;
    }

    /// <summary>
    /// Checks only the 16-bit range, not MaxSlotIndex.
    /// </summary>
    public static bool IsStable(int ordinal) => ordinal >= 0 && ordinal <= short.MaxValue;
}
