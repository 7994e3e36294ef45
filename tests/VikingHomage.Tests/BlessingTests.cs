/*
 * Drives the blessing spells end to end in a test world. Each test builds a fresh world and gives
 * boss trophies to unlock spells and raise the blessing cap. It casts through SpellCaster, with
 * favor set by FavorEngine or console commands, then checks status effects, CharacterStatManager
 * multipliers, health and log output. Time passes only through Host.RunFrame and the world's wait
 * command, so durations, ticks and cast locks are checked in exact seconds. Config values and
 * catalog entries are static and outlive the world, so Dispose restores them after every test, and
 * each test ends by asserting that Host.Errors stayed empty.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Example;
using VikingHomage.Spells;
using VikingLib.Stats;
using Xunit;
using CS = VikingLib.Stats.CharacterStats;
using SE = VikingHomage.Spells.HomageStatusEffects;

namespace VikingHomage.Tests;

/// <summary>Issue 6: the blessings' status effects, stat modifiers, cap and combat procs.</summary>
public sealed class BlessingTests : IDisposable
{
    /// <summary>
    /// Every boss trophy. Tests that cast three blessings give all of them, because the cap rises
    /// with TheElder and GoblinKing and must hold all three without one evicting another.
    /// </summary>
    private static readonly string[] Bosses =
        { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen" };

    // HomageStatusEffects' "applied" flags outlive the world: no blessing, favor or setting may outlive a test.
    public void Dispose()
    {
        // The config values are static, so they are reset before the player check. They are
        // restored even when a test failed before a world existed. 30 is the minimum favor the
        // casting test expects by default.
        ModConfig.MinFavorToCast.Value = 30f;
        ModConfig.EnableBlessingCap.Value = true;
        ModConfig.EnableDisfavorPenalties.Value = true;
        // The ObjectDB test shortens the catalog's shroud to 45 s. The catalog entry is shared, so
        // later Shroud casts would otherwise get that duration.
        SpellCatalog.GetById("odin_shroud").DurationSeconds = 600f;
        // Without a local player there is nothing more to clean. Otherwise homage_reset and
        // removing every status effect drop favor and blessings, and then one more frame is run.
        if (P == null) return;
        global::Console.instance.TryRunCommand("homage_reset");
        P.GetSEMan().RemoveAllStatusEffects();
        Host.RunFrame();
    }

    // Casts through SpellCaster.TryCast with all the favor the cap allows, then lets the cast lock go.
    private static void Cast(string id)
    {
        SpellDefinition spell = SpellCatalog.GetById(id);
        FavorEngine.SetFavor(P, spell.Deity, 1000f);
        // The spell id is the assertion message, so a failed cast names its spell.
        Assert.True(SpellCaster.TryCast(P, spell), id);
        // The casting test shows the lock still holds 0.1 s into a cast and is gone 2 s later, so
        // 2 s is enough here.
        Host.RunFrame(2f);
    }

    private static void Give(World world, params string[] trophies)
    {
        foreach (string trophy in trophies) world.Run("give " + trophy);
    }

    /// <summary>
    /// Creatures always stand at x = 10, so the z values alone set their spacing. For example, at z
    /// 14 and 20 two creatures are 6 m apart, and at z 20 and 35 they are 15 m apart. Health
    /// defaults to 100.
    /// </summary>
    private static Character Creature(string name, float z, float health = 100f, Character.Faction faction = Character.Faction.ForestMonsters)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(10f, 0f, z);
        var c = go.AddComponent<Character>();
        c.SetMaxHealth(health);
        c.m_faction = faction;
        return c;
    }

    private static MonsterAI Harmless(Character c)
    {
        // Attack damage 0 keeps the AI active, so it can still see, hear, flee or close in. Any
        // hit it lands leaves the player's health alone, so health assertions count only the
        // test's own hits.
        var ai = c.gameObject.AddComponent<MonsterAI>();
        ai.m_attackDamage = 0f;
        return ai;
    }

    private static HitData Hit(Character attacker, float slash, Skills.SkillType skill = Skills.SkillType.Swords)
    {
        // Only the slash damage and the skill are set. The skill is what the Flameblade test
        // varies to tell melee from bows, fists and magic, and the attacker ties the hit to its
        // dealer.
        var hit = new HitData { m_skill = skill };
        hit.m_damage.m_slash = slash;
        hit.SetAttacker(attacker);
        return hit;
    }

    private static bool Has(int hash) => P.GetSEMan().HaveStatusEffect(hash);
    /// <summary>
    /// GetStatusEffect's result is used without a null check, so call Left only while the effect is
    /// on the player.
    /// </summary>
    private static float Left(int hash) => P.GetSEMan().GetStatusEffect(hash).GetRemaningTime();
    /// <summary>
    /// With no modifier on a stat the manager returns 1. A 1 in an assertion therefore means the
    /// effect put nothing on, or has taken its modifier off again.
    /// </summary>
    private static float Stat(CS stat) => CharacterStatManager.GetMultiplier(P, stat);
    private static float Away(Character c) => Vector3.Distance(c.transform.position, P.transform.position);
    private static Player P => Player.m_localPlayer;

    [Fact]
    public void ObjectDbAwakeAndCopyOtherDbRegisterTheHomageEffectsOnceAndUpdateThemOnTheSecondCall()
    {
        var world = TestWorld.Fresh();
        ObjectDB original = ObjectDB.instance;
        // Adding the component runs the second ObjectDB's Awake. The asserts show that this DB
        // then holds 23 homage effects of its own.
        var db = new GameObject("ObjectDB2").AddComponent<ObjectDB>();
        Assert.Equal(23, db.m_StatusEffects.Count(se => se.name.StartsWith("SE_Homage")));
        Assert.All(SE.AllBlessingHashes.Append(SE.RegrowthActiveHash).Append(SE.DisfavorHash), h => Assert.IsType<SE_Stats>(db.GetStatusEffect(h)));
        var wings = (SE_Stats)db.GetStatusEffect(SE.RavensWingsHash);
        Assert.Equal(("Raven's Wings", 600f, -1f, 5f), (wings.m_name, wings.m_ttl, wings.m_fallDamageModifier, wings.m_maxMaxFallSpeed));
        Assert.Equal(0.25f, ((SE_Stats)db.GetStatusEffect(SE.FeatherStepHash)).m_speedModifier);
        var sanctuary = (SE_Stats)db.GetStatusEffect(SE.SanctuaryHash);
        Assert.Equal((1.2f, 1.2f), (sanctuary.m_healthRegenMultiplier, sanctuary.m_staminaRegenMultiplier));
        var steel = db.GetStatusEffect(SE.SteelSkinHash);
        Assert.Equal(("Steel-skin", "25% less physical damage taken."), (steel.m_name, steel.m_tooltip));
        // Berserk lasts 60 s, Dread 600 s and the active Regrowth 15 s. Disfavor is registered
        // with a ttl of 0.
        Assert.Equal((60f, 600f, 15f, 0f), (db.GetStatusEffect(SE.BerserkHash).m_ttl, db.GetStatusEffect(SE.DreadHash).m_ttl,
            db.GetStatusEffect(SE.RegrowthActiveHash).m_ttl, db.GetStatusEffect(SE.DisfavorHash).m_ttl));

        // The catalog duration is changed and the second DB's copy is renamed before the copy.
        // Afterwards the original still holds exactly 23 homage effects, and its Shroud is named
        // Shroud with the new 45 s. So the effects are rebuilt from the catalog, not duplicated or
        // taken over as they were in the other DB.
        SpellCatalog.GetById("odin_shroud").DurationSeconds = 45f;
        db.GetStatusEffect(SE.ShroudHash).m_name = "tampered";
        original.CopyOtherDB(db);
        Assert.Equal(23, original.m_StatusEffects.Count(se => se.name.StartsWith("SE_Homage")));
        StatusEffect shroud = original.GetStatusEffect(SE.ShroudHash);
        Assert.Equal(("Shroud", 45f), (shroud.m_name, shroud.m_ttl));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void CastingNeedsTheLargerOfCostAndMinimumSpendsTheCostRefreshesOnRecastAndRunsOut()
    {
        var world = TestWorld.Fresh();
        SpellDefinition shockwave = SpellCatalog.GetById("tyr_shockwave");
        Give(world, "TrophyEikthyr");
        // 29.5 is half a point short of the default minimum of 30. The message shows current favor
        // against what is needed.
        world.Run("homage_set tyr 29.5");
        Host.Output.Clear();
        Assert.False(SpellCaster.TryCast(P, shockwave));
        Assert.Contains("Not enough Tyr favor (29.5/30).", Host.Output);
        Assert.False(Has(SE.ShockwaveHash));

        world.Run("homage_set tyr 30");
        Assert.True(SpellCaster.TryCast(P, shockwave));
        // The cast spends 6 favor: 30 - 6 = 24 here, and 40 - 6 = 34 on the recast below.
        Assert.Equal(24f, FavorEngine.GetFavor(P, DeityId.Tyr), 3);
        Assert.Equal(600f, Left(SE.ShockwaveHash));

        // After 100 s the blessing has under 500 s left. Recasting puts it back to a full 600 s
        // and leaves one Shockwave, not two.
        world.Run("wait 100", "homage_set tyr 40");
        Assert.True(Left(SE.ShockwaveHash) < 500f);
        Assert.True(SpellCaster.TryCast(P, shockwave));
        Assert.Equal(600f, Left(SE.ShockwaveHash));
        Assert.Equal(34f, FavorEngine.GetFavor(P, DeityId.Tyr), 3);
        Assert.Single(P.GetSEMan().GetStatusEffects(), se => se.NameHash() == SE.ShockwaveHash);

        // 601 s covers the whole 600 s ttl.
        world.Run("wait 601");
        Assert.False(Has(SE.ShockwaveHash));

        // A cost above the minimum is what the favor must reach.
        ModConfig.MinFavorToCast.Value = 5f;
        // With the minimum at 5, the favor needed is the 6 cost, the larger of the two. So 5.5
        // fails and the message shows /6.
        world.Run("homage_set tyr 5.5");
        Host.Output.Clear();
        Assert.False(SpellCaster.TryCast(P, shockwave));
        Assert.Contains("Not enough Tyr favor (5.5/6).", Host.Output);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void TheBlessingCapEvictsTheOldestAndGrowsWithTheElderAndYagluth()
    {
        var world = TestWorld.Fresh();
        Give(world, "TrophyEikthyr");
        // With Eikthyr's trophy alone the cap is 1, so the second blessing replaces the first.
        Cast("tyr_shockwave");
        Host.Output.Clear();
        Cast("heimdall_feather_step");
        Assert.Contains("Feather-step replaced Shockwave (1/1 blessings).", Host.Output);
        Assert.False(Has(SE.ShockwaveHash));

        // TheElder raises the cap to 2. Sanctuary fits beside Feather-step, then Shockwave evicts
        // Feather-step as the oldest, and exactly one replaced line is logged.
        Give(world, "TrophyTheElder");
        Host.Output.Clear();
        Cast("freya_sanctuary");
        Cast("tyr_shockwave");
        Assert.Equal(new[] { "Shockwave replaced Feather-step (2/2 blessings)." }, Host.Output.Where(l => l.Contains("replaced")));
        Assert.True(Has(SE.SanctuaryHash) && Has(SE.ShockwaveHash) && !Has(SE.FeatherStepHash));

        // Three after Yagluth; recasting one at the cap refreshes it and evicts nothing.
        Give(world, "TrophyGoblinKing");
        Host.Output.Clear();
        // Feather-step takes the third slot. Sanctuary is already on, so casting it again is the
        // recast at the cap.
        Cast("heimdall_feather_step");
        Cast("freya_sanctuary");
        Assert.DoesNotContain(Host.Output, l => l.Contains("replaced"));
        Assert.Equal(3, SE.AllBlessingHashes.Count(h => Has(h)));

        // With the cap off, Dread joins as a fourth blessing.
        ModConfig.EnableBlessingCap.Value = false;
        Cast("tyr_dread");
        Assert.Equal(4, SE.AllBlessingHashes.Count(h => Has(h)));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void SteelSkinFortuneAndBerserkPutTheirStatModifiersOnWhileTheyLast()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        Cast("tyr_steel_skin");
        Cast("odin_fortune");
        Cast("tyr_berserk");
        world.Run("wait 1");
        // 0.75 on physical resistance matches Steel-skin's tooltip of 25% less physical damage
        // taken. Fortune puts 1.25 on all four yields, and Berserk puts 1.25 on attack speed and
        // on melee damage.
        Assert.Equal(0.75f, Stat(CS.ResistancePhysical));
        foreach (var yield in new[] { CS.MonsterDropYield, CS.ForagingYield, CS.MiningYield, CS.WoodcuttingYield })
            Assert.Equal(1.25f, Stat(yield));
        Assert.Equal((1.25f, 1.25f), (Stat(CS.AttackSpeed), Stat(CS.DamageMelee)));

        // After 61 s in all, Berserk's 60 s ttl has run out. Its two multipliers drop back to 1,
        // while the 600 s Steel-skin keeps its 0.75.
        world.Run("wait 60");
        Assert.False(Has(SE.BerserkHash));
        Assert.Equal((1f, 1f, 0.75f), (Stat(CS.AttackSpeed), Stat(CS.DamageMelee), Stat(CS.ResistancePhysical)));

        // Removing an effect by hand also takes its modifier off. Physical resistance returns to
        // 1, while Fortune's mining yield stays at 1.25.
        P.GetSEMan().RemoveStatusEffect(SE.SteelSkinHash);
        world.Run("wait 1");
        Assert.Equal((1f, 1.25f), (Stat(CS.ResistancePhysical), Stat(CS.MiningYield)));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void EachDisfavoredGodPutsItsPenaltyOnAndTheDisfavorStatusNamesThem()
    {
        var world = TestWorld.Fresh();
        Give(world, "TrophyEikthyr");
        // The game copies its ObjectDB when the world loads, after the plug-ins: the postfix registers the effects.
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        // At 10 Odin favor, Odin's penalty is 0.9 on physical and elemental damage, and the
        // Disfavor tooltip names only Odin.
        world.Run("homage_set odin 10", "wait 1");
        Assert.Equal((0.9f, 0.9f), (Stat(CS.DamagePhysical), Stat(CS.DamageElemental)));
        Assert.Equal("Disfavored by: Odin. Offer homage at a fire to appease them.", P.GetSEMan().GetStatusEffect(SE.DisfavorHash).m_tooltip);

        // Odin goes back to 40 and the other four drop to 10. Damage returns to 1, while the
        // others put 0.75 on sail speed, 1.1 on all four resistances and 0.8 on both regens.
        world.Run("homage_set thor 10", "homage_set tyr 10", "homage_set freya 10", "homage_set heimdall 10", "homage_set odin 40", "wait 1");
        Assert.Equal((1f, 0.75f), (Stat(CS.DamagePhysical), Stat(CS.ShipSailSpeed)));
        foreach (var res in new[] { CS.ResistancePhysical, CS.ResistanceElemental, CS.ResistancePoison, CS.ResistanceSpirit })
            Assert.Equal(1.1f, Stat(res));
        Assert.Equal((0.8f, 0.8f), (Stat(CS.HealthRegen), Stat(CS.StaminaRegen)));
        Assert.Equal("Disfavored by: Thor, Tyr, Freya, Heimdall. Offer homage at a fire to appease them.",
            P.GetSEMan().GetStatusEffect(SE.DisfavorHash).m_tooltip);

        // Turning penalties off removes the Disfavor status and every penalty multiplier within
        // one second.
        ModConfig.EnableDisfavorPenalties.Value = false;
        world.Run("wait 1");
        Assert.False(Has(SE.DisfavorHash));
        Assert.Equal((1f, 1f, 1f), (Stat(CS.ShipSailSpeed), Stat(CS.ResistancePoison), Stat(CS.HealthRegen)));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void FlamebladeAddsFireToMeleeWeaponHitsOnlyThroughTheDamagePipeline()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        var sword = new ItemDrop.ItemData();
        sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        sword.m_shared.m_skillType = Skills.SkillType.Swords;
        P.GetInventory().AddItem(sword);
        // The sword is equipped, so the player holds a one-handed Swords weapon when the hit is
        // dealt.
        P.EquipItem(sword);
        Cast("tyr_flameblade");
        Character wolf = Creature("Wolf", 12f);

        // A 10 slash hit gains 25 fire, and the wolf takes both: 100 - (10 + 25) = 65.
        HitData slash = Hit(P, 10f);
        wolf.Damage(slash);
        Assert.Equal((25f, 65f), (slash.m_damage.m_fire, wolf.GetHealth()));

        // A ranged bow hit, an unarmed hit and an ElementalMagic hit from the same sword item gain
        // no fire. Each costs only its 10 slash, so 65 - 30 = 35.
        HitData arrow = Hit(P, 10f, Skills.SkillType.Bows);
        arrow.m_ranged = true;
        wolf.Damage(arrow);
        HitData fists = Hit(P, 10f, Skills.SkillType.Unarmed);
        wolf.Damage(fists);
        sword.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
        HitData staff = Hit(P, 10f, Skills.SkillType.ElementalMagic);
        wolf.Damage(staff);
        Assert.Equal((0f, 0f, 0f, 35f), (arrow.m_damage.m_fire, fists.m_damage.m_fire, staff.m_damage.m_fire, wolf.GetHealth()));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ThePlayersHitBreaksShroudMarksKinshipAndAKillRefreshesBerserk()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        Cast("odin_shroud");
        Cast("freya_kinship");
        Cast("tyr_berserk");
        Character boar = Creature("Boar", 12f, 100f, Character.Faction.AnimalsVeg);
        // A hit with 0 damage neither breaks Shroud nor marks the boar as harmed by the player.
        // The 5 slash hit does both.
        boar.Damage(Hit(P, 0f));
        Assert.True(Has(SE.ShroudHash) && !SpellCaster.WasHarmedByPlayer(boar));
        boar.Damage(Hit(P, 5f));
        Assert.True(!Has(SE.ShroudHash) && SpellCaster.WasHarmedByPlayer(boar));

        // After 30 s Berserk has 30 s left. The killing blow on the troll (500 against 100 health)
        // puts it back to 60.
        world.Run("wait 30");
        Character troll = Creature("Troll", 12f);
        troll.Damage(Hit(P, 500f));
        Assert.Equal(60f, Left(SE.BerserkHash));

        // Dying some other way after the player's hit: the Character.OnDeath postfix refreshes it.
        world.Run("wait 30");
        Character draugr = Creature("Draugr", 13f);
        // The 5 damage hit marks the draugr as harmed by the player, so its death by SetHealth(0)
        // still refreshes Berserk.
        draugr.Damage(Hit(P, 5f));
        draugr.SetHealth(0f);
        Assert.Equal(60f, Left(SE.BerserkHash));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void SteelSkinAndShroudEndingInEitherOrderGiveThePlayerBackItsOwnMaterials()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        // The player gets a renderer with its own material. The test checks that this same object,
        // not a copy, is back after the effects end.
        var body = P.gameObject.AddComponent<MeshRenderer>();
        var own = new Material(Shader.Find("Standard"));
        body.sharedMaterial = own;
        // Shroud goes on first, then Steel-skin's flash. Ending Shroud while the flash runs must
        // still leave the player's own material after 1 s.
        Cast("odin_shroud");
        Cast("tyr_steel_skin");
        P.GetSEMan().RemoveStatusEffect(SE.ShroudHash);
        Host.RunFrame(1f);
        Assert.Same(own, body.sharedMaterial);

        // Shroud put on during the flash outlasts it: the shroud's tint stays, then the own material comes back.
        Cast("tyr_steel_skin");
        P.GetSEMan().AddStatusEffect(SE.ShroudHash);
        Host.RunFrame(1f);
        Assert.NotSame(own, body.sharedMaterial);
        // Unity's bool conversion of a Material is false once it is destroyed, so this checks that
        // the tint material still exists.
        Assert.True(body.sharedMaterial);
        P.GetSEMan().RemoveStatusEffect(SE.ShroudHash);
        Host.RunFrame();
        Assert.Same(own, body.sharedMaterial);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ChainLightningStrikesTheHitEnemyThenBouncesEightTimesWithinTenMetres()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        Cast("thor_chain_lightning");
        // All four creatures share x = 10. First and Second are 6 m apart, while Far is 15 m past
        // Second and 21 m past First, so no bounce reaches Far.
        Character deer = Creature("Deer", 11f, 100f, Character.Faction.AnimalsVeg);
        Character first = Creature("First", 14f, 1000f);
        Character second = Creature("Second", 20f, 1000f);
        Character far = Creature("Far", 35f, 1000f);

        // Hitting the AnimalsVeg deer leaves the blessing in place. The hit on First uses it up.
        deer.Damage(Hit(P, 5f));
        Assert.True(Has(SE.ChainLightningHash));
        first.Damage(Hit(P, 10f));
        Assert.False(Has(SE.ChainLightningHash));
        // First loses 90: its own 10 slash plus an 80 strike, the same amount each bounce deals.
        Assert.Equal(910f, first.GetHealth());

        // Bounces alternate between the two. Second takes 80 after 0.1 s. First takes nothing more
        // after another 0.2 s, then 80 after another 0.03 s.
        Host.RunFrame(0.1f);
        Assert.Equal(920f, second.GetHealth());
        Host.RunFrame(0.2f);
        Assert.Equal(910f, first.GetHealth());
        Host.RunFrame(0.03f);
        Assert.Equal(830f, first.GetHealth());

        // Five more seconds finish the eight bounces, four on each. First ends at 910 - 4 × 80 =
        // 590, Second at 1000 - 4 × 80 = 680, and Far keeps its full 1000.
        for (int i = 0; i < 20; i++) Host.RunFrame(0.25f);
        Assert.Equal((590f, 680f, 1000f), (first.GetHealth(), second.GetHealth(), far.GetHealth()));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void AHitOnThePlayerRemovesFeatherStepAndShroudAndEndsRavensEye()
    {
        var world = TestWorld.Fresh();
        Give(world, "TrophyEikthyr", "TrophyTheElder");
        Cast("heimdall_feather_step");
        Cast("odin_shroud");
        Cast("odin_ravens_eye");
        Assert.True(SpellCaster.IsRavenEyeActive);

        // A 5 slash hit from a fresh creature is enough. All three effects are checked after one
        // second has run.
        P.Damage(Hit(Creature("Greyling", 12f), 5f));
        Host.RunFrame(1f);
        Assert.False(Has(SE.FeatherStepHash) || Has(SE.ShroudHash) || SpellCaster.IsRavenEyeActive);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void FallingToHalfHealthFiresAndUsesUpShockwaveDreadAndRegrowth()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        Cast("tyr_shockwave");
        Cast("tyr_dread");
        Cast("freya_regrowth");
        Character near = Creature("Near", 13f);
        Character mid = Creature("Mid", 16f);
        Character far = Creature("Far", 22f);
        Character boss = Creature("Boss", 5f, 1000f);
        boss.m_boss = true;
        Harmless(far);
        Harmless(boss);

        // From 100 health, the first 30 hit leaves 70, above half, so all three blessings stay.
        // The second hit brings health to 40, below half, which fires all three and uses them up.
        P.Damage(Hit(near, 30f));
        Assert.True(Has(SE.ShockwaveHash) && Has(SE.DreadHash) && Has(SE.RegrowthHash));
        Host.Output.Clear();
        P.Damage(Hit(near, 30f));
        Assert.False(Has(SE.ShockwaveHash) || Has(SE.DreadHash) || Has(SE.RegrowthHash));
        // Shockwave deals 30 to Near and Mid (100 → 70) and leaves Far at z 22 untouched. Near is
        // staggered and pushed past z 14 from its start at 13.
        Assert.Equal((70f, 70f, 100f), (near.GetHealth(), mid.GetHealth(), far.GetHealth()));
        Assert.True(near.IsStaggering() && !far.IsStaggering() && near.transform.position.z > 14f);
        // Dread fears Far but not the creature marked with m_boss.
        Assert.True(SpellCaster.IsFeared(far) && !SpellCaster.IsFeared(boss));
        Assert.Contains("Regrowth triggered!", Host.Output);

        // The feared flee through the MonsterAI.UpdateAI prefix, the boss comes on; 15 one-second ticks heal 40.
        float farFrom = Away(far), bossFrom = Away(boss);
        for (int i = 0; i < 16; i++) Host.RunFrame(1f);
        // From 40 health the regrowth heal reaches 80. Far has run more than 20 m further off, the
        // harmless boss has closed in, and the fear has worn off.
        Assert.Equal(80f, P.GetHealth(), 2);
        Assert.True(Away(far) > farFrom + 20f && Away(boss) < bossFrom);
        Assert.False(SpellCaster.IsFeared(far));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void LifesparkTurnsAKillingBlowIntoHalfHealthAndStaggersEnemiesWithinTenMetres()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        Cast("freya_lifespark");
        Character near = Creature("Near", 15f);
        Character far = Creature("Far", 22f);
        Host.Output.Clear();
        // 150 damage would kill from 100 health; Lifespark leaves 50 instead and is used up. It
        // staggers Near at z 15 but not Far at z 22.
        P.Damage(Hit(near, 150f));
        Assert.Equal(50f, P.GetHealth());
        Assert.False(Has(SE.LifesparkHash));
        Assert.True(near.IsStaggering() && !far.IsStaggering());
        Assert.Contains("Lifespark saves you from death!", Host.Output);

        // With Lifespark gone, the same blow kills.
        P.Damage(Hit(near, 150f));
        Assert.True(P.IsDead());
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void FallDamageIsIgnoredWhileRidingABifrostArrowAndForTwoAndAHalfSecondsAfter()
    {
        var world = TestWorld.Fresh();
        Give(world, Bosses);
        Cast("heimdall_bifrost_arrow");
        var arrow = new GameObject("Arrow").AddComponent<Projectile>();
        arrow.transform.position = P.transform.position + Vector3.up * 1.5f;
        // Setting up a projectile owned by the player while the blessing is on puts the player on
        // the arrow.
        arrow.Setup(P, new Vector3(0f, 2f, 10f), 0f, null, null, null);
        Assert.True(SpellCaster.IsRidingBifrostArrow(P));
        // A fall hit of 20 plain damage. Whether health drops shows whether fall damage is being
        // ignored.
        HitData Fall() => new HitData { m_hitType = HitData.HitType.Fall, m_damage = new HitData.DamageTypes { m_damage = 20f } };
        P.Damage(Fall());
        Assert.Equal(100f, P.GetHealth());

        // The ride gets at most 60 frames of 0.05 s, 3 s in all, to end. By then the player has
        // been carried past z 15.
        for (int i = 0; i < 60 && SpellCaster.IsRidingBifrostArrow(P); i++) Host.RunFrame(0.05f);
        Assert.True(!SpellCaster.IsRidingBifrostArrow(P) && P.transform.position.z > 15f);
        // 2 s after landing, fall damage is still ignored. 1 s later the 20 is taken (100 → 80),
        // so the grace period ends between 2 and 3 s after the ride.
        Host.RunFrame(2f);
        P.Damage(Fall());
        Assert.Equal(100f, P.GetHealth());
        Host.RunFrame(1f);
        P.Damage(Fall());
        Assert.Equal(80f, P.GetHealth());
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ShroudHidesThePlayerFromSightAndHearingAndSanctuaryKeepsTheColdOff()
    {
        var world = TestWorld.Fresh();
        Give(world, "TrophyEikthyr", "TrophyTheElder");
        Character draugr = Creature("Draugr", 5f);
        var ai = Harmless(draugr);
        // The harmless draugr at z 5 both sees and hears the player until Shroud is cast, then
        // does neither.
        Assert.True(ai.CanSeeTarget(P) && ai.CanHearTarget(P));
        Cast("odin_shroud");
        Assert.False(ai.CanSeeTarget(P) || ai.CanHearTarget(P));

        EnvMan.instance.SetDayFraction(0.9f);
        // With the day fraction at 0.9 and the player moved by 20, 0, one second is enough to give
        // the Cold status.
        world.Run("move 20 0", "wait 1");
        Assert.True(Has(SEMan.s_statusEffectCold));
        Cast("freya_sanctuary");
        // Freezing is added by hand on top of Cold, and a second later both are gone. m_underRoof
        // stays false, so the cold is not kept off by counting the player as under a roof.
        P.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFreezing);
        world.Run("wait 1");
        Assert.False(Has(SEMan.s_statusEffectCold) || Has(SEMan.s_statusEffectFreezing));
        Assert.False((bool)AccessTools.Field(typeof(Player), "m_underRoof").GetValue(P));
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void WhileCastingThePlayerCannotMoveTakeInputOrStopTheEmote()
    {
        var world = TestWorld.Fresh();
        Give(world, "TrophyEikthyr");
        world.Run("homage_set tyr 50");
        Assert.True(SpellCaster.TryCast(P, SpellCatalog.GetById("tyr_shockwave")));
        Vector3 at = P.transform.position;
        // During the cast the player cannot move or take input, and the forward move passed to
        // SetControls leaves m_moveDir at zero.
        Assert.False(P.CanMove() || P.TakeInput());
        P.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
        Assert.Equal(Vector3.zero, AccessTools.Field(typeof(Player), "m_moveDir").GetValue(P));
        // StopEmote does not end the cast: 0.1 s later the player has not moved and the roar emote
        // is still on.
        P.StopEmote();
        Host.RunFrame(0.1f);
        Assert.Equal((at, "roar"), (P.transform.position, P.GetEmote()));

        // 2 s more end the lock, and the same controls now move the player.
        Host.RunFrame(2f);
        Assert.True(P.CanMove() && P.TakeInput());
        P.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
        Host.RunFrame(0.1f);
        Assert.NotEqual(at, P.transform.position);
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void ChoosingABlessingOnTheSpellWheelShowsItAmongTheStatusEffects()
    {
        var world = TestWorld.Fresh();
        // 60 Tyr favor covers Shockwave's 30 minimum. The key and the two select steps choose
        // Shockwave, and look lists it after Campfire with its 600 s.
        string output = world.Run("give TrophyEikthyr", "homage_set tyr 60", "key G", "select 2", "select 0", "look");
        Assert.Contains("Status effects: Campfire, Shockwave (600s)", output);
        Assert.Empty(Host.Errors);
    }
}
