/*
 * Adds spell effects to the game through Harmony patches and two damage-pipeline callbacks;
 * SpellCaster holds most spell state, and status effects are identified by hashes from
 * HomageStatusEffects. RegisterDamageHandlers must be called to add the Flameblade bonus and the
 * post-hit procs. Harmony applies the annotated methods, and most of them check the mod's enabled
 * flag or a SpellCaster query before changing game behaviour. Private game members are reached
 * through reflection handles cached when the class loads, and every use of those handles is
 * null-conditional. The Raven Eye camera patches share the InRavenCameraScope flag: it is set
 * before UpdateCamera runs and cleared in a finalizer.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingHomage.Config;
using VikingHomage.Core;
using VikingHomage.Spells;

namespace VikingHomage.Patches
{
    /// <summary>
    /// Harmony finds each method that carries patch attributes; the unannotated methods are
    /// pipeline callbacks or helpers.
    /// </summary>
    [HarmonyPatch]
    public static class SpellEffectPatches
    {
        /// <summary>
        /// Reflection handles to private game members, resolved once at class initialization.
        /// AccessTools returns null when a member is not found, which is why every use below goes
        /// through ?. and type patterns.
        /// </summary>
        private static readonly FieldInfo UnderRoofField = AccessTools.Field(typeof(Player), "m_underRoof");
        private static readonly FieldInfo CharacterLastHitField = AccessTools.Field(typeof(Character), "m_lastHit");
        private static readonly FieldInfo CharacterMaxAirAltitudeField =
            AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        private static readonly FieldInfo GameCameraListenerField = AccessTools.Field(typeof(GameCamera), "m_listner");
        private static readonly FieldInfo ProjectileOwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
        private static readonly FieldInfo ProjectileDidHitField = AccessTools.Field(typeof(Projectile), "m_didHit");
        private static readonly FieldInfo ProjectileTtlField = AccessTools.Field(typeof(Projectile), "m_ttl");
        private static readonly FieldInfo TameableNviewField = AccessTools.Field(typeof(Tameable), "m_nview");
        private static readonly FieldInfo TameableMonsterAiField = AccessTools.Field(typeof(Tameable), "m_monsterAI");
        private static readonly FieldInfo TameableTamingTimeField = AccessTools.Field(typeof(Tameable), "m_tamingTime");
        private static readonly MethodInfo TameableResetLevelUpMethod =
            AccessTools.Method(typeof(Tameable), "ResetLevelUp");
        private static readonly MethodInfo MonsterAiFleeMethod = AccessTools.Method(typeof(MonsterAI), "Flee");
        private static readonly MethodInfo BaseAiSetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private static readonly MethodInfo BaseAiStopMovingMethod = AccessTools.Method(typeof(BaseAI), "StopMoving");
        /// <summary>
        /// LookAt is looked up by its Vector3 parameter list, so the overload that takes a position
        /// is the one invoked.
        /// </summary>
        private static readonly MethodInfo BaseAiLookAtMethod = AccessTools.Method(typeof(BaseAI), "LookAt",
            new[] { typeof(Vector3) });
        private static readonly FieldInfo MonsterAiTargetCreatureField =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo MonsterAiConsumeItemsField =
            AccessTools.Field(typeof(MonsterAI), "m_consumeItems");
        private static readonly FieldInfo StatusEffectStartEffectInstancesField =
            AccessTools.Field(typeof(StatusEffect), "m_startEffectInstances");
        /// <summary>
        /// Guards RegisterDamageHandlers so that repeat calls don't add the callbacks to the
        /// pipeline twice. It is never reset, so the registration lasts for the life of the
        /// process.
        /// </summary>
        private static bool _damageHandlersRegistered;

        public static void RegisterDamageHandlers()
        {
            if (_damageHandlersRegistered) return;
            _damageHandlersRegistered = true;

            // The first argument is the ordering value passed to DamagePipeline. Flameblade is
            // registered as an attacker modifier and the procs as a post-hit step, so the procs
            // read the hit's damage and the target's health after it has been handled.
            VikingLib.Combat.DamagePipeline.RegisterAttackerModifier(40, ApplyFlamebladeDamage);
            VikingLib.Combat.DamagePipeline.RegisterPostHitProc(50, HandleSpellProcsAndBreaks);
        }

        /// <summary>
        /// Adds flat fire damage to a melee hit by a player who has the Flameblade effect. It also
        /// marks the target so SE_Burning_Setup_Postfix can recognise burning that this effect
        /// started.
        /// </summary>
        private static void ApplyFlamebladeDamage(VikingLib.Combat.DamageContext ctx)
        {
            if (!ModConfig.Enabled.Value) return;
            if (ctx.Attacker is not Player player || ctx.Target == null || ctx.Target == player) return;
            // Ranged hits and fall hits are rejected from the hit data itself, before the equipped
            // weapon is looked at.
            if (ctx.Hit.m_ranged || ctx.Hit.m_hitType == HitData.HitType.Fall) return;
            // A hit with no skill or with the Unarmed skill gets no bonus, even if the player has
            // an item equipped.
            if (ctx.Hit.m_skill == Skills.SkillType.None || ctx.Hit.m_skill == Skills.SkillType.Unarmed) return;
            if (!player.GetSEMan().HaveStatusEffect(HomageStatusEffects.FlamebladeHash)) return;

            var weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;
            var skillType = weapon.m_shared.m_skillType;
            // The equipped weapon's own skill is checked as well, so only a melee weapon in hand
            // qualifies. For example, an ElementalMagic staff returns here even when the hit
            // passed every check above.
            if (skillType == Skills.SkillType.Unarmed || skillType == Skills.SkillType.Bows ||
                skillType == Skills.SkillType.Crossbows || skillType == Skills.SkillType.ElementalMagic ||
                skillType == Skills.SkillType.BloodMagic) return;

            // The target is marked before the damage is added; WasRecentlyFlamebladeHit later uses
            // this mark to shrink the fire visuals on it.
            SpellCaster.MarkFlamebladeTarget(ctx.Target);
            // Uses the catalogue's FireDamage for tyr_flameblade, or 25 when the spell is not in
            // the catalogue.
            float bonus = SpellCatalog.GetById("tyr_flameblade")?.FireDamage ?? 25f;
            ctx.AddFlat(bonus, "Flameblade", VikingLib.Combat.DamageType.Fire);
        }

        /// <summary>
        /// Runs after damage in two independent halves. The first reacts to a player dealing damage
        /// and the second to a player taking it, so both halves can run on one hit when a player
        /// strikes a player.
        /// </summary>
        private static void HandleSpellProcsAndBreaks(VikingLib.Combat.DamageContext ctx)
        {
            if (!ModConfig.Enabled.Value) return;
            // Only hits with positive total damage count, so a hit whose damage comes to zero
            // leaves Shroud, Kinship and Chain Lightning untouched.
            if (ctx.Attacker is Player player && ctx.Target != null && ctx.Target != player
                                              && ctx.Hit.GetTotalDamage() > 0f)
            {
                var se = player.GetSEMan();
                if (se.HaveStatusEffect(HomageStatusEffects.ShroudHash))
                {
                    // Dealing damage ends the caster's Shroud. While Shroud holds,
                    // CanSeeTarget_Prefix and CanHearTarget_Prefix report the player as unseen and
                    // unheard.
                    se.RemoveStatusEffect(HomageStatusEffects.ShroudHash);
                    SpellVfxManager.PlayShroudBreak(player);
                }

                if (se.HaveStatusEffect(HomageStatusEffects.KinshipHash))
                {
                    // Under Kinship, striking a creature records it as harmed. That takes the
                    // creature out of Kinship's calming, hiding and hand-feeding patches elsewhere
                    // in this class.
                    SpellCaster.MarkHarmedByPlayer(ctx.Target);
                }

                // Chain Lightning procs only against an enemy of the player, and never on fall
                // damage.
                if (se.HaveStatusEffect(HomageStatusEffects.ChainLightningHash)
                    && BaseAI.IsEnemy(player, ctx.Target)
                    && ctx.Hit.m_hitType != HitData.HitType.Fall)
                {
                    // The charge is consumed before it triggers, so no later hit can fire it
                    // again.
                    se.RemoveStatusEffect(HomageStatusEffects.ChainLightningHash);
                    SpellCaster.TriggerChainLightningOnTarget(player, ctx.Target);
                }

                // A target left at 0.1 health or less counts as killed even if IsDead is still
                // false, and this refreshes Berserk's timer. Character_OnDeath_Postfix also
                // refreshes it on death.
                if (ctx.Target.IsDead() || ctx.Target.GetHealth() <= 0.1f)
                {
                    if (se.HaveStatusEffect(HomageStatusEffects.BerserkHash))
                    {
                        se.GetStatusEffect(HomageStatusEffects.BerserkHash)?.ResetTime();
                        SpellVfxManager.PlayBerserkRefresh(player);
                    }
                }
            }

            // This half requires more than 0.1 damage, unlike the strict above-zero check in the
            // attacker half.
            if (ctx.Target is Player targetPlayer && ctx.Hit.GetTotalDamage() > 0.1f)
            {
                var targetSe = targetPlayer.GetSEMan();
                // Any real damage taken ends Feather Step and Shroud on the victim. It also
                // cancels Raven Eye through SpellCaster's own state rather than through the
                // victim's status effects.
                if (targetSe.HaveStatusEffect(HomageStatusEffects.FeatherStepHash))
                    targetSe.RemoveStatusEffect(HomageStatusEffects.FeatherStepHash);
                if (targetSe.HaveStatusEffect(HomageStatusEffects.ShroudHash))
                {
                    targetSe.RemoveStatusEffect(HomageStatusEffects.ShroudHash);
                    SpellVfxManager.PlayShroudBreak(targetPlayer);
                }
                if (SpellCaster.IsRavenEyeActive)
                    SpellCaster.CancelRavenEye();

                // The emergency procs need a hostile attacker other than the victim, a hit that is
                // neither fall nor burning damage, and a victim still alive at or below half
                // health. For example, with 200 max health a hit that leaves 100 or less fires
                // them, and one that leaves 101 does not.
                if (ctx.Attacker != null && ctx.Attacker != targetPlayer
                    && BaseAI.IsEnemy(targetPlayer, ctx.Attacker)
                    && ctx.Hit.m_hitType != HitData.HitType.Fall
                    && ctx.Hit.m_hitType != HitData.HitType.Burning
                    && !targetPlayer.IsDead() && targetPlayer.GetHealth() > 0f
                    && targetPlayer.GetHealth() <= targetPlayer.GetMaxHealth() * 0.5f)
                {
                    // Each emergency effect is removed before it fires, so it triggers once. All
                    // three can fire on the same hit if all three are active.
                    if (targetSe.HaveStatusEffect(HomageStatusEffects.ShockwaveHash))
                    {
                        targetSe.RemoveStatusEffect(HomageStatusEffects.ShockwaveHash);
                        SpellCaster.TriggerShockwave(targetPlayer);
                    }

                    if (targetSe.HaveStatusEffect(HomageStatusEffects.DreadHash))
                    {
                        targetSe.RemoveStatusEffect(HomageStatusEffects.DreadHash);
                        SpellCaster.TriggerDread(targetPlayer);
                    }

                    if (targetSe.HaveStatusEffect(HomageStatusEffects.RegrowthHash))
                    {
                        targetSe.RemoveStatusEffect(HomageStatusEffects.RegrowthHash);
                        SpellCaster.TriggerRegrowth(targetPlayer);
                    }
                }
            }
        }

        /// <summary>
        /// Returning false skips Character.ApplyDamage, so the player takes none of that hit. If an
        /// earlier prefix already skipped the original, this one lets that decision stand and does
        /// nothing.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPrefix]
        private static bool Character_ApplyDamage_Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || !ModConfig.Enabled.Value) return true;

            if (__instance is not Player player) return true;
            if (player.IsDead()) return true;

            // Bifrost Arrow: rider is immune while the arrow ferries them (any damage source).
            if (SpellCaster.IsRidingBifrostArrow(player))
            {
                return false;
            }
            // Bifrost Leap: fall damage is ignored while the leap immunity lasts.
            if (hit.m_hitType == HitData.HitType.Fall && SpellCaster.IsBifrostFallImmune(player))
            {
                return false;
            }

            var se = player.GetSEMan();
            if (!se.HaveStatusEffect(HomageStatusEffects.LifesparkHash)) return true;
            // Lifespark fires only on a hit that would leave less than half a point of health. For
            // example, with 30 health, 29.5 damage or more triggers it, while 29.4 passes through
            // normally.
            if (hit.GetTotalDamage() < player.GetHealth() - 0.5f) return true;

            // The effect is removed first, so it saves the player only once.
            se.RemoveStatusEffect(HomageStatusEffects.LifesparkHash);
            var lifesparkSpell = SpellCatalog.GetById("freya_lifespark");
            // HealPercent is stored as a percentage: 50 becomes 0.5, so with 120 max health the
            // player is set to 60. Mathf.Max keeps the result at 1 or more even when the
            // percentage is zero.
            float healPercent = (lifesparkSpell?.HealPercent ?? 50f) / 100f;
            float burstRadius = lifesparkSpell?.Radius ?? 10f;
            player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() * healPercent));

            Vector3 origin = player.transform.position;
            List<Character> allChars = Character.GetAllCharacters();
            // Staggers every living character hostile to the player within the burst radius,
            // pushing each one away from the player along the line between them.
            for (int i = 0; i < allChars.Count; i++)
            {
                var enemy = allChars[i];
                if (enemy == null || enemy == player || enemy.IsDead()) continue;
                if (!BaseAI.IsEnemy(player, enemy)) continue;
                if (Vector3.Distance(origin, enemy.transform.position) > burstRadius) continue;
                // An enemy standing exactly at the origin gets a zero direction, because
                // normalizing a zero vector returns zero.
                Vector3 knock = (enemy.transform.position - origin).normalized;
                enemy.Stagger(knock);
            }

            SpellVfxManager.PlayLifespark(player, burstRadius);
            player.Message(MessageHud.MessageType.Center, "Lifespark saves you from death!");
            // Returning false drops the lethal hit itself, so only the heal above changes the
            // player's health.
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CanMove))]
        [HarmonyPostfix]
        private static void Player_CanMove_Postfix(Player __instance, ref bool __result)
        {
            // While casting, the player is reported as unable to move. A false result from the
            // game is never turned into true.
            if (__result && SpellCaster.IsCasting(__instance))
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        [HarmonyPostfix]
        private static void Player_TakeInput_Postfix(Player __instance, ref bool __result)
        {
            // Input is refused while casting in the same way, and only ever narrowed from true to
            // false.
            if (__result && SpellCaster.IsCasting(__instance))
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.StopEmote))]
        [HarmonyPrefix]
        private static bool Player_StopEmote_Prefix(Player __instance, bool __runOriginal)
        {
            // Keeps an emote from being stopped while a spell is being cast. If an earlier prefix
            // already skipped StopEmote, this prefix keeps it skipped.
            if (!__runOriginal) return false;
            if (SpellCaster.IsCasting(__instance)) return false;
            return true;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix]
        private static void Player_SetControls_Prefix(
            Player __instance,
            ref Vector3 movedir,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold,
            ref bool jump,
            ref bool crouch,
            ref bool run,
            ref bool autoRun,
            ref bool dodge)
        {
            // While casting, every control passed to SetControls is cleared, so no movement,
            // attack, block, jump, crouch, run or dodge reaches the player that frame.
            if (!SpellCaster.IsCasting(__instance)) return;
            movedir = Vector3.zero;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
            jump = false;
            crouch = false;
            run = false;
            autoRun = false;
            dodge = false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        [HarmonyPostfix]
        private static void Character_OnDeath_Postfix(Character __instance)
        {
            // The local player's own death is skipped. The killer is read from the dead
            // character's private last-hit record, and only a kill by the local player refreshes
            // their Berserk.
            if (!ModConfig.Enabled.Value || __instance == null || __instance == Player.m_localPlayer) return;
            if (CharacterLastHitField?.GetValue(__instance) is HitData hit
                && hit.GetAttacker() is Player killer
                && killer == Player.m_localPlayer)
            {
                StatusEffect? berserk = killer.GetSEMan().GetStatusEffect(HomageStatusEffects.BerserkHash);
                if (berserk != null)
                {
                    berserk.ResetTime();
                    SpellVfxManager.PlayBerserkRefresh(killer);
                }
            }
        }
        /// <summary>
        /// High priority runs this prefix before other UpdateCamera prefixes, so they and the
        /// camera update itself all see InRavenCameraScope set for the whole call.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        static void GameCamera_UpdateCamera_Prefix()
        {
            SpellCaster.InRavenCameraScope = SpellCaster.IsRavenEyeActive;
        }

        /// <summary>
        /// Low priority runs this postfix after other postfixes, so the Raven Eye camera placement
        /// is the last word on the camera for the frame.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        static void GameCamera_UpdateCamera_Postfix(GameCamera __instance, float dt)
        {
            if (SpellCaster.IsRavenEyeActive)
                SpellCaster.UpdateRavenEyeCamera(__instance, dt);
        }

        /// <summary>
        /// A finalizer runs even if UpdateCamera throws, so the scope flag never stays set outside
        /// the camera update.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        [HarmonyFinalizer]
        static void GameCamera_UpdateCamera_Finalizer()
        {
            SpellCaster.InRavenCameraScope = false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.InCutscene))]
        [HarmonyPostfix]
        static void Player_InCutscene_Postfix(ref bool __result)
        {
            // Calls to InCutscene made during the camera update return true while Raven Eye is
            // active. Outside that scope the game's own result is untouched.
            if (!__result && SpellCaster.InRavenCameraScope)
                __result = true;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.InFreeFly))]
        [HarmonyPostfix]
        static void GameCamera_InFreeFly_Postfix(ref bool __result)
        {
            // While the raven camera is away, InFreeFly reports true; a true result from the game
            // is kept as it is.
            if (!__result && SpellCaster.IsRavenCameraAway)
                __result = true;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateListner))]
        [HarmonyPostfix]
        static void GameCamera_UpdateListner_Postfix(GameCamera __instance)
        {
            // After the game places the audio listener, its local position is reset to zero while
            // the raven camera is away, so the listener sits at the camera transform itself.
            if (SpellCaster.IsRavenCameraAway)
            {
                if (GameCameraListenerField?.GetValue(__instance) is Transform listener)
                    listener.localPosition = Vector3.zero;
            }
        }
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetReferencePosition))]
        [HarmonyPrefix]
        static void ZNet_SetReferencePosition_Prefix(ref Vector3 pos)
        {
            // Moves the network reference point to the raven's position, so the world is loaded
            // around where the camera is rather than around the player.
            if (ModConfig.Enabled.Value && SpellCaster.IsRavenCameraAway)
            {
                pos = SpellCaster.RavenEyePosition;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
        [HarmonyPrefix]
        static void ZNetScene_RemoveObjects_Prefix(List<ZDO> currentNearObjects)
        {
            // While Raven Eye is active, the local player's own network object is added to the
            // near-object list, so the scene does not remove it when the reference point moves
            // away with the raven.
            if (!ModConfig.Enabled.Value || !SpellCaster.IsRavenEyeActive)
                return;
            Player? player = Player.m_localPlayer;
            if (player != null)
            {
                ZNetView? nview = player.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                    currentNearObjects.Add(nview.GetZDO());
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
        [HarmonyPrefix]
        static bool Player_FindHoverObject_Prefix(Player __instance, out GameObject hover, out Character hoverCreature, bool __runOriginal)
        {
            // Out parameters must be assigned before any return. When the original method runs, it
            // overwrites these nulls.
            hover = null!;
            hoverCreature = null!;
            if (!__runOriginal) return false;
            // While the raven camera is away, the local player's hover search is skipped and the
            // hover targets stay null, so nothing under a distant camera can be interacted with.
            if (__instance == Player.m_localPlayer && SpellCaster.IsRavenCameraAway)
                return false;
            return true;
        }
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.GetDeltaTime))]
        [HarmonyPostfix]
        static void Smelter_GetDeltaTime_Postfix(Smelter __instance, ref double __result)
        {
            // Zero or negative deltas pass through unchanged, so no spark plays when no time has
            // elapsed.
            if (!ModConfig.Enabled.Value || __result <= 0) return;
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !localPlayer.GetSEMan().HaveStatusEffect(HomageStatusEffects.ForgefireHash))
                return;
            var fireSpell = SpellCatalog.GetById("thor_forgefire");
            float fireRadius = fireSpell?.Radius ?? 20f;
            float fireMultiplier = fireSpell?.SpeedMultiplier ?? 3f;
            // Smelters within the radius of the local player under Forgefire process faster. For
            // example, 10 seconds of delta with the fallback multiplier of 3 becomes 30. The spark
            // effect plays on every boosted call.
            if (Vector3.Distance(localPlayer.transform.position, __instance.transform.position) <= fireRadius)
            {
                __result *= fireMultiplier;
                SpellVfxManager.PlayForgefireSmelterSpark(__instance.transform.position + Vector3.up * 1.2f);
            }
        }
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetWindDir))]
        [HarmonyPostfix]
        static void EnvMan_GetWindDir_Postfix(ref Vector3 __result)
        {
            if (!ModConfig.Enabled.Value) return;
            Player? player = Player.m_localPlayer;
            if (player == null)
                return;
            if (!player.GetSEMan().HaveStatusEffect(HomageStatusEffects.StormcallerHash))
                return;
            // While Stormcaller holds and the local player controls a ship, every GetWindDir call
            // on this client returns the ship's horizontal heading, so the wind blows the way the
            // ship faces.
            Ship? ship = player.GetControlledShip();
            if (ship != null)
            {
                Vector3 forward = ship.transform.forward;
                forward.y = 0f;
                // The heading is flattened first and its squared length checked, so a near-zero
                // vector is never normalized; in that case the game's own wind direction stays.
                if (forward.sqrMagnitude > 0.001f)
                    __result = forward.normalized;
            }
        }
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPrefix]
        static bool MonsterAI_UpdateAI_Prefix(MonsterAI __instance, float dt, bool __runOriginal, ref bool __result)
        {
            // Taking over the update means returning false with __result set to true, which skips
            // the game's AI update for that frame.
            if (!__runOriginal || !ModConfig.Enabled.Value) return true;
            Character? monster = __instance.GetComponent<Character>();
            if (monster != null && SpellCaster.IsFeared(monster))
            {
                Player? localPlayer = Player.m_localPlayer;
                // A feared monster flees from the local player or, if there is none, from a point
                // just behind itself, which sends it forward.
                Vector3 fleeFrom = localPlayer != null
                    ? localPlayer.transform.position
                    : monster.transform.position - monster.transform.forward;
                MonsterAiFleeMethod?.Invoke(__instance, new object[] { dt, fleeFrom });
                __result = true;
                return false;
            }
            // Kinship's calming needs the local player alive with Kinship and the creature not
            // recorded as harmed by the player.
            if (monster != null
                && !SpellCaster.WasHarmedByPlayer(monster)
                && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                && Player.m_localPlayer.GetSEMan().HaveStatusEffect(HomageStatusEffects.KinshipHash))
            {
                var tameable = __instance.GetComponent<Tameable>();
                if (tameable != null && !tameable.IsTamed())
                {
                    // Each frame the creature is un-alerted and its target is cleared. Beyond 12
                    // units it then runs its normal AI; within 12 units it stands still and faces
                    // the player.
                    BaseAiSetAlertedMethod?.Invoke(__instance, new object[] { false });
                    MonsterAiTargetCreatureField?.SetValue(__instance, null);
                    if (Vector3.Distance(Player.m_localPlayer.transform.position, monster.transform.position) <= 12f)
                    {
                        BaseAiStopMovingMethod?.Invoke(__instance, null);
                        BaseAiLookAtMethod?.Invoke(__instance, new object[] { Player.m_localPlayer.transform.position });
                        __result = true;
                        return false;
                    }
                }
            }
            return true;
        }
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPostfix]
        static void Projectile_Setup_Postfix(Projectile __instance, Character owner)
        {
            // Only a projectile fired by the local player can use a Bifrost Arrow charge.
            if (!ModConfig.Enabled.Value || owner is not Player player || player != Player.m_localPlayer)
                return;
            var se = player.GetSEMan();
            if (!se.HaveStatusEffect(HomageStatusEffects.BifrostArrowHash))
                return;
            // The charge is used up on this projectile. Its lifetime is set to 15 seconds, and
            // SpellCaster carries the player along with it, which is when
            // Character_ApplyDamage_Prefix and the sight and hearing prefixes start treating the
            // player as riding.
            se.RemoveStatusEffect(HomageStatusEffects.BifrostArrowHash);
            ProjectileTtlField?.SetValue(__instance, 15f);
            GameObject rainbow = SpellVfxManager.AttachRainbowTrail(__instance.gameObject);
            SpellCaster.StartBifrostArrowRide(__instance, player, rainbow);
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPostfix]
        static void Projectile_OnHit_Postfix(Projectile __instance, Vector3 hitPoint, Vector3 normal)
        {
            // The arrow is completed only when the projectile's private hit flag is true after
            // OnHit, so an OnHit call that leaves the flag false does not end the ride.
            if (ProjectileDidHitField?.GetValue(__instance) is bool didHit && didHit)
                SpellCaster.CompleteBifrostArrow(__instance, hitPoint, normal);
        }

        [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.Setup))]
        [HarmonyPostfix]
        static void SE_Burning_Setup_Postfix(SE_Burning __instance, Character character)
        {
            // Only burning started on a character recently marked by ApplyFlamebladeDamage is
            // toned down.
            if (!ModConfig.Enabled.Value || character == null || !SpellCaster.WasRecentlyFlamebladeHit(character))
                return;
            if (StatusEffectStartEffectInstancesField?.GetValue(__instance) is not GameObject[] instances)
                return;
            for (int i = 0; i < instances.Length; i++)
            {
                GameObject? vfx = instances[i];
                if (vfx == null)
                    continue;
                // The effect object is scaled to 55%. Hierarchy scaling mode makes the particles
                // follow that scale, and their start size then drops to 72%, so a particle of
                // start size 1 ends up near 0.4. Emission falls to 55% and lights to half
                // intensity.
                vfx.transform.localScale *= 0.55f;
                foreach (var ps in vfx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // ParticleSystem modules are structs whose property setters write straight to
                    // the system, so assigning through these local copies takes effect.
                    var main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.startSizeMultiplier *= 0.72f;
                    var emission = ps.emission;
                    emission.rateOverTimeMultiplier *= 0.55f;
                }
                foreach (var light in vfx.GetComponentsInChildren<Light>(true))
                    light.intensity *= 0.5f;
            }
        }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyPostfix]
        static void Tameable_GetHoverText_Postfix(Tameable __instance, ref string __result)
        {
            // The hand-feed prompt is added only for untamed creatures when the local player has
            // Kinship and has not harmed the creature. These are the same checks
            // Tameable_Interact_Prefix makes before feeding.
            if (!ModConfig.Enabled.Value || __instance.IsTamed())
                return;
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !localPlayer.GetSEMan().HaveStatusEffect(HomageStatusEffects.KinshipHash))
                return;
            if (SpellCaster.WasHarmedByPlayer(__instance.GetComponent<Character>()))
                return;
            // When Localization exists, the $KEY_Use token is replaced with the bound key;
            // otherwise a literal E is shown.
            string feedPrompt = Localization.instance != null
                ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Hand-feed")
                : "\n[<color=yellow><b>E</b></color>] Hand-feed";
            __result += feedPrompt;
        }

        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        [HarmonyPrefix]
        static void Player_UpdateEnvStatusEffects_Prefix(Player __instance, out bool __state)
        {
            // Saves the real under-roof value for the finalizer. The pattern yields false when the
            // field is missing or isn't a bool.
            __state = UnderRoofField?.GetValue(__instance) is true;
            if (ModConfig.Enabled.Value && __instance.GetSEMan().HaveStatusEffect(HomageStatusEffects.SanctuaryHash))
            {
                // While Sanctuary holds, the player counts as under a roof for the whole
                // environment update.
                UnderRoofField?.SetValue(__instance, true);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        [HarmonyPostfix]
        static void Player_UpdateEnvStatusEffects_Postfix(Player __instance)
        {
            // Cold and freezing that the update added are removed again quietly while Sanctuary
            // holds.
            if (ModConfig.Enabled.Value && __instance.GetSEMan().HaveStatusEffect(HomageStatusEffects.SanctuaryHash))
            {
                SEMan se = __instance.GetSEMan();
                se.RemoveStatusEffect(SEMan.s_statusEffectCold, quiet: true);
                se.RemoveStatusEffect(SEMan.s_statusEffectFreezing, quiet: true);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        [HarmonyFinalizer]
        static void Player_UpdateEnvStatusEffects_Finalizer(Player __instance, bool __state)
        {
            // A finalizer runs even if the update throws, so the saved value is always written
            // back. Without Sanctuary it simply writes back the value it read.
            UnderRoofField?.SetValue(__instance, __state);
        }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        [HarmonyPrefix]
        static bool Tameable_Interact_Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, bool __runOriginal, ref bool __result)
        {
            // Held or alternate interactions, tamed creatures and non-player users fall through to
            // the game's own Interact.
            if (!__runOriginal || !ModConfig.Enabled.Value || hold || alt || __instance.IsTamed() || user is not Player player)
                return true;
            if (!player.GetSEMan().HaveStatusEffect(HomageStatusEffects.KinshipHash))
                return true;

            var character = __instance.GetComponent<Character>();
            if (character != null && SpellCaster.WasHarmedByPlayer(character))
            {
                return true;
            }
            if (TameableMonsterAiField?.GetValue(__instance) is not MonsterAI monsterAI)
                return true;
            // Hand-feeding needs the creature's MonsterAI and a non-empty list of foods it will
            // eat; otherwise the game's Interact runs.
            if (MonsterAiConsumeItemsField?.GetValue(monsterAI) is not List<ItemDrop> foods || foods.Count == 0)
                return true;
            var inventory = player.GetInventory();
            ItemDrop.ItemData? food = null;
            // Picks the first food in the creature's list that the inventory holds, matched by the
            // item's shared name, so list order sets the preference.
            for (int i = 0; i < foods.Count; i++)
            {
                ItemDrop prefab = foods[i];
                if (prefab?.m_itemData?.m_shared != null)
                {
                    food = inventory.GetItem(prefab.m_itemData.m_shared.m_name);
                    if (food != null)
                        break;
                }
            }

            // With no suitable food, the interaction is still taken over: a message is shown and
            // the game's own Interact does not run.
            if (food == null)
            {
                player.Message(MessageHud.MessageType.Center, "You have no food this creature likes.");
                __result = false;
                return false;
            }

            // If the item can't be removed, the game's Interact runs instead and no taming
            // progress is given.
            if (!inventory.RemoveItem(food, 1))
                return true;
            if (TameableNviewField?.GetValue(__instance) is ZNetView nview && nview.IsValid())
            {
                // Ownership is claimed before the ZDO is written, so this client makes the change
                // as owner.
                nview.ClaimOwnership();
                float tamingTime;
                // Falls back to 1800 seconds when the field is missing or not positive. Each
                // feeding removes a quarter of the full time: starting from 1800 it goes to 1350,
                // 900, 450 and then 0, so four feedings tame a creature with no prior progress.
                if (TameableTamingTimeField?.GetValue(__instance) is float configuredTamingTime && configuredTamingTime > 0f)
                    tamingTime = configuredTamingTime;
                else
                    tamingTime = 1800f;
                float left = nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tamingTime);
                float next = Mathf.Max(0f, left - tamingTime * 0.25f);
                nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, next);
                // A remaining time of 0.01 or less counts as done, so the creature is set tamed
                // and ResetLevelUp is invoked.
                if (next <= 0.01f)
                {
                    character?.SetTamed(true);
                    TameableResetLevelUpMethod?.Invoke(__instance, null);
                }
            }

            SpellVfxManager.PlayKinshipFeed(__instance.transform.position + Vector3.up * 0.8f);
            __result = true;
            return false;
        }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        [HarmonyPostfix]
        static void ObjectDB_Awake_Postfix(ObjectDB __instance)
        {
            // The spell status effects are registered both when ObjectDB wakes and when it copies
            // another database, so either way of filling ObjectDB carries them.
            HomageStatusEffects.RegisterAll(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        [HarmonyPostfix]
        static void ObjectDB_CopyOtherDB_Postfix(ObjectDB __instance)
        {
            HomageStatusEffects.RegisterAll(__instance);
        }
        /// <summary>
        /// Hides the player from AI sight while riding a Bifrost Arrow, while under Shroud, or,
        /// under Kinship, from untamed tameable creatures they haven't harmed. The overload is
        /// picked by its full parameter list, and only the me and target parameters are bound here.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
        [HarmonyPrefix]
        static bool CanSeeTarget_Prefix(Transform me, Character target, ref bool __result)
        {
            if (target is Player player)
            {
                if (SpellCaster.IsRidingBifrostArrow(player))
                {
                    __result = false;
                    return false;
                }
                var se = player.GetSEMan();
                if (se.HaveStatusEffect(HomageStatusEffects.ShroudHash))
                {
                    __result = false;
                    return false;
                }
                if (me != null && se.HaveStatusEffect(HomageStatusEffects.KinshipHash))
                {
                    // The Tameable and Character are looked up on the observer's transform, so
                    // they belong to the creature, not the player.
                    var tameable = me.GetComponent<Tameable>();
                    var character = me.GetComponent<Character>();
                    if (tameable != null && !tameable.IsTamed() && !SpellCaster.WasHarmedByPlayer(character))
                    {
                        __result = false;
                        return false;
                    }
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanHearTarget), new[] { typeof(Transform), typeof(float), typeof(Character) })]
        [HarmonyPrefix]
        static bool CanHearTarget_Prefix(Transform me, Character target, ref bool __result)
        {
            // Mirrors CanSeeTarget_Prefix for hearing, with the same three cases in the same
            // order.
            if (target is Player player)
            {
                if (SpellCaster.IsRidingBifrostArrow(player))
                {
                    __result = false;
                    return false;
                }
                var se = player.GetSEMan();
                if (se.HaveStatusEffect(HomageStatusEffects.ShroudHash))
                {
                    __result = false;
                    return false;
                }
                if (me != null && se.HaveStatusEffect(HomageStatusEffects.KinshipHash))
                {
                    var tameable = me.GetComponent<Tameable>();
                    var character = me.GetComponent<Character>();
                    if (tameable != null && !tameable.IsTamed() && !SpellCaster.WasHarmedByPlayer(character))
                    {
                        __result = false;
                        return false;
                    }
                }
            }
            return true;
        }
        [HarmonyPatch(typeof(Plant), "Awake")]
        [HarmonyPostfix]
        static void Plant_Awake_Postfix(Plant __instance)
        {
            // Every plant that wakes joins SpellCaster's tracked set and is offered an immediate
            // growth boost.
            SpellCaster.TrackedPlants.Add(__instance);
            SpellCaster.TryBoostNewlyPlanted(__instance);
        }

        [HarmonyPatch(typeof(SlowUpdate), nameof(SlowUpdate.OnDestroy))]
        [HarmonyPostfix]
        static void Plant_OnDestroy_Postfix(SlowUpdate __instance)
        {
            // The destroy hook is on SlowUpdate's OnDestroy, so every SlowUpdate destroy passes
            // through here and is filtered down to plants.
            if (__instance is Plant plant)
                SpellCaster.TrackedPlants.Remove(plant);
        }

        [HarmonyPatch(typeof(Pickable), "Awake")]
        [HarmonyPostfix]
        static void Pickable_Awake_Postfix(Pickable __instance)
        {
            // Pickables are added to SpellCaster's tracked set as they wake.
            SpellCaster.TrackedPickables.Add(__instance);
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        static void ItemDrop_Awake_Postfix(ItemDrop __instance)
        {
            // Item drops join the tracked set on wake and are removed again by the OnDestroy
            // postfix below.
            SpellCaster.TrackedItemDrops.Add(__instance);
        }

        [HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
        [HarmonyPostfix]
        static void ItemDrop_OnDestroy_Postfix(ItemDrop __instance)
        {
            SpellCaster.TrackedItemDrops.Remove(__instance);
        }

        /// <summary>
        /// Ends the local player's Shroud when they damage trees, logs, destructibles, rocks or
        /// building pieces, in the same way HandleSpellProcsAndBreaks ends it for hits on
        /// characters.
        /// </summary>
        private static void BreakShroudIfPlayerAttacker(HitData hit)
        {
            // Hits with zero or negative total damage are ignored, as in the character pipeline.
            if (!ModConfig.Enabled.Value || hit == null || hit.GetTotalDamage() <= 0f)
                return;
            if (hit.GetAttacker() is Player attacker && attacker == Player.m_localPlayer)
            {
                var se = attacker.GetSEMan();
                if (se.HaveStatusEffect(HomageStatusEffects.ShroudHash))
                {
                    se.RemoveStatusEffect(HomageStatusEffects.ShroudHash);
                    SpellVfxManager.PlayShroudBreak(attacker);
                }
            }
        }

        /// <summary>
        /// Each object type's Damage method gets the same postfix, which reads only the hit data.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        [HarmonyPostfix]
        static void TreeBase_Damage_Postfix(HitData hit) => BreakShroudIfPlayerAttacker(hit);

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        [HarmonyPostfix]
        static void TreeLog_Damage_Postfix(HitData hit) => BreakShroudIfPlayerAttacker(hit);

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        [HarmonyPostfix]
        static void Destructible_Damage_Postfix(HitData hit) => BreakShroudIfPlayerAttacker(hit);

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        [HarmonyPostfix]
        static void MineRock_Damage_Postfix(HitData hit) => BreakShroudIfPlayerAttacker(hit);

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        [HarmonyPostfix]
        static void MineRock5_Damage_Postfix(HitData hit) => BreakShroudIfPlayerAttacker(hit);

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        [HarmonyPostfix]
        static void WearNTear_Damage_Postfix(HitData hit) => BreakShroudIfPlayerAttacker(hit);

    }
}
