using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        // This is intentionally called through a tiny generic patch. The game
        // resets an adult Maneater from inKillAnimation/startingKillAnimation
        // while the kill/drag coroutine is still running. If the coroutine is
        // left alive, code after its await can call game methods on a destroyed
        // enemy. Killing routines and delaying the actual game reset until after
        // FinishKillAnimation gives the game time to unwind first.
        internal static void OnManeaterLifecyclePostfix(EnemyAI enemy, string methodName)
        {
            if (!PracticeActive || enemy == null || !IsManeaterLike(enemy))
            {
                return;
            }

            int enemyId = enemy.GetInstanceID();
            // Only Maneaters with a pending deferred reset are handled. One whose reset is already
            // running is skipped, so a postfix fired from inside the reset does not start a second
            // one.
            if (!ManeaterDeferredResetIds.Contains(enemyId) || ManeaterResetInProgressIds.Contains(enemyId))
            {
                return;
            }

            // Only FinishKillAnimation completes the reset. Every other patched method name falls
            // through and does nothing.
            if (string.Equals(methodName, "FinishKillAnimation", StringComparison.Ordinal))
            {
                GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                string reason;
                reason = ManeaterDeferredResetReasons.TryGetValue(enemyId, out string storedReason) ? storedReason : "unknown rescue";
                Plugin.Log.LogWarning($"[ManeaterDiag][DEFER] FinishKillAnimation postfix reached with pending rescue reset. id={enemyId} original={reason}");
                FinalizeManeaterKillReset(enemy, localPlayer, reason + " -> FinishKillAnimation postfix", false);
                return;
            }
        }

        /// <summary>
        /// Periodic probe for a deferred reset. It acts only while practice is active and the
        /// Maneater is alive and still pending.
        /// </summary>
        internal static void ManeaterDeferredResetFallbackTick(EnemyAI enemy, PlayerControllerB player, string reason, float elapsed)
        {
            if (!PracticeActive || enemy == null || !IsManeaterLike(enemy) || IsEnemyDead(enemy))
            {
                return;
            }

            int enemyId = enemy.GetInstanceID();
            if (!ManeaterDeferredResetIds.Contains(enemyId))
            {
                return;
            }

            LogManeaterDeepDiagnostic(enemy, $"deferred reset fallback probe elapsed={elapsed:F2}s", verbose: true);

            // If the game never reaches FinishKillAnimation after the drag,
            // complete the reset here.
            if (elapsed >= 2.25f)
            {
                Plugin.Log.LogWarning($"[ManeaterDiag][DEFER] FinishKillAnimation did not clear pending reset in time; applying timed fallback. id={enemyId} elapsed={elapsed:F2}");
                FinalizeManeaterKillReset(enemy, player, reason + " -> timed fallback", false);
            }
        }

        /// <summary>
        /// Performs the full kill-animation reset for one Maneater. Returns true only when it
        /// completed; returns false for a null, dead or non-Maneater enemy, a reset already in
        /// progress, or an exception.
        /// </summary>
        private static bool FinalizeManeaterKillReset(EnemyAI enemy, PlayerControllerB player, string context, bool manual)
        {
            if (enemy == null || !IsManeaterLike(enemy) || IsEnemyDead(enemy))
            {
                return false;
            }

            int enemyId = enemy.GetInstanceID();
            // Add returns false when this id is already being reset, so a FinishKillAnimation
            // postfix and a fallback tick reaching here together run the reset only once. The
            // finally block always removes the id, so later resets are not blocked.
            if (!ManeaterResetInProgressIds.Add(enemyId))
            {
                return false;
            }

            try
            {
                LogManeaterDeepDiagnostic(enemy, context + " FINAL reset BEFORE", verbose: true);

                // The pending entry is cleared before the cancel calls below. Any lifecycle
                // postfix or fallback tick reached while they run then finds no pending reset and
                // returns at its own Contains check.
                ManeaterDeferredResetIds.Remove(enemyId);
                ManeaterDeferredResetReasons.Remove(enemyId);

                // Each cancel is invoked by name if present. The bools are only logged, and a
                // missing method does not stop the rest of the reset.
                bool cancelRpcRan = TryInvokePracticeMethod(enemy, "CancelKillAnimationClientRpc", player, context + " CancelKillAnimationClientRpc");
                bool cancelSpecialRan = TryInvokePracticeMethod(enemy, "CancelSpecialAnimationWithPlayer", player, context + " CancelSpecialAnimationWithPlayer");

                // Each coroutine field is tried by name, because the field that holds the kill
                // routine can differ between enemy kinds.
                StopCoroutineFieldIfExists(enemy, "killPlayerAnimCoroutine", context);
                StopCoroutineFieldIfExists(enemy, "killAnimationCoroutine", context);
                StopCoroutineFieldIfExists(enemy, "killingPlayerCoroutine", context);

                // Clear both the state flags and the stale field objects.
                ClearEnemyAwarenessOfPlayer(enemy, player);
                SetFieldOrPropertyValue(enemy, "targetPlayer", null);
                SetBoolFieldIfExists(enemy, "inKillAnimation", false);
                SetBoolFieldIfExists(enemy, "startingKillAnimationLocalClient", false);
                SetBoolFieldIfExists(enemy, "doingKillAnimation", false);
                SetBoolFieldIfExists(enemy, "killingPlayer", false);
                SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
                SetBoolFieldIfExists(enemy, "movingTowardsTargetPlayer", false);
                SetBoolFieldIfExists(enemy, "targetingPlayer", false);
                SetBoolFieldIfExists(enemy, "lostPlayerInChase", true);
                SetBoolFieldIfExists(enemy, "isCharging", false);
                SetBoolFieldIfExists(enemy, "charging", false);
                SetBoolFieldIfExists(enemy, "isAttacking", false);
                SetBoolFieldIfExists(enemy, "attacking", false);
                SetBoolFieldIfExists(enemy, "isEating", false);
                SetBoolFieldIfExists(enemy, "eating", false);
                SetBoolFieldIfExists(enemy, "leaping", false);
                SetBoolFieldIfExists(enemy, "screaming", false);
                SetBoolFieldIfExists(enemy, "chasingAfterLeap", false);
                SetBoolFieldIfExists(enemy, "beganCooldown", false);
                SetFloatFieldIfExists(enemy, "attackCooldown", 0f);
                // 999 makes elapsed-time checks on the last hit and the last random position read
                // as long past.
                SetFloatFieldIfExists(enemy, "timeSinceHittingPlayer", 999f);
                SetFloatFieldIfExists(enemy, "timeSinceNewRandPos", 999f);

                SetAnimatorBoolIfPresent(enemy, "killing", false, "ManeaterDiag");
                SetAnimatorBoolIfPresent(enemy, "Leaping", false, "ManeaterDiag");
                SetAnimatorBoolIfPresent(enemy, "Screaming", false, "ManeaterDiag");
                SetAnimatorBoolIfPresent(enemy, "FinishedLeaping", false, "ManeaterDiag");

                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                // ResetPath is only valid on an enabled agent placed on a NavMesh, hence the
                // guard.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }

                // Final reset deliberately does not snap world position.
                SetVector3FieldIfExists(enemy, "serverPosition", enemy.transform.position);
                // Recovery window in realtime seconds. At realtimeSinceStartup 100.0 a manual
                // reset ends it at 100.15, any other at 100.75.
                ManeaterRecoveryUntilTimes[enemyId] = Time.realtimeSinceStartup + (manual ? 0.15f : 0.75f);

                EnsureManeaterPostRescueProbe(enemy, player);
                Plugin.Log.LogWarning($"[ManeaterDiag][DEFER] FINAL reset complete. id={enemyId} cancelRpc={cancelRpcRan} cancelSpecial={cancelSpecialRan} context={context} recoveryUntil={ManeaterRecoveryUntilTimes[enemyId]:F2}");
                LogManeaterDeepDiagnostic(enemy, context + " FINAL reset AFTER", verbose: true);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ManeaterDiag][DEFER] FINAL reset failed. id={enemyId} context={context} error={ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
            finally
            {
                ManeaterResetInProgressIds.Remove(enemyId);
            }
        }

        /// <summary>
        /// Despawns every practice Maneater and respawns the living ones in place. Returns the
        /// number respawned, and 0 when practice or the arena is not active or no definition is
        /// found.
        /// </summary>
        private static int HardRefreshManeaters(string context, bool forceLog)
        {
            if (!PracticeActive || !ArenaCreated)
            {
                return 0;
            }

            EnemyDefinition maneater = FindEnemyDefinition("maneater");
            if (maneater == null || maneater.EnemyType == null)
            {
                // One retry after resolving enemy types, in case definitions were not resolved
                // yet.
                TryResolveEnemyTypes();
                maneater = FindEnemyDefinition("maneater");
            }

            if (maneater == null || maneater.EnemyType == null)
            {
                Plugin.Log.LogWarning("[ManeaterDiag] Hard refresh skipped; Maneater definition not found. context=" + context);
                return 0;
            }

            // Positions are collected first and respawns happen after the loop, so every old
            // Maneater is gone before any replacement appears.
            var refreshed = new List<(Vector3 Position, float RotationY, bool AdultRefresh)>();
            // Iterates a copy, so removing entries from SpawnedEnemies inside the loop cannot
            // disturb the enumeration.
            foreach (EnemyAI enemy in GetAllPracticeEnemiesForDiagnostics().ToArray())
            {
                if (enemy == null || !IsManeaterLike(enemy))
                {
                    continue;
                }

                // Dead Maneaters are despawned but not recorded, so they do not come back.
                if (IsEnemyDead(enemy))
                {
                    DespawnEnemy(enemy);
                    SpawnedEnemies.Remove(enemy);
                    continue;
                }

                Vector3 pos = enemy.transform.position;
                // Keeps x and z, drops to the practice floor, snaps to the NavMesh if possible,
                // then applies the spawn raise.
                pos.y = GetEnemyFloorY();
                TrySnapToPracticeNavMesh(ref pos);
                pos = RaiseEnemySpawnPosition(pos);
                float rotY = enemy.transform.eulerAngles.y;
                // With ManeaterForceAdultVisualEnabled on, IsManeaterLikelyAdult is true for every
                // Maneater. In that case this is true whenever
                // ManeaterAdultRespawnFromAdultEnabled is set.
                bool adultRefresh = ManeaterAdultRespawnFromAdultEnabled && IsManeaterLikelyAdult(enemy);
                refreshed.Add((pos, rotY, adultRefresh));
                Plugin.Log.LogInfo($"[ManeaterDiag] Hard refresh despawning old Maneater. context={context} id={enemy.GetInstanceID()} pos={FormatVector3(pos)} rotY={rotY:F1} adultRefresh={adultRefresh}");
                DespawnEnemy(enemy);
                SpawnedEnemies.Remove(enemy);
            }

            int count = 0;
            foreach ((Vector3 pos, float rotY, bool adultRefresh) in refreshed)
            {
                // Adult-origin entries come back as adults.
                SpawnEnemyInternal(maneater, pos, moveToInitialRespawn: false, yRotation: rotY, context: "ManeaterHardRefresh " + context, forceManeaterAdultForThisSpawn: adultRefresh);
                count++;
            }

            if (count > 0 || forceLog)
            {
                Plugin.Log.LogInfo($"[ManeaterDiag] Hard refresh complete. context={context} refreshed={count}");
            }
            return count;
        }

        private static bool IsManeaterCurrentlyAdultOrTransforming(EnemyAI enemy)
        {
            // Ids forced adult at spawn count as adult even when their state fields read
            // otherwise.
            return enemy != null && (ForcedAdultManeaterIds.Contains(enemy.GetInstanceID()) || IsManeaterLikelyAdult(enemy));
        }

        private static bool IsManeaterLikelyAdult(EnemyAI enemy)
        {
            if (enemy == null || !IsManeaterLike(enemy))
            {
                return false;
            }

            try
            {
                // With visual forcing on, every Maneater is treated as adult without reading its
                // fields.
                if (ManeaterForceAdultVisualEnabled)
                {
                    return true;
                }

                if (GetIntFieldOrPropertyValue(enemy, "focusLevel") >= 3)
                {
                    return true;
                }
                if (GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex") >= 1)
                {
                    return true;
                }
                bool foundBaby = GetBoolFieldOrPropertyValue(enemy, "hasPlayerFoundBaby");
                bool fakingBabyVoice = GetBoolFieldOrPropertyValue(enemy, "isFakingBabyVoice");
                bool transforming = GetBoolFieldOrPropertyValue(enemy, "inTransformingAnimation") || GetBoolFieldOrPropertyValue(enemy, "nearTransforming");
                // && binds tighter than ||, so this reads (foundBaby && !fakingBabyVoice) ||
                // transforming.
                if (foundBaby && !fakingBabyVoice || transforming)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Minimal post-spawn reset of kill, scream and leap state and of the animators. It does
        /// not change adult or baby form.
        /// </summary>
        private static void ResetManeaterCoreAfterSpawn(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsManeaterLike(enemy))
            {
                return;
            }

            try
            {
                SetBoolFieldIfExists(enemy, "inKillAnimation", false);
                SetBoolFieldIfExists(enemy, "startingKillAnimationLocalClient", false);
                SetBoolFieldIfExists(enemy, "screaming", false);
                SetBoolFieldIfExists(enemy, "leaping", false);
                SetBoolFieldIfExists(enemy, "chasingAfterLeap", false);
                SetBoolFieldIfExists(enemy, "startedLeapingThisFrame", false);
                SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
                SetFieldOrPropertyValue(enemy, "targetPlayer", null);
                SetFloatFieldIfExists(enemy, "screamTimer", 0f);
                SetFloatFieldIfExists(enemy, "leapTimer", 0f);
                // Raises HP to at least 5 and never lowers it: 0 becomes 5, 8 stays 8.
                enemy.enemyHP = Math.Max(enemy.enemyHP, 5);

                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }

                Animator[] animators = enemy.GetComponentsInChildren<Animator>(true);
                foreach (Animator animator in animators)
                {
                    if (animator == null) continue;
                    SetAnimatorBoolIfExists(animator, "Dead", false);
                    SetAnimatorBoolIfExists(animator, "killing", false);
                    SetAnimatorBoolIfExists(animator, "Screaming", false);
                    SetAnimatorBoolIfExists(animator, "Leaping", false);
                    SetAnimatorBoolIfExists(animator, "FinishedLeaping", false);
                    animator.speed = 1f;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ManeaterDiag] Core Maneater spawn reset failed. context={context} error={ex.Message}");
            }
        }

        /// <summary>
        /// Turns a Maneater into its adult form. This runs globally when visual forcing is on, or
        /// for one spawn when forceAdultForThisSpawn is set.
        /// </summary>
        private static void ForceManeaterAdultPracticeMode(EnemyAI enemy, string context, bool forceAdultForThisSpawn = false)
        {
            if (enemy == null || !IsManeaterLike(enemy))
            {
                return;
            }
            if (!ManeaterForceAdultVisualEnabled && !forceAdultForThisSpawn)
            {
                // Adult forcing is off: only apply the core spawn reset.
                ResetManeaterCoreAfterSpawn(enemy, context + " adult visual forcing OFF");
                return;
            }

            try
            {
                SetBoolFieldIfExists(enemy, "inKillAnimation", false);
                SetBoolFieldIfExists(enemy, "startingKillAnimationLocalClient", false);
                SetBoolFieldIfExists(enemy, "screaming", false);
                SetBoolFieldIfExists(enemy, "leaping", false);
                // chasingAfterLeap stays true only for a forced-adult spawn.
                SetBoolFieldIfExists(enemy, "chasingAfterLeap", forceAdultForThisSpawn);
                SetBoolFieldIfExists(enemy, "startedLeapingThisFrame", false);
                SetBoolFieldIfExists(enemy, "isFakingBabyVoice", false);
                SetBoolFieldIfExists(enemy, "beganCooldown", true);
                SetFloatFieldIfExists(enemy, "screamTimer", 0f);
                SetFloatFieldIfExists(enemy, "leapTimer", 0f);
                SetFloatFieldIfExists(enemy, "noPlayersTimer", 0f);
                SetFloatFieldIfExists(enemy, "currentSearchWidth", 30f);
                SetFloatFieldIfExists(enemy, "lonelinessMeter", 0f);
                SetFloatFieldIfExists(enemy, "stressMeter", 0f);
                // A forced-adult spawn keeps its target and current path so it keeps chasing.
                // Otherwise both are cleared.
                if (!forceAdultForThisSpawn)
                {
                    SetFieldOrPropertyValue(enemy, "targetPlayer", null);
                }
                enemy.enemyHP = Math.Max(enemy.enemyHP, 5);

                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null)
                {
                    // The agent is enabled even when it was off, so the speed tuning below
                    // applies.
                    agent.enabled = true;
                    if (agent.isOnNavMesh && !forceAdultForThisSpawn)
                    {
                        agent.ResetPath();
                        agent.velocity = Vector3.zero;
                    }
                }

                SetBoolFieldIfExists(enemy, "isFakingBabyVoice", false);
                SetBoolFieldIfExists(enemy, "hasPlayerFoundBaby", true);
                SetBoolFieldIfExists(enemy, "nearTransforming", false);
                SetBoolFieldIfExists(enemy, "inTransformingAnimation", false);
                SetBoolFieldIfExists(enemy, "babySquirming", false);
                SetBoolFieldIfExists(enemy, "babyPuked", false);
                // focusLevel 3 meets the threshold IsManeaterLikelyAdult checks.
                SetIntFieldIfExists(enemy, "focusLevel", 3);
                // A forced spawn goes to state 3. Otherwise the state is at least 1, so 0 becomes
                // 1 and 2 stays 2, which IsManeaterLikelyAdult reads as adult.
                int adultState = forceAdultForThisSpawn ? 3 : Math.Max(1, GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex"));
                SetIntFieldIfExists(enemy, "currentBehaviourStateIndex", adultState);
                if (forceAdultForThisSpawn)
                {
                    ForcedAdultManeaterIds.Add(enemy.GetInstanceID());
                    SetBoolFieldIfExists(enemy, "chasingAfterLeap", true);
                    SetBoolFieldIfExists(enemy, "leaping", false);
                    SetBoolFieldIfExists(enemy, "screaming", false);
                    SetBoolFieldIfExists(enemy, "startedLeapingThisFrame", false);
                    SetFloatFieldIfExists(enemy, "noPlayersTimer", 0f);
                }

                if (agent != null && agent.enabled)
                {
                    // Speed and acceleration are only raised and stoppingDistance only lowered.
                    // Example: agent.speed 4 with no chaseSpeed field gives a default of 5; the
                    // result is 12 for a forced spawn, else 5.
                    float originalChaseSpeed = GetFloatFieldOrDefault(enemy, "chaseSpeed", Math.Max(agent.speed, 5f));
                    float practiceMinimumSpeed = forceAdultForThisSpawn ? 12f : 5f;
                    agent.speed = Math.Max(agent.speed, Math.Max(originalChaseSpeed, practiceMinimumSpeed));
                    agent.acceleration = Math.Max(agent.acceleration, forceAdultForThisSpawn ? 90f : 40f);
                    agent.angularSpeed = Math.Max(agent.angularSpeed, 720f);
                    agent.stoppingDistance = Mathf.Min(agent.stoppingDistance, forceAdultForThisSpawn ? 0.5f : 1.5f);
                }

                SetGameObjectFieldActiveIfExists(enemy, "adultContainer", true);
                SetGameObjectFieldActiveIfExists(enemy, "babyContainer", false);
                SetTransformFieldGameObjectActiveIfExists(enemy, "BabyEye", false);
                SetAnimatorFieldGameObjectActiveIfExists(enemy, "babyCreatureAnimator", false);

                // Disables the physics prop so the adult cannot be picked up or held by players or
                // enemies.
                CaveDwellerPhysicsProp prop = enemy.GetComponent<CaveDwellerPhysicsProp>();
                if (prop != null)
                {
                    prop.enabled = false;
                    prop.grabbable = false;
                    prop.grabbableToEnemies = false;
                    prop.isHeld = false;
                    prop.isHeldByEnemy = false;
                    prop.heldByPlayerOnServer = false;
                    prop.playerHeldBy = null;
                }

                Collider[] colliders = enemy.GetComponentsInChildren<Collider>(true);
                foreach (Collider col in colliders)
                {
                    if (col == null) continue;
                    string name = Normalize(col.name ?? "");
                    // Colliders with these names are enabled. All others keep their current state.
                    if (name.Contains("enemycollider") || name.Contains("scream"))
                    {
                        col.enabled = true;
                    }
                    else if (name.Contains("babyenemycollider"))
                    {
                        col.enabled = true;
                    }
                    else if (name.Contains("cavedwellerenemy"))
                    {
                        col.enabled = true;
                    }
                }

                // Classify every renderer by walking its ancestry: renderers under a "baby" ancestry or
                // carrying sensor/collider markers are hidden; renderers under an "adult" ancestry are shown.
                Renderer[] bodyRenderers = enemy.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer rd in bodyRenderers)
                {
                    if (rd == null) continue;
                    bool isBaby = false, isAdult = false, isShared = false;
                    Transform cur = rd.transform;
                    while (cur != null)
                    {
                        string n = Normalize(cur.name ?? "");
                        if (n.Contains("baby")) isBaby = true;
                        if (n.Contains("adult")) isAdult = true;
                        // The whole ancestry is scanned, so a match on any parent counts. n ==
                        // "cube" matches only that exact name.
                        if (n.Contains("lineofsight") || n.Contains("enemycollider") || n.Contains("babyenemycollider")
                            || n.Contains("scannode") || n.Contains("scream") || n.Contains("trigger") || n == "cube") isShared = true;
                        cur = cur.parent;
                    }
                    // A hidden marker or any baby ancestor wins over an adult ancestor. A renderer
                    // with no match keeps its current state.
                    if (isShared || isBaby) rd.enabled = false;
                    else if (isAdult) rd.enabled = true;
                }

                Animator[] animatorsAfterForce = enemy.GetComponentsInChildren<Animator>(true);
                foreach (Animator animator in animatorsAfterForce)
                {
                    if (animator == null) continue;
                    SetAnimatorBoolIfExists(animator, "Dead", false);
                    SetAnimatorBoolIfExists(animator, "killing", false);
                    SetAnimatorBoolIfExists(animator, "Screaming", false);
                    SetAnimatorBoolIfExists(animator, "Leaping", false);
                    SetAnimatorBoolIfExists(animator, "FinishedLeaping", false);
                    SetAnimatorBoolIfExists(animator, "moving", false);
                    animator.speed = 1f;
                }
                // The forced chase state is applied here and again in
                // ForceEnemyPostSpawnPracticeAssist.
                if (forceAdultForThisSpawn)
                {
                    ForceManeaterAdultChaseState(enemy, context);
                }
                Plugin.Log.LogInfo($"[ManeaterDiag] Forced Maneater adult/practice mode. context={context} id={enemy.GetInstanceID()}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ManeaterDiag] Force adult/practice mode failed. context={context} error={ex.Message}");
            }
        }

        /// <summary>
        /// Per-kind setup after a spawn. Each check is independent, so an enemy matching several
        /// kinds gets each setup.
        /// </summary>
        private static void ForceEnemyPostSpawnPracticeAssist(EnemyAI enemy, EnemyDefinition definition, string context, bool forceManeaterAdultForThisSpawn, PracticeJesterSpawnMode jesterSpawnMode = PracticeJesterSpawnMode.Default)
        {
            if (enemy == null)
            {
                return;
            }

            LogEnemyPostSpawnIdentity(enemy, definition, context);

            if (IsJesterLike(enemy))
            {
                if (jesterSpawnMode == PracticeJesterSpawnMode.Popped)
                {
                    ConfigureJesterPoppedMode(enemy, context);
                }
                else if (jesterSpawnMode == PracticeJesterSpawnMode.PreCrank || jesterSpawnMode == PracticeJesterSpawnMode.Default)
                {
                    ConfigureJesterPreCrankMode(enemy, context);
                }
                else if (jesterSpawnMode == PracticeJesterSpawnMode.Immediate)
                {
                    ForceJesterPracticeMode(enemy, context);
                }
            }

            if (IsMouthDogLike(enemy))
            {
                EnsureDogAnimatorRecoveryComponent(enemy);

                LogDogDeepDiagnostic(enemy, context + " dog post-spawn", verbose: true);
            }

            if (IsOldBirdLike(enemy))
            {
                int oldBirdId = enemy.GetInstanceID();
                // Spawn realtime is recorded per instance id.
                OldBirdSpawnRealtimeById[oldBirdId] = Time.realtimeSinceStartup;
                EnsureOldBirdWakeAssistComponent(enemy);
                string nestState = DescribeOldBirdNestState(enemy, context + " oldbird post-spawn");
                Plugin.Log.LogWarning($"[OldBirdNest][STATE] {nestState}");
                LogOldBirdDeepDiagnostic(enemy, context + " oldbird post-spawn", verbose: true);
            }

            if (IsForestGiantLike(enemy))
            {
                EnsureForestGiantAnimationAssistComponent(enemy);

                LogForestGiantDeepDiagnostic(enemy, context + " forest giant post-spawn", verbose: true);
            }

            if (forceManeaterAdultForThisSpawn && IsManeaterLike(enemy))
            {
                ForceManeaterAdultChaseState(enemy, context + " post-spawn chase assist");
            }
        }

        private static bool IsJesterLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string key = Normalize((enemy.enemyType?.enemyName ?? "") + " " + enemy.name + " " + enemy.GetType().Name);
            return key.Contains("jester");
        }

        private static bool IsMouthDogLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string typeName = enemy.GetType().Name;
            // An exact type name match decides at once. Otherwise the combined normalized names
            // are searched.
            if (string.Equals(typeName, "MouthDogAI", StringComparison.OrdinalIgnoreCase)) return true;

            string key = Normalize((enemy.enemyType?.enemyName ?? "") + " " + enemy.name + " " + typeName);
            // key == "dog" matches only when the whole key is dog. " dog " needs spaces on both
            // sides.
            return key.Contains("mouthdog") || key.Contains("eyelessdog") || key.Contains("mouthdogai") || key == "dog" || key.Contains(" dog ");
        }

        private static bool IsOldBirdLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string typeName = enemy.GetType().Name;
            if (string.Equals(typeName, "RadMechAI", StringComparison.OrdinalIgnoreCase)) return true;

            string key = Normalize((enemy.enemyType?.enemyName ?? "") + " " + enemy.name + " " + typeName);
            return key.Contains("radmech") || key.Contains("oldbird");
        }

        // Static, enemy-scoped wrapper so a patch can ask "is this instance an Old Bird?"
        // without duplicating the private identity logic. Delegates entirely to IsOldBirdLike.
        internal static bool IsOldBirdLikeForPatch(EnemyAI enemy)
        {
            return IsOldBirdLike(enemy);
        }

        private static bool IsMaskedLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string typeName = enemy.GetType().Name;
            if (string.Equals(typeName, "MaskedPlayerEnemy", StringComparison.OrdinalIgnoreCase)) return true;
            string key = Normalize((enemy.enemyType?.enemyName ?? "") + " " + enemy.name + " " + typeName);
            return key.Contains("maskedplayerenemy") || key == "masked" || key.Contains("masked");
        }

        private static void PrepareOldBirdPresenceForPractice(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsOldBirdLike(enemy)) return;
            // The previous values are kept only for the log line.
            bool previousActive = enemy.gameObject.activeSelf;
            bool previousEnabled = enemy.enabled;
            try
            {
                if (!enemy.gameObject.activeSelf) enemy.gameObject.SetActive(true);
                enemy.enabled = true;

                Animator[] animators = enemy.GetComponentsInChildren<Animator>(true);
                foreach (Animator animator in animators)
                {
                    if (animator == null) continue;
                    animator.enabled = true;
                    animator.speed = 1f;
                }

                string summary =
                    $"id={enemy.GetInstanceID()} context={context} activeSelf {previousActive}->{enemy.gameObject.activeSelf} enemyEnabled {previousEnabled}->{enemy.enabled} activeHierarchy={enemy.gameObject.activeInHierarchy}";
                Plugin.Log.LogWarning($"[OldBirdDiag][PRESENCE] {summary}");

                // Deliberately do not move the Old Bird.
            }
            catch (Exception)
            {
            }
        }

        private static bool IsForestGiantLike(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string typeName = enemy.GetType().Name;
            if (string.Equals(typeName, "ForestGiantAI", StringComparison.OrdinalIgnoreCase)) return true;

            string key = Normalize((enemy.enemyType?.enemyName ?? "") + " " + enemy.name + " " + typeName);
            return key.Contains("forestgiant");
        }

        private static void ForceMouthDogPracticeCharge(EnemyAI enemy, string context)
        {
            // Only ensures the dog's animator recovery component.
            if (!MouthDogPracticeChargeEnabled || enemy == null || !IsMouthDogLike(enemy)) return;
            EnsureDogAnimatorRecoveryComponent(enemy);
            // Intentionally no normally-unreachable game method invocation or animator
            // parameter writes here. Only the speed recovery component runs.
        }

        private static void MaintainMouthDogPracticeCharge(EnemyAI enemy, PlayerControllerB player)
        {
            if (!MouthDogPracticeChargeEnabled || enemy == null || !IsMouthDogLike(enemy)) return;
            EnsureDogAnimatorRecoveryComponent(enemy);
            // Intentionally no normally-unreachable game method invocation or animator
            // parameter writes here. Only the speed recovery component runs.
        }

        // This is deliberately rate-limited and targeted. It sends the Dog through
        // its own speed recalculation code.
        private static void TryInvokeDogCalculateAnimationSpeed(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsMouthDogLike(enemy)) return;
            int id = enemy.GetInstanceID();
            // Per-instance rate limit of 0.25 s. The next time is stored before invoking, so a
            // failed or empty attempt also waits; a call at 10.0 allows the next at 10.25.
            if (DogAnimationCalculationNextTimes.TryGetValue(id, out float nextTime) && Time.realtimeSinceStartup < nextTime) return;
            DogAnimationCalculationNextTimes[id] = Time.realtimeSinceStartup + 0.25f;

            try
            {
                List<MethodInfo> methods = enemy.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .Where(m => m.Name == "CalculateAnimationSpeed" && !m.IsStatic)
                    .ToList();
                if (methods.Count == 0) return;

                // Only the parameterless overload is invoked. If only overloads with parameters
                // exist, nothing runs.
                MethodInfo method = methods.FirstOrDefault(m => m.GetParameters().Length == 0);
                string beforeSpeeds =
                    $"current={GetFieldOrPropertyValue(enemy, "currentAnimationSpeed")},previous={GetFieldOrPropertyValue(enemy, "previousAnimationSpeed")}";
                if (method != null)
                {
                    object result = method.Invoke(enemy, null);
                    string afterSpeeds =
                        $"current={GetFieldOrPropertyValue(enemy, "currentAnimationSpeed")},previous={GetFieldOrPropertyValue(enemy, "previousAnimationSpeed")}";
                    // Logging is further gated per enemy by ShouldLogEnemyDiagnostic.
                    if (ShouldLogEnemyDiagnostic(id, 1.0f))
                    {
                        string summary =
                            $"id={id} context={context} invoked={DescribeMethodSignature(method)} result={FormatDiagnosticValue(result)} before=[{beforeSpeeds}] after=[{afterSpeeds}] clip={DescribeEnemyAnimatorSnapshot(enemy)}";
                        Plugin.Log.LogInfo($"[DogDiag][ANIMSPEED] {summary}");
                    }
                    return;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
