/*
 * Parses a /NB chat line or a bare NB line into a SessionMarkPlan holding options, an explicit
 * zone, category selections and upper-cased item filter words, or an invalid plan with a rejection
 * reason. TryParse first checks the first token against the entry point's token. It then walks the
 * remaining tokens: dash options, then ZONE_n or E_n zone tokens, then prefixes of RESOURCES and
 * CONSUMABLES, and anything else becomes a filter word. A reset must stand alone. Otherwise a plan
 * with nothing narrowing it is widened to All.
 */
namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// A parsed <c>/NB</c> command: what to mark, without deciding whether it may.
/// Rejections are returned, never thrown.
/// </summary>
public readonly struct SessionMarkPlan
{
    internal SessionMarkPlan(bool isValid, SessionMarkRejection rejection,
        SessionMarkEntryPoint entryPoint, bool reset, bool all, bool unfiltered,
        int explicitZoneNumber, string[] itemFilters, bool resources, bool consumables)
    {
        IsValid = isValid;
        Rejection = rejection;
        EntryPoint = entryPoint;
        Reset = reset;
        All = all;
        Unfiltered = unfiltered;
        ExplicitZoneNumber = explicitZoneNumber;
        // A null filter array becomes an empty one, so consumers can enumerate ItemFilters without
        // a null check.
        ItemFilters = itemFilters ?? Array.Empty<string>();
        Resources = resources;
        Consumables = consumables;
    }

    public bool IsValid { get; }
    public SessionMarkRejection Rejection { get; }
    public SessionMarkEntryPoint EntryPoint { get; }

    public bool Reset { get; }
    public bool All { get; }

    /// <summary>
    /// No item or category filter was given, but an explicit zone was.
    /// </summary>
    public bool Unfiltered { get; }
    /// <summary>
    /// Zero when no zone was given; TryParse refuses a zone of zero, so a valid explicit zone is
    /// always positive.
    /// </summary>
    public int ExplicitZoneNumber { get; }
    public string[] ItemFilters { get; }
    public bool Resources { get; }
    public bool Consumables { get; }

    public static string Token(SessionMarkEntryPoint entryPoint) =>
        entryPoint == SessionMarkEntryPoint.Chat ? "/NB" : "NB";

    /// <summary>
    /// Only the first space- or tab-separated token is compared, case-insensitively, so "/nb
    /// ZONE_3" matches for Chat and a bare "NB" matches for the other entry point.
    /// </summary>
    public static bool IsCommandLine(string? line, SessionMarkEntryPoint entryPoint) =>
        SessionMarkCommand.TrySplitFirstToken(line, out var token, out _) &&
        string.Equals(token, Token(entryPoint), StringComparison.OrdinalIgnoreCase);
}

public static class SessionMarkCommand
{
    private const string ResourcesWord = "RESOURCES";
    private const string ConsumablesWord = "CONSUMABLES";

    /// <summary>
    /// A category word needs at least this many typed letters, so a single "r"
    /// or "c" never silently becomes a resources/consumables filter.
    /// </summary>
    private const int CategoryWordMinimumLength = 3;

    public static bool TryParse(string? line, SessionMarkEntryPoint entryPoint, out SessionMarkPlan plan)
    {
        // The starting result is an invalid plan with no rejection reason, which is what a line
        // that is not this command returns.
        plan = Refused(entryPoint, SessionMarkRejection.None);
        if (!SessionMarkPlan.IsCommandLine(line, entryPoint)) return false;

        var tokens = SplitTokens(line, entryPoint);
        var reset = false;
        var all = false;
        var explicitZone = 0;
        var hasExplicitZone = false;
        var resources = false;
        var consumables = false;
        var words = new List<string>();

        foreach (var raw in tokens)
        {
            if (raw.Length == 0) continue;

            if (raw[0] == '-')
            {
                if (string.Equals(raw, "-A", StringComparison.OrdinalIgnoreCase)) { all = true; continue; }
                // -P is accepted and changes nothing in the plan.
                if (string.Equals(raw, "-P", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(raw, "-R", StringComparison.OrdinalIgnoreCase)) { reset = true; continue; }
                if (string.Equals(raw, "-T", StringComparison.OrdinalIgnoreCase))
                {
                    plan = Refused(entryPoint, SessionMarkRejection.TimeoutNotSupported);
                    return false;
                }

                // Any other dash token, including a lone "-", stops parsing with UnknownOption.
                plan = Refused(entryPoint, SessionMarkRejection.UnknownOption);
                return false;
            }

            // Zone tokens are tried before category words, so "E_44" is always a zone and never a
            // filter word.
            if (TryReadZoneNumber(raw, out var zoneNumber))
            {
                if (zoneNumber <= 0)
                {
                    plan = Refused(entryPoint, SessionMarkRejection.ZoneInvalid);
                    return false;
                }
                if (hasExplicitZone)
                {
                    plan = Refused(entryPoint, SessionMarkRejection.ZoneRepeated);
                    return false;
                }
                hasExplicitZone = true;
                explicitZone = zoneNumber;
                continue;
            }

            // A token with a zone prefix but unusable digits, such as "ZONE_", "E_4a" or
            // "ZONE_99999999999", which overflows int, is refused rather than turned into a filter
            // word.
            if (LooksLikeZoneToken(raw))
            {
                plan = Refused(entryPoint, SessionMarkRejection.ZoneInvalid);
                return false;
            }

            // A word can only grow from three letters: "r" is never a resources
            // filter and "c" is never a consumables filter.
            if (raw.Length >= CategoryWordMinimumLength && StartsWithWord(ResourcesWord, raw)) { resources = true; continue; }
            if (raw.Length >= CategoryWordMinimumLength && StartsWithWord(ConsumablesWord, raw)) { consumables = true; continue; }

            words.Add(raw.ToUpperInvariant());
        }

        if (reset)
        {
            // -R must be the only argument apart from -P; any zone, -A, category or word refuses
            // the whole line.
            var hasOtherArguments = hasExplicitZone || all || resources || consumables || words.Count > 0;
            if (hasOtherArguments)
            {
                plan = Refused(entryPoint, SessionMarkRejection.ResetWithArguments);
                return false;
            }

            plan = new SessionMarkPlan(true, SessionMarkRejection.None, entryPoint,
                reset: true, all: false, unfiltered: false, 0, Array.Empty<string>(), false, false);
            return true;
        }

        // Example: "/NB" alone is both everything and everywhere, so All is true; "/NB ZONE_3"
        // leaves All false and sets Unfiltered with zone 3; "/NB CELL" sets neither and keeps CELL
        // as a filter.
        var everything = words.Count == 0 && !all && !resources && !consumables;
        var everywhere = everything && !hasExplicitZone;
        plan = new SessionMarkPlan(true, SessionMarkRejection.None, entryPoint,
            reset: false, all: all || everywhere, unfiltered: everything && hasExplicitZone, explicitZone, words.ToArray(),
            resources, consumables);
        return true;
    }

    private static SessionMarkPlan Refused(SessionMarkEntryPoint entryPoint, SessionMarkRejection rejection) =>
        new(false, rejection, entryPoint, false, false, false, 0, Array.Empty<string>(), false, false);

    /// <summary>
    /// Reads an explicit zone: <c>ZONE_3</c> or <c>E_44</c>, digits only.
    /// </summary>
    internal static bool TryReadZoneNumber(string token, out int number)
    {
        number = 0;
        string digits;
        if (token.StartsWith("ZONE_", StringComparison.OrdinalIgnoreCase))
            digits = token[5..];
        else if (token.StartsWith("E_", StringComparison.OrdinalIgnoreCase))
            digits = token[2..];
        else
            return false;

        // Checking each character first rejects the signs and spaces that int.TryParse would
        // otherwise accept, such as "E_+4" or "E_-4".
        if (digits.Length == 0) return false;
        foreach (var character in digits)
        {
            if (character < '0' || character > '9') return false;
        }

        return int.TryParse(digits, out number);
    }

    private static bool LooksLikeZoneToken(string token) =>
        token.StartsWith("ZONE_", StringComparison.OrdinalIgnoreCase) ||
        token.StartsWith("E_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The typed token must be a prefix of the word, so "RES" and "resou" select resources but
    /// "RESOURCESX" does not.
    /// </summary>
    private static bool StartsWithWord(string word, string token) =>
        word.StartsWith(token, StringComparison.OrdinalIgnoreCase);

    private static string[] SplitTokens(string? line, SessionMarkEntryPoint entryPoint)
    {
        if (string.IsNullOrWhiteSpace(line)) return Array.Empty<string>();
        var trimmed = line.Trim();
        // The command token ends at the first space or tab, whichever comes first.
        var firstSpace = trimmed.IndexOf(' ');
        var firstTab = trimmed.IndexOf('\t');
        if (firstTab >= 0 && (firstSpace < 0 || firstTab < firstSpace)) firstSpace = firstTab;
        if (firstSpace < 0) return Array.Empty<string>();

        return trimmed[(firstSpace + 1)..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    }

    internal static bool TrySplitFirstToken(string? line, out string? token, out string? rest)
    {
        token = null;
        rest = null;
        if (string.IsNullOrWhiteSpace(line)) return false;
        // The line has a non-whitespace character, so after TrimStart the token starts with one
        // and can never be empty here.
        var trimmed = line!.TrimStart();
        var separator = trimmed.IndexOfAny(new[] { ' ', '\t' });
        if (separator < 0)
        {
            token = trimmed;
            rest = string.Empty;
            return token.Length > 0;
        }

        token = trimmed[..separator];
        rest = trimmed[(separator + 1)..];
        return token.Length > 0;
    }
}
