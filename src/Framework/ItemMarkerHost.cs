/*
 * Unity behaviour whose per-frame Update polls for config reloads and then runs the pending
 * icon-group, visual-multiplier and session-mark work.
 */
using Solrelix.ItemMarker.SessionMarks;
using UnityEngine;

namespace Solrelix.ItemMarker.Framework
{
    public class ItemMarkerHost : MonoBehaviour
    {
        public ItemMarkerHost(nint ptr) : base(ptr)
        {
        }

        internal static ItemMarkerHost Instance { get; set; }

        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            ItemMarkerProMax.Plugin.PollConfigReload(now);
            bool applied = false;
            // applied becomes true only if all four steps return. The finally block still reports
            // completion when one of them throws, and the exception then propagates.
            try
            {
                Features.ItemMarker.ProcessPendingIconGroupReload();
                Features.ItemMarker.ProcessPendingMarkerVisualMultipliers();
                SessionMarkRuntime.Tick(now);
                SessionMarkRuntime.ProcessPending(now);
                applied = true;
            }
            finally
            {
                ItemMarkerProMax.Plugin.CompleteConfigHotReload(applied);
            }
        }
    }
}
