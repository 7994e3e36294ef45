/*
 * Holds the fixed set of deity spells with built-in default stats, lets a DivineSpells.yml file
 * override those stats, and answers which spells a player has unlocked. The static constructor
 * builds All and a case-insensitive id index and renders every description. Initialize then loads
 * the YAML from the plugin folder, or from an embedded default that it also writes to disk, and
 * parses it into the same SpellDefinition objects. It also registers a sync RPC. When Jotunn
 * finishes configuration sync on the server, the raw YAML text is sent out, and clients parse it
 * and re-register status effects. Unlock checks read a per-player debug override before falling
 * back to FavorEngine's awakening and boss checks, and the per-deity lists are ordered by boss
 * rank, favor cost and name.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace VikingHomage.Core
{
    /// <summary>
    /// One spell's identity and tunable numbers. Id, Deity, DisplayName and EmoteName are fixed by
    /// the constructor. Every stat has a setter so that ParseYaml can overwrite the shared instance
    /// in place, and Description is text derived from those stats.
    /// </summary>
    public sealed class SpellDefinition
    {
        public string Id { get; }
        public DeityId Deity { get; }
        public string DisplayName { get; }
        public string EmoteName { get; }
        /// <summary>
        /// Settable because YAML may override it; ParseYaml floors it at 0.
        /// </summary>
        public float FavorCost { get; set; }
        /// <summary>
        /// ParseYaml sets this to null when the YAML value is empty or "none". The value is passed
        /// unchanged to FavorEngine.HasDefeatedBoss and GetBossDifficultyRank.
        /// </summary>
        public string RequiredBossKey { get; set; }

        // Gameplay spell timing/stats loaded from DivineSpells.yml.
        public float DurationSeconds { get; set; }
        /// <summary>
        /// Read by RefreshDescription for odin_ravens_eye and heimdall_vigil; ParseYaml floors it
        /// at 1.
        /// </summary>
        public float Range { get; set; }
        /// <summary>
        /// ParseYaml floors this at 1.
        /// </summary>
        public float BounceRange { get; set; }
        /// <summary>
        /// ParseYaml floors this at 0; the chain-lightning description prints it as the arc count.
        /// </summary>
        public int Bounces { get; set; }
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float Damage { get; set; }
        /// <summary>
        /// ParseYaml floors this at 0.5; descriptions print it with "0.#", so 7.5 shows as "7.5m".
        /// </summary>
        public float Radius { get; set; }
        /// <summary>
        /// ParseYaml floors this at 1.
        /// </summary>
        public int Steps { get; set; }
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float StaggerMultiplier { get; set; }
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float PushForce { get; set; }

        /// <summary>
        /// A default of 1 means no reduction. The steel-skin text shows (1 - 0.75) * 100 = 25% for
        /// the built-in 0.75, and ParseYaml clamps the value to 0.05..2.
        /// </summary>
        public float PhysicalDamageMultiplier { get; set; } = 1f;
        /// <summary>
        /// A default of 3 gives the forgefire text "3x speed"; ParseYaml floors it at 1.
        /// </summary>
        public float SpeedMultiplier { get; set; } = 3f;
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float SpeedBonusPercent { get; set; }
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float HealthRegenBonusPercent { get; set; }
        /// <summary>
        /// ParseYaml clamps this to 0..100.
        /// </summary>
        public float RemainingTimeReductionPercent { get; set; }
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float YieldBonusPercent { get; set; } = 25f;
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float AttackSpeedBonusPercent { get; set; } = 25f;
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float MeleeDamageBonusPercent { get; set; } = 25f;
        /// <summary>
        /// ParseYaml floors this at 0.
        /// </summary>
        public float FireDamage { get; set; } = 25f;
        /// <summary>
        /// ParseYaml clamps this to 1..100.
        /// </summary>
        public float HealPercent { get; set; } = 50f;
        /// <summary>
        /// Only changed by a YAML value that bool.TryParse accepts: "true" or "false" in any letter
        /// case. Any other text leaves it as it was.
        /// </summary>
        public bool AllowMetals { get; set; }
        /// <summary>
        /// Only RefreshDescription writes this, so it stays stale until that method runs after a
        /// stat changes.
        /// </summary>
        public string Description { get; private set; } = string.Empty;

        /// <summary>
        /// Sets only identity, cost and boss key. Every other stat keeps its property default
        /// unless the catalog's object initializer or the YAML sets it.
        /// </summary>
        public SpellDefinition(
            string id,
            DeityId deity,
            string displayName,
            float favorCost,
            string emoteName,
            string requiredBossKey = null)
        {
            Id = id;
            Deity = deity;
            DisplayName = displayName;
            FavorCost = favorCost;
            EmoteName = emoteName;
            RequiredBossKey = requiredBossKey;
        }

        /// <summary>
        /// Rebuilds the tooltip text from the current stats. The static constructor calls it for
        /// every spell, and ParseYaml calls it again after each parse so the text matches
        /// overridden numbers.
        /// </summary>
        public void RefreshDescription()
        {
            // Switches to minutes at 60 seconds or more. For example, 600 gives "10 minutes", 90
            // gives "1.5 minutes", 14 gives "14 seconds", and a spell with no duration set gives
            // "0 seconds".
            var durationText = DurationSeconds >= 60f
                ? $"{DurationSeconds / 60f:0.#} minutes"
                : $"{DurationSeconds:0} seconds";

            // An id with no matching case falls to the discard arm and keeps the current
            // Description, which is empty for a new instance.
            Description = Id switch
            {
                "odin_ravens_eye" => $"Send your sight soaring above the canopy for up to {durationText} (within {Range:0}m) to scout terrain and foes.",
                "odin_shroud" => $"Wrap yourself in Odin's twilight veil for {durationText}, moving unseen by beasts and monsters until you strike or suffer a blow.",
                "odin_ravens_wings" => $"Borrow the raven's lightness for {durationText}, gliding gently off high peaks and taking no fall damage.",
                "odin_daybreak" => "Invoke the Allfather at dusk or night to banish the darkness and hasten the dawn.",
                "odin_fortune" => $"For {durationText}, Odin's favor blesses your spoils, granting +{YieldBonusPercent:0}% gathering, mining, woodcutting, and monster drops.",
                "thor_erosion" => $"Summon a howling tempest that carves high ground within {Radius:0.#}m down to the level beneath your boots.",
                "thor_forgefire" => $"For {durationText}, storm-sparks fan nearby smelters, kilns, and windmills within {Radius:0.#}m to {SpeedMultiplier:0.#}x speed.",
                "thor_earthshatter" => $"Strike the earth with thunderous force, dealing {Damage:0} pickaxe damage to rocks and ore veins within {Radius:0.#}m.",
                "thor_reforge" => "Channel Thor's smithing spark to mend your equipped weapon, shield, tools, and armor in the field.",
                "thor_stormcaller" => $"Call a favorable tempest for {durationText}, locking the wind directly behind your sails.",
                "thor_chain_lightning" => $"Charge yourself with storm-fire for {durationText}; your next weapon hit against an enemy unleashes a {Damage:0} lightning bolt that arcs {Bounces} times from the target.",
                "tyr_shockwave" => $"Carry Tyr's war-ward for {durationText}; when enemy damage drops you below 50% health, unleash a {Radius:0.#}m shockwave dealing {Damage:0} blunt damage and staggering nearby foes.",
                "tyr_dread" => $"Carry Tyr's dread ward for 10 minutes; when enemy damage drops you below 50% health, unleash a terrifying roar that sends lesser foes within {Radius:0.#}m fleeing for {durationText}.",
                "tyr_steel_skin" => $"Harden your flesh like forged iron for {durationText}, reducing all physical damage taken by {(1f - PhysicalDamageMultiplier) * 100f:0}%.",
                "tyr_berserk" => $"Enter a {durationText} battle trance (+{AttackSpeedBonusPercent:0}% attack speed, +{MeleeDamageBonusPercent:0}% melee damage); each kill refreshes the fury.",
                "tyr_flameblade" => $"Wreathe your melee weapon in war-fire for {durationText}, adding {FireDamage:0} fire damage to every strike.",
                "heimdall_feather_step" => $"Stride with the swiftness of the Bifrost for {durationText}, gaining +{SpeedBonusPercent:0}% movement speed until you take damage.",
                "heimdall_water_walk" => $"Walk lightly across open water for {durationText} as if upon solid frost.",
                "heimdall_vigil" => $"With the Watchman's gaze for {durationText}, nearby creatures within {Range:0}m shimmer through stone and timber—blue for kin, crimson for foes.",
                "heimdall_bifrost_arrow" => $"For {durationText}, your next arrow trails a rainbow arc and carries you along the Bifrost to wherever it lands.",
                "heimdall_recall" => "Step onto the Bifrost to return swiftly to your hearth-bed.",
                "freya_sanctuary" => $"Radiate Vanir warmth for {durationText}, shielding you from rain and chill while granting gentle restoration outdoors.",
                "freya_green_thumb" => $"For {durationText}, every crop and sapling you plant matures {RemainingTimeReductionPercent:0}% faster.",
                "freya_regrowth" => $"Carry Freya's renewal ward for {durationText}; when enemy damage drops you below 50% health, restore {HealPercent:0}% of your max health over 15 seconds.",
                "freya_kinship" => $"Calm wild beasts for {durationText}, keeping them peaceful unless harmed and letting you hand-feed them directly.",
                "freya_golden_harvest" => $"Walk the fields for {durationText} as ripe crops, berries, mushrooms, and flowers within {Radius:0.#}m gather themselves to your hand.",
                "freya_lifespark" => $"Carry Freya's ward for {durationText}: should you suffer a mortal blow, instead restore {HealPercent:0}% health and stagger nearby foes.",
                _ => Description
            };
        }
    }

    /// <summary>
    /// Static registry shared by the whole mod. Its definitions are mutated in place by YAML
    /// parsing, so any caller holding a SpellDefinition sees updated stats without re-fetching it.
    /// </summary>
    public static class SpellCatalog
    {
        /// <summary>
        /// The array reference is readonly, but its elements are mutable. Its order is the order
        /// that GetKnownSpells returns and that HasAnyUnlocked scans.
        /// </summary>
        public static readonly SpellDefinition[] All;

        /// <summary>
        /// Keyed by Id with OrdinalIgnoreCase, so "ODIN_SHROUD" in code or YAML finds the same
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, SpellDefinition> ById;
        /// <summary>
        /// Text loaded by Initialize and sent by the server on sync. Parsing YAML received on a
        /// client does not change it.
        /// </summary>
        private static string _rawYaml = string.Empty;
        /// <summary>
        /// Created once by Initialize; OnConfigSynchronized sends nothing while it is null.
        /// </summary>
        private static CustomRPC _syncRpc;

        /// <summary>
        /// Runs before any member is first used, so the catalog and its descriptions exist even if
        /// Initialize is never called. These values are unclamped defaults; only YAML values pass
        /// through ParseYaml's limits.
        /// </summary>
        static SpellCatalog()
        {
            All = new[]
            {
                new SpellDefinition("odin_ravens_eye", DeityId.Odin, "Raven's Eye", 5f, "kneel", "defeated_eikthyr")
                {
                    DurationSeconds = 180,
                    Range = 300
                },
                new SpellDefinition("odin_shroud", DeityId.Odin, "Shroud", 20f, "cheer", "defeated_gdking")
                {
                    DurationSeconds = 600
                },
                new SpellDefinition("odin_ravens_wings", DeityId.Odin, "Raven's Wings", 15f, "cheer", "defeated_bonemass")
                {
                    DurationSeconds = 600
                },
                new SpellDefinition("odin_daybreak", DeityId.Odin, "Daybreak", 10f, "cheer", "defeated_dragon"),
                new SpellDefinition("odin_fortune", DeityId.Odin, "Fortune", 16f, "cheer", "defeated_goblinking")
                {
                    DurationSeconds = 600,
                    YieldBonusPercent = 25
                },

                new SpellDefinition("thor_erosion", DeityId.Thor, "Erosion", 12f, "cheer", "defeated_eikthyr")
                {
                    Radius = 8,
                    Steps = 6
                },
                new SpellDefinition("thor_forgefire", DeityId.Thor, "Forgefire", 10f, "cheer", "defeated_gdking")
                {
                    DurationSeconds = 600,
                    Radius = 20,
                    SpeedMultiplier = 3
                },
                new SpellDefinition("thor_earthshatter", DeityId.Thor, "Earthshatter", 20f, "roar", "defeated_bonemass")
                {
                    Radius = 10,
                    Damage = 120
                },
                new SpellDefinition("thor_reforge", DeityId.Thor, "Reforge", 16f, "cheer", "defeated_dragon"),
                new SpellDefinition("thor_stormcaller", DeityId.Thor, "Stormcaller", 15f, "cheer", "defeated_goblinking")
                {
                    DurationSeconds = 300
                },
                new SpellDefinition("thor_chain_lightning", DeityId.Thor, "Chain-lightning", 18f, "point", "defeated_queen")
                {
                    DurationSeconds = 600,
                    Damage = 80,
                    Range = 24,
                    BounceRange = 10,
                    Bounces = 8
                },

                new SpellDefinition("tyr_shockwave", DeityId.Tyr, "Shockwave", 6f, "roar", "defeated_eikthyr")
                {
                    DurationSeconds = 600,
                    Damage = 30,
                    Radius = 7.5f,
                    StaggerMultiplier = 4,
                    PushForce = 12
                },
                new SpellDefinition("tyr_dread", DeityId.Tyr, "Dread", 8f, "roar", "defeated_gdking")
                {
                    Radius = 14,
                    DurationSeconds = 14
                },
                new SpellDefinition("tyr_steel_skin", DeityId.Tyr, "Steel-skin", 14f, "roar", "defeated_bonemass")
                {
                    DurationSeconds = 600,
                    PhysicalDamageMultiplier = 0.75f
                },
                new SpellDefinition("tyr_berserk", DeityId.Tyr, "Berserk", 10f, "roar", "defeated_dragon")
                {
                    DurationSeconds = 60,
                    AttackSpeedBonusPercent = 25,
                    MeleeDamageBonusPercent = 25
                },
                new SpellDefinition("tyr_flameblade", DeityId.Tyr, "Flameblade", 18f, "cheer", "defeated_goblinking")
                {
                    DurationSeconds = 600,
                    FireDamage = 25
                },

                new SpellDefinition("heimdall_feather_step", DeityId.Heimdall, "Feather-step", 8f, "bow", "defeated_eikthyr")
                {
                    DurationSeconds = 600,
                    SpeedBonusPercent = 25
                },
                new SpellDefinition("heimdall_water_walk", DeityId.Heimdall, "Water-walk", 10f, "bow", "defeated_gdking")
                {
                    DurationSeconds = 300
                },
                new SpellDefinition("heimdall_vigil", DeityId.Heimdall, "Vigil", 12f, "bow", "defeated_bonemass")
                {
                    DurationSeconds = 600,
                    Range = 90
                },
                new SpellDefinition("heimdall_bifrost_arrow", DeityId.Heimdall, "Bifrost Arrow", 12f, "cheer", "defeated_dragon")
                {
                    DurationSeconds = 60
                },
                new SpellDefinition("heimdall_recall", DeityId.Heimdall, "Recall", 28f, "cheer", "defeated_goblinking")
                {
                    AllowMetals = false
                },

                new SpellDefinition("freya_sanctuary", DeityId.Freya, "Sanctuary", 15f, "flex", "defeated_eikthyr")
                {
                    DurationSeconds = 600
                },
                new SpellDefinition("freya_green_thumb", DeityId.Freya, "Green thumb", 10f, "thumbsup", "defeated_gdking")
                {
                    DurationSeconds = 600,
                    RemainingTimeReductionPercent = 60
                },
                new SpellDefinition("freya_regrowth", DeityId.Freya, "Regrowth", 14f, "flex", "defeated_bonemass")
                {
                    DurationSeconds = 600,
                    HealPercent = 40
                },
                new SpellDefinition("freya_kinship", DeityId.Freya, "Kinship", 10f, "thumbsup", "defeated_dragon")
                {
                    DurationSeconds = 120
                },
                new SpellDefinition("freya_golden_harvest", DeityId.Freya, "Golden Harvest", 12f, "thumbsup", "defeated_goblinking")
                {
                    DurationSeconds = 60,
                    Radius = 6
                },
                new SpellDefinition("freya_lifespark", DeityId.Freya, "Lifespark", 20f, "flex", "defeated_queen")
                {
                    DurationSeconds = 600,
                    HealPercent = 50,
                    Radius = 10
                }
            };

            // Uses indexer assignment rather than Add, so a repeated Id would silently replace the
            // earlier entry in the index while both stay in All.
            ById = new Dictionary<string, SpellDefinition>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < All.Length; ++i)
            {
                // Renders descriptions from the built-in numbers; they are redone after any YAML
                // parse.
                All[i].RefreshDescription();
                ById[All[i].Id] = All[i];
            }
        }

        /// <summary>
        /// Returns null for null, empty or unknown ids. ParseYaml relies on this to skip sections
        /// whose heading is not a spell id.
        /// </summary>
        public static SpellDefinition GetById(string id)
        {
            return string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out var spell) ? null : spell;
        }

        /// <summary>
        /// Call order matters: load the text, parse it into the definitions, register the RPC, then
        /// subscribe to config sync so the server can forward the same text. The null check keeps a
        /// second call from registering the RPC again.
        /// </summary>
        public static void Initialize(string pluginDirectory)
        {
            var yamlPath = Path.Combine(pluginDirectory, "DivineSpells.yml");
            // A file already on disk takes priority and is never overwritten, so the user's edits
            // persist.
            if (File.Exists(yamlPath))
            {
                _rawYaml = File.ReadAllText(yamlPath);
            }
            else
            {
                // With no file on disk, the embedded default is used and copied out so it can be
                // edited. A failed write only logs a warning, and parsing still uses the in-memory
                // text.
                _rawYaml = LoadEmbeddedDefaultYaml() ?? string.Empty;
                if (!string.IsNullOrEmpty(_rawYaml))
                {
                    try { File.WriteAllText(yamlPath, _rawYaml); }
                    catch (Exception ex) { Plugin.Log.LogWarning($"[SpellCatalog] Could not write default DivineSpells.yml: {ex.Message}"); }
                }
            }

            // With no text from either source, the built-in defaults stay in effect.
            if (!string.IsNullOrEmpty(_rawYaml))
            {
                ParseYaml(_rawYaml);
            }

            if (_syncRpc == null)
            {
                // The first handler is for the server side and the second for clients; the server
                // handler ignores everything it receives.
                _syncRpc = NetworkManager.Instance.AddRPC("VikingHomage_SyncSpells", OnServerReceiveSpells, OnClientReceiveSpells);
            }
            SynchronizationManager.OnConfigurationSynchronized += OnConfigSynchronized;
        }

        /// <summary>
        /// Detaches the sync handler; the RPC registration and the parsed values remain.
        /// </summary>
        public static void Shutdown()
        {
            SynchronizationManager.OnConfigurationSynchronized -= OnConfigSynchronized;
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends in ".DivineSpells.yml", ignoring
        /// case. If that resource yields no stream, it returns null without trying other names. It
        /// also returns null when no such resource exists.
        /// </summary>
        private static string LoadEmbeddedDefaultYaml()
        {
            var assembly = typeof(SpellCatalog).Assembly;
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (!name.EndsWith(".DivineSpells.yml", StringComparison.OrdinalIgnoreCase)) continue;
                using var stream = assembly.GetManifestResourceStream(name);
                if (stream == null) return null;
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            return null;
        }

        /// <summary>
        /// Only a running server with the RPC registered sends anything. Sending the raw text
        /// rather than parsed values lets each client apply exactly the same parsing and clamping
        /// rules.
        /// </summary>
        private static void OnConfigSynchronized(object sender, ConfigurationSynchronizationEventArgs e)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || _syncRpc == null) return;

            ZPackage package = new ZPackage();
            package.Write(_rawYaml);
            // Sends with target 0L.
            _syncRpc.SendPackage(0L, package);
        }

        /// <summary>
        /// Clients never need to push spell data to the server, so incoming packages are dropped.
        /// </summary>
        private static IEnumerator OnServerReceiveSpells(long sender, ZPackage package)
        {
            yield break;
        }

        /// <summary>
        /// A host that is also the server already parsed its own file in Initialize, so it skips
        /// its own broadcast.
        /// </summary>
        private static IEnumerator OnClientReceiveSpells(long sender, ZPackage package)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
                yield break;

            string yaml = package.ReadString();
            if (!string.IsNullOrEmpty(yaml))
            {
                // Overwrites the shared definitions with the server's values. An empty payload
                // leaves local values untouched.
                ParseYaml(yaml);
                
                // Force re-registration of status effect data
                if (ObjectDB.instance != null)
                {
                    // Status effects are rebuilt so they pick up the new durations and stats. If
                    // ObjectDB does not exist yet, this step is skipped.
                    Spells.HomageStatusEffects.RegisterAll(ObjectDB.instance);
                }
            }
            yield break;
        }

        /// <summary>
        /// Reads a flat, YAML-like format rather than full YAML. An unindented "spell_id:" line
        /// selects a spell, and each indented "key: value" line below it sets one stat. For
        /// example, "tyr_berserk:" followed by "  duration_seconds: 90" sets Berserk's
        /// DurationSeconds to 90.
        /// </summary>
        private static void ParseYaml(string yaml)
        {
            SpellDefinition currentSpell = null;
            using var reader = new StringReader(yaml);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Everything from the first '#' onward is dropped, including a '#' inside a value.
                int commentIndex = line.IndexOf('#');
                string contentLine = commentIndex >= 0 ? line.Substring(0, commentIndex) : line;
                if (string.IsNullOrWhiteSpace(contentLine)) continue;

                // Counts leading spaces and tabs. Only zero versus non-zero matters, so nesting
                // depth and mixed tabs and spaces are not checked.
                int indent = 0;
                while (indent < contentLine.Length && (contentLine[indent] == ' ' || contentLine[indent] == '\t')) indent++;

                string trimmed = contentLine.Trim();
                int colonIndex = trimmed.IndexOf(':');
                // Skips lines with no colon and lines that start with a colon.
                if (colonIndex <= 0) continue;

                string key = trimmed.Substring(0, colonIndex).Trim();
                // The value is everything after the first colon. For "  favor_cost: 12.5", key is
                // "favor_cost" and val is "12.5".
                string val = trimmed.Substring(colonIndex + 1).Trim();

                if (indent == 0)
                {
                    // Any text after the colon on a heading line is ignored. An unknown id sets
                    // currentSpell to null, so its indented lines are skipped until the next
                    // heading.
                    currentSpell = GetById(key);
                    continue;
                }

                // Indented lines that come before any recognized heading are ignored.
                if (currentSpell == null) continue;

                // Keys match in any letter case, and unknown keys are ignored. A value that fails
                // to parse leaves the previous value in place rather than resetting it.
                switch (key.ToLowerInvariant())
                {
                    case "favor_cost":
                        // InvariantCulture means "12.5" parses the same under any system locale,
                        // while "12,5" fails and is skipped.
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var fCost))
                            currentSpell.FavorCost = MathF.Max(0f, fCost);
                        break;
                    case "required_boss":
                        // "none" in any case, or an empty value, clears the requirement to null;
                        // any other text is stored as given.
                        currentSpell.RequiredBossKey = string.IsNullOrEmpty(val) || string.Equals(val, "none", StringComparison.OrdinalIgnoreCase) ? null : val;
                        break;
                    case "duration_seconds":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var dur))
                            currentSpell.DurationSeconds = MathF.Max(1f, dur);
                        break;
                    case "range":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var range))
                            currentSpell.Range = MathF.Max(1f, range);
                        break;
                    case "bounce_range":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var bRange))
                            currentSpell.BounceRange = MathF.Max(1f, bRange);
                        break;
                    case "bounces":
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bounces))
                            currentSpell.Bounces = Math.Max(0, bounces);
                        break;
                    case "damage":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var dmg))
                            currentSpell.Damage = MathF.Max(0f, dmg);
                        break;
                    case "radius":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var rad))
                            currentSpell.Radius = MathF.Max(0.5f, rad);
                        break;
                    case "steps":
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var steps))
                            currentSpell.Steps = Math.Max(1, steps);
                        break;
                    case "physical_damage_multiplier":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var physMult))
                            currentSpell.PhysicalDamageMultiplier = Math.Clamp(physMult, 0.05f, 2f);
                        break;
                    case "stagger_multiplier":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var stagMult))
                            currentSpell.StaggerMultiplier = MathF.Max(0f, stagMult);
                        break;
                    case "push_force":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var pushFce))
                            currentSpell.PushForce = MathF.Max(0f, pushFce);
                        break;
                    case "speed_bonus_percent":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var spBonus))
                            currentSpell.SpeedBonusPercent = MathF.Max(0f, spBonus);
                        break;
                    case "health_regen_bonus_percent":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var hrBonus))
                            currentSpell.HealthRegenBonusPercent = MathF.Max(0f, hrBonus);
                        break;
                    case "remaining_time_reduction_percent":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var rtRed))
                            currentSpell.RemainingTimeReductionPercent = Math.Clamp(rtRed, 0f, 100f);
                        break;
                    case "speed_multiplier":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var spMult))
                            currentSpell.SpeedMultiplier = MathF.Max(1f, spMult);
                        break;
                    case "yield_bonus_percent":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var yBonus))
                            currentSpell.YieldBonusPercent = MathF.Max(0f, yBonus);
                        break;
                    case "attack_speed_bonus_percent":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var asBonus))
                            currentSpell.AttackSpeedBonusPercent = MathF.Max(0f, asBonus);
                        break;
                    case "melee_damage_bonus_percent":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var mdBonus))
                            currentSpell.MeleeDamageBonusPercent = MathF.Max(0f, mdBonus);
                        break;
                    case "fire_damage":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var fDmg))
                            currentSpell.FireDamage = MathF.Max(0f, fDmg);
                        break;
                    case "allow_metals":
                        if (bool.TryParse(val, out var allowMet))
                            currentSpell.AllowMetals = allowMet;
                        break;
                    case "heal_percent":
                        if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var hlPct))
                            currentSpell.HealPercent = Math.Clamp(hlPct, 1f, 100f);
                        break;
                }
            }

            // Refreshes every spell, including ones the YAML did not touch, which is harmless
            // because their numbers are unchanged.
            for (int i = 0; i < All.Length; ++i)
            {
                All[i].RefreshDescription();
            }
        }

        /// <summary>
        /// One custom-data entry per spell id. For "odin_shroud", the key is
        /// "VikingHomage_DebugSpell_odin_shroud".
        /// </summary>
        private static string DebugUnlockKey(string spellId)
        {
            return "VikingHomage_DebugSpell_" + spellId;
        }

        /// <summary>
        /// Stores "1" to force a spell unlocked or "0" to force it locked. A null player or empty
        /// id is ignored; the id is not checked against the catalog.
        /// </summary>
        public static void SetDebugUnlockOverride(Player player, string spellId, bool forceUnlocked)
        {
            if (player == null || string.IsNullOrEmpty(spellId)) return;
            player.m_customData[DebugUnlockKey(spellId)] = forceUnlocked ? "1" : "0";
        }

        /// <summary>
        /// A stored "1" or "0" decides the result outright. A missing entry, any other stored
        /// value, or a null player falls through to requiring both deity awakening and the spell's
        /// boss.
        /// </summary>
        public static bool IsUnlocked(Player player, SpellDefinition spell)
        {
            if (player != null && player.m_customData.TryGetValue(DebugUnlockKey(spell.Id), out string value))
            {
                if (value == "1") return true;
                if (value == "0") return false;
            }

            return FavorEngine.IsAwakened(player, spell.Deity) &&
                   FavorEngine.HasDefeatedBoss(player, spell.RequiredBossKey);
        }

        /// <summary>
        /// Returns as soon as one spell in All is unlocked, so it can be cheaper than
        /// GetKnownSpells(...).Count &gt; 0.
        /// </summary>
        public static bool HasAnyUnlocked(Player player)
        {
            for (var i = 0; i < All.Length; ++i)
            {
                if (IsUnlocked(player, All[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a new list in All order; capacity is preset to All.Length because it can never
        /// exceed that.
        /// </summary>
        public static List<SpellDefinition> GetKnownSpells(Player player)
        {
            var known = new List<SpellDefinition>(All.Length);
            for (var i = 0; i < All.Length; ++i)
            {
                if (IsUnlocked(player, All[i]))
                {
                    known.Add(All[i]);
                }
            }

            return known;
        }

        /// <summary>
        /// Ignores unlock state and returns every spell for the deity, sorted by
        /// SortByUnlockDifficulty.
        /// </summary>
        public static List<SpellDefinition> GetAllByDeity(DeityId deity)
        {
            var result = new List<SpellDefinition>();
            for (var i = 0; i < All.Length; ++i)
            {
                if (All[i].Deity == deity)
                {
                    result.Add(All[i]);
                }
            }

            SortByUnlockDifficulty(result);
            return result;
        }

        /// <summary>
        /// Builds the full known list first and then filters it by deity, so each spell's unlock
        /// check runs once per call.
        /// </summary>
        public static List<SpellDefinition> GetKnownByDeity(Player player, DeityId deity)
        {
            var known = GetKnownSpells(player);
            var result = new List<SpellDefinition>();
            for (var i = 0; i < known.Count; ++i)
            {
                if (known[i].Deity == deity)
                {
                    result.Add(known[i]);
                }
            }

            SortByUnlockDifficulty(result);
            return result;
        }

        /// <summary>
        /// Orders by FavorEngine's boss difficulty rank, then by FavorCost, then by DisplayName
        /// ignoring case. For two spells of equal rank costing 10 and 8, the 8-cost spell comes
        /// first. The name tie-break keeps List.Sort's output fixed whenever names differ.
        /// </summary>
        private static void SortByUnlockDifficulty(List<SpellDefinition> list)
        {
            list.Sort((a, b) =>
            {
                var rankCompare = FavorEngine.GetBossDifficultyRank(a.RequiredBossKey).CompareTo(FavorEngine.GetBossDifficultyRank(b.RequiredBossKey));
                if (rankCompare != 0)
                {
                    return rankCompare;
                }

                var favorCompare = a.FavorCost.CompareTo(b.FavorCost);
                return favorCompare != 0 ? favorCompare : string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
