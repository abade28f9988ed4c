using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        private static bool TryInvokeDogEnterLunge(EnemyAI enemy, Vector3 destination, string context, int state, float distance)
        {
            try
            {
                // Matching is by name only, so with overloads the first one reflection lists is
                // invoked.
                var method = enemy.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "EnterLunge");
                if (method == null)
                {
                    Plugin.Log.LogWarning($"[DogDiag] EnterLunge method not found. id={enemy.GetInstanceID()}");
                    return false;
                }

                var parameters = method.GetParameters();
                var args = new object[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    var pType = parameters[i].ParameterType;
                    // Arguments are filled by type, so a changed EnterLunge signature still binds.
                    // Every Vector3 gets the destination, and every PlayerControllerB gets the
                    // local player, or null without a network manager. Anything else gets its
                    // declared default, or the type's default.
                    if (pType == typeof(Vector3)) args[i] = destination;
                    else if (pType == typeof(PlayerControllerB)) args[i] = GameNetworkManager.Instance?.localPlayerController;
                    else if (parameters[i].HasDefaultValue) args[i] = parameters[i].DefaultValue;
                    else args[i] = GetDefaultValue(pType);
                }

                method.Invoke(enemy, args);
                // Success is judged by the enemy's inLunge value after the call, not by the call
                // returning. A missing or non-bool inLunge counts as false, so this can return
                // false even though EnterLunge ran without error.
                var inLungeAfter = GetFieldOrPropertyValue(enemy, "inLunge") is bool inLungeValue && inLungeValue;
                Plugin.Log.LogInfo($"[DogDiag] EnterLunge returned. context={context} id={enemy.GetInstanceID()} state={state} distance={distance:F1} inLungeAfter={inLungeAfter} signature={DescribeMethodSignature(method)}");
                return inLungeAfter;
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside EnterLunge arrive wrapped in TargetInvocationException.
                // Unwrapping logs the real cause rather than the wrapper.
                var inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                Plugin.Log.LogWarning($"[DogDiag] EnterLunge invoke failed. context={context} id={enemy.GetInstanceID()} state={state} distance={distance:F1} error={inner.GetType().Name}: {inner.Message} animator={DescribeAnimatorParameters(enemy.GetComponentInChildren<Animator>(true))}");
                return false;
            }
        }

        private static string DescribeEnemyAnimatorSnapshot(EnemyAI enemy)
        {
            if (enemy == null) return "enemy=null";
            try
            {
                // Passing true includes animators on inactive child objects.
                var animators = enemy.GetComponentsInChildren<Animator>(true) ?? Array.Empty<Animator>();
                if (animators.Length == 0) return "no-animator";
                var parts = new List<string>();
                foreach (var animator in animators)
                {
                    if (animator == null) continue;
                    var states = new List<string>();
                    for (var layer = 0; layer < animator.layerCount; layer++)
                    {
                        try
                        {
                            var current = animator.GetCurrentAnimatorStateInfo(layer);
                            var layerText = $"L{layer}:curFull={current.fullPathHash},curShort={current.shortNameHash},norm={current.normalizedTime:F2},trans={animator.IsInTransition(layer)}";
                            // Next-state info is read only during a transition.
                            if (animator.IsInTransition(layer))
                            {
                                var next = animator.GetNextAnimatorStateInfo(layer);
                                layerText += $",nextFull={next.fullPathHash},nextShort={next.shortNameHash},nextNorm={next.normalizedTime:F2}";
                            }
                            states.Add(layerText);
                        }
                        catch (Exception ex) { states.Add($"L{layer}:err={ex.GetType().Name}"); }
                    }
                    var controller = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "null";
                    parts.Add($"{animator.gameObject.name}[enabled={animator.enabled},controller={controller},speed={animator.speed:F2};{string.Join(";", states)};params={DescribeAnimatorParameters(animator)};detail={DescribeAnimatorClipSnapshot(animator)}]");
                }
                // If every animator entry was null, the result matches the no-animator case.
                return parts.Count == 0 ? "no-animator" : string.Join(" || ", parts);
            }
            catch (Exception ex) { return "animatorSnapshotError=" + ex.GetType().Name + ":" + ex.Message; }
        }

        private static string GetAnimatorParameterValue(EnemyAI enemy, string parameterName)
        {
            if (enemy == null || string.IsNullOrEmpty(parameterName)) return "n/a";
            try
            {
                foreach (var animator in enemy.GetComponentsInChildren<Animator>(true) ?? Array.Empty<Animator>())
                {
                    if (animator == null) continue;
                    // The first animator that declares the name wins, and later animators are not
                    // checked. Trigger-type parameters return their type name instead of a value.
                    var param = animator.parameters.FirstOrDefault(p => p.name == parameterName);
                    if (param == null) continue;
                    switch (param.type)
                    {
                        case AnimatorControllerParameterType.Bool: return animator.GetBool(parameterName).ToString();
                        case AnimatorControllerParameterType.Float: return animator.GetFloat(parameterName).ToString("F2");
                        case AnimatorControllerParameterType.Int: return animator.GetInteger(parameterName).ToString();
                        default: return param.type.ToString();
                    }
                }
            }
            catch (Exception ex) { return "err:" + ex.GetType().Name; }
            // "missing" means no animator declares the name. This is distinct from "n/a" for bad
            // input and "err:" for an exception.
            return "missing";
        }

        private static void SetAnimatorBoolIfPresent(EnemyAI enemy, string parameterName, bool value, string tag)
        {
            if (enemy == null) return;
            foreach (var animator in enemy.GetComponentsInChildren<Animator>(true) ?? Array.Empty<Animator>())
            {
                if (animator == null) continue;
                try
                {
                    // Only Bool-typed parameters match, so SetBool is never called on a same-named
                    // parameter of another type.
                    var param = animator.parameters.FirstOrDefault(p => p.name == parameterName && p.type == AnimatorControllerParameterType.Bool);
                    if (param != null)
                    {
                        var old = animator.GetBool(parameterName);
                        animator.SetBool(parameterName, value);
                        Plugin.Log.LogInfo($"[{tag}] Animator bool {parameterName}: {old} -> {value} on {animator.gameObject.name}");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[{tag}] Animator bool update failed. param={parameterName} animator={animator.gameObject.name} error={ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        private static void LogNamedMethodInventoryOnce(EnemyAI enemy, HashSet<int> guard, string tag, params string[] names)
        {
            if (enemy == null) return;
            var id = enemy.GetInstanceID();
            // The guard is keyed on instance id, and the id is added before reflection runs, so an
            // inventory that throws is not retried. A null guard logs on every call.
            if (guard != null && guard.Contains(id)) return;
            guard?.Add(id);
            try
            {
                // An empty names list logs every instance method. Matching is case-sensitive.
                var wanted = new HashSet<string>(names ?? Array.Empty<string>(), StringComparer.Ordinal);
                var methods = enemy.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => wanted.Count == 0 || wanted.Contains(m.Name))
                    .OrderBy(m => m.Name)
                    .ThenBy(m => m.GetParameters().Length)
                    .Select(DescribeMethodSignature)
                    .ToList();
                Plugin.Log.LogInfo($"[{tag}] Method inventory id={id} type={enemy.GetType().FullName}: {(methods.Count == 0 ? "<none>" : string.Join(" | ", methods))}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[{tag}] Method inventory failed. id={id} error={ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void LogKeywordMethodInventoryOnce(EnemyAI enemy, HashSet<int> guard, string tag, params string[] keywords)
        {
            if (enemy == null) return;
            var id = enemy.GetInstanceID();
            if (guard != null && guard.Contains(id)) return;
            guard?.Add(id);
            try
            {
                // Keywords match case-insensitively as substrings of method names. Blank keywords
                // are dropped, so all-blank input lists every method.
                var wanted = (keywords ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.ToLowerInvariant()).ToArray();
                var methods = enemy.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => wanted.Length == 0 || wanted.Any(k => m.Name.ToLowerInvariant().Contains(k)))
                    .OrderBy(m => m.Name)
                    .ThenBy(m => m.GetParameters().Length)
                    .Select(DescribeMethodSignature)
                    .Distinct()
                    .Take(120)
                    .ToList();
                Plugin.Log.LogWarning($"[{tag}][METHODS] id={id} type={enemy.GetType().FullName} keywords={string.Join(",", wanted)} => {(methods.Count == 0 ? "<none>" : string.Join(" | ", methods))}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[{tag}][METHODS] failed. id={id} error={ex.GetType().Name}: {ex.Message}");
            }
        }

        private static string DescribeAnimatorClipSnapshot(Animator animator)
        {
            if (animator == null) return "animator=null";
            try
            {
                var parts = new List<string>();
                for (var layer = 0; layer < animator.layerCount; layer++)
                {
                    var cur = string.Join("+", animator.GetCurrentAnimatorClipInfo(layer).Where(x => x.clip != null).Select(x => x.clip.name + "@" + x.weight.ToString("F2")));
                    var next = animator.IsInTransition(layer) ? string.Join("+", animator.GetNextAnimatorClipInfo(layer).Where(x => x.clip != null).Select(x => x.clip.name + "@" + x.weight.ToString("F2"))) : "";
                    parts.Add($"L{layer}:clips={cur}{(string.IsNullOrEmpty(next) ? "" : ",nextClips=" + next)}");
                }
                return $"applyRootMotion={animator.applyRootMotion},deltaPos={FormatVector3(animator.deltaPosition)},rootPos={FormatVector3(animator.rootPosition)},clips=[{string.Join(";", parts)}]";
            }
            catch (Exception ex) { return "clipSnapshotError=" + ex.GetType().Name + ":" + ex.Message; }
        }

        private static bool TryGetAnimatorFloat(Animator animator, string parameterName, out float value)
        {
            // value is 0 whenever the parameter is absent or unreadable.
            value = 0f;
            if (animator == null) return false;
            try
            {
                var p = animator.parameters.FirstOrDefault(x => x.name == parameterName && x.type == AnimatorControllerParameterType.Float);
                if (p == null) return false;
                value = animator.GetFloat(parameterName);
                return true;
            }
            catch { return false; }
        }

        private static bool TrySetAnimatorFloatIfExists(Animator animator, string parameterName, float value)
        {
            if (animator == null) return false;
            try
            {
                var p = animator.parameters.FirstOrDefault(x => x.name == parameterName && x.type == AnimatorControllerParameterType.Float);
                if (p == null) return false;
                animator.SetFloat(parameterName, value);
                return true;
            }
            catch { return false; }
        }

        private static bool TrySetAnimatorBoolIfExistsSilent(Animator animator, string parameterName, bool value)
        {
            if (animator == null) return false;
            try
            {
                var p = animator.parameters.FirstOrDefault(x => x.name == parameterName && x.type == AnimatorControllerParameterType.Bool);
                if (p == null) return false;
                animator.SetBool(parameterName, value);
                return true;
            }
            catch { return false; }
        }

        private static void MaintainDogAnimatorMotionAssist(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsMouthDogLike(enemy)) return;
            var agent = enemy.GetComponent<NavMeshAgent>();
            // Below 0.15 m/s nothing is written, so a standing dog keeps its own animator values.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || agent.velocity.magnitude < 0.15f) return;

            // Agent velocity is turned into the dog's local frame and normalised by agent speed.
            // For example, speed 4 and local velocity (2, 0, 3) give desiredX 0.5 and desiredY
            // 0.75. The Max with 0.1 keeps a zero agent speed from dividing by zero.
            var localVel = enemy.transform.InverseTransformDirection(agent.velocity);
            var maxLocalSpeed = Mathf.Max(agent.speed, 0.1f);
            var desiredX = Mathf.Clamp(localVel.x / maxLocalSpeed, -1f, 1f);
            var desiredY = Mathf.Clamp(localVel.z / maxLocalSpeed, -1f, 1f);
            var inLunge = GetBoolFieldOrPropertyValue(enemy, "inLunge");
            var changed = 0;
            foreach (var animator in enemy.GetComponentsInChildren<Animator>(true) ?? Array.Empty<Animator>())
            {
                if (animator == null || !animator.enabled) continue;
                float currentVX, currentVY;
                // VelocityX/VelocityY are written only when both read near zero (under 0.03).
                // Values the game is already driving are left alone, and only blend values stuck
                // at zero get filled in from the agent.
                if (TryGetAnimatorFloat(animator, "VelocityX", out currentVX) && TryGetAnimatorFloat(animator, "VelocityY", out currentVY)
                    && Mathf.Abs(currentVX) < 0.03f && Mathf.Abs(currentVY) < 0.03f)
                {
                    if (TrySetAnimatorFloatIfExists(animator, "VelocityX", desiredX)) changed++;
                    if (TrySetAnimatorFloatIfExists(animator, "VelocityY", desiredY)) changed++;
                }

                float currentSpeed;
                // speedOfMovement gets the raw agent speed in world units per second, not a
                // normalised value. It is written only when it currently reads near zero.
                if (TryGetAnimatorFloat(animator, "speedOfMovement", out currentSpeed) && Mathf.Abs(currentSpeed) < 0.03f)
                {
                    if (TrySetAnimatorFloatIfExists(animator, "speedOfMovement", agent.velocity.magnitude)) changed++;
                }

                // Chasing is only ever set true here, never cleared.
                if (GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex") >= 2)
                {
                    if (TrySetAnimatorBoolIfExistsSilent(animator, "Chasing", true)) changed++;
                }
                // Three spellings are tried, and each is written only if present as a Bool. These
                // writes are not counted in changed, so a lunge by itself never produces the
                // ANIMFIX log.
                if (inLunge)
                {
                    TrySetAnimatorBoolIfExistsSilent(animator, "Lunging", true);
                    TrySetAnimatorBoolIfExistsSilent(animator, "lunge", true);
                    TrySetAnimatorBoolIfExistsSilent(animator, "Lunge", true);
                }
            }
            // The warning is logged only when at least one counted value was actually written.
            if (changed > 0)
            {
                Plugin.Log.LogWarning($"[DogDiag][ANIMFIX] context={context} id={enemy.GetInstanceID()} changed={changed} worldVel={FormatVector3(agent.velocity)} localVel={FormatVector3(localVel)} desiredX={desiredX:F2} desiredY={desiredY:F2} inLunge={inLunge}");
            }
        }

        private static void EnsureDogAnimatorRecoveryComponent(EnemyAI enemy)
        {
            if (enemy == null || !IsMouthDogLike(enemy)) return;
            var recovery = enemy.GetComponent<PracticeDogAnimatorRecovery>();
            // Initialize runs on every call, including for a component added earlier.
            if (recovery == null) recovery = enemy.gameObject.AddComponent<PracticeDogAnimatorRecovery>();
            recovery.Initialize(enemy);
        }

        internal static bool IsDogAnimatorRecovered(EnemyAI enemy)
        {
            // True only after the one-time spawn recovery in MaintainDogAnimatorRecovery has run
            // for this instance.
            return enemy != null && DogSpawnAnimatorRecoveredIds.Contains(enemy.GetInstanceID());
        }

        private static bool IsDogActuallyStunned(EnemyAI enemy)
        {
            if (enemy == null) return false;
            // Any one of three signals counts as stunned: the timer above 0.001, a positive
            // stunnedIndefinitely, or a non-null stunnedByPlayer.
            if (GetFloatFieldOrDefault(enemy, "stunNormalizedTimer", 0f) > 0.001f) return true;
            if (GetIntFieldOrPropertyValue(enemy, "stunnedIndefinitely") > 0) return true;
            return GetFieldOrPropertyValue(enemy, "stunnedByPlayer") != null;
        }

        internal static void MaintainDogAnimatorRecovery(EnemyAI enemy, string context, bool forceSpawnFinish)
        {
            if (enemy == null || !IsMouthDogLike(enemy) || IsEnemyDead(enemy)) return;
            var id = enemy.GetInstanceID();

            bool actuallyStunned = IsDogActuallyStunned(enemy);
            bool changed = false;
            var actions = new List<string>();
            foreach (var animator in enemy.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null || !animator.enabled) continue;

                if (forceSpawnFinish)
                {
                    try
                    {
                        var spawn = animator.parameters.FirstOrDefault(p => p.name == "inSpawningAnimation" && p.type == AnimatorControllerParameterType.Bool);
                        // Only cleared when currently true, so actions lists real changes only.
                        if (spawn != null && animator.GetBool("inSpawningAnimation"))
                        {
                            animator.SetBool("inSpawningAnimation", false);
                            changed = true;
                            actions.Add(animator.gameObject.name + ":inSpawningAnimation=false");
                        }
                    }
                    catch { }
                }

                try
                {
                    var stunned = animator.parameters.FirstOrDefault(p => p.name == "stunned" && p.type == AnimatorControllerParameterType.Bool);
                    // The stunned bool is rewritten on every call to match the real stun state, in
                    // both directions.
                    if (stunned != null) animator.SetBool("stunned", actuallyStunned);

                    // Layer 0 is never touched. A higher layer playing a clip whose name contains
                    // "Stunned" is zeroed only when the dog is not really stunned. While stunned,
                    // every higher layer is forced to full weight, whether or not it plays a stun
                    // clip.
                    for (var layer = 1; layer < animator.layerCount; layer++)
                    {
                        var clips = animator.GetCurrentAnimatorClipInfo(layer);
                        var hasStunClip = clips != null && clips.Any(c => c.clip != null && c.clip.name.IndexOf("Stunned", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!actuallyStunned && hasStunClip && animator.GetLayerWeight(layer) > 0.001f)
                        {
                            animator.SetLayerWeight(layer, 0f);
                            changed = true;
                            actions.Add(animator.gameObject.name + $":layer{layer}=0(stale stun)");
                        }
                        else if (actuallyStunned && animator.GetLayerWeight(layer) < 0.999f)
                        {
                            // Restoring weight while stunned is not recorded in changed or
                            // actions.
                            animator.SetLayerWeight(layer, 1f);
                        }
                    }
                }
                catch { }
            }

            // HashSet.Add returns false for an id already present, so the state replay and the
            // SPAWN log happen once per enemy instance. The inSpawningAnimation clearing above
            // still runs on every call with forceSpawnFinish.
            if (forceSpawnFinish && DogSpawnAnimatorRecoveredIds.Add(id))
            {
                // This replay runs after the parameter and layer fixes above, so it starts from
                // the cleared spawn flag.
                TryInvokeZeroArgEnemyMethod(enemy, "PlayAnimationOfCurrentState", "DogFix", context + " PlayAnimationOfCurrentState");
                var detail = $"spawn animator recovered id={id} changed={changed} actions={(actions.Count == 0 ? "none" : string.Join(",", actions))} syntheticNoise=false animator={DescribeEnemyAnimatorSnapshot(enemy)}";
                Plugin.Log.LogWarning("[DogFix][SPAWN] " + detail);
            }

            MaintainDogAnimatorMotionAssist(enemy, context);
        }

        internal static void SynchronizeDogLungeAnimator(EnemyAI enemy, string context)
        {
            if (enemy == null || !IsMouthDogLike(enemy) || IsEnemyDead(enemy)) return;
            foreach (var animator in enemy.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null || !animator.enabled) continue;
                try
                {
                    var spawn = animator.parameters.FirstOrDefault(p => p.name == "inSpawningAnimation" && p.type == AnimatorControllerParameterType.Bool);
                    if (spawn != null) animator.SetBool("inSpawningAnimation", false);
                    // Lunge is looked up here as a Trigger. A Bool of the same name is handled by
                    // MaintainDogAnimatorMotionAssist. The spawn flag is cleared first on every
                    // call, unconditionally.
                    var lunge = animator.parameters.FirstOrDefault(p => p.name == "Lunge" && p.type == AnimatorControllerParameterType.Trigger);
                    if (lunge != null) animator.SetTrigger("Lunge");
                }
                catch { }
            }
            // This logs on every call, with no once-per-enemy guard.
            var detailText = $"context={context} id={enemy.GetInstanceID()} state={GetIntFieldOrPropertyValue(enemy, "currentBehaviourStateIndex")} inLunge={GetBoolFieldOrPropertyValue(enemy, "inLunge")} animator={DescribeEnemyAnimatorSnapshot(enemy)}";
            Plugin.Log.LogWarning("[DogFix][LUNGE] " + detailText);
        }

        internal static int GetIntFieldOrPropertyValueForProbe(object instance, string name)
        {
            return GetIntFieldOrPropertyValue(instance, name);
        }

        internal static bool GetBoolFieldOrPropertyValueForProbe(object instance, string name)
        {
            return GetBoolFieldOrPropertyValue(instance, name);
        }

        internal static void LogDogProbe(EnemyAI enemy, string context)
        {
            LogDogDeepDiagnostic(enemy, context, true);
        }

        internal static void OnDogLifecyclePostfix(EnemyAI enemy, string methodName)
        {
            if (!PracticeActive || enemy == null || !IsMouthDogLike(enemy)) return;
            // Only the EnterLunge postfix acts, and the name must match exactly. Nothing happens
            // while practice is inactive.
            if (string.Equals(methodName, "EnterLunge", StringComparison.Ordinal))
            {
                SynchronizeDogLungeAnimator(enemy, "POSTFIX EnterLunge");
            }
        }
    }
}
