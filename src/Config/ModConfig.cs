/*
 * Binds thirteen settings in five sections of one ConfigFile to static properties, and turns the
 * file's SettingChanged event into the argument-free OnConfigChanged. Init must run before any
 * property is read, since each stays null until then. Listeners are not told which setting
 * changed, so they re-read the properties they use.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace VikingHomage.Config
{
    /// <summary>
    /// Every setting the plug-in reads, bound to the BepInEx config file. OnConfigChanged is raised when any
    /// of them changes.
    /// </summary>
    public static class ModConfig
    {
        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> BaseFavorCap { get; private set; }
        public static ConfigEntry<float> MinFavorToCast { get; private set; }
        public static ConfigEntry<float> DailyDecayRate { get; private set; }
        public static ConfigEntry<float> DiminishingExponent { get; private set; }
        public static ConfigEntry<bool> EnableDormancy { get; private set; }
        public static ConfigEntry<bool> EnableDisfavorPenalties { get; private set; }
        public static ConfigEntry<bool> ShowDisfavorIndicator { get; private set; }
        public static ConfigEntry<bool> EnableBlessingCap { get; private set; }
        public static ConfigEntry<bool> ShowAllSpellsInSpellbook { get; private set; }
        public static ConfigEntry<bool> EnableDebugHubButtons { get; private set; }
        public static ConfigEntry<bool> EnableDebugLogging { get; private set; }
        public static ConfigEntry<KeyCode> SpellRadialHotkey { get; private set; }

        public static event Action OnConfigChanged;

        /// <summary>
        /// Each call subscribes one more SettingChanged handler, so calling it twice raises
        /// OnConfigChanged twice per change.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Turns the mod's features on or off.");
            SpellRadialHotkey = config.Bind("General", "SpellRadialHotkey", KeyCode.G,
                "Opens the offering wheel at a fire, or the deity wheel elsewhere.");
            BaseFavorCap = config.Bind("Favor", "BaseFavorCap", 25f, "Favor cap before any boss; each boss adds 25.");
            // With the defaults, this threshold of 30 is above BaseFavorCap's 25.
            MinFavorToCast = config.Bind("Favor", "MinFavorToCast", 30f,
                "Least favor needed to cast; an awakened deity below it is disfavored.");
            // A fraction, not a percentage: 0.025 is 2.5 percent per day.
            DailyDecayRate = config.Bind("Favor", "DailyDecayRate", 0.025f, "Fraction of favor lost per game day.");
            DiminishingExponent = config.Bind("Favor", "DiminishingExponent", 1f,
                "How steeply offerings lose value near the cap; 0 turns it off.");
            EnableDormancy = config.Bind("Favor", "EnableDormancy", true, "Deities sleep until their first offering.");
            EnableDisfavorPenalties = config.Bind("Favor", "EnableDisfavorPenalties", true,
                "Disfavored deities apply their penalties.");
            ShowDisfavorIndicator = config.Bind("UI", "ShowDisfavorIndicator", true, "Shows disfavor in the hub.");
            EnableBlessingCap = config.Bind("Spells", "EnableBlessingCap", true,
                "Limits active blessings to 1, 2 after The Elder, 3 after Yagluth.");
            ShowAllSpellsInSpellbook = config.Bind("UI", "ShowAllSpellsInSpellbook", false,
                "Lists locked spells in the spellbook.");
            EnableDebugHubButtons = config.Bind("Debug", "EnableDebugHubButtons", false,
                "Adds favor and unlock buttons to the hub and lifts the Eikthyr gate.");
            EnableDebugLogging = config.Bind("Debug", "EnableDebugLogging", false, "Logs sync details.");
            // Sender and arguments are dropped; with no subscribers, the null check makes a change
            // do nothing.
            config.SettingChanged += (_, _) => OnConfigChanged?.Invoke();
        }
    }
}
