/*
 * Mutable four-float colour with settable R, G, B and A, converted to and from Unity's Color
 * component by component without clamping.
 */
using UnityEngine;

namespace Solrelix.ItemMarker.Framework;

public struct SColor
{
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float A { get; set; }

    public Color ToUnityColor() => new Color(R, G, B, A);
}

public static class SColorExtensions
{
    public static SColor ToSColor(this Color color) => new SColor
    {
        R = color.r,
        G = color.g,
        B = color.b,
        A = color.a
    };
}
