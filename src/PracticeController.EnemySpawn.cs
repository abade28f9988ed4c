/*
 * Spawns practice enemies and builds the game objects some of them need first. SpawnEnemyInternal
 * makes sure the enemy type is in the current level's enemy list and records the instance ids of
 * every EnemyAI, including inactive ones. It then calls RoundManager.SpawnEnemyOnServer and treats
 * any EnemyAI not in that record as new, registering, preparing and optionally warping each one.
 * Old Bird spawns first get a nest instantiated and inserted into the round manager's nest list.
 * Fox mold clusters come from CreateFoxGrassCluster, which briefly moves an outside AI node and
 * overrides mold settings around a reflected GenerateMold call. The ManualEnemySpawnInProgress and
 * PracticeManualMoldGenerationInProgress flags are raised only around those game calls.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;

namespace PracticeSandbox;

internal static partial class PracticeController
{
    /// <summary>
    /// Returns only the mold GameObjects created by this call. The result is an empty list when the
    /// manager, an outside AI node or a GenerateMold(Vector3, int) method can't be found, when a
    /// requested reset fails, or when any step throws. New objects are renamed by group and added
    /// to PracticeSpecialStructuralObjects.
    /// </summary>
    private static List<GameObject> CreateFoxGrassCluster(Vector3 center, bool resetExistingMold)
    {
        List<GameObject> spawned = new List<GameObject>();
        object moldManager = FindMoldSpreadManagerObject();
        if (moldManager == null)
            return spawned;

        try
        {
            if (resetExistingMold && !ResetPracticeFoxMoldForFreshSpawn(moldManager))
                return spawned;

            // Records the ids of mold already in generatedMold so that afterwards only objects
            // produced by this call are collected.
            HashSet<int> existingMold = EnumerateGameObjects(GetFieldOrPropertyValue(moldManager, "generatedMold"))
                .Where(go => go != null)
                .Select(go => go.GetInstanceID())
                .ToHashSet();
            Transform moldContainerBefore = GetFieldOrPropertyValue(moldManager, "moldContainer") as Transform;
            // Also records the current children of moldContainer, because new mold may show up as
            // container children without being listed in generatedMold. A null container gives an
            // empty set.
            HashSet<int> existingContainer = moldContainerBefore == null
                ? new HashSet<int>()
                : Enumerable.Range(0, moldContainerBefore.childCount)
                    .Select(i => moldContainerBefore.GetChild(i)?.gameObject)
                    .Where(go => go != null)
                    .Select(go => go.GetInstanceID())
                    .ToHashSet();

            // Temporarily move the nearest vanilla outside AI node to the center so mold generation starts there.
            List<GameObject> outsideNodes = EnumerateGameObjects(
                    RoundManager.Instance != null ? GetFieldOrPropertyValue(RoundManager.Instance, "outsideAINodes") : null)
                .Where(go => go != null)
                .ToList();
            // Falls back to a tag search when the round manager lists no outside nodes. A failing
            // tag lookup is swallowed and leaves the list empty, which ends the method on the next
            // check.
            if (outsideNodes.Count == 0)
            {
                try
                {
                    outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode")
                        .Where(go => go != null)
                        .ToList();
                }
                catch
                {
                }
            }
            if (outsideNodes.Count == 0)
                return spawned;

            // The nearest node is found by horizontal distance only, so height is ignored. For
            // example, with center (0, 50, 0), a node at (3, 0, 4) is 5 away and beats a node at
            // (0, 50, 6), which is 6 away.
            int nearestNodeIndex = 0;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < outsideNodes.Count; i++)
            {
                Vector3 nodePosition = outsideNodes[i].transform.position;
                float distance = Vector2.Distance(new Vector2(nodePosition.x, nodePosition.z), new Vector2(center.x, center.z));
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestNodeIndex = i;
                }
            }

            GameObject outsideNode = outsideNodes[nearestNodeIndex];
            Vector3 originalNodePosition = outsideNode.transform.position;
            // Saves the level and manager mold settings so the finally block can write them back.
            // With no level, the saved level values default to 0, -1 and false, but they are never
            // written because the restore uses the same null check.
            object level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            int oldLevelIterations = level != null ? GetIntFieldOrPropertyValue(level, "moldSpreadIterations") : 0;
            int oldLevelStart = level != null ? GetIntFieldOrPropertyValue(level, "moldStartPosition") : -1;
            bool oldLevelCanSpawn = level != null && GetBoolFieldOrPropertyValue(level, "canSpawnMold");
            int oldIterations = GetIntFieldOrPropertyValue(moldManager, "moldSpreadIterations");
            int oldStart = GetIntFieldOrPropertyValue(moldManager, "moldStartPosition");
            bool oldCanSpawn = GetBoolFieldOrPropertyValue(moldManager, "canSpawnMold");

            // Picks the overload by exact signature, a Vector3 then an int. GenerateMold methods
            // with other parameters are ignored.
            MethodInfo? generateMethod = moldManager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m =>
                {
                    if (!string.Equals(m.Name, "GenerateMold", StringComparison.Ordinal))
                        return false;
                    ParameterInfo[] parameters = m.GetParameters();
                    return parameters.Length == 2
                        && parameters[0].ParameterType == typeof(Vector3)
                        && parameters[1].ParameterType == typeof(int);
                });
            if (generateMethod == null)
                return spawned;

            try
            {
                // The nearest node is moved to center and its index becomes moldStartPosition,
                // with 4 spread iterations and spawning enabled on both level and manager.
                // finishedGeneratingMold is cleared here but is not written back in the finally
                // block.
                outsideNode.transform.position = center;
                if (level != null)
                {
                    SetBoolFieldIfExists(level, "canSpawnMold", true);
                    SetIntFieldIfExists(level, "moldSpreadIterations", 4);
                    SetIntFieldIfExists(level, "moldStartPosition", nearestNodeIndex);
                }
                SetBoolFieldIfExists(moldManager, "canSpawnMold", true);
                SetIntFieldIfExists(moldManager, "moldSpreadIterations", 4);
                SetIntFieldIfExists(moldManager, "moldStartPosition", nearestNodeIndex);
                SetBoolFieldIfExists(moldManager, "finishedGeneratingMold", false);

                // The flag is raised only for the span of the reflected call.
                PracticeManualMoldGenerationInProgress = true;
                generateMethod.Invoke(moldManager, new object[] { center, 4 });
            }
            finally
            {
                // This runs even when Invoke throws. It puts the node back at its saved position
                // and restores the three saved settings on the level and the manager.
                PracticeManualMoldGenerationInProgress = false;
                outsideNode.transform.position = originalNodePosition;
                if (level != null)
                {
                    SetBoolFieldIfExists(level, "canSpawnMold", oldLevelCanSpawn);
                    SetIntFieldIfExists(level, "moldSpreadIterations", oldLevelIterations);
                    SetIntFieldIfExists(level, "moldStartPosition", oldLevelStart);
                }
                SetBoolFieldIfExists(moldManager, "canSpawnMold", oldCanSpawn);
                SetIntFieldIfExists(moldManager, "moldSpreadIterations", oldIterations);
                SetIntFieldIfExists(moldManager, "moldStartPosition", oldStart);
            }

            // Reads the container again in case generation created or replaced it, and falls back
            // to the earlier reference.
            Transform moldContainer = GetFieldOrPropertyValue(moldManager, "moldContainer") as Transform ?? moldContainerBefore;
            IEnumerable<GameObject> generatedMold = EnumerateGameObjects(GetFieldOrPropertyValue(moldManager, "generatedMold"));
            foreach (GameObject go in generatedMold)
                if (go != null && !existingMold.Contains(go.GetInstanceID())) spawned.Add(go);
            if (moldContainer != null)
            {
                for (int i = 0; i < moldContainer.childCount; i++)
                {
                    GameObject? child = moldContainer.GetChild(i)?.gameObject;
                    // Skips children already taken from generatedMold, so an object listed both
                    // ways is returned only once.
                    if (child != null && !existingContainer.Contains(child.GetInstanceID()) && !spawned.Contains(child))
                        spawned.Add(child);
                }
            }
            // The first non-null new object is passed on as the cached grass template.
            if (spawned.Count > 0)
                CachePracticeFoxGrassTemplate(spawned.FirstOrDefault(go => go != null));

            int structuralIndex = 0;
            foreach (GameObject go in spawned.ToArray())
            {
                if (go == null)
                    continue;
                // Names use the current nextSpecialSpawnGroupId without incrementing it, plus a
                // 1-based counter. For example, id 7 with three objects gives the suffixes _7_1,
                // _7_2 and _7_3.
                go.name = $"Practice_FoxVainShroud_{nextSpecialSpawnGroupId}_{++structuralIndex}";
                if (!PracticeSpecialStructuralObjects.Contains(go))
                    PracticeSpecialStructuralObjects.Add(go);
            }
        }
        catch
        {
            // Any exception clears the flag and empties the result, so the caller sees the same
            // empty list as for a lookup failure.
            PracticeManualMoldGenerationInProgress = false;
            spawned.Clear();
        }

        return spawned;
    }

    /// <summary>
    /// Tries RoundManager.moldManager, then StartOfRound.moldManager, then a static Instance or
    /// instance field, then a static property with either name. As a last resort it takes the first
    /// non-null loaded object of the type. Exceptions are logged as a warning and give null.
    /// </summary>
    private static object? FindMoldSpreadManagerObject()
    {
        try
        {
            // If no type named MoldSpreadManager resolves, null is returned before the manager
            // fields are even read.
            Type? type = AccessTools.TypeByName("MoldSpreadManager");
            if (type == null)
                return null;

            object? instance = RoundManager.Instance != null ? GetFieldOrPropertyValue(RoundManager.Instance, "moldManager") : null;
            if (instance == null && StartOfRound.Instance != null)
                instance = GetFieldOrPropertyValue(StartOfRound.Instance, "moldManager");
            if (instance != null)
                return instance;

            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo? field = type.GetField("Instance", flags) ?? type.GetField("instance", flags);
            if (field != null)
                instance = field.GetValue(null);

            if (instance == null)
            {
                PropertyInfo? property = type.GetProperty("Instance", flags) ?? type.GetProperty("instance", flags);
                if (property != null && property.CanRead)
                    instance = property.GetValue(null, null);
            }

            if (instance != null)
                return instance;

            // Resources.FindObjectsOfTypeAll applies only to UnityEngine.Object types and also
            // returns inactive and unloaded-scene objects. Other types skip this step.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                foreach (UnityEngine.Object found in UnityEngine.Resources.FindObjectsOfTypeAll(type))
                    if (found != null)
                        return found;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Fox] MoldSpreadManager lookup failed: {ex.GetType().Name}: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Turns a reflected value into a list of GameObjects. Null gives an empty list, and a single
    /// GameObject or Component gives one entry. Any IEnumerable is walked through CoerceGameObject,
    /// dropping nulls and duplicates while keeping first-seen order. Any other value gives an empty
    /// list.
    /// </summary>
    private static List<GameObject> EnumerateGameObjects(object? source)
    {
        List<GameObject> result = new List<GameObject>();
        if (source == null)
            return result;

        if (source is GameObject directObject)
        {
            result.Add(directObject);
            return result;
        }

        if (source is Component component)
        {
            result.Add(component.gameObject);
            return result;
        }

        if (source is System.Collections.IEnumerable enumerable)
        {
            foreach (object? item in enumerable)
            {
                GameObject? go = CoerceGameObject(item);
                if (go != null && !result.Contains(go))
                    result.Add(go);
            }
        }

        return result;
    }

    /// <summary>
    /// Creates a fox group, taking nextSpecialSpawnGroupId and then incrementing it.
    /// ResolveUntilTime is set to the current time and LayoutApplied to true, so the group starts
    /// out already resolved and laid out.
    /// </summary>
    private static void RegisterFoxLinkedSpawn(EnemyAI enemy, Vector3 center)
    {
        if (enemy == null)
            return;

        PracticeSpecialSpawnGroup group = new PracticeSpecialSpawnGroup
        {
            GroupId = nextSpecialSpawnGroupId++,
            EnemyInstanceId = enemy.GetInstanceID(),
            Enemy = enemy,
            Origin = "fox",
            Center = center,
            ResolveUntilTime = Time.realtimeSinceStartup,
            LayoutApplied = true,
            NextDiagnosticTime = 0f
        };
        // Iterates over a snapshot of PendingFoxGrassObjects, skipping destroyed entries.
        // Positions are recorded as they are at registration time. The pending list itself is not
        // cleared here.
        foreach (GameObject go in PendingFoxGrassObjects.ToArray())
        {
            if (go == null)
                continue;
            group.StructuralObjects.Add(go);
            group.StructuralPositions.Add(go.transform.position);
            group.RegisteredObjectIds.Add(go.GetInstanceID());
            if (!PracticeSpecialStructuralObjects.Contains(go))
                PracticeSpecialStructuralObjects.Add(go);
        }
        PracticeSpecialSpawnGroups.Add(group);
    }

    private static bool IsBushWolfLike(EnemyAI? enemy)
    {
        if (enemy == null)
            return false;
        // Builds one normalized string from the class name, the enemy type name and the object
        // name, then matches either substring anywhere in it.
        string identity = Normalize(enemy.GetType().Name + " " + (enemy.enemyType?.enemyName ?? "") + " " + enemy.name);
        return identity.Contains("bushwolf") || identity.Contains("kidnapperfox");
    }

    /// <summary>
    /// Points form 5 lanes by 3 rows and repeat every 15 indexes. Lane offsets are -2 to 2 steps
    /// of 3 units and row offsets are -1 to 1. For example, index 0 gives (-2, -1) steps, index 7
    /// gives (0, 0) and index 15 gives (-2, -1) again.
    /// </summary>
    private static Vector3 GetEnemyRespawnPoint(int index = 0)
    {
        int lane = index % 5;
        int rowIndex = index / 5;
        Vector3 laneOffset = EnemyAreaRight * ((lane - 2) * 3f);
        Vector3 rowOffset = EnemyAreaForward * ((rowIndex % 3 - 1) * 3f);

        Vector3 respawn = EnemyAreaCenter + laneOffset + rowOffset;
        // Height is set to the safe spawn height before snapping, then overwritten with the floor
        // height whatever the snap found. For example, if PracticeAreaCenter.y is 10, snapping
        // starts at 12.3 and the final y is 10.48.
        respawn.y = GetEnemySafeSpawnY();
        TrySnapToPracticeNavMesh(ref respawn);
        respawn = RaiseEnemySpawnPosition(respawn);

        return respawn;
    }

    private static Vector3 GetEnemyAreaCenterOnFloor()
    {
        // Unlike a respawn point, the snapped height is kept here. The starting height is 0.2
        // above the platform top.
        Vector3 center = EnemyAreaCenter;
        center.y = GetPlatformTopY() + 0.2f;
        TrySnapToPracticeNavMesh(ref center);
        return center;
    }

    private static float GetPlatformTopY()
    {
        // All practice heights derive from PracticeAreaCenter.y: the platform top is +0.3, the
        // enemy floor is +0.48 and the safe spawn height is +2.3.
        return PracticeAreaCenter.y + 0.3f;
    }

    private static float GetEnemyFloorY()
    {
        return GetPlatformTopY() + 0.18f;
    }

    private static float GetEnemySafeSpawnY()
    {
        return GetPlatformTopY() + 2f;
    }

    private static Vector3 RaiseEnemySpawnPosition(Vector3 position)
    {
        position.y = GetEnemyFloorY();
        return position;
    }

    private static float GetEnemyPracticeVisualLift(EnemyAI enemy)
    {
        // No enemy is visually lifted.
        return 0f;
    }

    private static Vector3 ApplyEnemyPracticeVisualLift(EnemyAI enemy, NavMeshAgent agent, Vector3 navMeshPosition)
    {
        // The agent's baseOffset is set to the lift on every call, which replaces any earlier
        // offset, and exceptions from the agent are ignored. A lift of 0.001 or less returns the
        // nav mesh position unchanged. Otherwise y becomes the enemy floor height plus the lift.
        float lift = GetEnemyPracticeVisualLift(enemy);
        try
        {
            if (agent != null)
            {
                agent.baseOffset = lift;
            }
        }
        catch
        {
        }

        if (lift <= 0.001f)
        {
            return navMeshPosition;
        }

        Vector3 liftedPosition = navMeshPosition;
        liftedPosition.y = GetEnemyFloorY() + lift;
        return liftedPosition;
    }

    /// <summary>
    /// Changes no component. For maneater-like enemies it only logs a description of their pickup
    /// components.
    /// </summary>
    private static void DisablePracticeEnemyPickupComponents(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return;
        }

        if (IsManeaterLike(enemy))
        {
            Plugin.Log.LogInfo("[HandDiag] Maneater-like enemy spawned with pickup components left untouched: " + DescribeEnemyPickupComponents(enemy));
        }
    }

    private static void SpawnEnemy(EnemyDefinition definition, Vector3 position)
    {
        // The jester is recognised when DisplayName normalizes to "jester" and spawns in Immediate
        // mode; every other enemy uses Default. Each spawn moves to the initial respawn point with
        // rotation 0.
        PracticeJesterSpawnMode jesterSpawnMode = Normalize(definition.DisplayName) == "jester"
            ? PracticeJesterSpawnMode.Immediate
            : PracticeJesterSpawnMode.Default;

        SpawnEnemyInternal(definition, position, true, 0f, "command", false, jesterSpawnMode);
    }

    /// <summary>
    /// Needs the arena, refreshes enemy type resolution, and spawns one jester in PreCrank mode at
    /// the enemy area point for index 0. The success message is returned whether or not an enemy
    /// actually appeared.
    /// </summary>
    private static string SpawnJesterVariant(bool popped)
    {
        if (!ArenaCreated)
        {
            return "Practice arena is not ready yet. Use regen.";
        }

        TryResolveEnemyTypes();

        EnemyDefinition definition = FindEnemyDefinition("jester");
        if (definition == null || definition.EnemyType == null)
        {
            return "Jester entity was not found in game data.";
        }

        Vector3 position = GetRandomPointInEnemyArea(0);
        PracticeJesterSpawnMode mode = PracticeJesterSpawnMode.PreCrank;

        SpawnEnemyInternal(definition, position, true, 0f, "command jes vanilla sequence", false, mode);
        return "Spawned 1 Jester. It will progress from normal box state to crank, pop, and chase.";
    }

    /// <summary>
    /// Spawns through the game's server spawn call, then finds the new enemies by comparing EnemyAI
    /// instance ids before and after. Each new enemy is tracked, registered for its spawn mode,
    /// prepared, and then either warped to a grid point or assisted in place. An unavailable round
    /// manager or level logs a warning and spawns nothing.
    /// </summary>
    private static void SpawnEnemyInternal(EnemyDefinition definition, Vector3 position, bool moveToInitialRespawn, float yRotation, string context, bool forceManeaterAdultForThisSpawn = false, PracticeJesterSpawnMode jesterSpawnMode = PracticeJesterSpawnMode.Default)
    {
        EnemyType enemyType = definition.EnemyType;
        if (RoundManager.Instance == null || RoundManager.Instance.currentLevel == null)
        {
            Plugin.Log.LogWarning("RoundManager or currentLevel is null.");
            return;
        }

        SelectableLevel level = RoundManager.Instance.currentLevel;
        // SpawnEnemyOnServer receives an index into level.Enemies, so the list is created if
        // missing and the type appended with rarity 1 when absent. The added entry stays in the
        // level afterwards.
        if (level.Enemies == null)
        {
            level.Enemies = new List<SpawnableEnemyWithRarity>();
        }

        int levelIndex = level.Enemies.FindIndex(enemy => enemy.enemyType == enemyType);
        if (levelIndex < 0)
        {
            level.Enemies.Add(new SpawnableEnemyWithRarity(enemyType, 1));
            levelIndex = level.Enemies.Count - 1;
        }

        // The snapshot includes inactive enemies so that disabled existing ones are not mistaken
        // for new ones.
        HashSet<int> before = UnityEngine.Object.FindObjectsOfType<EnemyAI>(true).Select(enemy => enemy.GetInstanceID()).ToHashSet();

        bool isForestGiant = Normalize(definition.DisplayName) == "forestgiant" || Normalize(enemyType.enemyName ?? "") == "forestgiant";
        bool isOldBird = Normalize(definition.DisplayName) == "oldbird" || Normalize(enemyType.enemyName ?? "").Contains("radmech");
        bool isSpecialLinkedSpawn = definition.SpawnMode == PracticeSpawnMode.CircuitBees
            || definition.SpawnMode == PracticeSpawnMode.GiantSapsucker
            || definition.SpawnMode == PracticeSpawnMode.KidnapperFox;
        bool isPinnedSensitiveSpawn = definition.SpawnMode == PracticeSpawnMode.GiantSapsucker
            || definition.SpawnMode == PracticeSpawnMode.KidnapperFox;
        // Forest giants, Old Birds and the three linked spawn modes skip the later warp and spawn
        // directly at their final point. Sapsucker and fox use the requested position. The others
        // use the grid slot SpawnedEnemies.Count + 1; for example, with 2 tracked enemies, index 3
        // gives lane offset +1 and row offset -1 steps.
        bool skipSecondInitialWarp = moveToInitialRespawn
            && (isForestGiant || isOldBird || isSpecialLinkedSpawn);

        Vector3 effectiveInitialPosition = skipSecondInitialWarp
            ? (isPinnedSensitiveSpawn ? position : GetEnemyRespawnPoint(SpawnedEnemies.Count + 1))
            : position;

        // Nests are built before the spawn call, at the effective spawn position. Old Birds always
        // get one, while sapsuckers get one only when their type requires nest objects. The
        // results of these calls are not checked.
        if (isOldBird)
        {
            PrepareOldBirdNestForPracticeSpawn(enemyType, effectiveInitialPosition, context);
        }
        else if (definition.SpawnMode == PracticeSpawnMode.GiantSapsucker && GetBoolFieldOrPropertyValue(enemyType, "requireNestObjectsToSpawn"))
        {
            PrepareSpecialRequiredNestForPracticeSpawn(enemyType, effectiveInitialPosition, context);
        }

        try
        {
            string requestDiagnostic =
                $"Request name={definition.DisplayName} alias={definition.PrimaryAlias} enemyType={enemyType.enemyName} " +
                $"levelIndex={levelIndex} target={FormatVector3(position)} " +
                $"effectiveTarget={FormatVector3(effectiveInitialPosition)} skipSecondWarp={skipSecondInitialWarp} " +
                $"activeEnemiesBefore={before.Count} context={context}";
            Plugin.Log.LogInfo("[Diag][EnemySpawn] " + requestDiagnostic);

            // The flag covers only the server spawn call and is cleared in finally even if that
            // call throws.
            ManualEnemySpawnInProgress = true;
            RoundManager.Instance.SpawnEnemyOnServer(effectiveInitialPosition, yRotation, levelIndex);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to spawn enemy {enemyType.enemyName}: {ex}");
        }
        finally
        {
            ManualEnemySpawnInProgress = false;
        }

        RefreshEnemyTracking(true);

        List<EnemyAI> newEnemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>(true)
            .Where(e => e != null && !before.Contains(e.GetInstanceID()))
            .ToList();

        // With no new enemy, diagnostics are logged and the loop below does nothing.
        if (newEnemies.Count == 0)
        {
            LogSpawnFailureDiagnostics(definition, enemyType, context);
        }

        foreach (EnemyAI enemy in newEnemies)
        {
            if (enemy == null || before.Contains(enemy.GetInstanceID()))
                continue;

            if (!SpawnedEnemies.Contains(enemy))
                SpawnedEnemies.Add(enemy);

            LogEnemyMovementDiagnostic(enemy, "new enemy detected before PrepareEnemyForPractice", true);
            // Linked-spawn registration happens before PrepareEnemyForPractice and uses the
            // effective position, not the one requested.
            if (definition.SpawnMode == PracticeSpawnMode.GiantSapsucker)
            {
                RegisterPracticeGiantKiwiHome(enemy, effectiveInitialPosition, context + " initial spawn");
                RegisterSpecialLinkedSpawn(enemy, definition, effectiveInitialPosition);
            }
            else if (definition.SpawnMode == PracticeSpawnMode.CircuitBees)
            {
                RegisterSpecialLinkedSpawn(enemy, definition, effectiveInitialPosition);
            }
            else if (definition.SpawnMode == PracticeSpawnMode.KidnapperFox)
            {
                RegisterFoxLinkedSpawn(enemy, effectiveInitialPosition);
            }
            PrepareEnemyForPractice(enemy, definition);
            ForceManeaterAdultPracticeMode(enemy, context + " after PrepareEnemyForPractice", forceManeaterAdultForThisSpawn);
            LogEnemyMovementDiagnostic(enemy, "after PrepareEnemyForPractice", true);

            // For the normal warp, SpawnedEnemies.Count is read after this enemy was added, so it
            // equals the Count + 1 computed earlier for the skip path; both paths map to the same
            // slot. For example, the first tracked enemy gets index 1, which is lane offset -1 and
            // row offset -1 steps.
            if (moveToInitialRespawn)
            {
                if (!skipSecondInitialWarp)
                {
                    MoveEnemyToPoint(enemy, GetEnemyRespawnPoint(SpawnedEnemies.Count), true);
                    ForceEnemyPostSpawnPracticeAssist(enemy, definition, context + " initial respawn", forceManeaterAdultForThisSpawn, jesterSpawnMode);
                    LogEnemyMovementDiagnostic(enemy, "after MoveEnemyToPoint initial respawn", true);
                }
                else
                {
                    ForceEnemyPostSpawnPracticeAssist(enemy, definition, context + " spawn-sensitive exact position", forceManeaterAdultForThisSpawn, jesterSpawnMode);
                    LogEnemyMovementDiagnostic(enemy, "spawn-sensitive exact position; second initial warp skipped", true);
                }
            }
            else
            {
                // On an exact respawn the maneater adult mode is applied again before the assist,
                // and the enemy is not moved.
                ForceManeaterAdultPracticeMode(enemy, context + " exact respawn", forceManeaterAdultForThisSpawn);
                ForceEnemyPostSpawnPracticeAssist(enemy, definition, context + " exact respawn", forceManeaterAdultForThisSpawn, jesterSpawnMode);
                LogEnemyMovementDiagnostic(enemy, "after exact respawn assist without ResetPath", true);
            }
            if (PracticeHitboxOverlayEnabled)
                AddHitboxVisualsForEnemy(enemy);

            // Grouping is scheduled once for each new baboon-hawk-like enemy.
            if (IsBaboonHawkLike(enemy))
                ScheduleBaboonHawkGrouping();
        }
    }

    /// <summary>
    /// Instantiates the type's nestSpawnPrefab at the given position and finds an
    /// EnemyAINestSpawnObject on it or any child, inactive ones included. It sets that object's
    /// enemyType, network-spawns the nest if needed, inserts the nest component into the round
    /// manager's list, bumps nestsSpawned and tracks the nest object. The result is whether the
    /// list ends up containing the nest. A missing prefab, a missing component or an exception
    /// gives false.
    /// </summary>
    private static bool PrepareOldBirdNestForPracticeSpawn(EnemyType enemyType, Vector3 position, string context)
    {
        if (enemyType == null || RoundManager.Instance == null)
            return false;

        try
        {
            object? requireObject = GetFieldOrPropertyValue(enemyType, "requireNestObjectsToSpawn");
            GameObject? prefab = GetFieldOrPropertyValue(enemyType, "nestSpawnPrefab") as GameObject;
            int before = CountMatchingNestObjects(enemyType);
            string preDiag = $"context={context} enemyType={enemyType.enemyName} requireNest={FormatDiagnosticValue(requireObject)} " +
                             $"nestPrefab={DescribeObject(prefab)} existingMatching={before} requestedPos={FormatVector3(position)}";
            Plugin.Log.LogWarning("[OldBirdNest][PRE] " + preDiag);

            if (prefab == null)
            {
                Plugin.Log.LogError("[OldBirdNest][FAIL] nestSpawnPrefab=null; cannot satisfy EnemyAI.Start nest requirement.");
                return false;
            }

            GameObject nestObject = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            if (nestObject == null)
            {
                return false;
            }

            nestObject.name = "Practice_OldBirdNest";
            Type? spawnType = AccessTools.TypeByName("EnemyAINestSpawnObject");
            Component? spawnComponent = spawnType != null ? nestObject.GetComponent(spawnType) : null;
            if (spawnComponent == null && spawnType != null)
                spawnComponent = nestObject.GetComponentInChildren(spawnType, true);
            if (spawnComponent == null)
            {
                Plugin.Log.LogError("[OldBirdNest][FAIL] nest prefab contains no EnemyAINestSpawnObject.");
                // A nest without the spawn component is destroyed, so no unregistered instance is
                // left in the scene.
                UnityEngine.Object.Destroy(nestObject);
                return false;
            }

            SetFieldOrPropertyValue(spawnComponent, "enemyType", enemyType);
            NetworkObject? networkObject = nestObject.GetComponent<NetworkObject>() ?? nestObject.GetComponentInChildren<NetworkObject>(true);
            // Spawn(true) ties the network object to the scene. A failed spawn is only logged and
            // registration still goes ahead.
            if (networkObject != null && !networkObject.IsSpawned)
            {
                try { networkObject.Spawn(true); }
                catch (Exception ex) { Plugin.Log.LogWarning("[OldBirdNest] NetworkObject.Spawn failed: " + ex.GetType().Name + ": " + ex.Message); }
            }

            bool registered = RegisterNestWithRoundManager(spawnComponent);
            try
            {
                // The counter is incremented only when it is read back as an int. Any failure here
                // is ignored and does not change the result.
                object? countObj = GetFieldOrPropertyValue(enemyType, "nestsSpawned");
                if (countObj is int current)
                    SetFieldOrPropertyValue(enemyType, "nestsSpawned", current + 1);
            }
            catch
            {
            }

            if (!PracticeOldBirdNestObjects.Contains(nestObject))
                PracticeOldBirdNestObjects.Add(nestObject);

            string postDiag = $"created path={GetHierarchyPath(nestObject)} pos={FormatVector3(nestObject.transform.position)} " +
                              $"nestType={spawnComponent.GetType().FullName} registered={registered} matchingAfter={CountMatchingNestObjects(enemyType)} " +
                              $"net={(networkObject != null ? $"spawned={networkObject.IsSpawned},id={networkObject.NetworkObjectId}" : "null")}";
            Plugin.Log.LogWarning("[OldBirdNest][CREATED] " + postDiag);
            return registered;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[OldBirdNest][EXCEPTION] {ex}");
            return false;
        }
    }

    /// <summary>
    /// Counts round manager nest entries whose enemyType field refers to this exact EnemyType
    /// object. A missing list, any non-enumerable value or any exception gives 0.
    /// </summary>
    private static int CountMatchingNestObjects(EnemyType enemyType)
    {
        try
        {
            object? raw = GetFieldOrPropertyValue(RoundManager.Instance, "enemyNestSpawnObjects");
            if (raw is not System.Collections.IEnumerable enumerable)
                return 0;
            int count = 0;
            foreach (object? item in enumerable)
            {
                if (item == null)
                    continue;
                object? itemType = GetFieldOrPropertyValue(item, "enemyType");
                // The cast to object forces a reference comparison instead of Unity's overloaded
                // equality.
                if (itemType == (object)enemyType)
                    count++;
            }
            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Inserts the component at the front of the list unless it is already present, then reports
    /// presence by checking the list again. A value that is not an IList, or any exception, gives
    /// false.
    /// </summary>
    private static bool RegisterNestWithRoundManager(Component nestComponent)
    {
        if (nestComponent == null || RoundManager.Instance == null)
            return false;
        try
        {
            object? raw = GetFieldOrPropertyValue(RoundManager.Instance, "enemyNestSpawnObjects");
            if (raw is not System.Collections.IList list)
            {
                return false;
            }

            if (!list.Contains(nestComponent))
                list.Insert(0, nestComponent);
            return list.Contains(nestComponent);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a one-line nest diagnostic for an enemy. matchingNests is -1 when there is no enemy
    /// type, and any exception is returned as text instead of being thrown.
    /// </summary>
    internal static string DescribeOldBirdNestState(EnemyAI enemy, string context)
    {
        try
        {
            EnemyType? enemyType = enemy != null ? enemy.enemyType : null;
            object? nest = enemy != null ? GetFieldOrPropertyValue(enemy, "nestObject") : null;
            object? requireObj = enemyType != null ? GetFieldOrPropertyValue(enemyType, "requireNestObjectsToSpawn") : null;
            object? prefabObj = enemyType != null ? GetFieldOrPropertyValue(enemyType, "nestSpawnPrefab") : null;
            return $"context={context} enemyId={(enemy != null ? enemy.GetInstanceID().ToString() : "null")} " +
                   $"enemyType={(enemyType?.enemyName ?? "null")} requireNest={FormatDiagnosticValue(requireObj)} " +
                   $"nestPrefab={DescribeObject(prefabObj)} assignedNest={DescribeObject(nest)} matchingNests={(enemyType != null ? CountMatchingNestObjects(enemyType) : -1)}";
        }
        catch (Exception ex)
        {
            return "context=" + context + " nest state error=" + ex.GetType().Name + ":" + ex.Message;
        }
    }
}
