/*
 * Runs every god-granted spell for the local game session from one static class that holds all
 * shared state. TryCast checks whether a cast is allowed, starts an emote and a short cast lock,
 * then calls ExecuteSpell. ExecuteSpell spends favor and does one of three things: applies a
 * blessing status effect under a rotating cap, runs an effect at once, or queues a delayed
 * PendingCast. Update must be called once per frame. It advances the lock, the queued casts, the
 * recall arrival, the regrowth heal-over-time, the arrow ride, lightning bounces and staged
 * terrain erosion. UpdateRavenEyeCamera flies a detached camera, Cleanup resets everything, and
 * private game members are reached through reflection handles cached once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingLib.UI.Hub;
using VikingHomage.UI;

namespace VikingHomage.Spells
{
    public static class SpellCaster
    {
        /// <summary>
        /// Player held in the casting lock. TryCast sets it, and Update clears it on death, after
        /// the emote ends once the grace time has passed, or at the safety limit.
        /// </summary>
        private static Player _castLockPlayer;
        private static float _castLockElapsed;
        /// <summary>
        /// Shortest time the lock is held, even if the emote ends sooner. Raven's Eye also uses it
        /// as the delay before its cancel keys are read.
        /// </summary>
        private const float CastLockMinGrace = 0.35f;
        /// <summary>
        /// Upper bound in seconds after which Update drops the lock even if the player is still in
        /// an emote.
        /// </summary>
        private const float CastLockMaxSafety = 3.5f;

        /// <summary>
        /// Returns false for a null or dead player. Otherwise true while the cast lock, an active
        /// Raven's Eye or an arrow ride belongs to this player. TryCast uses it to refuse
        /// overlapping casts.
        /// </summary>
        public static bool IsCasting(Player player)
        {
            if (player == null || player.IsDead()) return false;
            return (_castLockPlayer == player) || (IsRavenEyeActive && _ravenPlayer == player) || IsRidingBifrostArrow(player);
        }

        /// <summary>
        /// Maps each feared character to the Time.time at which its fear ends. Expiry is checked on
        /// read; in this class, entries are removed only by Cleanup.
        /// </summary>
        private static readonly Dictionary<Character, float> FearedEnemies = new Dictionary<Character, float>();
        /// <summary>
        /// Expiry times for the 180 second "harmed by the player" window that MarkHarmedByPlayer
        /// sets.
        /// </summary>
        private static readonly Dictionary<Character, float> HarmedByPlayer = new Dictionary<Character, float>();
        /// <summary>
        /// Expiry times for the 0.75 second window after a Flameblade hit.
        /// </summary>
        private static readonly Dictionary<Character, float> FlamebladeTargets = new Dictionary<Character, float>();
        /// <summary>
        /// Spells whose effect fires after a short delay. Update counts each Timer down and
        /// dispatches by spell id.
        /// </summary>
        private static readonly List<PendingCast> _pendingCasts = new List<PendingCast>();
        /// <summary>
        /// Blessing status-effect hashes in the order they were applied, oldest first.
        /// ApplyBlessing evicts from the front when the cap is reached. It is a single list, not
        /// one per player.
        /// </summary>
        private static readonly List<int> _activeBlessingOrder = new List<int>();

        /// <summary>
        /// Heal-over-time state for one player. TriggerRegrowth fills it and Update drains it,
        /// healing once per second for 15 seconds.
        /// </summary>
        private static Player _regrowthHotPlayer;
        private static float _regrowthHotRemaining;
        private static float _regrowthHotTickTimer;
        /// <summary>
        /// Total amount to heal over the whole effect. Each one-second tick heals a fifteenth of
        /// it.
        /// </summary>
        private static float _regrowthHotTotalHeal;

        /// <summary>
        /// Player waiting for the arrival effects after CastRecall teleports them. The wait lasts
        /// at least 0.25 s and ends once teleporting is over, or after a 12 s timeout or death.
        /// </summary>
        private static Player _pendingRecallArrivalPlayer;
        private static bool _pendingRecallArrivalWait;
        private static float _pendingRecallArrivalTimeout;
        private static float _pendingRecallArrivalElapsed;

        /// <summary>
        /// Player landed by an arrow ride and the Time.time until which IsBifrostFallImmune reports
        /// true. The window is 2.5 s.
        /// </summary>
        private static Player _bifrostFallImmunePlayer;
        private static float _bifrostFallImmuneUntil;

        /// <summary>
        /// Countdown that limits the Hugin hint check to once every 2 seconds in Update.
        /// </summary>
        private static float _huginCheckTimer;
        /// <summary>
        /// Name of the tutorial entry registered and shown by TryShowHuginReadyHint.
        /// HaveSeenTutorial checks it so the hint appears only once.
        /// </summary>
        private const string HuginReadyTutorialKey = "vikinghomage_eikthyr_ready";
        /// <summary>
        /// Reflection handles to non-public game members, resolved once through Harmony's
        /// AccessTools. Every use below goes through ?., so a member that cannot be resolved makes
        /// that step a no-op rather than throwing.
        /// </summary>
        private static readonly MethodInfo MinimapExploreMethod = AccessTools.Method(typeof(Minimap), nameof(Minimap.Explore),
            new Type[] { typeof(Vector3), typeof(float) });
        private static readonly MethodInfo PlayerStopEmoteMethod = AccessTools.Method(typeof(Player), nameof(Player.StopEmote));
        private static readonly MethodInfo ZoneSystemPokeLocalZoneMethod = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone",
            new Type[] { typeof(Vector2s) });
        /// <summary>
        /// Written with the current height while riding an arrow and again on landing, so the
        /// character's tracked air altitude follows the teleported position.
        /// </summary>
        private static readonly FieldInfo CharacterMaxAirAltitudeField = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        private static readonly FieldInfo GameCameraCamField = AccessTools.Field(typeof(GameCamera), "m_camera");
        private static readonly FieldInfo GameCameraSkyCamField = AccessTools.Field(typeof(GameCamera), "m_skyCamera");
        /// <summary>
        /// Private TerrainComp arrays and its Save method. CastErosion reads them and Update writes
        /// into them over several steps.
        /// </summary>
        private static readonly FieldInfo HmapField = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo WidthField = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo LevelDeltaField = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo SmoothDeltaField = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo ModifiedHeightField = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo PaintMaskField = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo ModifiedPaintField = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo NviewField = AccessTools.Field(typeof(TerrainComp), "m_nview");
        private static readonly MethodInfo SaveMethod = AccessTools.Method(typeof(TerrainComp), "Save");
        /// <summary>
        /// Plant members that TryBoostNewlyPlanted uses to read grow time and plant age and to
        /// reach the network view.
        /// </summary>
        private static readonly MethodInfo PlantGrowTimeMethod = AccessTools.Method(typeof(Plant), "GetGrowTime");
        private static readonly MethodInfo PlantTimeSinceMethod = AccessTools.Method(typeof(Plant), "TimeSincePlanted");
        private static readonly FieldInfo PlantNviewField = AccessTools.Field(typeof(Plant), "m_nview");
        /// <summary>
        /// Humanoid equipment slots. CastReforge reads them to find the equipped items to repair.
        /// </summary>
        private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo HelmetField = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
        private static readonly FieldInfo ChestField = AccessTools.Field(typeof(Humanoid), "m_chestItem");
        private static readonly FieldInfo LegField = AccessTools.Field(typeof(Humanoid), "m_legItem");
        private static readonly FieldInfo ShoulderField = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");
        private static readonly FieldInfo UtilityField = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
        /// <summary>
        /// Renderers that StartBifrostArrowRide turned off. Only these are turned back on when the
        /// ride ends.
        /// </summary>
        private static readonly List<Renderer> _hiddenRideRenderers = new List<Renderer>();
        /// <summary>
        /// Public sets that other code may add to. The golden harvest routines prune destroyed
        /// entries from the pickable and item-drop sets before use.
        /// </summary>
        public static readonly HashSet<Plant> TrackedPlants = new HashSet<Plant>();
        public static readonly HashSet<Pickable> TrackedPickables = new HashSet<Pickable>();
        public static readonly HashSet<ItemDrop> TrackedItemDrops = new HashSet<ItemDrop>();
        /// <summary>
        /// Lightning chains and erosions in progress, each advanced by its own loop in Update.
        /// </summary>
        private static readonly List<ActiveLightningChain> _activeChains = new List<ActiveLightningChain>();
        private static readonly List<ActiveErosion> _activeErosions = new List<ActiveErosion>();

        private static Projectile _ridingArrow;
        private static Player _ridingPlayer;
        /// <summary>
        /// Last known arrow tip. It is the fallback landing point when the arrow object is gone or
        /// the hit point is Vector3.zero.
        /// </summary>
        private static Vector3 _ridingLastPos;
        private static GameObject _ridingTrailGo;
        private static Collider _hiddenRideCollider;
        /// <summary>
        /// Rigidbody kinematic flag captured at ride start and restored on landing.
        /// </summary>
        private static bool _wasRideKinematic;

        /// <summary>
        /// Countdown that runs TickGoldenHarvest every 0.25 s while the Golden Harvest effect is
        /// active.
        /// </summary>
        private static float _goldenHarvestTimer;

        private static Player _ravenPlayer;
        private static Vector3 _ravenPos;
        private static Vector3 _ravenVel;
        private static float _ravenYaw;
        private static float _ravenPitch;
        private static float _ravenRoll;
        /// <summary>
        /// Extra field of view in degrees, eased toward 7 while running and toward 0 otherwise,
        /// then scaled by _ravenBlend before it is applied.
        /// </summary>
        private static float _ravenFovOffset;
        /// <summary>
        /// Seconds of flight left. It counts down only while not exiting, and reaching zero starts
        /// the exit blend.
        /// </summary>
        private static float _ravenRemaining;
        private static float _ravenElapsed;
        /// <summary>
        /// Camera blend from 0 (normal camera) to 1 (raven view). It rises at 1/0.55 per second and
        /// falls at 1/0.5 per second during exit.
        /// </summary>
        private static float _ravenBlend;
        private static bool _ravenExiting;
        private static float _ravenExploreTimer;
        /// <summary>
        /// Tether radius around the body. It starts at 300 and is replaced by the spell's Range on
        /// each cast.
        /// </summary>
        private static float _ravenMaxRange = 300f;
        private static Vector3 _ravenBodyAnchor;       // Body position at cast time; the body stays there
        private static float _ravenHomePokeTimer;  // Periodically pokes body's zone while camera is away
        /// <summary>
        /// Public flag that CancelRavenEye resets to false.
        /// </summary>
        public static bool InRavenCameraScope;

        /// <summary>
        /// Stays true through the exit blend until the blend falls to 0.001. For example,
        /// cancelling at blend 0.6 keeps it true for about 0.3 s while the camera returns.
        /// </summary>
        public static bool IsRavenEyeActive => _ravenPlayer != null && (_ravenRemaining > 0f || (_ravenExiting && _ravenBlend > 0.001f));
        /// <summary>
        /// True only after the rise passes 0.35, which is about 0.19 s after casting at the 0.55 s
        /// rise rate, and never during exit.
        /// </summary>
        public static bool IsRavenCameraAway => IsRavenEyeActive && !_ravenExiting && _ravenBlend > 0.35f;
        public static Vector3 RavenEyePosition => _ravenPos;

        public static bool IsRidingBifrostArrow(Player player) =>
            player != null && _ridingPlayer == player && _ridingArrow != null;

        /// <summary>
        /// Null, unknown or expired characters count as not feared. The stored value is an absolute
        /// Time.time deadline.
        /// </summary>
        public static bool IsFeared(Character c) =>
            c != null && FearedEnemies.TryGetValue(c, out float until) && Time.time < until;

        /// <summary>
        /// Every call restarts the 180 second window from the current time.
        /// </summary>
        public static void MarkHarmedByPlayer(Character c)
        {
            if (c != null)
                HarmedByPlayer[c] = Time.time + 180f;
        }

        public static bool WasHarmedByPlayer(Character c) =>
            c != null && HarmedByPlayer.TryGetValue(c, out float until) && Time.time < until;

        /// <summary>
        /// Every call restarts the 0.75 second window, so hits close together keep the target
        /// marked.
        /// </summary>
        public static void MarkFlamebladeTarget(Character c)
        {
            if (c != null)
                FlamebladeTargets[c] = Time.time + 0.75f;
        }

        public static bool WasRecentlyFlamebladeHit(Character c) =>
            c != null && FlamebladeTargets.TryGetValue(c, out float until) && Time.time < until;

        public static bool IsBifrostFallImmune(Player player) =>
            player != null && _bifrostFallImmunePlayer == player && Time.time < _bifrostFallImmuneUntil;

        /// <summary>
        /// Starts a ride: the owner is hidden, made non-colliding and kinematic, and Update then
        /// pins them to the arrow tip every frame. An earlier ride is ended at its last position
        /// first, so only one ride exists at a time. The trail object is passed to
        /// EndBifrostArrowRide, which detaches it.
        /// </summary>
        public static void StartBifrostArrowRide(Projectile arrow, Player owner, GameObject trailGo)
        {
            if (arrow == null || owner == null) return;
            if (_ridingPlayer != null)
                EndBifrostArrowRide(_ridingLastPos, Vector3.up);

            SpellVfxManager.PlayBifrostBeam(owner.transform.position, true);

            _hiddenRideRenderers.Clear();
            // Only renderers that are enabled now are turned off and recorded, so ones that were
            // already hidden stay hidden after the ride.
            foreach (Renderer r in owner.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    _hiddenRideRenderers.Add(r);
                }
            }
            // The collider is kept only if this method disabled it, so EndBifrostArrowRide
            // re-enables only what was switched off here.
            _hiddenRideCollider = owner.GetCollider();
            if (_hiddenRideCollider != null && _hiddenRideCollider.enabled)
                _hiddenRideCollider.enabled = false;
            else
                _hiddenRideCollider = null;

            // A kinematic body with zero velocity stops physics from fighting the per-frame
            // position writes in Update.
            Rigidbody rb = owner.GetComponent<Rigidbody>();
            if (rb != null)
            {
                _wasRideKinematic = rb.isKinematic;
                rb.isKinematic = true;
                rb.linearVelocity = Vector3.zero;
            }

            _ridingArrow = arrow;
            _ridingPlayer = owner;
            _ridingLastPos = arrow.transform.position;
            _ridingTrailGo = trailGo;
        }

        /// <summary>
        /// Ignores any arrow other than the one being ridden. A hitPoint of Vector3.zero counts as
        /// no hit point and falls back to the last tip position.
        /// </summary>
        public static void CompleteBifrostArrow(Projectile arrow, Vector3 hitPoint, Vector3 normal)
        {
            if (arrow == null || arrow != _ridingArrow) return;
            Vector3 land = hitPoint != Vector3.zero ? hitPoint : _ridingLastPos;
            EndBifrostArrowRide(land, normal);
        }

        /// <summary>
        /// The ride fields are cleared first, so IsRidingBifrostArrow and IsCasting turn false
        /// before any landing work is done.
        /// </summary>
        private static void EndBifrostArrowRide(Vector3 landPoint, Vector3 normal)
        {
            Player riding = _ridingPlayer;
            GameObject trail = _ridingTrailGo;
            _ridingArrow = null;
            _ridingPlayer = null;
            _ridingTrailGo = null;

            SpellVfxManager.DetachRainbowTrail(trail);

            for (int i = 0; i < _hiddenRideRenderers.Count; i++)
            {
                if (_hiddenRideRenderers[i] != null)
                    _hiddenRideRenderers[i].enabled = true;
            }
            _hiddenRideRenderers.Clear();
            if (_hiddenRideCollider != null)
            {
                _hiddenRideCollider.enabled = true;
                _hiddenRideCollider = null;
            }

            // Landing is pushed 0.65 along the surface normal and raised 0.3, then kept at least
            // 0.35 above the ground. Example: a wall hit at (10,5,0) with normal (-1,0,0) gives
            // (9.35,5.3,0), and ground at 5.2 raises it to 5.55.
            Vector3 dest = landPoint + (normal.sqrMagnitude > 0.01f ? normal.normalized * 0.65f : Vector3.zero) + Vector3.up * 0.3f;
            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(dest);
                if (dest.y < ground + 0.35f) dest.y = ground + 0.35f;
            }

            if (riding != null)
            {
                // Fall immunity starts before the move, so landing from a high arrow is covered
                // for 2.5 s.
                _bifrostFallImmunePlayer = riding;
                _bifrostFallImmuneUntil = Time.time + 2.5f;
                CharacterMaxAirAltitudeField?.SetValue(riding, dest.y);

                riding.transform.position = dest;
                Rigidbody rb = riding.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Restores the kinematic state saved at ride start. The position goes to both
                    // transform and rigidbody so the two agree.
                    rb.isKinematic = _wasRideKinematic;
                    rb.position = dest;
                    rb.linearVelocity = Vector3.zero;
                }
                CharacterMaxAirAltitudeField?.SetValue(riding, dest.y);
                SpellVfxManager.PlayBifrostBeam(dest, true);
                SpellVfxManager.PlayBifrostColorPulse(riding, 0.95f, 1f);
            }
        }

        /// <summary>
        /// Per-frame driver. It returns at once when deltaTime is zero or less, so paused frames
        /// advance no timers. The sections run in a fixed order: cast lock, queued casts, recall
        /// arrival, regrowth, arrow ride, hint, golden harvest, lightning chains, erosion.
        /// </summary>
        public static void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            if (_castLockPlayer != null)
            {
                if (_castLockPlayer.IsDead())
                {
                    _castLockPlayer = null;
                    _castLockElapsed = 0f;
                }
                else
                {
                    _castLockElapsed += dt;
                    // Example: an emote that ends at 0.2 s still holds the lock until 0.35 s. An
                    // emote that never ends releases it at 3.5 s.
                    if ((_castLockElapsed >= CastLockMinGrace && !_castLockPlayer.InEmote()) ||
                        _castLockElapsed >= CastLockMaxSafety)
                    {
                        _castLockPlayer = null;
                        _castLockElapsed = 0f;
                    }
                }
            }

            // The loop runs backwards so RemoveAt does not skip the next entry. Casts for dead or
            // missing players are dropped without firing.
            for (int i = _pendingCasts.Count - 1; i >= 0; i--)
            {
                PendingCast pending = _pendingCasts[i];
                if (pending.Player == null || pending.Player.IsDead())
                {
                    _pendingCasts.RemoveAt(i);
                    continue;
                }

                pending.Timer -= dt;
                if (pending.Timer > 0f) continue;

                // The entry is removed before its effect runs. Only these four spell ids are
                // delayed; for the Bifrost arrow only the visual is delayed, because its blessing
                // was applied in ExecuteSpell.
                _pendingCasts.RemoveAt(i);
                switch (pending.Spell.Id)
                {
                    case "thor_earthshatter":
                        CastEarthshatter(pending.Player, pending.Spell);
                        break;
                    case "thor_reforge":
                        CastReforge(pending.Player);
                        break;
                    case "heimdall_recall":
                        CastRecall(pending.Player);
                        break;
                    case "heimdall_bifrost_arrow":
                        SpellVfxManager.PlayBifrostArrowCast(pending.Player);
                        break;
                }
            }

            if (_pendingRecallArrivalWait && _pendingRecallArrivalPlayer != null)
            {
                _pendingRecallArrivalTimeout -= dt;
                _pendingRecallArrivalElapsed += dt;
                // Timeout or death abandons the arrival effects. Otherwise they wait at least 0.25
                // s and until the game reports teleporting is over, so they play at the
                // destination.
                if (_pendingRecallArrivalPlayer.IsDead() || _pendingRecallArrivalTimeout <= 0f)
                {
                    _pendingRecallArrivalWait = false;
                    _pendingRecallArrivalPlayer = null;
                }
                else if (_pendingRecallArrivalElapsed >= 0.25f && !_pendingRecallArrivalPlayer.IsTeleporting())
                {
                    SpellVfxManager.PlayBifrostPillar(_pendingRecallArrivalPlayer.transform.position, true);
                    SpellVfxManager.PlayBifrostColorPulse(_pendingRecallArrivalPlayer, 0.9f, 0.8f);
                    _pendingRecallArrivalWait = false;
                    _pendingRecallArrivalPlayer = null;
                }
            }

            if (_regrowthHotPlayer != null)
            {
                // Death ends the heal-over-time at once. A later TriggerRegrowth starts it fresh.
                if (_regrowthHotPlayer.IsDead())
                {
                    _regrowthHotPlayer = null;
                    _regrowthHotRemaining = 0f;
                }
                else
                {
                    _regrowthHotRemaining -= dt;
                    _regrowthHotTickTimer -= dt;
                    if (_regrowthHotTickTimer <= 0f)
                    {
                        // Adding 1 rather than resetting keeps a one-second cadence even when a
                        // frame overshoots. Example: max health 200 at 40% gives a total of 80, so
                        // about 5.33 per tick for about 15 ticks.
                        _regrowthHotTickTimer += 1f;
                        float tick = _regrowthHotTotalHeal / 15f;
                        _regrowthHotPlayer.Heal(tick, true);
                    }

                    if (_regrowthHotRemaining <= 0f)
                    {
                        _regrowthHotPlayer = null;
                        _regrowthHotRemaining = 0f;
                    }
                }
            }

            if (_ridingPlayer != null)
            {
                // A dead rider lands where the body is. A destroyed arrow (null by Unity's check)
                // lands at the last recorded tip.
                if (_ridingPlayer.IsDead())
                    EndBifrostArrowRide(_ridingPlayer.transform.position, Vector3.up);
                else if (_ridingArrow == null)
                    EndBifrostArrowRide(_ridingLastPos, Vector3.up);
                else
                {
                    // Transform and rigidbody follow the arrow tip each frame, with velocity
                    // zeroed. The tip is stored as the fallback landing point.
                    Vector3 tip = _ridingArrow.transform.position;
                    _ridingLastPos = tip;
                    _ridingPlayer.transform.position = tip;
                    Rigidbody rb = _ridingPlayer.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.position = tip;
                        rb.linearVelocity = Vector3.zero;
                    }
                    CharacterMaxAirAltitudeField?.SetValue(_ridingPlayer, tip.y);
                }
            }

            Player localPlayer = Player.m_localPlayer;
            // The hint check is skipped while the player is dead, in a cutscene or teleporting,
            // and otherwise runs every 2 seconds.
            if (localPlayer != null && !localPlayer.IsDead() && !localPlayer.InCutscene() && !localPlayer.IsTeleporting())
            {
                _huginCheckTimer -= dt;
                if (_huginCheckTimer <= 0f)
                {
                    _huginCheckTimer = 2f;
                    TryShowHuginReadyHint(localPlayer);
                }
            }

            // Drops are pulled every frame for smooth motion. Pickables are harvested only every
            // 0.25 s.
            if (localPlayer != null && !localPlayer.IsDead() && localPlayer.GetSEMan().HaveStatusEffect(HomageStatusEffects.GoldenHarvestHash))
            {
                PullGoldenHarvestDrops(localPlayer, dt);
                _goldenHarvestTimer -= dt;
                if (_goldenHarvestTimer <= 0f)
                {
                    _goldenHarvestTimer = 0.25f;
                    TickGoldenHarvest(localPlayer);
                }
            }

            // One bounce per chain whenever its delay runs out. A chain is removed when its
            // attacker dies, its bounces run out or no target is found.
            for (int i = _activeChains.Count - 1; i >= 0; i--)
            {
                ActiveLightningChain chain = _activeChains[i];
                chain.DelayTimer -= dt;
                if (chain.DelayTimer > 0f) continue;
                if (chain.Attacker == null || chain.Attacker.IsDead() || chain.BouncesRemaining <= 0)
                {
                    _activeChains.RemoveAt(i);
                    continue;
                }

                List<Character> allChars = Character.GetAllCharacters();
                // Bounces search from the last target's current position, or from the last strike
                // point if that target is gone.
                Vector3 from = chain.LastTarget != null ? chain.LastTarget.transform.position : chain.LastPoint;
                // Unhit enemies are preferred. Otherwise any enemy except the last target is used,
                // so the chain can return to earlier targets. Example: with enemies A and B and 8
                // bounces, A is hit first, then B, then A and B in turns until the bounces are
                // used up.
                Character next = FindNearestEnemy(chain.Attacker, from, chain.BounceRange, chain.HitSet, allChars);
                if (next == null)
                    next = FindNearestEnemy(chain.Attacker, from, chain.BounceRange, null, allChars, chain.LastTarget);
                if (next == null)
                {
                    _activeChains.RemoveAt(i);
                    continue;
                }

                // The new segment is drawn from the previous strike point to this one. The next
                // bounce is 0.22 s later.
                Vector3 hitPoint = StrikeChainTarget(chain.Attacker, next, chain.Damage);
                SpellVfxManager.PlayChainLightningSegment(chain.LastPoint, hitPoint);
                chain.HitSet.Add(next);
                chain.LastTarget = next;
                chain.LastPoint = hitPoint;
                chain.BouncesRemaining--;
                chain.DelayTimer = 0.22f;

                if (chain.BouncesRemaining <= 0)
                    _activeChains.RemoveAt(i);
            }

            // Erosion lowers terrain in TotalSteps equal stages spaced by StepInterval. The first
            // stage runs on the first Update after the cast because StepTimer starts at 0.
            for (int i = _activeErosions.Count - 1; i >= 0; i--)
            {
                ActiveErosion erosion = _activeErosions[i];
                erosion.StepTimer -= dt;
                if (erosion.StepTimer > 0f) continue;

                erosion.CurrentStep++;
                // The step is incremented first, so progress runs from 1/TotalSteps up to exactly
                // 1. CastErosion keeps TotalSteps at least 1.
                float progress = (float)erosion.CurrentStep / erosion.TotalSteps;

                for (int t = 0; t < erosion.Targets.Count; t++)
                {
                    ErosionCompilerTarget target = erosion.Targets[t];
                    if (target.Comp == null || target.Hmap == null) continue;

                    for (int v = 0; v < target.Vertices.Count; v++)
                    {
                        (int index, float originalLevel, float originalSmooth, float heightOverGround) =
                            target.Vertices[v];
                        // Each step computes from the values captured at cast, not from the
                        // previous step. The smoothing delta fades to 0 and its amount moves into
                        // the level delta, so their sum drops by removed. Example: 6 steps, 3 m
                        // above base, level 0, smooth 0.5: at step 3 smooth is 0.25 and level is
                        // -1.25; at the end smooth is 0 and level is -2.5. The level is clamped to
                        // ±8.
                        float removed = heightOverGround * progress;
                        target.SmoothDelta[index] = originalSmooth * (1f - progress);
                        target.LevelDelta[index] = Mathf.Clamp(
                            originalLevel - removed + originalSmooth * progress,
                            -8f,
                            8f);
                        target.Modified[index] = true;
                    }

                    // Paint is applied once, on the first step, over every vertex index in the
                    // circle.
                    if (erosion.CurrentStep == 1 &&
                        target.PaintMask != null &&
                        target.ModifiedPaint != null)
                    {
                        for (int p = 0; p < target.PaintIndices.Count; p++)
                        {
                            int index = target.PaintIndices[p];
                            if (index < 0 || index >= target.PaintMask.Length) continue;
                            target.PaintMask[index] = new Color(1f, 0f, 0f, 0f);
                            target.ModifiedPaint[index] = true;
                        }
                    }

                    // The component is saved with false and the heightmap is poked after every
                    // step, so the mesh shows each stage.
                    SaveMethod?.Invoke(target.Comp, new object[] { false });
                    target.Hmap.Poke(0, false);
                }

                // Grass is reset slightly beyond the radius so clutter does not float over lowered
                // ground.
                ClutterSystem.instance?.ResetGrass(erosion.Center, erosion.Radius + 1f);

                // Dust plays from step 2 on. The cast itself plays the erosion effect in
                // CastErosion.
                if (erosion.CurrentStep > 1)
                    SpellVfxManager.PlayErosionStepDust(erosion.Center, erosion.Radius);

                if (erosion.CurrentStep >= erosion.TotalSteps)
                    _activeErosions.RemoveAt(i);
                else
                    erosion.StepTimer = erosion.StepInterval;
            }
        }

        /// <summary>
        /// Resets every piece of static state. Raven's Eye is cancelled instantly, which returns
        /// the body to its anchor. An active ride is ended so the player's renderers, collider and
        /// rigidbody are restored.
        /// </summary>
        public static void Cleanup()
        {
            _castLockPlayer = null;
            _castLockElapsed = 0f;
            _pendingCasts.Clear();
            _activeBlessingOrder.Clear();
            _regrowthHotPlayer = null;
            _regrowthHotRemaining = 0f;
            _regrowthHotTickTimer = 0f;
            _regrowthHotTotalHeal = 0f;
            _pendingRecallArrivalPlayer = null;
            _pendingRecallArrivalWait = false;
            _pendingRecallArrivalTimeout = 0f;
            _pendingRecallArrivalElapsed = 0f;
            _bifrostFallImmunePlayer = null;
            _bifrostFallImmuneUntil = 0f;
            CancelRavenEye(instant: true);
            _activeChains.Clear();
            _activeErosions.Clear();
            FearedEnemies.Clear();
            HarmedByPlayer.Clear();
            FlamebladeTargets.Clear();
            if (_ridingPlayer != null)
                EndBifrostArrowRide(_ridingLastPos, Vector3.up);
            TrackedPickables.Clear();
            TrackedItemDrops.Clear();
        }

        /// <summary>
        /// Ends at once when asked to, when no player is set, or when the blend is already near
        /// zero. Otherwise it only starts the exit, and UpdateRavenEyeCamera blends back and then
        /// calls it again with instant set. Vector3.zero marks an unset body anchor.
        /// </summary>
        public static void CancelRavenEye(bool instant = false)
        {
            if (instant || _ravenPlayer == null || _ravenBlend <= 0.01f)
            {
                Player exiting = _ravenPlayer;
                _ravenPlayer = null;
                _ravenRemaining = 0f;
                _ravenElapsed = 0f;
                _ravenBlend = 0f;
                _ravenExiting = false;
                _ravenVel = Vector3.zero;
                _ravenRoll = 0f;
                _ravenFovOffset = 0f;
                _ravenExploreTimer = 0f;
                InRavenCameraScope = false;
                if (exiting != null)
                {
                    // Recenter the world origin on the body and snap the player back onto it. The body never
                    // left its base, so this is a cosmetic recenter.
                    if (_ravenBodyAnchor != Vector3.zero)
                    {
                        if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(_ravenBodyAnchor))
                            ZoneSystemPokeLocalZoneMethod?.Invoke(ZoneSystem.instance, new object[] { ZoneSystem.GetZone(_ravenBodyAnchor) });
                        ZNet.instance?.SetReferencePosition(_ravenBodyAnchor);
                        exiting.transform.position = _ravenBodyAnchor;
                    }
                    // The emote is stopped through reflection and the return effect plays only if
                    // the player is alive.
                    if (!exiting.IsDead())
                    {
                        if (exiting.InEmote()) PlayerStopEmoteMethod?.Invoke(exiting, null);
                        SpellVfxManager.PlayRavensEyeReturn(exiting);
                    }
                }
                _ravenBodyAnchor = Vector3.zero;
            }
            else
            {
                _ravenExiting = true;
                _ravenRemaining = 0f;
            }
        }

        /// <summary>
        /// Takes the GameCamera and frame time. It cancels instantly if the effect is inactive or
        /// the player is dead, then updates the blend, reads flight input unless a UI is open,
        /// moves the raven position, and blends the camera from its current pose toward the raven
        /// pose.
        /// </summary>
        public static void UpdateRavenEyeCamera(GameCamera cam, float dt)
        {
            if (!IsRavenEyeActive || _ravenPlayer == null || _ravenPlayer.IsDead())
            {
                CancelRavenEye(instant: true);
                return;
            }

            _ravenElapsed += dt;

            // Periodically poke the body's zone so its surroundings keep loading while the camera is away.
            if (_ravenBodyAnchor != Vector3.zero && ZoneSystem.instance != null)
            {
                _ravenHomePokeTimer -= dt;
                if (_ravenHomePokeTimer <= 0f)
                {
                    _ravenHomePokeTimer = 0.75f;
                    ZoneSystemPokeLocalZoneMethod?.Invoke(ZoneSystem.instance, new object[] { ZoneSystem.GetZone(_ravenBodyAnchor) });
                }
            }

            if (!_ravenExiting)
            {
                _ravenBlend = Mathf.MoveTowards(_ravenBlend, 1f, dt / 0.55f); // ~0.55s rise time
                _ravenRemaining -= dt;
                // When time runs out the exit blend starts rather than an instant cut.
                if (_ravenRemaining <= 0f)
                    CancelRavenEye(instant: false);
                else if (_ravenElapsed >= CastLockMinGrace &&
                         (ZInput.GetKeyDown(KeyCode.Mouse1, true) || ZInput.GetButtonDown("Block") || ZInput.GetKeyDown(KeyCode.Escape, true)))
                    CancelRavenEye(instant: false);
            }
            else
            {
                // During exit, keep the body pinned to its base and blend the camera home.
                if (_ravenBodyAnchor != Vector3.zero)
                {
                    _ravenPlayer.transform.position = _ravenBodyAnchor;
                    if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(_ravenBodyAnchor))
                        ZoneSystemPokeLocalZoneMethod?.Invoke(ZoneSystem.instance, new object[] { ZoneSystem.GetZone(_ravenBodyAnchor) });
                }

                _ravenBlend = Mathf.MoveTowards(_ravenBlend, 0f, dt / 0.5f); // ~0.5s settle
                if (_ravenBlend <= 0.001f)
                {
                    CancelRavenEye(instant: true);
                    return;
                }
            }

            // While any of these screens has focus, look and movement input are ignored and the
            // raven coasts to a stop.
            bool uiBlock = Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
                           Minimap.IsOpen() || TextInput.IsVisible() || StoreGui.IsVisible() ||
                           (Chat.instance != null && Chat.instance.HasFocus()) ||
                           (TextViewer.instance != null && TextViewer.instance.IsVisible());

            bool running = false;
            if (!_ravenExiting && !uiBlock)
            {
                Vector2 mouse = ZInput.GetMouseDelta();
                // Mouse look turns 0.22 degrees per unit of delta times the game's sensitivity.
                // The right stick turns at up to 110 degrees per second. Pitch is clamped to ±80
                // degrees.
                float yawDelta = mouse.x * 0.22f * PlayerController.m_mouseSens;
                float pitchDelta = mouse.y * 0.22f * PlayerController.m_mouseSens * (PlayerController.m_invertMouse ? -1f : 1f);
                yawDelta += ZInput.GetJoyRightStickX() * 110f * PlayerController.m_gamepadSens * dt;
                pitchDelta += -ZInput.GetJoyRightStickY() * 110f * PlayerController.m_gamepadSens * (PlayerController.m_invertCameraY ? -1f : 1f) * dt;

                _ravenYaw += yawDelta;
                _ravenPitch = Mathf.Clamp(_ravenPitch - pitchDelta, -80f, 80f);
                Quaternion look = Quaternion.Euler(_ravenPitch, _ravenYaw, 0f);

                // Movement follows the look direction, with world up and down from jump and
                // crouch. The sum is normalized, so diagonal input is no faster.
                Vector3 move = Vector3.zero;
                if (ZInput.GetButton("Forward") || ZInput.GetKey(KeyCode.W, true)) move += look * Vector3.forward;
                if (ZInput.GetButton("Backward") || ZInput.GetKey(KeyCode.S, true)) move -= look * Vector3.forward;
                if (ZInput.GetButton("Right") || ZInput.GetKey(KeyCode.D, true)) move += look * Vector3.right;
                if (ZInput.GetButton("Left") || ZInput.GetKey(KeyCode.A, true)) move -= look * Vector3.right;
                if (ZInput.GetButton("Jump") || ZInput.GetKey(KeyCode.Space, true)) move += Vector3.up;
                if (ZInput.GetButton("Crouch") || ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.C, true)) move -= Vector3.up;
                float joyX = ZInput.GetJoyLeftStickX();
                float joyY = ZInput.GetJoyLeftStickY();
                if (Mathf.Abs(joyX) > 0.05f) move += look * Vector3.right * joyX;
                if (Mathf.Abs(joyY) > 0.05f) move += look * Vector3.forward * joyY;

                running = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun") || ZInput.GetKey(KeyCode.LeftShift, true);
                // Cruise speed is 26, or 46 with run held. Easing by 1 - exp(-8·dt) does not
                // depend on frame rate: at 60 fps about 12.5% of the gap closes each frame.
                float cruiseSpeed = running ? 46f : 26f;
                Vector3 desiredVel = move.sqrMagnitude > 0.001f ? move.normalized * cruiseSpeed : Vector3.zero;
                _ravenVel = Vector3.Lerp(_ravenVel, desiredVel, 1f - Mathf.Exp(-dt * 8f));

                // Banking follows sideways velocity and turn rate, clamped to ±6.5 degrees.
                // Example: strafing right at 26 gives a target of about -5.7.
                float bankTarget = Mathf.Clamp(-Vector3.Dot(_ravenVel, look * Vector3.right) * 0.22f - yawDelta * 0.45f, -6.5f, 6.5f);
                _ravenRoll = Mathf.Lerp(_ravenRoll, bankTarget, 1f - Mathf.Exp(-dt * 7f));

                Vector3 step = _ravenVel * dt;
                if (step.sqrMagnitude > 0.000001f)
                {
                    // A reasonable sphere-cast to prevent the spectral camera form from entering solid collidable blocks
                    int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                    // A 0.35 radius sphere cast against solid layers. On a hit the step slides
                    // along the surface; a second cast shortens the slid step to stop 0.05 short
                    // of whatever it meets next.
                    if (Physics.SphereCast(_ravenPos, 0.35f, step.normalized, out RaycastHit hit, step.magnitude + 0.1f, mask, QueryTriggerInteraction.Ignore))
                    {
                        step = Vector3.ProjectOnPlane(step, hit.normal);
                        if (step.sqrMagnitude > 0.000001f &&
                            Physics.SphereCast(_ravenPos, 0.35f, step.normalized, out RaycastHit hit2, step.magnitude + 0.05f, mask, QueryTriggerInteraction.Ignore))
                        {
                            step = step.normalized * Mathf.Max(0f, hit2.distance - 0.05f);
                        }
                    }

                    Vector3 candidate = _ravenPos + step;

                    // Tether to the body.
                    Vector3 homeEye = _ravenBodyAnchor != Vector3.zero
                        ? _ravenBodyAnchor + Vector3.up * 2f
                        : _ravenPlayer.transform.position + Vector3.up * 2f;
                    Vector3 toCandidate = candidate - homeEye;
                    // Keeps the raven within _ravenMaxRange of a point 2 m above the body.
                    // Example: with range 300, a candidate 320 away is pulled back along the same
                    // line to 300.
                    if (toCandidate.magnitude > _ravenMaxRange)
                        candidate = homeEye + toCandidate.normalized * _ravenMaxRange;

                    // Water surface as a floor. GetGroundHeight() on loaded terrain; a fixed hover band otherwise.
                    float waterLevel = Floating.GetLiquidLevel(candidate, 1f, LiquidType.All);
                    if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(candidate))
                    {
                        float floor = Mathf.Max(ZoneSystem.instance.GetGroundHeight(candidate) + 0.8f, waterLevel + 0.5f);
                        if (candidate.y < floor) candidate.y = floor;
                    }
                    else
                    {
                        // Without a loaded zone there is no ground height to read, so only the
                        // water surface plus 1.5 is enforced.
                        float floor = waterLevel + 1.5f;
                        if (candidate.y < floor) candidate.y = floor;
                    }

                    _ravenPos = candidate;
                }

                // Reveals the minimap around the raven every 0.5 s at three quarters of the normal
                // explore radius.
                _ravenExploreTimer -= dt;
                if (_ravenExploreTimer <= 0f && Minimap.instance != null)
                {
                    _ravenExploreTimer = 0.5f;
                    MinimapExploreMethod?.Invoke(Minimap.instance, new object[] { _ravenPos, Minimap.instance.m_exploreRadius * 0.75f });
                }
            }
            else
            {
                // During exit or while a UI is open, velocity and roll ease toward zero and the
                // position does not move.
                _ravenVel = Vector3.Lerp(_ravenVel, Vector3.zero, 1f - Mathf.Exp(-dt * 8f));
                _ravenRoll = Mathf.Lerp(_ravenRoll, 0f, 1f - Mathf.Exp(-dt * 7f));
            }

            float fovTarget = (!_ravenExiting && running) ? 7f : 0f;
            _ravenFovOffset = Mathf.Lerp(_ravenFovOffset, fovTarget, 1f - Mathf.Exp(-dt * 6f));
            // The offset is added to the field of view the cameras already hold this frame, scaled
            // by the blend so it fades in and out with the view.
            if (GameCameraCamField?.GetValue(cam) is Camera cc && cc != null) cc.fieldOfView += _ravenFovOffset * _ravenBlend;
            if (GameCameraSkyCamField?.GetValue(cam) is Camera sc && sc != null) sc.fieldOfView += _ravenFovOffset * _ravenBlend;

            Quaternion basePose = Quaternion.Euler(_ravenPitch, _ravenYaw, _ravenRoll);
            float smoothBlend = Mathf.SmoothStep(0f, 1f, _ravenBlend);
            // Lifts the camera along an arc during transitions. Sin(πs)·2.2 is 0 at both ends and
            // peaks at 2.2 m halfway.
            Vector3 arcUp = Vector3.up * (Mathf.Sin(smoothBlend * Mathf.PI) * 2.2f);

            cam.transform.position = Vector3.Lerp(cam.transform.position, _ravenPos, smoothBlend) + arcUp;
            cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, basePose, smoothBlend);
        }

        /// <summary>
        /// Refuses dead, staggering, cutscene or already-casting players and locked spells.
        /// Required favor is the larger of the spell cost and the global minimum. Example: cost 10,
        /// minimum 25, favor 20 is refused with "20.0/25". Daybreak and Recall then have their own
        /// checks. The method returns true once the spell has been handed to ExecuteSpell.
        /// </summary>
        public static bool TryCast(Player player, SpellDefinition spell)
        {
            if (player == null || player.IsDead() || player.InCutscene() || player.IsStaggering() || IsCasting(player))
                return false;

            if (!SpellCatalog.IsUnlocked(player, spell))
                return false;

            float favor = FavorEngine.GetFavor(player, spell.Deity);
            float requiredFavor = Mathf.Max(spell.FavorCost, FavorEngine.GetMinFavorToCast());
            if (favor < requiredFavor)
            {
                VikingHubTheme.PlaySfx("sfx_unarmed_hit");
                player.Message(MessageHud.MessageType.Center,
                    $"Not enough {spell.Deity} favor ({favor:F1}/{requiredFavor:F0}).");
                return false;
            }

            if (spell.Id == "odin_daybreak")
            {
                if (EnvMan.instance == null) return false;
                float dayFrac = EnvMan.instance.GetDayFraction();
                // Dusk or night means the engine reports night, or the day fraction is at least
                // 0.72 or at most 0.14.
                bool nightOrDusk = EnvMan.IsNight() || dayFrac >= 0.72f || dayFrac <= 0.14f;
                if (!nightOrDusk)
                {
                    VikingHubTheme.PlaySfx("sfx_unarmed_hit");
                    player.Message(MessageHud.MessageType.Center, "Daybreak can only be invoked at dusk or night.");
                    return false;
                }
            }
            else if (spell.Id == "heimdall_recall" && !spell.AllowMetals)
            {
                if (!player.IsTeleportable())
                {
                    VikingHubTheme.PlaySfx("sfx_unarmed_hit");
                    player.Message(MessageHud.MessageType.Center, "You cannot Recall while carrying non-teleportable metals.");
                    return false;
                }
            }

            // The second argument is false only for Raven's Eye. The cast lock is set before
            // ExecuteSpell, so IsCasting is already true while the spell starts.
            player.StartEmote(
                spell.EmoteName,
                spell.Id != "odin_ravens_eye");
            _castLockPlayer = player;
            _castLockElapsed = 0f;
            ExecuteSpell(player, spell);
            return true;
        }

        /// <summary>
        /// Checks favor again, then spends only the spell's FavorCost, not the minimum. Example:
        /// cost 10, minimum 25, favor 30 leaves 20. The spell's effect is then chosen by id.
        /// </summary>
        private static void ExecuteSpell(Player player, SpellDefinition spell)
        {
            if (player == null || player.IsDead()) return;

            float favor = FavorEngine.GetFavor(player, spell.Deity);
            float requiredFavor = Mathf.Max(spell.FavorCost, FavorEngine.GetMinFavorToCast());
            if (favor < requiredFavor)
            {
                VikingHubTheme.PlaySfx("sfx_unarmed_hit");
                player.Message(MessageHud.MessageType.Center,
                    $"Not enough {spell.Deity} favor ({favor:F1}/{requiredFavor:F0}).");
                return;
            }

            FavorEngine.SpendFavor(player, spell.Deity, spell.FavorCost);

            // Status effects are registered on demand if the Vigil effect is missing from
            // ObjectDB, so the blessing hashes below can be found.
            if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(HomageStatusEffects.VigilHash) == null)
                HomageStatusEffects.RegisterAll(ObjectDB.instance);

            switch (spell.Id)
            {
                case "odin_ravens_eye":
                    CastRavensEye(player, spell);
                    break;
                case "odin_shroud":
                    ApplyBlessing(player, HomageStatusEffects.ShroudHash);
                    SpellVfxManager.PlayShroudCast(player);
                    break;
                case "odin_ravens_wings":
                    ApplyBlessing(player, HomageStatusEffects.RavensWingsHash);
                    SpellVfxManager.PlayRavensWingsCast(player);
                    break;
                case "odin_daybreak":
                    EnvMan.instance?.SkipToMorning();
                    SpellVfxManager.PlayDaybreak(player);
                    break;
                case "odin_fortune":
                    ApplyBlessing(player, HomageStatusEffects.FortuneHash);
                    SpellVfxManager.PlayFortuneCast(player);
                    break;
                case "thor_erosion":
                    CastErosion(player);
                    break;
                case "thor_forgefire":
                    ApplyBlessing(player, HomageStatusEffects.ForgefireHash);
                    SpellVfxManager.PlayForgefireCast(player);
                    break;
                case "thor_earthshatter":
                    // Delayed spells go through _pendingCasts and fire from Update: Earthshatter
                    // after 0.55 s, Reforge after 0.65 s, the Bifrost arrow visual after 0.65 s
                    // and Recall after 0.55 s.
                    _pendingCasts.Add(new PendingCast
                    {
                        Player = player,
                        Spell = spell,
                        Timer = 0.55f
                    });
                    break;
                case "thor_reforge":
                    _pendingCasts.Add(new PendingCast
                    {
                        Player = player,
                        Spell = spell,
                        Timer = 0.65f
                    });
                    break;
                case "thor_stormcaller":
                    ApplyBlessing(player, HomageStatusEffects.StormcallerHash);
                    SpellVfxManager.PlayStormcallerCast(player);
                    break;
                case "thor_chain_lightning":
                    ApplyBlessing(player, HomageStatusEffects.ChainLightningHash);
                    SpellVfxManager.PlayChainLightningCharge(player);
                    break;
                case "tyr_shockwave":
                    ApplyBlessing(player, HomageStatusEffects.ShockwaveHash);
                    SpellVfxManager.PlayShockwaveCharge(player);
                    break;
                case "tyr_dread":
                    ApplyBlessing(player, HomageStatusEffects.DreadHash);
                    SpellVfxManager.PlayDreadCharge(player);
                    break;
                case "tyr_steel_skin":
                    ApplyBlessing(player, HomageStatusEffects.SteelSkinHash);
                    SpellVfxManager.PlaySteelSkinCast(player);
                    break;
                case "tyr_berserk":
                    ApplyBlessing(player, HomageStatusEffects.BerserkHash);
                    SpellVfxManager.PlayBerserkCast(player);
                    break;
                case "tyr_flameblade":
                    ApplyBlessing(player, HomageStatusEffects.FlamebladeHash);
                    SpellVfxManager.PlayFlamebladeCast(player);
                    break;
                case "heimdall_feather_step":
                    ApplyBlessing(player, HomageStatusEffects.FeatherStepHash);
                    SpellVfxManager.PlayFeatherStepCast(player);
                    break;
                case "heimdall_water_walk":
                    ApplyBlessing(player, HomageStatusEffects.WaterWalkHash);
                    SpellVfxManager.PlayWaterWalkCast(player);
                    break;
                case "heimdall_vigil":
                    ApplyBlessing(player, HomageStatusEffects.VigilHash);
                    SpellVfxManager.PlaySightCast(player);
                    break;
                case "heimdall_bifrost_arrow":
                    ApplyBlessing(player, HomageStatusEffects.BifrostArrowHash);
                    _pendingCasts.Add(new PendingCast
                    {
                        Player = player,
                        Spell = spell,
                        Timer = 0.65f
                    });
                    break;
                case "heimdall_recall":
                    _pendingCasts.Add(new PendingCast
                    {
                        Player = player,
                        Spell = spell,
                        Timer = 0.55f
                    });
                    break;
                case "freya_sanctuary":
                    ApplyBlessing(player, HomageStatusEffects.SanctuaryHash);
                    // Sanctuary also grants the Rested effect when IsSensed returns false.
                    if (!player.IsSensed())
                        player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
                    SpellVfxManager.PlaySanctuaryCast(player);
                    break;
                case "freya_green_thumb":
                    ApplyBlessing(player, HomageStatusEffects.GreenThumbHash);
                    SpellVfxManager.PlayGreenThumbCast(player);
                    break;
                case "freya_regrowth":
                    ApplyBlessing(player, HomageStatusEffects.RegrowthHash);
                    SpellVfxManager.PlayRegrowthCast(player);
                    break;
                case "freya_kinship":
                    ApplyBlessing(player, HomageStatusEffects.KinshipHash);
                    SpellVfxManager.PlayKinshipCast(player);
                    break;
                case "freya_golden_harvest":
                    ApplyBlessing(player, HomageStatusEffects.GoldenHarvestHash);
                    SpellVfxManager.PlayGoldenHarvestCast(player);
                    break;
                case "freya_lifespark":
                    ApplyBlessing(player, HomageStatusEffects.LifesparkHash);
                    SpellVfxManager.PlayLifesparkCast(player);
                    break;
            }

            // Open hub and offering screens are refreshed so they show the new favor and
            // blessings.
            if (VikingHubRegistry.IsOpen)
                VikingHubRegistry.RefreshActiveTab();
            OfferingModalUI.RefreshIfOpen();
        }

        /// <summary>
        /// Checked from the highest tier down. The goblinking flag gives 3 slots, the gdking flag
        /// gives 2, and otherwise there is 1.
        /// </summary>
        public static int GetMaxActiveBlessings(Player player)
        {
            if (FavorEngine.HasDefeatedBoss(player, "defeated_goblinking"))
                return 3;
            if (FavorEngine.HasDefeatedBoss(player, "defeated_gdking"))
                return 2;
            return 1;
        }

        /// <summary>
        /// The order list is first resynced with the player's effects: expired hashes are dropped
        /// and active blessings not yet listed are added in AllBlessingHashes order. Recasting an
        /// active blessing refreshes it and makes it newest without evicting anything. Otherwise,
        /// with the cap on, the oldest entries are removed until there is room. Example: cap 2,
        /// order [A,B], casting C removes A and gives [B,C].
        /// </summary>
        private static void ApplyBlessing(Player player, int hash)
        {
            SEMan sem = player.GetSEMan();

            _activeBlessingOrder.RemoveAll(h => !sem.HaveStatusEffect(h));

            int[] allBlessings = HomageStatusEffects.AllBlessingHashes;

            for (int i = 0; i < allBlessings.Length; i++)
            {
                int otherHash = allBlessings[i];
                if (sem.HaveStatusEffect(otherHash) && !_activeBlessingOrder.Contains(otherHash))
                    _activeBlessingOrder.Add(otherHash);
            }

            if (sem.HaveStatusEffect(hash))
            {
                sem.AddStatusEffect(hash, true);
                _activeBlessingOrder.Remove(hash);
                _activeBlessingOrder.Add(hash);
                return;
            }

            if (ModConfig.EnableBlessingCap.Value)
            {
                int cap = GetMaxActiveBlessings(player);
                // Loops rather than removing once, so a cap that shrank or an order list longer
                // than the cap is trimmed fully. One message is shown per removal.
                while (_activeBlessingOrder.Count >= cap)
                {
                    int oldestHash = _activeBlessingOrder[0];
                    _activeBlessingOrder.RemoveAt(0);
                    string oldName = sem.GetStatusEffect(oldestHash)?.m_name ?? "previous blessing";
                    sem.RemoveStatusEffect(oldestHash, false);
                    string newName = ObjectDB.instance?.GetStatusEffect(hash)?.m_name ?? "Blessing";
                    player.Message(MessageHud.MessageType.Center,
                        $"{newName} replaced {oldName} ({cap}/{cap} blessings).");
                }
            }

            sem.AddStatusEffect(hash, true);
            _activeBlessingOrder.Add(hash);
        }

        /// <summary>
        /// Public triggers run an effect directly, without favor checks or the cast lock.
        /// TriggerDread does nothing if the catalog has no tyr_dread entry.
        /// </summary>
        public static void TriggerShockwave(Player player)
        {
            if (player == null || player.IsDead()) return;
            CastShockwave(player);
        }

        public static void TriggerDread(Player player)
        {
            if (player == null || player.IsDead()) return;
            SpellDefinition spell = SpellCatalog.GetById("tyr_dread");
            if (spell != null) CastDread(player, spell);
        }

        /// <summary>
        /// Replaces any running heal-over-time. The total is max health times HealPercent/100, with
        /// 40 used when the catalog has no value. Example: 150 max health at 40% heals 60 over 15
        /// s, 4 per tick.
        /// </summary>
        public static void TriggerRegrowth(Player player)
        {
            if (player == null || player.IsDead()) return;
            float healFrac = (SpellCatalog.GetById("freya_regrowth")?.HealPercent ?? 40f) / 100f;
            _regrowthHotPlayer = player;
            _regrowthHotRemaining = 15f;
            _regrowthHotTickTimer = 1f;
            _regrowthHotTotalHeal = player.GetMaxHealth() * healFrac;
            player.GetSEMan().AddStatusEffect(HomageStatusEffects.RegrowthActiveHash, true);
            SpellVfxManager.PlayRegrowthCast(player);
            player.Message(MessageHud.MessageType.Center, "Regrowth triggered!");
        }

        /// <summary>
        /// Strikes the target only if it is still alive, but always plays the impact. It then
        /// starts a chain whose first bounce waits only 0.08 s, with the target already in the hit
        /// set.
        /// </summary>
        public static void TriggerChainLightningOnTarget(Player attacker, Character target)
        {
            if (attacker == null || attacker.IsDead() || target == null) return;
            SpellDefinition spell = SpellCatalog.GetById("thor_chain_lightning");
            float bounceRange = spell?.BounceRange ?? 10f;
            float damage = spell?.Damage ?? 80f;
            int bounces = spell?.Bounces ?? 8;
            Vector3 from = target.GetCenterPoint();
            if (!target.IsDead())
                StrikeChainTarget(attacker, target, damage);
            SpellVfxManager.PlayChainLightningImpact(from);
            if (bounces > 0)
            {
                _activeChains.Add(new ActiveLightningChain
                {
                    Attacker = attacker,
                    LastTarget = target,
                    LastPoint = from,
                    HitSet = new HashSet<Character> { target },
                    BouncesRemaining = bounces,
                    BounceRange = bounceRange,
                    Damage = damage,
                    DelayTimer = 0.08f
                });
            }
        }

        /// <summary>
        /// Shows the hint only when Tutorial exists, the Eikthyr flag is set, the hint has not been
        /// seen, and the player is near a campfire or has a guardian power. The tutorial text entry
        /// is added once and then reused.
        /// </summary>
        private static void TryShowHuginReadyHint(Player player)
        {
            if (Tutorial.instance == null) return;
            if (!FavorEngine.HasDefeatedBoss(player, "defeated_eikthyr")) return;
            if (player.HaveSeenTutorial(HuginReadyTutorialKey)) return;

            bool nearFire = player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire);
            bool hasGuardian = !string.IsNullOrEmpty(player.GetGuardianPowerName());
            if (!nearFire && !hasGuardian)
                return;

            if (!Tutorial.instance.m_texts.Exists(t => t.m_name == HuginReadyTutorialKey))
            {
                Tutorial.instance.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = HuginReadyTutorialKey,
                    m_topic = "The Gods Take Notice",
                    m_label = "Divine Homage",
                    m_isMunin = false,
                    m_text = $"Eikthyr's fall has drawn the eyes of Odin, Thor, Tyr, Heimdall, and Freya.\n\n" +
                             $"Approach any fire and press [{ModConfig.SpellRadialHotkey.Value}] to offer tribute " +
                             $"on the Blót Wheel. Once a deity's favor reaches {FavorEngine.GetMinFavorToCast():F0}, press " +
                             $"[{ModConfig.SpellRadialHotkey.Value}] elsewhere to invoke their blessings, or check the Homage tab in VikingHub."
                });
            }

            player.ShowTutorial(HuginReadyTutorialKey);
        }

        /// <summary>
        /// Sets the body anchor and starts the camera 3.5 m above the body, facing the body's yaw
        /// with a 15 degree pitch. Duration and tether range come from the spell. The blend starts
        /// at 0, so the view rises in over the next frames.
        /// </summary>
        private static void CastRavensEye(Player player, SpellDefinition spell)
        {
            _ravenPlayer = player;
            _ravenBodyAnchor = player.transform.position;
            _ravenHomePokeTimer = 0f;

            _ravenPos = player.transform.position + Vector3.up * 3.5f;
            _ravenVel = Vector3.zero;
            _ravenYaw = player.transform.eulerAngles.y;
            _ravenPitch = 15f;
            _ravenRoll = 0f;
            _ravenFovOffset = 0f;
            _ravenRemaining = spell.DurationSeconds;
            _ravenElapsed = 0f;
            _ravenBlend = 0f;
            _ravenExiting = false;
            _ravenExploreTimer = 0f;
            _ravenMaxRange = spell.Range;

            SpellVfxManager.PlayRavensEyeCast(player);
            player.Message(MessageHud.MessageType.Center, "Raven's Eye: Right-Click or Esc to return.");
        }

        private static void CastEarthshatter(Player player, SpellDefinition spell)
        {
            Vector3 center = player.transform.position;
            // Only mine rocks and Destructible objects are hit; characters are skipped. Each
            // object is damaged once, except MineRock5, which is hit once per collider so each of
            // its parts is struck. Damage is pickaxe damage at tool tier 4, aimed at each
            // collider's bounds center.
            Collider[] hits = Physics.OverlapSphere(center, spell.Radius);
            HashSet<IDestructible> damaged = new HashSet<IDestructible>();
            HashSet<Collider> destructibleColliders = new HashSet<Collider>();

            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col == null) continue;

                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;
                if (destructible is Character) continue;
                if (!(destructible is MineRock || destructible is MineRock5 || destructible is Destructible)) continue;

                // MineRock5 exposes multiple colliders; damage it once per collider.
                if (destructible is MineRock5)
                {
                    if (!destructibleColliders.Add(col)) continue;
                }
                else
                {
                    if (!damaged.Add(destructible)) continue;
                }

                HitData hit = new HitData();
                hit.m_damage.m_pickaxe = spell.Damage;
                hit.m_toolTier = 4;
                hit.m_hitCollider = col;
                hit.m_point = col.bounds.center;
                hit.m_dir = (hit.m_point - center).normalized;
                hit.SetAttacker(player);

                destructible.Damage(hit);
            }

            SpellVfxManager.PlayEarthshatter(center, spell.Radius);
        }

        private static void CastReforge(Player player)
        {
            // Items without durability, or with no shared data, are left alone. The others get
            // their maximum durability.
            void RepairItem(ItemDrop.ItemData item)
            {
                if (item?.m_shared != null && item.m_shared.m_useDurability)
                    item.m_durability = item.GetMaxDurability();
            }

            // The seven equipment slots are repaired. A slot that is empty or unreadable yields
            // null and is skipped.
            RepairItem(RightItemField?.GetValue(player) as ItemDrop.ItemData);
            RepairItem(LeftItemField?.GetValue(player) as ItemDrop.ItemData);
            RepairItem(HelmetField?.GetValue(player) as ItemDrop.ItemData);
            RepairItem(ChestField?.GetValue(player) as ItemDrop.ItemData);
            RepairItem(LegField?.GetValue(player) as ItemDrop.ItemData);
            RepairItem(ShoulderField?.GetValue(player) as ItemDrop.ItemData);
            RepairItem(UtilityField?.GetValue(player) as ItemDrop.ItemData);

            SpellVfxManager.PlayReforge(player);
            player.Message(MessageHud.MessageType.Center, "Equipped gear reforged.");
        }

        /// <summary>
        /// Every living non-boss enemy whose position is within the radius is feared until now plus
        /// the spell duration. Their positions are passed to the visual effect.
        /// </summary>
        private static void CastDread(Player player, SpellDefinition spell)
        {
            Vector3 center = player.transform.position;
            List<Character> allChars = Character.GetAllCharacters();
            float endTime = Time.time + spell.DurationSeconds;
            List<Vector3> fearedPositions = new List<Vector3>();

            for (int i = 0; i < allChars.Count; i++)
            {
                Character c = allChars[i];
                if (c == null || c == player || c.IsDead() || c.IsBoss()) continue;
                if (!BaseAI.IsEnemy(player, c)) continue;
                if (Vector3.Distance(center, c.transform.position) > spell.Radius) continue;

                FearedEnemies[c] = endTime;
                fearedPositions.Add(c.transform.position);
            }

            SpellVfxManager.PlayDread(center, spell.Radius, fearedPositions);
        }

        /// <summary>
        /// The destination is the profile's custom spawn point if one is set, otherwise the home
        /// point. Departure effects play here, and Update plays the arrival effects once
        /// teleporting is over.
        /// </summary>
        private static void CastRecall(Player player)
        {
            if (Game.instance == null) return;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            Vector3 dest = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
            SpellVfxManager.PlayBifrostPillar(player.transform.position, true);
            SpellVfxManager.PlayBifrostColorPulse(player, 1.1f, 0.85f);
            player.TeleportTo(dest, Quaternion.identity, true);
            _pendingRecallArrivalPlayer = player;
            _pendingRecallArrivalWait = true;
            _pendingRecallArrivalTimeout = 12f;
            _pendingRecallArrivalElapsed = 0f;
        }

        /// <summary>
        /// Destroyed entries are pruned first. Pickables within the radius (6 when the catalog has
        /// no value) are harvested, except Stone, Wood and Flint matched case-insensitively.
        /// Candidates are gathered first and harvested in a second pass, so the Interact calls run
        /// outside the enumeration of the set.
        /// </summary>
        private static void TickGoldenHarvest(Player player)
        {
            TrackedPickables.RemoveWhere(p => p == null);
            float radius = SpellCatalog.GetById("freya_golden_harvest")?.Radius ?? 6f;
            Vector3 pos = player.transform.position;
            List<Pickable> picks = new List<Pickable>();
            foreach (Pickable p in TrackedPickables)
            {
                if (p == null || p.m_itemPrefab == null) continue;
                if (Vector3.Distance(pos, p.transform.position) > radius) continue;
                string itemName = p.m_itemPrefab.name;
                if (string.Equals(itemName, "Stone", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(itemName, "Wood", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(itemName, "Flint", StringComparison.OrdinalIgnoreCase))
                    continue;
                picks.Add(p);
            }
            for (int i = 0; i < picks.Count; i++)
            {
                SpellVfxManager.PlayGoldenHarvestPickSpark(picks[i].transform.position + Vector3.up * 0.25f);
                picks[i].Interact(player, false, false);
            }
        }

        /// <summary>
        /// Pulls tracked drops inside the harvest radius plus 3 toward the player's center at 14
        /// m/s. Example: at dt 0.02 a drop moves 0.28 m per frame. Drops within 0.35 m are left in
        /// place. The same three basic materials are skipped, and the method takes network
        /// ownership of a drop before moving it.
        /// </summary>
        private static void PullGoldenHarvestDrops(Player player, float dt)
        {
            TrackedItemDrops.RemoveWhere(d => d == null);
            float radius = (SpellCatalog.GetById("freya_golden_harvest")?.Radius ?? 6f) + 3f;
            Vector3 center = player.GetCenterPoint();
            foreach (ItemDrop drop in TrackedItemDrops)
            {
                if (drop == null || !drop.CanPickup(true)) continue;
                string itemName = drop.m_itemData?.m_dropPrefab != null
                    ? drop.m_itemData.m_dropPrefab.name
                    : Utils.GetPrefabName(drop.gameObject);
                if (string.Equals(itemName, "Stone", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(itemName, "Wood", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(itemName, "Flint", StringComparison.OrdinalIgnoreCase))
                    continue;

                Vector3 dropPos = drop.transform.position;
                float dist = Vector3.Distance(dropPos, center);
                if (dist > radius || dist < 0.35f) continue;

                ZNetView nview = drop.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                    nview.ClaimOwnership();

                drop.transform.position = Vector3.MoveTowards(dropPos, center, 14f * dt);
                Rigidbody rb = drop.GetComponent<Rigidbody>();
                if (rb != null)
                    rb.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Finds the nearest enemy to the player within range. If there is none it shows a message.
        /// Otherwise it strikes with a primary segment drawn from 0.3 above the player's center and
        /// queues the bounce chain with a 0.22 s delay.
        /// </summary>
        private static void CastChainLightning(Player player)
        {
            SpellDefinition spell = SpellCatalog.GetById("thor_chain_lightning");
            float range = spell?.Range ?? 24f;
            float bounceRange = spell?.BounceRange ?? 10f;
            float damage = spell?.Damage ?? 80f;
            int bounces = spell?.Bounces ?? 8;
            Vector3 origin = player.transform.position;
            List<Character> allChars = Character.GetAllCharacters();

            Character first = FindNearestEnemy(player, origin, range, null, allChars);
            if (first == null)
            {
                player.Message(MessageHud.MessageType.Center, "No enemies in range.");
                return;
            }

            Vector3 strikePoint = StrikeChainTarget(player, first, damage);
            SpellVfxManager.PlayChainLightningSegment(player.GetCenterPoint() + Vector3.up * 0.3f, strikePoint, isPrimary: true);
            if (bounces > 0)
            {
                _activeChains.Add(new ActiveLightningChain
                {
                    Attacker = player,
                    LastTarget = first,
                    LastPoint = strikePoint,
                    HitSet = new HashSet<Character> { first },
                    BouncesRemaining = bounces,
                    BounceRange = bounceRange,
                    Damage = damage,
                    DelayTimer = 0.22f
                });
            }
        }

        /// <summary>
        /// Deals pure lightning damage at the target's center, with the hit direction from attacker
        /// to target. The center point is returned as the start of the next segment.
        /// </summary>
        private static Vector3 StrikeChainTarget(Player attacker, Character target, float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_lightning = damage;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - attacker.transform.position).normalized;
            hit.SetAttacker(attacker);
            target.Damage(hit);
            return hit.m_point;
        }

        /// <summary>
        /// The best distance starts at maxRange, so only enemies strictly closer than the range
        /// qualify, and on a tie the earliest in the list wins. The player, the single excluded
        /// character, dead characters, the excluded set and non-enemies are all skipped. Returns
        /// null if none qualify.
        /// </summary>
        private static Character FindNearestEnemy(Player player, Vector3 origin, float maxRange, HashSet<Character> excludeSet, List<Character> all, Character exclude = null)
        {
            Character best = null;
            float bestDist = maxRange;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == player || c == exclude || c.IsDead()) continue;
                if (excludeSet != null && excludeSet.Contains(c)) continue;
                if (!BaseAI.IsEnemy(player, c)) continue;
                float d = Vector3.Distance(origin, c.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// State for one bouncing chain. HitSet holds every character it has struck so far.
        /// </summary>
        private sealed class ActiveLightningChain
        {
            public Player Attacker;
            public Character LastTarget;
            public Vector3 LastPoint;
            public int BouncesRemaining;
            public float BounceRange;
            public float Damage;
            public float DelayTimer;
            public HashSet<Character> HitSet = new HashSet<Character>();
        }

        /// <summary>
        /// Holds references to a TerrainComp's own arrays, so writes go straight into the
        /// component. It also stores per-vertex values captured at cast time, so each erosion step
        /// is computed from the originals.
        /// </summary>
        private sealed class ErosionCompilerTarget
        {
            public TerrainComp Comp;
            public Heightmap Hmap;
            public float[] LevelDelta;
            public float[] SmoothDelta;
            public bool[] Modified;
            public Color[] PaintMask;
            public bool[] ModifiedPaint;
            /// <summary>
            /// index is into the vertex grid. heightOverGround is how far that vertex sits above
            /// the caster's height and is the total to remove.
            /// </summary>
            public List<(int index, float originalLevel, float originalSmooth, float heightOverGround)> Vertices = new List<(int, float, float, float)>();
            public List<int> PaintIndices = new List<int>();
        }

        private sealed class ActiveErosion
        {
            public Vector3 Center;
            public float Radius;
            public int TotalSteps;
            public int CurrentStep;
            public float StepInterval;
            public float StepTimer;
            public List<ErosionCompilerTarget> Targets = new List<ErosionCompilerTarget>();
        }

        private sealed class PendingCast
        {
            public Player Player;
            public SpellDefinition Spell;
            public float Timer;
        }

        /// <summary>
        /// Finds the terrain components under the center and under 8 points on the circle, so an
        /// area that crosses chunk borders is covered. Each component's vertices inside the circle
        /// are recorded for repainting, and those above the caster's height for lowering. The
        /// erosion is queued only if some component has work. Steps default to 6, with a minimum of
        /// 1.
        /// </summary>
        private static void CastErosion(Player player)
        {
            SpellDefinition spell = SpellCatalog.GetById("thor_erosion");
            float radius = spell?.Radius ?? 8f;
            int steps = Mathf.Max(1, spell?.Steps ?? 6);
            Vector3 center = player.transform.position;

            HashSet<TerrainComp> compilers = new HashSet<TerrainComp>();
            void TryAdd(Vector3 pos)
            {
                Heightmap hm = Heightmap.FindHeightmap(pos);
                if (hm == null) return;
                TerrainComp c = hm.GetAndCreateTerrainCompiler();
                if (c != null) compilers.Add(c);
            }
            TryAdd(center);
            for (int i = 0; i < 8; i++)
            {
                // The eight angles are 45 degrees apart, starting on the +x axis.
                float a = i * Mathf.PI * 0.25f;
                TryAdd(center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }

            ActiveErosion erosion = new ActiveErosion
            {
                Center = center,
                Radius = radius,
                TotalSteps = steps,
                CurrentStep = 0,
                StepInterval = 0.22f,
                StepTimer = 0f
            };

            foreach (TerrainComp comp in compilers)
            {
                Heightmap hm = HmapField?.GetValue(comp) as Heightmap;
                if (hm == null) continue;

                ZNetView nview = NviewField?.GetValue(comp) as ZNetView;
                // Ownership of the terrain component's network view is taken before its arrays are
                // recorded for editing.
                if (nview != null && nview.IsValid())
                    nview.ClaimOwnership();

                // The grid has width+1 vertices per row, so index is z·(width+1)+x. 64 is used if
                // the width field cannot be read.
                int width = WidthField?.GetValue(comp) is int w ? w : 64;
                float[] levelDelta = LevelDeltaField?.GetValue(comp) as float[];
                float[] smoothDelta = SmoothDeltaField?.GetValue(comp) as float[];
                bool[] modifiedHeight = ModifiedHeightField?.GetValue(comp) as bool[];
                Color[] paintMask = PaintMaskField?.GetValue(comp) as Color[];
                bool[] modifiedPaint = ModifiedPaintField?.GetValue(comp) as bool[];
                if (levelDelta == null || smoothDelta == null || modifiedHeight == null)
                    continue;

                ErosionCompilerTarget target = new ErosionCompilerTarget
                {
                    Comp = comp,
                    Hmap = hm,
                    LevelDelta = levelDelta,
                    SmoothDelta = smoothDelta,
                    Modified = modifiedHeight,
                    PaintMask = paintMask,
                    ModifiedPaint = modifiedPaint
                };

                hm.WorldToVertex(center, out int cx, out int cz);
                // baseY is the caster's height minus the component's y position. Vertices whose
                // GetHeight value is above it are lowered by the difference. Example: radius 8 at
                // scale 1 spans a 17×17 square, of which about 200 vertices lie inside the circle.
                float baseY = center.y - comp.transform.position.y;
                float radVerts = radius / hm.m_scale;
                int r = Mathf.CeilToInt(radVerts);
                int gridW = width + 1;
                Vector2 centerV = new Vector2(cx, cz);
                for (int z = cz - r; z <= cz + r; z++)
                {
                    for (int x = cx - r; x <= cx + r; x++)
                    {
                        // Vertices outside this component's grid are skipped. A neighbouring
                        // component reached by TryAdd covers them.
                        if (x < 0 || z < 0 || x >= gridW || z >= gridW) continue;
                        if (Vector2.Distance(centerV, new Vector2(x, z)) > radVerts) continue;
                        int index = z * gridW + x;

                        // Repaint across the whole apply radius, not only where earth is removed.
                        target.PaintIndices.Add(index);

                        float groundY = hm.GetHeight(x, z);
                        if (groundY <= baseY) continue;
                        target.Vertices.Add((index, levelDelta[index], smoothDelta[index], groundY - baseY));
                    }
                }

                if (target.Vertices.Count > 0 || target.PaintIndices.Count > 0)
                    erosion.Targets.Add(target);
            }

            if (erosion.Targets.Count > 0)
                _activeErosions.Add(erosion);
            SpellVfxManager.PlayErosion(center, radius);
        }

        /// <summary>
        /// Hits every living enemy within the radius; defaults are 7.5 radius, 30 blunt damage, a
        /// 4x stagger multiplier and 12 push. An enemy closer than 0.01 is skipped because its
        /// direction cannot be normalized. The push direction is horizontal only, and Stagger is
        /// also called directly.
        /// </summary>
        private static void CastShockwave(Player player)
        {
            SpellDefinition spell = SpellCatalog.GetById("tyr_shockwave");
            float radius = spell?.Radius ?? 7.5f;
            float damage = spell?.Damage ?? 30f;
            float staggerMul = spell?.StaggerMultiplier ?? 4f;
            float push = spell?.PushForce ?? 12f;
            Vector3 origin = player.transform.position;
            List<Character> allChars = Character.GetAllCharacters();
            for (int i = 0; i < allChars.Count; i++)
            {
                Character c = allChars[i];
                if (c == null || c == player || c.IsDead()) continue;
                if (!BaseAI.IsEnemy(player, c)) continue;
                Vector3 toC = c.transform.position - origin;
                float d = toC.magnitude;
                if (d > radius || d < 0.01f) continue;
                Vector3 dir = new Vector3(toC.x, 0f, toC.z).normalized;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = damage;
                hit.m_staggerMultiplier = staggerMul;
                hit.m_pushForce = push;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = dir;
                hit.SetAttacker(player);
                c.Damage(hit);
                c.Stagger(dir);
            }
            SpellVfxManager.PlayShockwave(player, radius);
        }

        /// <summary>
        /// Works only for the local player with Green Thumb within 10 m of a plant planted no more
        /// than 2.5 s ago with a grow time above 0.1. The stored plant time is moved earlier by
        /// grow time times the reduction fraction. Example: a 4000 s grow time at 60% moves it back
        /// 2400 s.
        /// </summary>
        public static void TryBoostNewlyPlanted(Plant plant)
        {
            if (plant == null || ZNet.instance == null) return;

            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead()) return;
            if (!local.GetSEMan().HaveStatusEffect(HomageStatusEffects.GreenThumbHash)) return;
            if (Vector3.Distance(local.transform.position, plant.transform.position) > 10f) return;

            ZNetView nview = PlantNviewField?.GetValue(plant) as ZNetView;
            if (nview == null || !nview.IsValid()) return;

            float growTime = PlantGrowTimeMethod?.Invoke(plant, null) is float gt ? gt : 0f;
            double timeSince = PlantTimeSinceMethod?.Invoke(plant, null) is double ts ? ts : 0.0;
            if (growTime <= 0.1f || timeSince > 2.5) return;

            double reductionFrac = Math.Clamp((SpellCatalog.GetById("freya_green_thumb")?.RemainingTimeReductionPercent ?? 60f) / 100.0, 0.0, 1.0);
            DateTime now = ZNet.instance.GetTime();
            nview.ClaimOwnership();
            // The plant time is stored as DateTime ticks. If it is missing, the current time is
            // used as the starting point before the shift.
            long plantTimeTicks = nview.GetZDO().GetLong(ZDOVars.s_plantTime, now.Ticks);
            long reduceTicks = TimeSpan.FromSeconds(growTime * reductionFrac).Ticks;
            nview.GetZDO().Set(ZDOVars.s_plantTime, plantTimeTicks - reduceTicks);
            SpellVfxManager.PlayGreenThumbPlantSpark(plant.transform.position);
        }
    }
}
