using System;
using System.Collections.Generic;
using AIGraph;
using Il2CppInterop.Runtime.Attributes;
using LevelGeneration;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Managers;
using Solrelix.ItemMarker.SessionMarks;

namespace Solrelix.ItemMarker.Handlers.Markers;

/// <summary>
/// Marker for an item in the level: titled with the item's name, coloured by its category and
/// drawn with the icon group's PNG named after the item's key when the group has one.
/// </summary>
public class ItemInLevel_Marker(nint ptr) : ItemMarkerBase(ptr)
{
    /// <summary>Markers currently drawing a custom sprite; IconManager releases through them.</summary>
    private static readonly List<ItemInLevel_Marker> CustomIconMarkers = new();

    /// <summary>Instance IDs of markers whose custom sprite could not be detached by the last release.</summary>
    internal static readonly List<int> UnreleasedIconMarkerInstanceIds = new();

    private ItemInLevel m_item;
    private string m_iconName;
    private Sprite m_nativeSprite;

    [HideFromIl2Cpp]
    public override void SetupNavMarker(Component comp)
    {
        m_item = comp.Cast<ItemInLevel>();
        string key = comp.GetComponentInChildren<LG_GenericTerminalItem>(true)?.TerminalItemKey;
        var facts = SessionMarkScanner.ReadFacts(m_item, key);
        SessionMarkCategory? category = SessionMarkFilters.Classify(in facts);
        // An item that classifies as nothing gets no marker at all.
        if (category == null)
        {
            SessionMarkHostRefused = true;
            return;
        }
        SessionMarkItemSource = m_item;
        SessionMarkEligible = true;
        m_markerTitle = string.IsNullOrEmpty(facts.PublicName) ? key : facts.PublicName;
        m_markerColor = category switch
        {
            SessionMarkCategory.ResourcePack => new Color(0.35f, 0.8f, 1f),
            SessionMarkCategory.Consumable => new Color(1f, 0.85f, 0.35f),
            _ => new Color(1f, 0.45f, 0.45f),
        };
        m_markerShowPin = true;
        m_iconName = IconNameOf(key);
        base.SetupNavMarker(comp);
        if (m_marker == null)
            return;
        m_nativeSprite = m_marker.m_icon.sprite;
        ApplyCustomIcon();
    }

    [HideFromIl2Cpp]
    public override AIG_CourseNode CourseNode => (m_item != null ? m_item.CourseNode : null) ?? base.CourseNode;

    /// <summary>
    /// The icon name is the item's key without its trailing serial number: "AMMO_PACK_12" asks for
    /// "AMMO_PACK".
    /// </summary>
    [HideFromIl2Cpp]
    internal static string IconNameOf(string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        int cut = key.LastIndexOf('_');
        return cut > 0 && cut < key.Length - 1 && uint.TryParse(key.AsSpan(cut + 1), out _) ? key[..cut] : key;
    }

    /// <summary>Takes the loaded group's icon, or goes back to the native one when the group has none.</summary>
    [HideFromIl2Cpp]
    internal void ApplyCustomIcon()
    {
        if (m_marker == null)
            return;
        if (m_iconName != null && IconManager.TryGetCustomIcon(m_iconName, out var sprite))
        {
            m_marker.m_icon.sprite = sprite;
            if (!CustomIconMarkers.Contains(this))
                CustomIconMarkers.Add(this);
        }
        else
            RestoreNativeIcon();
        ApplyVisuals();
    }

    [HideFromIl2Cpp]
    private void RestoreNativeIcon()
    {
        CustomIconMarkers.Remove(this);
        if (m_marker != null)
            m_marker.m_icon.sprite = m_nativeSprite;
    }

    /// <summary>
    /// Detaches every custom sprite before IconManager destroys them; a marker that fails is listed
    /// in UnreleasedIconMarkerInstanceIds so its sprites are kept alive.
    /// </summary>
    internal static void ReleaseCustomIcons()
    {
        UnreleasedIconMarkerInstanceIds.Clear();
        foreach (var marker in CustomIconMarkers.ToArray())
        {
            try
            {
                marker.RestoreNativeIcon();
            }
            catch (Exception)
            {
                UnreleasedIconMarkerInstanceIds.Add(marker.GetInstanceID());
            }
        }
    }

    protected override void OnDestroy()
    {
        CustomIconMarkers.Remove(this);
        base.OnDestroy();
    }
}
