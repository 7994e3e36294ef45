/*
 * Drives the Homage hub tab through a scripted TestWorld by issuing text commands such as "hub",
 * "click" and "look", then asserting on the text dump's Card:, Bar:, Row:, Button: and Text:
 * lines. It also reads the tab's portal summary directly. Each test starts from TestWorld.Fresh().
 * It usually unlocks Homage by giving TrophyEikthyr and sets favor with homage_set before opening
 * the hub. Tests that change ModConfig values or the offerings file put them back in finally
 * blocks, so later tests see the defaults.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Spells;
using VikingHomage.UI;
using VikingLib.UI.Hub;
using VikingLib.UI.Hub.Core;
using Xunit;

namespace VikingHomage.Tests
{
    /// <summary>Issue 9: the Homage tab in the hub, opened with `hub`, pressed with `click`, read with `look`.</summary>
    public class HubTabTests
    {
        /// <summary>
        /// Single throws when the registry holds no tab with this id or more than one, so every use
        /// also checks that the tab was registered exactly once.
        /// </summary>
        private static IStructuredHubTab Tab => VikingHubRegistry.RegisteredTabs.Single(t => t.Id == HomageHubTab.TabId);

        [Fact]
        public void TabShowsTheLockedCardThenOverviewSpellbookOfferingsAndTheWheelAsThePlayerOpensIt()
        {
            var world = TestWorld.Fresh();
            Assert.True(VikingHubRegistry.IsRegistered(HomageHubTab.TabId));

            // Before Eikthyr is defeated, the tab renders only the locked card and its hint, with
            // no sub-view strip.
            string locked = world.Run("hub", "look");
            Assert.Contains("Card: The Gods Do Not Yet Watch - Defeat Eikthyr to awaken Divine Homage", locked);
            Assert.Contains("the Spell Radial (G) only become active", locked);
            Assert.DoesNotContain("Tabs:", locked);

            // Escape closes the hub, the Eikthyr trophy lifts the cap to 50, and hovering the
            // campfire with G opens the radial. Three deer trophies are then offered through the
            // bowl, which raises Odin's favor to 18.0.
            world.Run("key Escape", "give TrophyEikthyr", "hover Campfire", "key G", "give TrophyDeer 3", "drag TrophyDeer 3",
                "click CombustionBowl");
            string overview = world.Run("hub", "look");
            Assert.Contains("Tabs: [Overview]* [Offerings] [Spellbook]  Odin Selected  •  Cap 50", overview);
            Assert.Contains("Custom HomageWheelSelector: BlotWheelReadOnly", overview);
            // 18.0 is below the threshold of 30 shown two lines down, so Odin reads as Disfavored.
            Assert.Contains("Card: Odin [Disfavored] - Wisdom & Sight", overview);
            Assert.Contains("Bar: Favor 18.0 / 50", overview);
            Assert.Contains("Row: Disfavor Threshold: 30", overview);
            Assert.Contains("Row: Next Cap Milestone: Defeat The Elder (75 cap)", overview);
            Assert.Contains("Row: Daily Decay: 2.5% / day", overview);
            // Debug buttons stay hidden while EnableDebugHubButtons keeps its default.
            Assert.DoesNotContain("Button:", overview);

            string spellbook = world.Run("click spellbook", "look");
            Assert.Contains("Card: Odin's Spellbook [1 / 5 Known]", spellbook);
            Assert.Contains("Card: Raven's Eye [5 Favor]", spellbook);
            Assert.Contains("Custom SpellRow_odin_ravens_eye: SpellIcon, SpellDesc", spellbook);
            Assert.Contains("\"Send your sight soaring", spellbook);

            string offerings = world.Run("click offerings", "look");
            // One of Odin's six offerings is known, and it is the deer trophy that was just
            // offered.
            Assert.Contains("Card: Odin's Known Offerings [1 / 6]", offerings);
            Assert.Contains("Row: Deer trophy: Greatly Favored +18.0 Favor", offerings);

            // Pressing the right of the read-only wheel selects Thor; the chosen sub-view stays.
            string thor = world.Run("click BlotWheelReadOnly 100 0", "look");
            Assert.Contains("[Offerings]*", thor);
            Assert.Contains("Thor Selected", thor);
            Assert.Contains("Text: No offerings discovered for Thor yet.", thor);
            Assert.Equal("sfx_gui_select", VikingHubTheme.PlayedSfx.Last());

            // Thor starts with no favor, so +10 gives 10.0. That is still below 30, so the card
            // says Disfavored, and the -10 and Reset buttons appear next to +10.
            string debug = world.Run("click overview", "config EnableDebugHubButtons true", "click +10 Favor", "look");
            Assert.Contains("Card: Thor [Disfavored] - Storms & Might", debug);
            Assert.Contains("Bar: Favor 10.0 / 50", debug);
            Assert.Contains("Button: -10 Favor", debug);
            Assert.Contains("Button: Reset", debug);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void PortalSummaryNamesNoCharacterTheLockAndTheAwakenedDeities()
        {
            var world = TestWorld.Fresh();
            try
            {
                // While locked, the summary has only a headline and no pips.
                HubPortalSummary locked = Tab.GetPortalSummary();
                Assert.Equal("Defeat Eikthyr to unlock", locked.Headline);
                Assert.Null(locked.Pips);

                // Odin at 10 and Thor at 40 are both awakened. Odin is under the threshold of 30,
                // so his pip tone is "negative" and the badge is Disfavored. The three untouched
                // deities are inactive and have an empty tone.
                world.Run("give TrophyEikthyr", "homage_set odin 10", "homage_set thor 40");
                HubPortalSummary open = Tab.GetPortalSummary();
                Assert.Equal("2/5 Awakened", open.Headline);
                Assert.Equal("Disfavored", open.Badge);
                Assert.Equal(new[] { "Odin:True:negative", "Thor:True:positive", "Freya:False:", "Heimdall:False:", "Tyr:False:" },
                    open.Pips.Select(p => $"{p.Label}:{p.Active}:{p.Tone}"));

                // Hiding the disfavor indicator removes the badge and also gives Odin's pip the
                // positive tone.
                ModConfig.ShowDisfavorIndicator.Value = false;
                HubPortalSummary hidden = Tab.GetPortalSummary();
                Assert.Null(hidden.Badge);
                Assert.Equal("positive", hidden.Pips[0].Tone);

                // With the player object destroyed, the summary falls back to a headline that
                // names no character.
                Object.DestroyImmediate(world.Player.gameObject);
                Assert.Equal("No active character", Tab.GetPortalSummary().Headline);
            }
            finally
            {
                // Restored even when an assertion fails, because ModConfig values outlive the
                // test.
                ModConfig.ShowDisfavorIndicator.Value = true;
            }
        }

        [Fact]
        public void DebugButtonsOpenTheTabBeforeEikthyrAndMoveTheFavorAcrossTheThreshold()
        {
            var world = TestWorld.Fresh();
            try
            {
                // Turning on the debug buttons opens the tab before Eikthyr: the headline counts
                // 0/5 awakened instead of the lock text, and the cap is 25.
                ModConfig.EnableDebugHubButtons.Value = true;
                Assert.Equal("0/5 Awakened", Tab.GetPortalSummary().Headline);
                string unlocked = world.Run("hub", "look");
                Assert.Contains("Bar: Favor 0.0 / 25", unlocked);
                Assert.Contains("Row: Next Cap Milestone: Defeat Eikthyr (50 cap)", unlocked);

                // Exactly at the threshold is still Favored; one step below it is Disfavored.
                world.Run("give TrophyEikthyr", "homage_set odin 40");
                // 40 - 10 = 30 sits exactly on the threshold and still counts as Favored. The
                // second click leaves 20, which is Disfavored.
                string atThreshold = world.Run("click -10 Favor", "look");
                Assert.Contains("Card: Odin [Favored]", atThreshold);
                Assert.Contains("Bar: Favor 30.0 / 50", atThreshold);
                Assert.Contains("Card: Odin [Disfavored]", world.Run("click -10 Favor", "look"));

                // Reset clears favor to 0 and also un-awakens Odin, so the card reads Dormant.
                string reset = world.Run("click Reset", "look");
                Assert.Contains("Card: Odin [Dormant]", reset);
                Assert.Contains("Bar: Favor 0.0 / 50", reset);
                Assert.False(FavorEngine.IsAwakened(world.Player, DeityId.Odin));

                // A decay rate of 0 is shown as Disabled instead of "0% / day".
                Assert.Contains("Row: Daily Decay: Disabled", world.Run("config DailyDecayRate 0", "look"));
                Assert.Empty(Host.Errors);
            }
            finally
            {
                ModConfig.EnableDebugHubButtons.Value = false;
                // 0.025 is the default, which the overview renders as "2.5% / day".
                ModConfig.DailyDecayRate.Value = 0.025f;
            }
        }

        [Fact]
        public void FavorChangedElsewhereRefreshesTheOpenTabAndTheActiveChipDoesNotRebuild()
        {
            var world = TestWorld.Fresh();
            world.Run("give TrophyEikthyr", "homage_set odin 40", "hub");

            // Spending from the console while the hub is open refreshes it: 40 - 20 = 20.0.
            Assert.Contains("Bar: Favor 20.0 / 50", world.Run("homage_spend odin 20", "look"));

            world.Run("homage_set odin 40");
            // Casting Raven's Eye costs 5 favor (as its card shows), so the open tab must
            // re-render to 40 - 5 = 35.0.
            Assert.True(SpellCaster.TryCast(world.Player, SpellCatalog.GetById("odin_ravens_eye")));
            Assert.Contains("Bar: Favor 35.0 / 50", world.Run("look"));

            // Clicking the chip of the sub-view that is already active keeps the same view
            // instance. Switching to another sub-view builds a new one.
            var view = VikingHubRegistry.CurrentView;
            world.Run("click overview");
            Assert.Same(view, VikingHubRegistry.CurrentView);
            world.Run("click spellbook");
            Assert.NotSame(view, VikingHubRegistry.CurrentView);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void ReadOnlyWheelSelectsOnlyOnItsRingScaledToItsSize()
        {
            var world = TestWorld.Fresh();
            // The wheel is 440 across. The ring from 55 to about 193 from the centre selects, and
            // clicks in the hole or past the rim change nothing.
            world.Run("give TrophyEikthyr", "hub", "click BlotWheelReadOnly 100 0");
            Assert.Contains("Thor Selected", world.Run("look"));

            // The 440 wheel keeps the ring between 55 and about 193 from its centre.
            Assert.Contains("Thor Selected", world.Run("click BlotWheelReadOnly 0 50", "click BlotWheelReadOnly 0 200", "look"));
            Assert.Contains("Odin Selected", world.Run("click BlotWheelReadOnly 0 60", "look"));
            // (-150, 100) is about 180 from the centre and (60, -100) about 117, so both land on
            // the ring.
            Assert.Contains("Freya Selected", world.Run("click BlotWheelReadOnly -150 100", "look"));
            Assert.Contains("Tyr Selected", world.Run("click BlotWheelReadOnly 60 -100", "look"));
        }

        [Fact]
        public void OfferingsListAcceptedByBonusBaseAndNameThenRejected()
        {
            // The offerings file beside the plugin assembly is swapped for a test set and written
            // back in finally, since the real file is shared by every test.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "DivineOfferings.yml");
            string saved = File.ReadAllText(path);
            try
            {
                File.WriteAllText(path,
                    "TrophyDeer:\n  baseValue: 12\n  affinities:\n    Freya: 1.25\n" +
                    "Feathers:\n  baseValue: 4\n  affinities:\n    Freya: 1.25\n" +
                    "Honey:\n  baseValue: 8\n  affinities:\n    Freya: 1.75\n" +
                    "Carrot:\n  baseValue: 5\n  affinities:\n    Freya: 1.5\n" +
                    "Stone:\n  baseValue: 4\n" +
                    "Flint:\n  baseValue: 4\n" +
                    "Amber:\n  baseValue: 3\n  affinities:\n    Freya: 0.5\n" +
                    "Wood:\n  baseValue: 6\n  affinities:\n    Freya: 0\n" +
                    "TrophyEikthyr:\n  baseValue: 10\n  affinities:\n    Freya: -1\n" +
                    "Resin:\n  affinities:\n    Freya: 2\n");
                // The world is created after the file is written, so the test set is the one
                // loaded.
                var world = TestWorld.Fresh();
                world.Run("give TrophyEikthyr");
                // Discovering all ten prefabs for Freya makes the card count 10 / 10. Resin has no
                // baseValue, and it is counted but gets no row.
                foreach (string prefab in new[] { "Wood", "Resin", "Amber", "Stone", "Flint", "Feathers", "TrophyDeer", "Carrot",
                             "TrophyEikthyr", "Honey" })
                    FavorEngine.RecordDiscovery(world.Player, DeityId.Freya, prefab);

                string shown = world.Run("hub", "click offerings", "click BlotWheelReadOnly -150 100", "look");

                Assert.Contains("Card: Freya's Known Offerings [10 / 10]", shown);
                string[] rows = shown.Split('\n').Where(l => l.Contains("Row: ")).Select(l => l.Trim()).ToArray();
                // Favor is baseValue × Freya's affinity: Honey 8 × 1.75 = 14.0, Carrot 5 × 1.5 =
                // 7.5, deer 12 × 1.25 = 15.0, Feathers 4 × 1.25 = 5.0, Amber 3 × 0.5 = 1.5, and
                // Flint and Stone keep 4.0 with no affinity. Affinities of 0 and -1 are Rejected.
                // Rows are ordered by tier, then by bonus from high to low, then by name: Carrot
                // comes before the deer at 15.0, and Flint comes before Stone.
                Assert.Equal(new[]
                {
                    "Row: Honey: Greatly Favored +14.0 Favor",
                    "Row: Carrot: Greatly Favored +7.5 Favor",
                    "Row: Deer trophy: Favored +15.0 Favor",
                    "Row: Feathers: Favored +5.0 Favor",
                    "Row: Flint: Accepted +4.0 Favor",
                    "Row: Stone: Accepted +4.0 Favor",
                    "Row: Amber: Accepted +1.5 Favor",
                    "Row: Eikthyr trophy: Rejected",
                    "Row: Wood: Rejected"
                }, rows);
                Assert.Empty(Host.Errors);
            }
            finally
            {
                File.WriteAllText(path, saved);
            }
        }

        [Fact]
        public void SpellbookListsLockedSpellsWithTheirReasonsAndTheDebugOverrideFlipsThem()
        {
            var world = TestWorld.Fresh();
            try
            {
                ModConfig.EnableDebugHubButtons.Value = true;
                world.Run("hub", "click spellbook");
                // With no deity awakened, the spellbook shows only the instruction to awaken Odin.
                Assert.Contains("Text: Awaken Odin at a campfire and prove your worth", world.Run("look"));

                // ShowAllSpellsInSpellbook lists locked spells, each with the conditions still
                // needed to unlock it.
                string beforeBoss = world.Run("config ShowAllSpellsInSpellbook true", "look");
                Assert.Contains("Card: Odin's Spellbook [0 / 5 Known]", beforeBoss);
                Assert.Contains("Card: Raven's Eye [Locked]", beforeBoss);
                Assert.Contains("\"Unlock: Awaken Odin at a campfire and Defeat Eikthyr.\"", beforeBoss);

                world.Run("give TrophyEikthyr", "homage_set odin 40");
                string awake = world.Run("look");
                Assert.Contains("Card: Odin's Spellbook [1 / 5 Known]", awake);
                // Once Odin is awake and Eikthyr is beaten, Raven's Eye is known and the next
                // spell's reason names only The Elder.
                Assert.Contains("\"Unlock: Defeat The Elder.\"", awake);
                Assert.Contains("Card: Raven's Eye [5 Favor]", awake);

                // Lock overrides a spell whose conditions are met; Unlock one whose boss is not beaten.
                string forcedLocked = world.Run("click Debug: Lock", "look");
                Assert.Contains("Card: Raven's Eye [Locked]", forcedLocked);
                Assert.Contains("[0 / 5 Known]", forcedLocked);
                Assert.False(SpellCatalog.IsUnlocked(world.Player, SpellCatalog.GetById("odin_ravens_eye")));

                // After two Debug: Unlock presses the count is 2 / 5, and Shroud is usable
                // although its boss has not been beaten.
                string forcedOpen = world.Run("click Debug: Unlock", "click Debug: Unlock", "look");
                Assert.Contains("Card: Shroud [20 Favor]", forcedOpen);
                Assert.Contains("[2 / 5 Known]", forcedOpen);

                // Without the setting the locked ones are gone again.
                string known = world.Run("config ShowAllSpellsInSpellbook false", "look");
                Assert.DoesNotContain("Raven's Wings", known);
                Assert.Contains("Card: Shroud [20 Favor]", known);
                Assert.Empty(Host.Errors);
            }
            finally
            {
                ModConfig.EnableDebugHubButtons.Value = false;
                ModConfig.ShowAllSpellsInSpellbook.Value = false;
            }
        }
    }
}
