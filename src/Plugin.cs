/*
 * Entry point for a BepInEx plugin. Awake stores the logger and initializes config, then
 * subscribes to config changes. It loads the offering database and spell catalog from the plugin's
 * folder, registers commands and damage handlers, creates the hub tab and applies the Harmony
 * patches. Update then drives the offering modal and the spell, status-effect and VFX systems
 * every frame. OnDestroy cleans those systems up, unsubscribes, unregisters the tab and removes
 * this plugin's patches. Each config change re-syncs whether the hub tab is registered.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Patches;
using VikingHomage.Spells;
using VikingHomage.UI;
using VikingLib.UI.Hub;

namespace VikingHomage
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.vallerex.vikinglib")]
    [BepInDependency("com.jotunn.jotunn")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikinghomage";
        public const string ModName = "VikingHomage";
        public const string ModVersion = "0.1.0";

        /// <summary>
        /// Assigned in Awake. Until then it holds null despite the non-nullable type, so other code
        /// must not log before Awake has run.
        /// </summary>
        public static ManualLogSource Log { get; private set; } = null!;

        private Harmony? _harmony;
        private HomageHubTab? _homageHubTab;

        private void Awake()
        {
            Log = base.Logger;
            ModConfig.Init(base.Config);
            ModConfig.OnConfigChanged += HandleConfigChanged;

            // Info.Location is the plugin DLL's path. If its directory cannot be resolved, the
            // BepInEx plugins folder is used as the base for the data files.
            string modDir = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            OfferingDatabase.Initialize(modDir);
            SpellCatalog.Initialize(modDir);
            HomageCommands.Register();
            SpellEffectPatches.RegisterDamageHandlers();

            _homageHubTab = new HomageHubTab();
            // The tab object is always created, but registration follows ModConfig.Enabled, so a
            // later config change can add or remove it without rebuilding it.
            SyncHubTabRegistration();

            _harmony = new Harmony(ModGuid);
            // PatchAll applies every Harmony-annotated class in this assembly under ModGuid, which
            // lets UnpatchAll(ModGuid) in OnDestroy remove only these patches.
            _harmony.PatchAll();

            Log.LogInfo($"[{ModName}] v{ModVersion} initialized ({OfferingDatabase.Count} whitelisted offerings loaded).");
        }

        private void Update()
        {
            if (OfferingModalUI.IsOpen)
            {
                // The modal is closed when the inventory is hidden or the hub is opened over it.
                // Otherwise it is refreshed for player proximity and visuals each frame.
                if (!InventoryGui.IsVisible() || VikingHubRegistry.IsOpen)
                {
                    OfferingModalUI.Hide();
                }
                else
                {
                    OfferingModalUI.UpdateProximity();
                    OfferingModalUI.UpdateVisuals();
                }
            }
            // These per-frame ticks run whether or not the modal is open.
            RadialSpellPatch.HandleHotkeyUpdate();
            HomageStatusEffects.UpdateActiveEffects();
            SpellCaster.Update();
            SpellVfxManager.Update();
        }

        private void OnDestroy()
        {
            RadialSpellPatch.Cleanup();
            SpellCaster.Cleanup();
            SpellVfxManager.Cleanup();
            HomageStatusEffects.Cleanup();
            ModConfig.OnConfigChanged -= HandleConfigChanged;
            SpellCatalog.Shutdown();
            OfferingDatabase.Shutdown();
            OfferingModalUI.Destroy();
            // The tab is unregistered unconditionally because it may or may not be registered,
            // depending on the last Enabled value.
            VikingHubRegistry.UnregisterTab(HomageHubTab.TabId);
            _homageHubTab?.Dispose();
            _homageHubTab = null;
            _harmony?.UnpatchAll(ModGuid);
            _harmony = null;
        }

        private void SyncHubTabRegistration()
        {
            // HandleConfigChanged is subscribed in Awake before the tab is created, so a change
            // raised in that window arrives here with a null tab.
            if (_homageHubTab == null)
            {
                return;
            }

            if (ModConfig.Enabled.Value)
            {
                VikingHubRegistry.RegisterTab(_homageHubTab);
            }
            else
            {
                VikingHubRegistry.UnregisterTab(HomageHubTab.TabId);
            }
        }

        private void HandleConfigChanged()
        {
            SyncHubTabRegistration();
            // The visible tab is rebuilt only when the hub is open, so it reflects the new config
            // immediately.
            if (VikingHubRegistry.IsOpen)
            {
                VikingHubRegistry.RefreshActiveTab();
            }
        }
    }
}
