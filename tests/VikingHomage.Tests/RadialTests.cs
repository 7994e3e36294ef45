/*
 * Checks the hotkey-opened radial wheels used away from the fire. The game HUD's one radial menu
 * is first filled with the five deities; a select then refills it with that deity's spells, and a
 * second select casts. Tests drive World.Run commands (key, select, look, wait, homage_set) and
 * read back the HUD's RadialBase, the sector images under the overlay object, and the element info
 * graphics. Favor, debug unlock overrides and static config are set per test, and config changes
 * are put back in finally blocks.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Example;
using VikingLib.UI.Hub;
using Xunit;

namespace VikingHomage.Tests
{
    /// <summary>Issue 5: the deity wheel and the spell wheel, opened with the hotkey away from the fire.</summary>
    public class RadialTests
    {
        /// <summary>
        /// Both the deity wheel and the spell wheels are loaded into this one menu and told apart
        /// by CurrentConfig.LocalizedName: "Homage" for the deity wheel, a deity's name for its
        /// spell wheel.
        /// </summary>
        private static RadialBase Radial => Hud.instance.m_radialMenu;

        /// <summary>
        /// On a spell wheel each subtitle reads cost / current favor.
        /// </summary>
        private static string[] Subtitles => Radial.Elements.Select(e => e.SubTitle).ToArray();

        /// <summary>
        /// Includes disabled graphics, so the tests can see which ones the overlay turned off and
        /// back on.
        /// </summary>
        private static Graphic[] InfoGraphics =>
            GameObject.Find("ElementInfo").GetComponentsInChildren<Graphic>(true);

        /// <summary>
        /// Single throws unless exactly one image under the overlay, active or not, has that name.
        /// </summary>
        private static Image Sector(string name) =>
            GameObject.Find("VikingHomage_Tier1ArtOverlay").GetComponentsInChildren<Image>(true).Single(i => i.name == name);

        /// <summary>
        /// Ten metres from the campfire no altar is hovered, and the Eikthyr trophy lets the hotkey
        /// open the deity wheel.
        /// </summary>
        private static World AwayFromFire()
        {
            var world = TestWorld.Fresh();
            world.Run("move 10 0", "give TrophyEikthyr");
            return world;
        }

        [Fact]
        public void HotkeyOpensTheDeityWheelAndASpellIsCastFromItsSpellWheel()
        {
            var world = TestWorld.Fresh();
            // With three boss trophies Odin's cap reads 100; with Eikthyr alone, later tests see
            // 50.
            world.Run("move 10 0", "give TrophyEikthyr", "give TrophyTheElder", "give TrophyBonemass", "homage_set odin 40");

            string shown = world.Run("key G", "look");

            Assert.Contains("Radial Homage: 0 Odin \"40 / 100\" | 1 Thor \"Dormant\" | 2 Tyr \"Dormant\" | 3 Heimdall \"Dormant\" | 4 Freya \"Dormant\"", shown);
            Assert.Contains("Overlay: active", shown);
            // One layer of five, Odin in the first slot at the top.
            Assert.Equal(1, Radial.Layers);
            Assert.Equal(new[] { 0f, 72f, 144f, 216f, 288f }, Radial.Elements.Select(e => e.Angle));

            // Selecting a deity reloads the same radial with that deity's spells.
            world.Run("select 0");
            Assert.Equal("Odin", Radial.CurrentConfig.LocalizedName);
            Assert.Equal(new[] { "Raven's Eye", "Shroud", "Raven's Wings" }, Radial.Elements.Select(e => e.Name));
            // Casting Raven's Eye at cost 5 takes Odin from 40 to 35.
            Assert.Equal(new[] { "5 / 40", "20 / 40", "15 / 40" }, Subtitles);

            string cast = world.Run("select 0");
            Assert.Contains("Raven's Eye: Right-Click or Esc to return.", cast);
            Assert.False(Radial.Active);
            Assert.Equal(35f, FavorEngine.GetFavor(world.Player, DeityId.Odin), 3);
            // Casting closes the wheel and leaves the player kneeling.
            Assert.Equal("kneel", world.Player.GetEmote());
            // While the raven flies the hotkey opens nothing.
            world.Run("key G");
            Assert.False(Radial.Active);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void ADeityBelowTheMinimumOrDormantRefusesAndTheWheelStays()
        {
            var world = AwayFromFire();
            world.Run("homage_set odin 20", "key G", "wait 1");
            // Cleared so that only the refusal's sound is left in the list.
            VikingHubTheme.PlayedSfx.Clear();

            string refused = world.Run("select 0");

            // 20 is below the minimum of 30, so the wheel stays on the deity level.
            Assert.Contains("Need at least 30 Odin favor to invoke their blessings (20.0/30).", refused);
            Assert.True(Radial.Active);
            Assert.Equal("Homage", Radial.CurrentConfig.LocalizedName);
            Assert.Equal(new[] { "sfx_unarmed_hit" }, VikingHubTheme.PlayedSfx);
            // Odin's composite stack shakes; Thor's stays put.
            Assert.NotEqual(Vector2.zero, Sector("Tier1_odin_Dim").rectTransform.anchoredPosition);
            Assert.Equal(Vector2.zero, Sector("Tier1_thor_Dim").rectTransform.anchoredPosition);
            // The shake is over after 0.38 s.
            world.Run("wait 0.5");
            Assert.Equal(Vector2.zero, Sector("Tier1_odin_Lit").rectTransform.anchoredPosition);

            // A dormant deity at 0 favor gets the same refusal.
            Assert.Contains("Need at least 30 Thor favor to invoke their blessings (0.0/30).", world.Run("select 1"));
            Assert.True(Radial.Active);

            // With the minimum lowered the same favor opens Odin's spells.
            float min = ModConfig.MinFavorToCast.Value;
            try
            {
                ModConfig.MinFavorToCast.Value = 10f;
                // The first G closes the open deity wheel and the second reopens it.
                world.Run("key G", "key G", "select 0");
                Assert.Equal("Odin", Radial.CurrentConfig.LocalizedName);
                // At favor 20 Odin lists only Raven's Eye, against three spells at 40.
                Assert.Equal(new[] { "5 / 20" }, Subtitles);
            }
            finally
            {
                ModConfig.MinFavorToCast.Value = min;
            }
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void ADeityWithNoKnownSpellsShowsTheAwakenMessageOnAnEmptyWheel()
        {
            var world = AwayFromFire();
            // Thor is awake, but Erosion (his Eikthyr spell) is forced locked.
            SpellCatalog.SetDebugUnlockOverride(world.Player, "thor_erosion", false);
            world.Run("homage_set thor 40", "key G");

            string shown = world.Run("select 1");

            // Thor's spell wheel opens empty instead of refusing, with a message pointing to the
            // campfire.
            Assert.Contains("Awaken Thor at a campfire to learn their blessings.", shown);
            Assert.True(Radial.Active);
            Assert.Equal("Thor", Radial.CurrentConfig.LocalizedName);
            Assert.Empty(Radial.Elements);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void TheHotkeyClosesOnlyOurOwnWheels()
        {
            var world = AwayFromFire();
            // A second G closes the deity wheel it opened.
            world.Run("homage_set odin 40", "key G", "key G");
            Assert.False(Radial.Active);

            // G also closes a spell wheel.
            world.Run("key G", "select 0", "key G");
            Assert.False(Radial.Active);

            // The game's own wheel opened without our request is left as it is, and the hotkey leaves it open.
            Radial.Open(Hud.instance.m_config, null);
            Assert.Equal("Menu", Radial.CurrentConfig.LocalizedName);
            world.Run("key G");
            Assert.True(Radial.Active);
            Assert.Equal("Menu", Radial.CurrentConfig.LocalizedName);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void TheBackKeyReturnsFromASpellWheelToTheDeityWheelAndThenCloses()
        {
            var world = AwayFromFire();
            world.Run("homage_set odin 40", "key G", "select 0");
            Assert.Equal("Odin", Radial.CurrentConfig.LocalizedName);

            string shown = world.Run("key Escape", "look");
            // Escape brings back the deity wheel and its overlay; only Eikthyr is beaten here, so
            // the cap reads 50.
            Assert.Contains("Radial Homage: 0 Odin \"40 / 50\" | 1 Thor \"Dormant\"", shown);
            Assert.Contains("Overlay: active", shown);
            Assert.Contains("Need at least 30 Thor favor", world.Run("select 1"));
            Assert.True(Radial.Active);

            // On the deity wheel Escape closes the radial, and the next G opens the deity wheel
            // again, not Odin's spells.
            world.Run("key Escape");
            Assert.False(Radial.Active);
            world.Run("key G");
            Assert.Equal("Homage", Radial.CurrentConfig.LocalizedName);
        }

        [Fact]
        public void TheHotkeyIsIgnoredInEveryBlockedState()
        {
            var world = AwayFromFire();
            Player player = world.Player;
            var chat = new GameObject("Chat").AddComponent<Chat>();
            var map = new GameObject("Minimap").AddComponent<Minimap>();
            // Each entry switches one blocking state on or off, and the name labels a failed
            // assert.
            var blocked = new (string Name, Action<bool> Set)[]
            {
                ("console", on => Console.instance.SetVisible(on)),
                ("chat", on => chat.SetFocus(on)),
                ("text input", TextInput.SetVisible),
                ("menu", Menu.SetVisible),
                ("map", on => map.SetMapOpen(on)),
                ("inventory", on => { if (on) InventoryGui.instance.Show(null); else InventoryGui.instance.Hide(); }),
                ("store", StoreGui.SetVisible),
                ("hub", on => { if (on) world.Run("hub"); else VikingHubRegistry.Close(); }),
                ("cutscene", player.SetInCutscene),
                ("placing", player.SetPlaceMode),
                ("piece selection", Hud.instance.SetPieceSelectionVisible),
            };
            try
            {
                foreach (var (name, set) in blocked)
                {
                    set(true);
                    // Each state is switched off again before the next one, so each press is
                    // blocked by that state alone.
                    world.Run("key G");
                    Assert.False(Radial.Active, name);
                    set(false);
                }
                // With every state cleared the same key does open the wheel, and the next G closes
                // it again.
                world.Run("key G");
                Assert.True(Radial.Active);
                world.Run("key G");

                player.TeleportTo(new Vector3(50f, 0f, 50f), Quaternion.identity, true);
                world.Run("key G");
                Assert.False(Radial.Active, "teleporting");
                world.Run("wait 3");

                player.SetHealth(0f);
                world.Run("key G");
                Assert.False(Radial.Active, "dead");
            }
            finally
            {
                // Switches every state off again even after a failed assert, so later tests do not
                // start blocked.
                foreach (var (_, set) in blocked) set(false);
            }
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void BeforeEikthyrOnlyAnUnlockedSpellOrTheDebugButtonsOpenTheWheel()
        {
            var world = TestWorld.Fresh();
            // With no trophy, no unlocked spell and no debug flag, G opens nothing.
            world.Run("move 10 0", "key G");
            Assert.False(Radial.Active);

            // One unlocked spell is enough to open the wheel before Eikthyr.
            SpellCatalog.SetDebugUnlockOverride(world.Player, "freya_sanctuary", true);
            world.Run("key G");
            Assert.True(Radial.Active);
            world.Run("key G");

            SpellCatalog.SetDebugUnlockOverride(world.Player, "freya_sanctuary", false);
            bool debug = ModConfig.EnableDebugHubButtons.Value;
            try
            {
                ModConfig.EnableDebugHubButtons.Value = true;
                world.Run("key G");
                Assert.True(Radial.Active);
            }
            finally
            {
                ModConfig.EnableDebugHubButtons.Value = debug;
            }
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void TheOverlayFollowsTheDeityWheelAndHidesTheInfoGraphicsUntilItCloses()
        {
            var world = AwayFromFire();
            // An info graphic that was already off stays off when the others come back.
            Graphic icon = InfoGraphics.Single(g => g.name == "Icon");
            // Turned off before the wheel opens, to check that closing does not re-enable it.
            icon.enabled = false;
            world.Run("homage_set odin 45", "homage_set tyr 30", "key G", "wait 1");

            GameObject overlay = GameObject.Find("VikingHomage_Tier1ArtOverlay");
            Assert.True(overlay.activeInHierarchy);
            // The count includes inactive images.
            Assert.Equal(20, overlay.GetComponentsInChildren<Image>(true).Length);
            Assert.All(InfoGraphics, g => Assert.False(g.enabled));
            // Odin, above the threshold, is lit; Tyr, at it, is petrified; dormant Thor is neither.
            Assert.True(Sector("Tier1_odin_Lit").color.a > 0.3f);
            Assert.Equal(0f, Sector("Tier1_odin_Petrified").color.a);
            Assert.Equal(0f, Sector("Tier1_tyr_Lit").color.a);
            Assert.Equal(1f, Sector("Tier1_tyr_Petrified").color.a, 3);
            Assert.Equal(0f, Sector("Tier1_thor_Lit").color.a);
            Assert.Equal(0f, Sector("Tier1_thor_Petrified").color.a);

            // The spell wheel is not the deity wheel: overlay off, info back.
            world.Run("select 0");
            Assert.False(overlay.activeSelf);
            // On the spell wheel the info panel is back, minus the Icon disabled earlier.
            Assert.Equal(new[] { "Background", "Title" }, InfoGraphics.Where(g => g.enabled).Select(g => g.name).OrderBy(n => n));

            // The first G closes the spell wheel and the second opens the deity wheel, bringing
            // the overlay back.
            world.Run("key G", "key G", "wait 1");
            Assert.True(overlay.activeSelf);
            Assert.All(InfoGraphics, g => Assert.False(g.enabled));
            world.Run("key G", "");
            Assert.False(overlay.activeSelf);
            Assert.False(icon.enabled);
            // Background and Title come back, while Icon stays as it was before the wheel opened.
            Assert.Equal(2, InfoGraphics.Count(g => g.enabled));
            Assert.Empty(Host.Errors);
        }
    }
}
