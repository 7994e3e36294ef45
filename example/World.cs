// The start's world: what the game has built before plug-ins load, the plug-in loaded as BepInEx loads it,
// and the player's hands (one line of input, one frame).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using VikingHomage.UI;
using VikingLib.UI.Hub;

namespace VikingHomage.Example
{
    /// <summary>
    /// Builds a scene by hand and then drives it with text commands; Build must run before Step or
    /// Look, because the Player, Campfire and Plugin properties stay null until it sets them.
    /// </summary>
    public sealed class World
    {
        // Prefab, name token, English name, item type: the default offerings, one item off the whitelist and the
        // boss trophies.
        private static readonly (string Prefab, string Token, string Name, ItemDrop.ItemData.ItemType Type)[] Items =
        {
            ("TrophyDeer", "$item_trophy_deer", "Deer trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("Feathers", "$item_feathers", "Feathers", ItemDrop.ItemData.ItemType.Material),
            ("Flint", "$item_flint", "Flint", ItemDrop.ItemData.ItemType.Material),
            ("Stone", "$item_stone", "Stone", ItemDrop.ItemData.ItemType.Material),
            ("Carrot", "$item_carrot", "Carrot", ItemDrop.ItemData.ItemType.Consumable),
            ("Honey", "$item_honey", "Honey", ItemDrop.ItemData.ItemType.Consumable),
            ("Wood", "$item_wood", "Wood", ItemDrop.ItemData.ItemType.Material),
            ("TrophyEikthyr", "$item_trophy_eikthyr", "Eikthyr trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("TrophyTheElder", "$item_trophy_elder", "The Elder trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("TrophyBonemass", "$item_trophy_bonemass", "Bonemass trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("TrophyDragonQueen", "$item_trophy_dragonqueen", "Moder trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("TrophyGoblinKing", "$item_trophy_goblinking", "Yagluth trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("TrophySeekerQueen", "$item_trophy_seekerqueen", "The Queen trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("TrophyFader", "$item_trophy_fader", "Fader trophy", ItemDrop.ItemData.ItemType.Trophy),
            ("TrophyFrozenKing", "$item_trophy_frozenking", "Kall trophy", ItemDrop.ItemData.ItemType.Trophy)
        };

        public Player Player { get; private set; }
        public Fireplace Campfire { get; private set; }
        public Plugin Plugin { get; private set; }

        /// <summary>
        /// Item prefabs with their localized names come first, then the game singletons, the player
        /// and the campfire, and the Plugin component last, so all of them already exist when the
        /// plug-in's Awake runs.
        /// </summary>
        public static World Build()
        {
            var world = new World();
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            foreach (var (prefab, token, name, type) in Items)
            {
                var go = new GameObject(prefab);
                var drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = token;
                drop.m_itemData.m_shared.m_itemType = type;
                // Trophies stack to 20; every other item, such as Wood or Honey, stacks to 50.
                drop.m_itemData.m_shared.m_maxStackSize = type == ItemDrop.ItemData.ItemType.Trophy ? 20 : 50;
                // The drop prefab points back at its own GameObject, which is named like the
                // prefab; the drag command finds inventory items by m_dropPrefab's name, so "drag
                // Wood" matches through this link.
                drop.m_itemData.m_dropPrefab = go;
                db.m_items.Add(go);
                // Registers the English name for the token, which is what Look prints for
                // inventory items through Localize.
                Localization.instance.AddWord(token, name);
            }

            new GameObject("ZNet").AddComponent<ZNet>().SetServer(true);
            new GameObject("EnvMan").AddComponent<EnvMan>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("Console").AddComponent<Console>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("Tutorial").AddComponent<Tutorial>();

            world.Player = new GameObject("Player", typeof(ZNetView)).AddComponent<Player>();
            world.Player.transform.position = new Vector3(10f, 0f, 10f);
            world.Campfire = new GameObject("Campfire", typeof(ZNetView)).AddComponent<Fireplace>();
            world.Campfire.transform.position = new Vector3(12f, 0f, 10f);

            // BepInEx makes a GameObject and adds the plug-in component; Awake runs at once.
            world.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Entering the world, the game's ObjectDB copies the one loaded before the plug-ins.
            db.CopyOtherDB(db);
            return world;
        }

        /// <summary>Runs one line of input and one frame.</summary>
        public void Step(string line)
        {
            // Splits on spaces and drops empty entries, so "  give  Wood 3 " gives [give, Wood,
            // 3], and a blank line gives no words and only runs a frame.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                Host.RunFrame();
                return;
            }

            // Every command except wait ends in the single frame at the bottom; commands that read
            // words[1] or words[2] need those words, while Number fills in missing numbers.
            switch (words[0])
            {
                case "key":
                    // Parsed case-insensitively, so "key g" presses G; the press is only queued
                    // and becomes visible to Input in the frame that follows.
                    Host.PressKey(Enum.Parse<KeyCode>(words[1], true));
                    break;
                case "hover":
                    Player.SetHoverObject(GameObject.Find(words[1]));
                    break;
                case "move":
                    Player.transform.position += new Vector3(Number(words, 1, 0f), 0f, Number(words, 2, 0f));
                    break;
                case "give":
                    // The count defaults to 1 and is truncated, so "give Wood 2.9" asks for 2.
                    Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(words[1]), (int)Number(words, 2, 1f));
                    break;
                case "drag":
                    // Takes the first stack whose drop prefab is named like the word; if none
                    // matches, nothing is picked up. The count defaults to 1.
                    var item = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == words[1]);
                    if (item != null) InventoryGui.instance.PickUp(item, Player.GetInventory(), (int)Number(words, 2, 1f));
                    break;
                case "click":
                    Click(words);
                    break;
                case "select":
                    Hud.instance.m_radialMenu.Select((int)Number(words, 1, 0f));
                    break;
                case "hub":
                    VikingHubRegistry.Open(HomageHubTab.TabId);
                    break;
                case "config":
                    // Matches only the entry key, ignoring section and case, so "config
                    // basefavorcap 40" finds BaseFavorCap; First throws when no key matches.
                    ConfigEntryBase entry = Plugin.Config.Entries.First(e => string.Equals(e.Definition.Key, words[1], StringComparison.OrdinalIgnoreCase));
                    // The text goes through the converter for the current value's type with the
                    // invariant culture: "40.5" becomes a float, "H" a KeyCode, "true" a bool.
                    entry.BoxedValue = TypeDescriptor.GetConverter(entry.BoxedValue.GetType()).ConvertFromInvariantString(words[2]);
                    Host.Print($"{entry.Definition} = {entry.BoxedValue}");
                    break;
                case "wait":
                    // Runs frames of at most 10 seconds, so "wait 25" runs 10, 10 and 5; no number
                    // or 0 runs none, and the return skips the usual frame too.
                    for (float left = Number(words, 1, 0f); left > 0f; left -= 10f)
                        Host.RunFrame(Mathf.Min(10f, left));
                    return;
                case "look":
                    Look();
                    break;
                default:
                    if (!Console.instance.TryRunCommand(line))
                        Host.Print($"Unknown command: {words[0]}");
                    break;
            }

            Host.RunFrame();
        }

        private void Click(string[] words)
        {
            // With the hub open, the rest of the line is first tried as a hub label, so "click
            // Save settings" passes "Save settings"; the object lookup runs only when that click
            // is not taken.
            if (VikingHubRegistry.IsOpen && VikingHubRegistry.Click(string.Join(" ", words, 1, words.Length - 1))) return;
            // A rendered hub element wins over a scene object of the same name; Find sees only
            // active objects.
            GameObject target = (VikingHubRegistry.IsOpen ? VikingHubRegistry.FindRendered(words[1]) : null) ?? GameObject.Find(words[1]);
            if (target == null)
            {
                Host.Print($"Nothing called {words[1]}.");
                return;
            }

            // Down, one frame, then up, so Update code sees the left button held in between; the
            // local press point defaults to (0, 0).
            Host.PointerDown(target, new Vector2(Number(words, 2, 0f), Number(words, 3, 0f)));
            Host.RunFrame();
            Host.PointerUp(target);
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses on any locale; an index past the end gives
        /// the fallback, but a word that is not a number throws.
        /// </summary>
        private static float Number(string[] words, int index, float fallback) =>
            words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;

        /// <summary>Prints what is on screen.</summary>
        public void Look()
        {
            Host.Print($"Player at {Player.transform.position}, health {Player.GetHealth():F0}/{Player.GetMaxHealth():F0}" +
                       (Player.InEmote() ? $", emote {Player.GetEmote()}" : string.Empty));
            if (GameCamera.InFreeFly())
                Host.Print($"Camera flying at {GameCamera.instance.transform.position}");
            var effects = Player.GetSEMan().GetStatusEffects();
            // Effects with a positive m_ttl show their remaining seconds; the others show only
            // their name.
            Host.Print("Status effects: " + (effects.Count == 0 ? "none" : string.Join(", ", effects.Select(se =>
                se.m_ttl > 0f ? $"{se.m_name} ({se.GetRemaningTime():F0}s)" : se.m_name))));
            Host.Print("Inventory: " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i =>
                $"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}")));

            GameObject hover = Player.GetHoverObject();
            if (hover != null)
            {
                // Fireplace hover text is preferred, then Tameable, then the bare object name;
                // newlines become " | " so each print stays on one line.
                string text = hover.GetComponent<Fireplace>()?.GetHoverText() ?? hover.GetComponent<Tameable>()?.GetHoverText() ?? hover.name;
                Host.Print("Hover: " + text.Replace("\n", " | "));
            }

            RadialBase radial = Hud.instance.m_radialMenu;
            if (radial.Active)
            {
                Host.Print($"Radial {radial.CurrentConfig.LocalizedName}: " + string.Join(" | ", radial.Elements.Select((e, i) => $"{i} {e.Name} \"{e.SubTitle}\"")));
                // The overlay and the wheel below are found by fixed names, and Find ignores
                // inactive objects, so a hidden one reports as none.
                GameObject overlay = GameObject.Find("VikingHomage_Tier1ArtOverlay");
                Host.Print("Overlay: " + (overlay != null ? "active" : "none"));
            }

            GameObject wheel = GameObject.Find("VikingHomage_BlotWheelRoot");
            if (wheel != null)
            {
                IEnumerable<string> texts = wheel.GetComponentsInChildren<Text>(false).Select(t => t.text).Where(t => t.Length > 0);
                Host.Print("Offering wheel: " + string.Join(" | ", texts));
            }

            if (VikingHubRegistry.IsOpen)
            {
                foreach (string line in VikingHubRegistry.Describe())
                    Host.Print(line);
            }
        }
    }
}
