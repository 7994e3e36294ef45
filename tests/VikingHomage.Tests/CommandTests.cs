/*
 * Exercises the homage console commands and the FavorEngine queries behind them, checking both the
 * exact text each command prints and the favor state it leaves on the player. Every test builds
 * its own world with TestWorld.Fresh, drives it through world.Run strings (homage commands plus
 * helpers such as give, wait and move), then reads state back through FavorEngine. Favor and its
 * last-update time live in the player's m_customData under per-deity keys, which the decay test
 * writes directly to force edge cases. ModConfig.DailyDecayRate is shared static state, so the
 * decay test restores it in a finally block.
 */
using UnityEngine;
using VikingHomage.Config;
using VikingHomage.Core;
using Xunit;

namespace VikingHomage.Tests
{
    public class CommandTests
    {
        [Fact]
        public void HomageSetAwakensAndClampsToTheCap()
        {
            var world = TestWorld.Fresh();

            // 20 is under the base cap of 25, so it is kept as given; favor prints with one
            // decimal and the cap as a whole number.
            Assert.Equal("[VikingHomage] Odin awakened and set to 20.0 / 25.", world.Run("homage_set odin 20"));
            // 999 clamps to 25 without a trophy; once TrophyEikthyr is held the cap is 50, and the
            // give command adds nothing to the returned text.
            Assert.Equal("[VikingHomage] Thor awakened and set to 25.0 / 25.", world.Run("homage_set thor 999"));
            Assert.Equal("[VikingHomage] Thor awakened and set to 50.0 / 50.", world.Run("give TrophyEikthyr", "homage_set thor 999"));
            // Setting favor is what awakens a deity; no separate command is needed.
            Assert.True(FavorEngine.IsAwakened(world.Player, DeityId.Odin));
        }

        [Fact]
        public void HomageSpendStopsAtZeroAndReportsDisfavor()
        {
            var world = TestWorld.Fresh();
            world.Run("give TrophyEikthyr", "homage_set odin 20");

            // After Eikthyr the cap is 50; 20 - 5 = 15, which still counts as disfavored.
            Assert.Equal("[VikingHomage] Odin favor is now 15.0 / 50 (Disfavored: True).", world.Run("homage_spend odin 5"));
            // Spending more than is held floors at 0 instead of going negative.
            Assert.Equal("[VikingHomage] Odin favor is now 0.0 / 50 (Disfavored: True).", world.Run("homage_spend odin 100"));
            // A negative amount does not raise favor back up; it stays at 0.
            Assert.Equal("[VikingHomage] Odin favor is now 0.0 / 50 (Disfavored: True).", world.Run("homage_spend odin -10"));
        }

        [Fact]
        public void HomageResetPutsOneOrAllDeitiesToSleep()
        {
            var world = TestWorld.Fresh();
            world.Run("homage_set odin 20", "homage_set freya 10");

            // Resetting one deity leaves the others awake, as the next two asserts check.
            Assert.Equal("[VikingHomage] Odin reset to Dormant.", world.Run("homage_reset odin"));
            Assert.False(FavorEngine.IsAwakened(world.Player, DeityId.Odin));
            Assert.True(FavorEngine.IsAwakened(world.Player, DeityId.Freya));
            // With no argument every deity is reset, and favor itself drops to 0, not just the
            // awakened flag.
            Assert.Equal("[VikingHomage] All 5 deities reset to Dormant.", world.Run("homage_reset"));
            Assert.False(FavorEngine.IsAwakened(world.Player, DeityId.Freya));
            Assert.Equal(0f, FavorEngine.GetFavor(world.Player, DeityId.Freya));
        }

        [Fact]
        public void BadArgumentsPrintUsageAndChangeNothing()
        {
            var world = TestWorld.Fresh();
            world.Run("homage_set odin 10");

            // Each case is rejected before any write: an unknown deity, a comma decimal, a missing
            // amount and a number with no matching deity.
            Assert.StartsWith("Usage: homage_set", world.Run("homage_set loki 5"));
            Assert.StartsWith("Usage: homage_spend", world.Run("homage_spend odin 12,5"));
            Assert.StartsWith("Usage: homage_set", world.Run("homage_set odin"));
            Assert.StartsWith("Usage: homage_reset", world.Run("homage_reset 7"));
            // Odin's favor from the first command survives all four rejected calls.
            Assert.Equal(10f, FavorEngine.GetFavor(world.Player, DeityId.Odin));
        }

        [Fact]
        public void FavorDecaysWithWorldTimeInGameDays()
        {
            var world = TestWorld.Fresh();
            // Odin at 20 and Thor at 40 are awake; Tyr is set and then reset, so it is dormant,
            // and its favor is then written straight to storage as 20.
            world.Run("give TrophyEikthyr", "homage_set odin 20", "homage_set thor 40", "homage_set tyr 40", "homage_reset tyr");
            world.Player.m_customData["VikingHomage_Favor_Tyr"] = "20.000";

            // The blessings read favor every frame; decay must not depend on how often it is read.
            for (int frame = 0; frame < EnvMan.instance.m_dayLengthSec / 1.5f; frame++)
                Host.RunFrame(1.5f);
            // The loop covers one game day in 1.5 s frames; at the default rate of 0.025 per day
            // Odin loses 20 × 0.025 = 0.5 and Thor 40 × 0.025 = 1.0, so decay is proportional to
            // current favor. Spending 0 is used only to read favor back.
            Assert.Equal("[VikingHomage] Odin favor is now 19.5 / 50 (Disfavored: True).\n[VikingHomage] Thor favor is now 39.0 / 50 (Disfavored: False).",
                world.Run("homage_spend odin 0", "homage_spend thor 0"));
            // Dormant deities do not decay, and a stored time later than now counts as no time passed.
            Assert.Equal(20f, FavorEngine.GetFavor(world.Player, DeityId.Tyr));
            // Thor's favor is saved so later reads can be compared against it unchanged.
            float thor = FavorEngine.GetFavor(world.Player, DeityId.Thor);
            // A last-update time far beyond the world clock; after 600 s more, favor must not
            // move.
            world.Player.m_customData["VikingHomage_LastUpdate_Thor"] = "99999999.00";
            world.Run("wait 600");
            Assert.Equal(thor, FavorEngine.GetFavor(world.Player, DeityId.Thor));
            // With a zero rate even the largest possible elapsed time, from a stored time of 0,
            // leaves favor unchanged.
            ModConfig.DailyDecayRate.Value = 0f;
            try
            {
                world.Player.m_customData["VikingHomage_LastUpdate_Thor"] = "0.00";
                Assert.Equal(thor, FavorEngine.GetFavor(world.Player, DeityId.Thor));
            }
            finally
            {
                // Restores the default of 0.025 that the earlier decay numbers were computed from.
                ModConfig.DailyDecayRate.Value = 0.025f;
            }
        }

        [Fact]
        public void CapAndMilestoneFollowTheBossesBeatenByTrophyOrKey()
        {
            var world = TestWorld.Fresh();
            Player player = world.Player;

            // With no bosses the cap is 25, and each boss beaten adds 25.
            Assert.Equal(25f, FavorEngine.GetFavorCap(player));
            Assert.Equal("Defeat Eikthyr (50 cap)", FavorEngine.GetNextMilestoneLabel(player));
            world.Run("give TrophyEikthyr");
            player.AddUniqueKey("defeated_gdking");
            // Eikthyr counts through the trophy and The Elder through the unique key: 25 + 2 × 25
            // = 75.
            Assert.Equal(75f, FavorEngine.GetFavorCap(player));
            Assert.Equal("Defeat Bonemass (100 cap)", FavorEngine.GetNextMilestoneLabel(player));
            // Boss keys match ignoring case, and an empty key counts as already defeated.
            Assert.True(FavorEngine.HasDefeatedBoss(player, "DEFEATED_GDKING"));
            Assert.False(FavorEngine.HasDefeatedBoss(player, "defeated_bonemass"));
            Assert.True(FavorEngine.HasDefeatedBoss(player, ""));
            foreach (string key in new[] { "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking" })
                player.AddUniqueKey(key);
            // All eight bosses give 25 + 8 × 25 = 225, the top tier.
            Assert.Equal(225f, FavorEngine.GetFavorCap(player));
            Assert.Equal("Max Tier (225)", FavorEngine.GetNextMilestoneLabel(player));
        }

        [Fact]
        public void OfferingPreviewDiminishesNearTheCapWithoutWriting()
        {
            var world = TestWorld.Fresh();
            Player player = world.Player;
            foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass" })
                player.AddUniqueKey(key);
            FavorEngine.SetFavor(player, DeityId.Odin, 50f);

            // Cap is 100 with three bosses; 12 × 1.5 = 18 raw, scaled by the unfilled share 1 -
            // 50/100, gives 9.
            var preview = FavorEngine.PreviewOffering(player, DeityId.Odin, 12f, 1.5f);
            Assert.Equal(9f, preview.Delta, 3);
            Assert.Equal(100f, preview.Cap);
            Assert.False(preview.WillAwaken);
            // Previewing never writes favor.
            Assert.Equal(50f, FavorEngine.GetFavor(player, DeityId.Odin));

            // A dormant deity will awaken; with the extra argument 2 the delta matches two
            // offerings in sequence: 18 at favor 0, then 18 × (1 - 18/100) on top.
            var dormant = FavorEngine.PreviewOffering(player, DeityId.Thor, 12f, 1.5f, 2);
            Assert.True(dormant.WillAwaken);
            Assert.Equal(18f + 18f * (1f - 18f / 100f), dormant.Delta, 3);
        }

        [Fact]
        public void DisfavorNeedsAnAwakenedDeityUnderTheMinimumAndACapThatReachesIt()
        {
            var world = TestWorld.Fresh();
            Player player = world.Player;
            FavorEngine.SetFavor(player, DeityId.Odin, 10f);

            // At a cap of 25 Odin is not disfavored even at 10 favor; the cap has to reach the
            // minimum first.
            Assert.False(FavorEngine.IsDisfavored(player, DeityId.Odin));
            world.Run("give TrophyEikthyr");
            Assert.True(FavorEngine.IsDisfavored(player, DeityId.Odin));
            // Thor is dormant, so it is never disfavored, even at 0 favor.
            Assert.False(FavorEngine.IsDisfavored(player, DeityId.Thor));
            FavorEngine.SetFavor(player, DeityId.Odin, 30f);
            // At 30 Odin is above the minimum under a cap of 50.
            Assert.False(FavorEngine.IsDisfavored(player, DeityId.Odin));
        }

        [Fact]
        public void DiscoveriesIgnoreCaseAndRepeats()
        {
            var world = TestWorld.Fresh();

            FavorEngine.RecordDiscovery(world.Player, DeityId.Odin, "TrophyDeer");
            FavorEngine.RecordDiscovery(world.Player, DeityId.Odin, "trophydeer");
            FavorEngine.RecordDiscovery(world.Player, DeityId.Odin, "Honey");
            FavorEngine.RecordDiscovery(world.Player, DeityId.Odin, " ");

            // The first spelling is kept, a repeat differing only in case is dropped, blank names
            // are skipped, and insertion order is preserved per deity.
            Assert.Equal(new[] { "TrophyDeer", "Honey" }, FavorEngine.GetDiscoveredPrefabs(world.Player, DeityId.Odin));
            Assert.Empty(FavorEngine.GetDiscoveredPrefabs(world.Player, DeityId.Thor));
        }

        [Fact]
        public void DeityNamesParseIgnoringCaseButNotNumbersWithoutAMember()
        {
            // Surrounding spaces and letter case are ignored.
            Assert.True(DeityDefinition.TryParse(" heimdall ", out DeityId heimdall));
            Assert.Equal(DeityId.Heimdall, heimdall);
            // A numeric string is accepted only when it names a defined deity: 4 is Tyr, 7 has no
            // member.
            Assert.True(DeityDefinition.TryParse("4", out DeityId four));
            Assert.Equal("Tyr", DeityDefinition.Get(four).DisplayName);
            Assert.False(DeityDefinition.TryParse("7", out _));
            Assert.False(DeityDefinition.TryParse("", out _));
        }
    }
}
