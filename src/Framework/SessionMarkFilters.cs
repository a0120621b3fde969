/*
 * Classifies candidate items into session-mark categories and tests them against a parsed
 * SessionMarkPlan. Classify checks the precomputed flags first, then falls back to the key text. A
 * key containing PACK or starting with a refill prefix is a resource pack, and a key with a listed
 * prefix is a key item. Matches accepts a candidate when the plan selects all or its category, or
 * when any effective filter word occurs in its key, display name or archetype. A zone-only plan
 * uses DefaultWords in place of its empty filter list.
 */
namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// The facts classification needs, so the rule stays a pure function.
/// </summary>
public readonly struct SessionMarkItemFacts
{
    public SessionMarkItemFacts(bool isConsumable, bool isResourcePack, bool isCarryKey,
        string? key, string? publicName, string? archetype)
    {
        IsConsumable = isConsumable;
        IsResourcePack = isResourcePack;
        IsCarryKey = isCarryKey;
        Key = key;
        PublicName = publicName;
        Archetype = archetype;
    }

    public bool IsConsumable { get; }
    public bool IsResourcePack { get; }
    public bool IsCarryKey { get; }
    public string? Key { get; }
    public string? PublicName { get; }
    public string? Archetype { get; }
}

public static class SessionMarkFilters
{
    /// <summary>
    /// These are matched as substrings anywhere in a value, not as prefixes, so "RES" hits any
    /// value that contains those letters.
    /// </summary>
    public static readonly string[] DefaultWords = {
        "RES", "KEY_", "BULKHEAD_KEY_", "PID_", "DATA_CUBE_", "CELL_", "FOG_TURBINE",
        "GLP_", "GLP-2", "GLP_2", "PD_", "OSIP_", "HDD_", "DATA_SPHERE_", "ID_", "TERMINAL"
    };

    private static readonly string[] KeyItemPrefixes = {
        "KEY_", "ID_", "BULKHEAD_KEY_", "CELL_", "OSIP_", "FOG_TURBINE", "GLP-2_",
        "PD_", "DATA_CUBE_", "HDD_", "PLANT_", "GLP_", "GLP_2", "DATA_SPHERE_", "PID_"
    };

    /// <summary>
    /// A key containing PACK anywhere counts, for example "AMMO_PACK", regardless of its prefix.
    /// </summary>
    public static bool IsResourceKey(string? key) =>
        !string.IsNullOrEmpty(key) &&
        (key.Contains("PACK", StringComparison.OrdinalIgnoreCase) ||
         key.StartsWith("TOOL_REFILL", StringComparison.OrdinalIgnoreCase) ||
         key.StartsWith("DISINFECT_PACK", StringComparison.OrdinalIgnoreCase));

    public static bool IsKeyItemKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        foreach (var prefix in KeyItemPrefixes)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Classifies one candidate, or null when it is no expedition marker at all.
    /// Consumable is checked before the pack checks.
    /// </summary>
    public static SessionMarkCategory? Classify(in SessionMarkItemFacts facts)
    {
        // Order settles overlaps: a consumable also flagged as a resource pack is Consumable, and
        // a key containing PACK is ResourcePack even when it also has a key-item prefix.
        if (facts.IsConsumable) return SessionMarkCategory.Consumable;
        if (facts.IsResourcePack) return SessionMarkCategory.ResourcePack;
        if (facts.IsCarryKey) return SessionMarkCategory.KeyItem;
        if (IsResourceKey(facts.Key)) return SessionMarkCategory.ResourcePack;
        if (IsKeyItemKey(facts.Key)) return SessionMarkCategory.KeyItem;
        return null;
    }

    /// <summary>
    /// Only facility targets may come from another zone.
    /// </summary>
    public static bool AllowsOtherZone(SessionMarkCategory category) =>
        category is SessionMarkCategory.Facility;

    public static bool IsCategorySelected(in SessionMarkPlan plan, SessionMarkCategory category)
    {
        // Key items and facilities are never selected by category alone; they need All or a
        // matching word.
        if (plan.All) return true;
        return category switch
        {
            SessionMarkCategory.ResourcePack => plan.Resources,
            SessionMarkCategory.Consumable => plan.Consumables,
            _ => false
        };
    }

    public static bool Matches(in SessionMarkPlan plan, SessionMarkCategory category,
        string? key, string? displayName, string? archetype)
    {
        if (plan.All || IsCategorySelected(in plan, category)) return true;
        return AnyWordMatches(in plan, key) ||
               AnyWordMatches(in plan, displayName) ||
               AnyWordMatches(in plan, archetype);
    }

    /// <summary>
    /// An unfiltered plan (only an explicit zone) matches by the default words.
    /// </summary>
    public static string[] EffectiveWords(in SessionMarkPlan plan) => plan.Unfiltered ? DefaultWords : plan.ItemFilters;

    public static bool AnyWordMatches(in SessionMarkPlan plan, string? value)
    {
        // A null or empty value never matches, whatever the plan's words are.
        if (string.IsNullOrEmpty(value)) return false;
        foreach (var word in EffectiveWords(in plan))
        {
            // Empty words are skipped because Contains with an empty string would match every
            // value.
            if (word.Length == 0) continue;
            if (value.Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
