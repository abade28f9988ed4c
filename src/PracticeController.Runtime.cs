using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Seconds after a session starts before the tick builds the arena itself when the floor
        /// hook has not built it yet (the ship may not have landed).
        /// </summary>
        private const float ArenaCreationDelaySeconds = 2f;

        /// <summary>
        /// The plug-in's frame driver. Runs once per frame whatever calls it, and keeps each step
        /// in its own try so one failing step does not stop the others.
        /// </summary>
        internal static void RuntimeFrameTick(string source)
        {
            if (lastRuntimeFrameTick == Time.frameCount) return;
            lastRuntimeFrameTick = Time.frameCount;
            lastRuntimeDriverSource = source;

            RunTickStep("toggle key", HandlePracticeToggleKey);
            RunTickStep("session", MaintainPracticeSession);

            // Both overlays also clear themselves when no session is active.
            float now = Time.realtimeSinceStartup;
            RunTickStep("visuals", PluginVisualTick);
            if (now >= nextStatsHudUpdateTime)
            {
                nextStatsHudUpdateTime = now + 0.05f;
                RunTickStep("stats overlay", DrawPracticeStatsOverlay);
            }
            if (!PracticeActive) return;

            // The player watchdogs do not check the session themselves.
            RunTickStep("pending rescue", ProcessPendingLocalPlayerRescue);
            RunTickStep("invincible", MaintainLocalPlayerInvincibleIfEnabled);
            RunTickStep("critical visual gate", ApplyCriticalVisualHealthGate);
            RunTickStep("fox rescue resets", ProcessPendingBushWolfPostRescueResets);
            RunTickStep("masked resets", ProcessPendingMaskedKillResets);
            RunTickStep("fast boundary", PluginFastBoundaryTick);
            RunTickStep("awareness", SuppressEnemyAwarenessIfPlayerOutsideRedArea);
            RunTickStep("special spawn groups", ResolvePendingSpecialSpawnGroupsIfNeeded);
            RunTickStep("sapsucker homes", ProcessPendingGiantKiwiHomeRestores);

            if (now >= nextRuntimeDriverDiagTime)
            {
                nextRuntimeDriverDiagTime = now + 30f;
                Plugin.Log.LogInfo($"[RuntimeDiag] driver={source} frame={Time.frameCount} arenaCreated={ArenaCreated} spawnedEnemies={SpawnedEnemies.Count}");
            }

            if (now >= nextRuntimeTickTime)
            {
                nextRuntimeTickTime = now + 0.25f;
                if (!ArenaCreated && now >= arenaCreationAllowedTime)
                    RunTickStep("arena", () => TryCreatePracticeArenaSafely("runtime tick fallback", false, true));
                RunTickStep("enemy tracking", () => RefreshEnemyTracking(false));
                RunTickStep("enemy area", KeepEnemiesInsideEnemyArea);
                RunTickStep("special enemies", MaintainSpecialEnemyPracticeBehaviour);
                RunTickStep("baboon hawk group", MaintainPendingBaboonHawkGrouping);
                RunTickStep("late world cleanup", RunLateWorldCleanupIfDue);
                RunTickStep("loose item cleanup", MaintainPracticeInitialLooseItemCleanup);
                RunTickStep("terminal", MaintainShipTerminalInteraction);
                RunTickStep("keep alive", KeepLocalPlayerAliveButNotAlwaysHealed);
            }

            if (now >= nextNoonTimeForceTime)
            {
                nextNoonTimeForceTime = now + 1f;
                RunTickStep("noon", ForcePracticeTimeNoon);
            }

            if (now >= nextSlowTickTime)
            {
                nextSlowTickTime = now + 1f;
                RunTickStep("weather", () => DisablePracticeWeatherAndAmbientEffects("runtime slow tick"));
                RunTickStep("rescue", RescueLocalPlayerIfNeeded);
            }
        }

        private static void RunTickStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Runtime] {name} step failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// F6 queues practice for the next hosted game, or clears the queue and ends a running
        /// session.
        /// </summary>
        private static void HandlePracticeToggleKey()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.f6Key.wasPressedThisFrame) return;
            PracticeQueued = !PracticeQueued;
            Plugin.Log.LogInfo("[Session] F6 pressed. PracticeQueued=" + PracticeQueued.ToString().ToUpperInvariant() + (PracticeQueued ? " (host a game to start practice)" : ""));
            if (!PracticeQueued) EndPracticeSession("F6 toggled practice off");
        }

        /// <summary>
        /// Starts the session once a queued practice has a running game with a local player, and
        /// ends it when that game is left.
        /// </summary>
        private static void MaintainPracticeSession()
        {
            bool inGame = StartOfRound.Instance != null && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null;
            if (PracticeActive && !inGame)
            {
                EndPracticeSession("game left");
            }
            else if (!PracticeActive && PracticeQueued && inGame)
            {
                StartPracticeSession();
            }
        }

        /// <summary>
        /// Resets what the previous session left behind (the arena flags, tracked enemies and the
        /// hidden map lists all belonged to the game that was left), then marks the session active.
        /// </summary>
        private static void StartPracticeSession()
        {
            ArenaCreated = false;
            floorPostProcessingArenaAttempted = false;
            roundManagerRefreshAttempted = false;
            lateWorldCleanupPending = false;
            practiceAmbientEffectsDisabled = false;
            ArenaObjects.Clear();
            EnemyBoundaryWallColliders.Clear();
            SpawnedEnemies.Clear();
            DisabledMapRenderers.Clear();
            DisabledMapColliders.Clear();
            DisabledTerrains.Clear();
            PracticeSpawnedUtilityObjects.Clear();
            arenaCreationAllowedTime = Time.realtimeSinceStartup + ArenaCreationDelaySeconds;
            nextArenaAttemptTime = 0f;
            PracticeActive = true;
            Plugin.Log.LogInfo("[Session] PracticeActive=TRUE host=" + (GameNetworkManager.Instance.localPlayerController.playerUsername ?? "local player"));
        }

        private static void RunLateWorldCleanupIfDue()
        {
            if (!lateWorldCleanupPending || Time.realtimeSinceStartup < lateWorldCleanupDueTime) return;
            lateWorldCleanupPending = false;
            DisableExistingMapVisualsAndColliders();
            int clouds = DisableDustCloudObjects();
            LogAmbientSourceInventoryOnce("late world cleanup");
            Plugin.Log.LogInfo("[WorldCleanup] Late cleanup pass done. dustClouds=" + clouds);
        }

        /// <summary>
        /// Records the ship terminal, its parents, its children and its trigger, so the map
        /// hiding passes leave them alone.
        /// </summary>
        private static void RefreshShipTerminalProtectionCache()
        {
            ShipTerminalProtectedObjectIds.Clear();
            foreach (GameObject obj in GetShipTerminalObjects())
                ShipTerminalProtectedObjectIds.Add(obj.GetInstanceID());
        }

        private static IEnumerable<GameObject> GetShipTerminalObjects()
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null) yield break;
            Component trigger = GetFieldOrPropertyValue(terminal, "terminalTrigger") as Component;
            foreach (Component root in new[] { terminal, trigger })
            {
                if (root == null) continue;
                for (Transform t = root.transform; t != null; t = t.parent) yield return t.gameObject;
                foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) yield return child.gameObject;
            }
        }

        /// <summary>
        /// At most once a second: turns the terminal's objects, renderers, colliders and trigger
        /// back on if anything hid them, so the terminal stays usable during practice.
        /// </summary>
        private static void MaintainShipTerminalInteraction()
        {
            if (!PracticeActive || Time.realtimeSinceStartup < nextTerminalInteractionRepairTime) return;
            nextTerminalInteractionRepairTime = Time.realtimeSinceStartup + 1f;
            int restored = 0;
            foreach (GameObject obj in GetShipTerminalObjects().Distinct().ToList())
            {
                if (!obj.activeSelf) { obj.SetActive(true); restored++; }
                foreach (Renderer renderer in obj.GetComponents<Renderer>())
                    if (!renderer.enabled) { renderer.enabled = true; DisabledMapRenderers.Remove(renderer); restored++; }
                foreach (Collider collider in obj.GetComponents<Collider>())
                    if (!collider.enabled) { collider.enabled = true; DisabledMapColliders.Remove(collider); restored++; }
                foreach (InteractTrigger trigger in obj.GetComponents<InteractTrigger>())
                    if (!GetBoolFieldOrPropertyValue(trigger, "interactable")) { SetBoolFieldIfExists(trigger, "interactable", true); restored++; }
            }
            if (restored > 0) Plugin.Log.LogInfo("[TerminalRestore] Re-enabled ship terminal parts: " + restored);
        }

        /// <summary>
        /// Prefixes the Bracken's kill-animation methods, found by name like the DetectNoise
        /// patch. The kill goes ahead unless the local player is protected by god mode or
        /// auto-rescue, which then handle it as they handle KillPlayer.
        /// </summary>
        internal static void PatchBrackenKillAnimationGuard(Harmony harmony)
        {
            if (harmony == null) return;
            try
            {
                Type type = AccessTools.TypeByName("FlowermanAI");
                MethodInfo prefix = typeof(PracticeController).GetMethod(nameof(BrackenKillAnimationGuardPrefix), BindingFlags.NonPublic | BindingFlags.Static);
                if (type == null || prefix == null)
                {
                    Plugin.Log.LogWarning("[BrackenDiag] Kill-animation guard not applied: Bracken type or prefix not found.");
                    return;
                }

                int patched = 0;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.IsAbstract || method.Name.IndexOf("KillAnimation", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try
                    {
                        harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                        patched++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"[BrackenDiag] Could not patch {type.Name}.{DescribeMethodSignature(method)}: {ex.Message}");
                    }
                }
                Plugin.Log.LogInfo($"[BrackenDiag] Patched {patched} Bracken kill-animation method(s).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[BrackenDiag] Kill-animation guard setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The victim is the player argument, or the player whose id is passed, else the local
        /// player. Returning false skips the kill animation.
        /// </summary>
        private static bool BrackenKillAnimationGuardPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            try
            {
                PlayerControllerB victim = __args?.OfType<PlayerControllerB>().FirstOrDefault();
                if (victim == null && __args != null && __args.Length > 0 && __args[0] is int playerId && StartOfRound.Instance != null && playerId >= 0 && playerId < StartOfRound.Instance.allPlayerScripts.Length)
                    victim = StartOfRound.Instance.allPlayerScripts[playerId];
                if (victim == null) victim = GameNetworkManager.Instance?.localPlayerController;
                string source = "Bracken " + (__originalMethod?.Name ?? "kill animation");
                if (ShouldBlockPlayerKill(victim, source) || ShouldAutoRescueKill(victim, source))
                {
                    Plugin.Log.LogWarning("[BrackenDiag][GUARD] Skipped " + source + " for a protected player.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[BrackenDiag][GUARD] failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            return true;
        }
    }
}
