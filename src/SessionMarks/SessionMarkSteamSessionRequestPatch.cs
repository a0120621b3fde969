/*
 * Harmony postfix on SNet_Core_STEAM.OnP2PSessionRequest that passes the requesting peer's Steam
 * id to SessionMarkRuntime.
 */
using HarmonyLib;
using SNetwork;
using Steamworks;

namespace Solrelix.ItemMarker.SessionMarks
{
    [HarmonyPatch(typeof(SNet_Core_STEAM), "OnP2PSessionRequest")]
    internal static class SessionMarkSteamSessionRequestPatch
    {
        private static void Postfix(P2PSessionRequest_t __0)
        {
            SessionMarkRuntime.OnSteamSessionRequest(__0.m_steamIDRemote.m_SteamID);
        }
    }
}
