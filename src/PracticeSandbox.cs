/*
 * Small components on enemies and on practice cage, boundary and barrier colliders pass Unity
 * physics and frame callbacks to static PracticeController methods. Several act on a real-time
 * schedule and remove themselves once their work is done or their enemy has become Unity-null. The
 * Harmony patches hook player damage, kill and update, the terminal parser, chat submit, floor
 * generation and several enemy types looked up by name. Each patch hands the decision to
 * PracticeController and turns a returned bool into skipping or running the game's method.
 * Components are expected to get Initialize or Arm right after AddComponent; apart from the
 * Maneater assist's lookup on its own object, a component that never gets its enemy removes itself
 * on its first frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections;
using System.Reflection;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PracticeSandbox
{
    /// <summary>
    /// Passes every contact between its own collider and another, on entry and on each physics step
    /// it persists, to the cage handler, which decides what to do with it.
    /// </summary>
    internal class EnemyOnlyCageCollisionFilter : MonoBehaviour
    {
        private Collider cachedCollider;

        private void Awake()
        {
            this.cachedCollider = GetComponent<Collider>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null)
            {
                return;
            }

            // The cached collider is null if the collider was added after this component, because
            // Awake runs as the component is added; the fresh lookup covers that case.
            PracticeController.HandleEnemyOnlyCageCollision(this.cachedCollider != null ? this.cachedCollider : GetComponent<Collider>(), collision.collider);
        }

        private void OnCollisionStay(Collision collision)
        {
            if (collision == null)
            {
                return;
            }

            PracticeController.HandleEnemyOnlyCageCollision(this.cachedCollider != null ? this.cachedCollider : GetComponent<Collider>(), collision.collider);
        }
    }

    /// <summary>
    /// Same forwarding pattern as the cage filter, but contacts go to the boundary handler.
    /// </summary>
    internal class EnemyBoundaryCollisionFilter : MonoBehaviour
    {
        private Collider cachedCollider;

        private void Awake()
        {
            this.cachedCollider = GetComponent<Collider>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null)
            {
                return;
            }

            PracticeController.HandleEnemyBoundaryCollision(this.cachedCollider != null ? this.cachedCollider : GetComponent<Collider>(), collision.collider);
        }

        private void OnCollisionStay(Collision collision)
        {
            if (collision == null)
            {
                return;
            }

            PracticeController.HandleEnemyBoundaryCollision(this.cachedCollider != null ? this.cachedCollider : GetComponent<Collider>(), collision.collider);
        }
    }

    /// <summary>
    /// Works on a trigger collider. Enter and Stay both push, so an enemy that stays inside the
    /// trigger is pushed again on every physics step, not just once.
    /// </summary>
    internal class EnemyBarrierTrigger : MonoBehaviour
    {
        private void OnTriggerEnter(Collider other)
        {
            PushEnemy(other);
        }

        private void OnTriggerStay(Collider other)
        {
            PushEnemy(other);
        }

        private static void PushEnemy(Collider other)
        {
            if (other == null)
            {
                return;
            }

            // The collider that touched may sit on a child of the enemy's root, so the search goes
            // up the parents; colliders with no EnemyAI above them are ignored.
            EnemyAI enemy = other.GetComponentInParent<EnemyAI>();
            if (enemy == null)
            {
                return;
            }

            PracticeController.PushEnemyInsideFromBarrier(enemy);
        }
    }

    /// <summary>
    /// Re-applies the chase assist at most once per 0.05 s of real time, about 20 times a second
    /// whatever the frame rate or time scale; at 144 fps that is roughly one frame in seven.
    /// </summary>
    internal sealed class PracticeManeaterChaseAssist : MonoBehaviour
    {
        private EnemyAI enemy;
        private float nextApplyTime;

        internal void Initialize(EnemyAI target)
        {
            this.enemy = target;
        }

        /// <summary>
        /// Awake runs during AddComponent, before Initialize can be called, so this lookup only
        /// helps when the component sits on the enemy's own object; Initialize then overrides it.
        /// </summary>
        private void Awake()
        {
            if (this.enemy == null)
            {
                this.enemy = GetComponent<EnemyAI>();
            }
        }

        private void LateUpdate()
        {
            if (Time.realtimeSinceStartup < this.nextApplyTime)
            {
                return;
            }

            // The next time is set before the null check, so even when no enemy is found the
            // lookup is retried only every 0.05 s. Whatever was found, null included, goes to the
            // controller.
            this.nextApplyTime = Time.realtimeSinceStartup + 0.05f;
            if (this.enemy == null)
            {
                this.enemy = GetComponent<EnemyAI>();
            }
            PracticeController.EnforceManeaterChaseAssistFromComponent(this.enemy);
        }
    }

    /// <summary>
    /// Runs in LateUpdate, after every Update of the frame, so the guard sees where the enemy moved
    /// this frame. The controller decides each frame whether the guard acts, and the component
    /// removes itself once the enemy is gone.
    /// </summary>
    internal sealed class PracticeTulipBoundaryGuard : MonoBehaviour
    {
        private EnemyAI enemy;

        internal void Initialize(EnemyAI target)
        {
            this.enemy = target;
        }

        private void LateUpdate()
        {
            if (this.enemy == null)
            {
                Destroy(this);
                return;
            }

            if (PracticeController.ShouldRunTulipBoundaryGuard(this.enemy))
            {
                PracticeController.EnforceTulipBoundaryGuardFromComponent(this.enemy, "PracticeTulipBoundaryGuard");
            }
        }
    }

    internal sealed class PracticeManeaterPostRescueProbe : MonoBehaviour
    {
        /// <summary>
        /// Probe times in seconds after Initialize, in ascending order; stage is the index of the
        /// next one due.
        /// </summary>
        private static readonly float[] ProbeTimes = new[] { 0.15f, 0.75f, 1.50f, 3.00f, 6.00f };
        private EnemyAI enemy;
        private PlayerControllerB player;
        private float startedAt;
        private int stage;

        internal void Initialize(EnemyAI target, PlayerControllerB targetPlayer)
        {
            this.enemy = target;
            this.player = targetPlayer;
            this.startedAt = Time.realtimeSinceStartup;
            this.stage = 0;
        }

        private void Update()
        {
            if (this.enemy == null)
            {
                Destroy(this);
                return;
            }

            float elapsed = Time.realtimeSinceStartup - this.startedAt;
            // A while loop, not an if, so a long frame catches up on every probe that came due, in
            // order. Example: the first Update at 1.6 s fires probes 1, 2 and 3 (0.15, 0.75 and
            // 1.50 s) in that one frame. Probe numbers passed on are 1-based.
            while (this.stage < ProbeTimes.Length && elapsed >= ProbeTimes[this.stage])
            {
                PracticeController.ManeaterPostRescueDiagnosticTick(this.enemy, this.player, this.stage + 1);
                this.stage++;
            }

            // After the fifth probe the component has nothing left to do and removes itself.
            if (this.stage >= ProbeTimes.Length)
            {
                Destroy(this);
            }
        }
    }

    /// <summary>
    /// Gives the controller a fallback tick 0.20 s after Initialize, then every 0.50 s measured
    /// from the frame that fired, and stops at 3.00 s. That gives about six ticks, near 0.2, 0.7,
    /// 1.2, 1.7, 2.2 and 2.7 s, each with its elapsed age.
    /// </summary>
    internal sealed class PracticeManeaterDeferredKillReset : MonoBehaviour
    {
        private EnemyAI enemy;
        private PlayerControllerB player;
        private string reason = "unknown";
        private float startedAt;
        private float nextProbe;

        internal void Initialize(EnemyAI target, PlayerControllerB localPlayer, string context)
        {
            this.enemy = target;
            this.player = localPlayer;
            // A null context becomes "unknown", so the tick always gets a printable reason.
            this.reason = context ?? "unknown";
            this.startedAt = Time.realtimeSinceStartup;
            this.nextProbe = this.startedAt + 0.20f;
        }

        private void Update()
        {
            if (this.enemy == null)
            {
                Destroy(this);
                return;
            }

            float elapsed = Time.realtimeSinceStartup - this.startedAt;
            if (Time.realtimeSinceStartup >= this.nextProbe)
            {
                this.nextProbe = Time.realtimeSinceStartup + 0.50f;
                PracticeController.ManeaterDeferredResetFallbackTick(this.enemy, this.player, this.reason, elapsed);
            }

            // The tick check runs before this one in the same frame, so a tick that is due still
            // fires on the frame the component expires.
            if (elapsed >= 3.00f)
            {
                Destroy(this);
            }
        }
    }

    /// <summary>
    /// Works in two phases. A single call at 1.15 s passes true for the delayed spawn finish; after
    /// that every frame passes false for stun-layer upkeep.
    /// </summary>
    internal sealed class PracticeDogAnimatorRecovery : MonoBehaviour
    {
        private EnemyAI enemy;
        private float startedAt;
        private bool spawnRecovered;
        private bool initialized;

        internal void Initialize(EnemyAI target)
        {
            // Attaching again for the same enemy does nothing and does not restart the 1.15 s
            // timer; a different enemy restarts it.
            if (this.initialized && this.enemy == target)
            {
                return;
            }

            this.enemy = target;
            this.startedAt = Time.realtimeSinceStartup;
            this.spawnRecovered = false;
            this.initialized = true;
            Plugin.Log.LogInfo("[DogFix] animator recovery attached id=" + (this.enemy != null ? this.enemy.GetInstanceID().ToString() : "null"));
        }

        private void Update()
        {
            if (this.enemy == null)
            {
                Destroy(this);
                return;
            }

            float elapsed = Time.realtimeSinceStartup - this.startedAt;
            if (!this.spawnRecovered && elapsed >= 1.15f)
            {
                this.spawnRecovered = true;
                PracticeController.MaintainDogAnimatorRecovery(this.enemy, "delayed spawn finish", true);
            }
            else if (this.spawnRecovered)
            {
                PracticeController.MaintainDogAnimatorRecovery(this.enemy, "stun-layer maintenance", false);
            }
        }
    }

    /// <summary>
    /// Every frame, runs passive diagnostics and a vision-decision probe for its enemy. Attaching
    /// again for the same enemy is a no-op.
    /// </summary>
    internal sealed class PracticeForestGiantAnimationAssist : MonoBehaviour
    {
        private EnemyAI enemy;
        private bool initialized;

        internal void Initialize(EnemyAI target)
        {
            if (this.initialized && this.enemy == target)
            {
                return;
            }

            this.enemy = target;
            this.initialized = true;
            Plugin.Log.LogInfo("[ForestGiantFix] assist attached id=" + (this.enemy != null ? this.enemy.GetInstanceID().ToString() : "null"));
        }

        private void Update()
        {
            if (this.enemy == null)
            {
                Destroy(this);
                return;
            }
            // This is null when there is no GameNetworkManager instance or no local player yet,
            // and it is passed on as null.
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;

            PracticeController.MaintainForestGiantPassiveDiagnostics(this.enemy, localPlayer, "per-frame component");
            PracticeController.LogForestGiantVisionDecisionProbe(this.enemy, localPlayer, "per-frame component");
        }
    }

    /// <summary>
    /// Logs survival probes at 0.10, 0.50 and 1.25 s, with activationAttempt counting 0 to 3, and
    /// asks the controller to wake the Old Bird at the last one. The chain is else-if, so at most
    /// one stage moves forward per frame, and a long hitch spreads the stages over consecutive
    /// frames. After stage 3 the component stays attached and only logs until the enemy goes away.
    /// </summary>
    internal sealed class PracticeOldBirdWakeAssist : MonoBehaviour
    {
        private EnemyAI enemy;
        private NetworkObject networkObject;
        private float startedAt;
        private int activationAttempt;
        private bool initialized;
        private int storedId;
        private string storedName;

        internal void Initialize(EnemyAI target)
        {
            if (this.initialized && this.enemy == target)
            {
                return;
            }

            this.enemy = target;
            // Cached at attach so later lifecycle lines can still report network spawn state and
            // id.
            this.networkObject = target != null ? target.GetComponent<NetworkObject>() : null;
            this.startedAt = Time.realtimeSinceStartup;
            this.activationAttempt = 0;
            // Cached for the same reason as the name below; 0 stands for a null target.
            this.storedId = target != null ? target.GetInstanceID() : 0;
            // Cache the printable name at attach time. Unity's fake null means the native NetworkBehaviour may already be gone.
            this.storedName = target != null ? target.name : "null";
            this.initialized = true;
            this.WriteLifecycle("attached");
        }

        private void Update()
        {
            if (this.enemy == null)
            {
                this.WriteLifecycle("enemy became Unity-null during Update");
                Destroy(this);
                return;
            }

            float elapsed = Time.realtimeSinceStartup - this.startedAt;
            if (this.activationAttempt == 0 && elapsed >= 0.10f)
            {
                this.activationAttempt = 1;
                this.WriteLifecycle("0.10s survival probe");
            }
            else if (this.activationAttempt == 1 && elapsed >= 0.50f)
            {
                this.activationAttempt = 2;
                this.WriteLifecycle("0.50s survival probe");
            }
            else if (this.activationAttempt == 2 && elapsed >= 1.25f)
            {
                this.activationAttempt = 3;
                this.WriteLifecycle("1.25s survived nest initialization; vanilla wake assist begins");
                PracticeController.TryWakeOldBirdForPractice(this.enemy, "survived nest initialization elapsed=" + elapsed.ToString("F2") + "s");
            }
        }

        /// <summary>
        /// Lifecycle lines are written only after Initialize, so a component removed before it was
        /// set up logs nothing.
        /// </summary>
        private void OnDisable()
        {
            if (this.initialized)
            {
                this.WriteLifecycle("OnDisable");
            }
        }

        private void OnDestroy()
        {
            if (this.initialized)
            {
                this.WriteLifecycle("OnDestroy");
            }
        }

        /// <summary>
        /// Does nothing unless diagnostics are on. Everything runs inside an empty catch, so
        /// logging cannot throw out of Update, OnDisable or OnDestroy. Live enemy fields print
        /// "n/a" once the enemy is Unity-null, and the stored id and name stand in.
        /// </summary>
        private void WriteLifecycle(string phase)
        {
            if (!PracticeController.DiagnosticsEnabled)
            {
                return;
            }

            try
            {
                bool netSpawned = this.networkObject != null && this.networkObject.IsSpawned;
                // 0 here means no NetworkObject was found at attach.
                ulong netId = this.networkObject != null ? this.networkObject.NetworkObjectId : 0;
                string detail = string.Format("phase={0} id={1} name={2} enemyNull={3} goActiveSelf={4} goActiveHierarchy={5} networkObject={6} netSpawned={7} netId={8} age={9:F2} nest=[{10}]",
                    phase,
                    this.storedId,
                    this.storedName,
                    this.enemy == null,
                    this.enemy != null ? this.enemy.gameObject.activeSelf.ToString() : "n/a",
                    this.enemy != null ? this.enemy.gameObject.activeInHierarchy.ToString() : "n/a",
                    this.networkObject != null,
                    netSpawned,
                    netId,
                    Time.realtimeSinceStartup - this.startedAt,
                    PracticeController.DescribeOldBirdNestState(this.enemy, phase));
                Plugin.Log.LogWarning("[OldBirdFix][LIFECYCLE] " + detail);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A one-shot, one-frame deferral. Arm at frame 100 and the rearm runs in the first Update at
    /// frame 101 or later, then the component removes itself. Until Arm is called it sits idle, and
    /// calling Arm again moves the target frame.
    /// </summary>
    internal sealed class PracticeMaskedInvRecoveryAssist : MonoBehaviour
    {
        private EnemyAI enemy;
        private string reason;
        private int targetFrame;
        private bool armed;

        internal void Arm(EnemyAI target, string why)
        {
            this.enemy = target;
            this.reason = why ?? "masked inv recovery";
            // The +1 makes the rearm wait at least one frame, even if Arm is called before this
            // component's Update runs in the same frame.
            this.targetFrame = Time.frameCount + 1;
            this.armed = true;
        }

        private void Update()
        {
            if (!this.armed)
            {
                return;
            }
            if (this.enemy == null)
            {
                Destroy(this);
                return;
            }
            if (Time.frameCount < this.targetFrame)
            {
                return;
            }

            // Disarmed before the call, so if the rearm throws it is not attempted again on the
            // next frame.
            this.armed = false;
            PracticeController.CompleteMaskedNextFrameRearm(this.enemy, this.reason);
            Destroy(this);
        }
    }
    /// <summary>
    /// Works on a 0.1 s real-time tick. Each tick logs, primes initialization once at 1.25 s, and
    /// tries to start the crank from 0.35 s on. It then reads the behaviour state and the
    /// animator's poppedOut flag. The first time it sees a pop it recovers the state, and 5 s after
    /// that sighting it removes itself.
    /// </summary>
    internal sealed class PracticeJesterSequenceAssist : MonoBehaviour
    {
        private EnemyAI enemy;
        private float startedAt;
        private float nextTick;
        private bool primeAttempted;
        private bool startAttempted;
        private float poppedAt = -1f;
        private bool initialized;

        internal void Initialize(EnemyAI target)
        {
            if (this.initialized && this.enemy == target)
            {
                return;
            }

            this.enemy = target;
            this.startedAt = Time.realtimeSinceStartup;
            // nextTick 0 makes the very first Update a tick.
            this.nextTick = 0f;
            this.primeAttempted = false;
            this.startAttempted = false;
            this.poppedAt = -1f;
            this.initialized = true;
        }

        private void Update()
        {
            if (this.enemy == null)
            {
                Destroy(this);
                return;
            }

            if (Time.realtimeSinceStartup < this.nextTick)
            {
                return;
            }
            this.nextTick = Time.realtimeSinceStartup + 0.1f;

            PracticeController.LogJesterSequenceDiagnostic(this.enemy, "PracticeJesterSequenceAssist", false);
            float elapsed = Time.realtimeSinceStartup - this.startedAt;
            if (!this.primeAttempted && elapsed >= 1.25f)
            {
                this.primeAttempted = true;
                PracticeController.TryPrimeJesterInitializationIfMissing(this.enemy, "sequence assist timeout");
            }
            // Retried on every tick until the controller reports success, with no upper limit.
            // Between 0.35 and 1.25 s this runs before the priming step has been tried.
            if (!this.startAttempted && elapsed >= 0.35f)
            {
                if (PracticeController.TryStartJesterCrankAfterInitialization(this.enemy, "sequence assist"))
                {
                    this.startAttempted = true;
                }
            }

            // State is read by name, as a field first and then as a property; a missing member or
            // any exception leaves 0, which counts as not popped.
            int state = 0;
            try
            {
                FieldInfo stateField = AccessTools.Field(this.enemy.GetType(), "currentBehaviourStateIndex");
                object stateValue = stateField?.GetValue(this.enemy);
                if (stateValue is int typedState)
                {
                    state = typedState;
                }
                else
                {
                    PropertyInfo stateProperty = AccessTools.Property(this.enemy.GetType(), "currentBehaviourStateIndex");
                    if (stateProperty != null && stateProperty.GetValue(this.enemy, null) is int typedPropertyState)
                    {
                        state = typedPropertyState;
                    }
                }
            }
            catch
            {
            }

            bool poppedVisual = false;
            try
            {
                // The true argument includes inactive child objects, so an animator on a hidden
                // part of the model is still checked.
                foreach (Animator animator in this.enemy.GetComponentsInChildren<Animator>(true))
                {
                    if (animator == null)
                    {
                        continue;
                    }
                    // Only animators that declare a bool parameter named poppedOut are queried;
                    // others are skipped, not asked for a value they don't have.
                    AnimatorControllerParameter param = animator.parameters.FirstOrDefault(p => p.name == "poppedOut" && p.type == AnimatorControllerParameterType.Bool);
                    if (param != null && animator.GetBool("poppedOut"))
                    {
                        poppedVisual = true;
                        break;
                    }
                }
            }
            catch
            {
            }

            // A state index of 2 or more, or any poppedOut bool that is true, counts as popped.
            // poppedAt below 0 means no pop has been seen yet.
            if (state >= 2 || poppedVisual)
            {
                if (this.poppedAt < 0f)
                {
                    this.poppedAt = Time.realtimeSinceStartup;
                    PracticeController.LogJesterSequenceDiagnostic(this.enemy, "sequence assist observed popped state/visual", true);
                    PracticeController.RecoverPoppedJesterState(this.enemy, GameNetworkManager.Instance?.localPlayerController, "sequence assist observed pop");
                }
                else if (Time.realtimeSinceStartup - this.poppedAt >= 5.0f)
                {
                    Destroy(this);
                }
            }
        }
    }

    /// <summary>
    /// God mode and auto-rescue act on a real hit: the hit is skipped when either takes it over,
    /// and god mode heals again after any hit that went through.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    internal static class PlayerDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, int damageNumber)
        {
            // The || short-circuits: the auto-rescue check is consulted only when god mode does
            // not block. Either returning true makes the prefix return false, which skips
            // DamagePlayer.
            return !(PracticeController.ShouldBlockPlayerDamage(__instance) || PracticeController.ShouldAutoRescueLethalDamage(__instance, damageNumber, "DamagePlayer"));
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            // Harmony runs postfixes even when the prefix skipped the original, so this is called
            // after every DamagePlayer, blocked or not.
            PracticeController.ForceHealAfterBlockedDamage(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    internal static class PlayerKillPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            // Same short-circuit as for damage: the auto-rescue check runs only if god mode did
            // not already block the kill.
            return !(PracticeController.ShouldBlockPlayerKill(__instance, "KillPlayer") || PracticeController.ShouldAutoRescueKill(__instance, "KillPlayer"));
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class PlayerUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            // Runs after the game's Update for every PlayerControllerB that updates, once the game
            // has written its state for this frame; the instance is passed on as-is.
            PracticeController.MaintainLocalPlayerInvincibleAfterPlayerUpdate(__instance);
        }
    }

    /// <summary>
    /// The ship terminal's entry: a practice reply replaces the game's parse of the typed
    /// sentence; null lets the game's own parser run.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalParsePlayerSentencePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            string text = __instance.screenText != null ? __instance.screenText.text : "";
            // The typed sentence is the last textAdded characters of the screen text. With 120
            // characters on screen and textAdded 8, the last 8 are parsed. A negative count gives
            // an empty string, and a count past the length gives the whole text.
            int typed = Mathf.Clamp(__instance.textAdded, 0, text.Length);
            string reply = PracticeController.HandleShipTerminalPracticeCommand(text.Substring(text.Length - typed));
            if (reply == null)
            {
                return true;
            }

            // A fresh node for each command; clearPreviousText makes the reply replace the screen.
            // Returning false skips the game's parser, so this node is what the caller receives.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = reply;
            node.clearPreviousText = true;
            __result = node;
            return false;
        }
    }

    /// <summary>
    /// The chat's entry: a handled command is not sent as chat, and its reply is shown as a tip
    /// once the game's submit has finished.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "SubmitChat")]
    internal static class HudSubmitChatPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(HUDManager __instance)
        {
            // When the command is handled, false skips the game's SubmitChat, so the text is not
            // sent as chat.
            return !PracticeController.TryHandleChatCommand(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance)
        {
            // Harmony calls this after every submit, handled or not.
            PracticeController.CompleteHandledChatCommand(__instance);
        }
    }

    [HarmonyPatch(typeof(RoundManager), "GeneratedFloorPostProcessing")]
    internal static class GeneratedFloorPostProcessingPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after the game's floor post-processing has finished, as a diagnostic hook.
            PracticeController.DiagnosticOnGeneratedFloorPostProcessing();
        }
    }

    /// <summary>
    /// The non-static methods of one name that a game type, found by name, declares itself; none
    /// when the type is missing.
    /// </summary>
    internal static class PatchTargets
    {
        internal static IEnumerable<MethodBase> Declared(string typeName, string methodName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) return Enumerable.Empty<MethodBase>();
            // Every overload with that name is returned. Methods the type only inherits are not,
            // so a type that merely inherits the method yields nothing and nothing is patched.
            return type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(m => !m.IsStatic && m.Name == methodName);
        }
    }

    /// <summary>
    /// Once the Giant Sapsucker has placed its nest, the practice layout moves the nest and eggs
    /// beside its home in the red area.
    /// </summary>
    [HarmonyPatch]
    internal static class GiantKiwiNestPlacementPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return PatchTargets.Declared("GiantKiwiAI", "PlaceBirdNest");
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            // "<unknown>" stands in if Harmony supplies no original method.
            PracticeController.ApplyPracticeGiantKiwiNestPositionAfterSpawn(__instance, (__originalMethod?.Name ?? "<unknown>") + " postfix");
        }
    }

    /// <summary>
    /// The masked enemy's kill lifecycle: its finished kill animation rearms it, and while that
    /// rearm is pending its touch does not start a new kill.
    /// </summary>
    [HarmonyPatch]
    internal static class MaskedLifecyclePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return PatchTargets.Declared("MaskedPlayerEnemy", "FinishKillAnimation");
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            // The as-cast gives null if the instance is not an EnemyAI, and null is passed on.
            PracticeController.OnMaskedLifecyclePostfix(__instance as EnemyAI, __originalMethod?.Name ?? "<unknown>");
        }
    }

    /// <summary>
    /// Skips the masked enemy's collision handling with a player while the controller reports an
    /// inventory-recovery rearm pending for it.
    /// </summary>
    [HarmonyPatch]
    internal static class MaskedCollisionGuardPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Only the overload taking exactly one Collider is patched, because the prefix's other
            // parameter binds to that argument.
            return PatchTargets.Declared("MaskedPlayerEnemy", "OnCollideWithPlayer").Where(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Collider) }));
        }

        [HarmonyPrefix]
        private static bool Prefix(object __instance, Collider other)
        {
            return !PracticeController.ShouldBlockMaskedCollisionDuringInvRecovery(__instance as EnemyAI, other);
        }
    }

    /// <summary>
    /// The Jester's initial values: a reset after it has popped is skipped in practice, and each
    /// completed initialization gets the crank/pop sequence assist.
    /// </summary>
    [HarmonyPatch]
    internal static class JesterInitialValuesPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return PatchTargets.Declared("JesterAI", "SetJesterInitialValues");
        }

        [HarmonyPrefix]
        private static bool Prefix(object __instance)
        {
            // False skips the game's reset. The postfix below still runs for skipped calls.
            return PracticeController.ShouldAllowJesterSetInitialValues(__instance as EnemyAI);
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance)
        {
            PracticeController.OnJesterSetInitialValuesPostfix(__instance as EnemyAI);
        }
    }

    /// <summary>
    /// An Old Bird missile that reaches the practice platform or its edge walls explodes there.
    /// </summary>
    [HarmonyPatch]
    internal static class OldBirdMissileFlightPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return PatchTargets.Declared("RadMechMissile", "FlyStep");
        }

        [HarmonyPrefix]
        private static bool Prefix(object __instance)
        {
            // True from the controller means the missile was handled at the practice surface, so
            // the game's FlyStep is skipped for that step.
            return !PracticeController.TryHandlePracticeOldBirdMissileSurfaceCollision(__instance);
        }
    }

    /// <summary>
    /// Logs after each of four named dog lifecycle methods, matched exactly and case-sensitively; a
    /// missing MouthDogAI type patches nothing.
    /// </summary>
    [HarmonyPatch]
    internal static class MouthDogLifecycleDiagnosticPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type type = AccessTools.TypeByName("MouthDogAI");
            if (type == null) yield break;

            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal)
            {
                "EnterLunge",
                "EndLungeServerRpc",
                "EndLungeClientRpc",
                "KillPlayer"
            };

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (method.IsStatic || !names.Contains(method.Name)) continue;
                yield return method;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            PracticeController.OnDogLifecyclePostfix(__instance as EnemyAI, __originalMethod?.Name ?? "<unknown>");
        }
    }

    [HarmonyPatch]
    internal static class ManeaterKillLifecycleDiagnosticPatch
    {
        /// <summary>
        /// Picks methods whose names contain KillPlayer or KillAnimation in any case, plus one
        /// exact name. A name such as KillPlayerClientRpc would match.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            Type type = AccessTools.TypeByName("CaveDwellerAI");
            if (type == null)
            {
                yield break;
            }

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (method.IsStatic)
                {
                    continue;
                }

                string name = method.Name;
                if (name.IndexOf("KillPlayer", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("KillAnimation", StringComparison.OrdinalIgnoreCase) >= 0
                    || name == "CancelSpecialAnimationWithPlayer")
                {
                    yield return method;
                }
            }
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            PracticeController.OnManeaterLifecyclePostfix(__instance as EnemyAI, __originalMethod?.Name ?? "<unknown>");
        }
    }

    /// <summary>
    /// Brackets every matching Jester method with PREFIX and POSTFIX log lines, so the entry and
    /// exit of each call show up around whatever it did in between.
    /// </summary>
    [HarmonyPatch]
    internal static class JesterLifecycleDiagnosticPatch
    {
        /// <summary>
        /// Harmony refuses a patch class whose TargetMethods yields nothing, so without
        /// diagnostics the class is skipped here.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return PracticeController.DiagnosticsEnabled;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            if (!PracticeController.DiagnosticsEnabled) yield break;
            Type type = AccessTools.TypeByName("JesterAI");
            if (type == null)
            {
                yield break;
            }

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                // SetJesterInitialValues is left out; JesterInitialValuesPatch handles it.
                if (method.IsStatic || method.Name == "SetJesterInitialValues")
                {
                    continue;
                }

                string name = method.Name;
                // Substring matches in any case. For example, any method with Chase anywhere in
                // its name is logged.
                if (name.IndexOf("KillPlayer", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Collide", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Chase", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return method;
                }
            }
        }

        [HarmonyPrefix]
        private static void Prefix(object __instance, MethodBase __originalMethod)
        {
            PracticeController.LogJesterLifecycleHook(__instance as EnemyAI, __originalMethod?.Name ?? "<unknown>", "PREFIX");
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            PracticeController.LogJesterLifecycleHook(__instance as EnemyAI, __originalMethod?.Name ?? "<unknown>", "POSTFIX");
        }
    }
}
