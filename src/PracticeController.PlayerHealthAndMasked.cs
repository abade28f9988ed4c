using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        private static string DescribeColliderSummary(GameObject root)
        {
            if (root == null) return "root=null";
            try
            {
                // Inactive colliders are included, so disabled child objects also appear in the
                // summary.
                Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
                if (colliders == null || colliders.Length == 0) return "none";
                StringBuilder sb = new StringBuilder();
                // At most 8 colliders are listed, e.g. 11 colliders give 8 entries and then "+3
                // more".
                int limit = Mathf.Min(colliders.Length, 8);
                for (int i = 0; i < limit; i++)
                {
                    Collider c = colliders[i];
                    if (i > 0) sb.Append(" | ");
                    sb.Append(string.Format("{0}:enabled={1},trigger={2},layer={3},type={4}", c.gameObject.name, c.enabled, c.isTrigger, c.gameObject.layer, c.GetType().Name));
                }
                if (colliders.Length > limit) sb.Append(string.Format(" | +{0} more", colliders.Length - limit));
                return sb.ToString();
            }
            catch (Exception exception) { return "collider-error:" + exception.Message; }
        }

        private static string FullHealLocalPlayerCommand()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null)
            {
                return "Could not find local player.";
            }

            FullHealPlayer(player, false);
            return "Player fully healed. Critical Injury effects, the red screen effect, and stamina state were reset.";
        }

        private static string SetLocalPlayerHealthCommand(string argument)
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return "Local player not found.";
            int health = 10;
            string normalized = Normalize(argument);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                int parsed;
                // Blank or non-numeric input keeps the default of 10; numbers are clamped, e.g.
                // "250" becomes 100 and "0" becomes 1.
                if (int.TryParse(normalized, out parsed)) health = Mathf.Clamp(parsed, 1, 100);
            }
            player.health = health;
            player.isPlayerDead = false;
            SetBoolFieldIfExists(player, "isPlayerDead", false);
            // Below 10 the critical flags are left as they are, so a low-health critical state can
            // still be set up for testing.
            if (health >= 10)
            {
                SetBoolFieldIfExists(player, "criticallyInjured", false);
                SetBoolFieldIfExists(player, "bleedingHeavily", false);
            }
            UpdateHealthUiSafely(health);
            Plugin.Log.LogInfo(string.Format("[InvDiag][Critical] sethp command set local player health={0} criticallyInjured={1}", health, GetBoolFieldOrPropertyValue(player, "criticallyInjured")));
            return string.Format("Local player health set to {0}. For critical test: sethp 10, then take a small lethal hit with crit ON.", health);
        }

        private static string DamageLocalPlayerCommand(string argument)
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return "Local player not found.";
            int damage = 10;
            string normalized = Normalize(argument);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                int parsed;
                // Damage is limited to 1..99; non-numeric input falls back to 10.
                if (int.TryParse(normalized, out parsed)) damage = Mathf.Clamp(parsed, 1, 99);
            }
            player.isPlayerDead = false;
            SetBoolFieldIfExists(player, "isPlayerDead", false);
            // The result never drops below 1, so this command cannot kill, e.g. health 15 with
            // damage 99 leaves 1.
            int resultingHealth = Mathf.Clamp(player.health - damage, 1, 100);
            player.health = resultingHealth;
            // Critical visuals are cleared only once health is at or above the clear threshold;
            // lower values keep them.
            if (resultingHealth >= CriticalVisualClearHealthThreshold)
            {
                ClearHealthyCriticalVisualFlags(player, "damage command safe update", false);
            }
            UpdateHealthUiSafely(resultingHealth);
            Plugin.Log.LogInfo(string.Format("[InvDiag] dmg command subtracted damage={0}; health={1}", damage, resultingHealth));
            return string.Format("Local player health reduced by {0}; current health={1}. This command is a safe direct HP edit, not vanilla DamagePlayer.", damage, resultingHealth);
        }

        private static string ToggleLocalPlayerInvincibleCommand()
        {
            LocalPlayerInvincible = !LocalPlayerInvincible;
            practiceStatsLastRenderedText = "";
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (LocalPlayerInvincible && player != null)
            {
                EnterInvincibleModeOneShotCleanup(player);
                localPlayerPostHealCleanupUntilTime = 0f;
                nextInvincibleDetailedDiagTime = 0f;
                // Seeding the last seen state means a player who is already dead when the mode
                // turns on does not raise the dead-while-invincible alert.
                lastInvincibleObservedDeadState = player.isPlayerDead;
            }
            return LocalPlayerInvincible ? "Invincible mode enabled. Type inv (or god) again to disable." : "Invincible mode disabled. Auto-rescue may still save lethal damage unless you run rescue off.";
        }

        private static void EnterInvincibleModeOneShotCleanup(PlayerControllerB player)
        {
            if (player == null) return;
            try
            {
                player.health = 100;
                player.isPlayerDead = false;
                SetBoolFieldIfExists(player, "isPlayerDead", false);
                SetBoolFieldIfExists(player, "criticallyInjured", false);
                SetBoolFieldIfExists(player, "bleedingHeavily", false);
                SetBoolFieldIfExists(player, "isExhausted", false);
                SetBoolFieldIfExists(player, "isMovementHindered", false);
                SetIntFieldIfExists(player, "movementHindered", 0);
                SetFloatFieldIfExists(player, "criticallyInjuredTime", 0f);
                SetFloatFieldIfExists(player, "bleedingHeavilyTime", 0f);
                // This has its own try so a failed call does not skip the stamina and HUD resets
                // that follow.
                try
                {
                    // The lookup asks for the single-bool overload; if none exists the method is
                    // null and the call is skipped.
                    MethodInfo method = AccessTools.Method(typeof(PlayerControllerB), "MakeCriticallyInjured", new Type[] { typeof(bool) });
                    method?.Invoke(player, new object[] { false });
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("[InvDiag][Critical] One-shot MakeCriticallyInjured(false) failed: " + exception.GetType().Name + ": " + exception.Message);
                }
                ForcePlayerStaminaFull(player);
                ClearInvincibleHudVisualsPassive(player, "inv toggle one-shot");
                UpdateHealthUiSafely(100, false);
                Plugin.Log.LogInfo("[InvDiag] Invincible one-shot cleanup completed without synthetic critical-health transition.");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[InvDiag] Invincible one-shot cleanup failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static void ForcePlayerStaminaFull(PlayerControllerB player)
        {
            if (player == null) return;
            SetFloatFieldIfExists(player, "sprintMeter", 1f);
            SetFloatFieldIfExists(player, "staminaMeter", 1f);
            SetBoolFieldIfExists(player, "isExhausted", false);
        }

        internal static void MaintainLocalPlayerInvincibleAfterPlayerUpdate(PlayerControllerB player)
        {
            // Maintenance runs only in an active practice session with invincibility on.
            if (!PracticeActive || !LocalPlayerInvincible || player == null) return;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // When no local player is known, any player passes this check; otherwise only the
            // local player is maintained.
            if (local != null && player != local) return;
            MaintainLocalPlayerInvincibleFastIfEnabled();
        }

        private static bool TryRescueInvinciblePlayerFromAbyss(PlayerControllerB player)
        {
            // The warp line comes from the arena platform, so nothing is rescued until the arena
            // exists.
            if (!PracticeActive || !ArenaCreated || player == null) return false;
            // The warp line sits 6 units under the platform top, e.g. a top at y=10 warps anything
            // below y=4.
            float killY = GetPlatformTopY() - 6.0f;
            Vector3 before = player.transform.position;
            if (before.y >= killY) return false;
            // The 0.75 s cooldown matters because this runs on every player update and on every
            // blocked kill while invincible; without it a player still below the line would be
            // warped every frame.
            if (Time.realtimeSinceStartup < nextInvAbyssRescueAllowedTime) return false;
            // The cooldown starts before the teleport is tried, so a failed attempt also waits
            // 0.75 s before the next one.
            nextInvAbyssRescueAllowedTime = Time.realtimeSinceStartup + 0.75f;

            Vector3 safe = GetPracticePlayerRespawnPosition();
            try
            {
                // Try the game's own TeleportPlayer first (works for all player controllers).
                MethodInfo teleportMethod = AccessTools.Method(typeof(PlayerControllerB), "TeleportPlayer");
                if (teleportMethod != null)
                {
                    // The argument array must match TeleportPlayer's parameter list exactly; a
                    // mismatch throws, which the catch below logs before returning false.
                    teleportMethod.Invoke(player, new object[] { safe, false, 0f, false, true });
                }

                // Fallback: if game teleport didn't move us, set position directly.
                if (Vector3.Distance(player.transform.position, safe) > 5.0f)
                {
                    player.transform.position = safe;
                }

                Rigidbody body = player.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }

                // The fall accumulated before the warp is cleared so it isn't applied at the
                // respawn point.
                SetFloatFieldIfExists(player, "fallValue", 0f);
                SetFloatFieldIfExists(player, "fallValueUncapped", 0f);
                SetBoolFieldIfExists(player, "takingFallDamage", false);
                SetBoolFieldIfExists(player, "isFallingFromJump", false);
                SetBoolFieldIfExists(player, "isJumping", false);

                if (LocalPlayerInvincible)
                {
                    player.health = 100;
                    player.isPlayerDead = false;
                }

                Plugin.Log.LogInfo(string.Format(
                    "[AbyssDiag][WARP] before={0} thresholdY={1:F2} safe={2} after={3} health={4} god={5}",
                    FormatVector3(before),
                    killY,
                    FormatVector3(safe),
                    FormatVector3(player.transform.position),
                    player.health,
                    LocalPlayerInvincible));
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(string.Format("[AbyssDiag][ERROR] before={0} thresholdY={1:F2} {2}: {3}", FormatVector3(before), killY, exception.GetType().Name, exception.Message));
                return false;
            }
        }

        private static void MaintainLocalPlayerInvincibleFastIfEnabled()
        {
            if (!LocalPlayerInvincible) return;
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return;

            TryRescueInvinciblePlayerFromAbyss(player);

            try
            {
                bool deadNow = player.isPlayerDead;
                // Only the change from alive to dead is logged, not every frame the flag stays
                // set.
                if (deadNow && !lastInvincibleObservedDeadState)
                {
                    Plugin.Log.LogError("[InvDiag][ALERT] Player became dead while invincible BEFORE maintenance. health=" + player.health + " hasBegunSpectating=" + GetFieldOrPropertyValue(player, "hasBegunSpectating") + " deadBody=" + DescribeObject(GetFieldOrPropertyValue(player, "deadBody")));
                }
                lastInvincibleObservedDeadState = deadNow;
                // Revival is tried before health and flags are forced back, so a dead player is
                // brought back rather than only relabelled as alive.
                if (deadNow) TryReviveDeadPlayersIfAvailable();

                player.health = 100;
                player.isPlayerDead = false;
                SetBoolFieldIfExists(player, "isPlayerDead", false);
                SetBoolFieldIfExists(player, "criticallyInjured", false);
                SetBoolFieldIfExists(player, "bleedingHeavily", false);
                SetBoolFieldIfExists(player, "isExhausted", false);
                SetBoolFieldIfExists(player, "isMovementHindered", false);
                SetIntFieldIfExists(player, "movementHindered", 0);
                SetFloatFieldIfExists(player, "criticallyInjuredTime", 0f);
                SetFloatFieldIfExists(player, "bleedingHeavilyTime", 0f);
                ForcePlayerStaminaFull(player);
                ClearInvincibleHudVisualsPassive(player, "fast maintenance");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[InvDiag] Fast invincible maintenance failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static void MaintainLocalPlayerInvincibleIfEnabled()
        {
            if (!LocalPlayerInvincible) return;
            MaintainLocalPlayerInvincibleFastIfEnabled();
        }

        internal static bool ShouldBlockPlayerDamage(PlayerControllerB player)
        {
            if (!PracticeActive || !LocalPlayerInvincible || player == null) return false;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Same rule as the maintenance hook: with no known local player every player is
            // shielded, otherwise only the local one.
            if (local != null && player != local) return false;
            return true;
        }
        internal static bool ShouldBlockPlayerKill(PlayerControllerB player, string source)
        {
            // The masked reset is scheduled before the heal and rescue, and the kill is reported
            // as blocked whether or not the rescue moves the player.
            if (!ShouldBlockPlayerDamage(player)) return false;
            ScheduleMaskedKillReset(player, "invincible block " + source);
            TryRescueInvinciblePlayerFromAbyss(player);
            MaintainLocalPlayerInvincibleFastIfEnabled();
            return true;
        }
        internal static void ForceHealAfterBlockedDamage(PlayerControllerB player)
        {
            if (player != null && LocalPlayerInvincible)
            {
                MaintainLocalPlayerInvincibleFastIfEnabled();
            }
        }

        private static void ClearInvincibleHudVisualsPassive(PlayerControllerB player, string context)
        {
            try
            {
                if (player != null)
                {
                    SetBoolFieldIfExists(player, "criticallyInjured", false);
                    SetBoolFieldIfExists(player, "bleedingHeavily", false);
                    SetBoolFieldIfExists(player, "isMovementHindered", false);
                    SetIntFieldIfExists(player, "movementHindered", 0);
                }

                // Player flags are cleared even when no HUD exists; only the HUD fields depend on
                // it.
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return;
                // Each HUD field is set only if present, so a missing field leaves the rest of the
                // clear running.
                SetBoolFieldIfExists(hud, "playerIsCriticallyInjured", false);
                SetFloatFieldIfExists(hud, "bloodAlpha", 0f);
                SetFloatFieldIfExists(hud, "hurtCameraTimer", 0f);
                SetFloatFieldIfExists(hud, "redVignetteAmount", 0f);
                SetFloatFieldIfExists(hud, "criticallyInjuredEffect", 0f);
                CanvasGroup redGroup = GetFieldOrPropertyValue(hud, "selfRedCanvasGroup") as CanvasGroup;
                if (redGroup != null) redGroup.alpha = 0f;
                AudioSource criticalAudio = GetFieldOrPropertyValue(hud, "CriticalInjuryAudioSustain") as AudioSource;
                // The sustain audio is stopped only while it is playing.
                if (criticalAudio != null && criticalAudio.isPlaying) criticalAudio.Stop();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[InvDiag][Critical] Passive HUD clear failed. context=" + context + " error=" + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static IEnumerable<EnemyAI> GetMaskedKillCandidates(PlayerControllerB player)
        {
            // The scan includes inactive enemies; dead or non-masked ones are skipped.
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>(true))
            {
                if (enemy == null || !IsMaskedLike(enemy) || IsEnemyDead(enemy)) continue;
                // With no player the distance becomes 999, so only the kill-animation flags can
                // select an enemy.
                float distance = player != null ? Vector3.Distance(enemy.transform.position, player.transform.position) : 999f;
                object target = GetFieldOrPropertyValue(enemy, "targetPlayer");
                bool pointsToPlayer = player != null && target == player;
                bool killFlag = GetBoolFieldOrPropertyValue(enemy, "inKillAnimation") || GetBoolFieldOrPropertyValue(enemy, "startingKillAnimationLocalClient") || GetBoolFieldOrPropertyValue(enemy, "inSpecialAnimation");
                // Any one condition is enough: within 6 units, targeting this player, or in a kill
                // or special animation.
                if (distance <= 6.0f || pointsToPlayer || killFlag) yield return enemy;
            }
        }

        private static int ScheduleMaskedKillReset(PlayerControllerB player, string reason)
        {
            if (!PracticeActive || player == null) return 0;
            int scheduled = 0;
            // The candidates are collected into an array before the loop writes to the reset maps.
            foreach (EnemyAI enemy in GetMaskedKillCandidates(player).ToArray())
            {
                int id = enemy.GetInstanceID();
                LogMaskedDeepDiagnostic(enemy, reason + " RESET-PENDING BEFORE", true);
                // OnMaskedLifecyclePostfix only acts on ids in this set, so an enemy not added
                // here is ignored at FinishKillAnimation and waits for the 2 s fallback instead.
                MaskedPendingPostFinishResetIds.Add(id);
                MaskedResetReasons[id] = reason;
                MaskedCollisionSuppressUntil[id] = Time.realtimeSinceStartup + 0.6f; // collision safety after finish
                MaskedResetDueTimes[id] = Time.realtimeSinceStartup + 2.0f; // emergency fallback only if postfix never fires
                scheduled++;
                string message = string.Format("pending id={0} waitingFor=FinishKillAnimation collisionSuppress=0.60s fallback=2.00s reason={1}", id, reason);
                Plugin.Log.LogWarning("[MaskedDiag][RESET] " + message);
            }
            return scheduled;
        }

        private static void ProcessPendingMaskedKillResets()
        {
            if (MaskedResetDueTimes.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // The dictionary is copied first because entries are removed inside the loop, and
            // removing from a Dictionary while enumerating it throws.
            foreach (KeyValuePair<int, float> kv in MaskedResetDueTimes.ToArray())
            {
                if (now < kv.Value) continue;
                int id = kv.Key;
                // Entries are dropped before the enemy lookup, so an id whose enemy is gone or
                // dead is discarded rather than retried on every pass.
                MaskedResetDueTimes.Remove(id);
                // TryGetValue sets reason to null on a miss, so the ternary turns a missing entry
                // into "unknown".
                string reason = MaskedResetReasons.TryGetValue(id, out reason) ? reason : "unknown";
                MaskedResetReasons.Remove(id);
                MaskedPendingPostFinishResetIds.Remove(id);
                // Only the instance id is stored, so the enemy is found again by a full scan that
                // includes inactive objects.
                EnemyAI enemy = UnityEngine.Object.FindObjectsOfType<EnemyAI>(true).FirstOrDefault(e => e != null && e.GetInstanceID() == id);
                if (enemy == null || !IsMaskedLike(enemy) || IsEnemyDead(enemy)) continue;
                string message = string.Format("FinishKillAnimation postfix was not observed; emergency fallback id={0} reason={1}", id, reason);
                Plugin.Log.LogWarning("[MaskedDiag][RESET] " + message);
                FinalizeMaskedPostFinishRearmSafe(enemy, GameNetworkManager.Instance?.localPlayerController, reason + " -> 2s fallback");
            }
        }

        private static void StopCoroutineFieldIfPresent(EnemyAI enemy, string fieldName, List<string> actions)
        {
            try
            {
                object value = GetFieldOrPropertyValue(enemy, fieldName);
                Coroutine coroutine = value as Coroutine;
                if (coroutine != null)
                {
                    // Unity has StopCoroutine overloads for both Coroutine handles and
                    // IEnumerators, so each stored form is stopped with its own overload.
                    enemy.StopCoroutine(coroutine);
                    // The field is nulled after stopping so a later pass does not try to stop the
                    // same coroutine again.
                    SetFieldOrPropertyValue(enemy, fieldName, null);
                    actions.Add("stopped Coroutine " + fieldName);
                }
                else
                {
                    IEnumerator enumerator = value as IEnumerator;
                    if (enumerator != null)
                    {
                        enemy.StopCoroutine(enumerator);
                        SetFieldOrPropertyValue(enemy, fieldName, null);
                        actions.Add("stopped IEnumerator " + fieldName);
                    }
                }
            }
            catch (Exception exception) { actions.Add(fieldName + " stop failed:" + exception.GetType().Name); }
        }

        private static string DescribeMaskedRelevantFields(EnemyAI enemy)
        {
            if (enemy == null) return "enemy=null";
            string[] names = new string[]{"inKillAnimation", "startingKillAnimationLocalClient", "doingKillAnimation", "killingPlayer", "inSpecialAnimation", "killAnimationTimer", "killAnimCoroutine", "killAnimationCoroutine", "killPlayerAnimCoroutine", "killPlayerCoroutine", "playerBeingKilled", "lastPlayerKilled", "playerKilled", "handsOut", "targetPlayer", "movingTowardsTargetPlayer", "lostPlayerInChase"};
            return string.Join(", ", names.Select(n => n + "=" + DescribeObject(GetFieldOrPropertyValue(enemy, n))).ToArray());
        }

        private static int RemovePlayerFromMaskedPlayersKilled(EnemyAI enemy, PlayerControllerB player, List<string> actions)
        {
            if (enemy == null || player == null) return 0;
            try
            {
                IList list = GetFieldOrPropertyValue(enemy, "playersKilled") as IList;
                if (list == null)
                {
                    if (actions != null) actions.Add("playersKilled unavailable");
                    return 0;
                }
                // The client id is cast to int so it can be compared with the converted list
                // items.
                int playerId = (int)player.playerClientId;
                int removed = 0;
                // The list is walked backwards so RemoveAt never shifts an item that has not been
                // checked yet.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    object item = list[i];
                    int id;
                    // Items that cannot be converted to an int are skipped rather than ending the
                    // cleanup.
                    try { id = Convert.ToInt32(item); } catch { continue; }
                    if (id != playerId) continue;
                    list.RemoveAt(i);
                    removed++;
                }
                if (actions != null) actions.Add(string.Format("playersKilled removed={0} playerId={1} remaining={2}", removed, playerId, list.Count));
                return removed;
            }
            catch (Exception exception)
            {
                if (actions != null) actions.Add("playersKilled cleanup failed:" + exception.GetType().Name + ":" + exception.Message);
                return 0;
            }
        }

        private static void FinalizeMaskedPostFinishRearmSafe(EnemyAI enemy, PlayerControllerB player, string reason)
        {
            if (enemy == null || !IsMaskedLike(enemy)) return;
            int id = enemy.GetInstanceID();
            string before = DescribeMaskedRelevantFields(enemy);
            List<string> actions = new List<string>();
            try
            {
                SetBoolFieldIfExists(enemy, "inKillAnimation", false);
                SetBoolFieldIfExists(enemy, "startingKillAnimationLocalClient", false);
                SetBoolFieldIfExists(enemy, "doingKillAnimation", false);
                SetBoolFieldIfExists(enemy, "killingPlayer", false);
                SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
                SetBoolFieldIfExists(enemy, "playerKilled", false);
                SetFloatFieldIfExists(enemy, "killAnimationTimer", 0f);
                SetFieldOrPropertyValue(enemy, "playerBeingKilled", null);
                SetFieldOrPropertyValue(enemy, "lastPlayerKilled", null);
                RemovePlayerFromMaskedPlayersKilled(enemy, player, actions);
                SetBoolFieldIfExists(enemy, "movingTowardsTargetPlayer", false);
                SetBoolFieldIfExists(enemy, "lostPlayerInChase", false);
                if (player != null)
                {
                    SetBoolFieldIfExists(player, "inSpecialInteractAnimation", false);
                    SetBoolFieldIfExists(player, "inAnimationWithEnemy", false);
                    SetBoolFieldIfExists(player, "disableMoveInput", false);
                    SetBoolFieldIfExists(player, "disableLookInput", false);
                }
                // Only flags and references are reset here; running coroutines are left alone.
                actions.Add("non-destructive flag cleanup; coroutine untouched");
            }
            catch (Exception exception) { actions.Add("exception:" + exception.GetType().Name + ":" + exception.Message); }
            string after = DescribeMaskedRelevantFields(enemy);
            float until;
            // With no recorded suppression window, suppressUntil is 0 and the logged time is
            // clamped to zero.
            float suppressUntil = MaskedCollisionSuppressUntil.TryGetValue(id, out until) ? until : 0f;
            string line = string.Format("safe-next-frame-rearm id={0} reason={1} before=[{2}] after=[{3}] suppressRemaining={4:F3}s actions={5}", id, reason, before, after, Math.Max(0f, suppressUntil - Time.realtimeSinceStartup), string.Join(",", actions.ToArray()));
            Plugin.Log.LogWarning("[MaskedDiag][REARM-SAFE] " + line);
        }

        internal static void QueueMaskedNextFrameRearm(EnemyAI enemy, string reason)
        {
            if (enemy == null || !IsMaskedLike(enemy)) return;
            int id = enemy.GetInstanceID();
            MaskedNextFrameRearmReasons[id] = reason;
            float existing;
            float currentUntil = MaskedCollisionSuppressUntil.TryGetValue(id, out existing) ? existing : 0f;
            // Math.Max keeps a later queue from shortening a suppression window that already runs
            // longer than 0.6 s.
            MaskedCollisionSuppressUntil[id] = Math.Max(currentUntil, Time.realtimeSinceStartup + 0.6f);
            PracticeMaskedInvRecoveryAssist assist = enemy.GetComponent<PracticeMaskedInvRecoveryAssist>();
            // An existing assist component is reused so repeated queues on one enemy never stack
            // several of them.
            if (assist == null) assist = enemy.gameObject.AddComponent<PracticeMaskedInvRecoveryAssist>();
            assist.Arm(enemy, reason);
        }

        internal static void CompleteMaskedNextFrameRearm(EnemyAI enemy, string reason)
        {
            if (enemy == null || !IsMaskedLike(enemy)) return;
            MaskedNextFrameRearmReasons.Remove(enemy.GetInstanceID());
            FinalizeMaskedPostFinishRearmSafe(enemy, GameNetworkManager.Instance?.localPlayerController, reason);
        }

        internal static bool ShouldBlockMaskedCollisionDuringInvRecovery(EnemyAI enemy, Collider other)
        {
            if (!PracticeActive || enemy == null || !IsMaskedLike(enemy)) return false;
            int id = enemy.GetInstanceID();
            float until;
            if (!MaskedCollisionSuppressUntil.TryGetValue(id, out until)) return false;
            // Expired windows are removed only here, when a collision check finds them past due.
            if (Time.realtimeSinceStartup >= until)
            {
                MaskedCollisionSuppressUntil.Remove(id);
                return false;
            }
            PlayerControllerB player = null;
            // The player component is looked up on the collider and then its parents, since the
            // hit collider can sit on a child object.
            try { player = other == null ? null : other.GetComponent<PlayerControllerB>() ?? other.GetComponentInParent<PlayerControllerB>(); } catch { }
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Only contact from a different, known player passes through; a collider with no
            // PlayerControllerB, or any contact while the local player is unknown, is still
            // blocked during the window.
            if (local != null && player != null && player != local) return false;
            string reason = string.Format("blocked re-contact id={0} remaining={1:F3}s inKill={2} starting={3} special={4}", id, until - Time.realtimeSinceStartup, GetFieldOrPropertyValue(enemy, "inKillAnimation"), GetFieldOrPropertyValue(enemy, "startingKillAnimationLocalClient"), GetFieldOrPropertyValue(enemy, "inSpecialAnimation"));
            return true;
        }
        internal static void OnMaskedLifecyclePostfix(EnemyAI enemy, string methodName)
        {
            if (!PracticeActive || enemy == null || !IsMaskedLike(enemy)) return;
            int id = enemy.GetInstanceID();
            if (!string.Equals(methodName, "FinishKillAnimation", StringComparison.Ordinal)) return;
            // Safe next-frame path: only schedule cleanup here; never mutate/reset inside lifecycle hook.
            if (!MaskedPendingPostFinishResetIds.Contains(id)) return;
            // Removing the id from all three maps here is what cancels the 2 s fallback in
            // ProcessPendingMaskedKillResets, so each blocked kill is rearmed once, by whichever
            // path comes first.
            string reason;
            reason = MaskedResetReasons.TryGetValue(id, out reason) ? reason : "masked FinishKillAnimation";
            MaskedPendingPostFinishResetIds.Remove(id);
            MaskedResetReasons.Remove(id);
            MaskedResetDueTimes.Remove(id);
            QueueMaskedNextFrameRearm(enemy, reason + " -> FinishKillAnimation postfix -> next frame");
        }
    }
}
