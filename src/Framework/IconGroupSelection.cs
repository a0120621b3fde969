using System;
using System.IO;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Outcome of resolving the user's icon group configuration against the
    /// directories that are actually installed on disk.
    /// </summary>
    public readonly struct IconGroupResolution
    {
        public IconGroupResolution(
            string groupName,
            string directoryPath,
            bool selectionValid,
            bool available,
            bool usedFallback,
            string diagnostic,
            IconGroupFallbackReason fallbackReason,
            string requestedGroup,
            bool isRootGroup)
        {
            GroupName = groupName;
            DirectoryPath = directoryPath;
            SelectionValid = selectionValid;
            Available = available;
            UsedFallback = usedFallback;
            Diagnostic = diagnostic;
            FallbackReason = fallbackReason;
            RequestedGroup = requestedGroup;
            IsRootGroup = isRootGroup;
        }

        /// <summary>
        /// Group used for lookups after validation. Empty when no group is
        /// configured.
        /// </summary>
        public string GroupName { get; }

        /// <summary>Absolute directory that supplies icons for this resolution.</summary>
        public string DirectoryPath { get; }

        /// <summary>False if the configured value was rejected (illegal name, etc.).</summary>
        public bool SelectionValid { get; }

        /// <summary>True when DirectoryPath exists on disk right now.</summary>
        public bool Available { get; }

        /// <summary>True when a fallback source was used.</summary>
        public bool UsedFallback { get; }

        /// <summary>Human-readable explanation for logging/diagnostics.</summary>
        public string Diagnostic { get; }

        /// <summary>Structured cause when the configured group could not be used.</summary>
        public IconGroupFallbackReason FallbackReason { get; }

        /// <summary>
        /// The configured group value as requested, which may differ from GroupName.
        /// </summary>
        public string RequestedGroup { get; }

        /// <summary>
        /// True when the icon root itself supplies the icons (GroupName is
        /// RootGroupName, DirectoryPath == root).
        /// </summary>
        public bool IsRootGroup { get; }
    }

    /// <summary>
    /// Resolution rules for <c>[Icons] IconGroup</c> against the icon root on disk.
    ///
    /// A missing or unknown icon group does not fall back to the icon root:
    /// no icon group is loaded and every marker keeps the game marker icon.
    /// </summary>
    public static class IconGroupSelection
    {
        /// <summary>
        /// Icon groups shipped with the mod.
        /// </summary>
        public static readonly string[] BuiltInGroups =
        {
            "Helldivers2V2",
            "Helldivers2",
            "Minecraft",
        };

        /// <summary>
        /// Besides being the fresh-install choice, this name decides the failure reason when a
        /// group is not installed.
        /// </summary>
        public const string DefaultGroup = "Helldivers2V2";

        /// <summary>
        /// Group name reported when icons are loaded directly from the icon root.
        /// </summary>
        public const string RootGroupName = "icons";

        /// <summary>
        /// Resolves the configured group name to an absolute directory. A null
        /// value (config key absent) means no icon group is loaded; an empty
        /// value selects the icon root.
        /// </summary>
        public static IconGroupResolution Resolve(string iconsRoot, string configuredGroup)
        {
            // Becomes the empty string for a null or blank root, or when GetFullPath throws.
            string normalizedRoot = NormalizeRoot(iconsRoot);

            // An empty value selects the icon root directory itself.
            // A missing key is vanilla mode — never the root icons.
            if (configuredGroup is null)
                return ResolveMissingEntry(normalizedRoot);

            string normalized = NormalizeGroupName(configuredGroup, out IconGroupFallbackReason rejection);
            // Empty, whitespace-only and quote-only values select the icon root itself. Only null
            // means vanilla.
            if (rejection == IconGroupFallbackReason.MissingConfiguration)
                return ResolveIconRoot(normalizedRoot, configuredGroup);

            if (normalized is not null)
            {
                // The match is case-insensitive and returns the on-disk spelling, so GroupName may
                // differ in case from RequestedGroup.
                string installed = FindInstalledGroup(normalizedRoot, normalized);
                if (installed is not null)
                {
                    string candidate = Path.Combine(normalizedRoot, installed);
                    // The combined path gets a second containment check. Failing it is reported as
                    // IllegalName.
                    if (!IsInsideRoot(normalizedRoot, candidate))
                        rejection = IconGroupFallbackReason.IllegalName;
                    else
                    {
                        // The folder was listed a moment earlier but may be gone now. That case
                        // keeps SelectionValid true and reports DirectoryMissing.
                        bool available = Directory.Exists(candidate);
                        string diagnostic = available
                            ? null
                            : $"Icon group directory '{candidate}' is missing; no icon group is loaded " +
                              "and every marker keeps the game marker icon.";
                        return new IconGroupResolution(
                            groupName: installed,
                            directoryPath: candidate,
                            selectionValid: true,
                            available: available,
                            usedFallback: false,
                            diagnostic: diagnostic,
                            fallbackReason: available ? IconGroupFallbackReason.None : IconGroupFallbackReason.DirectoryMissing,
                            requestedGroup: configuredGroup,
                            isRootGroup: false);
                    }
                }
                else
                {
                    // A missing default group counts as a missing directory. Any other uninstalled
                    // name is unknown.
                    rejection = string.Equals(normalized, DefaultGroup, StringComparison.OrdinalIgnoreCase)
                        ? IconGroupFallbackReason.DirectoryMissing
                        : IconGroupFallbackReason.UnknownGroup;
                }
            }

            // Reached both for rejected names (normalized is null) and for names with no installed
            // folder.
            return ResolveUnavailable(normalizedRoot, configuredGroup, normalized, rejection);
        }

        private static IconGroupResolution ResolveUnavailable(
            string root,
            string configuredGroup,
            string normalized,
            IconGroupFallbackReason reason)
        {
            string group = normalized ?? string.Empty;
            // For a rejected name the reported directory is the root. For an uninstalled name it
            // is the path the group would have, which does not exist.
            string directory = normalized is null ? root : Path.Combine(root, normalized);
            string installed = DescribeInstalled(root);
            string diagnostic = reason switch
            {
                IconGroupFallbackReason.IllegalName =>
                    $"Unknown icon group '{configuredGroup}'; it is not a plain folder name (no path separators or '..'). " +
                    $"No icon group is loaded and every marker keeps the game marker icon. Installed groups: {installed}.",
                IconGroupFallbackReason.DirectoryMissing =>
                    $"Icon group directory '{directory}' is missing; no icon group is loaded and every marker keeps the game marker icon. " +
                    $"Installed groups: {installed}.",
                _ =>
                    $"Unknown icon group '{configuredGroup}'; no icon group is loaded and every marker keeps the game marker icon. " +
                    $"Installed groups: {installed}.",
            };
            return new IconGroupResolution(
                groupName: group,
                directoryPath: directory,
                selectionValid: false,
                available: false,
                usedFallback: false,
                diagnostic: diagnostic,
                fallbackReason: reason,
                requestedGroup: configuredGroup,
                isRootGroup: false);
        }

        /// <summary>
        /// SelectionValid and Available are both false, so nothing is loaded, not even from the
        /// root.
        /// </summary>
        private static IconGroupResolution ResolveMissingEntry(string root)
        {
            const string diagnostic =
                "No [Icons] IconGroup is configured in this config file (the key is absent or commented out); " +
                "no icon group is loaded and every marker keeps the game marker icon. " +
                "Add e.g. 'IconGroup = Helldivers2V2' to select a shipped group.";
            return new IconGroupResolution(
                groupName: string.Empty,
                directoryPath: root,
                selectionValid: false,
                available: false,
                usedFallback: false,
                diagnostic: diagnostic,
                fallbackReason: IconGroupFallbackReason.MissingConfigurationEntry,
                requestedGroup: null,
                isRootGroup: false);
        }

        private static IconGroupResolution ResolveIconRoot(string root, string requestedGroup)
        {
            // An empty root, meaning normalization failed, never counts as available.
            bool available = root.Length > 0 && Directory.Exists(root);
            string diagnostic = available
                ? null
                : $"Icon root directory '{root}' is missing; no icon can be loaded from it.";
            return new IconGroupResolution(
                groupName: RootGroupName,
                directoryPath: root,
                selectionValid: true,
                available: available,
                usedFallback: false,
                diagnostic: diagnostic,
                fallbackReason: available ? IconGroupFallbackReason.None : IconGroupFallbackReason.DirectoryMissing,
                requestedGroup: requestedGroup,
                isRootGroup: true);
        }

        /// <summary>
        /// Validates and normalizes a configured group value.
        /// </summary>
        /// <param name="configuredGroup">Raw value from config.</param>
        /// <param name="rejection">Set when the value is rejected and normalization fails.</param>
        /// <returns>The accepted folder name, or null when rejected.</returns>
        public static string NormalizeGroupName(string configuredGroup, out IconGroupFallbackReason rejection)
        {
            rejection = IconGroupFallbackReason.None;
            // Null input also ends as MissingConfiguration here, but Resolve handles null before
            // calling this method.
            string trimmed = configuredGroup?.Trim();

            if (string.IsNullOrEmpty(trimmed))
            {
                rejection = IconGroupFallbackReason.MissingConfiguration;
                return null;
            }

            // Strip surrounding quotes if present, then trim again.
            trimmed = trimmed.Trim(new[] { '"', '\'' }).Trim();

            // A value such as "" or ' ' in quotes is empty after stripping, so it also selects the
            // root.
            if (trimmed.Length == 0)
            {
                rejection = IconGroupFallbackReason.MissingConfiguration;
                return null;
            }

            if (trimmed == "." || trimmed == "..")
            {
                rejection = IconGroupFallbackReason.IllegalName;
                return null;
            }

            // Any "..", even inside a name such as "a..b", is rejected. A trailing dot is rejected
            // too, because Windows drops it when resolving the path.
            if (trimmed.Contains("..") ||
                trimmed.Contains('/') ||
                trimmed.Contains('\\') ||
                trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                trimmed.EndsWith(".", StringComparison.Ordinal) ||
                Path.IsPathRooted(trimmed))
            {
                rejection = IconGroupFallbackReason.IllegalName;
                return null;
            }

            return trimmed;
        }

        /// <summary>
        /// Lists immediate subdirectory names under the icon root, sorted
        /// case-insensitively. Returns an empty array when the root is missing.
        /// </summary>
        public static string[] GetInstalledGroups(string iconsRoot)
        {
            string root = NormalizeRoot(iconsRoot);
            // A missing root and a failed scan both give an empty list, which makes every
            // configured name unknown.
            if (root.Length == 0 || !Directory.Exists(root))
                return Array.Empty<string>();

            try
            {
                string[] subDirectories = Directory.GetDirectories(root);
                string[] names = new string[subDirectories.Length];
                for (int i = 0; i < subDirectories.Length; i++)
                    names[i] = Path.GetFileName(subDirectories[i]);

                // The order is stable and case-insensitive, so diagnostics and lookups are the
                // same on every run.
                Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                return names;
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns true when <paramref name="candidatePath"/> is a descendant of
        /// the icon root, comparing full paths only.
        /// </summary>
        public static bool IsInsideRoot(string iconsRoot, string candidatePath)
        {
            if (string.IsNullOrWhiteSpace(iconsRoot) || string.IsNullOrWhiteSpace(candidatePath))
                return false;

            try
            {
                // Trailing separators are trimmed so that "root" and "root" followed by a
                // separator compare equal.
                string rootFullPath = Path.GetFullPath(iconsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string candidateFullPath = Path.GetFullPath(candidatePath);

                // The root is not inside itself: a path no longer than the root returns false.
                if (candidateFullPath.Length <= rootFullPath.Length)
                    return false;

                // The comparison is case-insensitive, to match the case-insensitive group lookup.
                if (!candidateFullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                    return false;

                // The character after the prefix must be a separator, so "icons2/x" is not inside
                // "icons".
                char boundary = candidateFullPath[rootFullPath.Length];
                return boundary == Path.DirectorySeparatorChar || boundary == Path.AltDirectorySeparatorChar;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string FindInstalledGroup(string root, string normalizedName)
        {
            foreach (string installed in GetInstalledGroups(root))
            {
                // If two folders differ only in case, the first in sorted order wins.
                if (string.Equals(installed, normalizedName, StringComparison.OrdinalIgnoreCase))
                    return installed;
            }

            return null;
        }

        /// <summary>
        /// The empty string is the shared "no usable root" value, and callers test Length == 0 for
        /// it.
        /// </summary>
        private static string NormalizeRoot(string iconsRoot)
        {
            if (string.IsNullOrWhiteSpace(iconsRoot))
                return string.Empty;

            try
            {
                return Path.GetFullPath(iconsRoot);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string DescribeInstalled(string root)
        {
            string[] installed = root.Length == 0 ? Array.Empty<string>() : GetInstalledGroups(root);
            return installed.Length == 0 ? "<none>" : string.Join(", ", installed);
        }
    }
}
