/*
 * Finds the course node of the level area that encloses a component by searching its parents,
 * returning null when the component or area is missing or the lookup throws.
 */
using System;
using AIGraph;
using Solrelix.ItemMarker.Features;
using LevelGeneration;
using UnityEngine;

namespace Solrelix.ItemMarker.Features;

internal static class SessionMarkFacilityNode
{
    internal static AIG_CourseNode AreaOf(Component comp)
    {
        if (comp == null)
            return null;
        try
        {
            LG_Area area = comp.GetComponentInParent<LG_Area>();
            return area != null ? area.m_courseNode : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
