/*
 * Fixed catalog of the five deities, each with a display name, a domain and a hint of preferred
 * offerings. It also offers lookup by id and lenient parsing of deity names typed into commands or
 * read from the offering file.
 */
using System;
using VikingHomage.Config;

namespace VikingHomage.Core;

/// <summary>
/// Static catalog of the five deities and their display metadata.
/// </summary>
public sealed class DeityDefinition
{
    public static readonly DeityDefinition[] All = new DeityDefinition[]
    {
        new(DeityId.Odin, "Odin", "Wisdom & Sight", "Deer Trophies, Feathers, Silver"),
        new(DeityId.Thor, "Thor", "Storms & Might", "Troll Trophies, Copper, Black Metal"),
        new(DeityId.Freya, "Freya", "Harvest & Hearth", "Honey, Carrots, Barley, Cloudberries"),
        new(DeityId.Heimdall, "Heimdall", "Watch & Bastion", "Chains, Chitin, Tin, Iron"),
        new(DeityId.Tyr, "Tyr", "Honor & Steel", "Bronze Swords, Fuling Trophies, Iron")
    };

    public DeityId Id { get; }
    public string DisplayName { get; }
    public string Domain { get; }
    public string PreferredHint { get; }

    private DeityDefinition(DeityId id, string displayName, string domain, string preferredHint)
    {
        Id = id;
        DisplayName = displayName;
        Domain = domain;
        PreferredHint = preferredHint;
    }

    /// <summary>
    /// Indexes All by the enum's integer value, so All must stay in DeityId's numeric order; an id
    /// outside the array's range throws.
    /// </summary>
    public static DeityDefinition Get(DeityId id)
    {
        return All[(int)id];
    }

    /// <summary>
    /// Matches names case-insensitively after trimming. Enum.TryParse also accepts numbers, and
    /// IsDefined rejects numbers that have no member, such as "7". On failure deity is set to Odin
    /// and the result is false, so callers must check the return value.
    /// </summary>
    public static bool TryParse(string raw, out DeityId deity)
    {
        if (!string.IsNullOrWhiteSpace(raw) &&
            Enum.TryParse(raw.Trim(), ignoreCase: true, out deity) &&
            Enum.IsDefined(typeof(DeityId), deity))
        {
            return true;
        }

        deity = DeityId.Odin;
        return false;
    }
}
