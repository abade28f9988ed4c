using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Tries every instance overload named methodName, fewest parameters first, and invokes the
        /// first one whose arguments can all be filled. A player-compatible parameter gets the
        /// player, Vector3 gets the player's position, float gets the enemy-to-player distance,
        /// bool gets true, and an int whose name contains "player" gets the client id. Returns true
        /// after the first call that does not throw.
        /// </summary>
        private static bool TryInvokeEnemyMethodWithPlayerArguments(EnemyAI enemy, string methodName, PlayerControllerB player, string tag, string context)
        {
            if (enemy == null) return false;
            try
            {
                var methods = enemy.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == methodName && !m.IsStatic)
                    .OrderBy(m => m.GetParameters().Length)
                    .ToList();
                if (methods.Count == 0)
                {
                    return false;
                }
                foreach (var method in methods)
                {
                    try
                    {
                        var parameters = method.GetParameters();
                        object[] args = new object[parameters.Length];
                        bool ok = true;
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            var pt = parameters[i].ParameterType;
                            var name = parameters[i].Name ?? "";
                            // The player-type test runs first, so a parameter declared as object
                            // or another base of PlayerControllerB also receives the player.
                            // Without a player, Vector3 falls back to the enemy's own position and
                            // float falls back to 0.
                            if (player != null && pt.IsInstanceOfType(player)) args[i] = player;
                            else if (pt == typeof(Vector3)) args[i] = player != null ? player.transform.position : enemy.transform.position;
                            else if (pt == typeof(float)) args[i] = player != null ? Vector3.Distance(enemy.transform.position, player.transform.position) : 0f;
                            else if (pt == typeof(bool)) args[i] = true;
                            else if (pt == typeof(int) && player != null && name.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0) args[i] = (int)player.playerClientId;
                            else if (parameters[i].HasDefaultValue) args[i] = parameters[i].DefaultValue;
                            else if (pt.IsValueType) args[i] = Activator.CreateInstance(pt);
                            else if (!pt.IsByRef) args[i] = null;
                            else { ok = false; break; }
                        }
                        // A by-ref parameter with no default cannot be filled, so this overload is
                        // skipped and the next one is tried.
                        if (!ok) continue;
                        method.Invoke(enemy, args);
                        // Stops at the first overload that runs, so no later overload is ever
                        // invoked.
                        return true;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Reached only when reflection enumeration fails. Exceptions from individual
                // overloads are caught per candidate above.
                Plugin.Log.LogWarning($"[{tag}] player-aware invoke failed method={methodName} id={enemy.GetInstanceID()} context={context} error={ex.GetType().Name}: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Same overload search, but every bool parameter gets preferredBool and nothing is filled
        /// from a player. Each failed candidate is logged before the next one is tried.
        /// </summary>
        private static bool TryInvokeEnemyMethodFlexible(EnemyAI enemy, string methodName, bool preferredBool, string tag, string context)
        {
            if (enemy == null)
            {
                return false;
            }
            try
            {
                var methods = enemy.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == methodName && !m.IsStatic)
                    .OrderBy(m => m.GetParameters().Length)
                    .ToList();
                if (methods.Count == 0)
                {
                    Plugin.Log.LogWarning($"[{tag}] Flexible method not found: {methodName}. type={enemy.GetType().FullName} context={context}");
                    return false;
                }
                foreach (var method in methods)
                {
                    try
                    {
                        var parameters = method.GetParameters();
                        object[] args = new object[parameters.Length];
                        bool canInvoke = true;
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            var pt = parameters[i].ParameterType;
                            if (pt == typeof(bool))
                            {
                                args[i] = preferredBool;
                            }
                            else if (parameters[i].HasDefaultValue)
                            {
                                args[i] = parameters[i].DefaultValue;
                            }
                            else if (pt.IsValueType)
                            {
                                args[i] = Activator.CreateInstance(pt);
                            }
                            else if (!pt.IsByRef)
                            {
                                args[i] = null;
                            }
                            else
                            {
                                canInvoke = false;
                                break;
                            }
                        }
                        if (!canInvoke)
                        {
                            continue;
                        }
                        method.Invoke(enemy, args);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // MethodInfo.Invoke wraps exceptions thrown inside the target in
                        // TargetInvocationException. Unwrapping puts the enemy method's own error
                        // in the log.
                        Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                        Plugin.Log.LogWarning($"[{tag}] Flexible invoke candidate failed: {DescribeMethodSignature(method)} id={enemy.GetInstanceID()} context={context} error={inner.GetType().Name}: {inner.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[{tag}] Flexible invoke enumeration failed: {methodName} error={ex.GetType().Name}: {ex.Message}");
            }
            return false;
        }

        private static bool TryInvokeZeroArgEnemyMethod(EnemyAI enemy, string methodName, string tag, string context)
        {
            if (enemy == null)
            {
                return false;
            }
            try
            {
                // Passing Type.EmptyTypes selects only the parameterless overload, so other
                // overloads with the same name are never picked.
                var method = enemy.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    Plugin.Log.LogWarning($"[{tag}] Zero-arg method not found: {methodName}. type={enemy.GetType().FullName} context={context}");
                    return false;
                }
                method.Invoke(enemy, null);
                Plugin.Log.LogInfo($"[{tag}] Invoked {DescribeMethodSignature(method)}. id={enemy.GetInstanceID()} context={context}");
                return true;
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                Plugin.Log.LogWarning($"[{tag}] Invoke {methodName} failed. id={enemy.GetInstanceID()} context={context} error={inner.GetType().Name}: {inner.Message}\n{inner.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Adds the component at most once per GameObject and re-runs Initialize on every call, so
        /// repeated calls refresh it rather than stacking copies.
        /// </summary>
        private static void EnsureOldBirdWakeAssistComponent(EnemyAI enemy)
        {
            if (enemy == null || !IsOldBirdLike(enemy))
            {
                return;
            }
            var existing = enemy.GetComponent<PracticeOldBirdWakeAssist>();
            if (existing == null)
            {
                existing = enemy.gameObject.AddComponent<PracticeOldBirdWakeAssist>();
            }
            existing.Initialize(enemy);
        }

        /// <summary>
        /// Practice sight check. The eye sits 3.4 units above the enemy pivot and the target 1.4
        /// units above the player's feet. The cone is tested on the horizontal plane only, so pitch
        /// is ignored; a halfAngle of 70 gives a 140° wide cone.
        /// </summary>
        private static bool HasClearPracticeSightToPlayer(EnemyAI enemy, PlayerControllerB player, float maxDistance, float halfAngle)
        {
            if (enemy == null || player == null)
            {
                return false;
            }
            Vector3 enemyEye = enemy.transform.position + Vector3.up * 3.4f;
            Vector3 targetPoint = player.transform.position + Vector3.up * 1.4f;
            Vector3 rawToPlayer = targetPoint - enemyEye;
            float distance = rawToPlayer.magnitude;
            // Rejects coincident points and anything beyond maxDistance.
            if (distance <= 0.01f || distance > maxDistance)
            {
                return false;
            }
            Vector3 forward = enemy.transform.forward;
            Vector3 flatForward = forward;
            Vector3 flatToPlayer = rawToPlayer;
            flatForward.y = 0f;
            flatToPlayer.y = 0f;
            // If either flattened vector is near zero, for example when the player is directly
            // above, the cone test is skipped and the raycast alone decides.
            if (flatForward.sqrMagnitude > 0.001f && flatToPlayer.sqrMagnitude > 0.001f && Vector3.Angle(flatForward, flatToPlayer) > halfAngle)
            {
                return false;
            }
            try
            {
                // Hits on all layers count, and triggers are ignored. Colliders inside the enemy's
                // or the player's hierarchy are passed over; any other collider blocks sight.
                RaycastHit[] hits = Physics.RaycastAll(enemyEye, rawToPlayer.normalized, distance, ~0, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
                {
                    Collider collider = hit.collider;
                    if (collider == null)
                    {
                        continue;
                    }
                    Transform colliderTransform = collider.transform;
                    if (colliderTransform != null && (colliderTransform.IsChildOf(enemy.transform) || colliderTransform.IsChildOf(player.transform)))
                    {
                        continue;
                    }
                    return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Finds the first method named PlayerIsTargetable, searching up the type hierarchy.
        /// PlayerControllerB parameters get the player, bools get false, and the rest get defaults.
        /// Returns true when the call ran. result holds the returned bool, or false for any other
        /// return type, and detail holds a log string.
        /// </summary>
        private static bool TryInvokePlayerIsTargetableProbe(EnemyAI enemy, PlayerControllerB player, out bool result, out string detail)
        {
            result = false;
            detail = "not-run";
            if (enemy == null || player == null)
            {
                return false;
            }
            try
            {
                MethodInfo method = null;
                Type type = enemy.GetType();
                while (type != null && method == null)
                {
                    // Walking BaseType also reaches private methods declared on base classes,
                    // which GetMethods on the derived type does not return. If several overloads
                    // exist on one level, FirstOrDefault takes whichever comes first.
                    method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == "PlayerIsTargetable");
                    type = type.BaseType;
                }
                if (method == null)
                {
                    detail = "method-not-found";
                    return false;
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(PlayerControllerB))
                    {
                        args[i] = player;
                    }
                    else if (parameters[i].ParameterType == typeof(bool))
                    {
                        args[i] = false;
                    }
                    else if (parameters[i].HasDefaultValue)
                    {
                        args[i] = parameters[i].DefaultValue;
                    }
                    else
                    {
                        args[i] = GetDefaultValue(parameters[i].ParameterType);
                    }
                }
                object value = method.Invoke(enemy, args);
                if (value is bool boolValue)
                {
                    result = boolValue;
                }
                detail = DescribeMethodSignature(method) + " => " + FormatDiagnosticValue(value);
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Invokes GetAllPlayersInLineOfSightNonAlloc and returns its int result, or -1 when the
        /// method is missing, throws or returns a non-int.
        /// </summary>
        private static int TryInvokeForestGiantRawLosProbe(EnemyAI enemy, Transform eye, int layerMask, out string detail)
        {
            detail = "not-run";
            if (enemy == null || eye == null)
            {
                return -1;
            }
            try
            {
                MethodInfo method = null;
                Type type = enemy.GetType();
                while (type != null && method == null)
                {
                    method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == "GetAllPlayersInLineOfSightNonAlloc");
                    type = type.BaseType;
                }
                if (method == null)
                {
                    detail = "method-not-found";
                    return -1;
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                int floatIndex = 0;
                int intIndex = 0;
                for (int i = 0; i < parameters.Length; i++)
                {
                    string name = (parameters[i].Name ?? "").ToLowerInvariant();
                    Type pt = parameters[i].ParameterType;
                    if (pt == typeof(float))
                    {
                        // Parameters are matched by name first: range/distance gets 50, proximity
                        // gets 3, width/angle gets 70, mask/layer gets layerMask.
                        if (name.Contains("range") || name.Contains("distance")) args[i] = 50f;
                        else if (name.Contains("proximity")) args[i] = 3f;
                        else args[i] = floatIndex++ == 0 ? 50f : 3f;
                    }
                    else if (pt == typeof(int))
                    {
                        if (name.Contains("width") || name.Contains("angle")) args[i] = 70;
                        else if (name.Contains("mask") || name.Contains("layer")) args[i] = layerMask;
                        else args[i] = intIndex++ == 0 ? 70 : layerMask;
                    }
                    else if (pt == typeof(Transform))
                    {
                        args[i] = eye;
                    }
                    else if (pt == typeof(bool))
                    {
                        args[i] = false;
                    }
                    else if (parameters[i].HasDefaultValue)
                    {
                        args[i] = parameters[i].DefaultValue;
                    }
                    else
                    {
                        args[i] = GetDefaultValue(pt);
                    }
                }
                object value = method.Invoke(enemy, args);
                int result = value is int i32 ? i32 : -1;
                detail = DescribeMethodSignature(method) + " args=[" + string.Join(",", args.Select(a => FormatDiagnosticValue(a))) + "] => " + FormatDiagnosticValue(value);
                return result;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ":" + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Starts a forest giant's chase when the game's own sight check misses a visible player.
        /// Runs at most every 0.2 s per enemy instance. The game's LookForPlayers gets the first
        /// chance; a chase is forced only if that did not pick this player and there is clear sight
        /// within 42 units and a 70° half-angle.
        /// </summary>
        internal static void MaintainForestGiantVisionAssist(EnemyAI enemy, PlayerControllerB player, string context)
        {
            if (enemy == null || !IsForestGiantLike(enemy) || IsEnemyDead(enemy) || !CanEnemyPracticeTargetLocalPlayer(enemy, player))
            {
                return;
            }
            if (GetBoolFieldOrPropertyValue(enemy, "inSpecialAnimation"))
            {
                return;
            }
            int id = enemy.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            if (ForestGiantVisionAssistNextTimes.TryGetValue(id, out float nextTime) && now < nextTime)
            {
                return;
            }
            // The next time is stored before the state checks, so early returns below still wait
            // out the 0.2 s.
            ForestGiantVisionAssistNextTimes[id] = now + 0.2f;
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            object chasing = GetFieldOrPropertyValue(enemy, "chasingPlayer");
            object watching = GetFieldOrPropertyValue(enemy, "watchingPlayer");
            // State 1 is the index this method switches to for a chase, so an enemy already in it
            // is left alone.
            if (chasing == player || watching == player || state == 1)
            {
                return;
            }
            TryInvokeZeroArgEnemyMethod(enemy, "LookForPlayers", "ForestGiantFix", context + " LookForPlayers");
            // Re-read because LookForPlayers may have set these fields.
            chasing = GetFieldOrPropertyValue(enemy, "chasingPlayer");
            watching = GetFieldOrPropertyValue(enemy, "watchingPlayer");
            state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            if (chasing == player || watching == player || state == 1)
            {
                return;
            }
            if (!HasClearPracticeSightToPlayer(enemy, player, 42f, 70f))
            {
                return;
            }
            // Order: chase fields, target, state switch, client RPC, animator flag, then the nav
            // destination.
            SetFieldOrPropertyValue(enemy, "chasingPlayer", player);
            SetBoolFieldIfExists(enemy, "lostPlayerInChase", false);
            SetEnemyTargetPlayer(enemy, player, context + " giant LOS bridge target");
            SwitchEnemyBehaviourState(enemy, 1, context + " giant LOS bridge chase");
            TryInvokeZeroArgEnemyMethod(enemy, "HasFoundPlayerInChaseClientRpc", "ForestGiantFix", context + " HasFoundPlayerInChaseClientRpc");
            // Includes animators on inactive children but skips disabled animators.
            foreach (Animator animator in enemy.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null || !animator.enabled)
                {
                    continue;
                }
                TrySetAnimatorBoolIfExistsSilent(animator, "Chasing", true);
            }
            NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // Unity reports an error when SetDestination is called on an agent that is not on
                // a NavMesh, hence the isOnNavMesh check.
                agent.SetDestination(GetPracticeChaseDestination(player.transform.position));
            }
            string log = $"LOS bridge started chase id={id} dist={Vector3.Distance(enemy.transform.position, player.transform.position):F2} state={GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} chasing={DescribeObject(GetFieldOrPropertyValue(enemy, "chasingPlayer"))}";
            Plugin.Log.LogWarning("[ForestGiantFix][SIGHT] " + log);
        }

        /// <summary>
        /// Repairs a frozen locomotion blend. When the agent moves at 0.15 or more and Chasing is
        /// true, but VelocityX and VelocityY both stay under 0.03 for two consecutive calls, the
        /// agent's local velocity scaled by agent.speed is written into both parameters.
        /// </summary>
        internal static void MaintainForestGiantAnimatorMotionAssist(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsForestGiantLike(enemy) || IsEnemyDead(enemy))
            {
                return;
            }
            if (GetBoolFieldOrPropertyValue(enemy, "inSpecialAnimation"))
            {
                return;
            }
            NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }
            float speed = agent.velocity.magnitude;
            if (speed < 0.15f)
            {
                // A near-stationary agent resets the counter, so standing still never counts
                // toward a freeze.
                ForestGiantZeroAnimatorMotionFrames[enemy.GetInstanceID()] = 0;
                return;
            }
            // Only the first enabled animator is examined and corrected.
            Animator animator = enemy.GetComponentsInChildren<Animator>(true)
                .FirstOrDefault(a => a != null && a.enabled);
            if (animator == null)
            {
                return;
            }
            bool hasX = TryGetAnimatorFloat(animator, "VelocityX", out float oldX);
            bool hasY = TryGetAnimatorFloat(animator, "VelocityY", out float oldY);
            bool hasChasing = false;
            try
            {
                hasChasing = animator.parameters.FirstOrDefault(p => p.name == "Chasing" && p.type == AnimatorControllerParameterType.Bool) != null && animator.GetBool("Chasing");
            }
            catch { }
            if (!hasX || hasY == false || !hasChasing)
            {
                return;
            }
            int id = enemy.GetInstanceID();
            bool zero = Mathf.Abs(oldX) < 0.03f && Mathf.Abs(oldY) < 0.03f;
            ForestGiantZeroAnimatorMotionFrames.TryGetValue(id, out int previousZeroFrames);
            int zeroFrames = zero ? previousZeroFrames + 1 : 0;
            ForestGiantZeroAnimatorMotionFrames[id] = zeroFrames;
            // Two consecutive zero readings are required, so a single frame where the blend passes
            // through zero is not overwritten.
            if (!zero || zeroFrames < 2)
            {
                return;
            }
            Vector3 local = enemy.transform.InverseTransformDirection(agent.velocity);
            // Example: agent.speed 5 with local z 3.5 gives ny 0.7, and local x -6 clamps to -1.
            // The 0.1 floor avoids dividing by zero when agent.speed is 0.
            float scale = Mathf.Max(agent.speed, 0.1f);
            float nx = Mathf.Clamp(local.x / scale, -1f, 1f);
            float ny = Mathf.Clamp(local.z / scale, -1f, 1f);
            animator.SetFloat("VelocityX", nx);
            animator.SetFloat("VelocityY", ny);
            float now = Time.realtimeSinceStartup;
            // Logging is throttled to once every 0.5 s per enemy.
            if (!ForestGiantAnimatorFixNextLogTimes.TryGetValue(id, out float nextLog) || now >= nextLog)
            {
                ForestGiantAnimatorFixNextLogTimes[id] = now + 0.5f;
                Plugin.Log.LogWarning($"[ForestGiantDiag][ANIMFIX] context={context} id={id} frozenFrames={zeroFrames} beforeX={oldX:F2} beforeY={oldY:F2} afterX={nx:F2} afterY={ny:F2} worldVel={FormatVector3(agent.velocity)} localVel={FormatVector3(local)} clip={DescribeAnimatorClipSnapshot(animator)}");
            }
        }

        /// <summary>
        /// One-shot recovery per enemy instance for an eat clip still playing while the giant
        /// chases (state 1, no special animation, agent speed 0.5 or more). Returns true only if at
        /// least one animator was cross-faded into the chase state.
        /// </summary>
        internal static bool TryRecoverForestGiantStaleEatAnimation(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsForestGiantLike(enemy) || IsEnemyDead(enemy))
            {
                return false;
            }
            if (GetBoolFieldOrPropertyValue(enemy, "inSpecialAnimation"))
            {
                return false;
            }
            int state = GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex");
            NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
            if (state != 1 || agent == null || !agent.enabled || !agent.isOnNavMesh || agent.velocity.magnitude < 0.5f)
            {
                return false;
            }
            int id = enemy.GetInstanceID();
            // An id is recorded only once an eat clip was actually found, so calls that find none
            // do not use up the attempt.
            if (ForestGiantStaleEatRecoveryAttemptedIds.Contains(id))
            {
                return false;
            }
            bool recovered = false;
            bool touchedEat = false;
            var actions = new List<string>();
            foreach (Animator animator in enemy.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null || !animator.enabled)
                {
                    continue;
                }
                string clip = DescribeAnimatorClipSnapshot(animator);
                if (clip.IndexOf("FGiantEatPlayer", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                touchedEat = true;
                try
                {
                    // Clears a pending EatPlayer trigger, when that parameter exists, so it cannot
                    // fire the eat transition again after the cross-fade.
                    if (animator.parameters.FirstOrDefault(p => p.name == "EatPlayer" && p.type == AnimatorControllerParameterType.Trigger) != null)
                    {
                        animator.ResetTrigger("EatPlayer");
                    }
                    TrySetAnimatorBoolIfExistsSilent(animator, "Chasing", true);
                    // The short state-name hash is tried before the full-path hash, both on layer
                    // 0. The cross-fade uses a normalized duration of 0.08 and starts the chase
                    // state at time 0.
                    int shortChaseState = Animator.StringToHash("FGiantChaseClose");
                    int fullChaseState = Animator.StringToHash("Base Layer.FGiantChaseClose");
                    if (animator.HasState(0, shortChaseState))
                    {
                        animator.CrossFade(shortChaseState, 0.08f, 0, 0f);
                        actions.Add("CrossFade(short F.GiantChaseClose)");
                        recovered = true;
                    }
                    else if (animator.HasState(0, fullChaseState))
                    {
                        animator.CrossFade(fullChaseState, 0.08f, 0, 0f);
                        actions.Add("CrossFade(full F.GiantChaseClose)");
                        recovered = true;
                    }
                    else
                    {
                        actions.Add("FGiantChaseClose state hash not found");
                    }
                }
                catch (Exception ex)
                {
                    actions.Add(ex.GetType().Name + ":" + ex.Message);
                }
            }
            // No animator was playing the eat clip, so nothing was changed and no attempt is
            // recorded.
            if (!touchedEat)
            {
                return false;
            }
            SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
            SetFieldOrPropertyValue(enemy, "watchingPlayer", null);
            string line = $"id={id} context={context} stale FGiantEatPlayer while state=1/inSpecial=false/agentVel={agent.velocity.magnitude:F2}; recovered={recovered}; actions={string.Join(",", actions)} animatorAfter={DescribeEnemyAnimatorSnapshot(enemy)}";
            Plugin.Log.LogWarning("[ForestGiantDiag][STALE-EAT-RECOVERY] " + line);
            // Recorded even when recovered is false, so a failed attempt is never retried for this
            // instance.
            ForestGiantStaleEatRecoveryAttemptedIds.Add(id);
            return recovered;
        }

        private static void EnsureForestGiantAnimationAssistComponent(EnemyAI enemy)
        {
            if (enemy == null || !IsForestGiantLike(enemy))
            {
                return;
            }
            var existing = enemy.GetComponent<PracticeForestGiantAnimationAssist>();
            if (existing == null)
            {
                existing = enemy.gameObject.AddComponent<PracticeForestGiantAnimationAssist>();
            }
            existing.Initialize(enemy);
        }

        internal static void LogForestGiantProbe(EnemyAI enemy, string context)
        {
            LogForestGiantDeepDiagnostic(enemy, context, true);
        }

        /// <summary>
        /// Unlike the other Ensure methods, there is no enemy-type check here; any non-null enemy
        /// gets the component.
        /// </summary>
        private static void EnsureJesterSequenceAssistComponent(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return;
            }
            var existing = enemy.GetComponent<PracticeJesterSequenceAssist>();
            if (existing == null)
            {
                existing = enemy.gameObject.AddComponent<PracticeJesterSequenceAssist>();
            }
            existing.Initialize(enemy);
        }

        /// <summary>
        /// Formats "Name(Type param,...)" using short type names, for log lines.
        /// </summary>
        private static string DescribeMethodSignature(MethodInfo method)
        {
            if (method == null)
            {
                return "null";
            }
            return method.Name + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")";
        }
    }
}
