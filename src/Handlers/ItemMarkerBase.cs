using System;
using AIGraph;
using Il2CppInterop.Runtime.Attributes;
using LevelGeneration;
using Player;
using Solrelix.ItemMarker.Features;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers.Markers;
using Solrelix.ItemMarker.Managers;
using UnityEngine;

namespace Solrelix.ItemMarker.Handlers;

/// <summary>
/// How the base update drives a marker's visibility: Manual leaves it to OnManualUpdate, Zone shows
/// the marker while the local player is in its zone (or while it is session-marked).
/// </summary>
public enum ItemMarkerVisibleUpdateModeType
{
    Manual,
    Zone,
}

/// <summary>
/// Base of every marker. Subclasses fill the m_* fields and call SetupNavMarker; the base creates
/// the native nav marker when the subclass did not, drives its visibility every frame and applies
/// the shared visual settings (opacity, icon scale, title compensation, near field, bottom anchor).
/// </summary>
public class ItemMarkerBase : MonoBehaviour
{
    public ItemMarkerBase(nint ptr) : base(ptr)
    {
    }

    protected NavMarker m_marker;
    protected Color m_markerColor = Color.white;
    protected ItemMarkerVisibleUpdateModeType m_markerVisibleUpdateMode = ItemMarkerVisibleUpdateModeType.Zone;
    protected LG_GenericTerminalItem m_terminalItem;
    protected string m_markerTitle;
    protected eNavMarkerStyle m_markerStyle = eNavMarkerStyle.Vanilla;
    protected bool m_markerAlwaysShowTitle;
    protected bool m_markerAlwaysShowDistance;
    protected bool m_markerShowPin;
    protected bool m_overridePlayerPing = true;

    /// <summary>An absolute Clock.Time deadline until which the marker shows regardless of its rules.</summary>
    protected float m_markerForceVisibleTimer = float.NegativeInfinity;

    private bool m_sessionMarkHighlighted;
    private float m_baseAlphaNormal;
    private float m_baseAlphaAimed;
    private Vector3 m_titleBaseScale;
    private Vector3 m_titleBasePosition;

    [HideFromIl2Cpp]
    protected static PlayerAgent LocalPlayerAgent => PlayerManager.GetLocalPlayerAgent();

    [HideFromIl2Cpp]
    public virtual AIG_CourseNode CourseNode =>
        (m_terminalItem != null ? m_terminalItem.SpawnNode : null) ?? SessionMarkFacilityNode.AreaOf(this);

    /// <summary>Null means the facility kind comes from the marker's type name.</summary>
    [HideFromIl2Cpp]
    internal virtual string SessionMarkFacilityKind => null;

    [HideFromIl2Cpp]
    internal virtual bool SessionMarkUsable => true;

    [HideFromIl2Cpp]
    internal ItemInLevel SessionMarkItemSource { get; set; }

    [HideFromIl2Cpp]
    internal bool SessionMarkEligible { get; set; }

    [HideFromIl2Cpp]
    internal bool SessionMarkHostRefused { get; set; }

    [HideFromIl2Cpp]
    internal LG_GenericTerminalItem SessionMarkTerminalItem => m_terminalItem;

    [HideFromIl2Cpp]
    internal string SessionMarkTitleText => m_markerTitle;

    /// <summary>Marking shows the marker at once; the next update applies the marker's own rules again.</summary>
    [HideFromIl2Cpp]
    internal bool SessionMarkHighlighted
    {
        get => m_sessionMarkHighlighted;
        set
        {
            m_sessionMarkHighlighted = value;
            if (value)
                AttemptInteract(eNavMarkerInteractionType.Show);
        }
    }

    [HideFromIl2Cpp]
    public virtual void SetupNavMarker(Component comp)
    {
        m_marker ??= GuiManager.NavMarkerLayer.PrepareGenericMarker(comp.gameObject);
        if (m_marker == null)
        {
            SessionMarkHostRefused = true;
            return;
        }
        m_marker.m_titleText = m_markerTitle;
        m_marker.m_style = m_markerStyle;
        m_marker.m_color = m_markerColor;
        m_marker.m_pinEnabled = m_markerShowPin;
        m_marker.m_alwaysShowTitle = m_markerAlwaysShowTitle;
        m_marker.m_alwaysShowDistance = m_markerAlwaysShowDistance;
        // The marker's own authored alphas and title geometry are the baselines every later apply
        // starts from.
        m_baseAlphaNormal = m_marker.m_alphaNormal;
        m_baseAlphaAimed = m_marker.m_alphaAimed;
        m_titleBaseScale = m_marker.m_title.localScale;
        m_titleBasePosition = m_marker.m_title.localPosition;
        ItemMarkerManager.Register(this);
        ApplyVisuals();
        OnDevUpdate();
    }

    [HideFromIl2Cpp]
    protected void AttemptInteract(eNavMarkerInteractionType interaction)
    {
        if (m_marker != null)
            m_marker.SetVisible(interaction == eNavMarkerInteractionType.Show);
    }

    private void Update()
    {
        if (m_marker == null)
            return;
        OnDevUpdate();
        ApplyVisuals();
    }

    /// <summary>
    /// The full visibility update: the force-visible timer first, then the update mode.
    /// </summary>
    [HideFromIl2Cpp]
    protected virtual void OnDevUpdate()
    {
        if (m_markerForceVisibleTimer >= Clock.Time)
            AttemptInteract(eNavMarkerInteractionType.Show);
        else if (m_markerVisibleUpdateMode == ItemMarkerVisibleUpdateModeType.Manual)
            OnManualUpdate();
        else
        {
            var zone = LocalPlayerAgent?.CourseNode?.m_zone;
            var own = CourseNode?.m_zone;
            bool inZone = zone != null && own != null && own.ID == zone.ID;
            AttemptInteract(inZone || SessionMarkHighlighted ? eNavMarkerInteractionType.Show : eNavMarkerInteractionType.Hide);
        }
    }

    /// <summary>Manual mode: only the session mark shows the marker.</summary>
    [HideFromIl2Cpp]
    protected virtual void OnManualUpdate()
    {
        AttemptInteract(SessionMarkHighlighted ? eNavMarkerInteractionType.Show : eNavMarkerInteractionType.Hide);
    }

    protected virtual void OnDestroy()
    {
        ItemMarkerManager.Unregister(this);
        AttemptInteract(eNavMarkerInteractionType.Hide);
    }

    /// <summary>
    /// Applies opacity, holder scale (with the near-field factor), title compensation and, for a
    /// custom icon drawn Simple, the bottom anchor; reports the placement when diagnostics are on.
    /// The pin and the native marker root are never written.
    /// </summary>
    [HideFromIl2Cpp]
    internal void ApplyVisuals()
    {
        if (m_marker == null)
            return;
        m_marker.m_alphaNormal = MarkerVisualPolicy.CurrentOpacity(m_baseAlphaNormal);
        m_marker.m_alphaAimed = MarkerVisualPolicy.CurrentOpacity(m_baseAlphaAimed);

        var camera = Camera.main;
        float distance = camera != null ? Vector3.Distance(camera.transform.position, m_marker.Position) : float.NaN;
        var layer = GuiManager.NavMarkerLayer;
        float nearField = NearFieldIconScale.Factor(distance, layer.m_markerScaleMaxDistance, layer.m_markerScaleMin);
        float holderScale = MarkerVisualPolicy.CurrentIconScale() * nearField;
        m_marker.m_iconHolder.localScale = new Vector3(holderScale, holderScale, holderScale);

        float baseline = SessionMarkFacilityKind == LG_SecurityDoor_Marker.FacilityKind
            ? MarkerTitleGeometry.SecurityDoorHolderBaseline
            : MarkerTitleGeometry.DefaultHolderBaseline;
        float factor = MarkerTitleGeometry.CompensationFactor(holderScale, baseline);
        m_marker.m_title.localScale = m_titleBaseScale * factor;
        m_marker.m_title.localPosition = m_titleBasePosition * factor;

        var icon = m_marker.m_icon;
        var sprite = icon.sprite;
        bool custom = IconManager.IsCustomIconSprite(sprite);
        bool measured = IconManager.TryGetBottomAnchor(sprite, out var anchor);
        var iconTransform = icon.transform;
        IconAnchorPolicy.TryGetAnchorWrite(in anchor, custom, measured, (int)icon.drawMode,
            iconTransform.localScale.y, iconTransform.lossyScale.y, out var anchorKind, out var localY, out var worldY);
        iconTransform.localPosition = new Vector3(0f, localY, 0f);

        if (!MarkerPlacementDiagnostics.Enabled)
            return;
        MarkerPlacementDiagnostics.Report(new MarkerPlacementSample(
            GetInstanceID(), GetType().Name, m_markerTitle, m_marker.m_trackingObj != null, camera != null,
            distance, holderScale, nearField, custom ? anchor.ContentScale : float.NaN, (int)icon.drawMode,
            anchorKind, localY, worldY, m_marker.Position + new Vector3(0f, worldY, 0f),
            m_marker.m_title.localPosition * holderScale));
    }
}
