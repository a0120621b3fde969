// Stand-in for the host game's global-namespace types: game state, chat, pickup cores, Clock, GuiManager and the nav-marker layer (no rendering).
using System.Runtime.CompilerServices;
using LevelGeneration;
using UnityEngine;

public enum eGameStateName
{
    None,
    Lobby,
    Generating,
    InLevel,
    ExpeditionFail,
    ExpeditionSuccess,
}

public class GameStateManager : Il2CppSystem.Object
{
    public static eGameStateName CurrentStateName { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoChangeState(eGameStateName nextState) => CurrentStateName = nextState;
}

public class PlayerChatManager : Il2CppSystem.Object
{
    public static readonly List<string> SentMessages = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WantToSentTextMessage(Player.PlayerAgent fromPlayer, string message, Player.PlayerAgent toPlayer) =>
        SentMessages.Add(message);
}

public class ConsumablePickup_Core : ItemInLevel
{
}

public class KeyItemPickup_Core : ItemInLevel
{
}

public class CarryItemPickup_Core : ItemInLevel
{
}

public class Clock : Il2CppSystem.Object
{
    public static float Time => UnityEngine.Time.realtimeSinceStartup;
}

public class GuiManager : Il2CppSystem.Object
{
    public static NavMarkerLayer NavMarkerLayer { get; } = new();
}

public class NavMarkerLayer : Il2CppSystem.Object
{
    public float m_markerScaleMaxDistance = 30f;
    public float m_markerScaleMin = 0.4f;
    public readonly List<NavMarker> Markers = new();

    public NavMarker PrepareGenericMarker(GameObject trackingObj)
    {
        var marker = new NavMarker(trackingObj);
        Markers.Add(marker);
        return marker;
    }
}

public class NavMarker : Il2CppSystem.Object
{
    public GameObject m_trackingObj;
    public GameObject m_root;
    public Transform m_iconHolder;
    public SpriteRenderer m_icon;
    public Transform m_title;
    public Transform m_pin;
    public string m_titleText;
    public eNavMarkerStyle m_style;
    public Color m_color = Color.white;
    public float m_alphaNormal = 0.9f;
    public float m_alphaAimed = 0.4f;
    public bool m_pinEnabled;
    public bool m_alwaysShowTitle;
    public bool m_alwaysShowDistance;
    public bool m_visible;

    public NavMarker(GameObject trackingObj)
    {
        m_trackingObj = trackingObj;
        m_root = new GameObject("NavMarker");
        m_iconHolder = Child("IconHolder", m_root.transform);
        m_icon = Child("Icon", m_iconHolder).gameObject.AddComponent<SpriteRenderer>();
        m_title = Child("Title", m_iconHolder);
        m_title.localPosition = new Vector3(0f, 1.5f, 0f);
        m_pin = Child("Pin", m_root.transform);
    }

    public Vector3 Position => m_trackingObj != null ? m_trackingObj.transform.position : m_root.transform.position;

    public void SetVisible(bool visible) => m_visible = visible;

    private static Transform Child(string name, Transform parent)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent);
        return child;
    }
}
