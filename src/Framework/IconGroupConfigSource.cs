using System;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// How [Icons] IconGroup resolved from the config file's full text.
    /// </summary>
    public enum IconGroupConfigState
    {
        /// <summary>Key absent from the [Icons] section — genuinely "not configured".</summary>
        MissingEntry,
        /// <summary>Key present with a string value; the value may still be empty.</summary>
        Present
    }

    /// <summary>
    /// What one config reload must do. The decision depends on whether the config
    /// file existed before that same load, because a written default describes the
    /// user's saved state.
    /// </summary>
    public enum IconGroupConfigDecision
    {
        /// <summary>The file did not exist before this load: built-in default.</summary>
        FreshInstallDefault,
        /// <summary>The key is genuinely absent or commented out, even in a written default.</summary>
        Vanilla,
        /// <summary>Use the configured string, including empty or invalid values.</summary>
        UseConfiguredValue
    }

    /// <summary>
    /// Reads the <c>IconGroup</c> key straight from the config file's full text.
    /// BepInEx's ConfigFile.Bind cannot be used for a present/absent decision: its
    /// string overload falls back to the default and WRITES it when the key is
    /// absent, making every key "present" by the time its entry is read.
    /// </summary>
    public static class IconGroupConfigSource
    {
        public const string Section = "Icons";
        public const string Key = "IconGroup";

        /// <summary>
        /// Section and key names match case-insensitively. The first IconGroup line inside [Icons]
        /// wins, and later duplicates are ignored.
        /// </summary>
        public static IconGroupConfigState TryRead(string fileText, out string value)
        {
            value = null;
            if (fileText == null)
                return IconGroupConfigState.MissingEntry;

            string currentSection = string.Empty;
            // CRLF, lone CR and LF endings all split lines. Any empty lines this produces are
            // skipped below.
            foreach (string rawLine in fileText.Replace("\r\n", "\n")
                .Replace('\r', '\n').Split('\n'))
            {
                string line = rawLine.Trim();
                // A commented-out key is skipped here, so it counts as absent rather than present.
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int separator = line.IndexOf('=');
                // A line with no '=', or with nothing before it, is not a key.
                if (separator <= 0) continue;
                if (!string.Equals(line.Substring(0, separator).Trim(), Key,
                    StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(currentSection, Section,
                    StringComparison.OrdinalIgnoreCase)) continue;

                // Everything after the first '=' is the value, so "IconGroup =" reads as Present
                // with an empty value.
                value = line.Substring(separator + 1).Trim();
                return IconGroupConfigState.Present;
            }
            return IconGroupConfigState.MissingEntry;
        }

        /// <summary>
        /// Maps the file's existence before the load and its current key state to
        /// the single boundary decision the runtime applies.
        /// </summary>
        public static IconGroupConfigDecision Decide(bool fileExistedBeforeLoad,
            IconGroupConfigState state)
        {
            // If the file was missing before the load, that wins over whatever the load itself has
            // just written.
            if (!fileExistedBeforeLoad)
                return IconGroupConfigDecision.FreshInstallDefault;
            return state == IconGroupConfigState.Present
                ? IconGroupConfigDecision.UseConfiguredValue
                : IconGroupConfigDecision.Vanilla;
        }

        /// <summary>
        /// Exact boundary value supplied to one resolver call.
        /// </summary>
        public static string ValueFor(IconGroupConfigDecision decision,
            string configuredValue, string freshInstallDefault)
        {
            switch (decision)
            {
                case IconGroupConfigDecision.FreshInstallDefault:
                    return freshInstallDefault;
                case IconGroupConfigDecision.UseConfiguredValue:
                    return configuredValue ?? string.Empty;
                default:
                    // Vanilla yields null, which IconGroupSelection.Resolve treats as a missing
                    // entry. A present but null value becomes empty, which selects the icon root.
                    return null;
            }
        }
    }
}
