/*
 * Keeps practice-arena enemies locked onto the local player and inside the square enemy area by
 * reading and writing their fields by name through reflection helpers, which fall back to zero,
 * null or a no-op when a member is missing. Per-enemy components call the Enforce methods each
 * frame: Maneaters get their target, focus and speeds topped up, and Tulip Snakes are pulled back
 * when they leave the area or the floor band. Chase destinations are the player's position
 * projected onto the area's right/forward axes and clamped inside its edges. Jester handling runs
 * as a sequence of initialization, crank start and pop, tracked through sets of instance IDs, and
 * a reset after the pop is blocked and recovered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Adds the chase-assist component only when none is present, and calls Initialize only on
        /// a newly added one, so repeated calls never re-initialize an existing assist.
        /// </summary>
        private static void EnsureManeaterChaseAssistComponent(EnemyAI enemy)
        {
            if (enemy == null)
                return;

            PracticeManeaterChaseAssist assist = enemy.GetComponent<PracticeManeaterChaseAssist>();
            if (assist == null)
            {
                assist = enemy.gameObject.AddComponent<PracticeManeaterChaseAssist>();
                assist.Initialize(enemy);
            }
        }

        /// <summary>
        /// Only raises speed, acceleration and turn rate, and only lowers stopping distance, so
        /// values already above the practice floor are left alone.
        /// </summary>
        private static void ApplyManeaterPracticeSpeed(EnemyAI enemy, PlayerControllerB player, bool forcedAdult)
        {
            if (enemy == null || !CanEnemyPracticeTargetLocalPlayer(enemy, player))
                return;

            NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
            if (agent == null || !agent.enabled)
                return;

            // A missing or unreadable state field reads as 0, and missing leaping, screaming or
            // kill-animation flags read as false.
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            bool leaping = GetFieldOrPropertyValue(enemy, "leaping") is bool leapingValue ? leapingValue : false;
            bool screaming = GetFieldOrPropertyValue(enemy, "screaming") is bool screamingValue ? screamingValue : false;
            bool inKillAnimation = GetFieldOrPropertyValue(enemy, "inKillAnimation") is bool inKillAnimationValue ? inKillAnimationValue : false;

            // A forced adult chases at 18, or at ManeaterPracticeAttackSpeed once the behaviour
            // state index is 3 or higher, and other adults or transforming Maneaters get 8.
            float desiredChaseSpeed = forcedAdult
                ? (state >= 3 ? ManeaterPracticeAttackSpeed : 18f)
                : 8f;

            if (forcedAdult)
            {
                // The default equals the desired value, so if the field is absent the Max is a
                // no-op and SetFloatFieldIfExists writes nothing.
                float existingChaseSpeed = GetFloatFieldOrDefault(enemy, "chaseSpeed", desiredChaseSpeed);
                SetFloatFieldIfExists(enemy, "chaseSpeed", Math.Max(existingChaseSpeed, desiredChaseSpeed));

                float existingAttackRunSpeed = GetFloatFieldOrDefault(enemy, "attackRunSpeed", ManeaterPracticeAttackSpeed);
                SetFloatFieldIfExists(enemy, "attackRunSpeed", Math.Max(existingAttackRunSpeed, ManeaterPracticeAttackSpeed));
            }

            // -1 marks an absent field. The flag is true at or below 0.15, so with
            // currentChaseSpeed 0.1 the agent is raised to at least the desired speed, and with
            // 2.5 the vanilla boost is left in control.
            float currentChaseSpeed = GetFloatFieldOrDefault(enemy, "currentChaseSpeed", -1f);
            bool vanillaNotCurrentlyBoosting = currentChaseSpeed < 0f || currentChaseSpeed <= 0.15f;

            // Speed is not forced during a leap, a scream or a kill animation, so those animations
            // keep their own pacing.
            if (!leaping && !screaming && !inKillAnimation && vanillaNotCurrentlyBoosting)
            {
                agent.speed = Math.Max(agent.speed, desiredChaseSpeed);
            }

            agent.acceleration = Math.Max(agent.acceleration, forcedAdult ? 160f : 80f);
            agent.angularSpeed = Math.Max(agent.angularSpeed, 720f);
            // A forced adult gets 0.35 and others 0.75. A larger stopping distance already on the
            // agent is cut down to these, and a smaller one is kept.
            agent.stoppingDistance = Mathf.Min(agent.stoppingDistance, forcedAdult ? 0.35f : 0.75f);

            // Keep a path alive toward the player.
            if (agent.isOnNavMesh && !leaping && !screaming && !inKillAnimation && (state < 3 || !agent.hasPath))
            {
                // In state 3 and above a destination is only set when the agent has no path, so
                // the attack route is not replaced every frame.
                agent.SetDestination(GetPracticeChaseDestination(player.transform.position));
            }
        }

        // Called from the component's LateUpdate so it runs after the vanilla Maneater
        // AI, animation controller, navmesh, and Update-based logic for the frame.
        internal static void EnforceManeaterChaseAssistFromComponent(EnemyAI enemy)
        {
            // Every guard returns quietly, so the per-frame component can call this without
            // checking the practice or arena state first.
            if (!PracticeActive || !ArenaCreated || enemy == null || IsEnemyDead(enemy) || !IsManeaterLike(enemy))
                return;

            int enemyId = enemy.GetInstanceID();
            // A recovery deadline on the real-time clock pauses all enforcement for that Maneater
            // until the deadline passes.
            if (ManeaterRecoveryUntilTimes.TryGetValue(enemyId, out float until) && Time.realtimeSinceStartup < until)
                return;

            // The global force-adult visual flag applies to every Maneater, and the ID set applies
            // to single enemies.
            bool forceAdult = ForcedAdultManeaterIds.Contains(enemyId) || ManeaterForceAdultVisualEnabled;
            if (!forceAdult && !IsManeaterCurrentlyAdultOrTransforming(enemy))
                return;

            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (!CanEnemyPracticeTargetLocalPlayer(enemy, player))
                return;

            // Do not write currentBehaviourStateIndex in the late pass. Behaviour transitions belong
            // to vanilla Update()/attack animation events; this late pass only keeps targeting and speed coherent.
            SetFieldOrPropertyValue(enemy, "targetPlayer", player);
            // A zero noPlayersTimer and focusLevel 3 are written every frame, so the Maneater does
            // not lose interest between vanilla updates.
            SetFloatFieldIfExists(enemy, "noPlayersTimer", 0f);
            SetIntFieldIfExists(enemy, "focusLevel", 3);
            ApplyManeaterPracticeSpeed(enemy, player, forceAdult);
        }

        /// <summary>
        /// A dead or missing player is never a target, and a player hidden from this enemy by the
        /// practice rules is not either.
        /// </summary>
        private static bool CanEnemyPracticeTargetLocalPlayer(EnemyAI enemy, PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead)
                return false;

            return !ShouldHidePlayerFromPracticeEnemy(enemy, player);
        }

        /// <summary>
        /// The result is the player's position in the enemy area's own axes, clamped 4 units inside
        /// each edge and put on the floor. For example, with a half size of 10, a player at local x
        /// 15 gives x 6.
        /// </summary>
        private static Vector3 GetPracticeChaseDestination(Vector3 targetPosition)
        {
            // Without an arena the player's position is snapped as well as it can be, and the snap
            // result is ignored, so the point is returned either way.
            if (!ArenaCreated)
            {
                Vector3 fallbackPoint = targetPosition;
                TrySnapToPracticeNavMesh(ref fallbackPoint);
                return fallbackPoint;
            }

            Vector3 offsetFromCenter = targetPosition - EnemyAreaCenter;
            float px = Vector3.Dot(offsetFromCenter, EnemyAreaRight);
            float pz = Vector3.Dot(offsetFromCenter, EnemyAreaForward);
            float playerEdgeMargin = 4f;
            px = Mathf.Clamp(px, -EnemyAreaHalfSize + playerEdgeMargin, EnemyAreaHalfSize - playerEdgeMargin);
            pz = Mathf.Clamp(pz, -EnemyAreaHalfSize + playerEdgeMargin, EnemyAreaHalfSize - playerEdgeMargin);

            Vector3 outsidePoint = EnemyAreaCenter + (EnemyAreaRight * px) + (EnemyAreaForward * pz);
            outsidePoint.y = GetEnemyFloorY();

            // If no navmesh point is found near the clamped position, the area center on the floor
            // is used so the agent still gets a reachable goal.
            if (!TrySnapToPracticeNavMesh(ref outsidePoint))
                outsidePoint = GetEnemyAreaCenterOnFloor();

            return outsidePoint;
        }

        /// <summary>
        /// With a null player the area center is the target. Only the NavMeshAgent is redirected
        /// here; no AI fields are touched.
        /// </summary>
        private static void MoveEnemyDestinationTowardPracticePlayerEdge(EnemyAI enemy, PlayerControllerB player, string context)
        {
            if (enemy == null)
                return;

            try
            {
                // This runs with a null player too, because the catch below needs enemy.name,
                // which is why only the enemy is null-checked.
                Vector3 playerPosition = player != null ? player.transform.position : EnemyAreaCenter;
                Vector3 outsideFairPoint = GetPracticeChaseDestination(playerPosition);

                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                    agent.SetDestination(outsideFairPoint);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Diag][EnemyTarget] Failed to move destination to practice edge. context=" + context + " enemy=" + enemy.name + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Points every destination field and the agent at the clamped chase point, with the player
        /// set as target, and logs any failure with the caller's context instead of throwing.
        /// </summary>
        private static void SetEnemyTargetPlayer(EnemyAI enemy, PlayerControllerB player, string context)
        {
            if (enemy == null || player == null)
                return;

            try
            {
                // The clamped point is computed once, before any field writes, so all the writes
                // below use the same destination.
                Vector3 playerPosition = player.transform.position;
                Vector3 outsideFairPoint = GetPracticeChaseDestination(playerPosition);

                SetFieldOrPropertyValue(enemy, "targetPlayer", player);
                SetBoolFieldIfExists(enemy, "lostPlayerInChase", false);
                SetBoolFieldIfExists(enemy, "movingTowardsTargetPlayer", true);
                SetBoolFieldIfExists(enemy, "moveTowardsDestination", true);
                SetVector3FieldIfExists(enemy, "destination", outsideFairPoint);
                SetVector3FieldIfExists(enemy, "previousDestination", outsideFairPoint);
                // serverPosition is set to where the enemy stands now, so it matches the enemy's
                // current position.
                SetVector3FieldIfExists(enemy, "serverPosition", enemy.transform.position);
                // Zeroed refresh intervals let the next vanilla update re-evaluate the destination
                // at once; fields the enemy type lacks are skipped.
                SetFloatFieldIfExists(enemy, "setDestinationToPlayerInterval", 0f);
                SetFloatFieldIfExists(enemy, "updateDestinationInterval", 0f);
                SetFloatFieldIfExists(enemy, "refreshDestinationInterval", 0f);

                // Looked up by exact signature; if SetMovingTowardsTargetPlayer(PlayerControllerB)
                // is not found, only the field writes take effect.
                MethodInfo setTowardsPlayer = AccessTools.Method(typeof(EnemyAI), "SetMovingTowardsTargetPlayer", new Type[] { typeof(PlayerControllerB) });
                if (setTowardsPlayer != null)
                    setTowardsPlayer.Invoke(enemy, new object[] { player });

                // The flags and destination are written again because the invoked method can
                // change them.
                SetBoolFieldIfExists(enemy, "movingTowardsTargetPlayer", true);
                SetBoolFieldIfExists(enemy, "moveTowardsDestination", true);
                SetVector3FieldIfExists(enemy, "destination", outsideFairPoint);

                TryCallEnemySetDestination(enemy, outsideFairPoint);

                // Some enemies overwrite their destination after SetMovingTowardsTargetPlayer.
                // Put the fair destination back after the call as a last pass.
                SetBoolFieldIfExists(enemy, "movingTowardsTargetPlayer", true);
                SetBoolFieldIfExists(enemy, "moveTowardsDestination", true);
                SetVector3FieldIfExists(enemy, "destination", outsideFairPoint);
                SetVector3FieldIfExists(enemy, "previousDestination", outsideFairPoint);

                // Force NavMesh refresh for enemies that primarily use agent destination.
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                    agent.SetDestination(outsideFairPoint);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Diag][EnemyTarget] Failed to set target. context=" + context + " enemy=" + enemy.name + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Calls the first SetDestinationToPosition overload whose first parameter is a Vector3, so
        /// the enemy's own destination logic runs as well as the field writes. Any failure is
        /// swallowed.
        /// </summary>
        private static void TryCallEnemySetDestination(EnemyAI enemy, Vector3 destination)
        {
            if (enemy == null)
                return;

            try
            {
                MethodInfo setDestination = null;
                foreach (MethodInfo method in typeof(EnemyAI).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (method.Name != "SetDestinationToPosition")
                        continue;

                    ParameterInfo[] parms = method.GetParameters();
                    if (parms.Length >= 1 && parms[0].ParameterType == typeof(Vector3))
                    {
                        setDestination = method;
                        break;
                    }
                }

                if (setDestination == null)
                    return;

                // Extra parameters get neutral values: false, 0, 0f, or the type default. Any
                // Vector3 slot gets the destination.
                ParameterInfo[] parameters = setDestination.GetParameters();
                object[] args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type parameterType = parameters[i].ParameterType;
                    if (parameterType == typeof(Vector3)) args[i] = destination;
                    else if (parameterType == typeof(bool)) args[i] = false;
                    else if (parameterType == typeof(float)) args[i] = 0f;
                    else if (parameterType == typeof(int)) args[i] = 0;
                    else args[i] = GetDefaultValue(parameterType);
                }

                setDestination.Invoke(enemy, args);
            }
            catch { }
        }

        /// <summary>
        /// Prefers the game's SwitchToBehaviourState so its transition side effects run, and writes
        /// the index field directly only when that method is missing or throws.
        /// </summary>
        private static void SwitchEnemyBehaviourState(EnemyAI enemy, int state, string context)
        {
            if (enemy == null)
                return;

            try
            {
                int before = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
                // Returns early when the index already matches, so transition side effects are not
                // repeated. Because a missing field reads as 0, a request for state 0 also returns
                // here.
                if (before == state)
                    return;

                MethodInfo? switchMethod = AccessTools.Method(typeof(EnemyAI), "SwitchToBehaviourState", new Type[] { typeof(int) });
                if (switchMethod != null)
                {
                    switchMethod.Invoke(enemy, new object[] { state });
                }
                else
                {
                    SetIntFieldIfExists(enemy, "currentBehaviourStateIndex", state);
                }
            }
            catch (Exception ex)
            {
                // The direct write is also the recovery when the invoked switch throws, and only
                // this path is logged.
                SetIntFieldIfExists(enemy, "currentBehaviourStateIndex", state);
                Plugin.Log.LogWarning($"[Diag][EnemyState] Switch state fallback used. context={context} state={state} enemy={enemy.name} error={ex.Message}");
            }
        }

        /// <summary>
        /// Value types get their zeroed instance and reference types get null. If construction
        /// fails the result is null.
        /// </summary>
        private static object GetDefaultValue(Type type)
        {
            try { return type.IsValueType ? Activator.CreateInstance(type)! : null!; }
            catch { return null!; }
        }

        /// <summary>
        /// A missing member, a null value or a failed conversion all give 0, so callers cannot tell
        /// a real 0 from an absent field. Non-int values such as enums or bools go through
        /// Convert.ToInt32, so true becomes 1.
        /// </summary>
        private static int GetIntFieldOrPropertyValue(object target, string name)
        {
            try
            {
                object value = GetFieldOrPropertyValue(target, name);
                if (value == null) return 0;
                if (value is int i) return i;
                return Convert.ToInt32(value);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Same rules as the int reader: a missing, null or unconvertible value gives 0f.
        /// </summary>
        private static float GetFloatFieldOrPropertyValue(object target, string name)
        {
            try
            {
                object value = GetFieldOrPropertyValue(target, name);
                if (value == null) return 0f;
                if (value is float f) return f;
                return Convert.ToSingle(value);
            }
            catch { return 0f; }
        }

        /// <summary>
        /// This helper and the two after it switch a referenced object on or off by field name, and
        /// do nothing when the field is absent, null or of another type.
        /// </summary>
        private static void SetGameObjectFieldActiveIfExists(object target, string fieldName, bool active)
        {
            try
            {
                object value = GetFieldOrPropertyValue(target, fieldName);
                if (value is GameObject go) go.SetActive(active);
            }
            catch { }
        }

        private static void SetTransformFieldGameObjectActiveIfExists(object target, string fieldName, bool active)
        {
            try
            {
                object value = GetFieldOrPropertyValue(target, fieldName);
                if (value is Transform t && t.gameObject != null) t.gameObject.SetActive(active);
            }
            catch { }
        }

        private static void SetAnimatorFieldGameObjectActiveIfExists(object target, string fieldName, bool active)
        {
            try
            {
                object value = GetFieldOrPropertyValue(target, fieldName);
                if (value is Animator animator && animator.gameObject != null) animator.gameObject.SetActive(active);
            }
            catch { }
        }

        /// <summary>
        /// Only calls SetBool when the controller declares a Bool parameter with this exact name.
        /// Missing or differently typed parameters are skipped, and a null animator is absorbed by
        /// the catch.
        /// </summary>
        private static void SetAnimatorBoolIfExists(Animator animator, string name, bool value)
        {
            try
            {
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == name)
                    {
                        animator.SetBool(name, value);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike the Maneater helper, Initialize is called on every call, so a guard that is
        /// already attached is re-bound to this enemy.
        /// </summary>
        private static void AttachTulipBoundaryGuardIfNeeded(EnemyAI enemy, string context)
        {
            if (!IsTulipEnemy(enemy))
                return;

            try
            {
                PracticeTulipBoundaryGuard guard = enemy.GetComponent<PracticeTulipBoundaryGuard>();
                if (guard == null)
                {
                    guard = enemy.gameObject.AddComponent<PracticeTulipBoundaryGuard>();
                    Plugin.Log.LogInfo("[TulipDiag][Guard] Attached Tulip boundary guard component. context=" + context + " enemy=" + enemy.name);
                }

                guard.Initialize(enemy);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[TulipDiag][Guard] Failed to attach Tulip boundary guard. context=" + context + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Two bands are checked. Being slightly outside the area, more than 0.25 below the floor
        /// or more than 4 above it triggers a return. Being beyond 4 past the edge, more than 2
        /// below or more than 10 above sends the snake to its respawn slot instead of the nearest
        /// inside point.
        /// </summary>
        internal static void EnforceTulipBoundaryGuardFromComponent(EnemyAI enemy, string context)
        {
            if (!PracticeActive || !ArenaCreated || !TulipBoundaryGuardEnabled || enemy == null || !IsTulipEnemy(enemy) || IsEnemyDead(enemy))
                return;

            Vector3 pos = enemy.transform.position;
            Vector3 local = pos - EnemyAreaCenter;
            float localX = Vector3.Dot(local, EnemyAreaRight);
            float localZ = Vector3.Dot(local, EnemyAreaForward);
            // For example, with a half size of 10: local x 9.5 is outside (over 9.25) and gets
            // clamped back in place, while local x 15 is past 14 and goes to the respawn point.
            float insideHalf = EnemyAreaHalfSize - 0.75f;
            float badHalf = EnemyAreaHalfSize + 4.0f;
            bool outside = localX < -insideHalf || localX > insideHalf || localZ < -insideHalf || localZ > insideHalf;
            bool farOutside = localX < -badHalf || localX > badHalf || localZ < -badHalf || localZ > badHalf;
            bool underFloor = pos.y < GetEnemyFloorY() - 0.25f;
            bool deepUnderFloor = pos.y < GetEnemyFloorY() - 2.0f;
            bool tooHigh = pos.y > GetEnemyFloorY() + 4.0f;
            bool absurdHigh = pos.y > GetEnemyFloorY() + 10.0f;
            // Positions inside the area and the height band return before any logging or motion
            // changes.
            if (!outside && !underFloor && !tooHigh)
                return;

            int idx = SpawnedEnemies.IndexOf(enemy);
            // An enemy not in SpawnedEnemies uses respawn slot 0.
            if (idx < 0) idx = 0;
            Vector3 fairRespawn = farOutside || deepUnderFloor || absurdHigh ? GetEnemyRespawnPoint(idx) : ClampPointInsideEnemyArea(pos);

            // Momentum is cleared first, so the snake does not carry its old velocity out again
            // after it is moved.
            ResetTulipMotion(enemy);
            Plugin.Log.LogInfo($"[TulipDiag][GuardComponent] Returning Tulip Snake. context={context} outside={outside} farOutside={farOutside} underFloor={underFloor} deepUnderFloor={deepUnderFloor} tooHigh={tooHigh} absurdHigh={absurdHigh} pos={FormatVector3(pos)} target={FormatVector3(fairRespawn)} localX={localX:F2} localZ={localZ:F2}");
            MoveEnemyToPoint(enemy, fairRespawn, true);
        }

        /// <summary>
        /// Each step has its own try, so a failure in the rigidbody pass still lets the agent reset
        /// and the serverPosition sync run.
        /// </summary>
        private static void ResetTulipMotion(EnemyAI enemy)
        {
            if (enemy == null)
                return;

            try
            {
                // Inactive children are included. Kinematic bodies are skipped because their
                // velocity is not driven by physics.
                foreach (Rigidbody rb in enemy.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (rb == null) continue;
                    if (!rb.isKinematic)
                    {
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                }
            }
            catch { }

            try
            {
                NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }
            }
            catch { }

            // serverPosition is set to where the body stands at this point.
            SetVector3FieldIfExists(enemy, "serverPosition", enemy.transform.position);
        }

        /// <summary>
        /// Always logs once. Only when TulipContinuousCollisionDiagnostics is on does it switch
        /// every rigidbody to continuous collision and interpolation and log again afterwards.
        /// </summary>
        private static void ConfigureTulipSnakeDiagnosticsIfNeeded(EnemyAI enemy, string context)
        {
            if (!IsTulipEnemy(enemy))
                return;

            LogTulipDiagnostics(enemy, context + " before optional physics", true);

            if (!TulipContinuousCollisionDiagnostics)
                return;

            try
            {
                foreach (Rigidbody rb in enemy.GetComponentsInChildren<Rigidbody>(true))
                {
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    rb.interpolation = RigidbodyInterpolation.Interpolate;
                }
                Plugin.Log.LogInfo("[TulipDiag][Rigidbody] Applied ContinuousDynamic/Interpolate to Tulip Snake. context=" + context);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[TulipDiag][Rigidbody] Failed to apply Tulip physics diagnostics: " + ex.Message);
            }

            LogTulipDiagnostics(enemy, context + " after optional physics", true);
        }

        /// <summary>
        /// Gives "null", an array length, a collection count, or the type name for anything else.
        /// </summary>
        private static string DescribeArrayCount(object obj)
        {
            if (obj == null)
                return "null";
            if (obj is Array arr)
                return arr.Length.ToString();
            if (obj is System.Collections.ICollection col)
                return col.Count.ToString();
            return obj.GetType().Name;
        }

        /// <summary>
        /// Counts include inactive children; an exception becomes the returned text instead of
        /// being thrown.
        /// </summary>
        private static string DescribeEnemyPickupComponents(EnemyAI enemy)
        {
            if (enemy == null)
                return "enemy=null";

            try
            {
                GrabbableObject[] grabbables = enemy.GetComponentsInChildren<GrabbableObject>(true);
                InteractTrigger[] triggers = enemy.GetComponentsInChildren<InteractTrigger>(true);
                return $"grabbables={grabbables.Length} triggers={triggers.Length} colliders={DescribeColliderSummary(enemy.gameObject)}";
            }
            catch (Exception ex)
            {
                return "error:" + ex.Message;
            }
        }

        /// <summary>
        /// At most five bodies are described. With seven, the text lists five and ends with " | +2
        /// more".
        /// </summary>
        private static string DescribeRigidbody(GameObject root)
        {
            if (root == null) return "root=null";
            try
            {
                Rigidbody[] rbs = root.GetComponentsInChildren<Rigidbody>(true);
                if (rbs == null || rbs.Length == 0) return "none";

                StringBuilder sb = new StringBuilder();
                int count = Mathf.Min(rbs.Length, 5);
                for (int i = 0; i < count; i++)
                {
                    Rigidbody rb = rbs[i];
                    if (i > 0) sb.Append(" | ");
                    sb.Append($"{rb.gameObject.name}:kin={rb.isKinematic},grav={rb.useGravity},detect={rb.collisionDetectionMode},interp={rb.interpolation},vel={FormatVector3(rb.velocity)}");
                }
                if (rbs.Length > count) sb.Append($" | +{rbs.Length - count} more");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "rb-error:" + ex.Message;
            }
        }

        /// <summary>
        /// The log text names this a prefix: true lets SetJesterInitialValues run and false blocks
        /// it. Outside practice, for other enemies or for dead ones it always allows.
        /// </summary>
        internal static bool ShouldAllowJesterSetInitialValues(EnemyAI enemy)
        {
            if (!PracticeActive || !JesterPracticeNoResetEnabled || enemy == null || !IsJesterLike(enemy) || IsEnemyDead(enemy))
                return true;

            int id = enemy.GetInstanceID();
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            bool animatorPopped = IsAnimatorBoolTrue(enemy, "poppedOut");
            // Any one of three signals counts as popped: the tracked ID set, a behaviour state
            // index of 2 or higher, or the animator's poppedOut bool.
            bool hasPopped = JesterPracticePoppedIds.Contains(id) || state >= 2 || animatorPopped;

            if (!hasPopped)
            {
                Plugin.Log.LogInfo($"[JesterDiag] Allowing pre-pop SetJesterInitialValues. id={id} state={state} crankStarted={JesterCrankStartedIds.Contains(id)} begin={GetFieldOrPropertyValue(enemy, "beginCrankingTimer")} pop={GetFieldOrPropertyValue(enemy, "popUpTimer")}");
                return true;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            Plugin.Log.LogWarning($"[JesterDiag][RECOVER] Blocking post-pop SetJesterInitialValues. id={id} state={state} animatorPopped={animatorPopped} trackedPopped={JesterPracticePoppedIds.Contains(id)}");
            LogJesterSequenceDiagnostic(enemy, "post-pop SetJesterInitialValues prefix BEFORE recovery", true);
            // A blocked reset is followed by recovery of the popped state here, so the Jester
            // continues from its popped state.
            RecoverPoppedJesterState(enemy, localPlayer, "SetJesterInitialValues prefix detected post-pop reset");
            return false;
        }

        /// <summary>
        /// Records that initialization has run, which TryStartJesterCrankAfterInitialization needs
        /// before it starts cranking.
        /// </summary>
        internal static void OnJesterSetInitialValuesPostfix(EnemyAI enemy)
        {
            if (!PracticeActive || enemy == null || !IsJesterLike(enemy) || IsEnemyDead(enemy))
                return;

            int id = enemy.GetInstanceID();
            JesterInitializationSeenIds.Add(id);

            Plugin.Log.LogInfo($"[JesterDiag] SetJesterInitialValues completed. id={id} state={GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} begin={GetFieldOrPropertyValue(enemy, "beginCrankingTimer")} pop={GetFieldOrPropertyValue(enemy, "popUpTimer")} turningCrank={GetAnimatorParameterValue(enemy, "turningCrank")} poppedOut={GetAnimatorParameterValue(enemy, "poppedOut")}");
            LogJesterSequenceDiagnostic(enemy, "SetJesterInitialValues postfix", true);

            // Initialization that finds the Jester already popped is recovered at once, and the
            // assist component is ensured in both cases.
            if (IsAnimatorBoolTrue(enemy, "poppedOut") || GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex") >= 2)
            {
                RecoverPoppedJesterState(enemy, GameNetworkManager.Instance?.localPlayerController, "SetJesterInitialValues postfix observed popped state");
            }

            EnsureJesterSequenceAssistComponent(enemy);
        }

        /// <summary>
        /// Returns true only when it has just requested state 1. The Jester must be marked
        /// pre-crank, not yet started, and initialized.
        /// </summary>
        internal static bool TryStartJesterCrankAfterInitialization(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsJesterLike(enemy) || IsEnemyDead(enemy))
                return false;

            int id = enemy.GetInstanceID();
            if (!JesterPracticePreCrankIds.Contains(id) || JesterCrankStartedIds.Contains(id))
                return false;

            // Without an observed initialization, vanilla timers above 0.01 are taken as proof of
            // it. If both timers are at or below 0.01, cranking waits.
            if (!JesterInitializationSeenIds.Contains(id))
            {
                float begin = GetFloatFieldOrDefault(enemy, "beginCrankingTimer", 0f);
                float pop = GetFloatFieldOrDefault(enemy, "popUpTimer", 0f);
                if (begin <= 0.01f && pop <= 0.01f)
                    return false;

                JesterInitializationSeenIds.Add(id);
                Plugin.Log.LogInfo($"[JesterDiag] Initialization inferred from vanilla timers. id={id} begin={begin:F3} pop={pop:F3} context={context}");
            }

            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            // A Jester already at state 2 or higher is marked popped and armed for reset blocking,
            // and no crank is started.
            if (state >= 2)
            {
                JesterPracticePoppedIds.Add(id);
                JesterPracticeNoResetArmedIds.Add(id);
                return false;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (CanEnemyPracticeTargetLocalPlayer(enemy, localPlayer))
            {
                SetEnemyTargetPlayer(enemy, localPlayer, context + " Jester crank target");
            }

            LogJesterSequenceDiagnostic(enemy, context + " BEFORE start state1", true);
            // The ID is marked started before the switch, so a later call never switches again
            // even if the switch fell back to a direct write.
            JesterCrankStartedIds.Add(id);
            SwitchEnemyBehaviourState(enemy, 1, context + " Jester begin genuine crank");
            LogJesterSequenceDiagnostic(enemy, context + " AFTER start state1", true);
            return true;
        }

        /// <summary>
        /// A one-time fallback for when initialization was never seen: it skips when timers show
        /// that vanilla already ran, and otherwise invokes SetJesterInitialValues itself. The ID is
        /// not added to JesterInitializationSeenIds here.
        /// </summary>
        internal static void TryPrimeJesterInitializationIfMissing(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsJesterLike(enemy) || IsEnemyDead(enemy))
                return;

            int id = enemy.GetInstanceID();
            if (JesterInitializationSeenIds.Contains(id) || JesterCrankStartedIds.Contains(id))
                return;

            float beginCrankingTimer = GetFloatFieldOrDefault(enemy, "beginCrankingTimer", 0f);
            float popUpTimer = GetFloatFieldOrDefault(enemy, "popUpTimer", 0f);
            if (beginCrankingTimer > 0.01f || popUpTimer > 0.01f)
            {
                JesterInitializationSeenIds.Add(id);
                Plugin.Log.LogInfo($"[JesterDiag] Prime skipped; vanilla timers already initialized. id={id} begin={beginCrankingTimer:F3} pop={popUpTimer:F3} context={context}");
                return;
            }

            try
            {
                // The overload with the fewest parameters is chosen, and each argument uses its
                // declared default or the type default.
                MethodInfo? method = enemy.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "SetJesterInitialValues")
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();

                if (method == null)
                {
                    Plugin.Log.LogWarning($"[JesterDiag] SetJesterInitialValues method not found while priming. id={id} context={context}");
                    return;
                }

                object[] args = method.GetParameters()
                    .Select(p => p.HasDefaultValue ? p.DefaultValue! : GetDefaultValue(p.ParameterType)!)
                    .ToArray();

                Plugin.Log.LogWarning($"[JesterDiag] Initial SetJesterInitialValues was not observed in time; invoking once as diagnostic recovery. id={id} signature={DescribeMethodSignature(method)} context={context}");
                method.Invoke(enemy, args);
            }
            catch (Exception ex)
            {
                // Reflection wraps the method's own exception in a TargetInvocationException, so
                // the inner one is unwrapped to log the real error and stack.
                Exception inner = (ex is TargetInvocationException tie && tie.InnerException != null) ? tie.InnerException! : ex;
                Plugin.Log.LogWarning($"[JesterDiag] Diagnostic initialization prime failed. id={id} context={context} error={inner.GetType().Name}: {inner.Message}\n{inner.StackTrace}");
            }
        }
    }
}
