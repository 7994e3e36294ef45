/*
 * Drives the visual and audio feedback for spell casts. One-shot calls spawn scene prefabs,
 * particle bursts, expanding line rings, jagged or straight bolts and spiral ribbons. Per-call
 * toggles keep auras, trails, material tints and camera post-processing in step with a spell the
 * caller reports as active. Timed pieces go into three lists and only advance when Update runs;
 * Update also drives the color-pulse, vignette and steel-flash fades. Each change to renderer
 * materials or post-processing is undone from snapshots taken before it. Cleanup undoes all of
 * them and destroys the lazily built shared texture and materials.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using VikingLib.UI.Hub;

namespace VikingHomage.Spells
{
    /// <summary>
    /// Lightweight VFX/SFX helpers for Viking Homage runes: cast-time bursts, per-frame rings, bolts, vortex
    /// ribbons, screen overlays, and equipped-weapon auras.
    /// </summary>
    public static class SpellVfxManager
    {
        /// <summary>
        /// Soft round white sprite built once by EnsureSharedMaterials and used as the main texture
        /// of both particle materials. Cleanup destroys and nulls it, and the next effect rebuilds
        /// it.
        /// </summary>
        private static Texture2D _softParticleTex;
        /// <summary>
        /// Particle material with source-alpha/one blending, so overlapping particles brighten; the
        /// alpha material below keeps the shader's own blend settings.
        /// </summary>
        private static Material _additiveParticleMat;
        private static Material _alphaParticleMat;
        private static Material _lineMat;
        /// <summary>
        /// Timed effects in flight. Update walks each list backwards so entries can be removed
        /// mid-loop, and drops an entry once its Duration passes or its GameObject has been
        /// destroyed elsewhere.
        /// </summary>
        private static readonly List<ActiveRing> _activeRings = new List<ActiveRing>();
        private static readonly List<ActiveBolt> _activeBolts = new List<ActiveBolt>();
        private static readonly List<ActiveVortexRibbon> _activeVortex = new List<ActiveVortexRibbon>();
        /// <summary>
        /// Color-grading pulse state. While active, each frame rebuilds the grading from the
        /// _sightOrig* snapshots, so the originals must be captured before the first change and
        /// written back at the end.
        /// </summary>
        private static bool _sightPulseActive;
        private static float _sightPulseElapsed;
        private static float _sightPulseDuration = 1.8f;
        private static float _sightPulseStrength = 1f;
        /// <summary>
        /// Component whose profile was altered, kept so the restore writes to that same profile.
        /// </summary>
        private static PostProcessingBehaviour _sightPostProc;
        private static bool _sightOrigEnabled;
        private static ColorGradingModel.Settings _sightOrigSettings;
        private static bool _sightOrigChromaticEnabled;
        private static ChromaticAberrationModel.Settings _sightOrigChromaticSettings;

        /// <summary>
        /// Shroud state: a looping mist attached to the player, the player's renderers swapped to
        /// tinted clones with shadows off, and a vignette that blends in and out.
        /// </summary>
        private static GameObject _shroudMistGo;
        /// <summary>
        /// Maps each recolored renderer to its materials and shadow mode from before the shroud. A
        /// renderer already present is never cloned again, which keeps the stored originals from
        /// being clones.
        /// </summary>
        private static readonly Dictionary<Renderer, (Material[] mats, ShadowCastingMode cast)> _shroudOriginals =
            new Dictionary<Renderer, (Material[], ShadowCastingMode)>();
        /// <summary>
        /// Every material the shroud created, kept so each can be destroyed when the shroud ends.
        /// </summary>
        private static readonly List<Material> _shroudClones = new List<Material>();
        private static bool _shroudVignetteActive;
        private static float _shroudVignetteBlend;
        private static PostProcessingBehaviour _shroudPostProc;
        private static bool _shroudOrigVignetteEnabled;
        private static VignetteModel.Settings _shroudOrigVignetteSettings;

        /// <summary>
        /// Steel flash state: renderers of the player's visual mapped to their materials before the
        /// flash, plus one entry per clone holding the values the fade returns to.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> _steelOriginals = new Dictionary<Renderer, Material[]>();
        private static readonly List<SteelMatEntry> _steelClones = new List<SteelMatEntry>();
        private static bool _steelFlashActive;
        private static float _steelFlashElapsed;
        /// <summary>
        /// Seconds from cast to full restore; the steel look holds for the first 65% and fades over
        /// the rest.
        /// </summary>
        private const float SteelFlashDuration = 2.4f;

        /// <summary>
        /// Trail behind the player while feather step is active; _featherTrail is the component on
        /// _featherTrailGo, and both are cleared together.
        /// </summary>
        private static GameObject _featherTrailGo;
        private static TrailRenderer _featherTrail;
        /// <summary>
        /// Countdown to the next water ripple ring.
        /// </summary>
        private static float _waterRippleTimer;

        /// <summary>
        /// Looping aura objects parented to the held weapon or to the player; null while not shown.
        /// </summary>
        private static GameObject _flamebladeGo;
        private static GameObject _sanctuaryGo;

        /// <summary>
        /// Throttles for effects requested from per-frame code: each counts down by Time.deltaTime
        /// and lets one burst through when it reaches zero.
        /// </summary>
        private static float _wingsFeatherTimer;
        private static float _forgefireSparkTimer;
        private static float _harvestSparkTimer;

        /// <summary>
        /// Reflected handles to VisEquipment's private instances of the held right and left items.
        /// If a field is not found the handle is null, and the ?. on each GetValue turns that into
        /// no item.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RightItemInstanceField =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly System.Reflection.FieldInfo LeftItemInstanceField =
            AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");

        /// <summary>
        /// Bow currently tinted and its renderers' materials from before tinting; a different bow
        /// object triggers a restore before the new one is cloned.
        /// </summary>
        private static GameObject _bifrostBowGo;
        private static readonly Dictionary<Renderer, Material[]> _bifrostBowOriginals = new Dictionary<Renderer, Material[]>();
        private static readonly List<BifrostBowMatEntry> _bifrostBowClones = new List<BifrostBowMatEntry>();

        /// <summary>
        /// Advances every timed effect by this frame's delta. A zero or negative delta, as while
        /// time is stopped, skips the whole step, so no effect advances and no fade divides by an
        /// empty frame.
        /// </summary>
        public static void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            UpdateRings(dt);
            UpdateBolts(dt);
            UpdateVortex(dt);
            UpdateSightPulse(dt);
            UpdateShroudVignette(dt);
            UpdateSteelFlash(dt);
        }

        /// <summary>
        /// Undoes every change this class made and destroys everything it created. Shroud visuals
        /// are restored before steel materials. When a steel flash holds shroud clones as its
        /// originals, the shroud restore hands the true materials to the steel record, and the
        /// steel restore then puts those on the renderer.
        /// </summary>
        public static void Cleanup()
        {
            RestoreSightPulse();
            RestoreShroudVignetteImmediate();
            RestoreShroudPlayerVisuals();
            DestroyShroudMist();
            RestoreSteelMaterials();
            RestoreBifrostBowMaterials();
            DestroyFeatherTrail();
            if (_flamebladeGo != null) { UnityEngine.Object.Destroy(_flamebladeGo); _flamebladeGo = null; }
            if (_sanctuaryGo != null) { UnityEngine.Object.Destroy(_sanctuaryGo); _sanctuaryGo = null; }
            // Timed effects not yet finished are destroyed now rather than left to Update.
            for (int i = 0; i < _activeRings.Count; i++)
            {
                if (_activeRings[i].Go != null) UnityEngine.Object.Destroy(_activeRings[i].Go);
            }
            _activeRings.Clear();
            for (int i = 0; i < _activeBolts.Count; i++)
            {
                if (_activeBolts[i].Go != null) UnityEngine.Object.Destroy(_activeBolts[i].Go);
            }
            _activeBolts.Clear();
            for (int i = 0; i < _activeVortex.Count; i++)
            {
                if (_activeVortex[i].Go != null) UnityEngine.Object.Destroy(_activeVortex[i].Go);
            }
            _activeVortex.Clear();
            // Shared assets go last, after the objects that use them; the next effect that calls
            // EnsureSharedMaterials rebuilds them.
            if (_additiveParticleMat != null) { UnityEngine.Object.Destroy(_additiveParticleMat); _additiveParticleMat = null; }
            if (_alphaParticleMat != null) { UnityEngine.Object.Destroy(_alphaParticleMat); _alphaParticleMat = null; }
            if (_lineMat != null) { UnityEngine.Object.Destroy(_lineMat); _lineMat = null; }
            if (_softParticleTex != null) { UnityEngine.Object.Destroy(_softParticleTex); _softParticleTex = null; }
        }

        /// <summary>
        /// Plays a cast sound at the player, then a 1.8 s color pulse at 0.9 strength.
        /// </summary>
        public static void PlaySightCast(Player player)
        {
            if (player != null) PlaySfxSafe(player.transform.position, "sfx_dverger_heal_start", "sfx_lootspawn");
            PlayBifrostColorPulse(player, 1.8f, 0.9f);
        }

        /// <summary>
        /// Starts or restarts a color-grading and chromatic-aberration pulse on the main camera,
        /// animated by UpdateSightPulse. Originals are captured only when no pulse is running, so
        /// recasting mid-pulse keeps the untouched values rather than snapshotting tinted ones. A
        /// recast restarts the timer with the new duration and strength. Duration is held to at
        /// least 0.25 s and strength to at least 0.1. Nothing happens unless the camera has a
        /// post-processing profile with color grading.
        /// </summary>
        public static void PlayBifrostColorPulse(Player player, float duration = 1.6f, float strength = 1f)
        {
            if (player == null) return;
            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                PostProcessingBehaviour pp = cam.GetComponent<PostProcessingBehaviour>();
                if (pp != null && pp.profile != null && pp.profile.colorGrading != null)
                {
                    if (!_sightPulseActive)
                    {
                        _sightPostProc = pp;
                        _sightOrigEnabled = pp.profile.colorGrading.enabled;
                        _sightOrigSettings = pp.profile.colorGrading.settings;
                        if (pp.profile.chromaticAberration != null)
                        {
                            _sightOrigChromaticEnabled = pp.profile.chromaticAberration.enabled;
                            _sightOrigChromaticSettings = pp.profile.chromaticAberration.settings;
                        }
                    }
                    // Both effects are switched on for the pulse; their previous enabled flags sit
                    // in the snapshot.
                    pp.profile.colorGrading.enabled = true;
                    if (pp.profile.chromaticAberration != null) pp.profile.chromaticAberration.enabled = true;
                    _sightPulseActive = true;
                    _sightPulseElapsed = 0f;
                    _sightPulseDuration = Mathf.Max(0.25f, duration);
                    _sightPulseStrength = Mathf.Max(0.1f, strength);
                }
            }
        }

        /// <summary>
        /// Each frame writes color grading as snapshot plus offset, so offsets never pile up over
        /// frames. If the profile disappears the pulse just stops; once elapsed reaches the
        /// duration the originals are written back.
        /// </summary>
        private static void UpdateSightPulse(float dt)
        {
            if (!_sightPulseActive) return;
            _sightPulseElapsed += dt;
            if (_sightPostProc == null || _sightPostProc.profile == null || _sightPostProc.profile.colorGrading == null)
            {
                _sightPulseActive = false;
                return;
            }
            if (_sightPulseElapsed >= _sightPulseDuration)
            {
                RestoreSightPulse();
                return;
            }
            // Envelope over normalized time t: a smooth rise over the first 14%, full strength
            // until 33%, then a smooth fall over the remaining 67%. For the 1.8 s sight pulse that
            // is a rise to 0.25 s, a hold to 0.59 s and a fall until 1.8 s.
            float t = _sightPulseElapsed / _sightPulseDuration;
            float envelope;
            if (t < 0.14f) envelope = Mathf.SmoothStep(0f, 1f, t / 0.14f);
            else if (t < 0.33f) envelope = 1f;
            else envelope = Mathf.SmoothStep(1f, 0f, (t - 0.33f) / 0.67f);

            ColorGradingModel.Settings cg = _sightOrigSettings;
            // Hue, tint and temperature oscillate at 1.5, 2 and 1 cycles over the pulse, clamped
            // to ±180, ±100 and ±100; saturation is clamped to 0–2. Example at t = 0.2 in the
            // sight pulse: envelope 1, strength 0.9, sin(0.6π) ≈ 0.951, so hue shifts by about +94
            // and saturation by +0.495.
            cg.basic.hueShift = Mathf.Clamp(_sightOrigSettings.basic.hueShift + Mathf.Sin(t * Mathf.PI * 3f) * 110f * envelope * _sightPulseStrength, -180f, 180f);
            cg.basic.saturation = Mathf.Clamp(_sightOrigSettings.basic.saturation + 0.55f * envelope * _sightPulseStrength, 0f, 2f);
            cg.basic.tint = Mathf.Clamp(_sightOrigSettings.basic.tint + Mathf.Cos(t * Mathf.PI * 4f) * 45f * envelope * _sightPulseStrength, -100f, 100f);
            cg.basic.temperature = Mathf.Clamp(_sightOrigSettings.basic.temperature + Mathf.Sin(t * Mathf.PI * 2f) * 35f * envelope * _sightPulseStrength, -100f, 100f);
            _sightPostProc.profile.colorGrading.settings = cg;

            if (_sightPostProc.profile.chromaticAberration != null)
            {
                // Aberration intensity rises with the same envelope, by up to 0.85 × strength
                // above the original, capped at 1.
                ChromaticAberrationModel.Settings ca = _sightOrigChromaticSettings;
                ca.intensity = Mathf.Clamp01(_sightOrigChromaticSettings.intensity + 0.85f * envelope * _sightPulseStrength);
                _sightPostProc.profile.chromaticAberration.settings = ca;
            }
        }

        /// <summary>
        /// Writes the snapshots back only if a pulse was running and its profile still exists, then
        /// clears the state either way so the next pulse takes a fresh snapshot.
        /// </summary>
        private static void RestoreSightPulse()
        {
            if (_sightPulseActive && _sightPostProc != null && _sightPostProc.profile != null)
            {
                if (_sightPostProc.profile.colorGrading != null)
                {
                    _sightPostProc.profile.colorGrading.settings = _sightOrigSettings;
                    _sightPostProc.profile.colorGrading.enabled = _sightOrigEnabled;
                }
                if (_sightPostProc.profile.chromaticAberration != null)
                {
                    _sightPostProc.profile.chromaticAberration.settings = _sightOrigChromaticSettings;
                    _sightPostProc.profile.chromaticAberration.enabled = _sightOrigChromaticEnabled;
                }
            }
            _sightPulseActive = false;
            _sightPulseElapsed = 0f;
            _sightPostProc = null;
        }

        /// <summary>
        /// Cast burst of dark smoke at chest height, alpha-blended so it darkens rather than glows,
        /// with a slight negative gravity so it drifts upward.
        /// </summary>
        public static void PlayShroudCast(Player player)
        {
            if (player == null) return;
            Vector3 ppos = player.transform.position + Vector3.up * 0.9f;
            // A zero vector is treated as no position, here and in each effect below; the spawn
            // helpers repeat this check.
            if (ppos == Vector3.zero) return;
            PlaySfxSafe(ppos, "sfx_wraith_alerted", "sfx_dodge");
            SpawnParticleBurst(ppos, 32, new Color(0.18f, 0.16f, 0.38f, 0.68f), 0.7f, 1.35f, 0.6f, 2f, -0.15f, 0.6f, additive: false);
        }

        /// <summary>
        /// Smaller, faster dark burst when the shroud ends.
        /// </summary>
        public static void PlayShroudBreak(Player player)
        {
            if (player == null) return;
            Vector3 ppos = player.transform.position + Vector3.up * 0.9f;
            if (ppos == Vector3.zero) return;
            SpawnParticleBurst(ppos, 22, new Color(0.24f, 0.2f, 0.48f, 0.6f), 0.5f, 0.95f, 1.2f, 3.2f, -0.1f, 0.4f, additive: false);
        }

        /// <summary>
        /// Called with the current shroud state to keep its visuals in step. While active it
        /// re-applies the player tint on each call, which clones only renderers not seen yet, turns
        /// the vignette blend on, and builds the mist once. When inactive, dead or without a player
        /// it tears down the mist and tint and lets the vignette fade out through Update.
        /// </summary>
        public static void UpdateShroudMist(Player player, bool active)
        {
            if (!active || player == null || player.IsDead())
            {
                DestroyShroudMist();
                RestoreShroudPlayerVisuals();
                _shroudVignetteActive = false;
                return;
            }

            ApplyShroudPlayerVisuals(player);
            _shroudVignetteActive = true;
            if (_shroudMistGo != null) return;

            EnsureSharedMaterials();
            _shroudMistGo = new GameObject("VikingHomage_ShroudMist");
            // Parented to the player but simulating in world space, so emitted mist stays behind
            // as the player moves, while rateOverDistance adds extra puffs on the move.
            _shroudMistGo.transform.SetParent(player.transform, false);
            _shroudMistGo.transform.localPosition = new Vector3(0f, 0.85f, 0f);
            ParticleSystem ps = _shroudMistGo.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // At 14 per second with 2.4–3.6 s lifetimes, roughly 34–50 particles live while
            // standing still; the 160 cap leaves room for distance emission.
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 3.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.85f, 1.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.28f);
            main.startColor = new Color(0.1f, 0.12f, 0.26f, 0.72f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 160;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 14f;
            em.rateOverDistance = 3.2f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.45f;
            sh.scale = new Vector3(0.8f, 1.25f, 0.8f);
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            // Orbital speed around Y swirls the mist around the player while a small upward drift
            // lifts it.
            vol.orbitalY = 0.9f;
            vol.y = 0.12f;
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.75f), new Keyframe(1f, 1.35f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Color keys stay white so startColor sets the tint; only alpha is shaped, fading in
            // by 12% of a particle's life and out by its end.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.85f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            _shroudMistGo.GetComponent<ParticleSystemRenderer>().material = _alphaParticleMat;
        }

        /// <summary>
        /// Detaches the mist, stops new emission and destroys it after 4 s, longer than the 3.6 s
        /// maximum particle lifetime, so the remaining particles fade where they are instead of
        /// vanishing.
        /// </summary>
        private static void DestroyShroudMist()
        {
            if (_shroudMistGo != null)
            {
                _shroudMistGo.transform.SetParent(null, true);
                var ps = _shroudMistGo.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    var em = ps.emission;
                    em.enabled = false;
                }
                UnityEngine.Object.Destroy(_shroudMistGo, 4f);
                _shroudMistGo = null;
            }
        }

        /// <summary>
        /// Swaps each eligible renderer under the player to tinted clones and turns off its
        /// shadows. Particle, trail and line renderers and this class's own mist, flame and
        /// sanctuary objects are skipped, as is any renderer already recorded, so repeated calls
        /// only catch renderers that appeared since the last one. Null material slots stay null in
        /// the clone array.
        /// </summary>
        private static void ApplyShroudPlayerVisuals(Player player)
        {
            Renderer[] renderers = player.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (_shroudOriginals.ContainsKey(r)) continue;
                if (_shroudMistGo != null && r.transform.IsChildOf(_shroudMistGo.transform)) continue;
                if (_flamebladeGo != null && r.transform.IsChildOf(_flamebladeGo.transform)) continue;
                if (_sanctuaryGo != null && r.transform.IsChildOf(_sanctuaryGo.transform)) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                // The original array and shadow mode are recorded before the swap;
                // RestoreShroudPlayerVisuals relies on them.
                _shroudOriginals[r] = (mats, r.shadowCastingMode);
                Material[] clones = new Material[mats.Length];
                for (int m = 0; m < mats.Length; m++)
                {
                    if (mats[m] == null) continue;
                    Material clone = new Material(mats[m]);
                    // Color and skin color move 72% of the way toward a dark blue; materials
                    // without these properties keep their own colors.
                    if (clone.HasProperty("_Color"))
                        clone.SetColor("_Color", Color.Lerp(clone.GetColor("_Color"), new Color(0.14f, 0.16f, 0.36f, 1f), 0.72f));
                    if (clone.HasProperty("_SkinColor"))
                        clone.SetColor("_SkinColor", Color.Lerp(clone.GetColor("_SkinColor"), new Color(0.14f, 0.16f, 0.36f, 1f), 0.72f));
                    // Where the shader has emission, it is switched on and set to a dim blue.
                    if (clone.HasProperty("_EmissionColor"))
                    {
                        clone.EnableKeyword("_EMISSION");
                        clone.SetColor("_EmissionColor", new Color(0.16f, 0.2f, 0.46f));
                    }
                    _shroudClones.Add(clone);
                    clones[m] = clone;
                }
                r.sharedMaterials = clones;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Puts each renderer's recorded materials and shadow mode back, skipping renderers
        /// destroyed since, then destroys every clone and empties both records.
        /// </summary>
        private static void RestoreShroudPlayerVisuals()
        {
            foreach (var kv in _shroudOriginals)
            {
                if (kv.Key != null)
                {
                    // A Steel Skin flash cast over the shroud holds the shroud clones as its
                    // originals: it takes these instead and puts them back when it ends.
                    if (_steelOriginals.TryGetValue(kv.Key, out Material[] steelMats) && System.Array.Exists(steelMats, m => m != null && _shroudClones.Contains(m)))
                        _steelOriginals[kv.Key] = kv.Value.mats;
                    else
                        kv.Key.sharedMaterials = kv.Value.mats;
                    kv.Key.shadowCastingMode = kv.Value.cast;
                }
            }
            _shroudOriginals.Clear();
            for (int i = 0; i < _shroudClones.Count; i++)
            {
                if (_shroudClones[i] != null) UnityEngine.Object.Destroy(_shroudClones[i]);
            }
            _shroudClones.Clear();
        }

        /// <summary>
        /// Blends the vignette toward the shroud look while active and back when not. The snapshot
        /// is taken lazily on the first active frame that finds a camera with a vignette; until
        /// then the blend waits. Blend rises at 1/0.45 per second and falls at 1/0.35 per second,
        /// so at 60 fps it moves about 0.037 up or 0.048 down per frame.
        /// </summary>
        private static void UpdateShroudVignette(float dt)
        {
            // Fully idle: not active and already faded out.
            if (!_shroudVignetteActive && _shroudVignetteBlend <= 0f) return;
            if (_shroudVignetteActive)
            {
                if (_shroudPostProc == null)
                {
                    Camera cam = Utils.GetMainCamera();
                    PostProcessingBehaviour pp = cam != null ? cam.GetComponent<PostProcessingBehaviour>() : null;
                    if (pp == null || pp.profile == null || pp.profile.vignette == null) return;
                    _shroudPostProc = pp;
                    _shroudOrigVignetteEnabled = pp.profile.vignette.enabled;
                    _shroudOrigVignetteSettings = pp.profile.vignette.settings;
                }
                _shroudPostProc.profile.vignette.enabled = true;
                _shroudVignetteBlend = Mathf.MoveTowards(_shroudVignetteBlend, 1f, dt / 0.45f);
            }
            else
            {
                _shroudVignetteBlend = Mathf.MoveTowards(_shroudVignetteBlend, 0f, dt / 0.35f);
                // Close enough to zero: write the originals back exactly and drop the snapshot.
                if (_shroudVignetteBlend <= 0.001f)
                {
                    RestoreShroudVignetteImmediate();
                    return;
                }
            }

            if (_shroudPostProc == null || _shroudPostProc.profile == null || _shroudPostProc.profile.vignette == null) return;
            // Built from the snapshot each frame so the blend is absolute. Intensity targets the
            // larger of the original and 0.45, so the shroud never weakens a stronger vignette;
            // mode is forced to Classic.
            VignetteModel.Settings vs = _shroudOrigVignetteSettings;
            vs.mode = VignetteModel.Mode.Classic;
            vs.color = Color.Lerp(_shroudOrigVignetteSettings.color, new Color(0.05f, 0.06f, 0.16f, 1f), _shroudVignetteBlend);
            vs.intensity = Mathf.Lerp(_shroudOrigVignetteSettings.intensity, Mathf.Max(_shroudOrigVignetteSettings.intensity, 0.45f), _shroudVignetteBlend);
            vs.smoothness = Mathf.Lerp(_shroudOrigVignetteSettings.smoothness, 0.55f, _shroudVignetteBlend);
            _shroudPostProc.profile.vignette.settings = vs;
        }

        /// <summary>
        /// Writes the snapshot back if the profile still exists and resets all vignette state,
        /// including the active flag.
        /// </summary>
        private static void RestoreShroudVignetteImmediate()
        {
            if (_shroudPostProc != null && _shroudPostProc.profile != null && _shroudPostProc.profile.vignette != null)
            {
                _shroudPostProc.profile.vignette.settings = _shroudOrigVignetteSettings;
                _shroudPostProc.profile.vignette.enabled = _shroudOrigVignetteEnabled;
            }
            _shroudVignetteActive = false;
            _shroudVignetteBlend = 0f;
            _shroudPostProc = null;
        }

        /// <summary>
        /// One hop of a lightning chain: a 0.6 s bolt from source to target and a spark burst at
        /// the target. Only the primary hop plays a sound, and if the lightning sound prefab cannot
        /// be spawned another sound goes through VikingHubTheme.
        /// </summary>
        public static void PlayChainLightningSegment(Vector3 from, Vector3 to, bool isPrimary = false)
        {
            if (from == Vector3.zero || to == Vector3.zero) return;
            SpawnLightningBolt(from, to, 0.6f);
            SpawnParticleBurst(to, 16, new Color(0.45f, 0.85f, 1f, 0.95f), 0.24f, 0.42f, 2.5f, 6f, 0.2f, 0.15f, additive: true);
            if (isPrimary && !SpawnPrefabSafe("sfx_lightning", to, Quaternion.identity, 1f)) VikingHubTheme.PlaySfx("sfx_eikthyr_hit");
        }

        /// <summary>
        /// Three spiral ribbons 120 degrees apart around the center, animated by UpdateVortex for
        /// 1.45 s, plus a dust burst spread over three quarters of the radius.
        /// </summary>
        public static void PlayErosion(Vector3 center, float radius)
        {
            if (center == Vector3.zero) return;
            EnsureSharedMaterials();
            for (int i = 0; i < 3; i++)
            {
                GameObject go = new GameObject("VikingHomage_ErosionVortex");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 18;
                lr.startWidth = 0.22f;
                lr.endWidth = 0.04f;
                lr.material = _lineMat;
                Color c = new Color(0.85f, 0.88f, 0.92f, 0.65f);
                lr.startColor = c;
                lr.endColor = new Color(c.r, c.g, c.b, 0f);
                ActiveVortexRibbon ribbon = new ActiveVortexRibbon
                {
                    Go = go,
                    Line = lr,
                    Center = center,
                    StartAngle = i * (Mathf.PI * 2f / 3f),
                    Elapsed = 0f,
                    Duration = 1.45f
                };
                // Positions are set at t = 0 before the first Update, so the first rendered frame
                // already shows the spiral.
                UpdateVortexRibbonPositions(ribbon, 0f);
                _activeVortex.Add(ribbon);
            }
            SpawnParticleBurst(center + Vector3.up * 0.25f, 48, new Color(0.55f, 0.44f, 0.3f, 0.85f), 0.35f, 0.95f, 1.5f, 4.2f, 0.85f, radius * 0.75f, additive: false);
            VikingHubTheme.PlaySfx("sfx_rock_hit");
        }

        /// <summary>
        /// Smaller dust burst reusing the erosion look, sized by the same radius.
        /// </summary>
        public static void PlayErosionStepDust(Vector3 center, float radius)
        {
            if (center == Vector3.zero) return;
            SpawnParticleBurst(center + Vector3.up * 0.2f, 18, new Color(0.55f, 0.44f, 0.3f, 0.65f), 0.3f, 0.75f, 1f, 3f, 0.75f, radius * 0.75f, additive: false);
        }

        /// <summary>
        /// Advances each ribbon, destroying it when done or if its object vanished. The start alpha
        /// is recomputed from elapsed time as 0.65 × (1 − t), and the end stays transparent; the
        /// end color is read only for its RGB.
        /// </summary>
        private static void UpdateVortex(float dt)
        {
            for (int i = _activeVortex.Count - 1; i >= 0; i--)
            {
                ActiveVortexRibbon rb = _activeVortex[i];
                rb.Elapsed += dt;
                if (rb.Elapsed >= rb.Duration || rb.Go == null)
                {
                    if (rb.Go != null) UnityEngine.Object.Destroy(rb.Go);
                    _activeVortex.RemoveAt(i);
                    continue;
                }
                float t = rb.Elapsed / rb.Duration;
                UpdateVortexRibbonPositions(rb, t);
                float fade = 0.65f * (1f - t);
                Color c = rb.Line.endColor;
                rb.Line.startColor = new Color(c.r, c.g, c.b, fade);
                rb.Line.endColor = new Color(c.r, c.g, c.b, 0f);
            }
        }

        /// <summary>
        /// Lays the ribbon's points on a spiral around Center at normalized time t. The head turns
        /// two full circles over the ribbon's life and the radius grows from 1.4 to 4.5. Along the
        /// ribbon each point trails the head by up to 2.1 radians, sits up to 25% closer in and
        /// rises from 0.2 to 2.4 m, with the whole ribbon lifting 0.6 m over its life. Example at t
        /// = 0.5: radius 2.95, so the tail sits at radius 2.21 and height 2.7.
        /// </summary>
        private static void UpdateVortexRibbonPositions(ActiveVortexRibbon ribbon, float t)
        {
            int count = ribbon.Line.positionCount;
            float turn = ribbon.StartAngle + t * Mathf.PI * 4f;
            float radius = Mathf.Lerp(1.4f, 4.5f, t);
            for (int i = 0; i < count; i++)
            {
                float f = i / (float)(count - 1);
                float a = turn - f * 2.1f;
                float r = radius * (1f - f * 0.25f);
                float y = 0.2f + f * 2.2f + t * 0.6f;
                Vector3 p = ribbon.Center + new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                ribbon.Line.SetPosition(i, p);
            }
        }

        /// <summary>
        /// Turns the player's visual to steel for SteelFlashDuration: each renderer gets clones
        /// with a white main texture, a steel color, high metallic and gloss values and dim
        /// emission. Recasting during a flash first restores the previous one, so the new snapshot
        /// holds real materials, not steel clones. Each clone's texture, colors and emission are
        /// saved in a SteelMatEntry for the fade in UpdateSteelFlash.
        /// </summary>
        public static void PlaySteelSkinCast(Player player)
        {
            if (player == null) return;
            if (_steelFlashActive) RestoreSteelMaterials();
            GameObject visual = player.GetVisual();
            if (visual == null) return;

            Color steelColor = new Color(0.36f, 0.4f, 0.46f, 1f);
            Color steelEmission = new Color(0.05f, 0.06f, 0.08f, 1f);
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                // Overwrites any earlier record for this renderer; while a shroud is active these
                // are the shroud clones, which the two restore methods hand between each other.
                _steelOriginals[r] = mats;
                Material[] clones = new Material[mats.Length];
                for (int m = 0; m < mats.Length; m++)
                {
                    Material src = mats[m];
                    if (src == null) continue;
                    Material clone = new Material(src);
                    // Hidden and not saved with the scene; RestoreSteelMaterials destroys it.
                    clone.hideFlags = HideFlags.HideAndDontSave;
                    SteelMatEntry entry = new SteelMatEntry
                    {
                        Mat = clone,
                        OrigMainTex = clone.HasProperty("_MainTex") ? clone.GetTexture("_MainTex") : null,
                        HasColor = clone.HasProperty("_Color"),
                        OrigColor = clone.HasProperty("_Color") ? clone.GetColor("_Color") : Color.white,
                        HasSkinColor = clone.HasProperty("_SkinColor"),
                        OrigSkinColor = clone.HasProperty("_SkinColor") ? clone.GetColor("_SkinColor") : Color.white,
                        HasEmission = clone.HasProperty("_EmissionColor"),
                        OrigEmission = clone.HasProperty("_EmissionColor") ? clone.GetColor("_EmissionColor") : Color.black
                    };
                    // Each property is checked first, so shaders lacking it are left alone.
                    if (clone.HasProperty("_MainTex")) clone.SetTexture("_MainTex", Texture2D.whiteTexture);
                    if (entry.HasColor) clone.SetColor("_Color", steelColor);
                    if (entry.HasSkinColor) clone.SetColor("_SkinColor", steelColor);
                    if (clone.HasProperty("_Metallic")) clone.SetFloat("_Metallic", 0.95f);
                    if (clone.HasProperty("_MetalGloss")) clone.SetFloat("_MetalGloss", 0.92f);
                    if (clone.HasProperty("_Glossiness")) clone.SetFloat("_Glossiness", 0.85f);
                    if (entry.HasEmission)
                    {
                        clone.EnableKeyword("_EMISSION");
                        clone.SetColor("_EmissionColor", steelEmission);
                    }
                    clones[m] = clone;
                    _steelClones.Add(entry);
                }
                r.sharedMaterials = clones;
            }
            _steelFlashActive = true;
            _steelFlashElapsed = 0f;
        }

        /// <summary>
        /// Holds the full steel look until 65% of the flash, then blends back. On the first fading
        /// frame each clone's original texture returns at once, and TexRestored makes that happen
        /// only once. Colors and emission move from steel to the saved values along a smooth curve.
        /// Example: with 2.4 s total, fading starts at 1.56 s; at t = 0.825 the curve input is 0.5
        /// and the blend 0.5, halfway between steel and original.
        /// </summary>
        private static void UpdateSteelFlash(float dt)
        {
            if (!_steelFlashActive) return;
            _steelFlashElapsed += dt;
            if (_steelFlashElapsed >= SteelFlashDuration)
            {
                RestoreSteelMaterials();
                return;
            }
            float t = _steelFlashElapsed / SteelFlashDuration;
            if (t < 0.65f) return;
            float blend = Mathf.SmoothStep(1f, 0f, (t - 0.65f) / 0.35f);
            Color steelColor = new Color(0.36f, 0.4f, 0.46f, 1f);
            Color steelEmission = new Color(0.05f, 0.06f, 0.08f, 1f);
            for (int i = 0; i < _steelClones.Count; i++)
            {
                SteelMatEntry entry = _steelClones[i];
                if (entry.Mat == null) continue;
                if (!entry.TexRestored)
                {
                    entry.TexRestored = true;
                    if (entry.Mat.HasProperty("_MainTex") && entry.OrigMainTex != null)
                        entry.Mat.SetTexture("_MainTex", entry.OrigMainTex);
                }
                if (entry.HasColor) entry.Mat.SetColor("_Color", Color.Lerp(entry.OrigColor, steelColor, blend));
                if (entry.HasSkinColor) entry.Mat.SetColor("_SkinColor", Color.Lerp(entry.OrigSkinColor, steelColor, blend));
                if (entry.HasEmission) entry.Mat.SetColor("_EmissionColor", Color.Lerp(entry.OrigEmission, steelEmission, blend));
            }
        }

        /// <summary>
        /// Returns each renderer's recorded materials, destroys all steel clones and clears the
        /// flash state.
        /// </summary>
        private static void RestoreSteelMaterials()
        {
            foreach (var kv in _steelOriginals)
            {
                // A shroud put on during the flash holds the steel clones as its originals: it
                // takes these instead and keeps its own tint until it ends.
                if (kv.Key != null && _shroudOriginals.TryGetValue(kv.Key, out var shroud) && System.Array.Exists(shroud.mats, m => m != null && _steelClones.Exists(e => e.Mat == m)))
                    _shroudOriginals[kv.Key] = (kv.Value, shroud.cast);
                else if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            }
            _steelOriginals.Clear();
            for (int i = 0; i < _steelClones.Count; i++)
            {
                if (_steelClones[i].Mat != null) UnityEngine.Object.Destroy(_steelClones[i].Mat);
            }
            _steelClones.Clear();
            _steelFlashActive = false;
            _steelFlashElapsed = 0f;
        }

        /// <summary>
        /// Ground slam at the player's feet: prefers the iron sledge hit effect and sound, falls
        /// back to the plain sledge ones, and adds an orange ring growing from 0.6 m to the given
        /// radius over 0.5 s.
        /// </summary>
        public static void PlayShockwave(Player player, float radius)
        {
            if (player == null) return;
            Vector3 origin = player.transform.position;
            if (origin == Vector3.zero) return;

            if (!SpawnPrefabSafe("vfx_sledge_iron_hit", origin + Vector3.up * 0.1f, Quaternion.identity, 2.2f))
                SpawnPrefabSafe("vfx_sledge_hit", origin + Vector3.up * 0.1f, Quaternion.identity, 2.2f);
            if (!SpawnPrefabSafe("sfx_sledge_iron_hit", origin, Quaternion.identity, 1f)) SpawnPrefabSafe("sfx_sledge_hit", origin, Quaternion.identity, 1f);

            SpawnExpandingRing(origin + Vector3.up * 0.15f, 0.6f, radius, 0.5f, 0.35f, new Color(0.95f, 0.38f, 0.18f, 0.9f));
        }

        /// <summary>
        /// Keeps a trail near the player's feet while active. It is built once and then only
        /// toggled: it emits while the velocity's squared length exceeds 0.25, faster than 0.5 m/s,
        /// so standing still adds no segments while old ones fade over 0.45 s.
        /// </summary>
        public static void UpdateFeatherStepTrail(Player player, bool active)
        {
            if (!active || player == null || player.IsDead())
            {
                DestroyFeatherTrail();
                return;
            }
            if (_featherTrailGo == null)
            {
                EnsureSharedMaterials();
                _featherTrailGo = new GameObject("VikingHomage_FeatherStepTrail");
                _featherTrailGo.transform.SetParent(player.transform, false);
                _featherTrailGo.transform.localPosition = new Vector3(0f, 0.18f, 0f);
                _featherTrail = _featherTrailGo.AddComponent<TrailRenderer>();
                _featherTrail.time = 0.45f;
                _featherTrail.startWidth = 0.28f;
                _featherTrail.endWidth = 0.02f;
                _featherTrail.minVertexDistance = 0.15f;
                _featherTrail.material = _lineMat;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(new Color(0.25f, 0.9f, 0.85f), 0f), new GradientColorKey(new Color(1f, 0.84f, 0.35f), 0.55f), new GradientColorKey(new Color(1f, 0.84f, 0.35f), 1f) },
                    new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0.45f, 0.6f), new GradientAlphaKey(0f, 1f) });
                _featherTrail.colorGradient = g;
            }
            if (_featherTrail != null)
                _featherTrail.emitting = player.GetVelocity().sqrMagnitude > 0.25f;
        }

        /// <summary>
        /// Destroys the trail at once, taking its visible segments with it.
        /// </summary>
        private static void DestroyFeatherTrail()
        {
            if (_featherTrailGo != null)
            {
                UnityEngine.Object.Destroy(_featherTrailGo);
                _featherTrailGo = null;
                _featherTrail = null;
            }
        }

        /// <summary>
        /// Spawns ripple rings under a player walking on water, only while within 0.75 m of the
        /// given water level. The timer fires every 0.28 s when moving faster than 0.5 m/s and
        /// every 0.85 s when still; leaving the water resets it to zero so the first ripple comes
        /// at once next time.
        /// </summary>
        public static void UpdateWaterWalkRipples(Player player, bool walkingOnWater, float waterLevel)
        {
            if (!walkingOnWater || player == null || player.IsDead())
            {
                _waterRippleTimer = 0f;
                return;
            }
            if (Mathf.Abs(player.transform.position.y - waterLevel) > 0.75f) return;
            _waterRippleTimer -= Time.deltaTime;
            if (_waterRippleTimer > 0f) return;
            bool walking = player.GetVelocity().sqrMagnitude > 0.25f;
            _waterRippleTimer = walking ? 0.28f : 0.85f;
            // The ring sits just above the water surface at the player's horizontal position.
            Vector3 pos = new Vector3(player.transform.position.x, waterLevel + 0.05f, player.transform.position.z);
            if (pos != Vector3.zero)
                SpawnExpandingRing(pos, 0.25f, 1.45f, 0.55f, 0.08f, new Color(0.35f, 0.92f, 0.82f, 0.68f));
        }

        /// <summary>
        /// Green sparkle burst rising around the player with a cast sound.
        /// </summary>
        public static void PlayRegrowthCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.4f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_dverger_heal_start", "sfx_potion_ready");
            SpawnParticleBurst(pos, 36, new Color(0.55f, 0.95f, 0.42f, 0.90f), 0.22f, 1.30f, 1.0f, 2.6f, -0.15f, 0.75f, additive: true);
        }

        /// <summary>
        /// Cast version: a ring out to 4.2 m plus a rising green burst; PlayGreenThumb below is the
        /// version sized to an area.
        /// </summary>
        public static void PlayGreenThumbCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.2f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_dverger_heal_start", "sfx_lootspawn");
            SpawnExpandingRing(pos, 0.5f, 4.2f, 0.65f, 0.20f, new Color(0.42f, 0.92f, 0.45f, 0.88f));
            SpawnParticleBurst(pos + Vector3.up * 0.6f, 24, new Color(0.60f, 1.0f, 0.45f, 0.90f), 0.20f, 0.95f, 0.9f, 2.4f, -0.18f, 0.55f, additive: true);
        }

        public static void PlayGreenThumbPlantSpark(Vector3 pos)
        {
            if (pos == Vector3.zero) return;
            SpawnParticleBurst(pos + Vector3.up * 0.25f, 8, new Color(0.65f, 1.0f, 0.45f, 0.92f), 0.16f, 0.80f, 0.8f, 2.0f, -0.15f, 0.30f, additive: true);
        }

        /// <summary>
        /// Area effect: a ring expanding to the given radius and a small spark at each plant
        /// position. Only the first 24 positions get sparks and zero vectors are skipped; a null
        /// list gives only the ring.
        /// </summary>
        public static void PlayGreenThumb(Vector3 origin, float radius, List<Vector3> plantPositions)
        {
            if (origin == Vector3.zero) return;
            PlaySfxSafe(origin, "sfx_dverger_heal_start", "sfx_lootspawn");
            SpawnExpandingRing(origin + Vector3.up * 0.15f, 0.6f, radius, 0.75f, 0.22f, new Color(0.42f, 0.92f, 0.45f, 0.85f));
            if (plantPositions == null) return;
            int max = Mathf.Min(plantPositions.Count, 24);
            for (int i = 0; i < max; i++)
            {
                Vector3 plantPos = plantPositions[i];
                if (plantPos == Vector3.zero) continue;
                SpawnParticleBurst(plantPos + Vector3.up * 0.25f, 8, new Color(0.65f, 1.0f, 0.45f, 0.90f), 0.18f, 0.85f, 0.9f, 2.0f, -0.10f, 0.30f, additive: true);
            }
        }

        /// <summary>
        /// Warm ring out to 10 m at head height and a bright burst.
        /// </summary>
        public static void PlayDaybreak(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 1.2f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_dverger_heal_start", "sfx_levelup");
            SpawnExpandingRing(pos, 0.5f, 10f, 0.85f, 0.20f, new Color(1f, 0.85f, 0.45f, 0.85f));
            SpawnParticleBurst(pos, 30, new Color(1f, 0.90f, 0.55f, 0.90f), 0.28f, 1.10f, 1.5f, 4.0f, -0.20f, 0.80f, additive: true);
        }

        /// <summary>
        /// Ground impact like PlayShockwave at a larger 2.5 scale, with a tan ring to the radius
        /// and a heavy dust burst whose positive gravity pulls it back down.
        /// </summary>
        public static void PlayEarthshatter(Vector3 origin, float radius)
        {
            if (origin == Vector3.zero) return;
            if (!SpawnPrefabSafe("vfx_sledge_iron_hit", origin + Vector3.up * 0.1f, Quaternion.identity, 2.5f))
                SpawnPrefabSafe("vfx_sledge_hit", origin + Vector3.up * 0.1f, Quaternion.identity, 2.5f);
            VikingHubTheme.PlaySfx("sfx_rock_hit");
            SpawnExpandingRing(origin + Vector3.up * 0.15f, 0.8f, radius, 0.65f, 0.32f, new Color(0.75f, 0.62f, 0.40f, 0.90f));
            SpawnParticleBurst(origin + Vector3.up * 0.3f, 42, new Color(0.55f, 0.45f, 0.32f, 0.90f), 0.35f, 0.95f, 2.0f, 5.5f, 0.9f, radius * 0.6f, additive: false);
        }

        /// <summary>
        /// Strikes the held right-hand item: a bolt drops from 24 m above onto it, the forge
        /// prefab's repair-done effects play there, and a ring and two spark bursts follow. Without
        /// a right-hand item the point is above the right shoulder; if the forge prefab or its
        /// effect list is missing the anvil sound plays instead.
        /// </summary>
        public static void PlayReforge(Player player)
        {
            if (player == null) return;
            Vector3 impactPos = player.transform.position + Vector3.up * 2.1f + player.transform.right * 0.3f;
            VisEquipment visEquip = player.GetComponent<VisEquipment>();
            if (visEquip != null)
            {
                GameObject rightItem = RightItemInstanceField?.GetValue(visEquip) as GameObject;
                if (rightItem != null) impactPos = rightItem.transform.position;
            }
            if (impactPos == Vector3.zero) return;

            SpawnLightningBolt(impactPos + Vector3.up * 24f, impactPos, 0.55f);
            PlaySfxSafe(impactPos, "sfx_lightning");
            CraftingStation forge = ZNetScene.instance?.GetPrefab("forge")?.GetComponent<CraftingStation>();
            if (forge != null && forge.m_repairItemDoneEffects != null)
                forge.m_repairItemDoneEffects.Create(impactPos, Quaternion.identity);
            else
                VikingHubTheme.PlaySfx("sfx_anvil_hit");
            SpawnExpandingRing(impactPos, 0.25f, 2.2f, 0.45f, 0.16f, new Color(1f, 0.88f, 0.48f, 0.92f));
            SpawnParticleBurst(impactPos, 28, new Color(1f, 0.78f, 0.30f, 0.95f), 0.18f, 0.65f, 2.0f, 5.2f, 0.4f, 0.35f, additive: true);
            SpawnParticleBurst(impactPos, 14, new Color(0.55f, 0.92f, 1f, 0.95f), 0.16f, 0.45f, 2.2f, 5.5f, 0.2f, 0.25f, additive: true);
        }

        /// <summary>
        /// Red ring to the radius and dark burst at the caster, then a small burst 1.4 m above each
        /// feared position, at most the first 16.
        /// </summary>
        public static void PlayDread(Vector3 origin, float radius, List<Vector3> fearedPositions = null)
        {
            if (origin == Vector3.zero) return;
            PlaySfxSafe(origin, "sfx_wraith_alerted", "sfx_eikthyr_hit");
            SpawnExpandingRing(origin + Vector3.up * 0.2f, 0.6f, radius, 0.6f, 0.28f, new Color(0.75f, 0.12f, 0.15f, 0.90f));
            SpawnParticleBurst(origin + Vector3.up * 0.8f, 28, new Color(0.65f, 0.10f, 0.15f, 0.80f), 0.45f, 0.85f, 1.5f, 4.0f, -0.1f, 0.60f, additive: false);
            if (fearedPositions != null)
            {
                int max = Mathf.Min(fearedPositions.Count, 16);
                for (int i = 0; i < max; i++)
                {
                    Vector3 pos = fearedPositions[i];
                    if (pos == Vector3.zero) continue;
                    SpawnParticleBurst(pos + Vector3.up * 1.4f, 10, new Color(0.75f, 0.10f, 0.16f, 0.85f), 0.26f, 0.65f, 0.8f, 2.2f, -0.25f, 0.35f, additive: false);
                }
            }
        }

        /// <summary>
        /// Landing marker for a Bifrost beam: a cyan ring and rising sparkle; the sound plays only
        /// when asked.
        /// </summary>
        public static void PlayBifrostBeam(Vector3 pos, bool playSfx = false)
        {
            if (pos == Vector3.zero) return;
            if (playSfx) PlaySfxSafe(pos, "sfx_portal_teleport", "sfx_lootspawn");
            SpawnExpandingRing(pos + Vector3.up * 0.15f, 0.3f, 3.5f, 0.65f, 0.22f, new Color(0.35f, 0.90f, 1f, 0.90f));
            SpawnParticleBurst(pos + Vector3.up * 0.8f, 32, new Color(0.45f, 0.92f, 1f, 0.95f), 0.24f, 0.9f, 1.5f, 4.5f, -0.35f, 0.6f, additive: true);
        }

        /// <summary>
        /// Adds a rainbow trail as a child of the arrow and returns it for the caller to pass to
        /// DetachRainbowTrail. Color runs red, yellow, green to blue along the trail, and alpha
        /// fades from 0.95 to 0 over 3.5 s of history. Returns null for a null arrow.
        /// </summary>
        public static GameObject AttachRainbowTrail(GameObject arrowGo)
        {
            if (arrowGo == null) return null;
            EnsureSharedMaterials();
            GameObject trailGo = new GameObject("VikingHomage_BifrostTrail");
            trailGo.transform.SetParent(arrowGo.transform, false);
            trailGo.transform.localPosition = Vector3.zero;
            TrailRenderer tr = trailGo.AddComponent<TrailRenderer>();
            tr.time = 3.5f;
            tr.startWidth = 0.26f;
            tr.endWidth = 0.04f;
            tr.minVertexDistance = 0.2f;
            tr.material = _lineMat;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.25f, 0.25f), 0f), new GradientColorKey(new Color(1f, 0.88f, 0.25f), 0.33f), new GradientColorKey(new Color(0.25f, 0.95f, 0.65f), 0.66f), new GradientColorKey(new Color(0.45f, 0.65f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = g;
            return trailGo;
        }

        /// <summary>
        /// Unparents the trail keeping its world pose so it outlives the arrow, stops new segments,
        /// and destroys it after 4 s, just past the 3.5 s trail time.
        /// </summary>
        public static void DetachRainbowTrail(GameObject trailGo)
        {
            if (trailGo == null) return;
            trailGo.transform.SetParent(null, true);
            TrailRenderer tr = trailGo.GetComponent<TrailRenderer>();
            if (tr != null) tr.emitting = false;
            UnityEngine.Object.Destroy(trailGo, 4f);
        }

        /// <summary>
        /// Gold ring to the radius at the player and a large rising burst.
        /// </summary>
        public static void PlayLifespark(Player player, float radius)
        {
            if (player == null) return;
            Vector3 origin = player.transform.position;
            if (origin == Vector3.zero) return;
            PlaySfxSafe(origin, "sfx_dverger_heal_start", "sfx_levelup");
            SpawnExpandingRing(origin + Vector3.up * 0.25f, 0.5f, radius, 0.65f, 0.32f, new Color(1f, 0.85f, 0.35f, 0.95f));
            SpawnParticleBurst(origin + Vector3.up * 0.9f, 44, new Color(1f, 0.88f, 0.40f, 0.95f), 0.28f, 1.1f, 2.0f, 6.0f, -0.15f, 0.7f, additive: true);
        }

        /// <summary>
        /// Dark bluish burst around the head on cast, with a crow sound.
        /// </summary>
        public static void PlayRavensEyeCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 1.3f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_crow_idle", "sfx_dodge");
            SpawnParticleBurst(pos, 24, new Color(0.16f, 0.18f, 0.32f, 0.85f), 0.26f, 0.95f, 1.4f, 3.8f, -0.25f, 0.45f, additive: false);
        }

        /// <summary>
        /// Smaller, lighter burst on return.
        /// </summary>
        public static void PlayRavensEyeReturn(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 1.1f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_crow_idle", "sfx_dodge");
            SpawnParticleBurst(pos, 18, new Color(0.24f, 0.28f, 0.48f, 0.80f), 0.22f, 0.8f, 1.0f, 2.8f, -0.15f, 0.35f, additive: false);
        }

        public static void PlayRavensWingsCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 1.0f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_crow_idle", "sfx_dodge");
            SpawnParticleBurst(pos, 26, new Color(0.20f, 0.22f, 0.38f, 0.85f), 0.24f, 1.0f, 1.5f, 4.0f, -0.35f, 0.55f, additive: false);
        }

        /// <summary>
        /// While active and airborne, drops four small falling particles every 0.18 s; landing,
        /// death or deactivation resets the timer, so the next glide starts with a burst.
        /// </summary>
        public static void UpdateRavensWingsGliding(Player player, bool active)
        {
            if (!active || player == null || player.IsDead() || player.IsOnGround())
            {
                _wingsFeatherTimer = 0f;
                return;
            }
            _wingsFeatherTimer -= Time.deltaTime;
            if (_wingsFeatherTimer > 0f) return;
            _wingsFeatherTimer = 0.18f;
            Vector3 pos = player.transform.position + Vector3.up * 0.8f;
            if (pos != Vector3.zero)
                SpawnParticleBurst(pos, 4, new Color(0.22f, 0.25f, 0.42f, 0.78f), 0.20f, 0.85f, 0.3f, 1.2f, 0.25f, 0.35f, additive: false);
        }

        /// <summary>
        /// The ring sits at the feet while the burst and sound sit at chest height.
        /// </summary>
        public static void PlayFortuneCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.9f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_lootspawn", "sfx_coins_placed");
            SpawnExpandingRing(player.transform.position + Vector3.up * 0.2f, 0.4f, 3.2f, 0.55f, 0.16f, new Color(1f, 0.84f, 0.28f, 0.85f));
            SpawnParticleBurst(pos, 26, new Color(1f, 0.86f, 0.35f, 0.92f), 0.18f, 0.90f, 1.0f, 2.8f, -0.25f, 0.55f, additive: true);
        }

        /// <summary>
        /// Orange ring at the feet with a cyan spark burst at chest height.
        /// </summary>
        public static void PlayForgefireCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.9f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_anvil_hit", "sfx_thunder");
            SpawnExpandingRing(player.transform.position + Vector3.up * 0.2f, 0.4f, 4.0f, 0.55f, 0.18f, new Color(1f, 0.6f, 0.18f, 0.85f));
            SpawnParticleBurst(pos, 28, new Color(0.45f, 0.88f, 1f, 0.90f), 0.20f, 0.85f, 1.6f, 4.2f, -0.15f, 0.50f, additive: true);
        }

        /// <summary>
        /// Throttled spark at a smelting position. The timer is one static field shared by all
        /// callers and is reduced by Time.deltaTime on each call, so several positions calling in
        /// one frame draw from the same countdown and each extra call shortens the wait.
        /// </summary>
        public static void PlayForgefireSmelterSpark(Vector3 pos)
        {
            if (pos == Vector3.zero) return;
            _forgefireSparkTimer -= Time.deltaTime;
            if (_forgefireSparkTimer > 0f) return;
            _forgefireSparkTimer = 0.35f;
            SpawnParticleBurst(pos, 6, new Color(0.55f, 0.92f, 1f, 0.85f), 0.14f, 0.45f, 0.8f, 2.2f, -0.2f, 0.35f, additive: true);
        }

        /// <summary>
        /// Three cyan spiral ribbons like PlayErosion but lasting 1.25 s, with a thunder sound and
        /// a rising burst.
        /// </summary>
        public static void PlayStormcallerCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_thunder", "sfx_mistlands_thunder");
            EnsureSharedMaterials();
            for (int i = 0; i < 3; i++)
            {
                GameObject go = new GameObject("VikingHomage_StormcallerVortex");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 18;
                lr.startWidth = 0.20f;
                lr.endWidth = 0.04f;
                lr.material = _lineMat;
                Color c = new Color(0.50f, 0.90f, 1f, 0.72f);
                lr.startColor = c;
                lr.endColor = new Color(c.r, c.g, c.b, 0f);
                ActiveVortexRibbon ribbon = new ActiveVortexRibbon
                {
                    Go = go,
                    Line = lr,
                    Center = pos,
                    StartAngle = i * (Mathf.PI * 2f / 3f),
                    Elapsed = 0f,
                    Duration = 1.25f
                };
                UpdateVortexRibbonPositions(ribbon, 0f);
                _activeVortex.Add(ribbon);
            }
            SpawnParticleBurst(pos + Vector3.up * 1.1f, 28, new Color(0.65f, 0.92f, 1f, 0.85f), 0.24f, 0.95f, 2.0f, 5.0f, -0.2f, 0.70f, additive: true);
        }

        /// <summary>
        /// Red ring to 4.5 m and a red-orange burst at chest height.
        /// </summary>
        public static void PlayBerserkCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.9f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_eikthyr_hit", "sfx_wraith_alerted");
            SpawnExpandingRing(player.transform.position + Vector3.up * 0.2f, 0.4f, 4.5f, 0.50f, 0.24f, new Color(0.95f, 0.18f, 0.16f, 0.92f));
            SpawnParticleBurst(pos, 32, new Color(1f, 0.28f, 0.14f, 0.92f), 0.26f, 0.85f, 1.8f, 4.8f, -0.25f, 0.55f, additive: true);
        }

        /// <summary>
        /// Smaller, quicker version of the cast effect for renewals.
        /// </summary>
        public static void PlayBerserkRefresh(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 1.0f;
            if (pos == Vector3.zero) return;
            SpawnExpandingRing(player.transform.position + Vector3.up * 0.2f, 0.3f, 2.2f, 0.35f, 0.16f, new Color(1f, 0.32f, 0.16f, 0.85f));
            SpawnParticleBurst(pos, 14, new Color(1f, 0.40f, 0.18f, 0.90f), 0.18f, 0.55f, 1.2f, 3.2f, -0.2f, 0.40f, additive: true);
        }

        /// <summary>
        /// Orange ember burst around the player on cast; the weapon flame itself is kept by
        /// UpdateFlamebladeVfx.
        /// </summary>
        public static void PlayFlamebladeCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 1.0f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_cinder_rain_hit", "sfx_firework_explode");
            SpawnParticleBurst(pos, 22, new Color(1f, 0.52f, 0.15f, 0.92f), 0.22f, 0.7f, 1.2f, 3.4f, -0.25f, 0.45f, additive: true);
        }

        /// <summary>
        /// Light teal burst around the legs on cast.
        /// </summary>
        public static void PlayFeatherStepCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.5f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_dodge");
            SpawnParticleBurst(pos, 20, new Color(0.55f, 0.95f, 0.88f, 0.88f), 0.18f, 0.75f, 1.2f, 3.2f, -0.35f, 0.5f, additive: true);
        }

        /// <summary>
        /// Teal ring to 2.8 m at the feet and a small rising burst.
        /// </summary>
        public static void PlayWaterWalkCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.2f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_dodge");
            SpawnExpandingRing(pos, 0.3f, 2.8f, 0.55f, 0.16f, new Color(0.35f, 0.92f, 0.85f, 0.85f));
            SpawnParticleBurst(pos + Vector3.up * 0.4f, 18, new Color(0.45f, 0.95f, 0.90f, 0.88f), 0.18f, 0.7f, 1.0f, 2.6f, -0.2f, 0.45f, additive: true);
        }

        /// <summary>
        /// Five rainbow beams drop from 22 m above onto the casting hand: the left held item if
        /// any, else the right, else a point above the right shoulder. Beams sit on a 0.1 m circle,
        /// 72 degrees apart, and run through the bolt system with two points each, so they reach
        /// the hand in 0.06 s and stay straight. Three colored bursts mark the hand.
        /// </summary>
        public static void PlayBifrostArrowCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 2.1f + player.transform.right * 0.25f;
            VisEquipment visEquip = player.GetComponent<VisEquipment>();
            if (visEquip != null)
            {
                GameObject leftItem = LeftItemInstanceField?.GetValue(visEquip) as GameObject;
                if (leftItem != null) pos = leftItem.transform.position;
                else
                {
                    GameObject rightItem = RightItemInstanceField?.GetValue(visEquip) as GameObject;
                    if (rightItem != null) pos = rightItem.transform.position;
                }
            }
            if (pos == Vector3.zero) return;

            PlaySfxSafe(pos, "sfx_lootspawn", "sfx_portal_teleport");
            EnsureSharedMaterials();
            Color[] colors =
            {
                new Color(1f, 0.25f, 0.25f, 0.95f),
                new Color(1f, 0.86f, 0.25f, 0.95f),
                new Color(0.28f, 0.96f, 0.55f, 0.95f),
                new Color(0.32f, 0.90f, 1f, 0.95f),
                new Color(0.70f, 0.45f, 1f, 0.95f)
            };
            for (int i = 0; i < colors.Length; i++)
            {
                float angle = i * (Mathf.PI * 2f / colors.Length);
                Vector3 offset = new Vector3(Mathf.Cos(angle) * 0.1f, 0f, Mathf.Sin(angle) * 0.1f);
                GameObject go = new GameObject("VikingHomage_BifrostHandBeam");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.SetPosition(0, pos + offset + Vector3.up * 22f);
                lr.SetPosition(1, pos + offset);
                lr.startWidth = 0.10f;
                lr.endWidth = 0.16f;
                lr.material = _lineMat;
                lr.startColor = colors[i];
                lr.endColor = colors[i];
                _activeBolts.Add(new ActiveBolt
                {
                    Go = go,
                    Line = lr,
                    Start = pos + offset + Vector3.up * 22f,
                    End = pos + offset,
                    TravelDuration = 0.06f,
                    Elapsed = 0f,
                    Duration = 0.6f,
                    JitterTimer = 99f
                });
            }
            SpawnParticleBurst(pos, 10, new Color(1f, 0.3f, 0.3f, 0.9f), 0.16f, 0.65f, 1.0f, 2.6f, -0.15f, 0.35f, additive: true);
            SpawnParticleBurst(pos, 10, new Color(1f, 0.88f, 0.25f, 0.9f), 0.16f, 0.65f, 1.0f, 2.6f, -0.15f, 0.35f, additive: true);
            SpawnParticleBurst(pos, 10, new Color(0.3f, 0.92f, 1f, 0.9f), 0.16f, 0.65f, 1.0f, 2.6f, -0.15f, 0.35f, additive: true);
        }

        /// <summary>
        /// Each call keeps the equipped bow or crossbow tinted with a cycling rainbow. Bows are
        /// read from the left-hand item and crossbows from the right. Materials are cloned once per
        /// weapon object; a new object restores the old one first, and an inactive state or missing
        /// object restores everything. Each call then sets the tint: color moves 28% toward it and
        /// emission gets 42% of it added to the saved value.
        /// </summary>
        public static void UpdateBifrostBowVfx(Player player, bool active)
        {
            GameObject bowObj = null;
            if (active && player != null && !player.IsDead())
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (weapon?.m_shared != null && (weapon.m_shared.m_skillType == Skills.SkillType.Bows || weapon.m_shared.m_skillType == Skills.SkillType.Crossbows))
                {
                    VisEquipment visEquip = player.GetComponent<VisEquipment>();
                    if (visEquip != null)
                    {
                        bowObj = weapon.m_shared.m_skillType == Skills.SkillType.Bows
                            ? LeftItemInstanceField?.GetValue(visEquip) as GameObject
                            : RightItemInstanceField?.GetValue(visEquip) as GameObject;
                    }
                }
            }
            if (!active || bowObj == null) { RestoreBifrostBowMaterials(); return; }
            if (bowObj != _bifrostBowGo)
            {
                RestoreBifrostBowMaterials();
                _bifrostBowGo = bowObj;
                Renderer[] renderers = bowObj.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    Material[] mats = r.sharedMaterials;
                    if (mats == null || mats.Length == 0) continue;
                    _bifrostBowOriginals[r] = mats;
                    Material[] clones = new Material[mats.Length];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        Material clone = new Material(mats[i]);
                        BifrostBowMatEntry entry = new BifrostBowMatEntry
                        {
                            Mat = clone,
                            HasColor = clone.HasProperty("_Color"),
                            OrigColor = clone.HasProperty("_Color") ? clone.GetColor("_Color") : Color.white,
                            HasEmission = clone.HasProperty("_EmissionColor"),
                            OrigEmission = clone.HasProperty("_EmissionColor") ? clone.GetColor("_EmissionColor") : Color.black
                        };
                        // Emission is switched on without a color here; the loop below sets it
                        // each call.
                        if (entry.HasEmission) clone.EnableKeyword("_EMISSION");
                        _bifrostBowClones.Add(entry);
                        clones[i] = clone;
                    }
                    r.sharedMaterials = clones;
                }
            }
            // Hue loops once every 1/0.35 ≈ 2.86 s. Example: at Time.time 2.0 the hue is 0.7, at
            // 72% saturation and full value.
            Color tint = Color.HSVToRGB((Time.time * 0.35f) % 1f, 0.72f, 1f);
            for (int i = 0; i < _bifrostBowClones.Count; i++)
            {
                BifrostBowMatEntry entry = _bifrostBowClones[i];
                if (entry.Mat == null) continue;
                if (entry.HasColor) entry.Mat.SetColor("_Color", Color.Lerp(entry.OrigColor, tint, 0.28f));
                if (entry.HasEmission) entry.Mat.SetColor("_EmissionColor", entry.OrigEmission + tint * 0.42f);
            }
        }

        /// <summary>
        /// Gives each bow renderer its original materials, destroys the clones and forgets the bow.
        /// </summary>
        private static void RestoreBifrostBowMaterials()
        {
            foreach (var kv in _bifrostBowOriginals)
            {
                if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            }
            _bifrostBowOriginals.Clear();
            for (int i = 0; i < _bifrostBowClones.Count; i++)
            {
                if (_bifrostBowClones[i].Mat != null) UnityEngine.Object.Destroy(_bifrostBowClones[i].Mat);
            }
            _bifrostBowClones.Clear();
            _bifrostBowGo = null;
        }

        /// <summary>
        /// Gold ring to 4.2 m at the feet and a pale rising burst.
        /// </summary>
        public static void PlaySanctuaryCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.25f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_dverger_heal_start", "sfx_potion_ready");
            SpawnExpandingRing(pos, 0.5f, 4.2f, 0.65f, 0.20f, new Color(1f, 0.88f, 0.45f, 0.85f));
            SpawnParticleBurst(pos + Vector3.up * 0.6f, 24, new Color(0.85f, 0.98f, 0.55f, 0.85f), 0.20f, 1.05f, 0.8f, 2.2f, -0.25f, 0.6f, additive: true);
        }

        /// <summary>
        /// Green ring to 4.5 m and a soft green burst.
        /// </summary>
        public static void PlayKinshipCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.25f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_boar_love", "sfx_dverger_heal_start");
            SpawnExpandingRing(pos, 0.5f, 4.5f, 0.65f, 0.18f, new Color(0.55f, 0.95f, 0.55f, 0.85f));
            SpawnParticleBurst(pos + Vector3.up * 0.6f, 22, new Color(0.75f, 1f, 0.62f, 0.88f), 0.18f, 0.95f, 0.8f, 2.2f, -0.2f, 0.55f, additive: true);
        }

        /// <summary>
        /// Gold ring to 5 m and a yellow rising burst.
        /// </summary>
        public static void PlayGoldenHarvestCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.25f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_lootspawn");
            SpawnExpandingRing(pos, 0.5f, 5f, 0.60f, 0.20f, new Color(1f, 0.86f, 0.30f, 0.88f));
            SpawnParticleBurst(pos + Vector3.up * 0.6f, 24, new Color(0.95f, 0.92f, 0.35f, 0.90f), 0.20f, 0.9f, 1.0f, 2.8f, -0.2f, 0.6f, additive: true);
        }

        /// <summary>
        /// Throttled like PlayForgefireSmelterSpark, with its own shared timer at 0.12 s.
        /// </summary>
        public static void PlayGoldenHarvestPickSpark(Vector3 pos)
        {
            if (pos == Vector3.zero) return;
            _harvestSparkTimer -= Time.deltaTime;
            if (_harvestSparkTimer > 0f) return;
            _harvestSparkTimer = 0.12f;
            SpawnParticleBurst(pos, 5, new Color(1f, 0.88f, 0.35f, 0.90f), 0.14f, 0.55f, 0.6f, 1.8f, -0.25f, 0.25f, additive: true);
        }

        /// <summary>
        /// Larger form of the arrow-cast beams: five beams 28 m tall on a 0.28 m circle, reaching
        /// the ground in 0.08 s and lasting 0.85 s, plus a ring and a gold burst.
        /// </summary>
        public static void PlayBifrostPillar(Vector3 groundPos, bool playSfx = true)
        {
            if (groundPos == Vector3.zero) return;
            if (playSfx) PlaySfxSafe(groundPos, "sfx_portal_teleport", "sfx_thunder");
            EnsureSharedMaterials();
            Color[] colors =
            {
                new Color(1f, 0.25f, 0.25f, 0.95f),
                new Color(1f, 0.86f, 0.25f, 0.95f),
                new Color(0.28f, 0.96f, 0.55f, 0.95f),
                new Color(0.32f, 0.90f, 1f, 0.95f),
                new Color(0.70f, 0.45f, 1f, 0.95f)
            };
            for (int i = 0; i < colors.Length; i++)
            {
                float angle = i * (Mathf.PI * 2f / colors.Length);
                Vector3 offset = new Vector3(Mathf.Cos(angle) * 0.28f, 0f, Mathf.Sin(angle) * 0.28f);
                GameObject go = new GameObject("VikingHomage_BifrostPillar");
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.SetPosition(0, groundPos + offset + Vector3.up * 28f);
                lr.SetPosition(1, groundPos + offset);
                lr.startWidth = 0.28f;
                lr.endWidth = 0.42f;
                lr.material = _lineMat;
                lr.startColor = colors[i];
                lr.endColor = colors[i];
                _activeBolts.Add(new ActiveBolt
                {
                    Go = go,
                    Line = lr,
                    Start = groundPos + offset + Vector3.up * 28f,
                    End = groundPos + offset,
                    TravelDuration = 0.08f,
                    Elapsed = 0f,
                    Duration = 0.85f,
                    JitterTimer = 99f
                });
            }
            SpawnExpandingRing(groundPos + Vector3.up * 0.15f, 0.4f, 4.2f, 0.7f, 0.26f, new Color(0.45f, 0.92f, 1f, 0.92f));
            SpawnParticleBurst(groundPos + Vector3.up * 1.0f, 32, new Color(1f, 0.88f, 0.45f, 0.92f), 0.24f, 0.95f, 1.5f, 4.8f, -0.30f, 0.65f, additive: true);
        }

        /// <summary>
        /// Wind-up effects for the charged spells share one pattern: sound, a short ring to about 3
        /// m at the feet and a burst at chest height.
        /// </summary>
        public static void PlayDreadCharge(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.9f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_wraith_alerted", "sfx_eikthyr_hit");
            SpawnExpandingRing(player.transform.position + Vector3.up * 0.2f, 0.3f, 3.2f, 0.45f, 0.18f, new Color(0.75f, 0.12f, 0.18f, 0.90f));
            SpawnParticleBurst(pos, 20, new Color(0.70f, 0.12f, 0.18f, 0.88f), 0.22f, 0.75f, 1.0f, 2.8f, -0.2f, 0.45f, additive: false);
        }

        public static void PlayChainLightningCharge(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 1.0f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_thunder", "sfx_eikthyr_hit");
            SpawnExpandingRing(player.transform.position + Vector3.up * 0.2f, 0.3f, 3.2f, 0.45f, 0.16f, new Color(0.45f, 0.88f, 1f, 0.9f));
            SpawnParticleBurst(pos, 22, new Color(0.55f, 0.92f, 1f, 0.95f), 0.18f, 0.7f, 1.4f, 3.6f, -0.2f, 0.45f, additive: true);
        }

        /// <summary>
        /// Sound and fast spark burst where a chain hit lands.
        /// </summary>
        public static void PlayChainLightningImpact(Vector3 pos)
        {
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_lightning", "sfx_eikthyr_hit");
            SpawnParticleBurst(pos, 20, new Color(0.45f, 0.88f, 1f, 0.95f), 0.24f, 0.48f, 2.5f, 6.2f, 0.2f, 0.2f, additive: true);
        }

        public static void PlayShockwaveCharge(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.9f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_eikthyr_hit", "sfx_anvil_hit");
            SpawnExpandingRing(player.transform.position + Vector3.up * 0.2f, 0.3f, 3.0f, 0.45f, 0.18f, new Color(1f, 0.42f, 0.18f, 0.9f));
            SpawnParticleBurst(pos, 20, new Color(1f, 0.55f, 0.22f, 0.92f), 0.20f, 0.7f, 1.2f, 3.2f, -0.2f, 0.45f, additive: true);
        }

        public static void PlayLifesparkCast(Player player)
        {
            if (player == null) return;
            Vector3 pos = player.transform.position + Vector3.up * 0.25f;
            if (pos == Vector3.zero) return;
            PlaySfxSafe(pos, "sfx_dverger_heal_start", "sfx_potion_ready");
            SpawnExpandingRing(pos, 0.4f, 3.2f, 0.55f, 0.18f, new Color(1f, 0.88f, 0.38f, 0.88f));
            SpawnParticleBurst(pos + Vector3.up * 0.7f, 24, new Color(1f, 0.90f, 0.45f, 0.92f), 0.20f, 0.95f, 1.0f, 2.8f, -0.25f, 0.55f, additive: true);
        }

        /// <summary>
        /// Spawns the first sound prefab among the candidates that exists in the scene, at pos with
        /// scale 3.5. If none spawns, or there is no scene or position, the first name is handed to
        /// VikingHubTheme.PlaySfx; an empty list plays nothing.
        /// </summary>
        private static void PlaySfxSafe(Vector3 pos, params string[] candidates)
        {
            if (pos != Vector3.zero && ZNetScene.instance != null)
            {
                for (int i = 0; i < candidates.Length; i++)
                    if (SpawnPrefabSafe(candidates[i], pos, Quaternion.identity, 3.5f)) return;
            }
            if (candidates.Length > 0) VikingHubTheme.PlaySfx(candidates[0]);
        }

        /// <summary>
        /// Green burst where an animal is fed.
        /// </summary>
        public static void PlayKinshipFeed(Vector3 pos)
        {
            if (pos == Vector3.zero) return;
            SpawnParticleBurst(pos, 16, new Color(0.55f, 1f, 0.55f, 0.9f), 0.20f, 0.85f, 0.8f, 2.2f, -0.2f, 0.4f, additive: true);
        }

        /// <summary>
        /// Keeps a flame effect on the held melee weapon while active. It is rebuilt only when the
        /// weapon object changes, checked through its parent; losing the weapon, the state or the
        /// player destroys it. It prefers a copy of the scene's burning prefab placed at
        /// ComputeWeaponBladePlacement's point, and falls back to a small particle flame.
        /// </summary>
        public static void UpdateFlamebladeVfx(Player player, bool active)
        {
            GameObject meleeObj = null;
            if (active && player != null && !player.IsDead() && IsMeleeWeaponEquipped(player))
            {
                VisEquipment visEquip = player.GetComponent<VisEquipment>();
                if (visEquip != null) meleeObj = RightItemInstanceField?.GetValue(visEquip) as GameObject;
            }
            if (!active || meleeObj == null)
            {
                if (_flamebladeGo != null) { UnityEngine.Object.Destroy(_flamebladeGo); _flamebladeGo = null; }
                return;
            }
            if (_flamebladeGo != null && _flamebladeGo.transform.parent == meleeObj.transform) return;
            if (_flamebladeGo != null) UnityEngine.Object.Destroy(_flamebladeGo);

            ComputeWeaponBladePlacement(meleeObj, out Vector3 posInWeapon, out float scale);

            GameObject burnPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Burning") : null;
            if (burnPrefab != null)
            {
                _flamebladeGo = UnityEngine.Object.Instantiate(burnPrefab, meleeObj.transform, false);
                _flamebladeGo.name = "VikingHomage_FlamebladeVfx";
                _flamebladeGo.transform.localPosition = posInWeapon;
                _flamebladeGo.transform.localRotation = Quaternion.identity;
                _flamebladeGo.transform.localScale = Vector3.one * scale;
                // The copy loses its TimedDestruction, ZNetView and ZSFX components, leaving
                // particles and lights that stay until this class destroys them.
                foreach (TimedDestruction td in _flamebladeGo.GetComponentsInChildren<TimedDestruction>(true))
                    UnityEngine.Object.Destroy(td);
                foreach (ZNetView nv in _flamebladeGo.GetComponentsInChildren<ZNetView>(true))
                    UnityEngine.Object.Destroy(nv);
                foreach (ZSFX zsfx in _flamebladeGo.GetComponentsInChildren<ZSFX>(true))
                    UnityEngine.Object.Destroy(zsfx);
                // Hierarchy scaling makes the particles follow the scale set above; sizes drop to
                // 72%, emission to 55%, and lights to 45% intensity and 65% range.
                foreach (ParticleSystem ps in _flamebladeGo.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = true;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.startSizeMultiplier *= 0.72f;
                    var emission = ps.emission;
                    emission.rateOverTimeMultiplier *= 0.55f;
                }
                foreach (Light light in _flamebladeGo.GetComponentsInChildren<Light>(true))
                {
                    light.intensity *= 0.45f;
                    light.range *= 0.65f;
                }
                return;
            }

            // Fallback when the prefab is missing: orange flame at 24 per second living up to 0.5
            // s, capped at 32 particles.
            EnsureSharedMaterials();
            _flamebladeGo = new GameObject("VikingHomage_FlamebladeVfx");
            _flamebladeGo.transform.SetParent(meleeObj.transform, false);
            _flamebladeGo.transform.localPosition = posInWeapon;
            ParticleSystem flamePs = _flamebladeGo.AddComponent<ParticleSystem>();
            var flameMain = flamePs.main;
            flameMain.loop = true;
            flameMain.playOnAwake = true;
            flameMain.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            flameMain.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
            flameMain.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.1f);
            flameMain.startColor = new Color(1f, 0.45f, 0.12f, 0.85f);
            flameMain.simulationSpace = ParticleSystemSimulationSpace.World;
            flameMain.maxParticles = 32;
            var flameEm = flamePs.emission;
            flameEm.enabled = true;
            flameEm.rateOverTime = 24f;
            var flameSh = flamePs.shape;
            flameSh.enabled = true;
            flameSh.shapeType = ParticleSystemShapeType.Sphere;
            flameSh.radius = 0.12f;
            _flamebladeGo.GetComponent<ParticleSystemRenderer>().material = _additiveParticleMat;
        }

        /// <summary>
        /// Finds a flame point and size in the weapon's local space. Each mesh or skinned
        /// renderer's local bounds become eight corners mapped into weapon space and merged into
        /// one box; renderers with no bounds are skipped. The longest axis is taken as the blade (x
        /// wins ties, then z, then y). The center is pushed 22% of that length further out on the
        /// side it already lies, and scale is 28% of the longest size, clamped to 0.14–0.34.
        /// </summary>
        private static void ComputeWeaponBladePlacement(GameObject weaponObj, out Vector3 localPos, out float scale)
        {
            Bounds bounds = new Bounds();
            bool hasBounds = false;
            Renderer[] renderers = weaponObj.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Bounds localBounds;
                if (r is MeshRenderer mr)
                    localBounds = mr.GetComponent<MeshFilter>()?.sharedMesh != null ? mr.GetComponent<MeshFilter>().sharedMesh.bounds : new Bounds();
                else if (r is SkinnedMeshRenderer smr)
                    localBounds = smr.localBounds;
                else
                    localBounds = new Bounds();
                if (localBounds.size == Vector3.zero) continue;
                // Renderer space to weapon space, so child meshes with their own transforms line
                // up in one box.
                Matrix4x4 toWeaponLocal = weaponObj.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                Vector3 boundsCenter = localBounds.center;
                Vector3 ext = localBounds.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 corner = boundsCenter + new Vector3(ext.x * sx, ext.y * sy, ext.z * sz);
                            Vector3 wp = toWeaponLocal.MultiplyPoint3x4(corner);
                            if (!hasBounds)
                            {
                                bounds = new Bounds(wp, Vector3.zero);
                                hasBounds = true;
                            }
                            else
                                bounds.Encapsulate(wp);
                        }
            }

            // No usable bounds: a default point 0.45 m up the weapon and scale 0.3.
            if (!hasBounds)
            {
                localPos = new Vector3(0f, 0.45f, 0f);
                scale = 0.30f;
                return;
            }

            Vector3 size = bounds.size;
            Vector3 center = bounds.center;
            int axis = 1;
            if (size.x >= size.y && size.x >= size.z) axis = 0;
            else if (size.z >= size.x && size.z >= size.y) axis = 2;

            float maxDim = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Example: size (0.1, 1.2, 0.05) with center y = 0.5 picks y, moves the center to 0.5
            // + 0.264 = 0.764 and gives scale 1.2 × 0.28 = 0.336.
            float sign = center[axis] >= 0f ? 1f : -1f;
            center[axis] += sign * (size[axis] * 0.22f);
            localPos = center;
            scale = Mathf.Clamp(maxDim * 0.28f, 0.14f, 0.34f);
        }

        /// <summary>
        /// True only for one- or two-handed weapon item types whose skill is not none, unarmed,
        /// bow, crossbow or one of the two magic skills.
        /// </summary>
        private static bool IsMeleeWeaponEquipped(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null) return false;
            switch (weapon.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    switch (weapon.m_shared.m_skillType)
                    {
                        case Skills.SkillType.None:
                        case Skills.SkillType.Unarmed:
                        case Skills.SkillType.Bows:
                        case Skills.SkillType.Crossbows:
                        case Skills.SkillType.ElementalMagic:
                        case Skills.SkillType.BloodMagic:
                            return false;
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a soft gold particle aura around the player once and keeps it while active; when
        /// the state ends it is destroyed at once, particles included.
        /// </summary>
        public static void UpdateSanctuaryVfx(Player player, bool active)
        {
            if (!active || player == null || player.IsDead())
            {
                if (_sanctuaryGo != null) { UnityEngine.Object.Destroy(_sanctuaryGo); _sanctuaryGo = null; }
                return;
            }
            if (_sanctuaryGo != null) return;
            EnsureSharedMaterials();

            _sanctuaryGo = new GameObject("VikingHomage_SanctuaryVfx");
            _sanctuaryGo.transform.SetParent(player.transform, false);
            _sanctuaryGo.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            ParticleSystem ps = _sanctuaryGo.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.28f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
            main.startColor = new Color(1f, 0.86f, 0.45f, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 24;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 8f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.8f;
            _sanctuaryGo.GetComponent<ParticleSystemRenderer>().material = _additiveParticleMat;
        }

        /// <summary>
        /// Instantiates a named scene prefab at pos. Returns false without spawning for a zero
        /// position, no scene or an unknown name. Scale is applied only when it differs from 1 by
        /// more than 0.01, and an instance whose root lacks TimedDestruction is destroyed after
        /// fallbackDestroySec.
        /// </summary>
        private static bool SpawnPrefabSafe(string prefabName, Vector3 pos, Quaternion rot, float scale, float fallbackDestroySec = 5f)
        {
            if (pos == Vector3.zero) return false;
            if (ZNetScene.instance == null) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return false;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (Mathf.Abs(scale - 1.0f) > 0.01f) instance.transform.localScale = Vector3.one * scale;
            if (instance.GetComponent<TimedDestruction>() == null) UnityEngine.Object.Destroy(instance, fallbackDestroySec);
            return true;
        }

        /// <summary>
        /// One-shot burst: emission is off and count particles are emitted at once from a sphere of
        /// spawnRadius, at least 0.05 m. Sizes vary from 65% to 125% of size, alpha fades linearly
        /// to zero, and a negative gravityMod makes particles drift upward. The object is destroyed
        /// half a second after the particle lifetime; maxParticles leaves four spare over count.
        /// </summary>
        private static void SpawnParticleBurst(Vector3 pos, int count, Color color, float size, float lifetime, float minSpeed, float maxSpeed, float gravityMod, float spawnRadius, bool additive)
        {
            if (pos == Vector3.zero) return;
            EnsureSharedMaterials();
            GameObject burstGo = new GameObject("VikingHomage_ParticleBurst");
            burstGo.transform.position = pos;
            ParticleSystem burst = burstGo.AddComponent<ParticleSystem>();
            var main = burst.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = lifetime;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.65f, size * 1.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
            main.startColor = color;
            main.gravityModifier = gravityMod;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = count + 4;
            var em = burst.emission;
            em.enabled = false;
            var sh = burst.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = Mathf.Max(0.05f, spawnRadius);
            var col = burst.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            burst.GetComponent<ParticleSystemRenderer>().material = additive ? _additiveParticleMat : _alphaParticleMat;
            burst.Emit(count);
            UnityEngine.Object.Destroy(burstGo, lifetime + 0.5f);
        }

        /// <summary>
        /// Registers a 36-point closed circle in the XZ plane for UpdateRings to grow from
        /// startRadius to endRadius over duration while fading.
        /// </summary>
        private static void SpawnExpandingRing(Vector3 center, float startRadius, float endRadius, float duration, float width, Color color)
        {
            if (center == Vector3.zero) return;
            EnsureSharedMaterials();
            GameObject ringGo = new GameObject("VikingHomage_ExpandingRing");
            ringGo.transform.position = center;
            LineRenderer lr = ringGo.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = 36;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.material = _lineMat;
            lr.startColor = color;
            lr.endColor = color;
            ActiveRing ring = new ActiveRing
            {
                Go = ringGo,
                Line = lr,
                Center = center,
                StartRadius = startRadius,
                EndRadius = endRadius,
                Elapsed = 0f,
                Duration = duration,
                BaseColor = color
            };
            SetRingPositions(ring, startRadius);
            _activeRings.Add(ring);
        }

        /// <summary>
        /// Points sit every 10 degrees (360 / 36) at the given radius, level with Center.
        /// </summary>
        private static void SetRingPositions(ActiveRing ring, float radius)
        {
            int segments = ring.Line.positionCount;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * (Mathf.PI * 2f / segments);
                Vector3 p = ring.Center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                ring.Line.SetPosition(i, p);
            }
        }

        /// <summary>
        /// Each ring grows along an ease-out curve, fast then slow, and its alpha falls linearly to
        /// zero. Example: at t = 0.5 eased is 0.75, so a ring from 0.6 m to 4 m is at 0.6 + 0.75 ×
        /// 3.4 = 3.15 m with half its alpha.
        /// </summary>
        private static void UpdateRings(float dt)
        {
            for (int i = _activeRings.Count - 1; i >= 0; i--)
            {
                ActiveRing ring = _activeRings[i];
                ring.Elapsed += dt;
                if (ring.Elapsed >= ring.Duration || ring.Go == null)
                {
                    if (ring.Go != null) UnityEngine.Object.Destroy(ring.Go);
                    _activeRings.RemoveAt(i);
                    continue;
                }
                float t = ring.Elapsed / ring.Duration;
                float eased = 1f - (1f - t) * (1f - t);
                float radius = Mathf.Lerp(ring.StartRadius, ring.EndRadius, eased);
                SetRingPositions(ring, radius);
                Color c = ring.BaseColor;
                c.a = ring.BaseColor.a * (1f - t);
                ring.Line.startColor = c;
                ring.Line.endColor = c;
            }
        }

        /// <summary>
        /// Registers a 12-point jagged bolt that grows from start to end over 0.14 s and fades out
        /// by duration; it begins collapsed at start.
        /// </summary>
        private static void SpawnLightningBolt(Vector3 start, Vector3 end, float duration)
        {
            if (start == Vector3.zero || end == Vector3.zero) return;
            EnsureSharedMaterials();
            GameObject boltGo = new GameObject("VikingHomage_LightningBolt");
            LineRenderer lr = boltGo.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 12;
            lr.startWidth = 0.14f;
            lr.endWidth = 0.08f;
            lr.material = _lineMat;
            Color bright = new Color(0.65f, 0.92f, 1f, 1f);
            lr.startColor = bright;
            lr.endColor = bright;
            ActiveBolt bolt = new ActiveBolt
            {
                Go = boltGo,
                Line = lr,
                Start = start,
                End = end,
                TravelDuration = 0.14f,
                Elapsed = 0f,
                Duration = duration,
                JitterTimer = 0f
            };
            SetBoltPositions(bolt, start);
            _activeBolts.Add(bolt);
        }

        /// <summary>
        /// Lays the points on the line from Start to currentEnd and jitters each interior point up
        /// to 0.35 m along two axes at right angles to it; the endpoints stay exact. A
        /// near-vertical line gives a tiny cross product with up, so right falls back to world X; a
        /// zero-length line uses forward as its direction. Each call re-randomizes the jitter.
        /// </summary>
        private static void SetBoltPositions(ActiveBolt bolt, Vector3 currentEnd)
        {
            int count = bolt.Line.positionCount;
            Vector3 dir = currentEnd - bolt.Start;
            Vector3 right = Vector3.Cross(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward, Vector3.up);
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward, right).normalized;
            for (int i = 0; i < count; i++)
            {
                float f = i / (float)(count - 1);
                Vector3 basePos = Vector3.Lerp(bolt.Start, currentEnd, f);
                if (i > 0 && i < count - 1)
                {
                    float jr = UnityEngine.Random.Range(-0.35f, 0.35f);
                    float ju = UnityEngine.Random.Range(-0.35f, 0.35f);
                    basePos += right * jr + up * ju;
                }
                bolt.Line.SetPosition(i, basePos);
            }
        }

        /// <summary>
        /// The head moves from Start to End over TravelDuration, re-jittering each frame while
        /// moving and every 0.055 s after. Alpha stays full until 0.15 s after arrival, then falls
        /// linearly to zero at Duration. Example for a 0.6 s bolt: the fade starts at 0.29 s, and
        /// at 0.445 s alpha is 1 − 0.155 / 0.31 = 0.5.
        /// </summary>
        private static void UpdateBolts(float dt)
        {
            for (int i = _activeBolts.Count - 1; i >= 0; i--)
            {
                ActiveBolt bolt = _activeBolts[i];
                bolt.Elapsed += dt;
                if (bolt.Elapsed >= bolt.Duration || bolt.Go == null)
                {
                    if (bolt.Go != null) UnityEngine.Object.Destroy(bolt.Go);
                    _activeBolts.RemoveAt(i);
                    continue;
                }
                float travelT = Mathf.Clamp01(bolt.Elapsed / bolt.TravelDuration);
                Vector3 current = Vector3.Lerp(bolt.Start, bolt.End, travelT);
                bolt.JitterTimer -= dt;
                if (travelT < 1f || bolt.JitterTimer <= 0f)
                {
                    bolt.JitterTimer = 0.055f;
                    SetBoltPositions(bolt, current);
                }
                float fadeStart = bolt.TravelDuration + 0.15f;
                float fadeAlpha = bolt.Elapsed <= fadeStart
                    ? 1f
                    : Mathf.Clamp01(1f - (bolt.Elapsed - fadeStart) / Mathf.Max(0.01f, bolt.Duration - fadeStart));
                Color c = bolt.Line.endColor;
                c.a = fadeAlpha;
                bolt.Line.startColor = c;
                bolt.Line.endColor = c;
            }
        }

        /// <summary>
        /// Builds the shared texture and materials on first use and again after Cleanup. The
        /// texture is a 32×32 white disc whose alpha is (1 − distance from center)², so a pixel
        /// halfway to the edge has alpha 0.25 and the corners 0. All three materials use the
        /// Sprites/Default shader, the additive one with source-alpha/one blending. If that shader
        /// cannot be found the materials stay null and the check repeats on the next call.
        /// </summary>
        private static void EnsureSharedMaterials()
        {
            if (_softParticleTex == null)
            {
                const int size = 32;
                _softParticleTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                _softParticleTex.hideFlags = HideFlags.HideAndDontSave;
                _softParticleTex.wrapMode = TextureWrapMode.Clamp;
                const float center = (size - 1) * 0.5f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x - center) / center;
                        float dy = (y - center) / center;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        float alpha = Mathf.Clamp01(1f - dist);
                        alpha *= alpha;
                        _softParticleTex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                }
                _softParticleTex.Apply();
            }

            Shader spriteShader = Shader.Find("Sprites/Default");
            if (_additiveParticleMat == null && spriteShader != null)
            {
                _additiveParticleMat = new Material(spriteShader);
                _additiveParticleMat.hideFlags = HideFlags.HideAndDontSave;
                _additiveParticleMat.mainTexture = _softParticleTex;
                _additiveParticleMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _additiveParticleMat.SetInt("_DstBlend", (int)BlendMode.One);
            }
            if (_alphaParticleMat == null && spriteShader != null)
            {
                _alphaParticleMat = new Material(spriteShader);
                _alphaParticleMat.hideFlags = HideFlags.HideAndDontSave;
                _alphaParticleMat.mainTexture = _softParticleTex;
            }
            if (_lineMat == null && spriteShader != null)
            {
                _lineMat = new Material(spriteShader);
                _lineMat.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        /// <summary>
        /// Per-effect state kept as classes, not structs: the update loops read an entry from its
        /// list and change its fields in place, which reaches the stored entry only because it is a
        /// reference.
        /// </summary>
        private sealed class ActiveRing
        {
            public GameObject Go;
            public LineRenderer Line;
            public Vector3 Center;
            public float StartRadius;
            public float EndRadius;
            public float Elapsed;
            public float Duration;
            public Color BaseColor;
        }

        /// <summary>
        /// TravelDuration is how long the head takes to reach End; JitterTimer counts down to the
        /// next re-jitter once it has.
        /// </summary>
        private sealed class ActiveBolt
        {
            public GameObject Go;
            public LineRenderer Line;
            public Vector3 Start;
            public Vector3 End;
            public float TravelDuration;
            public float Elapsed;
            public float Duration;
            public float JitterTimer;
        }

        /// <summary>
        /// StartAngle spaces the ribbons of one cast around the center.
        /// </summary>
        private sealed class ActiveVortexRibbon
        {
            public GameObject Go;
            public LineRenderer Line;
            public Vector3 Center;
            public float StartAngle;
            public float Elapsed;
            public float Duration;
        }

        /// <summary>
        /// Values the steel fade returns to; the Has* flags record which properties the clone's
        /// shader has, and TexRestored makes the original texture return only once.
        /// </summary>
        private sealed class SteelMatEntry
        {
            public Material Mat;
            public Texture OrigMainTex;
            public Color OrigColor;
            public bool HasColor;
            public Color OrigSkinColor;
            public bool HasSkinColor;
            public Color OrigEmission;
            public bool HasEmission;
            public bool TexRestored;
        }

        /// <summary>
        /// Saved color and emission that the rainbow tint is applied on top of each call.
        /// </summary>
        private sealed class BifrostBowMatEntry
        {
            public Material Mat;
            public Color OrigColor;
            public bool HasColor;
            public Color OrigEmission;
            public bool HasEmission;
        }
    }
}
