/*
 * Keeps a case-insensitive table that maps item prefab names to a base favor value and per-deity
 * multipliers, parsed from a small indentation-based YAML subset. Initialize reads the file next
 * to the plugin, or else an embedded resource or the built-in text, writes that default to disk,
 * parses it and registers a network RPC. When the configuration sync event fires on the server,
 * the server sends its raw YAML through the RPC, and clients replace their table with it, so the
 * server's file decides in multiplayer. Lookups then tell whether an item is accepted, rejected or
 * unlisted for a deity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using VikingHomage.Config;

namespace VikingHomage.Core;

/// <summary>
/// Whitelist database of "Divine Offerings" loaded from a simple YAML file.
/// Matched offerings give favor to deities.
/// 
/// Example DivineOfferings.yml:
/// 
/// TrophyDeer:
///   baseValue: 12
///   affinities:
///     Odin: 1.5
///     Freya: 1.25
///     Heimdall: 1.1
/// Feathers:
///   baseValue: 4
///   affinities:
///     Odin: 1.6
///     Freya: 1.2
/// Flint:
///   baseValue: 4
///   affinities:
///     Thor: 1.3
///     Tyr: 1.25
/// Stone:
///   baseValue: 2
///   affinities:
///     Thor: 1.2
///     Heimdall: 1.2
/// Carrot:
///   baseValue: 5
///   affinities:
///     Freya: 1.6
/// Honey:
///   baseValue: 8
///   affinities:
///     Freya: 1.75
///     Odin: 1.25
/// </summary>
public static class OfferingDatabase
{
    /// <summary>
    /// Last-resort text used only when both the file and the embedded resource are absent; it must
    /// stay within the subset that ParseYaml reads.
    /// </summary>
    private const string DefaultYaml =
        "TrophyDeer:\n" +
        "  baseValue: 12\n" +
        "  affinities:\n" +
        "    Odin: 1.5\n" +
        "    Freya: 1.25\n" +
        "    Heimdall: 1.1\n" +
        "Feathers:\n" +
        "  baseValue: 4\n" +
        "  affinities:\n" +
        "    Odin: 1.6\n" +
        "    Freya: 1.2\n" +
        "Flint:\n" +
        "  baseValue: 4\n" +
        "  affinities:\n" +
        "    Thor: 1.3\n" +
        "    Tyr: 1.25\n" +
        "Stone:\n" +
        "  baseValue: 2\n" +
        "  affinities:\n" +
        "    Thor: 1.2\n" +
        "    Heimdall: 1.2\n" +
        "Carrot:\n" +
        "  baseValue: 5\n" +
        "  affinities:\n" +
        "    Freya: 1.6\n" +
        "Honey:\n" +
        "  baseValue: 8\n" +
        "  affinities:\n" +
        "    Freya: 1.75\n" +
        "    Odin: 1.25\n";

    /// <summary>
    /// Keyed case-insensitively, so "honey" and "Honey" name the same entry, and a later duplicate
    /// replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, OfferingEntry> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static CustomRPC _syncRpc;
    /// <summary>
    /// The exact text last parsed, kept so the server can forward it unchanged to clients.
    /// </summary>
    private static string _rawYaml = string.Empty;

    public sealed class OfferingEntry
    {
        public string PrefabName { get; }
        public float BaseValue { get; set; }
        /// <summary>
        /// A deity missing from this map uses multiplier 1; a value of 0 or below marks the item as
        /// rejected by that deity.
        /// </summary>
        public Dictionary<DeityId, float> Affinities { get; } = new();

        public OfferingEntry(string prefabName, float baseValue)
        {
            PrefabName = prefabName;
            BaseValue = baseValue;
        }
    }

    public static int Count => Entries.Count;

    /// <summary>
    /// Loads DivineOfferings.yml located inside the plugin directory.
    /// If the file is missing, a bootstrap default is written so players can customize it.
    /// </summary>
    public static void Initialize(string pluginDirectory)
    {
        string path = Path.Combine(pluginDirectory, "DivineOfferings.yml");

        if (File.Exists(path))
        {
            _rawYaml = File.ReadAllText(path);
        }
        else
        {
            // The embedded resource is tried before the constant, and whichever is used is written
            // out so it can be edited later. A failed write only logs a warning, and the text is
            // still parsed.
            _rawYaml = LoadEmbeddedDefaultYaml() ?? DefaultYaml;
            try
            {
                File.WriteAllText(path, _rawYaml);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[OfferingDatabase] Could not write default DivineOfferings.yml: {ex.Message}");
            }
        }

        ParseYaml(_rawYaml);

        // The RPC is registered only once, even if Initialize runs again.
        if (_syncRpc == null)
        {
            _syncRpc = NetworkManager.Instance.AddRPC(
                "VikingHomage_SyncOfferings",
                OnServerReceiveOfferings,
                OnClientReceiveOfferings);
        }

        // Shutdown removes this handler again.
        SynchronizationManager.OnConfigurationSynchronized += OnConfigSynchronized;
    }

    public static void Shutdown()
    {
        SynchronizationManager.OnConfigurationSynchronized -= OnConfigSynchronized;
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends in ".DivineOfferings.yml" and returns null
    /// if there is none or its stream is null.
    /// </summary>
    private static string LoadEmbeddedDefaultYaml()
    {
        Assembly assembly = typeof(OfferingDatabase).Assembly;
        string[] resources = assembly.GetManifestResourceNames();
        foreach (string resource in resources)
        {
            if (resource.EndsWith(".DivineOfferings.yml", StringComparison.OrdinalIgnoreCase))
            {
                using Stream stream = assembly.GetManifestResourceStream(resource);
                if (stream == null)
                {
                    return null;
                }

                using StreamReader reader = new(stream);
                return reader.ReadToEnd();
            }
        }

        return null;
    }

    public static bool IsWhitelisted(string prefabName)
    {
        return !string.IsNullOrEmpty(prefabName) && Entries.ContainsKey(prefabName);
    }

    /// <summary>True when the database explicitly marks this prefab as a rejected tribute for the deity.</summary>
    public static bool IsRejectedByDeity(string prefabName, DeityId deity)
    {
        if (string.IsNullOrEmpty(prefabName) || !Entries.TryGetValue(prefabName, out OfferingEntry entry))
        {
            return false;
        }

        // Only an explicit affinity of 0 or below counts as rejection; unlisted items and unlisted
        // deities are not rejected.
        return entry.Affinities.TryGetValue(deity, out float multiplier) && multiplier <= 0f;
    }

    /// <summary>
    /// Succeeds only for listed items with a positive base value and a positive multiplier.
    /// Example: Carrot for Thor gives base 5 and multiplier 1, since Thor is not listed. An
    /// affinity of 0 returns false with multiplier 0.
    /// </summary>
    public static bool TryEvaluateOffering(string prefabName, DeityId deity, out float baseValue, out float multiplier)
    {
        baseValue = 0f;
        multiplier = 1f;

        if (string.IsNullOrEmpty(prefabName) || !Entries.TryGetValue(prefabName, out OfferingEntry entry))
        {
            return false;
        }

        baseValue = entry.BaseValue;
        multiplier = entry.Affinities.TryGetValue(deity, out float mult) ? mult : 1f;
        if (multiplier <= 0f)
        {
            multiplier = 0f;
            return false;
        }

        return baseValue > 0f;
    }

    public static IEnumerable<string> GetAllPrefabNames()
    {
        // Returns the dictionary's live key collection, so it reflects later reparses.
        return Entries.Keys;
    }

    private static void OnConfigSynchronized(object sender, ConfigurationSynchronizationEventArgs e)
    {
        // Only the server sends, and only once the RPC exists.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || _syncRpc == null)
        {
            return;
        }

        ZPackage package = new();
        package.Write(_rawYaml);
        // Target 0 is the routed-RPC id for everybody, so every connected peer receives the text.
        _syncRpc.SendPackage(0L, package);
    }

    private static IEnumerator OnServerReceiveOfferings(long sender, ZPackage package)
    {
        // The server ignores anything sent to it; its table comes only from its own file.
        yield break;
    }

    private static IEnumerator OnClientReceiveOfferings(long sender, ZPackage package)
    {
        // A host that is also a client skips its own broadcast, so its local table is not
        // reparsed.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            yield break;
        }

        if (package == null || package.Size() <= 0)
        {
            yield break;
        }

        string yaml = package.ReadString();
        // Blank text is ignored so an empty package cannot wipe the table; any other text replaces
        // the whole table.
        if (!string.IsNullOrWhiteSpace(yaml))
        {
            _rawYaml = yaml;
            ParseYaml(_rawYaml);
            if (ModConfig.EnableDebugLogging.Value)
            {
                Plugin.Log.LogInfo($"[OfferingDatabase] Synced {Entries.Count} offerings from server.");
            }
        }

        yield break;
    }

    private static void ParseYaml(string yamlText)
    {
        // Clears the table first, so every parse fully replaces it, including after a server sync.
        Entries.Clear();
        OfferingEntry current = null;
        bool readingAffinities = false;

        using var reader = new StringReader(yamlText);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            // Everything after a '#' is dropped, so a '#' inside a key or value also cuts the line
            // at that point.
            int comment = line.IndexOf('#');
            if (comment >= 0)
            {
                line = line[..comment];
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Only spaces count as indentation; a tab-indented line has indent 0.
            int indent = 0;
            while (indent < line.Length && line[indent] == ' ')
            {
                indent++;
            }

            string trimmed = line.Trim();

            // Top-level key = prefab name
            if (indent == 0 && trimmed.EndsWith(":", StringComparison.Ordinal))
            {
                // A line at indent 0 ending in ':' starts a new entry whose base is 0 until a
                // baseValue line sets it.
                string name = trimmed[..^1].Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    current = new OfferingEntry(name, 0f);
                    Entries[name] = current;
                    readingAffinities = false;
                }
                continue;
            }

            // Lines before the first entry are skipped.
            if (current == null)
            {
                continue;
            }

            int colon = trimmed.IndexOf(':');
            // Lines with no key before the colon are skipped.
            if (colon <= 0)
            {
                continue;
            }

            string key = trimmed[..colon].Trim();
            string value = trimmed[(colon + 1)..].Trim();

            // Indent 0 to 2 is entry level and anything deeper is nested; for example "
            // baseValue: 12" sets the base and "    Odin: 1.5" sets Affinities[Odin] to 1.5.
            if (indent <= 2)
            {
                // Entry-level key
                if (string.Equals(key, "baseValue", StringComparison.OrdinalIgnoreCase))
                {
                    readingAffinities = false;
                    // An unparsable base leaves the previous value, which is 0 for a new entry.
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float bv))
                    {
                        current.BaseValue = bv;
                    }
                }
                else if (string.Equals(key, "affinities", StringComparison.OrdinalIgnoreCase))
                {
                    readingAffinities = true;
                }
            }
            else
            {
                // Nested affinity
                if (readingAffinities &&
                    DeityDefinition.TryParse(key, out DeityId deity) &&
                    float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float mult))
                {
                    current.Affinities[deity] = mult;
                }
            }
        }
    }
}
