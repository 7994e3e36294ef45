/*
 * Drives the Heimdall and Freya spells through SpellCaster in a fresh TestWorld and checks what
 * they actually change: spawned objects, collider and renderer states, GL draw calls, AI senses,
 * ZDO values, inventory and status effects. The helpers give the player every boss trophy through
 * Yagluth plus 150 favor, cast by catalog id, step frames at 60 per second, and create bare
 * GameObjects or AI creatures. Creature and object positions are placed relative to a player
 * standing at (10, 0, 10), so the distances in each test are from that point. Every test ends by
 * asserting that Host.Errors is empty, so no frame logged an error.
 */
using System.Linq;
using UnityEngine;
using VikingHomage.Core;
using VikingHomage.Example;
using VikingHomage.Spells;
using Xunit;

namespace VikingHomage.Tests
{
    public class HeimdallFreyaSpellTests
    {
        /// <summary>
        /// Text the test expects in the output when the Eikthyr hint fires.
        /// </summary>
        private const string HuginHint = "[Hugin] The Gods Take Notice";

        // Every boss up to Yagluth: all Heimdall and Freya spells unlocked, three blessings at once.
        private static void Bless(World world, string god) =>
            world.Run("give TrophyEikthyr", "give TrophyTheElder", "give TrophyBonemass", "give TrophyDragonQueen",
                "give TrophyGoblinKing", $"homage_set {god} 150");

        /// <summary>
        /// Returns TryCast's result; false means the cast was refused, as in Recall with metals in
        /// the inventory, where favor is left untouched.
        /// </summary>
        private static bool Cast(World world, string spellId) => SpellCaster.TryCast(world.Player, SpellCatalog.GetById(spellId));

        /// <summary>
        /// Steps about seconds × 60 frames; floating-point accumulation of t can add one extra
        /// frame.
        /// </summary>
        private static void Frames(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
                Host.RunFrame();
        }

        /// <summary>
        /// Components are added in the order given, after the position is set.
        /// </summary>
        private static GameObject Spawn(string name, Vector3 pos, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            foreach (var type in components)
                go.AddComponent(type);
            return go;
        }

        /// <summary>
        /// Adds ZNetView, Character and MonsterAI, then any extras such as Tameable; the faction
        /// set here decides how a creature is treated, for example the red or blue Vigil aura.
        /// </summary>
        private static Character Beast(string name, Vector3 pos, Character.Faction faction, params System.Type[] extra)
        {
            var go = Spawn(name, pos, new[] { typeof(ZNetView), typeof(Character), typeof(MonsterAI) }.Concat(extra).ToArray());
            var c = go.GetComponent<Character>();
            c.m_name = name;
            c.m_faction = faction;
            return c;
        }

        [Fact]
        public void WaterWalkKeepsAPlatformUnderThePlayerOnTheWater()
        {
            var world = TestWorld.Fresh();
            Bless(world, "heimdall");
            // Places the player at height 30, above the water level this test relies on.
            world.Player.transform.position = new Vector3(10f, 30f, 10f);

            Assert.True(Cast(world, "heimdall_water_walk"));
            // An empty command advances the world so the cast's visual effects appear.
            world.Run("");
            // The expanding ring is drawn at the cast point, raised by 0.05.
            Assert.Contains(Object.FindObjectsOfType<LineRenderer>(), r => r.name == "VikingHomage_ExpandingRing" && r.transform.position == new Vector3(10f, 30.05f, 10f));
            world.Run("wait 2", "move 5 0");
            var platform = GameObject.Find("VikingHomage_WaterWalkPlatform").GetComponent<BoxCollider>();
            Assert.True(platform.enabled);
            // The platform follows the player 5 m along x; its centre sits 0.1 below the feet and
            // its 0.2 thickness puts its top at 30.
            Assert.Equal(new Vector3(15f, 29.9f, 10f), platform.transform.position);
            Assert.Equal(new Vector3(4f, 0.2f, 4f), platform.size);

            // At 29.3 the player has sunk too far and the platform switches off; at 29.5 it
            // switches back on.
            world.Player.transform.position = new Vector3(15f, 29.3f, 10f);
            world.Run("");
            Assert.False(platform.enabled);
            world.Player.transform.position = new Vector3(15f, 29.5f, 10f);
            world.Run("");
            Assert.True(platform.enabled);
            // The ninth flag of SetControls is crouch; crouching drops the platform so the player
            // can go under, and releasing restores it.
            void Crouch(bool on) => world.Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, on, false, false, false);
            Crouch(true);
            world.Run("");
            Assert.False(platform.enabled);
            Crouch(false);
            world.Run("");
            Assert.True(platform.enabled);
            // After 300 s the status effect has expired and the platform is off for good.
            world.Run("wait 300");
            Assert.False(world.Player.GetSEMan().HaveStatusEffect(HomageStatusEffects.WaterWalkHash));
            Assert.False(platform.enabled);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void VigilDrawsARedOrBlueAuraForEachCharacterWithin90m()
        {
            var world = TestWorld.Fresh();
            Bless(world, "heimdall");
            // The Greyling is 20 m away, the Deer 70 m, and the Troll 100 m, outside the 90 m
            // range.
            Beast("Greyling", new Vector3(30f, 0f, 10f), Character.Faction.ForestMonsters);
            Beast("Deer", new Vector3(10f, 0f, 80f), Character.Faction.AnimalsVeg);
            Beast("Troll", new Vector3(10f, 0f, 110f), Character.Faction.ForestMonsters);
            world.Run("");
            // Nothing is drawn before the cast.
            Assert.Empty(GL.Drawn);

            Assert.True(Cast(world, "heimdall_vigil"));
            world.Run("");
            // 5 rings of 16 segments, 2 triangles each: 480 vertices per creature.
            Assert.Equal(960, GL.Drawn.Count);
            // Hostile forest monsters get red and animals get blue, 480 vertices each.
            Assert.Equal(480, GL.Drawn.Count(d => d.c.r == 1f && d.c.g == 0.2f));
            Assert.Equal(480, GL.Drawn.Count(d => d.c.r == 0.25f && d.c.b == 1f));
            // One vertex sits 1 m straight above the Greyling's position.
            Assert.Contains(GL.Drawn, d => d.v == new Vector3(30f, 1f, 10f));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void BifrostArrowCarriesTheHiddenPlayerAndLandsThemBesideTheHit()
        {
            var world = TestWorld.Fresh();
            Bless(world, "heimdall");
            var player = world.Player;
            // A renderer and a collider are added so the test can see them hidden during the ride.
            var body = player.gameObject.AddComponent<MeshRenderer>();
            var collider = player.gameObject.AddComponent<BoxCollider>();
            var wolf = Beast("Wolf", new Vector3(14f, 0f, 14f), Character.Faction.ForestMonsters).GetComponent<MonsterAI>();
            // The wolf's AI is switched off so it stays in place; only its senses are checked.
            wolf.enabled = false;
            var wall = Spawn("Wall", new Vector3(10f, 1.5f, 30f), typeof(BoxCollider)).GetComponent<BoxCollider>();
            // The wall is centred at z 30 and 0.5 thick, so its near face is at z 29.75.
            wall.size = new Vector3(6f, 4f, 0.5f);

            // The cast grants a status effect that waits for the next shot instead of firing
            // anything itself.
            Assert.True(Cast(world, "heimdall_bifrost_arrow"));
            world.Run("wait 2");
            Assert.True(player.GetSEMan().HaveStatusEffect(HomageStatusEffects.BifrostArrowHash));
            var arrow = Spawn("Arrow", new Vector3(10f, 1.5f, 11f), typeof(Projectile)).GetComponent<Projectile>();
            arrow.m_gravity = 0f;
            // The arrow flies along +z at 20 m/s with no gravity; Setup with the player as owner
            // uses up the waiting effect and starts the ride.
            arrow.Setup(player, new Vector3(0f, 0f, 20f), 0f, new HitData(), null, null);

            Assert.False(player.GetSEMan().HaveStatusEffect(HomageStatusEffects.BifrostArrowHash));
            Assert.NotNull(arrow.GetComponentInChildren<TrailRenderer>());
            Assert.True(SpellCaster.IsRidingBifrostArrow(player));
            // While riding, the body and collider are hidden, the wolf can neither see nor hear
            // the player, and damage is ignored.
            Assert.False(body.enabled);
            Assert.False(collider.enabled);
            Assert.False(wolf.CanSeeTarget(player));
            Assert.False(wolf.CanHearTarget(player));
            var blow = new HitData();
            blow.m_damage.m_slash = 40f;
            player.Damage(blow);
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            Frames(0.3f);
            // After 0.3 s the player is carried within 0.5 m of the arrow.
            Assert.True(Vector3.Distance(arrow.transform.position, player.transform.position) < 0.5f);

            // The arrow covers the 18.75 m to the wall face in about 0.94 s; the player is set
            // down just short of the face and a little above the arrow's height.
            Frames(1f);
            Assert.False(SpellCaster.IsRidingBifrostArrow(player));
            Vector3 landed = player.transform.position;
            Assert.InRange(landed.z, 29f, 29.2f);
            Assert.InRange(landed.y, 1.7f, 1.9f);
            Assert.True(body.enabled);
            Assert.True(collider.enabled);
            // Once landed, the player is detectable again from 2 m away.
            wolf.transform.position = landed + Vector3.right * 2f;
            Assert.True(wolf.CanHearTarget(player));
            var fall = new HitData { m_hitType = HitData.HitType.Fall };
            fall.m_damage.m_damage = 30f;
            // Fall damage right after landing is ignored.
            player.Damage(fall);
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            world.Run("wait 3");
            // Three seconds later the same 30-point fall applies in full.
            player.Damage(fall);
            Assert.Equal(player.GetMaxHealth() - 30f, player.GetHealth());
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void BifrostArrowThatVanishesUnhitLandsThePlayerWhereItWas()
        {
            var world = TestWorld.Fresh();
            Bless(world, "heimdall");
            Assert.True(Cast(world, "heimdall_bifrost_arrow"));
            world.Run("wait 2");
            var arrow = Spawn("Arrow", new Vector3(10f, 1.5f, 10f), typeof(Projectile)).GetComponent<Projectile>();
            arrow.m_gravity = 0f;
            // This arrow goes straight up at 10 m/s and hits nothing.
            arrow.Setup(world.Player, new Vector3(0f, 10f, 0f), 0f, new HitData(), null, null);

            world.Run("wait 10");
            // After ten seconds the player is still riding.
            Assert.True(SpellCaster.IsRidingBifrostArrow(world.Player));
            world.Run("wait 10", "");
            Assert.True(arrow == null);
            Assert.False(SpellCaster.IsRidingBifrostArrow(world.Player));
            // When the arrow is destroyed, the player is left at its last point about 100 m up,
            // not returned to the ground.
            Assert.InRange(world.Player.transform.position.y, 102.2f, 102.7f);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void RecallTakesThePlayerHomeOrToTheirSpawnPointButNotWithMetals()
        {
            var world = TestWorld.Fresh();
            Bless(world, "heimdall");
            // The Game component supplies the player profile, which holds the home and spawn
            // points Recall reads.
            var profile = Spawn("Game", Vector3.zero, typeof(Game)).GetComponent<Game>().GetPlayerProfile();
            var bed = Spawn("Bed", new Vector3(200f, 0f, -50f));
            profile.SetHomePoint(bed.transform.position);
            var ore = Spawn("CopperOre", Vector3.zero, typeof(ItemDrop));
            ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_copperore";
            ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
            // Copper ore is registered as non-teleportable so that give can add it.
            ObjectDB.instance.m_items.Add(ore);

            world.Run("give CopperOre");
            Host.Output.Clear();
            // The refused cast prints a reason and spends none of the 150 favor.
            Assert.False(Cast(world, "heimdall_recall"));
            Assert.Contains("You cannot Recall while carrying non-teleportable metals.", Host.Output);
            Assert.Equal(150f, FavorEngine.GetFavor(world.Player, DeityId.Heimdall));

            var inventory = world.Player.GetInventory();
            inventory.RemoveItem(inventory.GetItem("$item_copperore"));
            Assert.True(Cast(world, "heimdall_recall"));
            // Teleport has not started after 0.5 s but has by 0.6 s.
            Frames(0.5f);
            Assert.False(world.Player.IsTeleporting());
            Frames(0.1f);
            Assert.True(world.Player.IsTeleporting());
            Frames(1.5f);
            // No pillar exists yet at about 2.1 s; it appears at the destination after the player
            // arrives.
            Assert.Null(GameObject.Find("VikingHomage_BifrostPillar"));
            Frames(0.6f);
            Assert.Equal(bed.transform.position, world.Player.transform.position);
            var pillar = GameObject.Find("VikingHomage_BifrostPillar").GetComponent<LineRenderer>();
            // The pillar's second point ends at the bed.
            Assert.True(Vector3.Distance(pillar.GetPosition(1), bed.transform.position) < 0.3f);
            // Each of the five beams keeps its own colour while it fades.
            Assert.Equal(5, Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == pillar.name).Select(l => (l.startColor.r, l.startColor.g, l.startColor.b)).Distinct().Count());

            // A custom spawn point set afterwards takes precedence over the bed on the next cast.
            profile.SetCustomSpawnPoint(new Vector3(-40f, 0f, 60f));
            world.Run("wait 2");
            Assert.True(Cast(world, "heimdall_recall"));
            world.Run("wait 1", "wait 3");
            Assert.Equal(new Vector3(-40f, 0f, 60f), world.Player.transform.position);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void SanctuaryRestsThePlayerOnlyWhenNoEnemySensesThem()
        {
            var world = TestWorld.Fresh();
            Bless(world, "freya");
            // The troll is 8 m away and senses the player.
            var troll = Beast("Troll", new Vector3(18f, 0f, 10f), Character.Faction.ForestMonsters);
            world.Run("");
            Assert.True(world.Player.IsSensed());

            // The cast succeeds and applies Sanctuary, but Rested is withheld while an enemy
            // senses the player.
            Assert.True(Cast(world, "freya_sanctuary"));
            Assert.True(world.Player.GetSEMan().HaveStatusEffect(HomageStatusEffects.SanctuaryHash));
            Assert.False(world.Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));

            Object.Destroy(troll.gameObject);
            world.Run("wait 2");
            // With the troll gone, the same cast grants Rested.
            Assert.True(Cast(world, "freya_sanctuary"));
            Assert.True(world.Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));
            world.Run("");
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void GreenThumbTakesSixtyPercentOffTheGrowTimeOfNewPlantsNearby()
        {
            var world = TestWorld.Fresh();
            Bless(world, "freya");
            Assert.True(Cast(world, "freya_green_thumb"));
            world.Run("wait 2");

            // The plants are created after the cast: Turnip at 4 m, Carrot at 20 m, out of range.
            var near = Spawn("Turnip", new Vector3(14f, 0f, 10f), typeof(ZNetView), typeof(Plant)).GetComponent<Plant>();
            var far = Spawn("Carrot", new Vector3(30f, 0f, 10f), typeof(ZNetView), typeof(Plant)).GetComponent<Plant>();
            // Barley gets a plant time before Plant is added, so it does not count as new and is
            // left alone.
            var old = Spawn("Barley", new Vector3(12f, 0f, 12f), typeof(ZNetView));
            long now = ZNet.instance.GetTime().Ticks;
            old.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_plantTime, now - System.TimeSpan.FromSeconds(3).Ticks);
            old.AddComponent<Plant>();

            long PlantTime(Component plant) => plant.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_plantTime);
            // 2400 s is 60% of the 4000 s grow time the test relies on.
            Assert.Equal(now - System.TimeSpan.FromSeconds(2400).Ticks, PlantTime(near));
            Assert.Equal(now, PlantTime(far));
            Assert.Equal(now - System.TimeSpan.FromSeconds(3).Ticks, PlantTime(old.transform));
            Assert.Contains(near, SpellCaster.TrackedPlants);
            // 2400 + 1610 = 4010 s elapsed, past 4000, so only the near plant is grown.
            world.Run("wait 1610");
            Assert.True(near.IsGrown());
            Assert.False(far.IsGrown());
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void KinshipCalmsWildBeastsAndLetsThePlayerHandFeedThemTame()
        {
            var world = TestWorld.Fresh();
            Bless(world, "freya");
            // The boar is 8 m from the player and alerted before the cast.
            var boar = Beast("Boar", new Vector3(10f, 0f, 18f), Character.Faction.ForestMonsters, typeof(Tameable));
            var ai = boar.GetComponent<MonsterAI>();
            var tameable = boar.GetComponent<Tameable>();
            ai.m_consumeItems.Add(ObjectDB.instance.GetItemPrefab("Carrot").GetComponent<ItemDrop>());
            world.Run("");
            Assert.True(ai.IsAlerted());

            Assert.True(Cast(world, "freya_kinship"));
            world.Run("");
            Vector3 calmed = boar.transform.position;
            // The calmed boar holds its place and turns toward the player at lower z.
            world.Run("wait 0.5", "", "");
            Assert.Equal(calmed, boar.transform.position);
            Assert.True(Vector3.Angle(boar.transform.forward, Vector3.back) < 1f);
            Assert.False(ai.IsAlerted());
            Assert.False(ai.CanSeeTarget(world.Player));
            Assert.False(ai.CanHearTarget(world.Player));
            // Calmed beasts offer hand-feeding through their hover text.
            Assert.Contains("Hand-feed", tameable.GetHoverText());

            Host.Output.Clear();
            // Feeding without a liked food fails with a message.
            Assert.False(tameable.Interact(world.Player, false, false));
            Assert.Contains("You have no food this creature likes.", Host.Output);
            world.Run("give Carrot 5");
            Assert.True(tameable.Interact(world.Player, false, false));
            Assert.Equal(4, world.Player.GetInventory().CountItems("$item_carrot"));
            // Each feed uses one carrot; one feed leaves 1350 tame time.
            Assert.Equal(1350f, boar.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_tameTimeLeft));
            for (int i = 0; i < 3; i++)
                Assert.True(tameable.Interact(world.Player, false, false));
            // Four feeds tame the boar and leave 1 of 5 carrots.
            Assert.True(boar.IsTamed());
            Assert.Equal(1, world.Player.GetInventory().CountItems("$item_carrot"));
            Assert.EndsWith("( Tame )", tameable.GetHoverText());
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void KinshipEndsForABeastThePlayerHarmed()
        {
            var world = TestWorld.Fresh();
            Bless(world, "freya");
            Assert.True(Cast(world, "freya_kinship"));
            world.Run("wait 2");
            // The boar is spawned after the cast and is still covered by Kinship.
            var boar = Beast("Boar", new Vector3(10f, 0f, 18f), Character.Faction.ForestMonsters, typeof(Tameable));
            boar.GetComponent<MonsterAI>().m_consumeItems.Add(ObjectDB.instance.GetItemPrefab("Carrot").GetComponent<ItemDrop>());
            world.Run("give Carrot");

            var hit = new HitData();
            hit.m_damage.m_slash = 5f;
            hit.SetAttacker(world.Player);
            // A hit from the player marks the boar as harmed, which ends Kinship for it alone.
            boar.Damage(hit);
            Assert.True(SpellCaster.WasHarmedByPlayer(boar));
            Assert.DoesNotContain("Hand-feed", boar.GetComponent<Tameable>().GetHoverText());
            // The refused feed consumes no carrot.
            Assert.False(boar.GetComponent<Tameable>().Interact(world.Player, false, false));
            Assert.Equal(1, world.Player.GetInventory().CountItems("$item_carrot"));
            world.Run("wait 0.5", "");
            Assert.True(boar.GetComponent<MonsterAI>().IsAlerted());
            // The boar becomes alerted again and moves toward the player, from z 18 to below 17.
            Assert.True(boar.transform.position.z < 17f);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void GoldenHarvestPicksNearbyPickablesAndPullsDropsToThePlayer()
        {
            var world = TestWorld.Fresh();
            Bless(world, "freya");
            Pickable Bush(string name, string item, Vector3 pos)
            {
                var p = Spawn(name, pos, typeof(Pickable)).GetComponent<Pickable>();
                p.m_itemPrefab = ObjectDB.instance.GetItemPrefab(item);
                return p;
            }
            ItemDrop Drop(string item, Vector3 pos) =>
                ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData, 1, pos, Quaternion.identity);

            // Honey at 4 m is picked but honey at 7 m is not; the flint pile at 3 m stays, so
            // distance alone does not decide what is picked.
            var honey = Bush("Beehive", "Honey", new Vector3(14f, 0f, 10f));
            var farHoney = Bush("FarBeehive", "Honey", new Vector3(17f, 0f, 10f));
            var flint = Bush("FlintPile", "Flint", new Vector3(10f, 0f, 13f));
            // Only the carrot at 8 m is pulled; the one at 10 m and the stone at 5 m stay put.
            var carrot = Drop("Carrot", new Vector3(10f, 0f, 18f));
            var farCarrot = Drop("Carrot", new Vector3(10f, 0f, 20f));
            var stone = Drop("Stone", new Vector3(10f, 0f, 5f));

            Assert.True(Cast(world, "freya_golden_harvest"));
            Frames(1.5f);
            Assert.True(honey.GetPicked());
            Assert.False(farHoney.GetPicked());
            Assert.False(flint.GetPicked());
            Assert.Equal(1, world.Player.GetInventory().CountItems("$item_honey"));
            // The pulled drop ends within 0.5 m of the player's centre point.
            Assert.True(Vector3.Distance(carrot.transform.position, world.Player.GetCenterPoint()) < 0.5f);
            Assert.Equal(new Vector3(10f, 0f, 20f), farCarrot.transform.position);
            Assert.Equal(new Vector3(10f, 0f, 5f), stone.transform.position);
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void HuginShowsTheGodsTakeNoticeOnceAfterEikthyrNearAFire()
        {
            var world = TestWorld.Fresh();
            // A Tutorial component must exist for the hint to register its text.
            var tutorial = Spawn("Tutorial", Vector3.zero, typeof(Tutorial)).GetComponent<Tutorial>();
            // Without the Eikthyr trophy no hint appears.
            Assert.DoesNotContain(HuginHint, world.Run("wait 1", "wait 1", "wait 1"));
            world.Run("move 20 0", "give TrophyEikthyr");
            // 20 m from the start the hint still does not appear, even with the trophy.
            Assert.DoesNotContain(HuginHint, world.Run("wait 1", "wait 1", "wait 1"));

            // Back at the start, the hint appears within three seconds.
            Assert.Contains(HuginHint, world.Run("move -20 0", "wait 1", "wait 1", "wait 1"));
            // The registered text names the hint and tells the player to press [G].
            Assert.Contains(tutorial.m_texts, t => t.m_name == "vikinghomage_eikthyr_ready" && t.m_text.Contains("press [G]"));
            // The hint is shown only once, and only one text is ever registered.
            Assert.DoesNotContain(HuginHint, world.Run("wait 1", "wait 1", "wait 1"));
            Assert.Single(tutorial.m_texts);
            Assert.Empty(Host.Errors);
        }
    }
}
