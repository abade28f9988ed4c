using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Seconds: the Jester's default crank wait.
        /// </summary>
        private const float JesterPracticeCrankDelaySeconds = 3f;
        /// <summary>
        /// Units of height a navmesh hit may lie from the enemy floor (more than the 0.25 sink
        /// that suspiciousY catches).
        /// </summary>
        private const float PracticeNavMeshHeightTolerance = 0.75f;
        /// <summary>
        /// HP at or above which critical-injury visuals are cleared (sethp 10 stays below it for
        /// the critical test).
        /// </summary>
        private const int CriticalVisualClearHealthThreshold = 20;
        /// <summary>
        /// Shown by diag as the dog's direct lunge distance.
        /// </summary>
        private const float MouthDogDirectLungeDistance = 10f;

        /// <summary>
        /// The lifecycle logs and patches that only serve diagnosis are on only in a build with
        /// PRACTICE_SANDBOX_DIAGNOSTICS, like PracticeDiagnosticFile.
        /// </summary>
#if PRACTICE_SANDBOX_DIAGNOSTICS
        internal static readonly bool DiagnosticsEnabled = true;
#else
        internal static readonly bool DiagnosticsEnabled = false;
#endif

        private static GameObject PracticeBaboonCampObject;
        private static GameObject practiceStatsCanvasObject;
        private static Component practiceStatsTextComponent;
        private static RectTransform practiceStatsTextRect;
        private static GUIStyle practiceHpGuiStyle;
        private static GUIStyle practiceStGuiStyle;
        private static GUIStyle practiceShadowGuiStyle;

        /// <summary>
        /// Lower-case letters and digits only; everything else is dropped and null gives "".
        /// Runs during static initialisation, so it must not read other static fields.
        /// </summary>
        internal static string Normalize(string value)
        {
            if (value == null) return "";
            return new string(value.ToLowerInvariant().Where(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')).ToArray());
        }

        private static string FormatVector3(Vector3 value)
        {
            return $"({value.x:F2},{value.y:F2},{value.z:F2})";
        }

        /// <summary>
        /// Tests the point against the red enemy area in its own axes; height is ignored. A
        /// positive margin widens the area.
        /// </summary>
        private static bool IsPointInsideEnemyArea(Vector3 point, float margin)
        {
            Vector3 delta = point - EnemyAreaCenter;
            float limit = EnemyAreaHalfSize + margin;
            return Mathf.Abs(Vector3.Dot(delta, EnemyAreaRight)) <= limit && Mathf.Abs(Vector3.Dot(delta, EnemyAreaForward)) <= limit;
        }

        /// <summary>
        /// The same rule the awareness suppression applies: an enemy inside the red area does
        /// not perceive a player who stands outside it, while hideout is on.
        /// </summary>
        private static bool ShouldHidePlayerFromPracticeEnemy(EnemyAI enemy, PlayerControllerB player)
        {
            if (!PracticeActive || !ArenaCreated || !HidePlayersOutsideEnemyAreaFromEnemies || enemy == null || player == null) return false;
            return IsPointInsideEnemyArea(enemy.transform.position, 1f) && !IsPointInsideEnemyArea(player.transform.position, 0.15f);
        }

        /// <summary>
        /// One short form for a log line: Unity objects by name and id (destroyed ones as such),
        /// collections by count and their first few entries.
        /// </summary>
        private static string SummarizeDebugValue(object value)
        {
            if (value is UnityEngine.Object unityObject)
                return unityObject == null ? "destroyed" : unityObject.name + "#" + unityObject.GetInstanceID();
            if (value is IEnumerable sequence && !(value is string))
            {
                List<object> items = sequence.Cast<object>().ToList();
                return value.GetType().Name + "[" + items.Count + "]{" + string.Join(",", items.Take(4).Select(SummarizeDebugValue)) + (items.Count > 4 ? ",..." : "") + "}";
            }
            return FormatDiagnosticValue(value);
        }

        /// <summary>
        /// Shared throttle: true at most once per interval, advancing the caller's next time.
        /// </summary>
        private static bool ShouldLogGlobalDiagnostic(ref float nextTime, float interval)
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextTime) return false;
            nextTime = now + interval;
            return true;
        }

        private static bool ShouldLogEnemyDiagnostic(int id, float interval)
        {
            return ShouldLogThrottled(EnemyDiagnosticNextLogTimes, id, interval, false);
        }

        private static bool ShouldLogThrottled(Dictionary<int, float> nextTimes, int id, float interval, bool force)
        {
            float now = Time.realtimeSinceStartup;
            if (!force && nextTimes.TryGetValue(id, out float nextTime) && now < nextTime) return false;
            nextTimes[id] = now + interval;
            return true;
        }

        /// <summary>
        /// Stops the coroutine held in the named field, if any, and clears the field.
        /// </summary>
        private static void StopCoroutineFieldIfExists(EnemyAI enemy, string fieldName, string context)
        {
            if (enemy == null) return;
            try
            {
                FieldInfo field = AccessTools.Field(enemy.GetType(), fieldName);
                if (field == null || !(field.GetValue(enemy) is Coroutine coroutine)) return;
                enemy.StopCoroutine(coroutine);
                field.SetValue(enemy, null);
                Plugin.Log.LogInfo($"[EnemyReset] Stopped coroutine {fieldName} id={enemy.GetInstanceID()} context={context}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[EnemyReset] Stopping coroutine {fieldName} failed. context={context} error={ex.GetType().Name}: {ex.Message}");
            }
        }

        private static string DescribeEnemyMotion(EnemyAI enemy)
        {
            NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
            string agentText = agent == null ? "agent=none" : $"agentEnabled={agent.enabled} onNavMesh={agent.isOnNavMesh} speed={agent.speed:F2} velocity={FormatVector3(agent.velocity)}";
            return $"id={enemy.GetInstanceID()} type={enemy.GetType().Name} name={enemy.enemyType?.enemyName ?? enemy.name} state={GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} pos={FormatVector3(enemy.transform.position)} insideRed={IsPointInsideEnemyArea(enemy.transform.position, 0f)} {agentText}";
        }

        private static void LogEnemyMovementDiagnostic(EnemyAI enemy, string context, bool force = false)
        {
            if (enemy == null || (!force && !ShouldLogEnemyDiagnostic(enemy.GetInstanceID(), 1f))) return;
            Plugin.Log.LogInfo($"[Diag][EnemyMove] context={context} {DescribeEnemyMotion(enemy)}");
        }

        private static void LogSpawnFailureDiagnostics(EnemyDefinition definition, EnemyType enemyType, string context)
        {
            GameObject prefab = enemyType != null ? enemyType.enemyPrefab : null;
            Plugin.Log.LogWarning($"[Diag][SpawnFail] No new enemy appeared. context={context} definition={definition?.DisplayName ?? "null"} enemyType={enemyType?.enemyName ?? "null"} prefab={(prefab == null ? "null" : prefab.name)} arenaCreated={ArenaCreated} roundManager={(RoundManager.Instance == null ? "null" : "ok")}");
        }

        private static void LogEnemyPostSpawnIdentity(EnemyAI enemy, EnemyDefinition definition, string context)
        {
            if (enemy == null || !EnemyPostSpawnIdentityLoggedIds.Add(enemy.GetInstanceID())) return;
            Plugin.Log.LogInfo($"[Diag][SpawnIdentity] context={context} definition={definition?.DisplayName ?? "null"} alias={definition?.PrimaryAlias ?? ""} {DescribeEnemyMotion(enemy)}");
        }

        private static void LogOutdoorEnemyDiagnosticsIfNeeded(EnemyAI enemy, EnemyDefinition definition, string context)
        {
            if (enemy == null || definition == null || !definition.PreferOutside) return;
            Plugin.Log.LogInfo($"[Diag][Outdoor] context={context} definition={definition.DisplayName} isOutside={GetFieldOrPropertyValue(enemy, "isOutside")} {DescribeEnemyMotion(enemy)}");
        }

        private static void LogEnemySummaryDiagnostics(string context)
        {
            List<EnemyAI> live = SpawnedEnemies.Where(e => e != null).ToList();
            int outside = live.Count(e => !IsPointInsideEnemyArea(e.transform.position, 0f));
            Plugin.Log.LogInfo($"[Diag][EnemySummary] context={context} tracked={SpawnedEnemies.Count} live={live.Count} dead={live.Count(IsEnemyDead)} outsideRed={outside}");
        }

        private static void LogArenaDiagnosticState(string context)
        {
            if (!ShouldLogGlobalDiagnostic(ref nextArenaDiagnosticLogTime, 0.5f)) return;
            Plugin.Log.LogInfo($"[Diag][Arena] context={context} practiceActive={PracticeActive} arenaCreated={ArenaCreated} arenaObjects={ArenaObjects.Count} navMeshInstances={PracticeNavMeshInstances.Count} practiceCenter={FormatVector3(PracticeAreaCenter)} enemyCenter={FormatVector3(EnemyAreaCenter)} localPlayer={(GameNetworkManager.Instance?.localPlayerController == null ? "null" : "ok")}");
        }

        private static void LogSpecialKillResidueAtRescue(PlayerControllerB player, string context)
        {
            foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            {
                if (enemy == null || !IsSpecialKillResidueCandidate(enemy)) continue;
                Plugin.Log.LogInfo($"[RescueDiag][Residue] context={context} {DescribeEnemyMotion(enemy)} inSpecialAnimation={GetFieldOrPropertyValue(enemy, "inSpecialAnimation")} withPlayer={DescribeObject(GetFieldOrPropertyValue(enemy, "inSpecialAnimationWithPlayer"))} target={DescribeObject(GetFieldOrPropertyValue(enemy, "targetPlayer"))} player={(player == null ? "null" : player.playerUsername)}");
            }
        }

        /// <summary>
        /// The per-kind deep logs: a forced (verbose) line always goes out, a routine one at most
        /// every two seconds per enemy; the kind's method inventory is logged once per enemy.
        /// </summary>
        private static void LogEnemyDeepDiagnostic(string tag, Dictionary<int, float> nextTimes, EnemyAI enemy, string context, bool verbose, string[] keywords)
        {
            if (enemy == null || !ShouldLogThrottled(nextTimes, enemy.GetInstanceID(), 2f, verbose)) return;
            Plugin.Log.LogInfo($"[{tag}] context={context} {DescribeEnemyMotion(enemy)} target={DescribeObject(GetFieldOrPropertyValue(enemy, "targetPlayer"))} fields={DescribeInterestingFields(enemy, keywords, verbose ? 24 : 8)}" + (verbose ? " animator=" + DescribeEnemyAnimatorSnapshot(enemy) : ""));
        }

        private static void LogManeaterDeepDiagnostic(EnemyAI enemy, string context, bool verbose)
        {
            LogEnemyDeepDiagnostic("ManeaterDiag", ManeaterDeepDiagNextTimes, enemy, context, verbose, ManeaterDiagnosticKeywords);
            if (verbose) LogKeywordMethodInventoryOnce(enemy, ManeaterMethodInventoryLoggedIds, "ManeaterDiag", "kill", "animation", "cancel", "baby", "adult");
        }

        private static void LogDogDeepDiagnostic(EnemyAI enemy, string context, bool verbose)
        {
            LogEnemyDeepDiagnostic("DogFix", DogDeepDiagNextTimes, enemy, context, verbose, new[] { "lunge", "chase", "suspicion", "roar", "target" });
            if (verbose) LogKeywordMethodInventoryOnce(enemy, DogKeywordMethodInventoryLoggedIds, "DogFix", "lunge", "chase", "animation", "noise");
        }

        private static void LogOldBirdDeepDiagnostic(EnemyAI enemy, string context, bool verbose)
        {
            LogEnemyDeepDiagnostic("OldBirdFix", OldBirdDeepDiagNextTimes, enemy, context, verbose, new[] { "nest", "alert", "torch", "target", "threat", "walk", "charge" });
            if (verbose) LogKeywordMethodInventoryOnce(enemy, OldBirdKeywordMethodInventoryLoggedIds, "OldBirdFix", "nest", "alert", "torch", "threat", "missile");
        }

        private static void LogForestGiantDeepDiagnostic(EnemyAI enemy, string context, bool verbose)
        {
            LogEnemyDeepDiagnostic("ForestGiantFix", ForestGiantDiagNextTimes, enemy, context, verbose, new[] { "chase", "eat", "stare", "target", "sight", "special" });
            if (verbose) LogKeywordMethodInventoryOnce(enemy, ForestGiantKeywordMethodInventoryLoggedIds, "ForestGiantFix", "eat", "chase", "look", "sight");
        }

        private static void LogMaskedDeepDiagnostic(EnemyAI enemy, string context, bool verbose)
        {
            LogEnemyDeepDiagnostic("MaskedDiag", MaskedDiagNextTimes, enemy, context, verbose, MaskedDiagnosticKeywords);
            if (verbose) LogKeywordMethodInventoryOnce(enemy, MaskedKeywordMethodInventoryLoggedIds, "MaskedDiag", MaskedDiagnosticKeywords);
        }

        internal static void LogJesterSequenceDiagnostic(EnemyAI enemy, string context, bool force)
        {
            if (enemy == null || !ShouldLogThrottled(JesterSequenceNextDiagTimes, enemy.GetInstanceID(), 1f, force)) return;
            Plugin.Log.LogInfo($"[JesterDiag] context={context} id={enemy.GetInstanceID()} state={GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} beginCrankingTimer={FormatDiagnosticValue(GetFieldOrPropertyValue(enemy, "beginCrankingTimer"))} popUpTimer={FormatDiagnosticValue(GetFieldOrPropertyValue(enemy, "popUpTimer"))} poppedOut={IsAnimatorBoolTrue(enemy, "poppedOut")} target={DescribeObject(GetFieldOrPropertyValue(enemy, "targetPlayer"))} pos={FormatVector3(enemy.transform.position)}");
            if (force) LogKeywordMethodInventoryOnce(enemy, JesterMethodInventoryLoggedIds, "JesterDiag", "crank", "pop", "initial", "chase");
        }

        internal static void LogJesterLifecycleHook(EnemyAI enemy, string methodName, string phase)
        {
            if (!PracticeActive || enemy == null || !IsJesterLike(enemy)) return;
            LogJesterSequenceDiagnostic(enemy, "lifecycle " + phase + " " + methodName, true);
        }

        private static void LogTulipDiagnostics(EnemyAI enemy, string context, bool force)
        {
            if (enemy == null || (!force && !ShouldLogEnemyDiagnostic(enemy.GetInstanceID(), 2f))) return;
            Plugin.Log.LogInfo($"[TulipDiag] context={context} {DescribeEnemyMotion(enemy)} guard={enemy.GetComponent<PracticeTulipBoundaryGuard>() != null} guardEnabled={TulipBoundaryGuardEnabled} physicsDiag={TulipContinuousCollisionDiagnostics} rigidbodies={DescribeRigidbody(enemy.gameObject)}");
        }
    }
}
