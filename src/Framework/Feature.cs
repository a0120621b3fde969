namespace Solrelix.ItemMarker.Framework;

public abstract class Feature
{
    public abstract string Name { get; }

    /// <summary>
    /// Static, so one service is shared by every feature.
    /// </summary>
    public static ILocalizationService Localization { get; set; }

    public virtual void Init()
    {
        // Intentionally left empty: lifecycle callbacks are optional feature hooks.
    }

    /// <summary>
    /// Receives the eGameStateName value cast to int.
    /// </summary>
    public virtual void OnGameStateChanged(int state)
    {
        // Intentionally left empty: lifecycle callbacks are optional feature hooks.
    }

    public virtual void OnGameDataInitialized()
    {
        // Intentionally left empty: lifecycle callbacks are optional feature hooks.
    }
}
