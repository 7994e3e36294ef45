/*
 * Replaces what the game's stock radial menu shows with a two-level Homage wheel: five deity
 * sectors, each of which opens a wheel of that deity's known spells. On each call,
 * HandleHotkeyUpdate first syncs the sprite overlay with the radial state. On a fresh hotkey press
 * it then does one of three things: it opens the offering modal for a hovered altar, closes an
 * open Homage wheel, or opens the stock radial. When it opens the radial it raises
 * _pendingHomageOpen so that the Open prefix swaps in HomageDeitiesRadialConfig. That config
 * builds the deity elements, hides their stock icons and ensures a composite overlay.
 * UpdateTier1ArtOverlay then colours the overlay from favor state while the stock info graphics
 * stay hidden. Cleanup restores those graphics and discards the overlay.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Spells;
using VikingHomage.UI;
using VikingLib.UI.Hub;

namespace VikingHomage.Patches
{
    [HarmonyPatch]
    public static class RadialSpellPatch
    {
        // Set only around our own Open() call, so the Open prefix swaps in the
        // Homage config exactly once per request; all other opens pass through untouched.
        private static bool _pendingHomageOpen;

        /// <summary>
        /// Root of all composite sector stacks. It is created lazily on the first Homage open,
        /// reused afterwards, and discarded only by Cleanup.
        /// </summary>
        private static GameObject _tier1ArtOverlay;

        [HarmonyPatch(typeof(RadialBase), "SetElementsPerLayer")]
        [HarmonyPrefix]
        private static bool SetElementsPerLayer_Prefix(RadialBase __instance, int count, bool __runOriginal)
        {
            // If an earlier prefix already cancelled the original, or the mod is off, this prefix
            // leaves the call alone.
            if (!__runOriginal || !ModConfig.Enabled.Value) return true;
            // When the Homage deity wheel is being laid out with exactly five elements, layer
            // capacity is forced to five, segment info is recomputed and the start offset is
            // zeroed. The original is then skipped, so all deities share one layer in fixed slots
            // beginning at slot 0.
            if (__instance.CurrentConfig is HomageDeitiesRadialConfig && count == DeityOrder.Length)
            {
                MaxElementsProp?.SetValue(__instance, DeityOrder.Length);
                UpdateSegmentInfoMethod?.Invoke(__instance, null);
                __instance.StartOffset = 0;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(RadialBase), "Open")]
        [HarmonyPrefix]
        private static void Open_Prefix(ref IRadialConfig config, ref IRadialConfig backConfig)
        {
            // The swap happens only while the flag is raised and the incoming config's type is not
            // named OpenRadialConfig. Clearing backConfig leaves the deity wheel with nothing to
            // step back to.
            if (_pendingHomageOpen && config != null && config.GetType().Name != "OpenRadialConfig")
            {
                _pendingHomageOpen = false; // one request -> one opening of ours
                config = HomageDeitiesRadialConfig.Instance;
                backConfig = null;
            }
        }

        public static void HandleHotkeyUpdate()
        {
            // This runs before every early return, so the overlay and the hidden stock info follow
            // the radial state even when the mod is disabled or no key is pressed.
            UpdateTier1ArtOverlay();

            if (ModConfig.Enabled == null || !ModConfig.Enabled.Value)
            {
                return;
            }

            var keyConfig = ModConfig.SpellRadialHotkey;
            if (keyConfig == null)
            {
                return;
            }

            // Ignore the hotkey while the Ravens Eye camera or free-fly camera is active.
            if (SpellCaster.IsRavenEyeActive || GameCamera.InFreeFly()) return;

            KeyCode keyCode = keyConfig.Value;

            // GetKeyDown is true only on the frame the key goes down, so holding the key does not
            // toggle the wheel repeatedly.
            if (keyCode == KeyCode.None || !Input.GetKeyDown(keyCode)) return;

            Player player = Player.m_localPlayer;
            if (player == null
                || player.IsDead()
                || player.InCutscene()
                || player.IsTeleporting()
                || player.InPlaceMode()) return;

            // The hotkey works once Eikthyr is defeated or any spell is unlocked; the debug
            // setting bypasses both conditions.
            if (!FavorEngine.HasDefeatedBoss(player, "defeated_eikthyr") && !SpellCatalog.HasAnyUnlocked(player) && !ModConfig.EnableDebugHubButtons.Value) return;

            if (Chat.instance != null && Chat.instance.HasFocus()) return;

            if (Console.IsVisible()
                || TextInput.IsVisible()
                || Menu.IsVisible()
                || Minimap.IsOpen()
                || InventoryGui.IsVisible()
                || VikingHubRegistry.IsOpen
                || OfferingModalUI.IsOpen
                || StoreGui.IsVisible())
            {
                return;
            }

            RadialBase radial = Hud.instance != null ? Hud.instance.m_radialMenu : null;
            if (radial == null) return;

            // ALTAR RITUAL INJECTION INTERCEPT
            // Intercept the hotkey on valid altars (campfire, bonfire, hearth) to immediately
            // trigger the unified Offer UI instead of opening the deity radial menu.
            if (!radial.Active)
            {
                Fireplace hoveredAltar = AltarInteractionPatch.GetHoveredAltar(player);
                if (hoveredAltar != null)
                {
                    OfferingModalUI.Show(hoveredAltar);
                    return;
                }
            }

            // Toggle: close our own radial if it is open, otherwise open it
            // through the vanilla radial with the Homage config swapped in.
            if (radial.Active)
            {
                // Only Homage content at either level, deities or spells, is closed; any other
                // radial content stays open and the key does nothing.
                if (radial.CurrentConfig is HomageDeitiesRadialConfig || radial.CurrentConfig is DeitySpellsRadialConfig)
                {
                    radial.QueuedClose();
                }
            }
            else if (!Hud.IsPieceSelectionVisible())
            {
                if (Hud.instance != null && Hud.instance.m_config != null)
                {
                    // CanOpen is forced true before opening. The Hud's own config is passed only
                    // as a carrier, because the prefix replaces it.
                    radial.CanOpen = true;
                    _pendingHomageOpen = true;
                    radial.Open(Hud.instance.m_config, null);
                    // The flag is lowered again even if the prefix never consumed it, for example
                    // when the config type was OpenRadialConfig, so a later unrelated open is not
                    // hijacked.
                    _pendingHomageOpen = false;
                }
            }
        }

        // =========================================================================
        // TIER-1 DEITY WHEEL ART OVERLAY (direct WheelArt/ sprite composites)
        // =========================================================================
        // The stock radial keeps its real sectors, interaction, QueuedClose and
        // the favor subtitle, but the stock deity icons and backgrounds are hidden:
        // a composite stack per deity renders the dim/lit/petrified sectors plus
        // a glow driven by the deity's favor state.
        // =========================================================================

        private static readonly DeityId[] DeityOrder =
        {
            DeityId.Odin, DeityId.Thor, DeityId.Tyr, DeityId.Heimdall, DeityId.Freya
        };

        /// <summary>
        /// Runs parallel to DeityOrder: the key at index i names the sector_{key}_*.png art for
        /// DeityOrder[i]. Both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] DeityKeys =
        {
            "odin", "thor", "tyr", "heimdall", "freya"
        };

        /// <summary>
        /// These reflection handles may be null when the member is not found, which is why every
        /// use goes through ?. or a null check and then silently does nothing.
        /// </summary>
        private static readonly PropertyInfo MaxElementsProp =
            AccessTools.Property(typeof(RadialBase), "MaxElementsPerLayer");
        private static readonly PropertyInfo SubTitleProp =
            AccessTools.Property(typeof(RadialMenuElement), "SubTitle");
        private static readonly MethodInfo UpdateSegmentInfoMethod =
            AccessTools.Method(typeof(RadialBase), "UpdateSegmentInfo");
        private static readonly FieldInfo ElementContainerField =
            AccessTools.Field(typeof(RadialBase), "m_elementContainer");
        private static readonly FieldInfo ElementInfoField =
            AccessTools.Field(typeof(RadialBase), "m_elementInfo");

        /// <summary>
        /// Holds the graphics that SetElementInfoVisible disabled. Only these are re-enabled later,
        /// so graphics that were already disabled beforehand stay off.
        /// </summary>
        private static readonly List<Graphic> _hiddenInfoGraphics = new List<Graphic>();

        // Per-slot composite stacks (dim base -> lit -> petrified tint -> glow)
        private static readonly Image[] _tier1SectorDim = new Image[DeityOrder.Length];
        private static readonly Image[] _tier1SectorLit = new Image[DeityOrder.Length];
        private static readonly Image[] _tier1SectorPetrified = new Image[DeityOrder.Length];
        private static readonly Image[] _tier1SectorGlow = new Image[DeityOrder.Length];
        /// <summary>
        /// Holds the elements from the latest deity-wheel build; the overlay reads their Selected
        /// and Alpha values each update.
        /// </summary>
        private static readonly GroupElement[] _tier1Elements = new GroupElement[DeityOrder.Length];
        /// <summary>
        /// These are the start times of the insufficient-favor shake, one per slot, so the array
        /// needs five entries to match DeityOrder. A value of -10 lies far outside the 0.38 s shake
        /// window, so no slot shakes until a locked deity is clicked.
        /// </summary>
        private static readonly float[] _tier1ShakeStart = { -10f, -10f, -10f, -10f, -10f };

        private sealed class HomageDeitiesRadialConfig : IRadialConfig
        {
            /// <summary>
            /// This single shared instance is what the Open prefix substitutes for the requested
            /// config.
            /// </summary>
            public static readonly HomageDeitiesRadialConfig Instance = new HomageDeitiesRadialConfig();
            public string LocalizedName => "Homage";
            public Sprite Sprite => WheelSpriteAtlas.Load("hub_homage.png");

            public void InitRadialConfig(RadialBase radial)
            {
                Player player = Player.m_localPlayer;
                // Cap and minimum favor are read once per build, so subtitles and locks reflect
                // state at open time, while the overlay recomputes its visuals on every update.
                float cap = FavorEngine.GetFavorCap(player);
                float minFavor = FavorEngine.GetMinFavorToCast();

                List<RadialMenuElement> elements = new List<RadialMenuElement>(DeityOrder.Length);
                for (int i = 0; i < DeityOrder.Length; i++)
                {
                    // A per-iteration copy of the index is captured by the Interact lambda below,
                    // so each element shakes its own slot.
                    int deityIdx = i;
                    DeityId deity = DeityOrder[i];

                    GroupElement element = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
                    // Each deity element opens a DeitySpellsRadialConfig for its deity, with this
                    // config passed as the one to return to.
                    element.Init(new DeitySpellsRadialConfig(deity), this, radial);

                    // Final composite art replaces these inside the overlay path.
                    if (element.Icon != null)
                        element.Icon.enabled = false;
                    if (element.Background != null)
                        element.Background.enabled = false;

                    bool awakened = FavorEngine.IsAwakened(player, deity);
                    float favor = FavorEngine.GetFavor(player, deity);
                    // Awakened deities show favor over cap rounded to whole numbers. For example,
                    // favor 42.6 with a cap of 100 shows "43 / 100".
                    string subtitle = awakened ? $"{favor:F0} / {cap:F0}" : "Dormant";
                    SubTitleProp?.SetValue(element, subtitle);

                    // A deity that is dormant or below the minimum favor is locked. Clicking it
                    // keeps the wheel open, starts that slot's shake, plays a hit sound and shows
                    // a message. For example, favor 3.4 against a minimum of 5 reads "(3.4/5)".
                    if (!awakened || favor < minFavor)
                    {
                        element.CloseOnInteract = () => false;
                        element.Interact = () =>
                        {
                            _tier1ShakeStart[deityIdx] = Time.unscaledTime;
                            VikingHubTheme.PlaySfx("sfx_unarmed_hit");
                            Player.m_localPlayer?.Message(
                                MessageHud.MessageType.Center,
                                $"Need at least {minFavor:F0} {DeityDefinition.Get(deity).DisplayName} favor to invoke their blessings ({favor:F1}/{minFavor:F0}).");
                            return true;
                        };
                    }

                    // The element is stored by slot so UpdateTier1ArtOverlay can read its
                    // selection state and fade alpha.
                    _tier1Elements[i] = element;
                    elements.Add(element);
                }

                radial.ConstructRadial(elements);
                // The overlay is ensured after the stock elements are constructed, so it can be
                // positioned relative to the element container.
                EnsureTier1ArtOverlay(radial);
            }
        }

        private static void EnsureTier1ArtOverlay(RadialBase radial)
        {
            Transform container = ElementContainerField?.GetValue(radial) as Transform;
            // The overlay becomes a sibling of the element container when that container has a
            // parent; otherwise it hangs directly under the radial.
            Transform parent = container != null && container.parent != null ? container.parent : radial.transform;

            // The first call builds the overlay and its twenty images, four per deity. Later calls
            // only reparent it if the radial hierarchy has changed.
            if (_tier1ArtOverlay == null)
            {
                _tier1ArtOverlay = new GameObject("VikingHomage_Tier1ArtOverlay", typeof(RectTransform));
                _tier1ArtOverlay.transform.SetParent(parent, false);
                RectTransform overlayRect = _tier1ArtOverlay.GetComponent<RectTransform>();
                overlayRect.anchorMin = new Vector2(0.5f, 0.5f);
                overlayRect.anchorMax = new Vector2(0.5f, 0.5f);
                overlayRect.pivot = new Vector2(0.5f, 0.5f);

                for (int i = 0; i < DeityOrder.Length; i++)
                {
                    string key = DeityKeys[i];
                    // Dim must come first (bottom of the stack)
                    _tier1SectorDim[i] = CreateOverlaySector($"Tier1_{key}_Dim", _tier1ArtOverlay.transform, $"sector_{key}_dim.png");
                    // Later siblings draw on top in Unity UI, so creation order stacks lit over
                    // dim, petrified over lit, and glow on top.
                    _tier1SectorLit[i] = CreateOverlaySector($"Tier1_{key}_Lit", _tier1ArtOverlay.transform, $"sector_{key}_lit.png");
                    _tier1SectorPetrified[i] = CreateOverlaySector($"Tier1_{key}_Petrified", _tier1ArtOverlay.transform, $"sector_{key}_petrified.png");
                    _tier1SectorGlow[i] = CreateOverlaySector($"Tier1_{key}_Glow", _tier1ArtOverlay.transform, $"sector_{key}_glow.png");
                }
            }
            else if (_tier1ArtOverlay.transform.parent != parent)
            {
                _tier1ArtOverlay.transform.SetParent(parent, false);
            }

            // Match stock container position and scale
            RectTransform overlayRectTransform = _tier1ArtOverlay.GetComponent<RectTransform>();
            RectTransform containerRect = container as RectTransform;
            if (containerRect != null)
            {
                overlayRectTransform.anchoredPosition = containerRect.anchoredPosition;
                overlayRectTransform.localScale = containerRect.localScale;
            }
            else
            {
                overlayRectTransform.anchoredPosition = Vector2.zero;
                overlayRectTransform.localScale = Vector3.one;
            }

            // The side length scales with the stock element distance; for example, a distance of
            // 160 gives 504. Without radial data it falls back to 520.
            float overlaySize = RadialData.SO != null ? RadialData.SO.ElementsDistance * 3.15f : 520f;
            overlayRectTransform.sizeDelta = new Vector2(overlaySize, overlaySize);

            // Place directly after the element container.
            if (container != null && container.parent == parent)
                _tier1ArtOverlay.transform.SetSiblingIndex(container.GetSiblingIndex() + 1);
            else
                _tier1ArtOverlay.transform.SetAsLastSibling();

            _tier1ArtOverlay.SetActive(true);
        }

        private static Image CreateOverlaySector(string name, Transform parent, string spriteFile)
        {
            // Each layer stretches over the whole overlay with zero offsets, so all four layers of
            // a deity cover the same rectangle.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;

            Image img = go.GetComponent<Image>();
            img.sprite = WheelSpriteAtlas.Load(spriteFile);
            img.preserveAspect = true;
            // With raycasts off, pointer input passes through the art to the stock sectors
            // underneath, which still handle selection and clicks.
            img.raycastTarget = false;
            img.color = Color.clear; // driven per frame from deity state
            return img;
        }

        private static void UpdateTier1ArtOverlay()
        {
            RadialBase radial = Hud.instance != null ? Hud.instance.m_radialMenu : null;
            // Only the deity level counts as open. At the spell level the overlay is hidden and
            // the stock info graphics are restored.
            bool tier1Open = radial != null && radial.Active && radial.CurrentConfig is HomageDeitiesRadialConfig;
            // This is called before the overlay null check, so stock info is hidden even on the
            // first frame, before any overlay exists.
            SetElementInfoVisible(radial, !tier1Open);

            if (_tier1ArtOverlay == null) return;

            if (!tier1Open)
            {
                if (_tier1ArtOverlay.activeSelf) _tier1ArtOverlay.SetActive(false);
                return;
            }

            if (!_tier1ArtOverlay.activeSelf)
                _tier1ArtOverlay.SetActive(true);

            Player player = Player.m_localPlayer;
            float cap = FavorEngine.GetFavorCap(player);
            float disfavorThreshold = FavorEngine.GetDisfavorThreshold(player);

            for (int i = 0; i < DeityOrder.Length; i++)
            {
                DeityId deity = DeityOrder[i];
                bool awakened = FavorEngine.IsAwakened(player, deity);
                float favor = FavorEngine.GetFavor(player, deity);
                OfferingModalUI.ComputeDeityVisuals(awakened, favor, cap, disfavorThreshold, out float litAlpha, out float petrifiedAlpha, out Color glow);

                bool selected = _tier1Elements[i] != null && _tier1Elements[i].Selected;
                float elementAlpha = _tier1Elements[i] != null ? _tier1Elements[i].Alpha : 1f;

                // Selection readability: full on the selected sector, present (not invisible)
                // on the rest.
                float factor = (selected ? 1f : 0.78f);
                Vector3 scale = Vector3.one * (selected ? 1.04f : 1.0f);

                // Insufficient-favor shake (moves the whole composite stack)
                float sec = Time.unscaledTime - _tier1ShakeStart[i];
                Vector2 shake = Vector2.zero;
                // The shake decays exponentially and is cut off at 0.38 s. At 0.1 s the decay is
                // e^-1.2 ≈ 0.30, giving x = sin(5.5) × 12 × 0.30 ≈ -2.55. The same offset is
                // applied to all four layers so the stack moves as one.
                if (sec >= 0f && sec < 0.38f)
                {
                    float decay = Mathf.Exp(-sec * 12f);
                    shake = new Vector2(Mathf.Sin(sec * 55f) * 12f * decay, Mathf.Sin(sec * 42f + 0.7f) * 3f * decay);
                }

                Image dim = _tier1SectorDim[i];
                if (dim != null)
                {
                    // The dim base uses only the element's fade alpha, so every deity always shows
                    // at least its dim art.
                    dim.color = new Color(factor, factor, factor, elementAlpha);
                    dim.rectTransform.localScale = scale;
                    dim.rectTransform.anchoredPosition = shake;
                }

                Image lit = _tier1SectorLit[i];
                if (lit != null)
                {
                    lit.color = new Color(factor, factor, factor, litAlpha * elementAlpha);
                    lit.rectTransform.localScale = scale;
                    lit.rectTransform.anchoredPosition = shake;
                }

                Image petrified = _tier1SectorPetrified[i];
                if (petrified != null)
                {
                    petrified.color = new Color(factor, factor, factor, petrifiedAlpha * elementAlpha);
                    petrified.rectTransform.localScale = scale;
                    petrified.rectTransform.anchoredPosition = shake;
                }

                Image glowImage = _tier1SectorGlow[i];
                if (glowImage != null)
                {
                    // Glow is full on the selected sector and 22% elsewhere, scaled by the glow
                    // colour's own alpha and the element fade.
                    float glowAlpha = (selected ? 1.0f : 0.22f) * glow.a * elementAlpha;
                    glowImage.color = new Color(glow.r, glow.g, glow.b, glowAlpha);
                    glowImage.rectTransform.localScale = scale;
                    glowImage.rectTransform.anchoredPosition = shake;
                }
            }
        }

        private static void SetElementInfoVisible(RadialBase radial, bool visible)
        {
            if (visible)
            {
                for (int i = 0; i < _hiddenInfoGraphics.Count; i++)
                {
                    if (_hiddenInfoGraphics[i] != null)
                        _hiddenInfoGraphics[i].enabled = true;
                }
                _hiddenInfoGraphics.Clear();
                return;
            }

            // Once anything is hidden, later calls return early, so the per-frame hide does not
            // rescan the hierarchy until the graphics are shown again.
            if (_hiddenInfoGraphics.Count > 0)
                return;

            if (radial == null) return;
            if (!(ElementInfoField?.GetValue(radial) is MonoBehaviour elementInfo))
                return;

            Transform elementContainer = ElementContainerField?.GetValue(radial) as Transform;
            // The scan includes inactive children but skips graphics inside the overlay or the
            // element container, so only the stock info display is hidden.
            foreach (Graphic graphic in elementInfo.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == null || !graphic.enabled) continue;
                if (_tier1ArtOverlay != null && graphic.transform.IsChildOf(_tier1ArtOverlay.transform)) continue;
                if (elementContainer != null && graphic.transform.IsChildOf(elementContainer)) continue;
                graphic.enabled = false;
                _hiddenInfoGraphics.Add(graphic);
            }
        }

        /// <summary>
        /// Restores the hidden graphics first, then destroys the overlay and clears every slot
        /// reference, so the next Homage open rebuilds everything. Shake timers are left untouched.
        /// </summary>
        public static void Cleanup()
        {
            SetElementInfoVisible(null, true);
            if (_tier1ArtOverlay != null)
            {
                UnityEngine.Object.Destroy(_tier1ArtOverlay);
                _tier1ArtOverlay = null;
            }
            for (int i = 0; i < DeityOrder.Length; i++)
            {
                _tier1SectorDim[i] = null;
                _tier1SectorLit[i] = null;
                _tier1SectorPetrified[i] = null;
                _tier1SectorGlow[i] = null;
                _tier1Elements[i] = null;
            }
        }

        /// <summary>
        /// The second wheel level lists the local player's known spells for one deity. With none
        /// known it shows a hint and still constructs an empty wheel.
        /// </summary>
        private sealed class DeitySpellsRadialConfig : IRadialConfig
        {
            private readonly DeityId _deity;
            public DeitySpellsRadialConfig(DeityId deity) => _deity = deity;
            public string LocalizedName => DeityDefinition.Get(_deity).DisplayName;
            public Sprite Sprite => WheelSpriteAtlas.Load("hub_homage.png");

            public void InitRadialConfig(RadialBase radial)
            {
                List<RadialMenuElement> elements = new List<RadialMenuElement>();
                var knownSpells = SpellCatalog.GetKnownByDeity(Player.m_localPlayer, _deity);
                if (knownSpells.Count == 0)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Awaken " + DeityDefinition.Get(_deity).DisplayName + " at a campfire to learn their blessings.");
                }

                float favor = FavorEngine.GetFavor(Player.m_localPlayer, _deity);

                for (int i = 0; i < knownSpells.Count; i++)
                {
                    SpellDefinition spell = knownSpells[i];
                    GroupElement element = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
                    // Spell elements get no back config of their own.
                    element.Init(new SpellLeafConfig(spell), null, radial);
                    // The subtitle pairs each spell's cost with the deity's favor as read when
                    // this wheel opened.
                    SubTitleProp?.SetValue(element, $"{spell.FavorCost:F0} / {favor:F0}");
                    // Choosing a spell always closes the wheel, and the cast attempt's result is
                    // returned from Interact.
                    element.CloseOnInteract = () => true;
                    element.Interact = () => SpellCaster.TryCast(Player.m_localPlayer, spell);
                    elements.Add(element);
                }

                radial.ConstructRadial(elements);
            }
        }

        /// <summary>
        /// Supplies only a spell's name and icon, falling back to the Homage icon when no spell
        /// icon loads. Its init stays empty because DeitySpellsRadialConfig sets each leaf's
        /// Interact directly.
        /// </summary>
        private sealed class SpellLeafConfig : IRadialConfig
        {
            private readonly SpellDefinition _spell;
            public SpellLeafConfig(SpellDefinition spell) => _spell = spell;
            public string LocalizedName => _spell.DisplayName;
            public Sprite Sprite => WheelSpriteAtlas.LoadSpellIcon(_spell.Id) ?? WheelSpriteAtlas.Load("hub_homage.png");

            public void InitRadialConfig(RadialBase radial)
            {
            }
        }
    }
}
