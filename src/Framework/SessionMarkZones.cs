using System.Collections.Generic;

namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// One zone row: display number, alias, alias name, global zone id, dimension index
/// and layer index.
/// </summary>
public readonly struct SessionMarkZoneInfo
{
    public SessionMarkZoneInfo(int displayNumber, int alias, string aliasName, int zoneId, int dimensionIndex, int layerIndex)
    {
        DisplayNumber = displayNumber;
        Alias = alias;
        // A null alias name is kept as empty.
        AliasName = aliasName ?? string.Empty;
        ZoneId = zoneId;
        DimensionIndex = dimensionIndex;
        LayerIndex = layerIndex;
    }

    public int DisplayNumber { get; }

    public int Alias { get; }

    public string AliasName { get; }

    public int ZoneId { get; }

    public int DimensionIndex { get; }

    public int LayerIndex { get; }
}

/// <summary>
/// Marker-zone number to game zone id, with the wire's display number as fallback.
/// </summary>
/// <remarks>
/// A row matches by display number or by a nonzero alias. When several rows match,
/// the single one in the origin dimension wins; otherwise the result is ambiguous.
/// </remarks>
public static class SessionMarkZones
{
    /// <summary>
    /// Resolve ``displayNumber`` to the current row.
    /// </summary>
    public static SessionMarkZoneStatus Resolve(
        int displayNumber,
        IReadOnlyList<SessionMarkZoneInfo> zones,
        int originDimensionIndex,
        out SessionMarkZoneInfo zone,
        out int candidateCount)
    {
        zone = default;
        candidateCount = 0;
        // Display numbers start at 1. Zero or negative never resolves.
        if (displayNumber <= 0 || zones == null)
        {
            return SessionMarkZoneStatus.Unknown;
        }

        var matches = new List<SessionMarkZoneInfo>(2);
        for (var i = 0; i < zones.Count; i++)
        {
            var candidate = zones[i];
            // Alias 0 means no alias, so it never matches even when asked for 0.
            if (candidate.DisplayNumber == displayNumber
                || (candidate.Alias != 0 && candidate.Alias == displayNumber))
            {
                matches.Add(candidate);
            }
        }

        // Reports every match, including on Ambiguous, so the caller can tell Unknown from a
        // clash.
        candidateCount = matches.Count;
        if (matches.Count == 0)
        {
            return SessionMarkZoneStatus.Unknown;
        }

        if (matches.Count == 1)
        {
            zone = matches[0];
            return SessionMarkZoneStatus.Resolved;
        }

        // Several rows match: accept only a single one in the origin dimension.
        var local = default(SessionMarkZoneInfo);
        var localCount = 0;
        // Example: number 3 matches rows in dimensions 0 and 1, and origin 1 picks the second. Two
        // matching rows both in the origin dimension are Ambiguous.
        for (var i = 0; i < matches.Count; i++)
        {
            if (matches[i].DimensionIndex == originDimensionIndex)
            {
                localCount++;
                local = matches[i];
            }
        }

        if (localCount == 1)
        {
            zone = local;
            return SessionMarkZoneStatus.Resolved;
        }

        // On Ambiguous, zone stays default.
        return SessionMarkZoneStatus.Ambiguous;
    }

    /// <summary>
    /// Both ZoneId and DimensionIndex must match; the same id in another dimension does not count.
    /// </summary>
    public static bool IsInZone(in SessionMarkZoneInfo zone, int zoneId, int dimensionIndex)
        => zone.ZoneId == zoneId && zone.DimensionIndex == dimensionIndex;
}
