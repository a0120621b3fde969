namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// The text lookup that features use through Feature.Localization.
/// </summary>
public interface ILocalizationService
{
    string Language { get; set; }

    int EntryCount { get; }

    string GetById(int id);
}
