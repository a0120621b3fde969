namespace Solrelix.ItemMarker.Framework;

public enum IconAlphaContentStatus
{
    Measured,
    NoVisiblePixels,
    Unsupported,
    Damaged,
}

public enum IconContentScaleResolution
{
    Measured,
    NoVisiblePixels,
    Unsupported,
    Damaged,
    MeasurementFailed,
    CanvasMismatch,
}

public enum IconAnchorKind
{
    None,
    Simple,
    SlicedUnsupported,
}

public enum IconGroupFallbackReason
{
    None,
    MissingConfiguration,
    MissingConfigurationEntry,
    IllegalName,
    UnknownGroup,
    DirectoryMissing,
}

/// <summary>
/// Measures the visible (alpha at or above the threshold) bounds of a PNG.
/// </summary>
public delegate IconAlphaContentStatus IconVisibleBoundsMeasurer(byte[] png, byte alphaThreshold, out IconAlphaVisibleBounds bounds);
