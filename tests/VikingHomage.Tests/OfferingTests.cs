/*
 * Drives a fresh test world through console-like commands to check the campfire offering feature
 * end to end. It covers the hover prompt, the hotkey-opened offering wheel beside the inventory,
 * picking a deity on the ring, and feeding items from the cursor stack into the bowl, along with
 * the favor, discovery and refusal rules that follow. Each test starts from TestWorld.Fresh and
 * reads results back through the text World.Run returns, through FavorEngine and OfferingDatabase,
 * and through named UI objects found in the scene. Static config values and the offerings file
 * beside the plugin are shared across tests, so any test that changes them restores or deletes
 * them in a finally block.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Patches;
using VikingHomage.UI;
using Xunit;

namespace VikingHomage.Tests
{
    public class OfferingTests
    {
        /// <summary>
        /// Expected tail of the fireplace hover text while the hotkey is G; the bold letter follows
        /// ModConfig.SpellRadialHotkey, as the H case below shows.
        /// </summary>
        private const string Prompt = "[<color=yellow><b>G</b></color>] Offer Homage";
        private const string Deer = "$item_trophy_deer";

        /// <summary>
        /// Offering data is read from this file next to the plugin assembly, so a test must write
        /// it before TestWorld.Fresh and delete it afterwards so that later worlds do not read it.
        /// </summary>
        private static string OfferingsPath =>
            Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "DivineOfferings.yml");

        private static float Favor(DeityId deity) => FavorEngine.GetFavor(Player.m_localPlayer, deity);

        /// <summary>
        /// Inventory counts go by the item's token name, while discovery records the prefab name,
        /// so Deer and "TrophyDeer" refer to the same item.
        /// </summary>
        private static int Count(string token) => Player.m_localPlayer.GetInventory().CountItems(token);

        /// <summary>
        /// GameObject.Find sees only active objects, so a missing or inactive name fails here with
        /// a null reference rather than a clean assert.
        /// </summary>
        private static Color ImageColor(string name) => GameObject.Find(name).GetComponent<Image>().color;

        /// <summary>
        /// Compares channel by channel, rounded to three decimal places, so colors built with Lerp
        /// and division match their expected values despite float noise.
        /// </summary>
        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
            Assert.Equal(expected.a, actual.a, 3);
        }

        [Fact]
        public void OfferingFromTheCursorAwakensTheDeityWithDiminishingFavor()
        {
            var world = TestWorld.Fresh();

            // The Eikthyr trophy unlocks the altar, the click at (0, 200) lands in Odin's top
            // sector, and the three dragged trophies still count as inventory items until the bowl
            // spends them.
            world.Run("give TrophyEikthyr", "hover Campfire", "key G", "click BlotWheel 0 200",
                "give TrophyDeer 3", "drag TrophyDeer 3");
            string first = world.Run("click CombustionBowl", "look");

            // 18 is the bonfire case's 12 × 1.5 with no altar bonus, and this first gift also
            // awakens the dormant deity.
            Assert.Contains("Odin is greatly pleased by Deer trophy! (+18.0 Favor)", first);
            Assert.Contains("Offering wheel: Odin: 18.0 / 50", first);
            // One click spends exactly one trophy: the inventory drops from 3 to 2, and the cursor
            // is left holding the other 2.
            Assert.Equal(2, Count(Deer));
            Assert.Equal(2, InventoryGui.instance.GetDragAmount());
            Assert.True(FavorEngine.IsAwakened(world.Player, DeityId.Odin));
            Assert.Equal(18f, Favor(DeityId.Odin), 2);
            Assert.Equal(new[] { "TrophyDeer" }, FavorEngine.GetDiscoveredPrefabs(world.Player, DeityId.Odin));

            // The room left shrinks the second gift: 18 × (1 - 18/50) = 11.52.
            Assert.Contains("(+11.5 Favor)", world.Run("click CombustionBowl"));
            Assert.Equal(1, Count(Deer));
            // 18 + 11.52 = 29.52.
            Assert.Equal(29.52f, Favor(DeityId.Odin), 2);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void HoverPromptShowsOnValidFiresOnceEikthyrIsBeatenOrDebugIsOn()
        {
            var world = TestWorld.Fresh();
            // The finally block resets the static config even when an assert fails, so later tests
            // do not inherit debug mode or the H hotkey.
            try
            {
                world.Run("hover Campfire");
                // Before Eikthyr is beaten, and with debug off, the fire shows only its own hover
                // text.
                Assert.DoesNotContain("Offer Homage", world.Campfire.GetHoverText());

                // The debug hub buttons flag alone is enough to show the prompt, even without the
                // trophy.
                ModConfig.EnableDebugHubButtons.Value = true;
                Assert.EndsWith(Prompt, world.Campfire.GetHoverText());
                ModConfig.EnableDebugHubButtons.Value = false;

                world.Run("give TrophyEikthyr");
                // With the trophy, the prompt is appended as its own line after the game's fuel
                // prompt, and look reports the same lines joined by " | ".
                Assert.Equal("Campfire\n[E] Add fuel\n" + Prompt, world.Campfire.GetHoverText());
                Assert.Contains("Hover: Campfire | [E] Add fuel | " + Prompt, world.Run("look"));

                // A changed hotkey shows up at once in the prompt's key letter.
                ModConfig.SpellRadialHotkey.Value = KeyCode.H;
                Assert.EndsWith("[<color=yellow><b>H</b></color>] Offer Homage", world.Campfire.GetHoverText());
                ModConfig.SpellRadialHotkey.Value = KeyCode.G;

                // A fireplace whose network view is gone is no altar: no prompt, and the hotkey opens no wheel.
                world.Campfire.GetComponent<ZNetView>().Invalidate();
                Assert.Null(AltarInteractionPatch.GetHoveredAltar(world.Player));
                Assert.DoesNotContain("Offer Homage", world.Campfire.GetHoverText());
                // The key is pressed with the hover still on that fire, yet no wheel opens.
                world.Run("key G");
                Assert.False(OfferingModalUI.IsOpen);
                Assert.Empty(Host.Errors);
            }
            finally
            {
                ModConfig.EnableDebugHubButtons.Value = false;
                ModConfig.SpellRadialHotkey.Value = KeyCode.G;
            }
        }

        [Fact]
        public void HotkeyOpensTheWheelOverTheInventoryAndItClosesFarAwayOnHideOrWhenTheHubOpens()
        {
            var world = TestWorld.Fresh();
            var gui = InventoryGui.instance;

            world.Run("hover Campfire", "key G");
            Assert.False(OfferingModalUI.IsOpen); // Eikthyr not yet beaten

            // A hover on a child of the fire finds the fireplace above it.
            var log = new GameObject("Log");
            // worldPositionStays false keeps the Log's default local transform, so it sits exactly
            // at the fire.
            log.transform.SetParent(world.Campfire.transform, false);
            world.Run("give TrophyEikthyr", "hover Log", "key G");
            // Opening the wheel also shows the inventory and hides its crafting and info panels,
            // which come back when the wheel closes.
            Assert.True(OfferingModalUI.IsOpen);
            Assert.True(InventoryGui.IsVisible());
            Assert.False(gui.m_crafting.gameObject.activeSelf);
            Assert.False(gui.m_info.gameObject.activeSelf);

            // The fire is 2 m away: 4.4 m keeps the wheel, 4.6 m closes it and shows the panels again.
            world.Run("move -2.4 0");
            Assert.True(OfferingModalUI.IsOpen);
            world.Run("move -0.2 0");
            Assert.False(OfferingModalUI.IsOpen);
            Assert.True(gui.m_crafting.gameObject.activeSelf);
            Assert.True(gui.m_info.gameObject.activeSelf);

            // Hiding the inventory closes it at once (the Hide postfix), before any frame runs.
            world.Run("move 2.6 0", "hover Campfire");
            // Starts from a hidden inventory, so the next G press must open the inventory along
            // with the wheel.
            gui.Hide();
            world.Run("key G");
            Assert.True(OfferingModalUI.IsOpen);
            gui.Hide();
            Assert.False(OfferingModalUI.IsOpen);
            Assert.True(gui.m_crafting.gameObject.activeSelf);

            world.Run("key G");
            Assert.True(OfferingModalUI.IsOpen);
            // Opening the hub closes the wheel too.
            world.Run("hub");
            Assert.False(OfferingModalUI.IsOpen);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void PressingTheRingSelectsDeitiesClockwiseFromTheTopBetweenItsRadii()
        {
            var world = TestWorld.Fresh();
            // A press that misses the ring keeps the previous selection, so each look below
            // reports whichever deity is still selected.
            world.Run("give TrophyEikthyr", "hover Campfire", "key G", "click BlotWheel 0 200");

            (string point, string deity)[] presses =
            {
                ("200 0", "Thor"),           // right, 90°
                ("117.6 -161.8", "Tyr"),     // 144°
                ("-117.6 -161.8", "Heimdall"), // 216°
                ("-190.2 61.8", "Freya"),    // 288°
                ("40 190", "Odin"),          // 12°, still Odin's top sector
                ("0 79", "Odin"),            // inside the bowl's radius: ignored
                ("55 0", "Odin"),
                ("282 0", "Odin"),           // beyond the outer radius: ignored
                ("281 0", "Thor"),
                ("0 81", "Odin"),
            };
            // Angles run clockwise from straight up, as atan2(x, y); for example, (117.6, −161.8)
            // gives 144°. Five 72° sectors are centred on 0°, 72°, 144°, 216° and 288°, so 12°
            // falls inside Odin's −36°..36° span. Presses at radius 79, 55 or 282 leave Odin
            // selected, while 81 and 281 register, which puts the ring's radii between those
            // pairs.
            foreach (var (point, deity) in presses)
                Assert.Contains($"Offering wheel: {deity}: 0.0 / 50 (Dormant)", world.Run("click BlotWheel " + point, "look"));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void HoldingTheBowlRepeatsEvery90msAfter200msUntilTheCursorStackIsSpent()
        {
            var world = TestWorld.Fresh();
            world.Run("give TrophyEikthyr", "hover Campfire", "key G", "click BlotWheel 0 200",
                "give TrophyDeer 5", "drag TrophyDeer 3");
            var bowl = GameObject.Find("CombustionBowl");

            // The press itself offers the first trophy at once, taking the count from 5 to 4.
            Host.PointerDown(bowl, Vector2.zero);
            Assert.Equal(4, Count(Deer));
            // At 0.15 s held, the 200 ms delay has not yet passed.
            Host.RunFrame(0.15f);
            Assert.Equal(4, Count(Deer));
            // At 0.25 s the delay has passed and the second trophy goes.
            Host.RunFrame(0.1f);
            Assert.Equal(3, Count(Deer));
            // At 0.30 s only 50 ms have passed since the repeat at 0.25 s, so the 90 ms interval
            // counts from that frame, not from 0.2 s.
            Host.RunFrame(0.05f);
            Assert.Equal(3, Count(Deer));
            // At 0.36 s, 110 ms have passed since the last repeat, so the third trophy goes.
            Host.RunFrame(0.06f);
            Assert.Equal(2, Count(Deer));
            // The three picked up are spent: the cursor is empty and the hold ends.
            Assert.Null(InventoryGui.instance.GetDragItem());
            // Further frames offer nothing, though two trophies remain in the bag.
            for (int i = 0; i < 5; i++) Host.RunFrame(0.1f);
            Assert.Equal(2, Count(Deer));

            // Releasing stops a hold that still has items on the cursor.
            world.Run("drag TrophyDeer 2");
            // The press spends one (2 → 1), and the release stops the repeat before it starts.
            Host.PointerDown(bowl, Vector2.zero);
            Host.PointerUp(bowl);
            for (int i = 0; i < 5; i++) Host.RunFrame(0.1f);
            Assert.Equal(1, Count(Deer));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void AltarMultiplierAndLabelFollowThePrefabName()
        {
            var world = TestWorld.Fresh();
            // The bonfire gets a ZNetView because it is hovered and offered at; the fireplaces in
            // the loop below are only passed to the static helpers.
            var bonfire = new GameObject("bonfire(Clone)", typeof(ZNetView)).AddComponent<Fireplace>();
            bonfire.transform.position = new Vector3(11f, 0f, 11f);

            string said = world.Run("give TrophyEikthyr", "hover bonfire(Clone)", "key G", "click BlotWheel 0 200",
                "give TrophyDeer", "drag TrophyDeer", "click CombustionBowl");
            // 12 × 1.5 × 1.3 = 23.4
            Assert.Contains("Odin is greatly pleased by Deer trophy! (+23.4 Favor) [Bonfire +30%]", said);
            Assert.Equal(23.4f, Favor(DeityId.Odin), 2);

            (string name, float mult, string label)[] altars =
            {
                ("hearth", 1.15f, "Hearth"), ("hearth(Clone)", 1.15f, "Hearth"),
                ("Bonfire", 1f, "Campfire"), ("fire_pit", 1f, "Campfire"),
            };
            // The (Clone) suffix makes no difference for hearth, while "Bonfire" with a capital B
            // falls back to multiplier 1 and the Campfire label, as does an unlisted name such as
            // fire_pit.
            foreach (var (name, mult, label) in altars)
            {
                var fp = new GameObject(name).AddComponent<Fireplace>();
                Assert.Equal(mult, AltarInteractionPatch.GetAltarMultiplier(fp), 3);
                Assert.Equal(label, AltarInteractionPatch.GetAltarLabel(fp));
            }
            // A null fireplace gets the same fallback.
            Assert.Equal(1f, AltarInteractionPatch.GetAltarMultiplier(null));
            Assert.Equal("Campfire", AltarInteractionPatch.GetAltarLabel(null));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void RefusedOfferingsStayInTheInventoryAndShakeTheWheel()
        {
            // In this file Thor takes deer at 1.5 while Odin's affinity of 0 refuses them; it is
            // written before the world is built so it is loaded at startup.
            File.WriteAllText(OfferingsPath, "TrophyDeer:\n  baseValue: 12\n  affinities:\n    Odin: 0\n    Thor: 1.5\n");
            try
            {
                var world = TestWorld.Fresh();
                world.Run("give TrophyEikthyr", "hover Campfire", "key G", "click BlotWheel 0 200",
                    "give TrophyDeer 2", "give Wood 2", "drag Wood 2");
                var wheel = GameObject.Find("BlotWheel").GetComponent<RectTransform>();

                string said = world.Run("click CombustionBowl", "look");
                Assert.Contains("Wood is not accepted by the gods.", said);
                // The refused wood goes back to the inventory: both pieces remain there and none
                // are left on the cursor.
                Assert.Equal(2, Count("$item_wood"));
                Assert.Null(InventoryGui.instance.GetDragItem());
                // A refusal shakes the wheel sideways, and after a second it is back at its
                // resting anchor of (0, −320).
                Assert.True(Mathf.Abs(wheel.anchoredPosition.x) > 1f);
                Assert.Empty(FavorEngine.GetDiscoveredPrefabs(world.Player, DeityId.Odin));
                world.Run("wait 1");
                Assert.Equal(new Vector2(0f, -320f), wheel.anchoredPosition);

                // Affinity 0 for Odin: refused by name, yet recorded as discovered; still dormant.
                said = world.Run("drag TrophyDeer 2", "click CombustionBowl", "look");
                Assert.Contains("Odin rejects Deer trophy!", said);
                Assert.Equal(2, Count(Deer));
                Assert.Equal(new[] { "TrophyDeer" }, FavorEngine.GetDiscoveredPrefabs(world.Player, DeityId.Odin));
                Assert.False(FavorEngine.IsAwakened(world.Player, DeityId.Odin));

                // At the cap nothing is spent; Thor, who does accept deer, is at 50 of 50.
                said = world.Run("homage_set thor 50", "click BlotWheel 200 0", "drag TrophyDeer 2", "click CombustionBowl", "look");
                Assert.Contains("Thor favor is already at maximum (50).", said);
                Assert.Equal(2, Count(Deer));
                // Nothing was spent, so the cursor still holds both trophies.
                Assert.Equal(2, InventoryGui.instance.GetDragAmount());
                Assert.Empty(Host.Errors);
            }
            finally
            {
                File.Delete(OfferingsPath);
            }
        }

        [Fact]
        public void WheelSectorsShowEachDeitysState()
        {
            var world = TestWorld.Fresh();
            // Cap 50, disfavor threshold 30.
            world.Run("give TrophyEikthyr", "homage_set thor 20", "homage_set tyr 35", "homage_set heimdall 50",
                "homage_set freya 40", "hover Campfire", "key G", "click BlotWheel 0 200");

            // The selection tints expected below: red for disfavor, golden for the middle range,
            // and blue at the cap.
            var disfavor = new Color(0.85f, 0.16f, 0.14f, 0.9f);
            var golden = new Color(1f, 0.94f, 0.7f, 0.92f);
            var blue = new Color(0.35f, 0.78f, 1f, 0.95f);
            // deity, lit alpha, petrified alpha
            (string key, float lit, float petrified)[] sectors =
            {
                ("odin", 0f, 0f),                 // dormant
                ("thor", 0f, 1f),                 // under the threshold
                ("tyr", 0.55f * (1f - 0.17678f), 0.17678f), // threshold + 5: 0.5^2.5 petrified, t = 0.25
                ("heimdall", 1f, 0f),             // at the cap
                ("freya", 0.7f, 0f),              // t = 0.5
            };
            // With t = (favor − 30) / (50 − 30), the lit values fit 0.4 + 0.6t scaled by (1 −
            // petrified). Tyr at 35 gives t = 0.25 and 0.55 × (1 − 0.17678), Freya at 40 gives
            // 0.7, and Heimdall at 50 gives 1. Petrified is 1 below the threshold and 0 from t =
            // 0.5 up.
            foreach (var (key, lit, petrified) in sectors)
            {
                Assert.Equal(lit, ImageColor($"Sector_{key}_Lit").a, 3);
                Assert.Equal(petrified, ImageColor($"Sector_{key}_Petrified").a, 3);
            }

            // Odin, dormant at 0 favor, is still selected from the earlier click and shows a
            // red-to-golden blend, while unselected Thor has no highlight.
            AssertColor(Color.Lerp(disfavor, golden, 0.35f), ImageColor("Select_odin"));
            AssertColor(Color.clear, ImageColor("Select_thor"));
            world.Run("click BlotWheel 200 0");
            // Selected below the threshold, Thor shows the plain disfavor red.
            AssertColor(disfavor, ImageColor("Select_thor"));
            world.Run("click BlotWheel -117.6 -161.8");
            AssertColor(blue, ImageColor("Select_heimdall"));
            world.Run("click BlotWheel -190.2 61.8");
            // Freya at t = 0.5 shows a golden-to-blue blend with factor 0.35 / 0.85, about 0.41.
            AssertColor(Color.Lerp(golden, blue, 0.35f / 0.85f), ImageColor("Select_freya"));
            Assert.Contains("Offering wheel: Freya: 40.0 / 50", world.Run("look"));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void OfferingsFileBesideThePluginIsReadInTheYamlSubset()
        {
            // The text exercises the parser's edge cases: a key before any entry, inline comments
            // with and without a space, a three-space affinity line, a non-number, a repeated
            // deity and a repeated prefab in other case, a two-space deity line, a decimal comma,
            // and a block with no baseValue.
            File.WriteAllText(OfferingsPath,
                "# offerings\n" +
                "  baseValue: 99   # before any entry: ignored\n" +
                "Mead:  # a drink\n" +
                "  baseValue: 6#six\n" +
                "  affinities:\n" +
                "    Odin: 2\n" +
                "   Thor: 0\n" +
                "    Tyr: -1\n" +
                "    Freya: lots\n" +
                "    Loki: 3\n" +
                "    odin: 1.75\n" +
                "  Heimdall: 3\n" +
                "Feathers:\n" +
                "  baseValue: 4\n" +
                "  affinities:\n" +
                "    Odin: 1.6\n" +
                "  baseValue: 1,5\n" +
                "    Freya: 2\n" +
                "NoValue:\n" +
                "  affinities:\n" +
                "    Odin: 2\n" +
                "Honey:\n" +
                "  baseValue: 8\n" +
                "  affinities:\n" +
                "    Freya: 1.75\n" +
                "honey:\n" +
                "  baseValue: 3\n");
            try
            {
                var world = TestWorld.Fresh();

                // Mead, Feathers, NoValue and Honey; the lowercase honey block replaces Honey
                // rather than adding a fifth entry.
                Assert.Contains("(4 whitelisted offerings loaded)", string.Join("\n", Host.Output));
                Assert.Equal(4, OfferingDatabase.Count);
                // Prefab lookup ignores case.
                Assert.True(OfferingDatabase.IsWhitelisted("MEAD"));
                Assert.False(OfferingDatabase.IsWhitelisted("TrophyDeer"));

                // Comment cut from the value; the repeated deity (any case) overrides; indent 3 is an affinity.
                Assert.True(OfferingDatabase.TryEvaluateOffering("Mead", DeityId.Odin, out float baseValue, out float mult));
                // "6#six" still parses as 6, so a comment is cut even with no space before the
                // hash.
                Assert.Equal((6f, 1.75f), (baseValue, mult));
                // A bad number and an indent-2 deity line leave the deity unlisted: multiplier 1.
                Assert.True(OfferingDatabase.TryEvaluateOffering("Mead", DeityId.Freya, out _, out mult));
                Assert.Equal(1f, mult);
                Assert.True(OfferingDatabase.TryEvaluateOffering("Mead", DeityId.Heimdall, out _, out mult));
                Assert.Equal(1f, mult);
                Assert.False(OfferingDatabase.IsRejectedByDeity("Mead", DeityId.Heimdall));
                // Affinity 0 or below: not offerable, and an explicit rejection.
                foreach (var deity in new[] { DeityId.Thor, DeityId.Tyr })
                {
                    // A rejection reports multiplier 0, whereas an unlisted item or deity reports
                    // 1.
                    Assert.False(OfferingDatabase.TryEvaluateOffering("Mead", deity, out _, out mult));
                    Assert.Equal(0f, mult);
                    Assert.True(OfferingDatabase.IsRejectedByDeity("Mead", deity));
                }

                // A bad baseValue keeps the earlier 4; affinity lines after an entry-level key are not read.
                Assert.True(OfferingDatabase.TryEvaluateOffering("Feathers", DeityId.Freya, out baseValue, out mult));
                Assert.Equal((4f, 1f), (baseValue, mult));
                // No baseValue: listed, but worth nothing and so not offerable.
                Assert.True(OfferingDatabase.IsWhitelisted("NoValue"));
                Assert.False(OfferingDatabase.TryEvaluateOffering("NoValue", DeityId.Odin, out baseValue, out _));
                Assert.Equal(0f, baseValue);
                // A repeated prefab (any case) replaces the whole earlier block.
                Assert.True(OfferingDatabase.TryEvaluateOffering("Honey", DeityId.Freya, out baseValue, out mult));
                Assert.Equal((3f, 1f), (baseValue, mult));
                // Stone is not in the file, so it is not offerable, its multiplier stays at 1, and
                // it does not count as a rejection.
                Assert.False(OfferingDatabase.TryEvaluateOffering("Stone", DeityId.Thor, out _, out mult));
                Assert.Equal(1f, mult);
                Assert.False(OfferingDatabase.IsRejectedByDeity("Stone", DeityId.Thor));
                Assert.Empty(Host.Errors);
            }
            finally
            {
                File.Delete(OfferingsPath);
            }
        }
    }
}
