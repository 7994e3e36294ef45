namespace VikingHomage.Core;

/// <summary>
/// The five deities. Values run 0 to 4 in the order of DeityDefinition.All, which Get indexes by (int)id.
/// </summary>
public enum DeityId
{
    Odin = 0,
    Thor = 1,
    Freya = 2,
    Heimdall = 3,
    Tyr = 4
}
