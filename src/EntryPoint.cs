/*
 * Creates the localization service at startup, hands it to the marker feature's static
 * Localization slot, and logs how many entries it read.
 */
using Solrelix.ItemMarker.Features;
using Solrelix.ItemMarker.Framework;

namespace Solrelix.ItemMarker
{
    public static class EntryPoint
    {
        public static void Init()
        {
            var localization = new LocalizationService();
            Features.ItemMarker.Localization = localization;
            Logs.LogInfo("Localization: " + localization.EntryCount + " generic texts read from the archived JSON");
        }
    }
}
