/*
 * Removes practice enemies together with their per-enemy tracking state, and arranges the extra
 * objects that come with some special spawns: a bee hive, or a giant kiwi's nest and eggs. Most
 * shared state lives in static dictionaries and sets keyed by Unity instance IDs; groups live in
 * PracticeSpecialSpawnGroups, and claimable objects in PracticeSpecialStructuralObjects.
 * RegisterSpecialLinkedSpawn creates a group and tries to resolve it at once, and
 * ResolvePendingSpecialSpawnGroupsIfNeeded retries unresolved groups every 0.2 seconds. Resolving
 * a group turns its hive or nest eggs into loot records that carry red bounds markers. The kiwi
 * path picks a nest target once per enemy, moves the nest and nearby eggs by the same delta, then
 * warps the bird back to its saved home.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using UnityEngine.AI;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Clears every per-enemy tracking entry for this instance ID, then despawns or destroys
        /// the object. A null enemy returns before anything is touched.
        /// </summary>
        private static void DespawnEnemy(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return;
            }

            // All the tracking collections are keyed by this instance ID, so removing the entries
            // here stops timers, reset flags, kiwi home data and bush wolf counters from lingering
            // after the object is gone.
            int enemyId = enemy.GetInstanceID();
            EnemyBarrierPushCooldown.Remove(enemyId);
            JesterPracticePoppedIds.Remove(enemyId);
            JesterPracticeNoResetArmedIds.Remove(enemyId);
            JesterPracticePreCrankIds.Remove(enemyId);
            JesterInitializationSeenIds.Remove(enemyId);
            JesterCrankStartedIds.Remove(enemyId);
            JesterSequenceNextDiagTimes.Remove(enemyId);
            JesterMethodInventoryLoggedIds.Remove(enemyId);
            ForcedAdultManeaterIds.Remove(enemyId);
            MouthDogDirectLungeNextTimes.Remove(enemyId);
            DogDeepDiagNextTimes.Remove(enemyId);
            DogMethodInventoryLoggedIds.Remove(enemyId);
            ManeaterRecoveryUntilTimes.Remove(enemyId);
            ManeaterDeepDiagNextTimes.Remove(enemyId);
            ManeaterMethodInventoryLoggedIds.Remove(enemyId);
            ManeaterDeferredResetIds.Remove(enemyId);
            ManeaterResetInProgressIds.Remove(enemyId);
            ManeaterDeferredResetReasons.Remove(enemyId);
            OldBirdDiagNextTimes.Remove(enemyId);
            OldBirdMethodInventoryLoggedIds.Remove(enemyId);
            OldBirdWakeAttemptedIds.Remove(enemyId);
            OldBirdThreatSnapshotNextTimes.Remove(enemyId);
            OldBirdThreatCapabilityByEnemyId.Remove(enemyId);
            OldBirdNonPlayerThreatSeenSince.Remove(enemyId);
            OldBirdEntityAlertAssistCooldownUntil.Remove(enemyId);
            OldBirdEntityAttackSeenSince.Remove(enemyId);
            OldBirdEntityAttackAssistCooldownUntil.Remove(enemyId);
            ForestGiantDiagNextTimes.Remove(enemyId);
            ForestGiantMethodInventoryLoggedIds.Remove(enemyId);
            ForestGiantLifecycleHookNextTimes.Remove(enemyId);
            ForestGiantStaleEatRecoveryAttemptedIds.Remove(enemyId);
            ForestGiantVisionAssistNextTimes.Remove(enemyId);
            DogSpawnAnimatorRecoveredIds.Remove(enemyId);
            OldBirdSpawnRealtimeById.Remove(enemyId);
            OldBirdEarlyKillLogNextTimes.Remove(enemyId);
            MaskedDiagNextTimes.Remove(enemyId);
            MaskedLifecycleHookNextTimes.Remove(enemyId);
            MaskedMethodInventoryLoggedIds.Remove(enemyId);
            MaskedKeywordMethodInventoryLoggedIds.Remove(enemyId);
            MaskedResetDueTimes.Remove(enemyId);
            MaskedResetReasons.Remove(enemyId);
            MaskedPendingPostFinishResetIds.Remove(enemyId);
            MaskedCancelStackLoggedIds.Remove(enemyId);
            MaskedCollisionSuppressUntil.Remove(enemyId);
            MaskedNextFrameRearmReasons.Remove(enemyId);
            OldBirdDespawnStackLoggedIds.Remove(enemyId);
            ForestGiantPassiveDiagNextTimes.Remove(enemyId);
            ForestGiantVisionProbeNextTimes.Remove(enemyId);
            ForestGiantSpawnFinishedLoggedIds.Remove(enemyId);
            DogAnimationCalculationNextTimes.Remove(enemyId);
            PracticeGiantKiwiHomePositions.Remove(enemyId);
            PracticeGiantKiwiHomeRestoreDueTimes.Remove(enemyId);
            PracticeGiantKiwiHomeRestoreLoggedIds.Remove(enemyId);
            PracticeGiantKiwiKillStackLoggedIds.Remove(enemyId);
            PracticeGiantKiwiNestTargets.Remove(enemyId);
            PracticeGiantKiwiNestOriginalPositions.Remove(enemyId);
            PracticeGiantKiwiNestMoveDeltas.Remove(enemyId);
            PracticeGiantKiwiNestRelocatedIds.Remove(enemyId);
            BushWolfOriginalBaseOffsets.Remove(enemyId);
            BushWolfGrowlCounts.Remove(enemyId);
            BushWolfGrowlLastTimes.Remove(enemyId);
            BushWolfPostRescueResetDueTimes.Remove(enemyId);
            BushWolfPostRescueResetAttempts.Remove(enemyId);

            // The earlier flag value is saved and restored rather than reset to false, so a
            // despawn that runs inside another deletion leaves the outer deletion's flag set.
            bool previousDeleteState = PracticeDeletionInProgress;
            PracticeDeletionInProgress = true;
            try
            {
                NetworkObject networkObject = enemy.GetComponent<NetworkObject>();
                // A spawned NetworkObject goes through Netcode's Despawn(true), which also
                // destroys the object. An unspawned or non-networked enemy is destroyed locally
                // instead.
                if (networkObject != null && networkObject.IsSpawned)
                {
                    networkObject.Despawn(true);
                }
                else
                {
                    UnityEngine.Object.Destroy(enemy.gameObject);
                }
            }
            catch
            {
                // If despawning throws, a plain local Destroy is tried. Any second failure is
                // swallowed so the finally block still runs.
                try { UnityEngine.Object.Destroy(enemy.gameObject); } catch { }
            }
            finally
            {
                // This runs even when destruction failed. Unity defers Destroy to the end of the
                // frame, so the enemy reference is still usable for the baboon hawk check below.
                PracticeDeletionInProgress = previousDeleteState;
                MarkHitboxVisualsDirty("enemy-despawn");

                if (IsBaboonHawkLike(enemy))
                {
                    ScheduleBaboonHawkGrouping();
                }
            }
        }

        /// <summary>
        /// Lays special linked spawns out on a near-square grid centred on the arena floor, spaced
        /// 14 units apart and lifted 2 units. For example, count=5 gives columns=3 and rows=2, so
        /// index 4 lands at row 1, column 1: x=0 and z=0.5×spacing. Each axis offset is clamped to
        /// ±21, so large counts or wide spacing stack points on the clamp edge.
        /// </summary>
        private static Vector3 GetSpecialLinkedSpawnClusterPosition(int index, int count)
        {
            var center = GetEnemyAreaCenterOnFloor();
            // A count of 0 or 1 returns the lifted centre and ignores the index.
            if (count <= 1) return center + Vector3.up * 2f;

            int columns = Mathf.CeilToInt(Mathf.Sqrt(count));
            int rows = Mathf.CeilToInt((float)count / columns);
            int row = index / columns;
            int column = index % columns;

            // For count=9 there are three columns and three rows, so column 0 gets x=-14 and
            // column 2 gets x=+14, both inside the clamp. For count=25 there are five columns, so
            // column 0 would be -28 and is clamped to -21, only 7 units from column 1 at -14.
            float x = (column - (columns - 1) * 0.5f) * 14f;
            float z = (row - (rows - 1) * 0.5f) * 14f;
            float halfX = 21f;
            float halfZ = 21f;
            x = Mathf.Clamp(x, -halfX, halfX);
            z = Mathf.Clamp(z, -halfZ, halfZ);

            // The offsets run along the arena's own right and forward axes, so the grid follows
            // the arena's rotation rather than world X and Z.
            return center + (EnemyAreaRight * x) + (EnemyAreaForward * z) + (Vector3.up * 2f);
        }

        /// <summary>
        /// Picks a nest spot once per enemy and caches it. Every later call returns the cached
        /// point, so the random search below runs only on the first call for an ID.
        /// </summary>
        private static Vector3 GetPracticeGiantKiwiNestTarget(EnemyAI enemy)
        {
            // A null enemy maps to key 0, so every null-enemy call shares one cached target.
            int enemyId = enemy != null ? enemy.GetInstanceID() : 0;
            if (PracticeGiantKiwiNestTargets.TryGetValue(enemyId, out var existing))
            {
                return existing;
            }

            // Home is chosen in this order: the saved home position, then the enemy's position
            // pulled 4.5 units inside the arena, then the arena centre. Its height is always
            // flattened to the floor.
            var home = PracticeGiantKiwiHomePositions.TryGetValue(enemyId, out var savedHome)
                ? savedHome
                : enemy != null
                    ? ClampPointInsideEnemyArea(enemy.transform.position, 4.5f)
                    : GetEnemyAreaCenterOnFloor();
            home.y = GetEnemyFloorY();

            var target = home;
            // Tries up to 24 random points on a ring 4.5 to 8 units from home in the arena plane,
            // each clamped with a 4-unit margin, snapped to the navmesh and dropped to floor
            // height. The first point at least 5 units from every other enemy's nest target is
            // kept. If all 24 fail, the last attempt is used anyway.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float distance = UnityEngine.Random.Range(4.5f, 8f);
                target = home
                    + (EnemyAreaRight * (Mathf.Cos(angle) * distance))
                    + (EnemyAreaForward * (Mathf.Sin(angle) * distance));
                target = ClampPointInsideEnemyArea(target, 4f);
                TrySnapToPracticeNavMesh(ref target);
                target.y = GetEnemyFloorY();

                bool tooCloseToAnotherTarget = PracticeGiantKiwiNestTargets
                    .Where(kv => kv.Key != enemyId)
                    .Any(kv => Vector3.Distance(kv.Value, target) < 5f);
                if (!tooCloseToAnotherTarget) break;
            }

            // Cached before logging, so any later call for this ID returns this point even if it
            // ended up too close to another nest.
            PracticeGiantKiwiNestTargets[enemyId] = target;
            // The local X and Z are projections onto the arena axes and are used only in the
            // diagnostic line.
            var targetOffset = target - EnemyAreaCenter;
            float targetLocalX = Vector3.Dot(targetOffset, EnemyAreaRight);
            float targetLocalZ = Vector3.Dot(targetOffset, EnemyAreaForward);
            Plugin.Log.LogInfo(string.Format(
                "[KiwiNestDiag][TARGET] enemyId={0} home={1} requested={2} localX={3:F2} localZ={4:F2} inside={5} existingTargets={6}",
                enemyId,
                FormatVector3(home),
                FormatVector3(target),
                targetLocalX,
                targetLocalZ,
                IsPointInsideEnemyArea(target, 0f),
                PracticeGiantKiwiNestTargets.Count));
            return target;
        }

        /// <summary>
        /// Puts the enemy back at its saved home. Returns false for a null enemy, a missing saved
        /// home, or an exception while moving, and true otherwise.
        /// </summary>
        private static bool RestorePracticeGiantKiwiHomeImmediately(EnemyAI enemy, string context)
        {
            if (enemy == null) return false;
            int id = enemy.GetInstanceID();
            if (!PracticeGiantKiwiHomePositions.TryGetValue(id, out var home))
            {
                Plugin.Log.LogWarning(string.Format(
                    "[KiwiSpawnDiag][POST-NEST-HOME-MISSING] enemyId={0} context={1} current={2}",
                    id,
                    context,
                    FormatVector3(enemy.transform.position)));
                return false;
            }

            var current = enemy.transform.position;
            var target = home;
            // The navmesh snap only decides the horizontal spot, because the height is then
            // replaced by the safe spawn Y.
            TrySnapToPracticeNavMesh(ref target);
            target.y = GetEnemySafeSpawnY();

            bool warped = false;
            try
            {
                var agent = enemy.GetComponent<UnityEngine.AI.NavMeshAgent>();
                // For an enabled agent, Warp moves it. After a successful warp onto the navmesh,
                // the transform takes the visually lifted agent position, nextPosition is pinned
                // to the target, and the path is cleared so no earlier destination carries over.
                if (agent != null && agent.enabled)
                {
                    warped = agent.Warp(target);
                    if (warped && agent.isOnNavMesh)
                    {
                        enemy.transform.position = ApplyEnemyPracticeVisualLift(enemy, agent, agent.nextPosition);
                        agent.nextPosition = target;
                        try { agent.ResetPath(); } catch { }
                    }
                }

                // With no agent, a disabled one, or a failed warp, the transform is set directly
                // to the target.
                if (!warped)
                {
                    enemy.transform.position = target;
                }
                // The serverPosition field, if the enemy has one, gets the final transform
                // position, whichever of the two moves above was used.
                SetVector3FieldIfExists(enemy, "serverPosition", enemy.transform.position);
                Plugin.Log.LogInfo(string.Format(
                    "[KiwiSpawnDiag][POST-NEST-HOME] enemyId={0} context={1} before={2} home={3} after={4} warp={5} inside={6}",
                    id,
                    context,
                    FormatVector3(current),
                    FormatVector3(home),
                    FormatVector3(enemy.transform.position),
                    warped,
                    IsPointInsideEnemyArea(enemy.transform.position, 0.5f)));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format(
                    "[KiwiSpawnDiag][POST-NEST-HOME-ERROR] enemyId={0} context={1} before={2} home={3} {4}: {5}",
                    id,
                    context,
                    FormatVector3(current),
                    FormatVector3(home),
                    ex.GetType().Name,
                    ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Runs only while practice is active and the arena exists, and only for enemies whose
        /// normalized type name contains "giantkiwi". The nest is moved first and the bird is then
        /// put back home 3 seconds later.
        /// </summary>
        internal static void ApplyPracticeGiantKiwiNestPositionAfterSpawn(object instance, string context)
        {
            if (!PracticeActive || !ArenaCreated || instance == null) return;
            var enemy = instance as EnemyAI;
            if (enemy == null || !Normalize(enemy.GetType().Name).Contains("giantkiwi")) return;

            int id = enemy.GetInstanceID();
            // The due time is stored 3 seconds ahead for whatever reads
            // PracticeGiantKiwiHomeRestoreDueTimes. This method still restores the home straight
            // away after moving the nest.
            PracticeGiantKiwiHomeRestoreDueTimes[id] = Time.realtimeSinceStartup + 3f;
            // forceLog is true here, so a nest that does not exist yet is reported with a WAIT
            // warning.
            RelocatePracticeGiantKiwiNestAndEggs(enemy, context, forceLog: true);
            RestorePracticeGiantKiwiHomeImmediately(enemy, context);
        }

        /// <summary>
        /// Moves the nest once per enemy, then shifts eggs lying near the old nest by the same
        /// delta. Returns false only for a null enemy or an unresolved birdNest. It returns true on
        /// later calls even when nothing moves.
        /// </summary>
        private static bool RelocatePracticeGiantKiwiNestAndEggs(EnemyAI enemy, string context, bool forceLog)
        {
            if (enemy == null) return false;
            int id = enemy.GetInstanceID();
            // birdNest is read by reflection. CoerceGameObject accepts either a GameObject or any
            // component on one.
            var nestObject = CoerceGameObject(GetFieldOrPropertyValue(enemy, "birdNest"));
            if (nestObject == null)
            {
                if (forceLog)
                    Plugin.Log.LogWarning(string.Format("[KiwiNestDiag][WAIT] enemyId={0} context={1} birdNest=null", id, context));
                return false;
            }

            var target = GetPracticeGiantKiwiNestTarget(enemy);
            var currentNestPosition = nestObject.transform.position;
            // The relocated-ID set makes the move happen once. The original position and move
            // delta are recorded only on that first pass and reused by every later call.
            if (!PracticeGiantKiwiNestRelocatedIds.Contains(id))
            {
                var delta = target - currentNestPosition;
                PracticeGiantKiwiNestOriginalPositions[id] = currentNestPosition;
                PracticeGiantKiwiNestMoveDeltas[id] = delta;

                try
                {
                    // The Rigidbody position is set along with the transform. If either throws,
                    // only the transform is moved.
                    var rb = nestObject.GetComponent<Rigidbody>();
                    if (rb != null) rb.position = target;
                    nestObject.transform.position = target;
                }
                catch
                {
                    nestObject.transform.position = target;
                }

                PracticeGiantKiwiNestRelocatedIds.Add(id);
                var movedNestPosition = nestObject.transform.position;
                Plugin.Log.LogInfo(string.Format(
                    "[KiwiNestDiag][RELOCATE] enemyId={0} context={1} requested={2} before={3} after={4} error={5:F3}",
                    id,
                    context,
                    FormatVector3(target),
                    FormatVector3(currentNestPosition),
                    FormatVector3(movedNestPosition),
                    Vector3.Distance(movedNestPosition, target)));
            }

            // The fallbacks only apply when nothing was recorded for this ID. In that case the
            // delta is zero, so the distance test below can never move an egg.
            var originalNestPosition = PracticeGiantKiwiNestOriginalPositions.TryGetValue(id, out var savedOriginal)
                ? savedOriginal
                : currentNestPosition;
            var moveDelta = PracticeGiantKiwiNestMoveDeltas.TryGetValue(id, out var savedDelta)
                ? savedDelta
                : Vector3.zero;

            var eggs = GetFieldOrPropertyValue(enemy, "eggs");
            if (eggs is System.Collections.IEnumerable enumerable)
            {
                foreach (var eggValue in enumerable)
                {
                    var eggObject = CoerceGameObject(eggValue);
                    // The egg set is shared across all enemies, and Add returns false for an egg
                    // already seen. Each egg is therefore considered and logged once, and it is
                    // marked even when it is not moved.
                    if (eggObject == null || !PracticeGiantKiwiEggRelocatedIds.Add(eggObject.GetInstanceID())) continue;

                    var eggPosition = eggObject.transform.position;
                    // Eggs parented under the nest already moved with the nest's transform, so
                    // they are left out of the distance test.
                    bool childOfNest = eggObject.transform.IsChildOf(nestObject.transform);
                    // An unparented egg is shifted only when the delta exceeds about 1 cm and the
                    // egg is at least 0.5 units closer to the old nest than to the new target. For
                    // example, an egg 0.3 from the old nest and 6 from the target passes, since
                    // 0.8 < 6. An egg already near the target fails and stays put.
                    bool attachedByDistance = !childOfNest
                        && moveDelta.sqrMagnitude > 0.0001f
                        && Vector3.Distance(eggPosition, originalNestPosition) + 0.5f <
                           Vector3.Distance(eggPosition, target);
                    bool moved = false;
                    if (attachedByDistance)
                    {
                        var movedEgg = eggPosition + moveDelta;
                        var rb = eggObject.GetComponent<Rigidbody>();
                        if (rb != null) rb.position = movedEgg;
                        eggObject.transform.position = movedEgg;
                        moved = true;
                    }

                    Plugin.Log.LogInfo(string.Format(
                        "[KiwiNestDiag][EGG] enemyId={0} eggId={1} childOfNest={2} moved={3} before={4} after={5}",
                        id,
                        eggObject.GetInstanceID(),
                        childOfNest,
                        moved,
                        FormatVector3(eggPosition),
                        FormatVector3(eggObject.transform.position)));
                }
            }

            return true;
        }

        /// <summary>
        /// Instantiates the enemy type's nestSpawnPrefab at the given position and fills in the
        /// nest component's enemyType. It then network-spawns the object, registers it with the
        /// round manager and bumps nestsSpawned. Returns the registration result, and false when
        /// there is no prefab, no nest component, or an exception.
        /// </summary>
        private static bool PrepareSpecialRequiredNestForPracticeSpawn(EnemyType enemyType, Vector3 position, string context)
        {
            if (enemyType == null || RoundManager.Instance == null) return false;
            try
            {
                var nestPrefab = GetFieldOrPropertyValue(enemyType, "nestSpawnPrefab") as GameObject;
                if (nestPrefab == null)
                {
                    return false;
                }

                var nestObject = UnityEngine.Object.Instantiate(nestPrefab, position, Quaternion.identity);
                nestObject.name = "Practice_SpecialRequiredNest_" + ((enemyType.enemyName ?? "Enemy"));
                // The nest component type is looked up by name at runtime. If that type is not
                // found, the component stays null and the new object is destroyed below.
                var nestType = AccessTools.TypeByName("EnemyAINestSpawnObject");
                var nestComponent = nestType == null ? null : nestObject.GetComponent(nestType) ?? nestObject.GetComponentInChildren(nestType, true);
                if (nestComponent == null)
                {
                    UnityEngine.Object.Destroy(nestObject);
                    return false;
                }

                SetFieldOrPropertyValue(nestComponent, "enemyType", enemyType);
                var nestNetwork = nestObject.GetComponent<NetworkObject>() ?? nestObject.GetComponentInChildren<NetworkObject>(true);
                // Spawn is called only for an unspawned NetworkObject, so an object that is
                // already networked is not spawned twice.
                if (nestNetwork != null && !nestNetwork.IsSpawned) nestNetwork.Spawn(true);
                bool registered = RegisterNestWithRoundManager(nestComponent);

                var currentCount = GetFieldOrPropertyValue(enemyType, "nestsSpawned");
                // The counter is bumped only when the reflected value is a boxed int. Any other
                // value leaves it unchanged.
                if (currentCount is int c) SetFieldOrPropertyValue(enemyType, "nestsSpawned", c + 1);

                // Listing the nest as structural lets RegisterSpecialLinkedSpawn claim it for a
                // group within 3 units. The nest is kept even when registration returned false.
                if (!PracticeSpecialStructuralObjects.Contains(nestObject)) PracticeSpecialStructuralObjects.Add(nestObject);
                return registered;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a group with the next group ID and an 8-second resolve window. The origin is
        /// "bee" for the CircuitBees spawn mode and "sap" for every other mode, and that choice
        /// decides which branch TryResolveSpecialSpawnGroup takes.
        /// </summary>
        private static void RegisterSpecialLinkedSpawn(EnemyAI enemy, EnemyDefinition definition, Vector3 center)
        {
            if (enemy == null) return;
            var group = new PracticeSpecialSpawnGroup
            {
                GroupId = nextSpecialSpawnGroupId++,
                EnemyInstanceId = enemy.GetInstanceID(),
                Enemy = enemy,
                Origin = definition.SpawnMode == PracticeSpawnMode.CircuitBees ? "bee" : "sap",
                Center = center,
                ResolveUntilTime = Time.realtimeSinceStartup + 8f,
                LayoutApplied = false
            };
            PracticeSpecialSpawnGroups.Add(group);

            // Loops over a copy of the structural list. Null entries, such as destroyed objects,
            // are skipped.
            var structuralSnapshot = PracticeSpecialStructuralObjects.ToArray();
            for (int i = 0; i < structuralSnapshot.Length; i++)
            {
                var structural = structuralSnapshot[i];
                if (structural == null) continue;
                // A structural object belongs to at most one group. Unclaimed ones within 3 units
                // of the centre are claimed here.
                bool alreadyClaimed = PracticeSpecialSpawnGroups.Any(g => g != null && !ReferenceEquals(g, group) && g.StructuralObjects.Contains(structural));
                if (alreadyClaimed) continue;
                if (Vector3.Distance(structural.transform.position, center) <= 3f)
                {
                    group.StructuralObjects.Add(structural);
                    group.RegisteredObjectIds.Add(structural.GetInstanceID());
                }
            }

            // Resolves straight away with forced logging, so the first attempt always reports its
            // outcome.
            TryResolveSpecialSpawnGroup(group, forceLog: true);
        }

        /// <summary>
        /// Returns early until 0.2 seconds of real time have passed since the last run, so frequent
        /// calls cost little.
        /// </summary>
        private static void ResolvePendingSpecialSpawnGroupsIfNeeded()
        {
            if (Time.realtimeSinceStartup < nextSpecialSpawnResolveTime) return;
            nextSpecialSpawnResolveTime = Time.realtimeSinceStartup + 0.2f;
            // Iterates a copy, so resolving a group cannot break enumeration if the group list
            // changes.
            foreach (var group in PracticeSpecialSpawnGroups.ToArray())
            {
                if (group == null) continue;
                // A group is retried while its 8-second window is open, or for as long as its
                // layout is not applied. A group that never resolves keeps being retried every 0.2
                // seconds.
                if (Time.realtimeSinceStartup <= group.ResolveUntilTime || !group.LayoutApplied)
                {
                    TryResolveSpecialSpawnGroup(group, false);
                }
            }
        }

        /// <summary>
        /// Ties a group's hive, or its nest and eggs, into loot tracking. Any exception is
        /// swallowed, so the group stays pending and is retried on a later pass.
        /// </summary>
        private static void TryResolveSpecialSpawnGroup(PracticeSpecialSpawnGroup group, bool forceLog)
        {
            if (group == null || group.Enemy == null) return;
            try
            {
                // The bee branch prefers the enemy's own hive field. If that is not a
                // GrabbableObject, it falls back to the nearest hive-like scene item that
                // FindNearestHiveCandidate returns.
                if (group.Origin == "bee")
                {
                    var raw = GetFieldOrPropertyValue(group.Enemy, "hive");
                    GrabbableObject hive = raw as GrabbableObject;
                    string source = "RedLocustBees.hive";
                    if (hive == null)
                    {
                        hive = FindNearestHiveCandidate(group.Center, group);
                        source = hive != null ? "scene Hive fallback" : "none";
                    }
                    if (hive != null)
                    {
                        // Checked before registering, so changed is true only the first time this
                        // hive joins the group.
                        bool changed = !group.LootObjects.Contains(hive);
                        RegisterSpecialLootObject(group, hive.gameObject, "hive");
                        group.LayoutApplied = true;
                        // The message is built when the hive is new or forceLog is set, but it is
                        // written only when forceLog is set.
                        if (changed || forceLog)
                        {
                            var msg = string.Format("bee group={0} TRACK source={1} item={2}; no transform/AI fields modified", group.GroupId, source, DescribeGrabbableForDiagnostics(hive));
                            if (forceLog) Plugin.Log.LogInfo("[BeeDiag] " + msg);
                        }
                    }
                    else if (forceLog || Time.realtimeSinceStartup >= group.NextDiagnosticTime)
                    {
                        // Diagnostics for an unresolved hive are limited to one per second and
                        // list up to 12 hive-like items nearest the group centre.
                        group.NextDiagnosticTime = Time.realtimeSinceStartup + 1f;
                        string rawType = raw == null ? "null" : raw.GetType().FullName;
                        var nearest = UnityEngine.Object.FindObjectsOfType<GrabbableObject>(true)
                            .Where(LooksLikeBeeHive)
                            .OrderBy(g => Vector3.Distance(g.transform.position, group.Center))
                            .Take(12)
                            .Select(g => string.Format("dist={0:F1} {1}", Vector3.Distance(g.transform.position, group.Center), DescribeGrabbableForDiagnostics(g)))
                            .ToList();
                        var msg = string.Format("group={0} hive unresolved rawType={1} hasSpawnedHive={2} enemyType={3} candidates=[{4}]", group.GroupId, rawType, GetBoolFieldOrPropertyValue(group.Enemy, "hasSpawnedHive"), group.Enemy.GetType().FullName, string.Join(" || ", nearest));
                        if (forceLog) Plugin.Log.LogWarning("[BeeDiag] " + msg);
                    }
                }
                else if (group.Origin == "sap")
                {
                    // The sap branch reruns the nest relocation on every pass. After the first
                    // move that only reconsiders eggs not yet seen.
                    RelocatePracticeGiantKiwiNestAndEggs(group.Enemy, "special group resolve", forceLog);
                    var nest = CoerceGameObject(GetFieldOrPropertyValue(group.Enemy, "birdNest"));
                    bool hasNest = nest != null;
                    // The nest joins the group once, tracked by its GameObject instance ID, and is
                    // added to the shared structural list if missing.
                    if (hasNest && !group.RegisteredObjectIds.Contains(nest.GetInstanceID()))
                    {
                        group.RegisteredObjectIds.Add(nest.GetInstanceID());
                        group.StructuralObjects.Add(nest);
                        if (!PracticeSpecialStructuralObjects.Contains(nest)) PracticeSpecialStructuralObjects.Add(nest);
                    }
                    var rawEggs = GetFieldOrPropertyValue(group.Enemy, "eggs");
                    int eggCount = 0;
                    if (rawEggs is System.Collections.IEnumerable enumerable)
                    {
                        foreach (var egg in enumerable)
                        {
                            var eggObj = CoerceGameObject(egg);
                            if (eggObj == null) continue;
                            eggCount++;
                            RegisterSpecialLootObject(group, eggObj, "egg");
                        }
                    }
                    // The layout counts as applied only with a nest and at least one egg. A nest
                    // without eggs keeps the group pending past its window.
                    if (hasNest && eggCount > 0)
                    {
                        group.LayoutApplied = true;
                    }
                }

                if (forceLog || Time.realtimeSinceStartup >= group.NextDiagnosticTime)
                {
                    group.NextDiagnosticTime = Time.realtimeSinceStartup + 1f;
                }
            }
            catch (Exception) { }
        }

        private static GameObject CoerceGameObject(object value)
        {
            if (value == null) return null;
            // The extra != null checks use Unity's overloaded equality, so a destroyed GameObject
            // or component returns null rather than a dead reference.
            if (value is GameObject go && go != null) return go;
            if (value is Component component && component != null) return component.gameObject;
            return null;
        }

        private static void RegisterSpecialLootObject(PracticeSpecialSpawnGroup group, GameObject obj, string kind)
        {
            if (group == null || obj == null) return;
            // Only objects carrying a GrabbableObject, on themselves or a child, become loot.
            // Anything else is ignored.
            var grab = obj.GetComponent<GrabbableObject>() ?? obj.GetComponentInChildren<GrabbableObject>(true);
            if (grab == null) return;
            int instanceId = grab.GetInstanceID();
            // The group records the GameObject's ID, while the loot dictionary below is keyed by
            // the GrabbableObject's ID. The two IDs can differ when the grabbable sits on a child.
            if (!group.RegisteredObjectIds.Contains(obj.GetInstanceID())) group.RegisteredObjectIds.Add(obj.GetInstanceID());
            if (!group.LootObjects.Contains(grab)) group.LootObjects.Add(grab);
            // An existing record keeps its original group and origin, so an item seen by two
            // groups stays with the first one.
            if (!PracticeSpecialLootByInstanceId.TryGetValue(instanceId, out var record))
            {
                record = new PracticeSpecialLootRecord { Item = grab, GroupId = group.GroupId, Origin = group.Origin };
                PracticeSpecialLootByInstanceId[instanceId] = record;
            }
            // Called on every registration. Repeat calls return early once a marker exists.
            EnsureSpecialLootMarker(record);
        }

        private static void EnsureSpecialLootMarker(PracticeSpecialLootRecord record)
        {
            // Returns early when a marker already exists or practice is inactive, so at most one
            // red box is made per record.
            if (record == null || record.Item == null || record.Marker != null || !PracticeActive) return;
            try
            {
                var marker = CreateVisibleBoundsBox("PracticeSpecialLootMarker_" + record.Item.GetInstanceID(), new Color(1f, 0.08f, 0.08f, 1f), 0.03f);
                if (marker == null)
                {
                    return;
                }
                // The marker is stored before the bounds are computed. If sizing throws, the box
                // still exists and is not recreated later.
                record.Marker = marker;
                string markerSource;
                var bounds = GetSafeSpecialLootBounds(record.Item.gameObject, out markerSource);
                record.MarkerBoundsSource = markerSource;
                UpdateVisibleBoundsBox(marker, bounds, 0.015f, 0.03f);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tries three sources in turn: enabled colliders, then renderers other than LineRenderer,
        /// then a fixed 0.75-unit box lifted 0.15 above the object. Each bound must pass
        /// IsSaneSpecialLootBounds against the object's position, and the combined box is checked
        /// again because merging can push it past that check.
        /// </summary>
        private static Bounds GetSafeSpecialLootBounds(GameObject obj, out string source)
        {
            source = "fallback";
            var fallbackCenter = obj != null ? obj.transform.position : Vector3.zero;

            try
            {
                // A null object yields no colliders or renderers and falls through to the fixed
                // box at the world origin.
                var colliders = obj != null ? obj.GetComponentsInChildren<Collider>(true) : Array.Empty<Collider>();
                bool found = false;
                Bounds combined = new Bounds(fallbackCenter, Vector3.one * 0.5f);
                foreach (var col in colliders)
                {
                    if (col == null || !col.enabled) continue;
                    var b = col.bounds;
                    if (!IsSaneSpecialLootBounds(b, fallbackCenter)) continue;
                    if (!found)
                    {
                        combined = b;
                        found = true;
                    }
                    else combined.Encapsulate(b);
                }
                if (found && IsSaneSpecialLootBounds(combined, fallbackCenter))
                {
                    source = "collider";
                    return combined;
                }
            }
            catch { }

            try
            {
                var renderers = obj != null ? obj.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
                bool found = false;
                Bounds combined = new Bounds(fallbackCenter, Vector3.one * 0.5f);
                foreach (var rend in renderers)
                {
                    // Renderers are not filtered by enabled state, unlike the colliders above, so
                    // hidden meshes can still size the box.
                    if (rend == null || rend is LineRenderer) continue;
                    var b = rend.bounds;
                    if (!IsSaneSpecialLootBounds(b, fallbackCenter)) continue;
                    if (!found)
                    {
                        combined = b;
                        found = true;
                    }
                    else combined.Encapsulate(b);
                }
                if (found && IsSaneSpecialLootBounds(combined, fallbackCenter))
                {
                    source = "renderer";
                    return combined;
                }
            }
            catch { }

            source = "fixed-fallback";
            return new Bounds(fallbackCenter + Vector3.up * 0.15f, new Vector3(0.75f, 0.75f, 0.75f));
        }
    }
}
