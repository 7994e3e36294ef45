/*
 * Casts Odin's and Thor's spells in a TestWorld where Devout has given every boss trophy and set
 * both gods to 200 favor, then checks the changes on the stubbed game objects: camera, clock,
 * terrain, rocks, gear, wind and smelters. Each spell test counts the VikingHomage_-named objects
 * right after the cast, and AssertVfxPlayedAndGone waits five seconds and requires them all to be
 * gone. Make places a fresh GameObject with the needed components at a position near the player,
 * and Near compares positions within 0.01.
 */
using System.Linq;
using UnityEngine;
using VikingHomage.Core;
using VikingHomage.Example;
using VikingHomage.Spells;
using Xunit;

namespace VikingHomage.Tests
{
    public class OdinThorSpellTests
    {
        /// <summary>
        /// Giving all eight trophies unlocks every Odin and Thor spell, so each cast below depends
        /// only on favor and the spell's own conditions.
        /// </summary>
        private static readonly string[] BossTrophies =
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader", "TrophyFrozenKing"
        };

        // Every boss down (so every spell of Odin and Thor is unlocked) and both gods at full favor.
        private static Player Devout(World world)
        {
            foreach (string trophy in BossTrophies)
                world.Run("give " + trophy);
            world.Run("homage_set odin 200", "homage_set thor 200");
            return world.Player;
        }

        /// <summary>
        /// TryCast returns false when a spell refuses to run, which the Daybreak test relies on.
        /// </summary>
        private static bool Cast(World world, string id) => SpellCaster.TryCast(world.Player, SpellCatalog.GetById(id));

        private static int VfxObjects() =>
            Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("VikingHomage_"));

        // The spell's effects were shown, and they are all gone a few seconds later, without an error.
        private static void AssertVfxPlayedAndGone(World world, int seenAtCast)
        {
            Assert.True(seenAtCast > 0);
            world.Run("wait 5");
            Assert.Equal(0, VfxObjects());
            Assert.Empty(Host.Errors);
        }

        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

        /// <summary>
        /// The extra component types are attached when the object is created, before T is added.
        /// </summary>
        private static T Make<T>(string name, Vector3 pos, params System.Type[] more) where T : Component
        {
            var go = new GameObject(name, more);
            go.transform.position = pos;
            return go.AddComponent<T>();
        }

        [Fact]
        public void RavensEyeFliesTheViewAwayAndBringsItBackToTheBody()
        {
            var world = TestWorld.Fresh();
            var player = Devout(world);
            // ZNetScene and Minimap instances let the spell hide distant objects and mark the map
            // explored as the view moves.
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Minimap").AddComponent<Minimap>();
            Vector3 body = player.transform.position;
            world.Run("hover Campfire");
            Assert.Equal(world.Campfire.gameObject, player.GetHoverObject());

            Assert.True(Cast(world, "odin_ravens_eye"));
            int vfx = VfxObjects();
            Assert.Contains("Raven's Eye: Right-Click or Esc to return.", Host.Output);
            world.Run("key Escape"); // ignored in the first 0.35 s
            world.Run("wait 1", "");
            Assert.True(SpellCaster.IsRavenEyeActive);
            Assert.True(GameCamera.InFreeFly());
            Assert.False(player.InCutscene()); // only the camera's update sees the cutscene
            // The free camera starts 3.5 m above the body.
            Near(body + Vector3.up * 3.5f, GameCamera.instance.transform.position);
            Assert.Null(player.GetHoverObject());
            Assert.True(Minimap.instance.IsExplored(body));

            // Fly forward on the stick, held to 300 m from the body: the view, the world's reference point and the
            // explored map follow it.
            ZInput.SetJoySticks(new Vector2(0f, 1f), Vector2.zero);
            try { world.Run("wait 8", "wait 8"); }
            finally { ZInput.SetJoySticks(Vector2.zero, Vector2.zero); }
            world.Run("wait 1", "wait 1"); // the flight comes to rest
            Vector3 eye = GameCamera.instance.transform.position;
            // Holding the stick forward for 16 s stops at 300 m from a point 2 m above the body.
            Assert.InRange(Vector3.Distance(eye, body + Vector3.up * 2f), 299f, 301f);
            Near(eye, ZNet.instance.GetReferencePosition());
            Assert.True(Minimap.instance.IsExplored(eye));
            // The campfire near the body counts as removed once the reference point has flown
            // away, but the player's own object never does.
            Assert.True(ZNetScene.instance.IsRemoved(world.Campfire.gameObject));
            Assert.False(ZNetScene.instance.IsRemoved(player.gameObject));
            Assert.Equal(body, player.transform.position);
            Assert.Equal("kneel", player.GetEmote());

            // Returning puts the player, the reference point, the campfire and the hover target
            // back as they were before the cast.
            world.Run("key Escape", "wait 1", "");
            Assert.False(SpellCaster.IsRavenEyeActive);
            Assert.False(GameCamera.InFreeFly());
            Assert.Equal(body, player.transform.position);
            Assert.False(player.InEmote());
            Assert.Equal(body, ZNet.instance.GetReferencePosition());
            Assert.False(ZNetScene.instance.IsRemoved(world.Campfire.gameObject));
            Assert.Equal(world.Campfire.gameObject, player.GetHoverObject());
            AssertVfxPlayedAndGone(world, vfx);
        }

        [Fact]
        public void RavensEyeEndsWhenThePlayerIsHitAndAfterItsDuration()
        {
            var world = TestWorld.Fresh();
            var player = Devout(world);
            Assert.True(Cast(world, "odin_ravens_eye"));
            world.Run("wait 1");
            var hit = new HitData();
            hit.m_damage.m_blunt = 5f;
            // Any damage to the body ends the flight.
            player.Damage(hit);
            world.Run("wait 1");
            Assert.False(SpellCaster.IsRavenEyeActive);

            world.Run("wait 4");
            Assert.True(Cast(world, "odin_ravens_eye"));
            // Still active after 171 s in total and over by 182 s, so the flight lasts somewhere
            // between those two times.
            world.Run("wait 170");
            Assert.True(SpellCaster.IsRavenEyeActive);
            world.Run("wait 11");
            Assert.False(SpellCaster.IsRavenEyeActive);
            Assert.False(GameCamera.InFreeFly());
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void DaybreakIsRefusedByDayAndSkipsToMorningAtDusk()
        {
            var world = TestWorld.Fresh();
            var player = Devout(world);
            // At noon (0.5) the cast is refused with a message, and all 200 favor is kept.
            EnvMan.instance.SetDayFraction(0.5f);
            Assert.False(Cast(world, "odin_daybreak"));
            Assert.Contains("Daybreak can only be invoked at dusk or night.", Host.Output);
            Assert.Equal(200f, FavorEngine.GetFavor(player, DeityId.Odin), 2);

            EnvMan.instance.SetDayFraction(0.8f);
            double before = ZNet.instance.GetTimeSeconds();
            Assert.True(Cast(world, "odin_daybreak"));
            int vfx = VfxObjects();
            // From 0.8 the day jumps to 0.26. That crosses midnight by 0.46 of a day, which is
            // about 552 s on the 1200 s day the clock range assumes.
            Assert.Equal(0.26f, EnvMan.instance.GetDayFraction(), 3);
            Assert.False(EnvMan.IsNight());
            Assert.InRange(ZNet.instance.GetTimeSeconds() - before, 0.45 * 1200 - 1, 0.47 * 1200 + 1);
            AssertVfxPlayedAndGone(world, vfx);
        }

        [Fact]
        public void ErosionLowersTheGroundAboveTheFeetInSixSteps()
        {
            var world = TestWorld.Fresh();
            Devout(world);
            new GameObject("ClutterSystem").AddComponent<ClutterSystem>();
            // The helper Ground reads height at vertex (x, z), one metre per vertex from the
            // centre vertex (32, 32).
            var hm = Make<Heightmap>("Terrain", world.Player.transform.position); // the player stands on vertex (32, 32)
            hm.SetBaseHeight(35, 32, 3f);  // 3 m away, a mound of 3 m
            hm.SetBaseHeight(32, 38, 10f); // 6 m away, a cliff of 10 m: level delta stops at -8
            hm.SetBaseHeight(29, 32, -1f); // a hollow stays
            hm.SetBaseHeight(42, 32, 3f);  // 10 m away: out of reach
            float Ground(int x, int z) => ZoneSystem.instance.GetGroundHeight(hm.transform.position + new Vector3(x - 32, 0f, z - 32));

            Assert.True(Cast(world, "thor_erosion"));
            int vfx = VfxObjects();
            world.Run("");
            // The first frame lowers the 3 m mound by 0.5. After four more 0.25 s steps it is at
            // 0.5, and the sixth step reaches 0, so there are six steps of 0.5.
            Assert.Equal(2.5f, Ground(35, 32), 3);
            world.Run("wait 0.25", "wait 0.25", "wait 0.25", "wait 0.25");
            Assert.Equal(0.5f, Ground(35, 32), 3);
            world.Run("wait 0.25");
            Assert.Equal(0f, Ground(35, 32), 3);
            // The 10 m cliff ends at 2, because the level delta is capped at -8.
            Assert.Equal(2f, Ground(32, 38), 3);
            Assert.Equal(-1f, Ground(29, 32), 3);
            Assert.Equal(3f, Ground(42, 32), 3);
            var comp = hm.GetComponent<TerrainComp>();
            // The hollow keeps its height but is painted. The vertex 10 m away is neither lowered
            // nor painted.
            Assert.Equal(new Color(1f, 0f, 0f, 0f), comp.GetPaint(29, 32));
            Assert.Equal(default(Color), comp.GetPaint(42, 32));
            // Each of the six steps saves the terrain, pokes the heightmap and resets the grass
            // once. The first grass reset has a radius of 9.
            Assert.Equal(6, comp.SaveCount);
            Assert.Equal(6, hm.PokeCount);
            Assert.Equal(6, ClutterSystem.instance.m_grassResets.Count);
            Assert.Equal(9f, ClutterSystem.instance.m_grassResets[0].w);
            AssertVfxPlayedAndGone(world, vfx);
        }

        [Fact]
        public void EarthshatterBreaksRockNearbyButNeverCharacters()
        {
            var world = TestWorld.Fresh();
            Devout(world);
            Vector3 at = world.Player.transform.position;
            var rock = Make<MineRock>("Rock", at + new Vector3(4f, 0f, 0f), typeof(BoxCollider));
            rock.m_health = 500f;
            var farRock = Make<MineRock>("FarRock", at + new Vector3(14f, 0f, 0f), typeof(BoxCollider));
            farRock.m_health = 500f;
            var hardRock = Make<MineRock>("HardRock", at + new Vector3(0f, 0f, 4f), typeof(BoxCollider));
            hardRock.m_health = 500f;
            hardRock.m_minToolTier = 5;
            var bigRock = Make<MineRock5>("BigRock", at + new Vector3(-6f, 0f, 0f));
            bigRock.m_health = 500f;
            var parts = new[] { new Vector3(-5f, 0f, 0f), new Vector3(-7f, 0f, 0f) }.Select(p =>
            {
                var part = new GameObject("Part", typeof(BoxCollider));
                part.transform.SetParent(bigRock.transform, false);
                part.transform.position = at + p;
                return part.GetComponent<Collider>();
            }).ToArray();
            var stump = Make<Destructible>("Stump", at + new Vector3(0f, 0f, -3f), typeof(BoxCollider));
            var boar = Make<Character>("Boar", at + new Vector3(2f, 0f, 2f), typeof(BoxCollider));
            float boarHealth = boar.GetHealth();

            Assert.True(Cast(world, "thor_earthshatter"));
            world.Run("wait 0.5");
            // No damage lands at 0.5 s. At 0.6 s the rock 4 m away drops from 500 to 380.
            Assert.Equal(500f, rock.GetHealth());
            world.Run("wait 0.1");
            int vfx = VfxObjects();
            Assert.Equal(380f, rock.GetHealth());
            // The rock 14 m away is out of range, and the rock with tool tier 5 is too hard.
            Assert.Equal(500f, farRock.GetHealth());
            Assert.Equal(500f, hardRock.GetHealth());
            // Both parts of the multi-part rock, at 5 m and 7 m, lose the same 120.
            Assert.All(parts, p => Assert.Equal(380f, bigRock.GetAreaHealth(p)));
            // Unity's overloaded == reports the destroyed stump as null. The boar keeps its
            // health.
            Assert.True(stump == null);
            Assert.Equal(boarHealth, boar.GetHealth());
            AssertVfxPlayedAndGone(world, vfx);
        }

        [Fact]
        public void ReforgeMendsTheEquippedGearThatWears()
        {
            var world = TestWorld.Fresh();
            var player = Devout(world);
            ItemDrop.ItemData Gear(ItemDrop.ItemData.ItemType type, bool wears, bool equip)
            {
                var item = new ItemDrop.ItemData { m_quality = 2, m_durability = 5f };
                item.m_shared.m_itemType = type;
                item.m_shared.m_useDurability = wears;
                item.m_shared.m_maxDurability = 200f;
                player.GetInventory().AddItem(item);
                if (equip) Assert.True(player.EquipItem(item));
                return item;
            }
            var worn = new[]
            {
                Gear(ItemDrop.ItemData.ItemType.OneHandedWeapon, true, true),
                Gear(ItemDrop.ItemData.ItemType.Shield, true, true),
                Gear(ItemDrop.ItemData.ItemType.Helmet, true, true),
                Gear(ItemDrop.ItemData.ItemType.Chest, true, true),
                Gear(ItemDrop.ItemData.ItemType.Legs, true, true),
                Gear(ItemDrop.ItemData.ItemType.Shoulder, true, true)
            };
            var unworn = Gear(ItemDrop.ItemData.ItemType.Chest, true, false);
            var noWear = Gear(ItemDrop.ItemData.ItemType.Utility, false, true);

            Assert.True(Cast(world, "thor_reforge"));
            world.Run("wait 0.6");
            // Nothing is mended at 0.6 s. By 0.7 s each equipped item that wears has gone from 5
            // to 250.
            Assert.All(worn, i => Assert.Equal(5f, i.m_durability));
            world.Run("wait 0.1");
            int vfx = VfxObjects();
            Assert.All(worn, i => Assert.Equal(250f, i.m_durability));
            // Gear in the bag and equipped gear without durability are left at 5.
            Assert.Equal(5f, unworn.m_durability);
            Assert.Equal(5f, noWear.m_durability);
            Assert.Contains("Equipped gear reforged.", Host.Output);
            AssertVfxPlayedAndGone(world, vfx);
        }

        [Fact]
        public void StormcallerTurnsTheWindAlongTheSteeredShip()
        {
            var world = TestWorld.Fresh();
            var player = Devout(world);
            var ship = Make<Ship>("Karve", player.transform.position);
            // A 90° yaw points the ship along +x, so the wind from -z is turned to +x.
            ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            player.SetControlledShip(ship);
            EnvMan.instance.SetWindDir(new Vector3(0f, 0f, -1f));
            Assert.Equal(new Vector3(0f, 0f, -1f), EnvMan.instance.GetWindDir());

            Assert.True(Cast(world, "thor_stormcaller"));
            int vfx = VfxObjects();
            world.Run("wait 1");
            Vector3 wind = EnvMan.instance.GetWindDir();
            Assert.Equal(1f, wind.x, 4);
            Assert.Equal(0f, wind.z, 4);
            Assert.All(Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "VikingHomage_StormcallerVortex"),
                l => Assert.Equal((0.5f, 0.9f, 1f), (l.startColor.r, l.startColor.g, l.startColor.b)));
            // Leaving the helm gives the old wind back at once.
            player.SetControlledShip(null);
            Assert.Equal(new Vector3(0f, 0f, -1f), EnvMan.instance.GetWindDir());
            player.SetControlledShip(ship);
            AssertVfxPlayedAndGone(world, vfx);

            // After 300 s the wind stays at its original direction even with the ship steered
            // again.
            world.Run("wait 300");
            Assert.Equal(new Vector3(0f, 0f, -1f), EnvMan.instance.GetWindDir());
        }

        [Fact]
        public void ForgefireTriplesTheSmeltersWithinTwentyMetres()
        {
            var world = TestWorld.Fresh();
            Devout(world);
            // One smelter is 5 m away and one is 25 m away, and each holds 10 ore.
            var near = Make<Smelter>("Smelter", world.Player.transform.position + new Vector3(5f, 0f, 0f));
            var far = Make<Smelter>("FarSmelter", world.Player.transform.position + new Vector3(25f, 0f, 0f));
            near.AddOre(10);
            far.AddOre(10);

            Assert.True(Cast(world, "thor_forgefire"));
            int vfx = VfxObjects();
            world.Run("wait 75");
            // In 75 s the smelter inside 20 m processes 7 ore, against 2 for the one outside the
            // radius.
            Assert.Equal(7, near.GetProcessedCount());
            Assert.Equal(2, far.GetProcessedCount());
            // The near smelter's sparks follow it, so it is destroyed to let the effects end.
            Object.Destroy(near.gameObject); // its sparks stop
            AssertVfxPlayedAndGone(world, vfx);
        }

        [Fact]
        public void CleanupDestroysTheSpellEffectsAtOnce()
        {
            var world = TestWorld.Fresh();
            Devout(world);
            Assert.True(Cast(world, "thor_stormcaller"));
            Assert.Contains(Object.FindObjectsOfType<LineRenderer>(), l => l.name.StartsWith("VikingHomage_"));
            // Destroying the plugin's GameObject removes the Stormcaller lines at once, without
            // waiting for their timers.
            Object.DestroyImmediate(world.Plugin.gameObject);
            Assert.DoesNotContain(Object.FindObjectsOfType<LineRenderer>(), l => l.name.StartsWith("VikingHomage_"));
            Assert.Empty(Host.Errors);
        }
    }
}
