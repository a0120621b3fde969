/*
 * Forwards coroutine start and stop to ItemMarkerHost.Instance; StopCoroutine ignores a null
 * handle, so callers may pass one that was never started.
 */
using Il2CppSystem.Collections;
using UnityEngine;

namespace Solrelix.ItemMarker.Framework
{
    public static class CoroutineManager
    {
        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            return ItemMarkerHost.Instance.StartCoroutine(routine);
        }

        public static void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                ItemMarkerHost.Instance.StopCoroutine(routine);
            }
        }
    }
}
