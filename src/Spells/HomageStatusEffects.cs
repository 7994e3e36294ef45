/*
 * Registers the mod's blessing status effects with the game's ObjectDB and keeps their gameplay
 * side effects in step with the local player's active effects. RegisterAll creates or refreshes
 * each SE_Stats entry, taking durations and tooltip numbers from SpellCatalog, with local defaults
 * when an entry is missing. UpdateActiveEffects polls the player's SEMan on each call: it adds
 * stat modifiers when an effect first appears, removes them by owner key when it ends, moves a
 * hidden water-walk collider, toggles VFX and applies deity disfavor penalties. Static flags
 * record what is currently applied, and Cleanup reverses all of it.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.UI;
using VikingLib.Stats;

namespace VikingHomage.Spells {
    public static class HomageStatusEffects {
        /// <summary>
        /// Status effects are looked up by the stable hash of their internal name, so each hash
        /// must match the name string passed to RegisterIfMissing exactly, or HaveStatusEffect
        /// checks will never find the effect.
        /// </summary>
        public static readonly int VigilHash = "SE_HomageVigil".GetStableHashCode();
        public static readonly int ShroudHash = "SE_HomageShroud".GetStableHashCode();
        public static readonly int RavensWingsHash = "SE_HomageRavensWings".GetStableHashCode();
        public static readonly int FortuneHash = "SE_HomageFortune".GetStableHashCode();
        public static readonly int ForgefireHash = "SE_HomageForgefire".GetStableHashCode();
        public static readonly int StormcallerHash = "SE_HomageStormcaller".GetStableHashCode();
        public static readonly int ChainLightningHash = "SE_HomageChainLightning".GetStableHashCode();
        public static readonly int ShockwaveHash = "SE_HomageShockwave".GetStableHashCode();
        public static readonly int DreadHash = "SE_HomageDread".GetStableHashCode();
        public static readonly int SteelSkinHash = "SE_HomageSteelSkin".GetStableHashCode();
        public static readonly int BerserkHash = "SE_HomageBerserk".GetStableHashCode();
        public static readonly int FlamebladeHash = "SE_HomageFlameblade".GetStableHashCode();
        public static readonly int FeatherStepHash = "SE_HomageFeatherStep".GetStableHashCode();
        public static readonly int WaterWalkHash = "SE_HomageWaterWalk".GetStableHashCode();
        public static readonly int BifrostArrowHash = "SE_HomageBifrostArrow".GetStableHashCode();
        public static readonly int SanctuaryHash = "SE_HomageSanctuary".GetStableHashCode();
        public static readonly int GreenThumbHash = "SE_HomageGreenThumb".GetStableHashCode();
        public static readonly int RegrowthHash = "SE_HomageRegrowth".GetStableHashCode();
        public static readonly int RegrowthActiveHash = "SE_HomageRegrowthActive".GetStableHashCode();
        public static readonly int KinshipHash = "SE_HomageKinship".GetStableHashCode();
        public static readonly int GoldenHarvestHash = "SE_HomageGoldenHarvest".GetStableHashCode();
        public static readonly int LifesparkHash = "SE_HomageLifespark".GetStableHashCode();
        public static readonly int DisfavorHash = "SE_HomageDisfavor".GetStableHashCode();
        /// <summary>
        /// Holds the 21 player-castable blessings; RegrowthActiveHash (the healing phase) and
        /// DisfavorHash are deliberately not in this list.
        /// </summary>
        public static readonly int[] AllBlessingHashes = new int[] {
            VigilHash, ShroudHash, RavensWingsHash, FortuneHash, ForgefireHash,
            StormcallerHash, ChainLightningHash, ShockwaveHash, DreadHash,
            SteelSkinHash, BerserkHash, FlamebladeHash, FeatherStepHash, WaterWalkHash,
            BifrostArrowHash, SanctuaryHash, GreenThumbHash, RegrowthHash, KinshipHash,
            GoldenHarvestHash, LifesparkHash
        };

        /// <summary>
        /// Owner keys group every stat modifier one source adds, so a single RemoveModifiersByOwner
        /// call strips them all; for example, Fortune's four yield modifiers share one key.
        /// </summary>
        private const string SteelSkinOwnerKey = "VikingHomage_SteelSkin";
        private const string FortuneOwnerKey = "VikingHomage_Fortune";
        private const string BerserkOwnerKey = "VikingHomage_Berserk";
        private const string DisfavorOdinOwnerKey = "VikingHomage_DisfavorOdin";
        private const string DisfavorThorOwnerKey = "VikingHomage_DisfavorThor";
        private const string DisfavorTyrOwnerKey = "VikingHomage_DisfavorTyr";
        private const string DisfavorFreyaOwnerKey = "VikingHomage_DisfavorFreya";
        private const string DisfavorHeimdallOwnerKey = "VikingHomage_DisfavorHeimdall";

        /// <summary>
        /// A single collider object is reused for water-walk; it is created lazily on first use and
        /// moved under the player on later calls instead of being recreated.
        /// </summary>
        private static GameObject _waterPlatform;
        private static BoxCollider _waterCollider;
        /// <summary>
        /// Lazily built by EnsureAuraResources and destroyed in Cleanup.
        /// </summary>
        private static Material _auraMaterial;
        /// <summary>
        /// Guards the Camera.onPostRender subscription so the handler is added at most once; only
        /// Cleanup removes it.
        /// </summary>
        private static bool _cameraHooked;
        /// <summary>
        /// Edge-trigger flags: modifiers are added only on the call where the effect first appears
        /// and removed once when it disappears, so repeated polling never stacks duplicate
        /// modifiers.
        /// </summary>
        private static bool _steelSkinStatApplied;
        private static bool _fortuneStatApplied;
        private static bool _berserkStatApplied;
        private static bool _disfavorOdinApplied;
        private static bool _disfavorThorApplied;
        private static bool _disfavorTyrApplied;
        private static bool _disfavorFreyaApplied;
        private static bool _disfavorHeimdallApplied;
        /// <summary>
        /// Fallback duration (ten minutes) used when a catalog entry is missing, and for Dread in
        /// every case.
        /// </summary>
        private const float DefaultDurationSeconds = 600f;
        /// <summary>
        /// Fallback Vigil radius in metres when the catalog has no heimdall_vigil entry.
        /// </summary>
        private const float SightRange = 90f;

        /// <summary>
        /// Safe to call more than once: RegisterIfMissing updates existing entries in place, so a
        /// second call refreshes text, icons and durations without adding duplicates.
        /// </summary>
        public static void RegisterAll(ObjectDB odb) {
            if (odb == null) return;

            // Each effect without its own spell icon falls back to the vanilla Rested effect's
            // icon, or to the hub sprite when Rested is not present either.
            Sprite fallback = odb.GetStatusEffect(SEMan.s_statusEffectRested)?.m_icon
                ?? WheelSpriteAtlas.Load("hub_homage.png");

            SpellDefinition vigilDef = SpellCatalog.GetById("heimdall_vigil");
            RegisterIfMissing(odb, "SE_HomageVigil", "Vigil", "Nearby creatures glow through terrain.",
                WheelSpriteAtlas.LoadSpellIcon("heimdall_vigil") ?? fallback, vigilDef?.DurationSeconds ?? DefaultDurationSeconds);

            SpellDefinition shroudDef = SpellCatalog.GetById("odin_shroud");
            RegisterIfMissing(odb, "SE_HomageShroud", "Shroud", "Undetectable by creatures until you harm one or take damage.",
                WheelSpriteAtlas.LoadSpellIcon("odin_shroud") ?? fallback, shroudDef?.DurationSeconds ?? DefaultDurationSeconds);

            SpellDefinition ravensWingsDef = SpellCatalog.GetById("odin_ravens_wings");
            SE_Stats ravensWingsSe = RegisterIfMissing(odb, "SE_HomageRavensWings", "Raven's Wings",
                "Glide gently and take no fall damage.", WheelSpriteAtlas.LoadSpellIcon("odin_ravens_wings") ?? fallback,
                ravensWingsDef?.DurationSeconds ?? DefaultDurationSeconds);
            // These two fields drive the effect directly through SE_Stats: a fall-damage modifier
            // of -1 cancels all fall damage, and the fall speed is capped at 5.
            if (ravensWingsSe != null) {
                ravensWingsSe.m_fallDamageModifier = -1f;
                ravensWingsSe.m_maxMaxFallSpeed = 5f;
            }

            SpellDefinition fortuneDef = SpellCatalog.GetById("odin_fortune");
            // The percentage is formatted with no decimals, so 25 reads "+25%";
            // UpdateActiveEffects turns the same catalog value into a 1.25 multiplier.
            float fortunePct = fortuneDef?.YieldBonusPercent ?? 25f;
            RegisterIfMissing(odb, "SE_HomageFortune", "Fortune",
                $"+{fortunePct:0}% gathering, mining, woodcutting, and monster drops.",
                WheelSpriteAtlas.LoadSpellIcon("odin_fortune") ?? fallback, fortuneDef?.DurationSeconds ?? DefaultDurationSeconds);

            SpellDefinition forgefireDef = SpellCatalog.GetById("thor_forgefire");
            RegisterIfMissing(odb, "SE_HomageForgefire", "Forgefire", "Nearby smelters, kilns, and windmills run faster.",
                WheelSpriteAtlas.LoadSpellIcon("thor_forgefire") ?? fallback, forgefireDef?.DurationSeconds ?? DefaultDurationSeconds);

            SpellDefinition stormcallerDef = SpellCatalog.GetById("thor_stormcaller");
            RegisterIfMissing(odb, "SE_HomageStormcaller", "Stormcaller", "Favorable winds fill your sails.",
                WheelSpriteAtlas.LoadSpellIcon("thor_stormcaller") ?? fallback, stormcallerDef?.DurationSeconds ?? 300f);

            SpellDefinition chainLightningDef = SpellCatalog.GetById("thor_chain_lightning");
            // Unlike the plain ?? form used by most entries, this check also falls back when the
            // catalog duration is zero or negative; a catalog value of 0 becomes 600 s here, while
            // the ?? form would pass 0 through.
            RegisterIfMissing(odb, "SE_HomageChainLightning", "Chain-lightning", "Your next weapon hit on an enemy unleashes Chain-lightning.",
                WheelSpriteAtlas.LoadSpellIcon("thor_chain_lightning") ?? fallback,
                chainLightningDef != null && chainLightningDef.DurationSeconds > 0f ? chainLightningDef.DurationSeconds : DefaultDurationSeconds);

            SpellDefinition shockwaveDef = SpellCatalog.GetById("tyr_shockwave");
            RegisterIfMissing(odb, "SE_HomageShockwave", "Shockwave",
                "Erupts with a staggering shockwave when enemy damage drops you below 50% health.",
                WheelSpriteAtlas.LoadSpellIcon("tyr_shockwave") ?? fallback,
                shockwaveDef != null && shockwaveDef.DurationSeconds > 0f ? shockwaveDef.DurationSeconds : DefaultDurationSeconds);

            // Dread always lasts DefaultDurationSeconds (600 s); the catalog is not used for its
            // duration.
            RegisterIfMissing(odb, "SE_HomageDread", "Dread",
                "Unleashes a terrifying roar that sends nearby foes fleeing when enemy damage drops you below 50% health.",
                WheelSpriteAtlas.LoadSpellIcon("tyr_dread") ?? fallback, DefaultDurationSeconds);

            SpellDefinition steelSkinDef = SpellCatalog.GetById("tyr_steel_skin");
            // The tooltip shows the reduction as a percentage: a multiplier of 0.75 gives (1 -
            // 0.75) * 100 = "25% less physical damage taken". UpdateActiveEffects applies the same
            // multiplier to ResistancePhysical.
            float steelSkinDamageMultiplier = steelSkinDef?.PhysicalDamageMultiplier ?? 0.75f;
            RegisterIfMissing(odb, "SE_HomageSteelSkin", "Steel-skin", $"{(1f - steelSkinDamageMultiplier) * 100f:0}% less physical damage taken.",
                WheelSpriteAtlas.LoadSpellIcon("tyr_steel_skin") ?? fallback, steelSkinDef?.DurationSeconds ?? DefaultDurationSeconds);

            SpellDefinition berserkDef = SpellCatalog.GetById("tyr_berserk");
            float berserkAttackPct = berserkDef?.AttackSpeedBonusPercent ?? 25f;
            float berserkMeleePct = berserkDef?.MeleeDamageBonusPercent ?? 25f;
            RegisterIfMissing(odb, "SE_HomageBerserk", "Berserk",
                $"+{berserkAttackPct:0}% attack speed and +{berserkMeleePct:0}% melee damage. Refreshes on kill.",
                WheelSpriteAtlas.LoadSpellIcon("tyr_berserk") ?? fallback, berserkDef?.DurationSeconds ?? 60f);

            SpellDefinition flamebladeDef = SpellCatalog.GetById("tyr_flameblade");
            float fireDamage = flamebladeDef?.FireDamage ?? 25f;
            RegisterIfMissing(odb, "SE_HomageFlameblade", "Flameblade", $"Melee attacks deal +{fireDamage:0} bonus fire damage.",
                WheelSpriteAtlas.LoadSpellIcon("tyr_flameblade") ?? fallback, flamebladeDef?.DurationSeconds ?? DefaultDurationSeconds);

            SpellDefinition featherStepDef = SpellCatalog.GetById("heimdall_feather_step");
            float featherStepSpeedPct = featherStepDef?.SpeedBonusPercent ?? 25f;
            SE_Stats featherStepSe = RegisterIfMissing(odb, "SE_HomageFeatherStep", "Feather-step", $"+{featherStepSpeedPct:0}% movement speed. Removed on taking damage.",
                WheelSpriteAtlas.LoadSpellIcon("heimdall_feather_step") ?? fallback, featherStepDef?.DurationSeconds ?? DefaultDurationSeconds);
            // SE_Stats reads m_speedModifier as a fraction, so 25% becomes 0.25.
            if (featherStepSe != null) featherStepSe.m_speedModifier = featherStepSpeedPct / 100f;

            SpellDefinition waterWalkDef = SpellCatalog.GetById("heimdall_water_walk");
            RegisterIfMissing(odb, "SE_HomageWaterWalk", "Water-walk", "Walk across water.",
                WheelSpriteAtlas.LoadSpellIcon("heimdall_water_walk") ?? fallback, waterWalkDef?.DurationSeconds ?? DefaultDurationSeconds);

            SpellDefinition bifrostArrowDef = SpellCatalog.GetById("heimdall_bifrost_arrow");
            RegisterIfMissing(odb, "SE_HomageBifrostArrow", "Bifrost Arrow", "Your next arrow teleports you where it lands.",
                WheelSpriteAtlas.LoadSpellIcon("heimdall_bifrost_arrow") ?? fallback, bifrostArrowDef?.DurationSeconds ?? 60f);

            SpellDefinition sanctuaryDef = SpellCatalog.GetById("freya_sanctuary");
            SE_Stats sanctuarySe = RegisterIfMissing(odb, "SE_HomageSanctuary", "Sanctuary",
                "Shielded from rain and cold with gentle restoration outdoors.", WheelSpriteAtlas.LoadSpellIcon("freya_sanctuary") ?? fallback, sanctuaryDef?.DurationSeconds ?? DefaultDurationSeconds);
            // Sanctuary's regeneration boost is fixed at 20% for health and stamina and is not
            // read from the catalog.
            if (sanctuarySe != null) {
                sanctuarySe.m_healthRegenMultiplier = 1.2f;
                sanctuarySe.m_staminaRegenMultiplier = 1.2f;
            }

            SpellDefinition greenThumbDef = SpellCatalog.GetById("freya_green_thumb");
            // The default of 60 reads as "mature 60% faster"; only the description is built here,
            // and the growth change is not applied in this class.
            float greenThumbReductionPct = greenThumbDef?.RemainingTimeReductionPercent ?? 60f;
            RegisterIfMissing(odb, "SE_HomageGreenThumb", "Green thumb",
                $"Crops and saplings you plant mature {greenThumbReductionPct:0}% faster.", 
                WheelSpriteAtlas.LoadSpellIcon("freya_green_thumb") ?? fallback, greenThumbDef != null && greenThumbDef.DurationSeconds > 0f ? greenThumbDef.DurationSeconds : DefaultDurationSeconds);

            // Regrowth has two entries: the armed blessing, and a separate 15-second "Healing"
            // effect whose fixed duration matches the "over 15s" wording in both tooltips.
            SpellDefinition regrowthDef = SpellCatalog.GetById("freya_regrowth");
            float regrowthHealPct = regrowthDef?.HealPercent ?? 40f;
            RegisterIfMissing(odb, "SE_HomageRegrowth", "Regrowth",
                $"Restores {regrowthHealPct:0}% max health over 15s when enemy damage drops you below 50% health.",
                WheelSpriteAtlas.LoadSpellIcon("freya_regrowth") ?? fallback, regrowthDef?.DurationSeconds ?? DefaultDurationSeconds);
            RegisterIfMissing(odb, "SE_HomageRegrowthActive", "Regrowth (Healing)",
                $"Restoring {regrowthHealPct:0}% max health over 15 seconds.",
                WheelSpriteAtlas.LoadSpellIcon("freya_regrowth") ?? fallback, 15f);

            SpellDefinition kinshipDef = SpellCatalog.GetById("freya_kinship");
            RegisterIfMissing(odb, "SE_HomageKinship", "Kinship",
                "Wild tameable beasts are calm and can be hand-fed.", WheelSpriteAtlas.LoadSpellIcon("freya_kinship") ?? fallback, kinshipDef?.DurationSeconds ?? 120f);

            SpellDefinition goldenHarvestDef = SpellCatalog.GetById("freya_golden_harvest");
            RegisterIfMissing(odb, "SE_HomageGoldenHarvest", "Golden Harvest",
                "Automatically gathers ripe crops and pickables nearby.", WheelSpriteAtlas.LoadSpellIcon("freya_golden_harvest") ?? fallback, goldenHarvestDef?.DurationSeconds ?? 60f);

            SpellDefinition lifesparkDef = SpellCatalog.GetById("freya_lifespark");
            float lifesparkHealPct = lifesparkDef?.HealPercent ?? 50f;
            RegisterIfMissing(odb, "SE_HomageLifespark", "Lifespark",
                $"Prevents fatal damage once, restoring {lifesparkHealPct:0}% health.",
                WheelSpriteAtlas.LoadSpellIcon("freya_lifespark") ?? fallback,
                lifesparkDef?.DurationSeconds ?? DefaultDurationSeconds);

            // A ttl of 0 gives the Disfavor effect no timed expiry in Valheim's StatusEffect, so
            // UpdateDisfavorEffects alone adds and removes it via SyncStatusEffect; its tooltip is
            // rewritten there with the names of the deities.
            RegisterIfMissing(odb, "SE_HomageDisfavor", "Disfavor",
                "One or more gods disfavor you. Offer homage at a fire to appease them.",
                WheelSpriteAtlas.LoadSpellIcon("divine_disfavor") ?? fallback, 0f);
        }

        /// <summary>
        /// Returns the registered SE_Stats so callers can set extra fields such as fall or speed
        /// modifiers on both fresh and existing instances.
        /// </summary>
        private static SE_Stats RegisterIfMissing(ObjectDB odb, string name, string displayName, string tooltip, Sprite icon, float durationSeconds) {
            int hash = name.GetStableHashCode();
            // When an SE_Stats with this name's hash already exists, its display fields are
            // refreshed in place; a null icon keeps the current one instead of clearing it.
            if (odb.GetStatusEffect(hash) is SE_Stats existing)
            {
                if (icon != null) existing.m_icon = icon;
                existing.m_name = displayName;
                existing.m_tooltip = tooltip;
                existing.m_ttl = durationSeconds;
                return existing;
            }

            // The asset name must equal the string hashed above, because ObjectDB and SEMan
            // resolve effects by the stable hash of this name.
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = displayName;
            se.m_tooltip = tooltip;
            se.m_icon = icon;
            se.m_ttl = durationSeconds;
            // Adding to m_StatusEffects directly makes the effect available to GetStatusEffect and
            // AddStatusEffect by hash.
            odb.m_StatusEffects.Add(se);
            return se;
        }

        /// <summary>
        /// Polls the local player on each call; every block compares "effect present" with its
        /// applied flag and acts only on a change, so calling this frequently is cheap and
        /// idempotent.
        /// </summary>
        public static void UpdateActiveEffects() {
            Player player = Player.m_localPlayer;
            // With no local player, all visuals and the water collider are turned off and the
            // flags are reset without removing modifiers, since there is no player to remove them
            // from; the next player then gets fresh modifiers when their effects are seen.
            if (player == null) {
                SetWaterWalkActive(false, Vector3.zero, 0f);
                SpellVfxManager.UpdateShroudMist(null, false);
                SpellVfxManager.UpdateRavensWingsGliding(null, false);
                SpellVfxManager.UpdateFeatherStepTrail(null, false);
                SpellVfxManager.UpdateWaterWalkRipples(null, false, 0f);
                SpellVfxManager.UpdateFlamebladeVfx(null, false);
                SpellVfxManager.UpdateBifrostBowVfx(null, false);
                SpellVfxManager.UpdateSanctuaryVfx(null, false);
                _steelSkinStatApplied = false;
                _fortuneStatApplied = false;
                _berserkStatApplied = false;
                _disfavorOdinApplied = false;
                _disfavorThorApplied = false;
                _disfavorTyrApplied = false;
                _disfavorFreyaApplied = false;
                _disfavorHeimdallApplied = false;
                return;
            }

            SEMan seMan = player.GetSEMan();

            // The camera hook is only attached here, never detached per call; OnCameraPostRender
            // checks for Vigil itself on every render, so the hook stays harmless after Vigil
            // expires.
            if (seMan.HaveStatusEffect(VigilHash) && !_cameraHooked) {
                Camera.onPostRender += OnCameraPostRender;
                _cameraHooked = true;
            }

            bool hasSteelSkin = seMan.HaveStatusEffect(SteelSkinHash);
            if (hasSteelSkin && !_steelSkinStatApplied) {
                // The multiplier is read once when the effect is first seen, so a catalog change
                // while Steel-skin is active takes effect only after it ends and is applied again.
                float damageMultiplier = SpellCatalog.GetById("tyr_steel_skin")?.PhysicalDamageMultiplier ?? 0.75f;
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.ResistancePhysical, damageMultiplier, "Steel-skin", ownerKey: SteelSkinOwnerKey));
                _steelSkinStatApplied = true;
            } else if (!hasSteelSkin && _steelSkinStatApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, SteelSkinOwnerKey);
                _steelSkinStatApplied = false;
            }

            bool hasFortune = seMan.HaveStatusEffect(FortuneHash);
            if (hasFortune && !_fortuneStatApplied) {
                // Converts the bonus percentage to a multiplier: 25 gives 1 + 25/100 = 1.25,
                // applied to all four yield stats under one owner key.
                float fortuneMultiplier = 1f + ((SpellCatalog.GetById("odin_fortune")?.YieldBonusPercent ?? 25f) / 100f);
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.MonsterDropYield, fortuneMultiplier, "Fortune", ownerKey: FortuneOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.ForagingYield, fortuneMultiplier, "Fortune", ownerKey: FortuneOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.MiningYield, fortuneMultiplier, "Fortune", ownerKey: FortuneOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.WoodcuttingYield, fortuneMultiplier, "Fortune", ownerKey: FortuneOwnerKey));
                _fortuneStatApplied = true;
            } else if (!hasFortune && _fortuneStatApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, FortuneOwnerKey);
                _fortuneStatApplied = false;
            }

            bool hasBerserk = seMan.HaveStatusEffect(BerserkHash);
            if (hasBerserk && !_berserkStatApplied) {
                SpellDefinition def = SpellCatalog.GetById("tyr_berserk");
                // Same conversion as Fortune: with the 25% defaults, attack speed and melee damage
                // each become a 1.25 multiplier.
                float attackSpeedMultiplier = 1f + ((def?.AttackSpeedBonusPercent ?? 25f) / 100f);
                float meleeDamageMultiplier = 1f + ((def?.MeleeDamageBonusPercent ?? 25f) / 100f);
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.AttackSpeed, attackSpeedMultiplier, "Berserk", ownerKey: BerserkOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.DamageMelee, meleeDamageMultiplier, "Berserk", ownerKey: BerserkOwnerKey));
                _berserkStatApplied = true;
            } else if (!hasBerserk && _berserkStatApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, BerserkOwnerKey);
                _berserkStatApplied = false;
            }

            // 30 is used as the water height when ZoneSystem is not yet available.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            bool isWalkingOnWater = false;
            if (seMan.HaveStatusEffect(WaterWalkHash)) {
                // The player must be no more than 0.6 below the water height and not crouching;
                // crouching disables the collider, which lets the player drop into the water on
                // purpose.
                isWalkingOnWater = player.transform.position.y >= waterLevel - 0.6f && !player.IsCrouching();
                // The platform is centred 0.1 below the water, and its 0.2-high box puts the top
                // exactly at the surface; with water at 30, the platform centre is 29.9, its top
                // is 30.0, and it activates once the player is at y >= 29.4.
                SetWaterWalkActive(isWalkingOnWater, player.transform.position, waterLevel - 0.1f);
            } else {
                SetWaterWalkActive(false, Vector3.zero, 0f);
            }

            // VFX updates run on every call with the current on/off state, so the VFX manager
            // itself must ignore repeated calls with the same state.
            SpellVfxManager.UpdateShroudMist(player, seMan.HaveStatusEffect(ShroudHash));
            SpellVfxManager.UpdateRavensWingsGliding(player, seMan.HaveStatusEffect(RavensWingsHash));
            SpellVfxManager.UpdateFeatherStepTrail(player, seMan.HaveStatusEffect(FeatherStepHash));
            SpellVfxManager.UpdateWaterWalkRipples(player, isWalkingOnWater, waterLevel);
            SpellVfxManager.UpdateFlamebladeVfx(player, seMan.HaveStatusEffect(FlamebladeHash));
            SpellVfxManager.UpdateBifrostBowVfx(player, seMan.HaveStatusEffect(BifrostArrowHash));
            SpellVfxManager.UpdateSanctuaryVfx(player, seMan.HaveStatusEffect(SanctuaryHash));
            UpdateDisfavorEffects(player, seMan);
        }

        /// <summary>
        /// Follows the same flag pattern as the blessings, one owner key per deity, so penalties
        /// from several deities can stack and be lifted independently.
        /// </summary>
        private static void UpdateDisfavorEffects(Player player, SEMan seman) {
            // Turning off either config toggle makes every deity count as not disfavored, which
            // removes all penalty modifiers and the Disfavor status on this same call.
            bool disfavorsEnabled = ModConfig.Enabled.Value && ModConfig.EnableDisfavorPenalties.Value;

            bool odinDisfavored = disfavorsEnabled && FavorEngine.IsDisfavored(player, DeityId.Odin);
            if (odinDisfavored && !_disfavorOdinApplied) {
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.DamagePhysical, 0.9f, "Disfavor", ownerKey: DisfavorOdinOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.DamageElemental, 0.9f, "Disfavor", ownerKey: DisfavorOdinOwnerKey));
                _disfavorOdinApplied = true;
            } else if (!odinDisfavored && _disfavorOdinApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, DisfavorOdinOwnerKey);
                _disfavorOdinApplied = false;
            }

            bool thorDisfavored = disfavorsEnabled && FavorEngine.IsDisfavored(player, DeityId.Thor);
            if (thorDisfavored && !_disfavorThorApplied) {
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.ShipSailSpeed, 0.75f, "Disfavor", ownerKey: DisfavorThorOwnerKey));
                _disfavorThorApplied = true;
            } else if (!thorDisfavored && _disfavorThorApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, DisfavorThorOwnerKey);
                _disfavorThorApplied = false;
            }

            bool tyrDisfavored = disfavorsEnabled && FavorEngine.IsDisfavored(player, DeityId.Tyr);
            if (tyrDisfavored && !_disfavorTyrApplied) {
                // Under the Steel-skin convention, where a 0.75 resistance multiplier means 25%
                // less damage taken, 1.1 here means 10% more damage taken of each listed type.
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.ResistancePhysical, 1.1f, "Disfavor", ownerKey: DisfavorTyrOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.ResistanceElemental, 1.1f, "Disfavor", ownerKey: DisfavorTyrOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.ResistancePoison, 1.1f, "Disfavor", ownerKey: DisfavorTyrOwnerKey));
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.ResistanceSpirit, 1.1f, "Disfavor", ownerKey: DisfavorTyrOwnerKey));
                _disfavorTyrApplied = true;
            } else if (!tyrDisfavored && _disfavorTyrApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, DisfavorTyrOwnerKey);
                _disfavorTyrApplied = false;
            }

            bool freyaDisfavored = disfavorsEnabled && FavorEngine.IsDisfavored(player, DeityId.Freya);
            if (freyaDisfavored && !_disfavorFreyaApplied) {
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.HealthRegen, 0.8f, "Disfavor", ownerKey: DisfavorFreyaOwnerKey));
                _disfavorFreyaApplied = true;
            } else if (!freyaDisfavored && _disfavorFreyaApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, DisfavorFreyaOwnerKey);
                _disfavorFreyaApplied = false;
            }

            bool heimdallDisfavored = disfavorsEnabled && FavorEngine.IsDisfavored(player, DeityId.Heimdall);
            if (heimdallDisfavored && !_disfavorHeimdallApplied) {
                CharacterStatManager.AddModifier(player, StatModifier.Multiplier(CharacterStats.StaminaRegen, 0.8f, "Disfavor", ownerKey: DisfavorHeimdallOwnerKey));
                _disfavorHeimdallApplied = true;
            } else if (!heimdallDisfavored && _disfavorHeimdallApplied) {
                CharacterStatManager.RemoveModifiersByOwner(player, DisfavorHeimdallOwnerKey);
                _disfavorHeimdallApplied = false;
            }

            // One shared Disfavor status represents all deities; it is present whenever at least
            // one deity is disfavored.
            bool anyDisfavored = odinDisfavored || thorDisfavored || tyrDisfavored || freyaDisfavored || heimdallDisfavored;
            SyncStatusEffect(seman, DisfavorHash, anyDisfavored);
            if (anyDisfavored) {
                StatusEffect disfavorSe = seman.GetStatusEffect(DisfavorHash);
                if (disfavorSe != null) {
                    // The tooltip is rebuilt on every call in a fixed deity order; for example,
                    // Thor and Freya together give "Disfavored by: Thor, Freya. Offer homage at a
                    // fire to appease them."
                    var parts = new List<string>(5);
                    if (odinDisfavored) parts.Add("Odin");
                    if (thorDisfavored) parts.Add("Thor");
                    if (tyrDisfavored) parts.Add("Tyr");
                    if (freyaDisfavored) parts.Add("Freya");
                    if (heimdallDisfavored) parts.Add("Heimdall");
                    disfavorSe.m_tooltip = "Disfavored by: " + string.Join(", ", parts) + ". Offer homage at a fire to appease them.";
                }
            }
        }

        /// <summary>
        /// Adds or removes only when the current state differs, so calling it each update never
        /// restarts or duplicates the effect.
        /// </summary>
        private static void SyncStatusEffect(SEMan seman, int hash, bool shouldHave) {
            bool has = seman.HaveStatusEffect(hash);
            if (shouldHave && !has) seman.AddStatusEffect(hash);
            else if (!shouldHave && has) seman.RemoveStatusEffect(hash);
        }

        /// <summary>
        /// Undoes everything UpdateActiveEffects and the Vigil renderer set up: the camera
        /// subscription, the player's stat modifiers, the water platform and the aura material.
        /// </summary>
        public static void Cleanup() {
            if (_cameraHooked) {
                Camera.onPostRender -= OnCameraPostRender;
                _cameraHooked = false;
            }
            // Removing modifiers needs a live player; when there is none, the flags are left for
            // UpdateActiveEffects to reset.
            if (Player.m_localPlayer != null) {
                if (_steelSkinStatApplied) {
                    CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, SteelSkinOwnerKey);
                    _steelSkinStatApplied = false;
                }
                if (_fortuneStatApplied) {
                    CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, FortuneOwnerKey);
                    _fortuneStatApplied = false;
                }
                if (_berserkStatApplied) {
                    CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, BerserkOwnerKey);
                    _berserkStatApplied = false;
                }
                if (_disfavorOdinApplied) { CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, DisfavorOdinOwnerKey); _disfavorOdinApplied = false; }
                if (_disfavorThorApplied) { CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, DisfavorThorOwnerKey); _disfavorThorApplied = false; }
                if (_disfavorTyrApplied) { CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, DisfavorTyrOwnerKey); _disfavorTyrApplied = false; }
                if (_disfavorFreyaApplied) { CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, DisfavorFreyaOwnerKey); _disfavorFreyaApplied = false; }
                if (_disfavorHeimdallApplied) { CharacterStatManager.RemoveModifiersByOwner(Player.m_localPlayer, DisfavorHeimdallOwnerKey); _disfavorHeimdallApplied = false; }
            }
            // Destroying the GameObject also destroys its collider, so both references are cleared
            // together.
            if (_waterPlatform != null) {
                Object.Destroy(_waterPlatform);
                _waterPlatform = null;
                _waterCollider = null;
            }
            if (_auraMaterial != null) {
                Object.Destroy(_auraMaterial);
                _auraMaterial = null;
            }
        }

        /// <summary>
        /// Disabling only turns the collider off and keeps the object for reuse; enabling creates
        /// it on first use, then snaps it under the player at the given height.
        /// </summary>
        private static void SetWaterWalkActive(bool active, Vector3 playerPos, float y) {
            if (!active) {
                if (_waterCollider != null) _waterCollider.enabled = false;
                return;
            }

            // The platform sits on layer 0 and is a 4 x 0.2 x 4 box, wide enough to stay under the
            // player between updates.
            if (_waterPlatform == null) {
                _waterPlatform = new GameObject("VikingHomage_WaterWalkPlatform");
                _waterPlatform.layer = 0;
                _waterCollider = _waterPlatform.AddComponent<BoxCollider>();
                _waterCollider.size = new Vector3(4f, 0.2f, 4f);
            }

            // Only x and z follow the player; y comes from the caller, so the platform stays level
            // with the water surface.
            _waterPlatform.transform.position = new Vector3(playerPos.x, y, playerPos.z);
            if (_waterCollider != null) _waterCollider.enabled = true;
        }

        /// <summary>
        /// Builds the aura material once; if the shader cannot be found, the material stays null
        /// and OnCameraPostRender skips drawing.
        /// </summary>
        private static void EnsureAuraResources() {
            if (_auraMaterial == null) {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) return;
                // HideAndDontSave keeps this runtime-only material out of the hierarchy and out of
                // scene saves, so Cleanup must destroy it explicitly.
                _auraMaterial = new Material(shader) {
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Additive blending (SrcAlpha, One) makes overlapping auras brighten rather than
                // hide each other.
                _auraMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _auraMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                _auraMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _auraMaterial.SetInt("_ZWrite", 0);
                // With depth writes off and a depth test of Always, the auras draw over terrain
                // and walls, which is what lets creatures show through them.
                _auraMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
        }

        /// <summary>
        /// Called after every camera renders; it draws only for the main camera while the local
        /// player has Vigil.
        /// </summary>
        private static void OnCameraPostRender(Camera cam) {
            Player player = Player.m_localPlayer;
            if (player == null || cam != Utils.GetMainCamera()) return;
            if (!player.GetSEMan().HaveStatusEffect(VigilHash)) return;

            EnsureAuraResources();
            if (_auraMaterial == null) return;

            Vector3 camRight = cam.transform.right;
            Vector3 camUp = cam.transform.up;
            Vector3 pPos = player.transform.position;

            // All auras go out in one GL.TRIANGLES batch between Begin and End, so DrawFuzzyAura
            // must emit only complete vertex triples and must not start its own Begin or End.
            _auraMaterial.SetPass(0);
            GL.PushMatrix();
            GL.Begin(GL.TRIANGLES);

            // Range comes from the catalog and falls back to SightRange (90 m); creatures farther
            // than that, dead ones and the player are skipped.
            float vigilRange = SpellCatalog.GetById("heimdall_vigil")?.Range ?? SightRange;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++) {
                Character c = all[i];
                if (c == null || c == player || c.IsDead()) continue;
                if (Vector3.Distance(pPos, c.transform.position) > vigilRange) continue;

                // Hostile creatures glow red, and all others glow blue at a slightly lower alpha.
                Color color = BaseAI.IsEnemy(player, c) ? new Color(1f, 0.2f, 0.18f, 0.38f) : new Color(0.25f, 0.65f, 1f, 0.36f);
                Collider collider = c.GetCollider();
                // Aura radius is 70% of the larger of the collider's width and height, clamped to
                // 0.9 to 3.5. A 2 m wide collider gives 1.4; with no collider, the 1.6 default
                // gives 1.12; a 6 m creature hits the 3.5 cap.
                float size = Mathf.Clamp((collider != null ? Mathf.Max(collider.bounds.size.x, collider.bounds.size.y) : 1.6f) * 0.7f, 0.9f, 3.5f);
                DrawFuzzyAura(c.GetCenterPoint(), camRight, camUp, size, color);
            }

            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// Draws a camera-facing disc as 5 rings x 16 segments, two triangles each (160 triangles,
        /// 480 vertices), with alpha fading outward from the centre.
        /// </summary>
        private static void DrawFuzzyAura(Vector3 center, Vector3 right, Vector3 up, float radius, Color baseCol) {
            const int numRings = 5;
            const int segments = 16;
            const float sigma = 3.8f;

            for (int r = 0; r < numRings; r++) {
                // u1 and u2 are the normalised inner and outer radii of ring r; the first ring
                // starts at 0, so its inner vertices all meet at the centre and form a fan.
                float u1 = (float)r / numRings;
                float u2 = (float)(r + 1) / numRings;

                float rad1 = radius * u1;
                float rad2 = radius * u2;

                // Falloff is a * exp(-3.8 u^2) * (1 - u^2): full alpha at the centre, and at u =
                // 0.4 about 0.544 * 0.84, which is 46% of base alpha.
                float alpha1 = baseCol.a * Mathf.Exp(-(u1 * u1) * sigma) * (1f - (u1 * u1));
                // The outermost edge is forced to zero alpha so the disc blends into the
                // background with no visible rim.
                float alpha2 = u2 >= 1f ? 0f : baseCol.a * Mathf.Exp(-(u2 * u2) * sigma) * (1f - (u2 * u2));

                Color colInner = new Color(baseCol.r, baseCol.g, baseCol.b, alpha1);
                Color colOuter = new Color(baseCol.r, baseCol.g, baseCol.b, alpha2);

                // Each segment covers 2*pi/16 radians, which is 22.5 degrees.
                for (int s = 0; s < segments; s++) {
                    float angle1 = s * (Mathf.PI * 2f / segments);
                    float angle2 = (s + 1) * (Mathf.PI * 2f / segments);

                    // Building directions from the camera's right and up vectors keeps the disc
                    // facing the viewer from any angle.
                    Vector3 dir1 = right * Mathf.Cos(angle1) + up * Mathf.Sin(angle1);
                    Vector3 dir2 = right * Mathf.Cos(angle2) + up * Mathf.Sin(angle2);

                    Vector3 v_in1 = center + dir1 * rad1;
                    Vector3 v_out1 = center + dir1 * rad2;
                    Vector3 v_in2 = center + dir2 * rad1;
                    Vector3 v_out2 = center + dir2 * rad2;

                    // Each quad between the inner and outer arcs is split into two triangles,
                    // (in1, out1, out2) and (in1, out2, in2), each vertex carrying its ring's
                    // alpha so the GPU interpolates the fade.
                    GL.Color(colInner);
                    GL.Vertex(v_in1);
                    GL.Color(colOuter);
                    GL.Vertex(v_out1);
                    GL.Color(colOuter);
                    GL.Vertex(v_out2);

                    GL.Color(colInner);
                    GL.Vertex(v_in1);
                    GL.Color(colOuter);
                    GL.Vertex(v_out2);
                    GL.Color(colInner);
                    GL.Vertex(v_in2);
                }
            }
        }
    }
}
