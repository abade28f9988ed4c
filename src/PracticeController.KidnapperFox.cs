/*
 * Spawns fox enemies in the practice arena together with a patch of Vain Shroud grass, and returns
 * Giant Kiwi enemies to their recorded homes once a delay has passed. The grass lives in the
 * game's mold spread manager, which is reached only by reflection: its grassInstancer's
 * batchedPositions collection is read as a snapshot, searched for the nearest point, and extended
 * with the positions of cloned grass objects. A spawn either builds a fresh cluster when no usable
 * mold exists or clones extra patches from a cached template into the existing mold. The fox
 * spawns at the grass position nearest the patch center, and every grass position is then recorded
 * on the new fox spawn group. PendingFoxGrassObjects and PendingFoxGrassCenter are filled only
 * while SpawnEnemy runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Each due entry is handled once and then removed in every branch, whether the enemy was
        /// moved, kept, or is gone. Entries that are not yet due stay in the dictionary for a later
        /// call.
        /// </summary>
        private static void ProcessPendingGiantKiwiHomeRestores()
        {
            if (!PracticeActive || !ArenaCreated || PracticeGiantKiwiHomeRestoreDueTimes.Count == 0)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // The loop runs over an array copy because entries are removed from the dictionary
            // inside it, and removing from a dictionary while enumerating it directly would throw.
            foreach (KeyValuePair<int, float> pending in PracticeGiantKiwiHomeRestoreDueTimes.ToArray())
            {
                if (now < pending.Value)
                {
                    continue;
                }

                int enemyId = pending.Key;
                EnemyAI restoredEnemy = SpawnedEnemies.FirstOrDefault(e => e != null && e.GetInstanceID() == enemyId);
                if (restoredEnemy == null)
                {
                    Plugin.Log.LogWarning($"[KiwiSpawnDiag][HOME-RESTORE-ABORT] enemyId={enemyId} enemy missing/destroyed before controlled restore.");
                    PracticeGiantKiwiHomeRestoreDueTimes.Remove(enemyId);
                    continue;
                }

                if (IsEnemyDead(restoredEnemy))
                {
                    Plugin.Log.LogWarning($"[KiwiSpawnDiag][HOME-RESTORE-ABORT] enemyId={enemyId} enemy already dead before controlled restore. pos={FormatVector3(restoredEnemy.transform.position)}");
                    PracticeGiantKiwiHomeRestoreDueTimes.Remove(enemyId);
                    continue;
                }

                // Without a recorded home there is no target, so the entry is dropped without
                // logging.
                if (!PracticeGiantKiwiHomePositions.TryGetValue(enemyId, out Vector3 home))
                {
                    PracticeGiantKiwiHomeRestoreDueTimes.Remove(enemyId);
                    continue;
                }

                Vector3 current = restoredEnemy.transform.position;
                bool outsideArea = !IsPointInsideEnemyArea(current, 0.25f);
                // Distance is measured on the horizontal plane only, so height differences never
                // trigger a move. For example, current (3,5,4) and home (0,0,0) give 5, which
                // exceeds 1.5 and causes a move.
                float distanceFromHome = Vector3.Distance(new Vector3(current.x, 0f, current.z), new Vector3(home.x, 0f, home.z));

                if (outsideArea || distanceFromHome > 1.50f)
                {
                    MoveEnemyToPoint(restoredEnemy, home, true);
                    NavMeshAgent restoreAgent = restoredEnemy.GetComponent<NavMeshAgent>();
                    if (restoreAgent != null && restoreAgent.enabled && restoreAgent.isOnNavMesh)
                    {
                        // Clearing the path keeps the agent from walking toward its old
                        // destination after the teleport; any exception here is ignored.
                        try { restoreAgent.ResetPath(); } catch { }
                    }
                    Plugin.Log.LogInfo($"[KiwiSpawnDiag][HOME-RESTORE] enemyId={enemyId} before={FormatVector3(current)} home={FormatVector3(home)} after={FormatVector3(restoredEnemy.transform.position)} outsideBefore={outsideArea} distance={distanceFromHome:F2}");
                }
                else if (PracticeGiantKiwiHomeRestoreLoggedIds.Add(enemyId))
                {
                    Plugin.Log.LogInfo($"[KiwiSpawnDiag][HOME-KEEP] enemyId={enemyId} current={FormatVector3(current)} home={FormatVector3(home)} distance={distanceFromHome:F2} inside=True");
                }

                PracticeGiantKiwiHomeRestoreDueTimes.Remove(enemyId);
            }
        }

        /// <summary>
        /// Splits the offset from the area center into components along the right and forward axes,
        /// clamps each to ±(half size − margin), and rebuilds the point while keeping the input y.
        /// A negative margin counts as 0, and the usable half never drops below 1, so a large
        /// margin shrinks the area toward the center instead of inverting it. With a half size of
        /// 10 and a margin of 2, a point 12 units to the right ends up at 8.
        /// </summary>
        private static Vector3 ClampPointInsideEnemyArea(Vector3 position, float margin)
        {
            float usableHalf = Mathf.Max(1f, EnemyAreaHalfSize - Mathf.Max(0f, margin));
            Vector3 local = position - EnemyAreaCenter;
            float right = Mathf.Clamp(Vector3.Dot(local, EnemyAreaRight), -usableHalf, usableHalf);
            float forward = Mathf.Clamp(Vector3.Dot(local, EnemyAreaForward), -usableHalf, usableHalf);
            Vector3 clamped = EnemyAreaCenter + EnemyAreaRight * right + EnemyAreaForward * forward;
            clamped.y = position.y;
            return clamped;
        }
        
        /// <summary>
        /// Has two paths. With no usable mold, a fresh cluster is built and its positions are read
        /// back from the manager. With an existing mold, 14 clones are placed and their positions
        /// are appended to the manager's list. Every failure before SpawnEnemy destroys the new
        /// grass objects and returns false.
        /// </summary>
        private static bool SpawnKidnapperFoxWithGrass(EnemyDefinition definition, int index, int totalCount)
        {
            if (definition == null || definition.EnemyType == null)
            {
                return false;
            }

            bool hasExistingMold = TryGetUsableFoxMoldCenter(out Vector3 existingMoldCenter);
            Vector3 foxGrassCenter = GetRandomFoxGrassCenter(index, totalCount);

            List<GameObject> grassObjects;
            List<Vector3> grassPositions;
            // Remembers which path was taken, because only the append path reconfigures the fox's
            // home afterward.
            bool appendedToExistingSpreadMold = hasExistingMold;

            if (!hasExistingMold)
            {
                grassObjects = CreateFoxGrassCluster(foxGrassCenter, true);
                List<Vector3> afterPositions = GetFoxBatchedPositionsSnapshot();
                // The before list is empty, so every position currently in the manager counts as
                // new.
                grassPositions = GetNewFoxBatchedPositions(new List<Vector3>(), afterPositions);
            }
            else
            {
                grassObjects = CreateFoxGrassClonePatch(foxGrassCenter, 14, out List<Vector3> logicalPositions);
                if (grassObjects.Count == 0 || logicalPositions.Count == 0)
                {
                    Plugin.Log.LogWarning("[Fox] Could not create an additional Vain Shroud patch; fox spawn was cancelled.");
                    foreach (GameObject orphan in grassObjects.ToArray())
                    {
                        if (orphan != null)
                        {
                            TryDespawnOrDestroyObject(orphan);
                        }
                    }
                    return false;
                }

                bool appended = TryAppendFoxBatchedPositions(logicalPositions, out int beforeCount, out int afterCount);
                if (!appended)
                {
                    Plugin.Log.LogWarning("[Fox] Could not append Vain Shroud positions; fox spawn was cancelled.");
                    foreach (GameObject orphan in grassObjects.ToArray())
                    {
                        if (orphan != null)
                        {
                            TryDespawnOrDestroyObject(orphan);
                        }
                    }
                    return false;
                }

                grassPositions = logicalPositions;
            }

            // This is mainly reached on the fresh-cluster path when the manager exposes no batched
            // positions.
            if (grassPositions.Count == 0)
            {
                Plugin.Log.LogWarning("[Fox] Vain Shroud patch contained no usable positions; fox spawn was cancelled.");
                foreach (GameObject orphan in grassObjects.ToArray())
                {
                    if (orphan != null)
                    {
                        TryDespawnOrDestroyObject(orphan);
                    }
                }
                return false;
            }

            // The spawn point is the grass position nearest the patch center, clamped 2 units
            // inside the area. The floor height is applied again after the NavMesh snap, because
            // the snap may change y.
            Vector3 spawnPosition = GetClosestFoxMoldPosition(grassPositions, foxGrassCenter);
            spawnPosition = ClampPointInsideEnemyArea(spawnPosition, 2f);
            spawnPosition.y = GetEnemyFloorY();
            TrySnapToPracticeNavMesh(ref spawnPosition);
            spawnPosition.y = GetEnemyFloorY();

            // The pending grass list and center are filled just before SpawnEnemy. The finally
            // block clears them even if SpawnEnemy throws, so they hold values only during that
            // call.
            PendingFoxGrassObjects.Clear();
            PendingFoxGrassObjects.AddRange(grassObjects.Where(go => go != null));
            PendingFoxGrassCenter = spawnPosition;

            // Records the instance ids of the fox groups that already exist, so the group created
            // by this spawn can be told apart afterward.
            HashSet<int> beforeFoxEnemyIds = PracticeSpecialSpawnGroups
                .Where(g => g != null && string.Equals(g.Origin, "fox", StringComparison.OrdinalIgnoreCase) && g.Enemy != null)
                .Select(g => g.EnemyInstanceId)
                .ToHashSet();
            int beforeFoxCount = beforeFoxEnemyIds.Count;

            try
            {
                SpawnEnemy(definition, spawnPosition);
            }
            finally
            {
                PendingFoxGrassObjects.Clear();
                PendingFoxGrassCenter = Vector3.zero;
            }

            // The new group is a fox group whose id is not in the earlier set; if there are
            // several, the one with the highest GroupId wins.
            PracticeSpecialSpawnGroup completedFoxGroup = PracticeSpecialSpawnGroups
                .Where(g => g != null && string.Equals(g.Origin, "fox", StringComparison.OrdinalIgnoreCase) && g.Enemy != null && !beforeFoxEnemyIds.Contains(g.EnemyInstanceId))
                .OrderByDescending(g => g.GroupId)
                .FirstOrDefault();

            int afterFoxCount = PracticeSpecialSpawnGroups.Count(g => g != null && string.Equals(g.Origin, "fox", StringComparison.OrdinalIgnoreCase) && g.Enemy != null);
            if (afterFoxCount <= beforeFoxCount || completedFoxGroup == null || completedFoxGroup.Enemy == null)
            {
                Plugin.Log.LogWarning("[Fox] Spawn completed without a trackable Practice fox group.");
                return false;
            }

            // Adds each grass position to the group unless it already holds a point within 0.1
            // units (squared distance 0.01).
            foreach (Vector3 weedPosition in grassPositions)
            {
                if (!completedFoxGroup.StructuralPositions.Any(p => Vector3.SqrMagnitude(p - weedPosition) <= 0.01f))
                {
                    completedFoxGroup.StructuralPositions.Add(weedPosition);
                }
            }

            // Only the append path points the fox's hiding, hidden and aggressive positions at its
            // own spawn point.
            if (appendedToExistingSpreadMold)
            {
                ConfigurePracticeFoxHome(completedFoxGroup.Enemy, spawnPosition, "spawn append preserve");
            }

            return true;
        }
        
        /// <summary>
        /// Reads grassInstancer.batchedPositions through reflection into a new list, so later
        /// changes to the manager's collection do not affect the result. It returns an empty list
        /// when the manager or fields are missing, when the value is not enumerable, or when any
        /// exception occurs; items that are not Vector3 are skipped.
        /// </summary>
        private static List<Vector3> GetFoxBatchedPositionsSnapshot()
        {
            List<Vector3> positions = new List<Vector3>();

            object manager = FindMoldSpreadManagerObject();
            if (manager == null)
            {
                return positions;
            }

            try
            {
                object grassInstancer = GetFieldOrPropertyValue(manager, "grassInstancer");
                object batched = grassInstancer != null ? GetFieldOrPropertyValue(grassInstancer, "batchedPositions") : null;

                if (batched is System.Collections.IEnumerable enumerable)
                {
                    foreach (object item in enumerable)
                    {
                        if (item is Vector3 v)
                        {
                            positions.Add(v);
                        }
                    }
                }
            }
            catch
            {
            }

            return positions;
        }
        
        /// <summary>
        /// Returns each point in after that has no point in before within 0.1 units. A null or
        /// empty after gives an empty list, and a null before is treated as empty. Duplicates
        /// inside after are all kept.
        /// </summary>
        private static List<Vector3> GetNewFoxBatchedPositions(List<Vector3> before, List<Vector3> after)
        {
            List<Vector3> additions = new List<Vector3>();

            if (after == null || after.Count == 0)
            {
                return additions;
            }

            if (before == null)
            {
                before = new List<Vector3>();
            }

            foreach (Vector3 candidate in after)
            {
                bool existed = before.Any(old => Vector3.SqrMagnitude(old - candidate) <= 0.01f);
                if (!existed)
                {
                    additions.Add(candidate);
                }
            }

            return additions;
        }

        /// <summary>
        /// Compares squared distances, which orders points the same way as true distances without
        /// taking square roots. On a tie the earlier point is kept, and an empty or null list
        /// returns the reference itself.
        /// </summary>
        private static Vector3 GetClosestFoxMoldPosition(List<Vector3> positions, Vector3 reference)
        {
            if (positions == null || positions.Count == 0)
            {
                return reference;
            }

            Vector3 best = positions[0];
            float bestDist = Vector3.SqrMagnitude(best - reference);

            for (int i = 1; i < positions.Count; i++)
            {
                float dist = Vector3.SqrMagnitude(positions[i] - reference);
                if (dist < bestDist)
                {
                    best = positions[i];
                    bestDist = dist;
                }
            }

            return best;
        }

        /// <summary>
        /// Needs the cached template; without it, or with count ≤ 0, both lists come back empty.
        /// Each clone is placed at a random point in a disk of radius 5.5 around center.
        /// </summary>
        private static List<GameObject> CreateFoxGrassClonePatch(Vector3 center, int count, out List<Vector3> logicalPositions)
        {
            List<GameObject> grassObjects = new List<GameObject>();
            logicalPositions = new List<Vector3>();

            if (PracticeFoxGrassTemplate == null || count <= 0)
            {
                return grassObjects;
            }

            object manager = FindMoldSpreadManagerObject();
            Transform moldContainer = manager != null
                ? GetFieldOrPropertyValue(manager, "moldContainer") as Transform
                : null;

            for (int i = 0; i < count; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Taking the square root of a uniform value spreads points evenly over the disk's
                // area. The 0.03 lower bound keeps every point at least about 0.95 units (5.5 ×
                // √0.03) from the center.
                float dist = 5.50f * Mathf.Sqrt(UnityEngine.Random.Range(0.03f, 1f));

                Vector3 pos = center
                    + EnemyAreaRight * (Mathf.Cos(angle) * dist)
                    + EnemyAreaForward * (Mathf.Sin(angle) * dist);

                // Points near the area edge are pulled onto the clamped boundary, so several
                // clones can end up along the same edge line.
                pos = ClampPointInsideEnemyArea(pos, 1.25f);
                pos.y = GetEnemyFloorY();

                try
                {
                    GameObject clone = UnityEngine.Object.Instantiate(
                        PracticeFoxGrassTemplate,
                        pos,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

                    clone.name = $"Practice_FoxVainShroud_Clone_{nextSpecialSpawnGroupId}_{i + 1}";
                    clone.hideFlags = HideFlags.None;

                    // Passing true keeps the clone's world position when it is parented under the
                    // mold container.
                    if (moldContainer != null)
                    {
                        clone.transform.SetParent(moldContainer, true);
                    }

                    clone.SetActive(true);

                    // The object and its position are added together, so both lists keep the same
                    // length and order. A clone that fails to instantiate is missing from both.
                    grassObjects.Add(clone);
                    logicalPositions.Add(pos);

                    // Registers the clone as a structural object, at most once.
                    if (!PracticeSpecialStructuralObjects.Contains(clone))
                    {
                        PracticeSpecialStructuralObjects.Add(clone);
                    }
                }
                catch
                {
                }
            }

            return grassObjects;
        }
        
        /// <summary>
        /// Drops additions that lie within 0.1 units of an existing position and returns false when
        /// nothing new remains. The rest are written in one of three ways: an array is replaced by
        /// a larger copy, a growable IList gets Add calls, and any other type gets a reflective
        /// Add(Vector3). Success is checked by reading the count back.
        /// </summary>
        private static bool TryAppendFoxBatchedPositions(List<Vector3> additions, out int beforeCount, out int afterCount)
        {
            beforeCount = 0;
            afterCount = 0;

            if (additions == null || additions.Count == 0)
            {
                return false;
            }

            object manager = FindMoldSpreadManagerObject();
            if (manager == null)
            {
                return false;
            }

            try
            {
                object grassInstancer = GetFieldOrPropertyValue(manager, "grassInstancer");
                if (grassInstancer == null)
                {
                    return false;
                }

                List<Vector3> existing = GetFoxBatchedPositionsSnapshot();
                beforeCount = existing.Count;

                List<Vector3> toAppend = additions
                    .Where(candidate => !existing.Any(old => Vector3.SqrMagnitude(old - candidate) <= 0.01f))
                    .ToList();

                if (toAppend.Count == 0)
                {
                    afterCount = beforeCount;
                    return false;
                }

                object current = GetFieldOrPropertyValue(grassInstancer, "batchedPositions");

                // Arrays cannot grow, so a new array holding the old items plus the additions is
                // built and assigned back through the setter.
                if (current is Vector3[] arr)
                {
                    Vector3[] expanded = new Vector3[arr.Length + toAppend.Count];
                    Array.Copy(arr, expanded, arr.Length);

                    for (int i = 0; i < toAppend.Count; i++)
                    {
                        expanded[arr.Length + i] = toAppend[i];
                    }

                    SetFieldOrPropertyValue(grassInstancer, "batchedPositions", expanded);
                }
                else if (current is System.Collections.IList ilist && !ilist.IsFixedSize && !ilist.IsReadOnly)
                {
                    foreach (Vector3 v in toAppend)
                    {
                        ilist.Add(v);
                    }
                }
                else
                {
                    Type type = current?.GetType();
                    MethodInfo add = type?.GetMethod("Add", new Type[] { typeof(Vector3) });
                    if (add == null)
                    {
                        return false;
                    }

                    foreach (Vector3 v in toAppend)
                    {
                        add.Invoke(current, new object[] { v });
                    }
                }

                afterCount = GetFoxBatchedPositionsSnapshot().Count;
                // Succeeds only if the count grew by at least the number of appended points. For
                // example, 40 existing points and 14 appended succeed only when 54 or more are
                // read back.
                return afterCount >= beforeCount + toAppend.Count;
            }
            catch (Exception)
            {
                // After an exception, afterCount still reports the real current count, because
                // some points may already have been added.
                afterCount = GetFoxBatchedPositionsSnapshot().Count;
                return false;
            }
        }

        /// <summary>
        /// Runs only for enemies IsBushWolfLike accepts. It sets three position fields to center,
        /// then calls CalculateNestRange(true) when that method exists; every failure is ignored.
        /// </summary>
        private static void ConfigurePracticeFoxHome(EnemyAI enemy, Vector3 center, string context)
        {
            if (enemy == null || !IsBushWolfLike(enemy))
            {
                return;
            }

            try
            {
                SetFieldOrPropertyValue(enemy, "currentHidingSpot", center);
                SetFieldOrPropertyValue(enemy, "mostHiddenPosition", center);
                SetFieldOrPropertyValue(enemy, "aggressivePosition", center);

                MethodInfo calculateNest = enemy.GetType().GetMethod(
                    "CalculateNestRange",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(bool) },
                    null);

                calculateNest?.Invoke(enemy, new object[] { true });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The first non-null source wins, and later calls do nothing. The copy is detached,
        /// inactive, flagged HideAndDontSave and kept across scene loads; clones made from it reset
        /// hideFlags to None and activate themselves.
        /// </summary>
        private static void CachePracticeFoxGrassTemplate(GameObject source)
        {
            if (source == null || PracticeFoxGrassTemplate != null)
            {
                return;
            }

            try
            {
                GameObject template = UnityEngine.Object.Instantiate(source);
                template.name = "Practice_FoxVainShroudTemplate";
                template.transform.SetParent(null, true);
                template.SetActive(false);
                template.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(template);
                PracticeFoxGrassTemplate = template;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The mold counts as usable only when batchedPositions is an ICollection with items and
        /// mostSurroundingSpores is above 0. The center is mostHiddenPosition if that is a Vector3,
        /// otherwise the first batched position, otherwise the area center. It is then clamped 2
        /// units inside the area and snapped to the NavMesh.
        /// </summary>
        private static bool TryGetUsableFoxMoldCenter(out Vector3 center)
        {
            center = Vector3.zero;

            object manager = FindMoldSpreadManagerObject();
            if (manager == null)
            {
                return false;
            }

            try
            {
                object grassInstancer = GetFieldOrPropertyValue(manager, "grassInstancer");
                object batched = grassInstancer != null ? GetFieldOrPropertyValue(grassInstancer, "batchedPositions") : null;
                System.Collections.ICollection collection = batched as System.Collections.ICollection;
                int count = collection != null ? collection.Count : 0;
                int mostSurroundingSpores = GetIntFieldOrPropertyValue(manager, "mostSurroundingSpores");
                if (count <= 0 || mostSurroundingSpores <= 0)
                {
                    return false;
                }

                object mostHiddenPosition = GetFieldOrPropertyValue(manager, "mostHiddenPosition");
                if (mostHiddenPosition is Vector3 v)
                {
                    center = v;
                }
                else if (batched is System.Collections.IList list && list.Count > 0 && list[0] is Vector3 first)
                {
                    center = first;
                }
                else
                {
                    center = EnemyAreaCenter;
                }

                center = ClampPointInsideEnemyArea(center, 2f);
                center.y = GetEnemyFloorY();
                TrySnapToPracticeNavMesh(ref center);
                center.y = GetEnemyFloorY();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers a parameterless ResetMoldData. The fallback returns true even if
        /// ClearBatchedMeshes is not found; false comes only from a null manager or an exception.
        /// </summary>
        private static bool ResetPracticeFoxMoldForFreshSpawn(object manager)
        {
            if (manager == null) return false;
            try
            {
                MethodInfo reset = manager.GetType().GetMethod("ResetMoldData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (reset != null)
                {
                    reset.Invoke(manager, null);
                    return true;
                }

                // Fallback for builds where ResetMoldData is not visible through reflection.
                SetBoolFieldIfExists(manager, "finishedGeneratingMold", false);
                object instancer = GetFieldOrPropertyValue(manager, "grassInstancer");
                MethodInfo clear = instancer?.GetType().GetMethod("ClearBatchedMeshes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                clear?.Invoke(instancer, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes up to 24 tries at a uniform point inset 8.75 units from each area edge. A
        /// candidate is rejected if it lies within 9.2 units of any fox group's center. For a half
        /// size of 20, each axis ranges from −11.25 to 11.25.
        /// </summary>
        private static Vector3 GetRandomFoxGrassCenter(int index, int totalCount)
        {
            float inset = 8.75f;

            // Keep a new patch away from existing fox spawn groups.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float rRight = UnityEngine.Random.Range(-EnemyAreaHalfSize + inset, EnemyAreaHalfSize - inset);
                float rForward = UnityEngine.Random.Range(-EnemyAreaHalfSize + inset, EnemyAreaHalfSize - inset);

                Vector3 candidate = EnemyAreaCenter + EnemyAreaRight * rRight + EnemyAreaForward * rForward;
                candidate.y = GetEnemyFloorY();
                TrySnapToPracticeNavMesh(ref candidate);
                // The floor height is applied again after the snap, so the overlap test always
                // uses the floor y.
                candidate.y = GetEnemyFloorY();

                bool overlapsOtherSpecial = PracticeSpecialSpawnGroups.Any(g =>
                    g != null &&
                    string.Equals(g.Origin, "fox", StringComparison.OrdinalIgnoreCase) &&
                    Vector3.Distance(g.Center, candidate) < 9.2f);

                if (!overlapsOtherSpecial)
                {
                    return candidate;
                }
            }

            // When every try overlaps, the point comes from GetRandomPointInEnemyArea, clamped by
            // the same inset. It is neither overlap-checked nor snapped to the NavMesh.
            Vector3 fallback = GetRandomPointInEnemyArea(index);
            fallback = ClampPointInsideEnemyArea(fallback, inset);
            fallback.y = GetEnemyFloorY();

            return fallback;
        }
    }
}
