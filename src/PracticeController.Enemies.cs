using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PracticeSandbox;

internal static partial class PracticeController
{
    /// <summary>
    /// Prepares one freshly spawned enemy. Old Bird and Forest Giant types keep their own spawn
    /// sequence and only get serverPosition synced. Every other enemy is pulled into the arena,
    /// snapped to the practice NavMesh and warped there. Any exception is logged and the enemy is
    /// left wherever it got to.
    /// </summary>
    private static void PrepareEnemyForPractice(EnemyAI enemy, EnemyDefinition definition)
    {
        if (enemy == null)
        {
            return;
        }

        try
        {
            // Old Birds start a guaranteed one-second singing/flying sequence in
            // EnemyAI.Start. Do not initialize their movement, position them, or
            // re-warp their NavMeshAgent while that sequence is active. Doing so
            // nudges an unrelated animator driver and makes Animator log
            // index-out-of-range errors intermittently.
            var originalOldBirdLifecycle = IsOldBirdLike(enemy);

            // Forest Giant is the same shape of problem: its own spawn sequence keeps
            // it inside ventAnimationFinished/inSpecialAnimation situations and lets it
            // wander off if we try to take ownership too early. Let the base spawn run.
            var preserveVanillaSpawnLifecycle = originalOldBirdLifecycle || IsForestGiantLike(enemy);

            if (!preserveVanillaSpawnLifecycle)
            {
                // Bunker Spiders use these fields to stay under the ceiling until
                // their vanilla vent/ceiling animation is complete. The old practice
                // build skipped that part and then force-cleared it during updates,
                // so the enemy looked like it was hanging beside the player instead
                // of clinging to the ceiling.
                SetBoolFieldIfExists(enemy, "ventAnimationFinished", true);
                SetBoolFieldIfExists(enemy, "inSpecialAnimation", false);
            }

            SetBoolFieldIfExists(enemy, "isOutside", definition.PreferOutside);

            // Keep vanilla enemy movement intact. We only strip collectible and
            // carry-related components so enemies never trigger loot interactions.
            DisablePracticeEnemyPickupComponents(enemy);

            ConfigureTulipSnakeDiagnosticsIfNeeded(enemy, "PrepareEnemyForPractice");
            AttachTulipBoundaryGuardIfNeeded(enemy, "PrepareEnemyForPractice");
            LogOutdoorEnemyDiagnosticsIfNeeded(enemy, definition, "PrepareEnemyForPractice");
            LogEnemyMovementDiagnostic(enemy, $"Prepare start for {definition.DisplayName}", force: true);

            if (preserveVanillaSpawnLifecycle)
            {
                // Records the current spawn position as the server position without moving the
                // body, so the preserved spawn sequence starts from where the game placed it.
                SetVector3FieldIfExists(enemy, "serverPosition", enemy.transform.position);
                var preserveMessage = $"preserving vanilla spawn lifecycle id={enemy.GetInstanceID()} type={enemy.GetType().Name} pos={FormatVector3(enemy.transform.position)} ventFinished={GetFieldOrPropertyValue(enemy, "ventAnimationFinished")} inSpecial={GetFieldOrPropertyValue(enemy, "inSpecialAnimation")} timeSinceSpawn={GetFieldOrPropertyValue(enemy, "timeSinceSpawn")} exitVent={GetFieldOrPropertyValue(enemy, "exitVentAnimationTime")}";
                Plugin.Log.LogWarning($"[SpawnLifecycle][PRESERVE] {preserveMessage}");
            }
            else
            {
                // The clamp also replaces Y with the safe spawn height and snaps to the NavMesh,
                // so an enemy already inside the arena still gets its height reset here.
                enemy.transform.position = ClampPointInsideEnemyArea(enemy.transform.position);
                LogEnemyMovementDiagnostic(enemy, "after ClampPointInsideEnemyArea in Prepare", force: true);

                var navMeshAgent = enemy.GetComponent<NavMeshAgent>();
                if (navMeshAgent != null)
                {
                    navMeshAgent.enabled = true;
                    navMeshAgent.updatePosition = true;
                    navMeshAgent.updateRotation = true;

                    Vector3 snappedPracticePosition = enemy.transform.position;
                    TrySnapToPracticeNavMesh(ref snappedPracticePosition);
                    snappedPracticePosition = RaiseEnemySpawnPosition(snappedPracticePosition);

                    try
                    {
                        bool warpResult = navMeshAgent.Warp(snappedPracticePosition);
                        Vector3 finalPracticePosition = snappedPracticePosition;
                        if (warpResult && navMeshAgent.isOnNavMesh)
                        {
                            // After a successful warp, nextPosition is the point the agent
                            // actually landed on, which can differ from the requested point.
                            Vector3 warpedPosition = navMeshAgent.nextPosition;
                            finalPracticePosition = ApplyEnemyPracticeVisualLift(enemy, navMeshAgent, warpedPosition);
                            enemy.transform.position = finalPracticePosition;
                            // The transform carries the visual lift, but nextPosition is set back
                            // to the warped point afterwards. This keeps the agent simulating on
                            // the NavMesh surface instead of at the lifted height.
                            navMeshAgent.nextPosition = warpedPosition;
                            navMeshAgent.ResetPath();
                        }
                        else
                        {
                            // When the warp fails, only the transform moves and the agent is left
                            // wherever it was.
                            finalPracticePosition = ApplyEnemyPracticeVisualLift(enemy, navMeshAgent, snappedPracticePosition);
                            enemy.transform.position = finalPracticePosition;
                        }

                        SetVector3FieldIfExists(enemy, "serverPosition", finalPracticePosition);
                        Plugin.Log.LogInfo($"[Diag][EnemyWarp] PrepareEnemyForPractice warpResult={warpResult} requested={FormatVector3(snappedPracticePosition)} final={FormatVector3(finalPracticePosition)} visualLift={GetEnemyPracticeVisualLift(enemy):F2} agentOnNavMesh={navMeshAgent.isOnNavMesh} agentNextPosition={FormatVector3(navMeshAgent.nextPosition)} transform={FormatVector3(enemy.transform.position)}");
                    }
                    catch
                    {
                        // If the warp path throws, this falls back to the snapped position without
                        // any visual lift.
                        enemy.transform.position = snappedPracticePosition;
                        SetVector3FieldIfExists(enemy, "serverPosition", snappedPracticePosition);
                    }
                }

                // Also covers enemies with no NavMeshAgent, whose serverPosition would otherwise
                // keep the pre-clamp spawn point.
                SetVector3FieldIfExists(enemy, "serverPosition", enemy.transform.position);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"PrepareEnemyForPractice failed for {definition.DisplayName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds every EnemyAI in the scene, including inactive ones, to SpawnedEnemies. It never
    /// removes entries; destroyed enemies are pruned by the boundary loops. Without force, the scan
    /// is skipped until nextEnemyRescanTime.
    /// </summary>
    private static void RefreshEnemyTracking(bool force)
    {
        if (!PracticeActive)
        {
            return;
        }

        if (!force && Time.realtimeSinceStartup < nextEnemyRescanTime)
        {
            return;
        }
        nextEnemyRescanTime = Time.realtimeSinceStartup + 1f;

        var changed = false;
        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>(true))
        {
            if (enemy == null)
            {
                continue;
            }

            // List.Contains keeps each enemy tracked once, so hitbox visuals and Baboon Hawk
            // grouping are set up only on first sight.
            if (!SpawnedEnemies.Contains(enemy))
            {
                SpawnedEnemies.Add(enemy);
                changed = true;
                Plugin.Log.LogInfo($"Tracked enemy in practice mode: {enemy.enemyType?.enemyName ?? enemy.name}");
                if (PracticeHitboxOverlayEnabled) AddHitboxVisualsForEnemy(enemy);
                if (IsBaboonHawkLike(enemy)) ScheduleBaboonHawkGrouping();
            }
        }

    }

    /// <summary>
    /// Runs at most every 0.10 s. It walks backwards so RemoveAt on a destroyed enemy does not skip
    /// the next entry.
    /// </summary>
    internal static void PluginFastBoundaryTick()
    {
        if (!(PracticeActive && ArenaCreated) || !EnemyRedBoundaryGuardEnabled) return;
        var now = Time.realtimeSinceStartup;
        if (now < nextFastBoundaryTickTime) return;
        nextFastBoundaryTickTime = now + 0.10f;

        MaintainBushWolfPracticeHeight();

        for (int i = SpawnedEnemies.Count - 1; i >= 0; i--)
        {
            var enemy = SpawnedEnemies[i];
            if (enemy == null) { SpawnedEnemies.RemoveAt(i); continue; }
            if (IsEnemyDead(enemy)) continue;
            if (Normalize(enemy.GetType().Name).Contains("giantkiwi") && IsGiantKiwiInitializationProtected(enemy)) continue;
            var position = enemy.transform.position;
            var delta = position - EnemyAreaCenter;
            var horizontal = Vector3.Dot(delta, EnemyAreaRight);
            var forward = Vector3.Dot(delta, EnemyAreaForward);
            var overshoot = Mathf.Max(0f, Mathf.Abs(horizontal) - EnemyAreaHalfSize);
            var forwardOvershoot = Mathf.Max(0f, Mathf.Abs(forward) - EnemyAreaHalfSize);
            // Allows up to 3 units past the edge on either axis before pulling back. Example: with
            // half size 20, an enemy at 22.5 (overshoot 2.5) is left alone, while one at 24
            // (overshoot 4) is snapped in.
            if (Mathf.Max(overshoot, forwardOvershoot) <= 3f) continue;
            var snapped = ClampPointInsideEnemyArea(position);
            // resetPath is false so the enemy keeps its current path; only a destination near the
            // edge is redirected below.
            MoveEnemyToPoint(enemy, snapped, resetPath: false);
            var agent = enemy.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // Clears velocity so leftover momentum does not carry the enemy straight back over
                // the edge.
                agent.velocity = Vector3.zero;
                var destination = agent.destination;
                var destinationDelta = destination - EnemyAreaCenter;
                var destinationHorizontal = Vector3.Dot(destinationDelta, EnemyAreaRight);
                var destinationForward = Vector3.Dot(destinationDelta, EnemyAreaForward);
                // The 4-unit margin matches the clamp inset. A destination already produced by
                // ClampPointInsideEnemyArea sits exactly on that line, is not greater than it, and
                // so is not re-set every tick.
                if (Mathf.Abs(destinationHorizontal) > EnemyAreaHalfSize - 4f || Mathf.Abs(destinationForward) > EnemyAreaHalfSize - 4f)
                {
                    agent.SetDestination(ClampPointInsideEnemyArea(destination));
                }
            }
        }
    }


    /// <summary>
    /// The first baseOffset seen for each Bush Wolf instance is stored as its baseline. The offset
    /// is adjusted only while the wolf is hiding in behaviour state 0 and is not killing or
    /// dragging; in every other state it is put back to the baseline.
    /// </summary>
    private static void MaintainBushWolfPracticeHeight()
    {
        if (!PracticeActive || !ArenaCreated) return;
        float targetY = GetEnemyFloorY();
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null || IsEnemyDead(enemy) || !IsBushWolfLike(enemy)) continue;
            var agent = enemy.GetComponent<NavMeshAgent>();
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) continue;

            int id = enemy.GetInstanceID();
            if (!BushWolfOriginalBaseOffsets.TryGetValue(id, out float baseline))
            {
                baseline = agent.baseOffset;
                BushWolfOriginalBaseOffsets[id] = baseline;
            }

            bool hiding = GetBoolFieldOrPropertyValue(enemy, "isHiding");
            bool killing = GetBoolFieldOrPropertyValue(enemy, "inKillAnimation");
            bool dragging = GetBoolFieldOrPropertyValue(enemy, "dragging");

            if (!hiding || killing || dragging || enemy.currentBehaviourStateIndex != 0)
            {
                // Outside the hidden idle state, restore the original
                // NavMeshAgent baseOffset.
                if (Mathf.Abs(agent.baseOffset - baseline) > 0.02f)
                {
                    try { agent.baseOffset = baseline; } catch { }
                }
                continue;
            }

            float needed = targetY - enemy.transform.position.y;
            // Differences under 0.18 are ignored so the offset does not jitter around the floor
            // height.
            if (Mathf.Abs(needed) < 0.18f) continue;
            // The offset may range from 0.20 below to 1.50 above the baseline. Example: with
            // baseline 0, floor Y 10 and wolf Y 8, needed is 2, but desired is capped at 1.5.
            float desired = Mathf.Clamp(agent.baseOffset + needed, baseline - 0.20f, baseline + 1.50f);
            // Bush Wolf uses NavMeshAgent.baseOffset for vertical placement on
            // the vanilla interior. The practice NavMesh can report a slightly
            // lower agent Y than the visible wolf in this non-vanilla arena, so
            // lift the agent instead of destroying the body's transform height.
            try { agent.baseOffset = desired; } catch { }
        }
    }



    /// <summary>
    /// Runs three independent checks. The red guard fires only past a 3-unit overshoot. The leash
    /// fires on any exit from the square or a bad height. The Tulip guard fires on the same
    /// conditions, throttled per snake. Any one of them triggers a move back inside.
    /// </summary>
    private static void KeepEnemiesInsideEnemyArea()
    {
        if (!ArenaCreated)
        {
            return;
        }

        // Iterating over a copy allows removal from SpawnedEnemies inside the loop.
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null)
            {
                SpawnedEnemies.Remove(enemy);
                continue;
            }

            if (IsEnemyDead(enemy))
            {
                continue;
            }

            if (Normalize(enemy.GetType().Name).Contains("giantkiwi") && IsGiantKiwiInitializationProtected(enemy))
            {
                continue;
            }

            var position = enemy.transform.position;
            var delta = position - EnemyAreaCenter;
            var horizontal = Vector3.Dot(delta, EnemyAreaRight);
            var forward = Vector3.Dot(delta, EnemyAreaForward);

            var outsideArea = horizontal < -EnemyAreaHalfSize || horizontal > EnemyAreaHalfSize || forward < -EnemyAreaHalfSize || forward > EnemyAreaHalfSize;
            // Height band relative to the floor: below floor minus PracticeNavMeshHeightTolerance,
            // more than 3 above, or more than 0.25 below. suspiciousY still catches a small sink
            // when the tolerance is larger than 0.25.
            var underFloor = position.y < GetEnemyFloorY() - PracticeNavMeshHeightTolerance;
            var tooHigh = position.y > GetEnemyFloorY() + 3f;
            var suspiciousY = position.y < GetEnemyFloorY() - 0.25f;
            var horizontalOvershoot = Mathf.Max(0f, Mathf.Abs(horizontal) - EnemyAreaHalfSize);
            var forwardOvershoot = Mathf.Max(0f, Mathf.Abs(forward) - EnemyAreaHalfSize);
            var deepRedViolation = EnemyRedBoundaryGuardEnabled && Mathf.Max(horizontalOvershoot, forwardOvershoot) > 3f;
            // ShouldRunTulipBoundaryGuard comes last so its 0.35 s cooldown is started only when
            // the snake is actually out of bounds.
            var tulipViolation = TulipBoundaryGuardEnabled && IsTulipEnemy(enemy) && (outsideArea || underFloor || tooHigh || suspiciousY) && ShouldRunTulipBoundaryGuard(enemy);
            var leashViolation = EnemyLeashEnabled && (outsideArea || underFloor || tooHigh || suspiciousY);
            if (deepRedViolation || tulipViolation || leashViolation)
            {
                LogEnemyMovementDiagnostic(enemy, $"BoundaryGuard outside={outsideArea} underFloor={underFloor} suspiciousY={suspiciousY} tooHigh={tooHigh} redGuard={EnemyRedBoundaryGuardEnabled} leash={EnemyLeashEnabled}", force: false);
                if (tulipViolation)
                {
                    Plugin.Log.LogInfo($"[TulipDiag][Guard] Returning Tulip Snake to enemy area. outside={outsideArea} underFloor={underFloor} suspiciousY={suspiciousY} tooHigh={tooHigh} pos={FormatVector3(position)}");
                }
                MoveEnemyToPoint(enemy, ClampPointInsideEnemyArea(position), resetPath: false);
            }
        }

        if (ShouldLogGlobalDiagnostic(ref nextEnemySummaryDiagnosticTime, 2f))
        {
            LogEnemySummaryDiagnostics("KeepEnemiesInsideEnemyArea periodic summary");
        }
    }

    /// <summary>
    /// Allows one Tulip guard action per enemy instance every 0.35 s. A true result also starts the
    /// next window, so the call is not read-only.
    /// </summary>
    internal static bool ShouldRunTulipBoundaryGuard(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return false;
        }

        var id = enemy.GetInstanceID();
        if (TulipBoundaryGuardNextTimes.TryGetValue(id, out var nextAt) && Time.realtimeSinceStartup < nextAt)
        {
            return false;
        }

        TulipBoundaryGuardNextTimes[id] = Time.realtimeSinceStartup + 0.35f;
        return true;
    }



    /// <summary>
    /// Prefixes every concrete DetectNoise that takes a Vector3, on every EnemyAI subclass in the
    /// game assembly. DeclaredOnly makes each override get patched once, on the type that declares
    /// it. A method that fails to patch is logged and skipped without stopping the rest.
    /// </summary>
    internal static void PatchEnemyNoiseDetection(Harmony harmony)
    {
        if (harmony == null)
        {
            return;
        }

        try
        {
            var prefix = typeof(PracticeController).GetMethod(nameof(EnemyNoiseBoundaryPrefix), BindingFlags.NonPublic | BindingFlags.Static);
            if (prefix == null)
            {
                Plugin.Log.LogWarning("[StealthDiag] Noise-boundary prefix method was not found.");
                return;
            }

            var harmonyPrefix = new HarmonyMethod(prefix);
            var patchedCount = 0;
            foreach (var type in typeof(EnemyAI).Assembly.GetTypes())
            {
                if (!typeof(EnemyAI).IsAssignableFrom(type))
                {
                    continue;
                }

                const BindingFlags methodBindings = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (var method in type.GetMethods(methodBindings))
                {
                    if (method.Name != "DetectNoise" || method.IsAbstract)
                    {
                        continue;
                    }

                    if (!method.GetParameters().Any(parameter => parameter.ParameterType == typeof(Vector3)))
                    {
                        continue;
                    }

                    try
                    {
                        harmony.Patch(method, prefix: harmonyPrefix);
                        patchedCount++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"[StealthDiag] Could not patch {type.Name}.{DescribeMethodSignature(method)}: {ex.Message}");
                    }
                }
            }

            Plugin.Log.LogInfo($"[StealthDiag] Patched {patchedCount} enemy DetectNoise method(s) for the red-area sound boundary.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[StealthDiag] Dynamic DetectNoise patch setup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses object __instance and object[] __args so one prefix fits every DetectNoise signature.
    /// Only the first Vector3 argument is treated as the noise position.
    /// </summary>
    private static bool EnemyNoiseBoundaryPrefix(object __instance, object[] __args)
    {
        var enemy = __instance as EnemyAI;
        if (enemy == null || __args == null)
        {
            return true;
        }

        for (var i = 0; i < __args.Length; i++)
        {
            if (__args[i] is not Vector3 noisePosition)
            {
                continue;
            }

            if (ShouldSuppressNoiseForPracticeEnemy(enemy, noisePosition))
            {
                // Returning false skips the vanilla DetectNoise body entirely.
                return false;
            }

            break;
        }

        return true;
    }

    private static bool ShouldSuppressNoiseForPracticeEnemy(EnemyAI enemy, Vector3 noisePosition)
    {
        if (!PracticeActive || !ArenaCreated || !HidePlayersOutsideEnemyAreaFromEnemies || enemy == null || IsEnemyDead(enemy))
        {
            return false;
        }

        // Only suppress enemies already in the red area. Enemies in the normal
        // practice map still use normal player-reaction diagnostics.
        if (!IsPointInsideEnemyArea(enemy.transform.position, 1f))
        {
            return false;
        }

        // Inset the area here to tolerate floating point edge values around
        // the visible barrier. A real floor/object sound at the red-area edge
        // can still hit at point-blank; sounds just outside it cannot.
        return !IsPointInsideEnemyArea(noisePosition, 0.05f);
    }

    /// <summary>
    /// Runs at most every 0.10 s. It does nothing while the local player is dead or within the area
    /// at a 0.15 margin.
    /// </summary>
    private static void SuppressEnemyAwarenessIfPlayerOutsideRedArea()
    {
        var now = Time.realtimeSinceStartup;
        if (now < nextAwarenessFastTickTime) return;
        nextAwarenessFastTickTime = now + 0.10f;
        if (!(PracticeActive && ArenaCreated) || !HidePlayersOutsideEnemyAreaFromEnemies)
        {
            return;
        }

        if (Time.realtimeSinceStartup < nextAwarenessSuppressionTime)
        {
            return;
        }
        nextAwarenessSuppressionTime = Time.realtimeSinceStartup + 0.05f;

        var localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null || localPlayer.isPlayerDead || IsPointInsideEnemyArea(localPlayer.transform.position, 0.15f))
        {
            return;
        }

        var suppressed = 0;
        // Only enemies inside the area at a 1-unit margin lose awareness; enemies elsewhere keep
        // reacting normally.
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null || IsEnemyDead(enemy) || !IsPointInsideEnemyArea(enemy.transform.position, 1f))
            {
                continue;
            }

            ClearEnemyAwarenessOfPlayer(enemy, localPlayer);
            suppressed++;
        }

        if (suppressed > 0 && ShouldLogGlobalDiagnostic(ref nextPluginUpdateDiagnosticTime, 3f))
        {
            Plugin.Log.LogInfo($"[StealthDiag] Player is outside red enemy area. Suppressed sight/sound targeting for {suppressed} enemies inside the red area.");
        }
    }

    private static void ClearEnemyAwarenessOfPlayer(EnemyAI enemy, PlayerControllerB player)
    {
        try
        {
            // Standard vanilla signals. These directly control normal
            // lastSeenPlayerPosition / yellow eye tracking behavior.
            var targetPlayer = GetFieldOrPropertyValue(enemy, "targetPlayer");
            // Clears the target only when it is empty or this player, so an enemy chasing a
            // different player keeps that target.
            if (targetPlayer == null || ReferenceEquals(targetPlayer, player))
            {
                SetFieldOrPropertyValue(enemy, "targetPlayer", null);
            }
            SetBoolFieldIfExists(enemy, "movingTowardsTargetPlayer", false);
            SetBoolFieldIfExists(enemy, "targetingPlayer", false);
            SetBoolFieldIfExists(enemy, "lostPlayerInChase", true);

            // Forest Giant keeps a separate chase/watch model and update loop.
            // Clearing only targetPlayer leaves it repeatedly deciding
            // whether to resume chasing, so it alternates between standing and
            // running until the player crosses back into the red area. Put it
            // back into the normal still/unaware state while the player is
            // outside; it can resume naturally after they re-enter.
            if (IsForestGiantLike(enemy))
            {
                // Clearing targetPlayer alone is not a durable state for
                // Forest Giant: its own update loop can immediately restore the
                // same target and keep alternating Standing/Chasing. Remove its
                // dedicated chase/watch references too, and make the animator,
                // body rotation, and navmesh agree with the normal still state.
                var chasingPlayer = GetFieldOrPropertyValue(enemy, "chasingPlayer");
                if (chasingPlayer == null || ReferenceEquals(chasingPlayer, player))
                {
                    SetFieldOrPropertyValue(enemy, "chasingPlayer", null);
                }

                var watchingPlayer = GetFieldOrPropertyValue(enemy, "watchingPlayer");
                if (watchingPlayer == null || ReferenceEquals(watchingPlayer, player))
                {
                    SetFieldOrPropertyValue(enemy, "watchingPlayer", null);
                }

                foreach (var animator in enemy.GetComponentsInChildren<Animator>(true))
                {
                    if (animator != null)
                    {
                        TrySetAnimatorBoolIfExistsSilent(animator, "Chasing", false);
                    }
                }

                var agent = enemy.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                }
            }

            // Pointing the last seen and heard positions at the enemy itself, with loudness set to
            // zero, leaves nothing remembered for it to move toward.
            var position = enemy.transform.position;
            SetVector3FieldIfExists(enemy, "lastSeenPlayerPosition", position);
            SetVector3FieldIfExists(enemy, "lastHeardNoisePosition", position);
            SetVector3FieldIfExists(enemy, "lastNoisePosition", position);
            SetVector3FieldIfExists(enemy, "hearNoisePosition", position);
            SetFloatFieldIfExists(enemy, "lastHeardNoiseLoudness", 0f);
            SetFloatFieldIfExists(enemy, "noiseLoudness", 0f);
        }
        catch
        {
            // Keep this diagnostic/control guard resilient to enemy-specific
            // field differences across current Lethal Company builds.
        }
    }

    /// <summary>
    /// Diagnostic string of the first four hits below a point. The ray starts 5 above the platform
    /// top and travels 12, so it reaches 7 below the top. Hits are sorted by distance because
    /// RaycastAll returns them in no set order.
    /// </summary>
    private static string DescribeDownRaycast(Vector3 position)
    {
        try
        {
            var start = new Vector3(position.x, GetPlatformTopY() + 5f, position.z);
            var hits = Physics.RaycastAll(start, Vector3.down, 12f);
            if (hits == null || hits.Length == 0) return "none";
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            var parts = new System.Text.StringBuilder();
            var count = Mathf.Min(hits.Length, 4);
            for (var i = 0; i < count; i++)
            {
                var hit = hits[i];
                var collider = hit.collider;
                if (i > 0) parts.Append(" | ");
                parts.Append($"{collider?.gameObject?.name ?? "null"}@y={hit.point.y:F2},dist={hit.distance:F2},trigger={collider?.isTrigger},layer={collider?.gameObject?.layer}");
            }
            return parts.ToString();
        }
        catch (Exception ex)
        {
            return "raycast-error:" + ex.Message;
        }
    }

    internal static void PushEnemyInsideFromBarrier(EnemyAI enemy)
    {
        if (!PracticeActive || !ArenaCreated || enemy == null || IsEnemyDead(enemy))
        {
            return;
        }

        if (Normalize(enemy.GetType().Name).Contains("giantkiwi") && IsGiantKiwiInitializationProtected(enemy))
        {
            return;
        }

        // This is evaluated before the guard-enabled check, so every barrier touch by a Tulip
        // Snake starts its 0.35 s guard window.
        var tulipViolation = TulipBoundaryGuardEnabled && IsTulipEnemy(enemy) && ShouldRunTulipBoundaryGuard(enemy);
        if (!EnemyRedBoundaryGuardEnabled && !EnemyLeashEnabled && !tulipViolation)
        {
            return;
        }

        var enemyId = enemy.GetInstanceID();
        if (EnemyBarrierPushCooldown.TryGetValue(enemyId, out var nextAllowed) && Time.realtimeSinceStartup < nextAllowed)
        {
            return;
        }

        // A 0.05 s per-enemy cooldown stops repeated trigger contacts from warping the same enemy
        // every physics step.
        EnemyBarrierPushCooldown[enemyId] = Time.realtimeSinceStartup + 0.05f;
        if (tulipViolation)
        {
            Plugin.Log.LogInfo($"[TulipDiag][Guard] Boundary trigger returned Tulip Snake to enemy area. enemy={enemy.enemyType?.enemyName ?? enemy.name}");
        }

        MoveEnemyToPoint(enemy, ClampPointInsideEnemyArea(enemy.transform.position), resetPath: false);
    }

    /// <summary>
    /// Maps a point into the square, 4 units in from each edge, measured along EnemyAreaRight and
    /// EnemyAreaForward. Y is always replaced by the safe spawn height. Example: with half size 20,
    /// horizontal 30 becomes 16, while 5 stays 5.
    /// </summary>
    private static Vector3 ClampPointInsideEnemyArea(Vector3 position)
    {
        var delta = position - EnemyAreaCenter;
        var horizontal = Vector3.Dot(delta, EnemyAreaRight);
        var forward = Vector3.Dot(delta, EnemyAreaForward);
        var clampInset = 4.0f;
        horizontal = Mathf.Clamp(horizontal, -EnemyAreaHalfSize + clampInset, EnemyAreaHalfSize - clampInset);
        forward = Mathf.Clamp(forward, -EnemyAreaHalfSize + clampInset, EnemyAreaHalfSize - clampInset);

        var clamped = EnemyAreaCenter + (EnemyAreaRight * horizontal) + (EnemyAreaForward * forward);
        clamped.y = GetEnemySafeSpawnY();
        TrySnapToPracticeNavMesh(ref clamped);
        clamped = RaiseEnemySpawnPosition(clamped);
        return clamped;
    }

    /// <summary>
    /// Snaps and raises the target itself, so callers may pass raw points. serverPosition is
    /// written even when the warp fails or throws.
    /// </summary>
    private static void MoveEnemyToPoint(EnemyAI enemy, Vector3 targetPosition, bool resetPath)
    {
        if (enemy == null)
        {
            return;
        }

        TrySnapToPracticeNavMesh(ref targetPosition);
        targetPosition = RaiseEnemySpawnPosition(targetPosition);

        var warped = false;
        var finalPosition = targetPosition;
        try
        {
            var navMeshAgent = enemy.GetComponent<NavMeshAgent>();
            if (navMeshAgent != null && navMeshAgent.enabled)
            {
                navMeshAgent.updatePosition = true;
                navMeshAgent.updateRotation = true;
                var warpResult = navMeshAgent.Warp(targetPosition);
                if (warpResult && navMeshAgent.isOnNavMesh)
                {
                    warped = true;
                    Vector3 warpedPosition = navMeshAgent.nextPosition;
                    finalPosition = ApplyEnemyPracticeVisualLift(enemy, navMeshAgent, warpedPosition);
                    enemy.transform.position = finalPosition;
                    navMeshAgent.nextPosition = warpedPosition;
                    if (resetPath)
                    {
                        navMeshAgent.ResetPath();
                    }
                }

                Plugin.Log.LogInfo($"[Diag][EnemyWarp] MoveEnemyToPoint resetPath={resetPath} warpResult={warpResult} requested={FormatVector3(targetPosition)} final={FormatVector3(finalPosition)} visualLift={GetEnemyPracticeVisualLift(enemy):F2} agentOnNavMesh={navMeshAgent.isOnNavMesh} agentNextPosition={FormatVector3(navMeshAgent.nextPosition)} transform={FormatVector3(enemy.transform.position)}");
            }
        }
        catch
        {
        }

        if (!warped)
        {
            // Without a successful warp the transform is set directly; the agent, if any, stays
            // where it was.
            enemy.transform.position = finalPosition;
        }
        SetVector3FieldIfExists(enemy, "serverPosition", finalPosition);
        LogEnemyMovementDiagnostic(enemy, $"after MoveEnemyToPoint resetPath={resetPath}", force: false);
    }

    private static string ResetAllEnemiesToRespawnPoint()
    {
        // The forced rescan makes enemies not yet tracked get reset too.
        RefreshEnemyTracking(force: true);

        var moved = 0;
        var index = 0;
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy == null || IsEnemyDead(enemy))
            {
                continue;
            }

            MoveEnemyToPoint(enemy, GetEnemyRespawnPoint(index), resetPath: true);
            moved++;
            // index counts only live enemies, so respawn points are handed out consecutively with
            // no gaps left by dead ones.
            index++;
        }

        return $"Moved enemies back to the enemy spawn area. Count: {moved}";
    }

    /// <summary>
    /// A null or destroyed enemy counts as dead. A type without a bool isEnemyDead field counts as
    /// alive.
    /// </summary>
    private static bool IsEnemyDead(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return true;
        }

        try
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var deadField = enemy.GetType().GetField("isEnemyDead", flags);
            if (deadField != null && deadField.FieldType == typeof(bool))
            {
                return (bool)deadField.GetValue(enemy);
            }
        }
        catch
        {
        }

        return false;
    }
}
