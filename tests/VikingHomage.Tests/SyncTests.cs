/*
 * Drives the two server-to-client text channels and the configuration lifecycle through the test
 * host. After a configuration sync a server broadcasts the spell and offering YAML texts, and a
 * client applies them to spells, status effects and the offering list. Texts that reach a server,
 * or that are empty, leave values unchanged. Settings changes redraw or tear down the hub, and
 * destroying the plugin undoes everything it applied. Each test starts from TestWorld.Fresh, and
 * most end with another Fresh in finally so that received values, written files or changed
 * settings do not leak into later tests through the shared singletons and Host logs.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Spells;
using VikingHomage.UI;
using VikingLib.UI.Hub;
using Xunit;

namespace VikingHomage.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// FindRPC looks channels up by name, so these strings must equal the names the plugin
        /// registers.
        /// </summary>
        private const string SpellsRpc = "VikingHomage_SyncSpells";
        private const string OfferingsRpc = "VikingHomage_SyncOfferings";
        /// <summary>
        /// The plugin reads and writes its YAML files in the assembly's own directory.
        /// </summary>
        private static readonly string PluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        /// <summary>
        /// Writes a single string, which is all the handlers read; sent packages are rewound with
        /// SetPos(0) before being read back.
        /// </summary>
        private static ZPackage Package(string text)
        {
            var package = new ZPackage();
            package.Write(text);
            return package;
        }

        // As a client that receives the server's text after the configuration sync.
        private static void ReceiveAsClient(string rpc, string text)
        {
            // Switching to client must come first: delivered while still a server, the text is
            // treated as the server's own broadcast and ignored, as ServerIgnoresReceivedTexts
            // shows.
            ZNet.instance.SetServer(false);
            NetworkManager.Instance.FindRPC(rpc).DeliverToClient(0L, Package(text));
        }

        private static SpellDefinition Spell(string id) => SpellCatalog.GetById(id);

        [Fact]
        public void ServerSendsBothTextsToEveryPeerAfterTheConfigurationSync()
        {
            var world = TestWorld.Fresh();
            var spells = NetworkManager.Instance.FindRPC(SpellsRpc);
            var offerings = NetworkManager.Instance.FindRPC(OfferingsRpc);
            // Baselines taken before the raise, so the checks measure only this sync's sends
            // whatever was sent earlier.
            int spellsSent = spells.Sent.Count, offeringsSent = offerings.Sent.Count;

            SynchronizationManager.RaiseConfigurationSynchronized();

            Assert.Equal(spellsSent + 1, spells.Sent.Count);
            Assert.Equal(offeringsSent + 1, offerings.Sent.Count);
            // Target 0 is asserted as the broadcast that reaches every peer.
            Assert.Equal(0L, spells.Sent[^1].Target);
            Assert.Equal(0L, offerings.Sent[^1].Target);
            // Writing left the position at the end, so without rewinding ReadString would read
            // past the data.
            spells.Sent[^1].Package.SetPos(0);
            offerings.Sent[^1].Package.SetPos(0);
            // The sent text must be the file content verbatim, not a re-serialised copy.
            Assert.Equal(File.ReadAllText(Path.Combine(PluginDir, "DivineSpells.yml")), spells.Sent[^1].Package.ReadString());
            Assert.Equal(File.ReadAllText(Path.Combine(PluginDir, "DivineOfferings.yml")), offerings.Sent[^1].Package.ReadString());

            // A client sends nothing after its sync.
            ZNet.instance.SetServer(false);
            // A fresh world acts as server; after SetServer(false) the same event must send
            // nothing more.
            SynchronizationManager.RaiseConfigurationSynchronized();
            Assert.Equal(spellsSent + 1, spells.Sent.Count);
            Assert.Equal(offeringsSent + 1, offerings.Sent.Count);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void ClientTakesTheServersSpellValuesIntoCastingDescriptionsAndStatusEffects()
        {
            var world = TestWorld.Fresh();
            try
            {
                // Trophy and 40 Odin favor unlock Raven's Eye, so the only thing left to block the
                // cast is cost: received 45 exceeds 40, giving "40.0/45".
                world.Run("give TrophyEikthyr", "homage_set odin 40");
                SpellDefinition ravensEye = Spell("odin_ravens_eye");

                ReceiveAsClient(SpellsRpc,
                    "odin_ravens_eye:\n  favor_cost: 45\n  duration_seconds: 90\n" +
                    "odin_fortune:\n  duration_seconds: 120\n  yield_bonus_percent: 40\n");

                Host.Output.Clear();
                Assert.False(SpellCaster.TryCast(world.Player, ravensEye));
                Assert.Contains("Not enough Odin favor (40.0/45).", Host.Output);
                // The description is rebuilt from the received 90 seconds, shown as 1.5 minutes.
                Assert.Contains("for up to 1.5 minutes", ravensEye.Description);
                // Opening the radial with G and selecting slot 0 shows the received cost 45.
                Assert.Contains("0 Raven's Eye \"45 /", world.Run("key G", "select 0", "look"));
                // The status effect is found by the stable hash of its name; the received 120
                // seconds and 40 percent must land in its ttl and tooltip.
                var fortune = (SE_Stats)ObjectDB.instance.GetStatusEffect("SE_HomageFortune".GetStableHashCode());
                Assert.Equal(120f, fortune.m_ttl);
                Assert.StartsWith("+40%", fortune.m_tooltip);

                // An empty text leaves the client on the values it has.
                ReceiveAsClient(SpellsRpc, "");
                // Still 45 rather than the default 5, so an empty text does not reset values.
                Assert.Equal(45f, ravensEye.FavorCost);
                Assert.Empty(Host.Errors);
            }
            finally
            {
                TestWorld.Fresh();
            }
        }

        [Fact]
        public void ClientReplacesTheOfferingListAndKeepsItOnAnEmptyText()
        {
            var world = TestWorld.Fresh();
            try
            {
                // The sync log line is checked with debug logging on; finally turns it off again.
                ModConfig.EnableDebugLogging.Value = true;
                Host.Output.Clear();
                ReceiveAsClient(OfferingsRpc, "Wood:\n  baseValue: 9\n  affinities:\n    Thor: 2\n");

                // The received list replaces the defaults rather than merging: six entries become
                // one and TrophyDeer is gone.
                Assert.Equal(1, OfferingDatabase.Count);
                Assert.Contains("[Info   :VikingHomage] [OfferingDatabase] Synced 1 offerings from server.", Host.Output);
                Assert.False(OfferingDatabase.IsWhitelisted("TrophyDeer"));
                // Base value 9 and the Thor affinity 2 come back as value and multiplier.
                Assert.True(OfferingDatabase.TryEvaluateOffering("Wood", DeityId.Thor, out float baseValue, out float multiplier));
                Assert.Equal((9f, 2f), (baseValue, multiplier));

                // Whitespace-only text counts as empty and keeps the one received entry.
                ReceiveAsClient(OfferingsRpc, "  ");
                Assert.Equal(1, OfferingDatabase.Count);
                Assert.Empty(Host.Errors);
            }
            finally
            {
                ModConfig.EnableDebugLogging.Value = false;
                TestWorld.Fresh();
            }
        }

        [Fact]
        public void ServerIgnoresReceivedTextsAndAServerProcessKeepsItsOwn()
        {
            var world = TestWorld.Fresh();
            try
            {
                const string spells = "odin_ravens_eye:\n  favor_cost: 45\n";
                const string offerings = "Wood:\n  baseValue: 9\n";
                // Delivered to the server from peer 7; cost stays at its default 5 and the list at
                // six.
                NetworkManager.Instance.FindRPC(SpellsRpc).DeliverToServer(7L, Package(spells));
                NetworkManager.Instance.FindRPC(OfferingsRpc).DeliverToServer(7L, Package(offerings));
                Assert.Equal(5f, Spell("odin_ravens_eye").FavorCost);
                Assert.Equal(6, OfferingDatabase.Count);

                // The server's own broadcast also reaches its client side, which keeps its values.
                NetworkManager.Instance.FindRPC(SpellsRpc).DeliverToClient(0L, Package(spells));
                NetworkManager.Instance.FindRPC(OfferingsRpc).DeliverToClient(0L, Package(offerings));
                Assert.Equal(5f, Spell("odin_ravens_eye").FavorCost);
                Assert.Equal(6, OfferingDatabase.Count);
                Assert.Empty(Host.Errors);
            }
            finally
            {
                TestWorld.Fresh();
            }
        }

        [Fact]
        public void FilesBesideThePluginAreReadAtStart()
        {
            var world = TestWorld.Fresh();
            string spellsFile = Path.Combine(PluginDir, "DivineSpells.yml");
            string offeringsFile = Path.Combine(PluginDir, "DivineOfferings.yml");
            try
            {
                File.WriteAllText(spellsFile, "odin_ravens_eye:\n  favor_cost: 7\n");
                File.WriteAllText(offeringsFile, "Wood:\n  baseValue: 9\n  affinities:\n    Thor: 2\n    Odin: 0\n");
                // Files are read only at start, so a second Fresh is needed to pick up the written
                // texts.
                world = TestWorld.Fresh();

                Assert.Equal(7f, Spell("odin_ravens_eye").FavorCost);
                Assert.Contains("(1 whitelisted offerings loaded)", string.Join("\n", Host.Output));
                Assert.True(OfferingDatabase.TryEvaluateOffering("Wood", DeityId.Thor, out float baseValue, out float multiplier));
                Assert.Equal((9f, 2f), (baseValue, multiplier));
                // An affinity of 0 makes the offering rejected by that deity.
                Assert.True(OfferingDatabase.IsRejectedByDeity("Wood", DeityId.Odin));
                Assert.Empty(Host.Errors);
            }
            finally
            {
                // Deleting both files before the final Fresh keeps these overrides out of later
                // tests.
                File.Delete(spellsFile);
                File.Delete(offeringsFile);
                TestWorld.Fresh();
            }
        }

        [Fact]
        public void SettingChangesRedrawTheHubAndEnabledTogglesTheTabAndPatches()
        {
            var world = TestWorld.Fresh();
            // OnConfigChanged is static, so the local handler is removed in finally.
            int raised = 0;
            void Count() => raised++;
            ModConfig.OnConfigChanged += Count;
            try
            {
                world.Run("give TrophyEikthyr", "hover Campfire", "hub");
                // With base cap 35 and the Eikthyr trophy held, the already open hub must redraw
                // to Cap 60 without being reopened.
                ModConfig.BaseFavorCap.Value = 35f;
                Assert.Equal(1, raised);
                Assert.Contains("Cap 60", world.Run("look"));

                // Disabling must unregister the tab, close the open hub and remove both the menu
                // entry and the radial.
                ModConfig.Enabled.Value = false;
                Assert.Equal(2, raised);
                Assert.False(VikingHubRegistry.IsRegistered(HomageHubTab.TabId));
                Assert.False(VikingHubRegistry.IsOpen);
                string off = world.Run("key G", "look");
                Assert.DoesNotContain("Offer Homage", off);
                Assert.DoesNotContain("Radial", off);

                ModConfig.Enabled.Value = true;
                Assert.True(VikingHubRegistry.IsRegistered(HomageHubTab.TabId));
                Assert.Contains("Offer Homage", world.Run("look"));
                Assert.Empty(Host.Errors);
            }
            finally
            {
                ModConfig.OnConfigChanged -= Count;
                // Restores the defaults, enabled and cap 25, that other tests rely on.
                ModConfig.Enabled.Value = true;
                ModConfig.BaseFavorCap.Value = 25f;
            }
        }

        [Fact]
        public void ShutdownEndsEffectsRestoresWhatItHidAndLeavesNothingApplied()
        {
            var world = TestWorld.Fresh();
            // Opening the radial hides some ElementInfo graphics; they are captured to check
            // shutdown re-enables them.
            world.Run("give TrophyEikthyr", "homage_set odin 40", "key G", "");
            Graphic[] info = GameObject.Find("ElementInfo").GetComponentsInChildren<Graphic>(true);
            Assert.Contains(info, g => !g.enabled);
            Assert.True(SpellCaster.TryCast(world.Player, Spell("odin_ravens_eye")));
            world.Run("wait 1");
            Assert.True(SpellCaster.IsRavenEyeActive);

            // Destroying the plugin's object triggers shutdown; the empty Run lets the world
            // advance once before checking.
            Object.DestroyImmediate(world.Plugin.gameObject);
            world.Run("");

            Assert.False(SpellCaster.IsRavenEyeActive);
            Assert.False(world.Player.InEmote());
            Assert.All(info, g => Assert.True(g.enabled));
            Assert.Null(GameObject.Find("VikingHomage_Tier1ArtOverlay"));
            Assert.False(VikingHubRegistry.IsRegistered(HomageHubTab.TabId));
            // No patch owned by the plugin id may remain.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void SpellTextSkipsUnknownIdsAndNoneClearsTheBoss()
        {
            var world = TestWorld.Fresh();
            try
            {
                world.Run("homage_set odin 40");
                // Favor 40 is enough, but the shroud starts locked behind its required boss.
                Assert.False(SpellCatalog.IsUnlocked(world.Player, Spell("odin_shroud")));

                ReceiveAsClient(SpellsRpc,
                    "odin_shroud:\n  required_boss: NONE\nodin_nosuch:\n  favor_cost: 99\n  heal_percent: 77\n");

                SpellDefinition shroud = Spell("odin_shroud");
                Assert.Null(shroud.RequiredBossKey);
                Assert.True(SpellCatalog.IsUnlocked(world.Player, shroud));
                Assert.Equal(20f, shroud.FavorCost);
                Assert.Equal(50f, shroud.HealPercent);
            }
            finally
            {
                TestWorld.Fresh();
            }
        }

        [Fact]
        public void SpellTextClampsValuesAndKeepsThemOnBadNumbers()
        {
            var world = TestWorld.Fresh();
            try
            {
                ReceiveAsClient(SpellsRpc,
                    "odin_shroud:\n  favor_cost: lots\n  duration_seconds: 0\n" +
                    "freya_regrowth:\n  heal_percent: 150\nfreya_lifespark:\n  heal_percent: -5\n");

                Assert.Equal(20f, Spell("odin_shroud").FavorCost);
                Assert.Equal(1f, Spell("odin_shroud").DurationSeconds);
                // The description is rebuilt from the clamped duration.
                Assert.Contains("for 1 seconds", Spell("odin_shroud").Description);
                Assert.Equal(100f, Spell("freya_regrowth").HealPercent);
                Assert.Equal(1f, Spell("freya_lifespark").HealPercent);
            }
            finally
            {
                TestWorld.Fresh();
            }
        }
    }
}
