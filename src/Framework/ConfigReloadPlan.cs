namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// The settled effect of one config reload: whether the marker icon
    /// group must be re-queued and the multipliers to apply to every live
    /// marker.
    /// </summary>
    public readonly struct ConfigReloadPlan
    {
        public ConfigReloadPlan(bool queueIconGroup, float opacityMultiplier,
            float iconScaleMultiplier)
        {
            QueueIconGroup = queueIconGroup;
            OpacityMultiplier = opacityMultiplier;
            IconScaleMultiplier = iconScaleMultiplier;
        }

        public bool QueueIconGroup { get; }

        public float OpacityMultiplier { get; }

        public float IconScaleMultiplier { get; }
    }

    /// <summary>
    /// Turns the configured, loaded and requested icon groups into a plan; the two multipliers pass
    /// through unchanged.
    /// </summary>
    public static class ConfigReloadPlanner
    {
        /// <summary>
        /// Plans the effect of a (re)load without a requested icon group.
        /// </summary>
        /// <param name="configuredIconGroup">Current configured overlay, or null when none is configured.</param>
        /// <param name="loadedIconGroup">Overlay that loaded successfully last, or null when none did.</param>
        /// <param name="opacityMultiplier">Raw value the settings loader produced.</param>
        /// <param name="iconScaleMultiplier">Raw value the settings loader produced.</param>
        public static ConfigReloadPlan For(
            string configuredIconGroup,
            string loadedIconGroup,
            float opacityMultiplier,
            float iconScaleMultiplier)
        {
            // A null request still goes through the path that treats both groups as present:
            // configured "A", loaded "B" gives true; configured "A", loaded "a" gives false.
            return For(configuredIconGroup, loadedIconGroup, null, opacityMultiplier, iconScaleMultiplier);
        }

        /// <summary>
        /// Plans a reload that may also carry a requested icon group.
        /// </summary>
        public static ConfigReloadPlan For(
            string configuredIconGroup,
            string loadedIconGroup,
            string requestedIconGroup,
            float opacityMultiplier,
            float iconScaleMultiplier)
        {
            return new ConfigReloadPlan(
                NeedsIconReload(configuredIconGroup, loadedIconGroup, requestedIconGroup),
                opacityMultiplier,
                iconScaleMultiplier);
        }

        /// <summary>
        /// Decides whether a reload should queue the icon group, treating both
        /// the configured and the requested group as present.
        /// </summary>
        public static bool NeedsIconReload(string configuredIconGroup, string loadedIconGroup, string requestedIconGroup)
        {
            // Presence is forced true, so a null configured group does not take the
            // none-configured branch; all three null gives false because null matches null.
            return NeedsIconReload(
                true,
                configuredIconGroup,
                loadedIconGroup,
                true,
                requestedIconGroup);
        }

        /// <summary>
        /// Plans a reload where the presence of the configured and the
        /// requested group is given explicitly.
        /// </summary>
        public static ConfigReloadPlan For(
            bool configuredIconGroupPresent,
            string configuredIconGroup,
            string loadedIconGroup,
            bool requestedIconGroupPresent,
            string requestedIconGroup,
            float opacityMultiplier,
            float iconScaleMultiplier)
        {
            return new ConfigReloadPlan(
                NeedsIconReload(
                    configuredIconGroupPresent,
                    configuredIconGroup,
                    loadedIconGroup,
                    requestedIconGroupPresent,
                    requestedIconGroup),
                opacityMultiplier,
                iconScaleMultiplier);
        }

        /// <summary>
        /// Pure decision for whether a reload should queue the icon group.
        /// Without a configured group, it does so when a group is requested or
        /// one is loaded. With a configured group but no request, it always
        /// does. Otherwise it does unless the configured group is already
        /// loaded or matches the request.
        /// </summary>
        public static bool NeedsIconReload(
            bool configuredIconGroupPresent,
            string configuredIconGroup,
            string loadedIconGroup,
            bool requestedIconGroupPresent,
            string requestedIconGroup)
        {
            if (!configuredIconGroupPresent)
            {
                // With nothing configured, a loaded group must be dropped and a request must be
                // served; no request and nothing loaded gives false.
                return requestedIconGroupPresent || loadedIconGroup != null;
            }

            if (!requestedIconGroupPresent)
            {
                // Without a request it always requeues, even when the configured group is already
                // loaded.
                return true;
            }

            // An already-loaded group wins over the request: configured "A", loaded "a", requested
            // "B" gives false.
            if (GroupsMatch(configuredIconGroup, loadedIconGroup))
            {
                return false;
            }

            // Configured "A", loaded "B": requested "a" gives false, requested "C" gives true.
            return !GroupsMatch(configuredIconGroup, requestedIconGroup);
        }

        /// <summary>
        /// Case-insensitive group comparison; two nulls match.
        /// </summary>
        public static bool GroupsMatch(string configuredIconGroup, string loadedIconGroup)
        {
            // Ordinal comparison ignoring case, so the result does not depend on the current
            // culture.
            return string.Equals(configuredIconGroup, loadedIconGroup, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
