/*
 * Builds and runs a circular offering wheel beside the inventory screen while the player stands at
 * an altar. The wheel has five deity sectors around a central bowl, plus a favor bar and a line
 * for rejection messages. Show opens the inventory if needed, hides the crafting and info panels
 * (remembering which ones it hid), builds the UI once and refreshes it. Per-frame calls to
 * UpdateProximity and UpdateVisuals close the wheel when the player walks away and drive its
 * animations and hold-to-repeat. Clicking a sector selects a deity; pressing the bowl takes one
 * item from the cursor stack through reflection on InventoryGui, checks it against that deity and
 * applies favor. All state is static, and BuildReadOnlyWheel reuses the same layers and
 * ComputeDeityVisuals to draw a separate display copy that reports sector clicks through a
 * callback.
 */
using BepInEx;
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Jotunn.Managers;
using HarmonyLib;
using VikingHomage.Core;
using VikingHomage.Patches;

namespace VikingHomage.UI
{
    public static class OfferingModalUI
    {
        /// <summary>
        /// Reflection handles to private InventoryGui members that describe the item held on the
        /// cursor. Each may be null if the member is not found, so every use goes through a
        /// null-conditional.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragAmountField = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        /// <summary>
        /// Invoked with (null, null, 1) to clear the cursor hold. The item stays wherever its
        /// inventory has it.
        /// </summary>
        private static readonly MethodInfo SetupDragItemMethod = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>
        /// Design-space sizes in pixels. The click ring radii 80 and 281.25 are in this 640 space,
        /// and the read-only wheel scales both them and the bowl from it.
        /// </summary>
        private const float WheelSize = 640f;
        private const float BowlSize = 175f;
        /// <summary>
        /// World-space distance from player to altar, checked by UpdateProximity.
        /// </summary>
        private const float MaxAltarDistance = 4.5f;
        /// <summary>
        /// Seconds the bowl glow takes to fade from bright back to its warm pulse after a
        /// successful offering.
        /// </summary>
        private const float FlareDuration = 1.1f;
        /// <summary>
        /// Moves the wheel down from the root's top edge. Shake offsets are added to this value,
        /// and Hide and UpdateVisuals put the wheel back to it.
        /// </summary>
        private const float WheelInventoryAnchorYOffset = -320f;

        /// <summary>
        /// Parallel to DeityOrder by index: DeityKeys[i] builds the sprite file names for
        /// DeityOrder[i]. The sector hit test hardcodes 5 sectors of 72 degrees, so both arrays
        /// must stay at five entries in wheel order.
        /// </summary>
        private static readonly string[] DeityKeys = { "odin", "thor", "tyr", "heimdall", "freya" };
        private static readonly DeityId[] DeityOrder =
        {
            DeityId.Odin,
            DeityId.Thor,
            DeityId.Tyr,
            DeityId.Heimdall,
            DeityId.Freya
        };

        private static GameObject _root;
        /// <summary>
        /// Per-deity image layers, indexed like DeityOrder and filled by EnsureBuilt.
        /// RefreshContents writes to them without null checks, relying on its _rejectionText guard,
        /// because that text is created only after every layer exists.
        /// </summary>
        private static readonly Image[] _sectorDim = new Image[DeityOrder.Length];
        private static readonly Image[] _sectorLit = new Image[DeityOrder.Length];
        private static readonly Image[] _sectorGlow = new Image[DeityOrder.Length];
        private static readonly Image[] _sectorPetrified = new Image[DeityOrder.Length];
        private static readonly Image[] _affinityGlow = new Image[DeityOrder.Length];
        private static readonly Image[] _selectGlow = new Image[DeityOrder.Length];
        private static RectTransform _wheelRt;
        /// <summary>
        /// Set far in the past so the shake window in UpdateVisuals (0 to 0.45 s after this time)
        /// is not active.
        /// </summary>
        private static float _shakeStartTime = -10f;
        private static Fireplace _activeAltar;
        /// <summary>
        /// Persists across Show and Hide, so the wheel reopens on the last selected deity.
        /// </summary>
        private static DeityId _selectedDeity = DeityId.Odin;
        /// <summary>
        /// True while the mouse is held on the bowl after a successful sacrifice. UpdateVisuals
        /// then sacrifices again each time _nextHoldSacrificeTime passes.
        /// </summary>
        private static bool _holdingBowl;
        private static float _nextHoldSacrificeTime;
        /// <summary>
        /// Record which inventory panels Show turned off, so RestoreHiddenInventoryPanels
        /// re-enables only those.
        /// </summary>
        private static bool _hidCraftingPanel;
        private static bool _hidInfoPanel;
        /// <summary>
        /// Shown under the favor bar on every refresh until Show, Hide or a successful offering
        /// clears it.
        /// </summary>
        private static string _rejectionMessage;
        private static Image _bowlEmbersGlow;
        private static float _flareEndTime;
        private static RectTransform _favorBarFill;
        private static Image _favorBarFillImg;
        private static Text _favorBarText;
        private static Text _rejectionText;

        /// <summary>
        /// False both before EnsureBuilt succeeds and after Hide, so the per-frame methods do
        /// nothing in either case.
        /// </summary>
        public static bool IsOpen => _root != null && _root.activeSelf;

        public static void Show(Fireplace altar)
        {
            if (InventoryGui.instance == null)
            {
                return;
            }

            // Opens the inventory with no container so its panels and cursor drag state exist for
            // the wheel to use.
            if (!InventoryGui.IsVisible())
            {
                InventoryGui.instance.Show(null);
            }

            // Panels are hidden only if currently active, and the flag is set only then. This
            // keeps a panel that was already hidden from being turned on again later.
            if (InventoryGui.instance.m_crafting != null &&
                InventoryGui.instance.m_crafting.gameObject.activeSelf)
            {
                InventoryGui.instance.m_crafting.gameObject.SetActive(false);
                _hidCraftingPanel = true;
            }

            if (InventoryGui.instance.m_info != null &&
                InventoryGui.instance.m_info.gameObject.activeSelf)
            {
                InventoryGui.instance.m_info.gameObject.SetActive(false);
                _hidInfoPanel = true;
            }

            _activeAltar = altar;
            EnsureBuilt();
            // EnsureBuilt leaves _root null when Jotunn's GUIManager or InventoryGui is missing;
            // the wheel then stays closed.
            if (_root == null)
            {
                return;
            }
            // Moves the root to the end of its siblings so it draws above the other inventory
            // panels that share its parent.
            _root.transform.SetAsLastSibling();
            _rejectionMessage = null;
            RefreshContents();
            _root.SetActive(true);
        }

        public static void RefreshIfOpen()
        {
            if (IsOpen)
            {
                RefreshContents();
            }
        }

        /// <summary>
        /// Puts the wheel back at rest in case it closed in the middle of a shake. Clearing
        /// _holdingBowl stops any pending repeat sacrifice.
        /// </summary>
        public static void Hide()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
            if (_wheelRt != null)
            {
                _wheelRt.anchoredPosition = new Vector2(0f, WheelInventoryAnchorYOffset);
            }
            _shakeStartTime = -10f;
            RestoreHiddenInventoryPanels();
            _activeAltar = null;
            _rejectionMessage = null;
            _holdingBowl = false;
        }

        /// <summary>
        /// Closes the wheel if the player is gone, the altar is destroyed or inactive, or the
        /// player is farther than MaxAltarDistance; for example, a distance of 5 units closes it.
        /// </summary>
        public static void UpdateProximity()
        {
            if (!IsOpen)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null || _activeAltar == null || !_activeAltar.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }

            var dist = Vector3.Distance(player.transform.position, _activeAltar.transform.position);
            if (dist > MaxAltarDistance)
            {
                Hide();
            }
        }

        /// <summary>
        /// Per-frame animation: affinity hints for the cursor item, the bowl ember pulse and flare,
        /// the wheel shake, and hold-to-repeat sacrifices.
        /// </summary>
        public static void UpdateVisuals()
        {
            if (!IsOpen)
            {
                return;
            }

            // Despite the name, this holds the prefab of the item being dragged on the cursor, and
            // only when the offering database whitelists it.
            string whitelistedHovered = null;
            if (InventoryGui.instance != null)
            {
                var dragItem = DragItemField?.GetValue(InventoryGui.instance) as ItemDrop.ItemData;
                if (dragItem != null && dragItem.m_dropPrefab != null)
                {
                    var prefab = Utils.GetPrefabName(dragItem.m_dropPrefab);
                    if (OfferingDatabase.IsWhitelisted(prefab))
                    {
                        whitelistedHovered = prefab;
                    }
                }
            }

            for (var i = 0; i < DeityOrder.Length; i++)
            {
                if (_affinityGlow[i] == null)
                {
                    continue;
                }

                // The alpha scales the deity multiplier above 1 into 0 to 0.75. For example, 1.3
                // gives (0.3 / 0.6) × 0.75 = 0.375, and 1.6 or more gives 0.75. A failed
                // evaluation or a multiplier of 1 or less leaves the hint hidden.
                var alpha = 0f;
                if (!string.IsNullOrEmpty(whitelistedHovered) &&
                    OfferingDatabase.TryEvaluateOffering(
                        whitelistedHovered, DeityOrder[i], out _, out var multPreview) &&
                    multPreview > 1f)
                {
                    alpha = Mathf.Clamp01((multPreview - 1f) / 0.6f) * 0.75f;
                }

                _affinityGlow[i].color = new Color(1f, 1f, 1f, alpha);
            }

            if (_bowlEmbersGlow == null)
            {
                return;
            }

            // Uses unscaled time so the animations keep running while game time is paused or
            // scaled.
            var now = Time.unscaledTime;
            // Two sines give a value in 0 to 1 (0.5 ± 0.3 ± 0.2). The ember alpha moves between a
            // base and a peak that are both raised while a whitelisted item is on the cursor.
            var pulse = 0.5f +
                0.3f * Mathf.Sin(now * 2.3f) +
                0.2f * Mathf.Sin(now * 5.7f + 1.1f);
            var baseAlpha = whitelistedHovered != null ? 0.45f : 0.22f;
            var peakAlpha = whitelistedHovered != null ? 0.75f : 0.48f;
            var pulseAlpha = Mathf.Lerp(baseAlpha, peakAlpha, Mathf.Clamp01(pulse));

            // The flare fraction runs from 1 down to 0 over FlareDuration. It is squared so the
            // bright color fades quickly; with 0.55 s left the fraction is 0.5 and the blend is
            // 0.25.
            if (now < _flareEndTime)
            {
                var flare = Mathf.Clamp01((_flareEndTime - now) / FlareDuration);
                var warm = new Color(1f, 0.72f, 0.25f, pulseAlpha);
                var bright = new Color(1f, 0.96f, 0.8f, 1f);
                _bowlEmbersGlow.color = Color.Lerp(warm, bright, flare * flare);
            }
            else
            {
                _bowlEmbersGlow.color = new Color(1f, 0.82f, 0.45f, pulseAlpha);
            }

            if (_wheelRt != null)
            {
                // Damped shake for 0.45 s after a rejection. The decay is exp(−10t), about 0.135
                // at 0.2 s, on amplitudes of 18 px horizontally and 4 px vertically. Outside the
                // window the wheel rests at its base offset.
                var elapsed = now - _shakeStartTime;
                if (elapsed >= 0f && elapsed < 0.45f)
                {
                    var decay = Mathf.Exp(-elapsed * 10f);
                    var offsetX = Mathf.Sin(elapsed * 55f) * 18f * decay;
                    var offsetY = Mathf.Sin(elapsed * 42f + 0.7f) * 4f * decay;
                    _wheelRt.anchoredPosition = new Vector2(
                        offsetX,
                        WheelInventoryAnchorYOffset + offsetY);
                }
                else
                {
                    _wheelRt.anchoredPosition = new Vector2(0f, WheelInventoryAnchorYOffset);
                }
            }

            if (_holdingBowl)
            {
                // Stops the hold as soon as the left button is up, even if the bowl missed its
                // pointer-up event.
                if (!Input.GetMouseButton(0))
                {
                    _holdingBowl = false;
                    return;
                }

                // After the first 0.2 s delay set in OnSlotPointerDown, repeats run every 0.09 s.
                // A failed attempt clears _holdingBowl itself.
                if (now >= _nextHoldSacrificeTime)
                {
                    _nextHoldSacrificeTime = now + 0.09f;
                    TrySacrificeOneFromCursor();
                }
            }
        }

        /// <summary>
        /// Restores hidden panels before tearing down, then drops references so a later Show builds
        /// a fresh wheel through EnsureBuilt.
        /// </summary>
        public static void Destroy()
        {
            RestoreHiddenInventoryPanels();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }

            _wheelRt = null;
            _bowlEmbersGlow = null;
            _favorBarFill = null;
            _favorBarFillImg = null;
            _favorBarText = null;
            _rejectionText = null;
            _rejectionMessage = null;
        }

        /// <summary>
        /// Re-enables only panels that Show turned off, clearing each flag as it does. If
        /// InventoryGui is gone the flags stay set.
        /// </summary>
        private static void RestoreHiddenInventoryPanels()
        {
            if (InventoryGui.instance == null)
            {
                return;
            }

            if (_hidCraftingPanel && InventoryGui.instance.m_crafting != null)
            {
                InventoryGui.instance.m_crafting.gameObject.SetActive(true);
                _hidCraftingPanel = false;
            }

            if (_hidInfoPanel && InventoryGui.instance.m_info != null)
            {
                InventoryGui.instance.m_info.gameObject.SetActive(true);
                _hidInfoPanel = false;
            }
        }

        /// <summary>
        /// Builds the UI only once; it returns at once if the root exists. It needs Jotunn's
        /// GUIManager for the text labels and InventoryGui for the parent transform.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (_root != null)
            {
                return;
            }
            if (GUIManager.Instance == null || InventoryGui.instance == null)
            {
                return;
            }

            // Shares a parent with the player inventory panel when there is one, so the wheel sits
            // in the same layout space. Otherwise it falls back to the InventoryGui root.
            var parent = InventoryGui.instance.m_player != null &&
                InventoryGui.instance.m_player.parent != null
                ? InventoryGui.instance.m_player.parent
                : InventoryGui.instance.transform;

            _root = new GameObject("VikingHomage_BlotWheelRoot", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            var rootRt = _root.GetComponent<RectTransform>();
            // Root is anchored at 68% of the parent's width and half its height. It is 640 × 706:
            // the extra 66 px below the wheel holds the favor bar and the rejection text.
            rootRt.anchorMin = new Vector2(0.68f, 0.5f);
            rootRt.anchorMax = new Vector2(0.68f, 0.5f);
            rootRt.sizeDelta = new Vector2(WheelSize, WheelSize + 66f);
            rootRt.anchoredPosition = Vector2.zero;
            _root.SetActive(false);

            // The wheel is anchored to the root's top center and moved down 320 px, so its 640 px
            // square fills the top of the root and leaves the bottom 66 px free.
            var wheel = new GameObject("BlotWheel", typeof(RectTransform), typeof(Image), typeof(WheelClickTarget));
            wheel.transform.SetParent(_root.transform, false);

            var wheelBg = wheel.GetComponent<Image>();
            // Transparent but raycast-enabled so the whole square receives presses for the sector
            // hit test. All the art layers turn raycasts off.
            wheelBg.color = Color.clear;
            wheelBg.raycastTarget = true;

            var wheelRt = wheel.GetComponent<RectTransform>();
            _wheelRt = wheelRt;
            wheelRt.anchorMin = new Vector2(0.5f, 1.0f);
            wheelRt.anchorMax = new Vector2(0.5f, 1.0f);
            wheelRt.sizeDelta = new Vector2(WheelSize, WheelSize);
            wheelRt.anchoredPosition = new Vector2(0f, WheelInventoryAnchorYOffset);

            // Children draw in creation order, so later layers sit on top: each deity's dim, lit,
            // glow and petrified art, then every affinity hint, then every selection glow, then
            // the frame, and last the bowl.
            for (var i = 0; i < DeityOrder.Length; i++)
            {
                var key = DeityKeys[i];
                _sectorDim[i] = CreateFullWheelLayer($"Sector_{key}_Dim", wheel.transform, $"sector_{key}_dim.png");
                _sectorLit[i] = CreateFullWheelLayer($"Sector_{key}_Lit", wheel.transform, $"sector_{key}_lit.png");
                _sectorGlow[i] = CreateFullWheelLayer($"Sector_{key}_Glow", wheel.transform, $"sector_{key}_glow.png");
                _sectorPetrified[i] = CreateFullWheelLayer($"Sector_{key}_Petrified", wheel.transform, $"sector_{key}_petrified.png");
            }

            for (var i = 0; i < DeityOrder.Length; i++)
            {
                _affinityGlow[i] = CreateFullWheelLayer(
                    $"Affinity_{DeityKeys[i]}", wheel.transform, $"affinity_{DeityKeys[i]}.png");
            }

            for (var i = 0; i < DeityOrder.Length; i++)
            {
                _selectGlow[i] = CreateFullWheelLayer($"Select_{DeityKeys[i]}", wheel.transform, $"select_{DeityKeys[i]}.png");
            }

            CreateFullWheelLayer("WheelFrame", wheel.transform, "wheel_frame.png");

            // The bowl keeps its Image raycast and is created after the wheel layers, so presses
            // over it go to its own handler rather than the wheel's.
            var bowl = new GameObject("CombustionBowl", typeof(RectTransform), typeof(Image), typeof(CombustionSlotDropTarget));
            bowl.transform.SetParent(wheel.transform, false);
            var bowlRt = bowl.GetComponent<RectTransform>();
            bowlRt.anchorMin = new Vector2(0.5f, 0.5f);
            bowlRt.anchorMax = new Vector2(0.5f, 0.5f);
            bowlRt.sizeDelta = new Vector2(BowlSize, BowlSize);
            bowlRt.anchoredPosition = Vector2.zero;

            var bowlImg = bowl.GetComponent<Image>();
            bowlImg.sprite = WheelSpriteAtlas.Load("combustion_bowl.png");
            bowlImg.preserveAspect = true;

            // Stretched over the bowl with raycasts off so it never blocks presses on the bowl.
            // UpdateVisuals sets its color every frame.
            var glow = new GameObject("BowlEmbersGlow", typeof(RectTransform), typeof(Image));
            glow.transform.SetParent(bowl.transform, false);
            var glowRt = glow.GetComponent<RectTransform>();
            glowRt.anchorMin = Vector2.zero;
            glowRt.anchorMax = Vector2.one;
            glowRt.offsetMin = Vector2.zero;
            glowRt.offsetMax = Vector2.zero;
            _bowlEmbersGlow = glow.GetComponent<Image>();
            _bowlEmbersGlow.sprite = WheelSpriteAtlas.Load("bowl_embers_glow.png");
            _bowlEmbersGlow.preserveAspect = true;
            _bowlEmbersGlow.raycastTarget = false;

            // A 380 × 24 bar centered 38 px above the root's bottom edge, with a dark fill and a
            // bronze outline.
            var barRoot = new GameObject("FavorProgressBar", typeof(RectTransform), typeof(Image), typeof(Outline));
            barRoot.transform.SetParent(_root.transform, false);
            var barRt = barRoot.GetComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0.5f, 0f);
            barRt.anchorMax = new Vector2(0.5f, 0f);
            barRt.sizeDelta = new Vector2(380f, 24f);
            barRt.anchoredPosition = new Vector2(0f, 38f);

            var barImg = barRoot.GetComponent<Image>();
            barImg.color = new Color(0.08f, 0.06f, 0.05f, 0.9f);
            var outline = barRoot.GetComponent<Outline>();
            outline.effectColor = new Color(0.55f, 0.42f, 0.24f, 0.85f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            // The fill is anchored to the bar's left edge. RefreshContents sets anchorMax.x to the
            // favor fraction, so the width tracks favor, with a 2 px inset on every side.
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(barRoot.transform, false);
            _favorBarFill = fill.GetComponent<RectTransform>();
            _favorBarFill.anchorMin = Vector2.zero;
            _favorBarFill.anchorMax = new Vector2(0f, 1f);
            _favorBarFill.offsetMin = new Vector2(2f, 2f);
            _favorBarFill.offsetMax = new Vector2(-2f, -2f);
            _favorBarFillImg = fill.GetComponent<Image>();
            _favorBarFillImg.raycastTarget = false;

            // Label over the bar. RefreshContents writes it as deity, favor, cap and state.
            _favorBarText = GUIManager.Instance.CreateText(
                    string.Empty,
                    barRoot.transform,
                    Vector2.zero,
                    Vector2.one,
                    Vector2.zero,
                    GUIManager.Instance.AveriaSerif,
                    14,
                    Color.white,
                    true,
                    Color.black,
                    376f,
                    22f,
                    false)
                .GetComponent<Text>();
            _favorBarText.alignment = TextAnchor.MiddleCenter;
            _favorBarText.raycastTarget = false;

            // Created last in EnsureBuilt; RefreshContents checks it as the sign that the build
            // finished. It sits 12 px above the root's bottom edge, under the favor bar.
            _rejectionText = GUIManager.Instance.CreateText(
                    string.Empty,
                    _root.transform,
                    new Vector2(0.5f, 0f),
                    new Vector2(0.5f, 0f),
                    new Vector2(0f, 12f),
                    GUIManager.Instance.AveriaSerif,
                    14,
                    new Color(0.95f, 0.55f, 0.45f, 1f),
                    true,
                    Color.black,
                    360f,
                    22f,
                    false)
                .GetComponent<Text>();
            _rejectionText.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Adds an image stretched over the whole parent, keeping the sprite's aspect ratio and
        /// with raycasts off, and returns it so the caller can set its color.
        /// </summary>
        private static Image CreateFullWheelLayer(string name, Transform parent, string spriteFile)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            var rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var img = obj.GetComponent<Image>();
            img.sprite = WheelSpriteAtlas.Load(spriteFile);
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Forwards presses on the wheel background to the sector hit test, passing its own
        /// RectTransform.
        /// </summary>
        private sealed class WheelClickTarget : MonoBehaviour, IPointerDownHandler
        {
            public void OnPointerDown(PointerEventData eventData)
            {
                if (transform is RectTransform wheelRt)
                {
                    OnWheelPointerDown(eventData, wheelRt);
                }
            }
        }

        /// <summary>
        /// Turns a left press inside the ring into a deity selection. Presses in the center hole or
        /// beyond the outer radius are ignored.
        /// </summary>
        private static void OnWheelPointerDown(PointerEventData eventData, RectTransform wheelRt)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    wheelRt,
                    eventData.position,
                    eventData.pressEventCamera,
                    out var localPoint))
            {
                return;
            }

            // Local coordinates are measured from the wheel's center pivot. Only the ring between
            // 80 and 281.25 px in the 640 px design space selects a deity.
            var dist = localPoint.magnitude;
            var innerRadius = 80f;
            var outerRadius = 281.25f;
            if (dist < innerRadius || dist > outerRadius)
            {
                return;
            }

            // Passing x, y to Atan2 measures the angle clockwise from straight up. Adding 36 puts
            // sector 0 at −36° to 36°, centered on top. A point to the right gives 90 → 126 →
            // sector 1 (Thor), and a point straight down gives 216 → sector 3 (Heimdall).
            var angle = (Mathf.Atan2(localPoint.x, localPoint.y) * Mathf.Rad2Deg + 360f) % 360f;
            angle = (angle + 36f) % 360f;
            var sector = Mathf.FloorToInt(angle / 72f) % 5;
            _selectedDeity = DeityOrder[sector];
            RefreshContents();
        }

        /// <summary>
        /// Bowl press handler: a press starts a sacrifice, and releasing or leaving the bowl ends
        /// hold-to-repeat.
        /// </summary>
        private sealed class CombustionSlotDropTarget : MonoBehaviour,
            IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            public void OnPointerDown(PointerEventData eventData)
            {
                OnSlotPointerDown(eventData);
            }

            public void OnPointerUp(PointerEventData eventData)
            {
                _holdingBowl = false;
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                _holdingBowl = false;
            }
        }

        /// <summary>
        /// Sacrifices once at once. Hold-to-repeat starts only if that worked, with a 0.2 s delay
        /// before the first repeat.
        /// </summary>
        private static void OnSlotPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || InventoryGui.instance == null)
            {
                return;
            }

            if (TrySacrificeOneFromCursor())
            {
                _holdingBowl = true;
                _nextHoldSacrificeTime = Time.unscaledTime + 0.20f;
            }
        }

        /// <summary>
        /// Tries to offer one unit of the cursor stack to the selected deity. It returns true only
        /// when an item was removed and favor applied, and it clears _holdingBowl on every failure
        /// so a held press stops.
        /// </summary>
        private static bool TrySacrificeOneFromCursor()
        {
            if (InventoryGui.instance == null)
            {
                return false;
            }

            var dragItem = DragItemField?.GetValue(InventoryGui.instance) as ItemDrop.ItemData;
            var dragInventory = DragInventoryField?.GetValue(InventoryGui.instance) as Inventory;
            int dragAmount;
            // Treated as 0 when the field is missing or does not hold an int, which counts as
            // nothing on the cursor.
            if (DragAmountField != null &&
                DragAmountField.GetValue(InventoryGui.instance) is int amount)
            {
                dragAmount = amount;
            }
            else
            {
                dragAmount = 0;
            }

            if (dragItem == null || dragInventory == null || dragAmount <= 0)
            {
                _holdingBowl = false;
                return false;
            }

            var player = Player.m_localPlayer;
            // An item without a drop prefab is evaluated under an empty prefab name.
            var prefab = dragItem.m_dropPrefab != null
                ? Utils.GetPrefabName(dragItem.m_dropPrefab)
                : string.Empty;
            // Name used in messages; it falls back to the prefab name when no localization is
            // loaded.
            var localizedName = Localization.instance != null
                ? Localization.instance.Localize(dragItem.m_shared.m_name)
                : prefab;

            // On a failed evaluation the cursor hold is cleared but no item is removed. A
            // deity-specific rejection is also recorded as a discovery; either way the wheel
            // shakes, a hit sound plays and the message is shown.
            if (!OfferingDatabase.TryEvaluateOffering(prefab, _selectedDeity,
                    out var baseValue, out var multiplier))
            {
                SetupDragItemMethod?.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                _holdingBowl = false;

                if (player != null && OfferingDatabase.IsRejectedByDeity(prefab, _selectedDeity))
                {
                    FavorEngine.RecordDiscovery(player, _selectedDeity, prefab);
                    _rejectionMessage = $"{_selectedDeity} rejects {localizedName}!";
                }
                else
                {
                    _rejectionMessage = $"{localizedName} is not accepted by the gods.";
                }

                _shakeStartTime = Time.unscaledTime;
                VikingLib.UI.Hub.VikingHubTheme.PlaySfx("sfx_unarmed_hit");
                RefreshContents();
                return false;
            }

            // Clears the cursor quietly when there is no player or the dragged stack is no longer
            // in its inventory.
            if (player == null || !dragInventory.ContainsItem(dragItem))
            {
                SetupDragItemMethod?.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                _holdingBowl = false;
                return false;
            }

            // The 0.01 tolerance treats favor just under the cap as full: with a cap of 100,
            // 99.995 is refused. The item stays on the cursor.
            var cap = FavorEngine.GetFavorCap(player);
            if (FavorEngine.GetFavor(player, _selectedDeity) >= cap - 0.01f)
            {
                _rejectionMessage = $"{_selectedDeity} favor is already at maximum ({cap:F0}).";
                _holdingBowl = false;
                _shakeStartTime = Time.unscaledTime;
                VikingLib.UI.Hub.VikingHubTheme.PlaySfx("sfx_unarmed_hit");
                RefreshContents();
                return false;
            }

            if (!dragInventory.RemoveItem(dragItem, 1))
            {
                _holdingBowl = false;
                return false;
            }

            // Reduces the cursor amount by one and clamps it to the real stack. Dragging 5 from a
            // stack of 10 leaves 4 on the cursor out of 9; dragging the last unit clears the
            // cursor.
            var remaining = dragAmount - 1;
            if (remaining > 0 && dragInventory.ContainsItem(dragItem) && dragItem.m_stack > 0)
            {
                DragAmountField?.SetValue(
                    InventoryGui.instance,
                    Mathf.Min(remaining, dragItem.m_stack));
            }
            else
            {
                SetupDragItemMethod?.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
                _holdingBowl = false;
            }

            // The deity multiplier from the database is multiplied by the altar's own multiplier.
            // The returned preview gives the new favor and the change applied.
            _rejectionMessage = null;
            FavorEngine.RecordDiscovery(player, _selectedDeity, prefab);
            var altarMultiplier = AltarInteractionPatch.GetAltarMultiplier(_activeAltar);
            var preview = FavorEngine.ApplyOffering(
                player, _selectedDeity, baseValue, multiplier * altarMultiplier);
            // Stops repeating once favor reaches the cap, so the next repeat does not shake the
            // wheel with a cap rejection.
            if (preview.NewFavor >= cap - 0.01f)
            {
                _holdingBowl = false;
            }

            // The effect appears 0.4 units above the altar, or at the player when there is no
            // altar. It is spawned only if the scene and prefab exist, and removed after 5 s
            // unless the prefab has its own TimedDestruction.
            var burstPos = _activeAltar != null
                ? _activeAltar.transform.position + Vector3.up * 0.4f
                : player.transform.position;
            if (burstPos != Vector3.zero && ZNetScene.instance != null)
            {
                var vfxPrefab = ZNetScene.instance.GetPrefab("vfx_Offering");
                if (vfxPrefab != null)
                {
                    var vfx = UnityEngine.Object.Instantiate(vfxPrefab, burstPos, Quaternion.identity);
                    if (vfx.GetComponent<TimedDestruction>() == null)
                    {
                        UnityEngine.Object.Destroy(vfx, 5f);
                    }
                }
            }

            // Starts the bowl flare that UpdateVisuals fades over FlareDuration.
            _flareEndTime = Time.unscaledTime + FlareDuration;
            VikingLib.UI.Hub.VikingHubTheme.PlaySfx("sfx_FireAddFuel");

            // The reaction tier uses only the deity multiplier, not the altar bonus: 1.5 or more,
            // above 1, 0.99 to 1, and below 0.99.
            var reaction = multiplier >= 1.5f
                ? $"{_selectedDeity} is greatly pleased by {localizedName}!"
                : multiplier > 1f
                    ? $"{_selectedDeity} favors {localizedName}."
                    : multiplier >= 0.99f
                        ? $"{_selectedDeity} accepts {localizedName}."
                        : $"{_selectedDeity} cares little for {localizedName}...";

            // Altar bonuses above 1.01 are noted as a percentage; for example, 1.25 shows as +25%.
            var altarNote = altarMultiplier > 1.01f
                ? $" [{AltarInteractionPatch.GetAltarLabel(_activeAltar)} " +
                  $"+{Mathf.RoundToInt((altarMultiplier - 1f) * 100f)}%]"
                : string.Empty;
            player.Message(
                MessageHud.MessageType.TopLeft,
                $"{reaction} (+{preview.Delta:F1} Favor){altarNote}");

            // Refreshes the hub's active tab if the hub is open so favor shown there matches.
            if (VikingLib.UI.Hub.VikingHubRegistry.IsOpen)
            {
                VikingLib.UI.Hub.VikingHubRegistry.RefreshActiveTab();
            }

            RefreshContents();
            return true;
        }

        /// <summary>
        /// Redraws every sector, the favor bar and the rejection line from FavorEngine's current
        /// values. It can be called at any time after the build.
        /// </summary>
        private static void RefreshContents()
        {
            if (_root == null || _rejectionText == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            var cap = FavorEngine.GetFavorCap(player);
            var threshold = FavorEngine.GetDisfavorThreshold(player);

            for (var i = 0; i < DeityOrder.Length; i++)
            {
                var deity = DeityOrder[i];
                var awakened = FavorEngine.IsAwakened(player, deity);
                var favor = FavorEngine.GetFavor(player, deity);

                ComputeDeityVisuals(awakened, favor, cap, threshold,
                    out var litAlpha, out var petrifiedAlpha, out var glowColor);

                // In this wheel the dim base is always fully shown and the sector glow layer is
                // always transparent. Only the lit, petrified and selection layers change with
                // state.
                _sectorDim[i].color = Color.white;
                _sectorGlow[i].color = new Color(1f, 1f, 1f, 0f);
                _sectorPetrified[i].color = new Color(1f, 1f, 1f, petrifiedAlpha);
                _sectorLit[i].color = new Color(1f, 1f, 1f, litAlpha);
                // Only the selected deity's selection ring shows, colored by its state.
                _selectGlow[i].color = deity == _selectedDeity ? glowColor : Color.clear;
            }

            if (_favorBarFill != null && _favorBarFillImg != null && _favorBarText != null)
            {
                var favor = FavorEngine.GetFavor(player, _selectedDeity);
                var awakened = FavorEngine.IsAwakened(player, _selectedDeity);
                var disfavored = awakened && FavorEngine.IsDisfavored(player, _selectedDeity);
                // Fill fraction is favor over cap, clamped; for example, 45 of 100 fills 45%. A
                // cap of 0 or less gives an empty bar.
                var frac = cap > 0 ? Mathf.Clamp01(favor / cap) : 0f;

                ComputeDeityVisuals(awakened, favor, cap, threshold,
                    out _, out _, out var fillColor);
                _favorBarFill.anchorMax = new Vector2(frac, 1f);
                _favorBarFillImg.color = fillColor;
                // "Dormant" takes priority, and "Disfavored" is checked only for awakened deities.
                var label = !awakened ? " (Dormant)" : disfavored ? " (Disfavored)" : string.Empty;
                _favorBarText.text = $"{_selectedDeity}: {favor:F1} / {cap:F0}{label}";
            }

            _rejectionText.text = _rejectionMessage ?? string.Empty;
        }

        /// <summary>
        /// Maps a deity's state to layer alphas and a glow color, shared by the live wheel, the
        /// favor bar fill and the read-only wheel. Dormant deities show neither lit nor petrified
        /// art, and their glow sits 35% of the way from red to gold.
        /// </summary>
        internal static void ComputeDeityVisuals(
            bool awakened,
            float favor,
            float cap,
            float threshold,
            out float litAlpha,
            out float petrifiedAlpha,
            out Color glowColor)
        {
            var disfavorColor = new Color(0.85f, 0.16f, 0.14f, 0.9f);
            var goldenColor = new Color(1f, 0.94f, 0.7f, 0.92f);
            var blueColor = new Color(0.35f, 0.78f, 1f, 0.95f);

            if (!awakened)
            {
                litAlpha = 0f;
                petrifiedAlpha = 0f;
                glowColor = Color.Lerp(disfavorColor, goldenColor, 0.35f);
                return;
            }

            // Fully petrified at or below the threshold. Above it the stone fades over the next 10
            // favor with a power of 2.5: with threshold 0 and favor 5, the recovery is 0.5 and the
            // alpha is 0.5^2.5 ≈ 0.177.
            if (favor <= threshold)
            {
                petrifiedAlpha = 1f;
            }
            else
            {
                var recoveryFraction = Mathf.Clamp01((favor - threshold) / 10f);
                petrifiedAlpha = Mathf.Pow(1f - recoveryFraction, 2.5f);
            }

            // t is favor's position between threshold and cap. When the cap does not exceed the
            // threshold, t stays 0.
            var range = cap > threshold ? cap - threshold : 0f;
            var t = range > 0f ? Mathf.Clamp01((favor - threshold) / range) : 0f;

            // Lit brightness runs from 0.4 to 1 with t and is dimmed by any remaining stone. With
            // threshold 0, cap 100 and favor 5, that gives 0.43 × 0.823 ≈ 0.35; exactly at the
            // threshold it is 0.
            litAlpha = favor < threshold
                ? 0f
                : Mathf.Lerp(0.4f, 1f, t) * (1f - petrifiedAlpha);

            // Below the threshold the glow is pure red. Otherwise it moves from red to gold as the
            // stone fades, then toward blue once t passes 0.15: t = 0.575 is half blue, and t = 1
            // is fully blue.
            if (favor < threshold)
            {
                glowColor = disfavorColor;
            }
            else
            {
                var baseGlow = Color.Lerp(disfavorColor, goldenColor, 1f - petrifiedAlpha);
                glowColor = Color.Lerp(baseGlow, blueColor, Mathf.Clamp01((t - 0.15f) / 0.85f));
            }
        }

        /// <summary>
        /// Builds a separate wheel inside the given container, sized to wheelSize. It uses none of
        /// the static modal state and has no affinity or sector-glow layers. Its colors are
        /// computed once here, so the caller must rebuild it to show changed favor.
        /// </summary>
        public static void BuildReadOnlyWheel(
            RectTransform container,
            float wheelSize,
            DeityId selectedDeity,
            Action<DeityId> onSelectDeity)
        {
            var wheel = new GameObject("BlotWheelReadOnly",
                typeof(RectTransform), typeof(Image), typeof(ReadOnlyWheelClickTarget));
            wheel.transform.SetParent(container, false);

            var wheelBg = wheel.GetComponent<Image>();
            wheelBg.color = Color.clear;
            wheelBg.raycastTarget = true;

            var wheelRt = wheel.GetComponent<RectTransform>();
            wheelRt.anchorMin = new Vector2(0.5f, 0.5f);
            wheelRt.anchorMax = new Vector2(0.5f, 0.5f);
            wheelRt.sizeDelta = new Vector2(wheelSize, wheelSize);
            wheelRt.anchoredPosition = Vector2.zero;

            var clickTarget = wheel.GetComponent<ReadOnlyWheelClickTarget>();
            // The click target needs the size to scale the hit ring, and reports the chosen deity
            // through the callback.
            clickTarget.WheelSize = wheelSize;
            clickTarget.OnSelect = onSelectDeity;

            var player = Player.m_localPlayer;
            var cap = FavorEngine.GetFavorCap(player);
            var threshold = FavorEngine.GetDisfavorThreshold(player);

            for (var i = 0; i < DeityOrder.Length; i++)
            {
                var key = DeityKeys[i];
                var deity = DeityOrder[i];
                var awakened = FavorEngine.IsAwakened(player, deity);
                var favor = FavorEngine.GetFavor(player, deity);

                ComputeDeityVisuals(awakened, favor, cap, threshold,
                    out var litAlpha, out var petrifiedAlpha, out var glowColor);

                CreateFullWheelLayer($"RO_Dim_{key}", wheel.transform,
                    $"sector_{key}_dim.png").color = Color.white;

                CreateFullWheelLayer($"RO_Lit_{key}", wheel.transform,
                    $"sector_{key}_lit.png").color = new Color(1f, 1f, 1f, litAlpha);

                CreateFullWheelLayer($"RO_Pet_{key}", wheel.transform,
                    $"sector_{key}_petrified.png").color = new Color(1f, 1f, 1f, petrifiedAlpha);

                CreateFullWheelLayer($"RO_Sel_{key}", wheel.transform,
                        $"select_{key}.png").color =
                    deity == selectedDeity ? glowColor : Color.clear;
            }

            CreateFullWheelLayer("RO_WheelFrame", wheel.transform, "wheel_frame.png");

            // Scales the bowl with the wheel; for example, a 320 px wheel gets an 87.5 px bowl.
            var roBowlSize = wheelSize * (BowlSize / WheelSize);
            var bowl = new GameObject("RO_CombustionBowl",
                typeof(RectTransform), typeof(Image));
            bowl.transform.SetParent(wheel.transform, false);
            var bowlRt = bowl.GetComponent<RectTransform>();
            bowlRt.anchorMin = new Vector2(0.5f, 0.5f);
            bowlRt.anchorMax = new Vector2(0.5f, 0.5f);
            bowlRt.sizeDelta = new Vector2(roBowlSize, roBowlSize);
            bowlRt.anchoredPosition = Vector2.zero;

            var bowlImg = bowl.GetComponent<Image>();
            bowlImg.sprite = WheelSpriteAtlas.Load("combustion_bowl.png");
            bowlImg.preserveAspect = true;
            // Raycasts are off, so presses over the bowl reach the wheel. They are then ignored by
            // the inner-radius check.
            bowlImg.raycastTarget = false;
        }

        /// <summary>
        /// Hit test matching OnWheelPointerDown, with radii scaled to this wheel's size. Its
        /// WheelSize field hides the outer constant, so the constant is named through the class.
        /// </summary>
        private sealed class ReadOnlyWheelClickTarget : MonoBehaviour, IPointerDownHandler
        {
            public float WheelSize;
            public Action<DeityId> OnSelect;

            public void OnPointerDown(PointerEventData eventData)
            {
                if (eventData.button != PointerEventData.InputButton.Left ||
                    !(transform is RectTransform wheelRt))
                {
                    return;
                }

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        wheelRt,
                        eventData.position,
                        eventData.pressEventCamera,
                        out var localPoint))
                {
                    return;
                }

                var dist = localPoint.magnitude;
                // For a 320 px wheel the ring spans 40 to 140.625 px from the center.
                var innerRadius = WheelSize * (80f / OfferingModalUI.WheelSize);
                var outerRadius = WheelSize * (281.25f / OfferingModalUI.WheelSize);
                if (dist < innerRadius || dist > outerRadius)
                {
                    return;
                }

                // Same angle mapping as the live wheel: clockwise from the top, shifted 36° so
                // sector 0 is centered on top. With no callback set the click does nothing.
                var angle = (Mathf.Atan2(localPoint.x, localPoint.y) * Mathf.Rad2Deg + 360f) % 360f;
                angle = (angle + 36f) % 360f;
                var sector = Mathf.FloorToInt(angle / 72f) % 5;
                OnSelect?.Invoke(DeityOrder[sector]);
            }
        }
    }
}
