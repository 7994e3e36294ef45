/*
 * Keeps each player's per-deity favor as strings in the player's m_customData: an awakened flag,
 * the favor value and the world time of the last write, which WriteState always writes together.
 * Reads go through GetFavor, which applies exponential decay since the stored timestamp and saves
 * the decayed value, so a read can also write. The cap grows with the number of boss milestones
 * found. Offerings are projected by PreviewOffering and committed by ApplyOffering. Disfavor is
 * never stored; each call derives it from the cap, the configured cast minimum and current favor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using VikingHomage.Config;

namespace VikingHomage.Core;

/// <summary>
/// Handles per-player divine awakening, milestone-capped favor storage, passive decay,
/// diminishing-returns offering economics, and the Disfavor gate.
/// </summary>
public static class FavorEngine
{
    /// <summary>
    /// Immutable result of an offering projection; ApplyOffering returns the same values it
    /// commits, so callers can show them after the write.
    /// </summary>
    public readonly struct OfferingPreview
    {
        public OfferingPreview(float delta, float currentFavor, float newFavor, float cap, float multiplier, bool willAwaken, bool willClearDisfavor)
        {
            Delta = delta;
            CurrentFavor = currentFavor;
            NewFavor = newFavor;
            Cap = cap;
            Multiplier = multiplier;
            WillAwaken = willAwaken;
            WillClearDisfavor = willClearDisfavor;
        }

        public float Delta { get; }
        public float CurrentFavor { get; }
        public float NewFavor { get; }
        public float Cap { get; }
        public float Multiplier { get; }
        public bool WillAwaken { get; }
        public bool WillClearDisfavor { get; }
    }

    /// <summary>
    /// Boss table in progression order: the unique key set on defeat, the trophy prefab that also
    /// counts as proof, and the name shown to players. The index order drives the next-milestone
    /// label and the difficulty rank.
    /// </summary>
    private static readonly (string Key, string TrophyItem, string DisplayName)[] BossMilestones =
    {
        ("defeated_eikthyr", "TrophyEikthyr", "Eikthyr"),
        ("defeated_gdking", "TrophyTheElder", "The Elder"),
        ("defeated_bonemass", "TrophyBonemass", "Bonemass"),
        ("defeated_dragon", "TrophyDragonQueen", "Moder"),
        ("defeated_goblinking", "TrophyGoblinKing", "Yagluth"),
        ("defeated_queen", "TrophySeekerQueen", "The Queen"),
        ("defeated_fader", "TrophyFader", "Fader"),
        ("defeated_frozenking", "TrophyFrozenKing", "Kall Fimbulbringer")
    };

    /// <summary>
    /// Storage keys embed the enum member name, e.g. "VikingHomage_Favor_Thor", so renaming a
    /// DeityId member stops old saved values from being found.
    /// </summary>
    private static string AwakenedKey(DeityId deity) => $"VikingHomage_Awakened_{deity}";
    private static string FavorKey(DeityId deity) => $"VikingHomage_Favor_{deity}";
    private static string LastUpdateKey(DeityId deity) => $"VikingHomage_LastUpdate_{deity}";
    private static string DiscoveredKey(DeityId deity) => $"VikingHomage_Discovered_{deity}";

    /// <summary>
    /// Adds a prefab to the deity's discovered list once, compared case-insensitively, and stores
    /// the whole list as one comma-joined string; a null player or a blank name is ignored.
    /// </summary>
    public static void RecordDiscovery(Player player, DeityId deity, string prefabName)
    {
        if (player == null || string.IsNullOrWhiteSpace(prefabName)) return;
        string key = DiscoveredKey(deity);
        var list = GetDiscoveredPrefabs(player, deity);
        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i], prefabName, StringComparison.OrdinalIgnoreCase)) return;
        }
        list.Add(prefabName);
        player.m_customData[key] = string.Join(",", list);
    }

    /// <summary>
    /// Returns a fresh list parsed from the comma-joined value, trimming entries and dropping empty
    /// ones; a missing key or a null player gives an empty list.
    /// </summary>
    public static List<string> GetDiscoveredPrefabs(Player player, DeityId deity)
    {
        var result = new List<string>();
        if (player == null) return result;
        if (player.m_customData.TryGetValue(DiscoveredKey(deity), out string raw) && !string.IsNullOrWhiteSpace(raw))
        {
            string[] parts = raw.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string val = parts[i].Trim();
                if (!string.IsNullOrEmpty(val)) result.Add(val);
            }
        }
        return result;
    }

    /// <summary>Returns how many of the 8 boss trophies the player has collected (0-8).</summary>
    public static int GetMilestoneTier(Player player)
    {
        if (player == null)
        {
            return 0;
        }

        int count = 0;
        var trophies = player.GetTrophies();
        for (int i = 0; i < BossMilestones.Length; i++)
        {
            var (key, trophyItem, _) = BossMilestones[i];
            // A boss counts if either its unique key or its trophy is present, so owning keys for
            // Eikthyr and The Elder gives tier 2 even after the trophies are gone.
            bool owns = player.HaveUniqueKey(key) || (trophies != null && trophies.Contains(trophyItem));
            if (owns)
            {
                count++;
            }
        }

        return Mathf.Clamp(count, 0, BossMilestones.Length);
    }

    private static float GetBaseFavorCap()
    {
        // Falls back to 25 when the config entry is null.
        return ModConfig.BaseFavorCap?.Value ?? 25f;
    }

    /// <summary>Current per-player cap: base + 25 per defeated boss.</summary>
    public static float GetFavorCap(Player player)
    {
        // With the default base of 25, three bosses give 25 + 75 = 100.
        return GetBaseFavorCap() + (25f * GetMilestoneTier(player));
    }

    /// <summary>Favor threshold below which an awakened deity becomes Disfavored.</summary>
    public static float GetDisfavorThreshold(Player player)
    {
        // The threshold equals the cast minimum and ignores the player argument, so changing
        // MinFavorToCast moves both gates.
        return GetMinFavorToCast();
    }

    /// <summary>Minimum favor a player must have with a deity to cast.</summary>
    public static float GetMinFavorToCast()
    {
        return ModConfig.MinFavorToCast?.Value ?? 30f;
    }

    /// <summary>Human-readable hint for the next milestone the player can claim.</summary>
    public static string GetNextMilestoneLabel(Player player)
    {
        // The next boss is picked by count, not by which bosses are owned: at tier 2 with base 25
        // the label reads "Defeat Bonemass (100 cap)" whichever two bosses were counted.
        int tier = GetMilestoneTier(player);
        float baseCap = GetBaseFavorCap();
        if (tier >= BossMilestones.Length)
        {
            return $"Max Tier ({baseCap + (25f * BossMilestones.Length):F0})";
        }

        float nextCap = baseCap + (25f * (tier + 1));
        return $"Defeat {BossMilestones[tier].DisplayName} ({nextCap:F0} cap)";
    }

    /// <summary>Checks whether the player has defeated a given boss by unique key or trophy item.</summary>
    public static bool HasDefeatedBoss(Player player, string bossKey)
    {
        // An empty key means there is no boss requirement, so it passes even for a null player.
        if (string.IsNullOrEmpty(bossKey))
        {
            return true;
        }

        if (player == null)
        {
            return false;
        }

        var trophies = player.GetTrophies();
        for (int i = 0; i < BossMilestones.Length; i++)
        {
            var (key, trophyItem, _) = BossMilestones[i];
            if (string.Equals(key, bossKey, StringComparison.OrdinalIgnoreCase))
            {
                return player.HaveUniqueKey(key) || (trophies != null && trophies.Contains(trophyItem));
            }
        }

        // Keys not in the table can only be satisfied by the unique key itself.
        return player.HaveUniqueKey(bossKey);
    }

    /// <summary>Human-readable boss name for a unique key, or the key itself when unknown.</summary>
    public static string GetBossDisplayName(string bossKey)
    {
        if (string.IsNullOrEmpty(bossKey))
        {
            return string.Empty;
        }

        for (int i = 0; i < BossMilestones.Length; i++)
        {
            var (key, _, displayName) = BossMilestones[i];
            if (string.Equals(key, bossKey, StringComparison.OrdinalIgnoreCase))
            {
                return displayName;
            }
        }

        return bossKey;
    }

    /// <summary>Difficulty rank for a boss unique key. Higher numbers are defeated later.</summary>
    public static int GetBossDifficultyRank(string bossKey)
    {
        // An empty key ranks 0, table bosses rank 1 to 8 in table order, and unknown keys rank 99
        // so they sort after every known boss.
        if (string.IsNullOrEmpty(bossKey))
        {
            return 0;
        }

        for (int i = 0; i < BossMilestones.Length; i++)
        {
            var (key, _, _) = BossMilestones[i];
            if (string.Equals(key, bossKey, StringComparison.OrdinalIgnoreCase))
            {
                return i + 1;
            }
        }

        return 99;
    }

    /// <summary>Whether a deity has been awakened for this player.</summary>
    public static bool IsAwakened(Player player, DeityId deity)
    {
        if (player == null)
        {
            return false;
        }

        // With dormancy disabled every deity counts as awakened, which also turns on decay and the
        // disfavor check for all of them.
        if (!ModConfig.EnableDormancy.Value)
        {
            return true;
        }

        return player.m_customData.TryGetValue(AwakenedKey(deity), out string raw) && raw == "1";
    }

    /// <summary>Returns the player's current favor with a deity after applying decay.</summary>
    public static float GetFavor(Player player, DeityId deity)
    {
        if (player == null)
        {
            return 0f;
        }

        float cap = GetFavorCap(player);
        float favor = ReadFloat(player, FavorKey(deity), 0f);
        bool awakened = IsAwakened(player, deity);
        double now = GetWorldTimeSeconds();

        // Dormant deities neither decay nor rewrite state here.
        if (!awakened)
        {
            return Mathf.Clamp(favor, 0f, cap);
        }

        // Decay only applies while the deity is currently recognized.
        float decayRate = ModConfig.DailyDecayRate.Value;
        if (decayRate > 0f && favor > 0f)
        {
            // A missing timestamp falls back to now, so elapsed time is zero and nothing decays on
            // that read.
            double last = ReadDouble(player, LastUpdateKey(deity), now);
            double elapsedSec = Math.Max(0d, now - last);
            // Gaps of one second or less are skipped, so back-to-back reads do not rewrite state.
            if (elapsedSec > 1d)
            {
                // Elapsed time is measured in game days, using 1800 seconds per day when no
                // environment manager or day length is available.
                double dayLength = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
                    ? EnvMan.instance.m_dayLengthSec
                    : 1800d;
                double elapsedDays = elapsedSec / dayLength;
                // Example: rate 0.1 with 3600 s elapsed and 1800 s days is 2 days, so favor scales
                // by e^-0.2 ≈ 0.819 and 50 becomes about 40.9.
                favor *= Mathf.Exp((float)(-decayRate * elapsedDays));
                if (favor < 0.01f)
                {
                    favor = 0f;
                }

                // Saving the decayed value with the new timestamp makes the next read decay only
                // from this point, so repeated reads compose to the same total decay.
                WriteState(player, deity, awakened: true, favor: favor, worldTimeSec: now);
            }
        }

        // The clamp applies only to the returned value; the stored favor is not lowered to the cap
        // here.
        return Mathf.Clamp(favor, 0f, cap);
    }

    /// <summary>True when the deity is awakened and currently below the disfavor threshold.</summary>
    public static bool IsDisfavored(Player player, DeityId deity)
    {
        if (player == null || !IsAwakened(player, deity))
        {
            return false;
        }

        float cap = GetFavorCap(player);
        float threshold = GetDisfavorThreshold(player);
        // The cap check keeps low-tier players out of Disfavor: with the defaults a player with no
        // bosses has a cap of 25, below the threshold of 30, so they cannot be Disfavored.
        return cap >= threshold && GetFavor(player, deity) < threshold;
    }

    /// <summary>
    /// Projects what future offerings will be worth without mutating saved player state.
    /// </summary>
    public static OfferingPreview PreviewOffering(Player player, DeityId deity, float baseValue, float multiplier, int count = 1)
    {
        float cap = GetFavorCap(player);
        float currentFavor = GetFavor(player, deity);
        float exponent = ModConfig.DiminishingExponent.Value;

        // A count below 1 is treated as a single offering.
        int totalCount = Mathf.Max(1, count);
        float projectedFavor = currentFavor;

        for (int i = 0; i < totalCount; i++)
        {
            // Each item is scaled by the remaining room to the cap raised to the exponent.
            // Example: cap 50, favor 0, base 12, multiplier 1.5 and exponent 1 give 18, then 18 ×
            // (1 − 18/50) = 11.52, ending at 29.52.
            float roomRatio = cap > 0f ? Mathf.Clamp01(1f - (projectedFavor / cap)) : 0f;
            // An exponent near zero disables diminishing returns, so items add linearly until the
            // clamp at the cap.
            float roomMultiplier = exponent <= 0.0001f ? 1f : Mathf.Pow(roomRatio, exponent);
            float contribution = baseValue * multiplier * roomMultiplier;
            projectedFavor = Mathf.Clamp(projectedFavor + contribution, 0f, cap);
        }

        float delta = Mathf.Max(0f, projectedFavor - currentFavor);
        // Any offering to a dormant deity is reported as awakening it, because ApplyOffering
        // always writes the awakened flag.
        bool awakenNow = !IsAwakened(player, deity);
        // Clearing Disfavor is reported only for deities that are already awakened and whose favor
        // crosses the threshold from below.
        bool clearsDisfavor = !awakenNow && currentFavor < GetDisfavorThreshold(player) && projectedFavor >= GetDisfavorThreshold(player);

        return new OfferingPreview(delta, currentFavor, projectedFavor, cap, multiplier, awakenNow, clearsDisfavor);
    }

    /// <summary>
    /// Applies an offering with diminishing returns near the player's favor cap.
    /// Returns the projected gain that was committed.
    /// </summary>
    public static OfferingPreview ApplyOffering(Player player, DeityId deity, float baseValue, float multiplier, int count = 1)
    {
        OfferingPreview preview = PreviewOffering(player, deity, baseValue, multiplier, count);
        // Commits the projected favor and marks the deity awakened with a fresh timestamp, so
        // decay restarts from this moment.
        WriteState(player, deity, awakened: true, favor: preview.NewFavor, worldTimeSec: GetWorldTimeSeconds());
        return preview;
    }

    /// <summary>Spends favor from a deity, never dropping below zero.</summary>
    public static float SpendFavor(Player player, DeityId deity, float amount)
    {
        float current = GetFavor(player, deity);
        // Negative amounts count as zero and the result floors at zero: spending 50 from 40 leaves
        // 0.
        float favor = Mathf.Max(0f, current - Math.Max(0f, amount));
        // Keeps the current awakened flag, so spending from a dormant deity does not awaken it.
        WriteState(player, deity, awakened: IsAwakened(player, deity), favor: favor, worldTimeSec: GetWorldTimeSeconds());
        return favor;
    }

    /// <summary>Admin helper that sets favor directly and clamps to the player's cap.</summary>
    public static float SetFavor(Player player, DeityId deity, float amount)
    {
        float cap = GetFavorCap(player);
        // Clamped to the current cap, so setting 500 with a cap of 100 stores 100.
        float favor = Mathf.Clamp(amount, 0f, cap);
        WriteState(player, deity, awakened: true, favor: favor, worldTimeSec: GetWorldTimeSeconds());
        return favor;
    }

    /// <summary>Returns a deity back to dormancy and zeroes its stored favor.</summary>
    public static void ResetDeity(Player player, DeityId deity)
    {
        // Writes "0" rather than removing the keys, which keeps the deity dormant while dormancy
        // is enabled.
        WriteState(player, deity, awakened: false, favor: 0f, worldTimeSec: GetWorldTimeSeconds());
    }

    private static double GetWorldTimeSeconds()
    {
        // Without a network instance the time is 0, so a timestamp written then reads as the start
        // of the world.
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
    }

    /// <summary>
    /// Parses with the invariant culture to match how WriteState formats values; a missing or
    /// unparsable value returns the fallback, as ReadDouble does too.
    /// </summary>
    private static float ReadFloat(Player player, string key, float fallback)
    {
        if (player.m_customData.TryGetValue(key, out string raw) &&
            float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
        {
            return value;
        }

        return fallback;
    }

    private static double ReadDouble(Player player, string key, double fallback)
    {
        if (player.m_customData.TryGetValue(key, out string raw) &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return value;
        }

        return fallback;
    }

    /// <summary>
    /// All three keys are written on every call, so the flag, favor and timestamp stay consistent
    /// for the next GetFavor.
    /// </summary>
    private static void WriteState(Player player, DeityId deity, bool awakened, float favor, double worldTimeSec)
    {
        player.m_customData[AwakenedKey(deity)] = awakened ? "1" : "0";
        // Favor is stored in full (round-trip) precision, so decay does not depend on how often it is
        // read, and the timestamp to 2 decimals, both in the invariant culture.
        player.m_customData[FavorKey(deity)] = favor.ToString("R", CultureInfo.InvariantCulture);
        player.m_customData[LastUpdateKey(deity)] = worldTimeSec.ToString("F2", CultureInfo.InvariantCulture);
    }
}
