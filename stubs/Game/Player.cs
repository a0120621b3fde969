// Stand-in for the host game's Player namespace: PlayerAgent, PlayerManager, PlayerPingTarget.
using AIGraph;
using LevelGeneration;
using UnityEngine;

namespace Player
{
    public class PlayerAgent : MonoBehaviour
    {
        public AIG_CourseNode CourseNode { get; set; }
    }

    public class PlayerManager : Il2CppSystem.Object
    {
        public static PlayerAgent LocalPlayerAgent { get; set; }

        public static PlayerAgent GetLocalPlayerAgent() => LocalPlayerAgent;
    }

    public class PlayerPingTarget : MonoBehaviour
    {
        public eNavMarkerStyle m_pingTargetStyle;
    }
}
