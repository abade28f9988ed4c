/*
 * Restores a player in practice mode after an enemy grab or death, and clears leftover kill,
 * injury and HUD state from enemies, the player and the HUD. Most game members are reached by name
 * through reflection helpers, and steps whose exceptions are caught do not stop the others.
 * RescuePlayer is the entry point: it releases Old Bird torch and Bush Wolf tongue holds, heals,
 * revives if needed, clears Maneater and Bracken residue, teleports to the practice respawn point
 * and heals again. Bush Wolf cleanup is two-phase: ScheduleBushWolfPostRescueResets writes due
 * times into two dictionaries keyed by instance id, and ProcessPendingBushWolfPostRescueResets
 * must be called repeatedly to act on them. The healing and HUD paths share
 * ClearPlayerCriticalInjuryState, CleanupHudAfterFullHeal and ResetHudCriticalInjuryVisualsExact,
 * while the by-name sweepers use IsCriticalVisualName to pick which members to zero or hide.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Ends a Masked enemy's kill on the player. It cancels any special or kill animation
        /// through the enemy's own methods, stops known kill coroutines, clears kill flags and the
        /// target, frees the player's input locks, resets the kill animator parameters and drops
        /// the nav path. Exceptions inside the main block are recorded in the action list instead
        /// of thrown, so the AFTER diagnostic and the summary warning are always logged.
        /// </summary>
        private static void FinalizeMaskedKillReset(EnemyAI enemy, PlayerControllerB player, string reason)
        {
            LogMaskedDeepDiagnostic(enemy, reason + " RESET-FINALIZE BEFORE", true);
            // Collects one entry per step so the summary shows which cancellations ran and which
            // coroutine fields were handled.
            var actions = new List<string>();

            try
            {
                // The three cancel results are only recorded for the log. The field and flag
                // cleanup below runs whatever they return.
                bool cancelSpecial = TryInvokePracticeMethod(enemy, "CancelSpecialAnimationWithPlayer", player, reason + " masked reset");
                bool cancelKill = TryInvokeEnemyMethodFlexible(enemy, "CancelKillAnimation", true, "MaskedDiag", reason + " CancelKillAnimation");
                bool stopKill = TryInvokeEnemyMethodFlexible(enemy, "StopKillAnimation", true, "MaskedDiag", reason + " StopKillAnimation");
                actions.Add($"CancelSpecial={cancelSpecial},CancelKill={cancelKill},StopKill={stopKill}");

                // Each candidate coroutine field name is tried in turn. The helper receives the
                // action list, so its outcome shows up in the summary.
                StopCoroutineFieldIfPresent(enemy, "killAnimationCoroutine", actions);
                StopCoroutineFieldIfPresent(enemy, "killPlayerAnimCoroutine", actions);
                StopCoroutineFieldIfPresent(enemy, "killPlayerCoroutine", actions);

                // The flags are cleared after the coroutines are stopped, so no kill coroutine is
                // left running on them.
                SetBoolFieldIfExists(enemy, "inKillAnimation", false);
                SetBoolFieldIfExists(enemy, "startingKillAnimationLocalClient", false);
                SetBoolFieldIfExists(enemy, "doingKillAnimation", false);
                SetBoolFieldIfExists(enemy, "killingPlayer", false);
                SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
                // Clearing targetPlayer detaches the enemy from the rescued player.
                SetFieldOrPropertyValue(enemy, "targetPlayer", null);

                // The player side is optional. With a null player, only the enemy is reset.
                if (player != null)
                {
                    SetBoolFieldIfExists(player, "inSpecialInteractAnimation", false);
                    SetBoolFieldIfExists(player, "inAnimationWithEnemy", false);
                    SetBoolFieldIfExists(player, "disableMoveInput", false);
                    SetBoolFieldIfExists(player, "disableLookInput", false);
                }

                foreach (var animator in enemy.GetComponentsInChildren<Animator>(true))
                {
                    if (animator == null)
                    {
                        continue;
                    }

                    // Each animator gets its own try, so one failing animator does not skip the
                    // rest.
                    try
                    {
                        // The trigger is reset only when a KillPlayer trigger parameter exists,
                        // because Unity warns when an animator is given a parameter it does not
                        // have.
                        if (animator.parameters.Any(p => p.name == "KillPlayer" && p.type == AnimatorControllerParameterType.Trigger))
                            animator.ResetTrigger("KillPlayer");
                        TrySetAnimatorBoolIfExistsSilent(animator, "killing", false);
                    }
                    catch
                    {
                    }
                }

                var agent = enemy.GetComponent<NavMeshAgent>();
                // ResetPath is valid only on an enabled agent that is placed on a NavMesh.
                // Otherwise Unity reports an error, so those agents are left alone.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                    agent.ResetPath();
            }
            catch (Exception ex)
            {
                actions.Add("finalize exception:" + ex.GetType().Name + ":" + ex.Message);
            }

            // The summary is built outside the try, so it is logged even when a step above threw.
            string summary = $"finalized id={enemy.GetInstanceID()} reason={reason} actions={string.Join(",", actions)}";
            Plugin.Log.LogWarning("[MaskedDiag][RESET] " + summary);

            LogMaskedDeepDiagnostic(enemy, reason + " RESET-FINALIZE AFTER", true);
        }
        /// <summary>
        /// Returns the first living Old-Bird-like enemy that is torching this player, or null. An
        /// enemy matches if its special-animation target is this player object, or if it is in its
        /// torch animation within 12 units. For example, a torching bird at 10 units matches, while
        /// one at 15 units matches only if it targets the player directly.
        /// </summary>
        private static EnemyAI FindOldBirdTorchingPlayer(PlayerControllerB player)
        {
            if (player == null)
                return null;

            // ToArray takes a snapshot, so the enemy collection is not enumerated while it may
            // change.
            foreach (var enemy in GetAllPracticeEnemiesForDiagnostics().ToArray())
            {
                if (enemy == null || IsEnemyDead(enemy) || !IsOldBirdLike(enemy))
                    continue;

                bool inTorchAnimation = GetBoolFieldOrPropertyValue(enemy, "inTorchPlayerAnimation");
                object special = GetFieldOrPropertyValue(enemy, "inSpecialAnimationWithPlayer");
                // This is a reference comparison against the player object, not an equality check
                // by value.
                bool targetedByTorch = special == (object)player;
                bool closeEnough = Vector3.Distance(enemy.transform.position, player.transform.position) <= 12f;
                if (targetedByTorch || (inTorchAnimation && closeEnough))
                    return enemy;
            }

            return null;
        }
        /// <summary>
        /// Uses the same match rule as FindOldBirdTorchingPlayer, but acts on every matching bird
        /// instead of returning the first. It prefers the enemy's own CancelTorchPlayerAnimation.
        /// Only when that call reports failure does it stop the torch coroutine, clear the torch,
        /// special, walking and grab flags and re-enable a disabled nav agent by hand. It returns
        /// the number of matched birds, counted whether or not the cancel succeeded. Outside
        /// practice mode, or with a null player, it returns 0.
        /// </summary>
        private static int ResetOldBirdTorchStateAfterPracticeRescue(PlayerControllerB player, string context)
        {
            if (!PracticeActive || player == null)
                return 0;

            int reset = 0;
            foreach (var enemy in GetAllPracticeEnemiesForDiagnostics().ToArray())
            {
                if (enemy == null || IsEnemyDead(enemy) || !IsOldBirdLike(enemy))
                    continue;

                bool inTorchAnimation = GetBoolFieldOrPropertyValue(enemy, "inTorchPlayerAnimation");
                object special = GetFieldOrPropertyValue(enemy, "inSpecialAnimationWithPlayer");
                bool targetedByTorch = special == (object)player;
                bool closeEnough = Vector3.Distance(enemy.transform.position, player.transform.position) <= 12f;
                if (!targetedByTorch && !(inTorchAnimation && closeEnough))
                    continue;

                bool cancelled = TryInvokeEnemyMethodFlexible(enemy, "CancelTorchPlayerAnimation", true, "OldBirdFix", context);
                // The fallback repeats by hand what the cancel method is expected to undo, so the
                // bird can walk and act again.
                if (!cancelled)
                {
                    StopCoroutineFieldIfExists(enemy, "torchPlayerCoroutine", context + " fallback");
                    SetBoolFieldIfExists(enemy, "inTorchPlayerAnimation", false);
                    SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
                    SetBoolFieldIfExists(enemy, "disableWalking", false);
                    SetBoolFieldIfExists(enemy, "attemptingGrab", false);
                    SetFieldOrPropertyValue(enemy, "inSpecialAnimationWithPlayer", null);
                    NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                    // A nav agent left disabled by the torch sequence is re-enabled. A failure
                    // here is ignored, so the flag resets above still stand.
                    if (agent != null && !agent.enabled)
                    {
                        try
                        {
                            agent.enabled = true;
                        }
                        catch
                        {
                        }
                    }
                }

                // Counts every matched bird, including those handled by the fallback.
                reset++;
            }

            return reset;
        }
        /// <summary>
        /// Finds living Bush-Wolf-like enemies whose tongue holds this player. For each, it calls
        /// CancelReelingPlayerIn with the player right away, then queues a follow-up check 0.08
        /// seconds later in the two post-rescue dictionaries. RescuePlayer calls it before the heal
        /// and the teleport, and ProcessPendingBushWolfPostRescueResets carries out the queued
        /// checks.
        /// </summary>
        private static void ScheduleBushWolfPostRescueResets(PlayerControllerB player, string context)
        {
            if (!PracticeActive || player == null)
                return;

            // The due times use realtimeSinceStartup, so they are compared against the same clock
            // in ProcessPendingBushWolfPostRescueResets.
            float now = Time.realtimeSinceStartup;
            foreach (var enemy in GetAllPracticeEnemiesForDiagnostics().ToArray())
            {
                if (enemy == null || IsEnemyDead(enemy) || !IsBushWolfLike(enemy))
                    continue;

                object targetPlayer = GetFieldOrPropertyValue(enemy, "targetPlayer");
                object tongueTarget = GetFieldOrPropertyValue(enemy, "tongueTarget");
                object draggingPlayer = GetFieldOrPropertyValue(enemy, "draggingPlayer");
                bool inKill = GetBoolFieldOrPropertyValue(enemy, "inKillAnimation");
                bool dragging = GetBoolFieldOrPropertyValue(enemy, "dragging");
                bool started = GetBoolFieldOrPropertyValue(enemy, "startedShootingTongue");
                object killCoroutine = GetFieldOrPropertyValue(enemy, "killPlayerCoroutine");
                // The tongue counts as aimed at the player when its target is the player's
                // transform or any child of it. tg != null uses Unity's check, so a destroyed
                // transform does not match.
                bool tongueTargetsPlayer = tongueTarget is Transform tg && tg != null && (tg == player.transform || tg.IsChildOf(player.transform));
                // Ownership needs one of three things: the wolf is dragging this player, the
                // tongue targets the player, or targetPlayer is the player while the wolf is
                // killing, dragging, shooting its tongue or holds a kill coroutine. A wolf that
                // merely targets the player while idle is skipped.
                bool tongueOwned = draggingPlayer == (object)player || tongueTargetsPlayer || (targetPlayer == (object)player && (inKill || dragging || started || killCoroutine != null));
                if (!tongueOwned)
                    continue;

                int id = enemy.GetInstanceID();
                TryInvokeEnemyMethodWithPlayerArguments(enemy, "CancelReelingPlayerIn", player, "Fox", "pre-teleport rescue");
                // Scheduling again overwrites any earlier entry and restarts the attempt count at
                // 0.
                BushWolfPostRescueResetAttempts[id] = 0;
                BushWolfPostRescueResetDueTimes[id] = now + 0.08f;
            }
        }
        /// <summary>
        /// Runs the queued Bush Wolf checks whose due time has passed. Each pass cancels reeling
        /// and killing, then checks whether the wolf has let go. If it has, behaviour state 2 is
        /// switched to 0 and the entry is dropped. If not, the first attempt reschedules 0.06
        /// seconds later, and the second attempt cancels once more and drops the entry either way,
        /// warning if it still holds on. Example: scheduled at t, the checks run on the first calls
        /// at or after t+0.08 and, if needed, after another 0.06 seconds.
        /// </summary>
        private static void ProcessPendingBushWolfPostRescueResets()
        {
            if (!PracticeActive || BushWolfPostRescueResetDueTimes.Count == 0)
                return;

            float now = Time.realtimeSinceStartup;
            // The keys are copied to an array because entries are removed and rescheduled inside
            // the loop.
            int[] ids = BushWolfPostRescueResetDueTimes.Keys.ToArray();
            for (int i = 0; i < ids.Length; i++)
            {
                int id = ids[i];
                // Skips entries that are already removed or not yet due.
                if (!BushWolfPostRescueResetDueTimes.TryGetValue(id, out float due) || now < due)
                    continue;

                // Finds the wolf again by instance id with a linear search. An enemy that has
                // gone, died or is no longer wolf-like has its entry dropped.
                EnemyAI enemy = GetAllPracticeEnemiesForDiagnostics().FirstOrDefault(e => e != null && e.GetInstanceID() == id);
                if (enemy == null || IsEnemyDead(enemy) || !IsBushWolfLike(enemy))
                {
                    BushWolfPostRescueResetDueTimes.Remove(id);
                    BushWolfPostRescueResetAttempts.Remove(id);
                    continue;
                }

                // A stored count of 0, written by the scheduler, becomes attempt 1. A missing
                // count also starts at 1.
                int attempt = BushWolfPostRescueResetAttempts.TryGetValue(id, out int old) ? old + 1 : 1;
                BushWolfPostRescueResetAttempts[id] = attempt;
                TryInvokeEnemyMethodFlexible(enemy, "CancelReelingPlayerIn", true, "Fox", $"post-rescue attempt={attempt} cancel reel");
                TryInvokeEnemyMethodFlexible(enemy, "CancelKillAnimation", true, "Fox", $"post-rescue attempt={attempt} cancel kill");

                bool dragging = GetBoolFieldOrPropertyValue(enemy, "dragging");
                bool inKill = GetBoolFieldOrPropertyValue(enemy, "inKillAnimation");
                object tongue = GetFieldOrPropertyValue(enemy, "tongueTarget");
                object draggingPlayer = GetFieldOrPropertyValue(enemy, "draggingPlayer");
                int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
                // The wolf counts as released only when all four signs of a hold are absent:
                // dragging, the kill animation, a tongue target and a dragged player.
                bool clean = !dragging && !inKill && tongue == null && draggingPlayer == null;
                if (clean)
                {
                    // Only behaviour state 2 is switched to 0. A released wolf in any other state
                    // is left as it is.
                    if (state == 2)
                    {
                        SwitchEnemyBehaviourState(enemy, 0, $"Fox post-rescue ownership released attempt={attempt}");
                    }

                    BushWolfPostRescueResetDueTimes.Remove(id);
                    BushWolfPostRescueResetAttempts.Remove(id);
                    continue;
                }

                // Attempt 1 only reschedules. Attempt 2 is the last one for this entry.
                if (attempt < 2)
                {
                    BushWolfPostRescueResetDueTimes[id] = now + 0.06f;
                }
                else
                {
                    TryInvokeEnemyMethodFlexible(enemy, "CancelReelingPlayerIn", true, "Fox", "post-rescue final cancel reel");
                    TryInvokeEnemyMethodFlexible(enemy, "CancelKillAnimation", true, "Fox", "post-rescue final cancel kill");

                    bool finalDragging = GetBoolFieldOrPropertyValue(enemy, "dragging");
                    bool finalInKill = GetBoolFieldOrPropertyValue(enemy, "inKillAnimation");
                    object finalTongue = GetFieldOrPropertyValue(enemy, "tongueTarget");
                    object finalDraggingPlayer = GetFieldOrPropertyValue(enemy, "draggingPlayer");
                    bool finalClean = !finalDragging && !finalInKill && finalTongue == null && finalDraggingPlayer == null;
                    if (finalClean && GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex") == 2)
                    {
                        SwitchEnemyBehaviourState(enemy, 0, "Fox post-rescue final ownership release");
                    }

                    // The entry is removed on the final attempt whether or not the wolf let go, so
                    // it is never retried after this.
                    BushWolfPostRescueResetDueTimes.Remove(id);
                    BushWolfPostRescueResetAttempts.Remove(id);
                    if (!finalClean) Plugin.Log.LogWarning($"[Fox] Rescue cleanup did not fully release ownership for enemy id={id}.");
                }
            }
        }
        /// <summary>
        /// Releases a Bush Wolf without any checks: it cancels reeling and killing and always
        /// switches to behaviour state 0, whatever state the wolf is in.
        /// </summary>
        private static void FinalizeBushWolfPostRescueReset(EnemyAI enemy, string context)
        {
            if (enemy == null)
                return;

            TryInvokeEnemyMethodFlexible(enemy, "CancelReelingPlayerIn", true, "Fox", context + " cancel reel");
            TryInvokeEnemyMethodFlexible(enemy, "CancelKillAnimation", true, "Fox", context + " cancel kill");
            SwitchEnemyBehaviourState(enemy, 0, context + " state0");
        }
        /// <summary>
        /// Rescue entry point. Enemy holds are released first, then the player is healed, revived
        /// if dead, cleared of Maneater and Bracken residue, teleported to the respawn point and
        /// healed again. If anything throws, the rest is skipped, the failure is logged and one
        /// more full heal is attempted.
        /// </summary>
        internal static void RescuePlayer(PlayerControllerB player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                // This must be read before FullHealPlayer, which sets isPlayerDead to false.
                bool wasDead = player.isPlayerDead;
                // Torch and tongue holds are released before healing and teleporting, so the
                // enemies are not holding the player when it is moved.
                ResetOldBirdTorchStateAfterPracticeRescue(player, "RescuePlayer pre-heal");
                ScheduleBushWolfPostRescueResets(player, "RescuePlayer");
                FullHealPlayer(player, false);
                if (wasDead)
                {
                    TryReviveDeadPlayersIfAvailable();
                }
                LogSpecialKillResidueAtRescue(player, "RescuePlayer pre-cleanup");
                ResetManeaterStateAfterPracticeRescue("RescuePlayer pre-teleport", false);
                ResetBrackenStateAfterPracticeRescue(player, "RescuePlayer pre-teleport");

                Vector3 respawnPosition = GetPracticePlayerRespawnPosition();
                // TeleportPlayer is looked up and invoked by reflection with five arguments. If
                // the method is not found, the ?. skips the call and the distance check below
                // moves the player.
                var teleportMethod = AccessTools.Method(typeof(PlayerControllerB), "TeleportPlayer");
                teleportMethod?.Invoke(player, new object[] { respawnPosition, false, 0f, false, true });

                // If the player is still more than 8 units from the respawn point, the transform
                // is set directly. For example, a player left 20 units away is snapped there,
                // while one 3 units away is left in place.
                if (Vector3.Distance(player.transform.position, respawnPosition) > 8f)
                {
                    player.transform.position = respawnPosition;
                }

                // Heals again after the move and the enemy cleanup, so the rescue ends at full
                // health whatever the steps in between changed.
                FullHealPlayer(player, false);
                localPlayerPostHealCleanupUntilTime = 0f;
                // The Maneater hard refresh runs only when its setting is enabled.
                if (ManeaterHardRefreshEnabled)
                {
                    HardRefreshManeaters("RescuePlayer explicit manfresh fallback", false);
                }
                Plugin.Log.LogInfo($"Player rescued in practice mode. Health restored to 100; critical effects and supported enemy kill residue were cleared. Maneater respawn fallback={ManeaterHardRefreshEnabled}.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("RescuePlayer failed: " + ex.Message);
                FullHealPlayer(player, false);
            }
        }

        /// <summary>
        /// Clears the player's critical-injury state in three layers. First it calls the game's
        /// MakeCriticallyInjured(false) through reflection, then it forces the injury, bleeding and
        /// hindrance fields and timers by name, even if that call failed. Finally it turns off limp
        /// and critical animator bools and resets the HUD.
        /// </summary>
        private static void ClearPlayerCriticalInjuryState(PlayerControllerB player, string context)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                // The overload is looked up by its single bool parameter. If it is not found, the
                // ?. skips the call and only the direct field writes apply.
                MethodInfo makeCritical = AccessTools.Method(typeof(PlayerControllerB), "MakeCriticallyInjured", new[] { typeof(bool) });
                makeCritical?.Invoke(player, new object[] { false });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo($"[InvDiag][Critical] MakeCriticallyInjured(false) reflection skipped/failed. context={context} error={ex.Message}");
            }

            SetBoolFieldIfExists(player, "criticallyInjured", false);
            SetBoolFieldIfExists(player, "bleedingHeavily", false);
            SetBoolFieldIfExists(player, "isMovementHindered", false);
            SetFloatFieldIfExists(player, "criticallyInjuredTime", 0f);
            SetFloatFieldIfExists(player, "bleedingHeavilyTime", 0f);

            try
            {
                foreach (Animator animator in player.GetComponentsInChildren<Animator>(true))
                {
                    if (animator == null)
                    {
                        continue;
                    }

                    foreach (AnimatorControllerParameter param in animator.parameters)
                    {
                        if (param.type != AnimatorControllerParameterType.Bool)
                        {
                            continue;
                        }

                        // Matches bool parameters named exactly "Limp" or "limp", or any bool
                        // whose lower-case name contains "crit", such as "isCritical".
                        if (param.name == "Limp" || param.name == "limp" || param.name.ToLowerInvariant().Contains("crit"))
                        {
                            animator.SetBool(param.name, false);
                        }
                    }
                }
            }
            catch
            {
            }

            CleanupHudAfterFullHeal();
            ResetHudCriticalInjuryVisualsExact("ClearPlayerCriticalInjuryState " + context, false);
        }

        /// <summary>
        /// Sets health to 100 and clears death, injury, ladder, sinking, underwater, exhaustion,
        /// fall-damage and status values, then fills stamina. It teleports to the practice respawn
        /// point only when asked, and RescuePlayer passes false because it teleports on its own. An
        /// exception stops the remaining steps and is logged as a warning.
        /// </summary>
        private static void FullHealPlayer(PlayerControllerB player, bool teleportToRespawn)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                // Health and the death flag are written directly here and again by name below, so
                // both the direct path and the by-name path end up with the same values.
                player.health = 100;
                player.isPlayerDead = false;
                ClearPlayerCriticalInjuryState(player, "FullHealPlayer");

                SetBoolFieldIfExists(player, "isPlayerDead", false);
                SetBoolFieldIfExists(player, "criticallyInjured", false);
                SetBoolFieldIfExists(player, "bleedingHeavily", false);
                SetBoolFieldIfExists(player, "isClimbingLadder", false);
                SetBoolFieldIfExists(player, "isSinking", false);
                SetBoolFieldIfExists(player, "isUnderwater", false);
                SetBoolFieldIfExists(player, "inSpecialInteractAnimation", false);
                SetBoolFieldIfExists(player, "isExhausted", false);
                SetBoolFieldIfExists(player, "takingFallDamage", false);
                SetBoolFieldIfExists(player, "isMovementHindered", false);
                ForcePlayerStaminaFull(player);
                SetFloatFieldIfExists(player, "sinkingValue", 0f);
                SetFloatFieldIfExists(player, "drunkness", 0f);
                SetFloatFieldIfExists(player, "insanityLevel", 0f);
                SetFloatFieldIfExists(player, "bleedingHeavilyTime", 0f);
                SetFloatFieldIfExists(player, "criticallyInjuredTime", 0f);

                if (teleportToRespawn)
                {
                    Vector3 respawnPosition = GetPracticePlayerRespawnPosition();
                    var teleportMethod = AccessTools.Method(typeof(PlayerControllerB), "TeleportPlayer");
                    teleportMethod?.Invoke(player, new object[] { respawnPosition, false, 0f, false, true });
                }

                // The HUD reset runs last, so the health UI is refreshed from the final value of
                // 100.
                CleanupHudAfterFullHeal();
                ResetHudCriticalInjuryVisualsExact("FullHealPlayer", false);
                UpdateHealthUiSafely(player.health, false);
                localPlayerPostHealCleanupUntilTime = 0f;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FullHealPlayer failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Heals the local player, with any errors silently ignored. Health is raised to at least
        /// 100 but never lowered: 80 becomes 100, while 120 stays 120.
        /// </summary>
        private static void CleanupLocalPlayerAfterFullHeal()
        {
            try
            {
                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                if (local == null)
                {
                    return;
                }

                local.health = Math.Max(local.health, 100);
                local.isPlayerDead = false;
                ClearPlayerCriticalInjuryState(local, "CleanupLocalPlayerAfterFullHeal");
                SetBoolFieldIfExists(local, "isPlayerDead", false);
                SetBoolFieldIfExists(local, "criticallyInjured", false);
                SetBoolFieldIfExists(local, "bleedingHeavily", false);
                SetBoolFieldIfExists(local, "isExhausted", false);
                ForcePlayerStaminaFull(local);
                CleanupHudAfterFullHeal();
                ResetHudCriticalInjuryVisualsExact("CleanupLocalPlayerAfterFullHeal", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Zeroes the HUD's blood, hurt, helmet-crack, vignette and critical-effect values and
        /// clears its warning flags by name. Missing HUD or members are skipped. Every heal path
        /// calls it, and so does ResetHudCriticalInjuryVisualsExact.
        /// </summary>
        private static void CleanupHudAfterFullHeal()
        {
            try
            {
                if (HUDManager.Instance == null)
                {
                    return;
                }

                object hud = HUDManager.Instance;
                SetFloatFieldIfExists(hud, "bloodAlpha", 0f);
                SetFloatFieldIfExists(hud, "hurtCameraTimer", 0f);
                SetFloatFieldIfExists(hud, "helmetCrackTimer", 0f);
                SetFloatFieldIfExists(hud, "redVignetteAmount", 0f);
                SetFloatFieldIfExists(hud, "criticallyInjuredEffect", 0f);
                SetBoolFieldIfExists(hud, "isDisplayingWarning", false);
                SetBoolFieldIfExists(hud, "displayingHealthWarning", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the HUD out of its critical-injury look in one go. It clears the critical flag,
        /// resets the damage triggers and fires HealFromCritical, sets the red overlay alpha to 0,
        /// stops the critical sustain audio and resets the visor-crack timer. It then refreshes the
        /// health display. It logs only when forceLog is set, including on failure.
        /// </summary>
        private static void ResetHudCriticalInjuryVisualsExact(string context, bool forceLog)
        {
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return;

                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                // With no local player, the health display is refreshed as if health were 100.
                int health = local != null ? local.health : 100;

                SetBoolFieldIfExists(hud, "playerIsCriticallyInjured", false);

                CanvasGroup cg = GetFieldOrPropertyValue(hud, "selfRedCanvasGroup") as CanvasGroup;
                // A value of -1 in the log means the red canvas group was not found.
                float before = cg != null ? cg.alpha : -1f;
                Animator animator = GetFieldOrPropertyValue(hud, "HUDAnimator") as Animator;
                if (animator != null)
                {
                    // Pending damage triggers are cleared before HealFromCritical is set, so a
                    // queued critical or damage transition does not play after the heal.
                    animator.ResetTrigger("CriticalHit");
                    animator.ResetTrigger("takeDamage");
                    animator.SetTrigger("HealFromCritical");
                }
                if (cg != null) cg.alpha = 0f;

                AudioSource sustain = GetFieldOrPropertyValue(hud, "CriticalInjuryAudioSustain") as AudioSource;
                if (sustain != null && sustain.isPlaying) sustain.Stop();
                SetFloatFieldIfExists(hud, "visorCracksDecreaseTimer", 0f);
                CleanupHudAfterFullHeal();
                UpdateHealthUiSafely(health, false);

                string summary = string.Format(
                    "critical recovery transition requested context={0} actualHealth={1} redAlphaBefore={2:F3} redAlphaAfter={3} healTrigger=set",
                    context, health, before, cg != null ? cg.alpha.ToString("F3") : "n/a");
                if (forceLog) Plugin.Log.LogInfo("[InvDiag][Critical] " + summary);
            }
            catch (Exception ex)
            {
                if (forceLog) Plugin.Log.LogInfo("[InvDiag][Critical] One-shot HUD critical visual reset failed. context=" + context + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Removes critical-injury visuals and flags, but only once health reaches
        /// CriticalVisualClearHealthThreshold, unless forceLog is set. With forceLog false and
        /// health below the threshold, nothing changes. Otherwise it resets the HUD, calls
        /// MakeCriticallyInjured(false) by reflection, forces the injury fields and refreshes the
        /// health display.
        /// </summary>
        private static void ClearHealthyCriticalVisualFlags(PlayerControllerB player, string context, bool forceLog)
        {
            if (player == null)
            {
                return;
            }

            if (player.health < CriticalVisualClearHealthThreshold && !forceLog)
            {
                return;
            }

            ResetHudCriticalInjuryVisualsExact(context, forceLog);

            try
            {
                MethodInfo makeCritical = AccessTools.Method(typeof(PlayerControllerB), "MakeCriticallyInjured", new[] { typeof(bool) });
                makeCritical?.Invoke(player, new object[] { false });
            }
            catch
            {
            }

            SetBoolFieldIfExists(player, "criticallyInjured", false);
            SetBoolFieldIfExists(player, "bleedingHeavily", false);
            SetBoolFieldIfExists(player, "isMovementHindered", false);
            SetFloatFieldIfExists(player, "criticallyInjuredTime", 0f);
            SetFloatFieldIfExists(player, "bleedingHeavilyTime", 0f);
            CleanupHudAfterFullHeal();
            UpdateHealthUiSafely(player.health, false);

            // Logs when forced, when criticallyInjured still reads true after the cleanup, or when
            // health is at 100 or more.
            if (forceLog || GetBoolFieldOrPropertyValue(player, "criticallyInjured") || player.health >= 100)
            {
                Plugin.Log.LogInfo($"[InvDiag][Critical] Health-gated critical visual cleanup ran. context={context} health={player.health} threshold={CriticalVisualClearHealthThreshold}");
            }
        }

        /// <summary>
        /// Walks every instance field and property, public or not, on the target's runtime type and
        /// each base type below object. Members whose names pass IsCriticalVisualName are reset:
        /// float, int and bool fields become 0 or false, and other field types are faded.
        /// Properties are written if writable, then read and faded. Each member has its own try, so
        /// one failure does not stop the sweep.
        /// </summary>
        private static void SafeClearCriticalScalarFieldsByName(object target, string context)
        {
            if (target == null)
            {
                return;
            }

            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Base types are visited one by one because GetFields on a derived type does not
                // return the private fields declared in its base classes.
                for (Type type = target.GetType(); type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (FieldInfo fi in type.GetFields(flags))
                    {
                        if (!IsCriticalVisualName(fi.Name))
                        {
                            continue;
                        }

                        try
                        {
                            if (fi.FieldType == typeof(float)) fi.SetValue(target, 0f);
                            else if (fi.FieldType == typeof(int)) fi.SetValue(target, 0);
                            else if (fi.FieldType == typeof(bool)) fi.SetValue(target, false);
                            else
                            {
                                object value = fi.GetValue(target);
                                SafeFadeCriticalVisualValue(value, fi.Name);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Non-readable properties are skipped, since each property is read after any
                    // write.
                    foreach (PropertyInfo pi in type.GetProperties(flags))
                    {
                        if (!IsCriticalVisualName(pi.Name) || !pi.CanRead)
                        {
                            continue;
                        }

                        try
                        {
                            if (pi.CanWrite)
                            {
                                if (pi.PropertyType == typeof(float)) pi.SetValue(target, 0f, null);
                                else if (pi.PropertyType == typeof(int)) pi.SetValue(target, 0, null);
                                else if (pi.PropertyType == typeof(bool)) pi.SetValue(target, false, null);
                            }

                            object value = pi.GetValue(target, null);
                            SafeFadeCriticalVisualValue(value, pi.Name);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides one value whose member name passes IsCriticalVisualName. A CanvasGroup gets alpha
        /// 0. Any other object with a public, readable and writable Color property named "color"
        /// keeps its colour but gets alpha 0.
        /// </summary>
        private static void SafeFadeCriticalVisualValue(object value, string name)
        {
            if (value == null || !IsCriticalVisualName(name))
            {
                return;
            }

            try
            {
                if (value is CanvasGroup cg)
                {
                    cg.alpha = 0f;
                    return;
                }

                Type type = value.GetType();
                PropertyInfo colorProp = type.GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
                if (colorProp != null && colorProp.PropertyType == typeof(Color) && colorProp.CanRead && colorProp.CanWrite)
                {
                    // Color is a value type, so the copy is changed and then written back through
                    // the property. Changing it in place would not affect the object.
                    Color color = (Color)colorProp.GetValue(value, null);
                    color.a = 0f;
                    colorProp.SetValue(value, color, null);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Runs only for a local player whose health has reached
        /// CriticalVisualClearHealthThreshold. It does the exact HUD reset, then sweeps both the
        /// player and the HUD by member name, then refreshes the health display. All errors are
        /// ignored.
        /// </summary>
        private static void CleanupCriticalVisualEffectsAggressively(string context)
        {
            try
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (player == null || player.health < CriticalVisualClearHealthThreshold)
                {
                    return;
                }

                ResetHudCriticalInjuryVisualsExact(context, false);
                SafeClearCriticalScalarFieldsByName(player, context + " player");
                if (HUDManager.Instance != null)
                {
                    SafeClearCriticalScalarFieldsByName(HUDManager.Instance, context + " hud");
                }

                UpdateHealthUiSafely(player.health, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same hierarchy walk as SafeClearCriticalScalarFieldsByName, but each matching member's
        /// value is first sent to CleanupCriticalValue, which can disable behaviours and deactivate
        /// GameObjects. Only after that are float, int and bool members zeroed. Read-only
        /// properties are cleaned but never written.
        /// </summary>
        private static void CleanupCriticalObjectByName(object target, string context)
        {
            if (target == null) return;

            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo fi in t.GetFields(flags))
                    {
                        if (!IsCriticalVisualName(fi.Name)) continue;

                        object value = null;
                        // If the read fails, value stays null and CleanupCriticalValue returns
                        // without acting, while the scalar reset below is still attempted.
                        try { value = fi.GetValue(target); } catch { }
                        CleanupCriticalValue(fi.Name, value);

                        try
                        {
                            if (fi.FieldType == typeof(float)) fi.SetValue(target, 0f);
                            else if (fi.FieldType == typeof(int)) fi.SetValue(target, 0);
                            else if (fi.FieldType == typeof(bool)) fi.SetValue(target, false);
                        }
                        catch { }
                    }

                    foreach (PropertyInfo pi in t.GetProperties(flags))
                    {
                        if (!IsCriticalVisualName(pi.Name) || !pi.CanRead) continue;

                        object value = null;
                        try { value = pi.GetValue(target, null); } catch { }
                        CleanupCriticalValue(pi.Name, value);

                        if (!pi.CanWrite) continue;
                        try
                        {
                            if (pi.PropertyType == typeof(float)) pi.SetValue(target, 0f, null);
                            else if (pi.PropertyType == typeof(int)) pi.SetValue(target, 0, null);
                            else if (pi.PropertyType == typeof(bool)) pi.SetValue(target, false, null);
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches by substring after Normalize. Any normalized name containing one of the
        /// fragments passes, so "hurtCameraTimer" matches through "hurt". A null name is treated as
        /// empty.
        /// </summary>
        private static bool IsCriticalVisualName(string name)
        {
            string n = Normalize(name ?? "");
            return n.Contains("critical") || n.Contains("critically") || n.Contains("bleed") || n.Contains("blood")
                || n.Contains("hurt") || n.Contains("damage") || n.Contains("red") || n.Contains("vignette")
                || n.Contains("limp");
        }

        /// <summary>
        /// Hides one member value according to its kind. Null is ignored, and any exception is
        /// swallowed.
        /// </summary>
        private static void CleanupCriticalValue(string name, object value)
        {
            try
            {
                if (value == null) return;

                // Behaviours are routed through the name check before being hidden and disabled.
                // A canvas group is a behaviour too, but it is faded below: disabled, it would
                // stop hiding its children.
                if (value is Behaviour behaviour && !(value is CanvasGroup))
                {
                    CleanupCriticalBehaviourByName(behaviour, name);
                }
                else if (value is GameObject go && IsCriticalVisualName(name))
                {
                    // A GameObject is deactivated only if the member name itself passes the name
                    // check.
                    go.SetActive(false);
                }
                else if (value is CanvasGroup cg)
                {
                    cg.alpha = 0f;
                }
                else
                {
                    // Any other value is passed to TryMakeGraphicLikeObjectInvisible.
                    TryMakeGraphicLikeObjectInvisible(value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides and disables a behaviour only if the check matches on the member name, the object
        /// name or the type name, joined into one string. For example, a member called "overlay"
        /// pointing at an object named "BloodOverlay" matches through the object name.
        /// </summary>
        private static void CleanupCriticalBehaviourByName(Behaviour behaviour, string memberName)
        {
            try
            {
                if (behaviour == null) return;
                string text = memberName + " " + behaviour.name + " " + behaviour.GetType().Name;
                if (!IsCriticalVisualName(text)) return;
                TryMakeGraphicLikeObjectInvisible(behaviour);
                // The behaviour is made invisible before it is disabled, so it is hidden as well
                // as stopped.
                behaviour.enabled = false;
            }
            catch
            {
            }
        }
    }
}
