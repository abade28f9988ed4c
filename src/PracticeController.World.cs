/*
 * Builds the practice arena's world pieces and resolves which enemy assets the practice
 * definitions refer to. The arena part places the enemy field's boundary walls (hidden solid
 * colliders that also carve the NavMesh, with thin red trigger bars to show the edge), a yellow
 * centre disc and a 5 by 5 grid of AI node pairs. It then builds runtime NavMesh data from one box
 * source for each agent type, keeps it in two shared lists that ClearPracticeNavMesh empties
 * before every rebuild, and snaps requested positions onto that mesh at the enemy floor height.
 * The enemy part fills EnemyDefinition.EnemyType by searching level spawn lists first and all
 * loaded EnemyType assets second, matching exclude and search words against a combined identity
 * string. The text builders read that resolution state, so GetEntityDataText resolves before it
 * reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Places four edge walls around a field centred on center, each pushed half the length
        /// along forward or half the width along right. Scale is applied in each wall's local axes
        /// after rotation, so the walls only line up with the field when rotation's local x and z
        /// point along the right and forward vectors passed in.
        /// </summary>
        private static void CreateEnemyActivityZone(Vector3 center, float width, float length, float floorThickness, Vector3 forward, Vector3 right, Quaternion rotation)
        {
            // The enemy deployment field's marker outline is its side walls; there is no top wall.
            float wallThickness = 0.16f;
            float wallHeight = 14f;
            // Lifts the wall centre by half the floor and half the wall so the wall base sits on
            // the floor top; with floorThickness 0.5 the centre is center.y + 0.25 + 7 = center.y
            // + 7.25, and the wall spans center.y + 0.25 to center.y + 14.25.
            float wallCenterY = center.y + floorThickness * 0.5f + wallHeight * 0.5f;

            // World-space edge walls. They also act as NavMeshObstacle side walls
            // for navigation agents that try to leave the field.
            CreateEnemyWorldEdgeWall("Practice Enemy World Edge", new Vector3(center.x, wallCenterY, center.z) + forward * (length * 0.5f), new Vector3(width, wallHeight, wallThickness), rotation);
            CreateEnemyWorldEdgeWall("Practice Enemy World Edge", new Vector3(center.x, wallCenterY, center.z) - forward * (length * 0.5f), new Vector3(width, wallHeight, wallThickness), rotation);
            // The two side walls swap the x and z extents and run the full length, so at each
            // corner they overlap the end walls by the wall thickness.
            CreateEnemyWorldEdgeWall("Practice Enemy World Edge", new Vector3(center.x, wallCenterY, center.z) + right * (width * 0.5f), new Vector3(wallThickness, wallHeight, length), rotation);
            CreateEnemyWorldEdgeWall("Practice Enemy World Edge", new Vector3(center.x, wallCenterY, center.z) - right * (width * 0.5f), new Vector3(wallThickness, wallHeight, length), rotation);
        }

        /// <summary>
        /// Unlike the edge wall, this cube keeps its renderer and the default collider from
        /// CreatePrimitive, and it is not added to the boundary collider list.
        /// </summary>
        private static void CreateSolidWall(string name, Vector3 position, Vector3 scale, Quaternion rotation, Color color)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = name;
            wall.transform.position = position;
            wall.transform.rotation = rotation;
            wall.transform.localScale = scale;
            ApplyMaterial(wall, CreateVisibleMaterial(name + " Material", color, true));
            RegisterArenaObject(wall);
        }

        /// <summary>
        /// One boundary wall is made of three cubes: an invisible solid collider that also carves
        /// the NavMesh, plus two red trigger bars that only show where the edge is. The collider is
        /// registered in EnemyBoundaryWallColliders so the collision-ignore refresh can find it.
        /// </summary>
        private static void CreateEnemyWorldEdgeWall(string name, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = name;
            wall.transform.position = position;
            wall.transform.rotation = rotation;
            wall.transform.localScale = scale;

            // Keep the collider for the boundary, but hide the large primitive mesh itself.
            Renderer renderer = wall.GetComponent<Renderer>();
            // A primitive cube normally has a renderer, but the null check keeps the wall working
            // if it is missing; only the mesh is hidden, so the wall still blocks.
            if (renderer != null)
            {
                renderer.enabled = false;
            }

            BoxCollider collider = wall.GetComponent<BoxCollider>();
            if (collider != null)
            {
                collider.isTrigger = false;
                // The collider is added to the shared list before
                // RefreshEnemyBoundaryWallCollisionIgnores runs below, so the refresh already sees
                // this wall.
                EnemyBoundaryWallColliders.Add(collider);
            }
            NavMeshObstacle obstacle = wall.AddComponent<NavMeshObstacle>();
            obstacle.shape = NavMeshObstacleShape.Box;
            obstacle.center = Vector3.zero;
            // NavMeshObstacle center and size are in the object's local space, so zero and one
            // cover exactly the scaled cube, for example 100 by 14 by 0.16.
            obstacle.size = Vector3.one;
            // Carving keeps enemy navigation paths away from the wall.
            obstacle.carving = true;
            // Carving happens only while the obstacle is not moving; these walls never move after
            // creation, so they carve once and keep the hole.
            obstacle.carveOnlyStationary = true;
            wall.AddComponent<EnemyBoundaryCollisionFilter>();
            RegisterArenaObject(wall);
            // Runs once for every wall, so building one activity zone calls it four times, and
            // each call sees one more collider than the last.
            RefreshEnemyBoundaryWallCollisionIgnores("red wall created");

            // Visible wall edge: red top and bottom bars.
            Vector3 lineScale = new Vector3(scale.x, 0.08f, scale.z);
            GameObject topLine = GameObject.CreatePrimitive(PrimitiveType.Cube);
            topLine.name = "Practice Enemy World Edge Red Top Line";
            // The offset keeps the bar just inside the top face: for a 14-high wall the bar centre
            // is 6.95 above the wall centre, so it spans 6.91 to 6.99, under the top at 7.
            topLine.transform.position = position + Vector3.up * (scale.y * 0.5f - 0.05f);
            topLine.transform.rotation = rotation;
            topLine.transform.localScale = lineScale;
            ApplyMaterial(topLine, CreateVisibleMaterial("PracticeEnemyWorldEdgeLineRed", new Color(1f, 0.02f, 0.02f), true));
            // Turning the bar's collider into a trigger stops it from adding a second solid
            // surface on top of the hidden wall.
            MakeTrigger(topLine);
            RegisterArenaObject(topLine);

            GameObject bottomLine = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bottomLine.name = "Practice Enemy World Edge Red Bottom Line";
            // The bottom bar sits 0.08 above the wall base, so with a 14-high wall it spans 0.04
            // to 0.12 above the floor top and is not hidden inside the floor.
            bottomLine.transform.position = position - Vector3.up * (scale.y * 0.5f - 0.08f);
            bottomLine.transform.rotation = rotation;
            bottomLine.transform.localScale = lineScale;
            ApplyMaterial(bottomLine, CreateVisibleMaterial("PracticeEnemyWorldEdgeLineRed", new Color(1f, 0.02f, 0.02f), true));
            MakeTrigger(bottomLine);
            RegisterArenaObject(bottomLine);
        }

        /// <summary>
        /// Turns an existing collider into a trigger so the object still exists for physics queries
        /// but blocks nothing; objects without a collider are left as they are.
        /// </summary>
        private static void MakeTrigger(GameObject obj)
        {
            Collider collider = obj.GetComponent<Collider>();
            if (collider != null)
            {
                collider.isTrigger = true;
            }
        }

        /// <summary>
        /// A flat disc at the field centre; Unity's cylinder primitive is two units tall, so a y
        /// scale of 0.08 makes it 0.16 thick. Its centre sits 0.04 above the floor top, so most of
        /// it shows above the floor surface.
        /// </summary>
        private static void CreateEnemyCenterMarker(Vector3 center, float floorThickness)
        {
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            marker.name = "Practice Enemy Area Yellow Center Marker";
            marker.transform.position = new Vector3(center.x, center.y + floorThickness * 0.5f + 0.04f, center.z);
            // The 3.2 x and z scale gives a disc 3.2 units across, because the cylinder primitive
            // is one unit in diameter.
            marker.transform.localScale = new Vector3(3.2f, 0.08f, 3.2f);
            ApplyMaterial(marker, CreateVisibleMaterial("PracticeEnemyCenterYellow", new Color(1f, 0.9f, 0.05f), true));
            MakeTrigger(marker);
            RegisterArenaObject(marker);
        }

        /// <summary>
        /// Lays out an evenly spaced grid inside the field with no nodes on the edges, using the
        /// shared EnemyAreaRight and EnemyAreaForward axes rather than parameters. With width 120
        /// the column spacing is 120 / 6 = 20, so the columns sit at -40, -20, 0, 20 and 40 from
        /// the centre. Each grid point gets an inside node and an outside node, giving 50 objects
        /// in total.
        /// </summary>
        private static void CreatePracticeAINodes(Vector3 center, float width, float length)
        {
            int columns = 5;
            int rows = 5;
            float columnSpacing = width / (columns + 1);
            float rowSpacing = length / (rows + 1);
            for (int column = 1; column <= columns; column++)
            {
                for (int row = 1; row <= rows; row++)
                {
                    float localRight = -width * 0.5f + columnSpacing * column;
                    float localForward = -length * 0.5f + rowSpacing * row;
                    Vector3 nodePosition = center + EnemyAreaRight * localRight + EnemyAreaForward * localForward;
                    // The height comes from GetPlatformTopY and not from center.y, so every node
                    // sits 0.1 above the platform top whatever height the caller passed.
                    nodePosition.y = GetPlatformTopY() + 0.1f;

                    GameObject node = new GameObject("Practice AINode");
                    node.transform.position = nodePosition;
                    TrySetTag(node, "AINode");
                    RegisterArenaObject(node);

                    GameObject outsideNode = new GameObject("Practice OutsideAINode");
                    // The outside node shares the inside node's x and z and is lifted 0.05, so
                    // each grid point has one node of each tag.
                    outsideNode.transform.position = nodePosition + Vector3.up * 0.05f;
                    TrySetTag(outsideNode, "OutsideAINode");
                    RegisterArenaObject(outsideNode);
                }
            }

            Plugin.Log.LogInfo("Practice AI nodes created inside enemy activity area.");
        }

        /// <summary>
        /// Unity throws when an object is given a tag that is not defined in the project. In that
        /// case the object stays untagged but is still registered as an arena object.
        /// </summary>
        private static void TrySetTag(GameObject obj, string tag)
        {
            try
            {
                obj.tag = tag;
            }
            catch
            {
                // If the tag was not imported correctly, the scene still remains usable.
            }
        }

        /// <summary>
        /// Removes only instances still reporting valid, but destroys every data object and empties
        /// both lists regardless. A removal that throws is still dropped from tracking.
        /// </summary>
        private static void ClearPracticeNavMesh()
        {
            for (int i = 0; i < PracticeNavMeshInstances.Count; i++)
            {
                try
                {
                    if (PracticeNavMeshInstances[i].valid)
                    {
                        PracticeNavMeshInstances[i].Remove();
                    }
                }
                catch
                {
                    // Ignore failures while replacing the mesh.
                }
            }

            PracticeNavMeshInstances.Clear();
            // The data objects are only destroyed after every instance has been removed above, so
            // no live instance still refers to destroyed data.
            foreach (NavMeshData data in PracticeNavMeshDataList) UnityEngine.Object.Destroy(data);
            PracticeNavMeshDataList.Clear();
        }

        /// <summary>
        /// Always clears the previous practice mesh first, so calling this again replaces the mesh
        /// instead of stacking copies. The only source is a box 118 by 0.35 by 118 at the platform
        /// top, turned with the arena rotation, so nothing else in the scene adds walkable surface.
        /// </summary>
        private static void BuildPracticeNavMesh(Quaternion arenaRotation)
        {
            ClearPracticeNavMesh();

            try
            {
                var sources = new List<NavMeshBuildSource>();

                Vector3 navMeshCenter = new Vector3(PracticeAreaCenter.x, GetPlatformTopY(), PracticeAreaCenter.z);
                // Use the enemy test area walkable box as the only NavMesh source.
                NavMeshBuildSource groundSource = new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    transform = Matrix4x4.TRS(navMeshCenter, arenaRotation, Vector3.one),
                    size = new Vector3(118f, 0.35f, 118f),
                    area = 0
                };
                sources.Add(groundSource);

                // The bounds are axis-aligned in world space, because the build below uses zero
                // position and identity rotation; they give a 130 by 12 by 130 build region around
                // the same centre.
                Bounds bounds = new Bounds(navMeshCenter, new Vector3(130f, 12f, 130f));

                // One mesh is built for each agent type setting so every agent type has a surface
                // to walk on; if no settings are reported, the settings with ID 0 are used once.
                int settingsCount = NavMesh.GetSettingsCount();
                if (settingsCount <= 0)
                {
                    NavMeshBuildSettings defaultSettings = NavMesh.GetSettingsByID(0);
                    BuildOnePracticeNavMesh(defaultSettings, sources, bounds);
                }
                else
                {
                    for (int i = 0; i < settingsCount; i++)
                    {
                        NavMeshBuildSettings settings = NavMesh.GetSettingsByIndex(i);
                        BuildOnePracticeNavMesh(settings, sources, bounds);
                    }
                }

                // The instance count can be lower than the settings count, because builds that
                // fail or return invalid data are dropped inside BuildOnePracticeNavMesh.
                Plugin.Log.LogInfo($"Practice NavMesh build finished. Instances: {PracticeNavMeshInstances.Count}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Practice NavMesh build failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Each build has its own try, so an exception for one agent type is logged and the loop in
        /// BuildPracticeNavMesh goes on with the next one.
        /// </summary>
        private static void BuildOnePracticeNavMesh(NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            try
            {
                // Position zero and identity rotation mean the data is stored in world
                // coordinates, the same space the source transform and bounds use.
                NavMeshData data = NavMeshBuilder.BuildNavMeshData(
                    settings,
                    sources,
                    bounds,
                    Vector3.zero,
                    Quaternion.identity);

                if (data == null)
                {
                    return;
                }

                // The data object is kept beside its instance only when the instance is valid,
                // else destroyed. Null data or an invalid instance is dropped without a log line.
                NavMeshDataInstance instance = NavMesh.AddNavMeshData(data);
                if (instance.valid)
                {
                    PracticeNavMeshDataList.Add(data);
                    PracticeNavMeshInstances.Add(instance);
                    Plugin.Log.LogInfo($"Practice NavMesh added. AgentTypeID: {settings.agentTypeID} agentRadius={settings.agentRadius:F2} agentHeight={settings.agentHeight:F2} agentSlope={settings.agentSlope:F2} agentClimb={settings.agentClimb:F2}");
                }
                else
                {
                    UnityEngine.Object.Destroy(data);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"One Practice NavMesh build failed. AgentTypeID: {settings.agentTypeID}. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Moves position onto the practice NavMesh and returns true only for a hit close enough in
        /// height to the enemy floor. Both samples use area mask 1, bit 0, which is the area 0 the
        /// build sources use. The first sample searches 8 units around the raw request; the second
        /// searches 1.25 units around the same x and z at floor height. On failure x and z are
        /// unchanged, y is set to the floor, and false is returned.
        /// </summary>
        private static bool TrySnapToPracticeNavMesh(ref Vector3 position)
        {
            Vector3 originalRequest = position;
            float platformTopY = GetPlatformTopY();
            float floorY = GetEnemyFloorY();

            try
            {
                // First, try the exact position; hits far from the enemy floor are rejected.
                NavMeshHit hit;
                if (NavMesh.SamplePosition(position, out hit, 8.0f, 1))
                {
                    // For example, if the request hits a surface 3 above the enemy floor and the
                    // tolerance is smaller than 3, that hit is rejected and the floor-level sample
                    // runs instead.
                    bool sameFloor = Mathf.Abs(hit.position.y - floorY) <= PracticeNavMeshHeightTolerance;
                    if (!sameFloor)
                    {
                        Plugin.Log.LogInfo($"[Diag][NavMeshSample] rejected-height requested={FormatVector3(originalRequest)} hit={FormatVector3(hit.position)} platformTop={platformTopY:F2} enemyFloor={floorY:F2} hitMinusEnemyFloor={hit.position.y - floorY:F2} distance={hit.distance:F2} areaMask={hit.mask}");
                    }
                    else
                    {
                        // Only this common success line is rate-limited to one every 0.75 seconds;
                        // every rejection and the floor-projected success are logged on each call.
                        if (ShouldLogGlobalDiagnostic(ref nextNavMeshDiagnosticLogTime, 0.75f))
                        {
                            Plugin.Log.LogInfo($"[Diag][NavMeshSample] accepted requested={FormatVector3(originalRequest)} hit={FormatVector3(hit.position)} platformTop={platformTopY:F2} enemyFloor={floorY:F2} hitMinusEnemyFloor={hit.position.y - floorY:F2} distance={hit.distance:F2} areaMask={hit.mask}");
                        }
                        position = hit.position;
                        return true;
                    }
                }

                // Then sample only the enemy floor at the same X/Z.
                Vector3 floorRequest = new Vector3(position.x, floorY, position.z);
                if (NavMesh.SamplePosition(floorRequest, out hit, 1.25f, 1))
                {
                    bool sameFloor = Mathf.Abs(hit.position.y - floorY) <= PracticeNavMeshHeightTolerance;
                    if (!sameFloor)
                    {
                        Plugin.Log.LogInfo($"[Diag][NavMeshSample] rejected-floor-projected requested={FormatVector3(originalRequest)} floorRequest={FormatVector3(floorRequest)} hit={FormatVector3(hit.position)} platformTop={platformTopY:F2} enemyFloor={floorY:F2} hitMinusEnemyFloor={hit.position.y - floorY:F2} distance={hit.distance:F2} areaMask={hit.mask}");
                    }
                    else
                    {
                        Plugin.Log.LogInfo($"[Diag][NavMeshSample] accepted-floor-projected requested={FormatVector3(originalRequest)} floorRequest={FormatVector3(floorRequest)} hit={FormatVector3(hit.position)} platformTop={platformTopY:F2} enemyFloor={floorY:F2} hitMinusEnemyFloor={hit.position.y - floorY:F2} distance={hit.distance:F2} areaMask={hit.mask}");
                        position = hit.position;
                        return true;
                    }
                }

                Plugin.Log.LogInfo($"[Diag][NavMeshSample] no accepted practice-floor hit requested={FormatVector3(originalRequest)} platformTop={platformTopY:F2} fallbackY={floorY:F2}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Diag][NavMeshSample] exception requested={FormatVector3(originalRequest)} error={ex.Message}");
            }

            // Keep the request clamped to the enemy floor instead of returning to the raw platform height.
            position.y = floorY;
            return false;
        }

        /// <summary>
        /// Runs only once per value of roundManagerRefreshAttempted. The flag is set before the
        /// RoundManager null check, so a call made while no instance exists also uses up the
        /// attempt.
        /// </summary>
        private static void TryRefreshRoundManagerAINodes()
        {
            if (roundManagerRefreshAttempted)
            {
                return;
            }

            roundManagerRefreshAttempted = true;

            try
            {
                if (RoundManager.Instance == null)
                {
                    return;
                }

                string[] methodNames = { "RefreshEnemiesList", "RefreshEnemyVents" };
                foreach (string methodName in methodNames)
                {
                    MethodInfo method = AccessTools.Method(typeof(RoundManager), methodName);
                    // Only parameterless overloads are invoked, because Invoke is called with null
                    // arguments; a missing method is skipped without a log line.
                    if (method != null && method.GetParameters().Length == 0)
                    {
                        method.Invoke(RoundManager.Instance, null);
                        Plugin.Log.LogInfo($"Called RoundManager.{methodName} by reflection.");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("AI node refresh reflection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Definitions that already have an EnemyType are skipped, so this can be called before
        /// every report; unresolved ones are searched again on each call. Level spawn lists are
        /// tried before all loaded EnemyType assets.
        /// </summary>
        internal static void TryResolveEnemyTypes()
        {
            foreach (EnemyDefinition def in EnemyDefinitions)
            {
                if (def.EnemyType != null)
                {
                    continue;
                }

                EnemyType resolved = FindEnemyInSelectableLevels(def);
                if (resolved == null) resolved = FindEnemyInResources(def);

                // verboseSpecial gates the extra diagnostic text, and the [SpecialResolve] lines
                // are written only for the CircuitBees and GiantSapsucker spawn modes.
                bool verboseSpecial = def.PrimaryAlias == "dog" || def.PrimaryAlias == "old" || def.SpawnMode == PracticeSpawnMode.CircuitBees || def.SpawnMode == PracticeSpawnMode.GiantSapsucker;
                if (resolved != null)
                {
                    def.EnemyType = resolved;
                    Plugin.Log.LogInfo($"Resolved enemy: {def.DisplayName} -> {resolved.enemyName}");
                    if (verboseSpecial)
                    {
                        string prefabTypes = DescribePrefabComponentTypes(resolved);
                        string spawnConfig = $"definition={def.DisplayName} alias={def.PrimaryAlias} -> enemyName={resolved.enemyName} objectName={resolved.name} runtimePrefabTypes=[{prefabTypes}] requireNest={GetBoolFieldOrPropertyValue(resolved, "requireNestObjectsToSpawn")} nestPrefab={DescribeObject(GetFieldOrPropertyValue(resolved, "nestSpawnPrefab"))}";
                        if (def.SpawnMode == PracticeSpawnMode.CircuitBees || def.SpawnMode == PracticeSpawnMode.GiantSapsucker)
                        {
                            Plugin.Log.LogInfo($"[SpecialResolve] {spawnConfig}");
                        }
                    }
                }
                else if (verboseSpecial)
                {
                    string failure = "FAILED definition=" + def.DisplayName + " alias=" + def.PrimaryAlias + "; resources candidates=" + DescribeEnemyTypeCandidatesForDiagnostics(def);
                    if (def.SpawnMode == PracticeSpawnMode.CircuitBees || def.SpawnMode == PracticeSpawnMode.GiantSapsucker)
                    {
                        Plugin.Log.LogWarning($"[SpecialResolve] {failure}");
                    }
                }
            }
        }

        /// <summary>
        /// Lists loaded EnemyType assets whose identity contains one of the definition's search
        /// words, plus extra mode- and alias-specific keywords, so a failed resolve shows what was
        /// close. If nothing is relevant it lists up to 80 assets of any kind instead. The result
        /// is capped at 80 entries joined with " | ", and an exception comes back as an "error:"
        /// string.
        /// </summary>
        private static string DescribeEnemyTypeCandidatesForDiagnostics(EnemyDefinition definition)
        {
            try
            {
                List<string> found = new List<string>();
                foreach (EnemyType enemy in Resources.FindObjectsOfTypeAll<EnemyType>())
                {
                    if (enemy == null) continue;
                    string prefabTypes = DescribePrefabComponentTypes(enemy);
                    string identity = enemy.enemyName + "/" + enemy.name + "/prefabTypes=" + prefabTypes;
                    string normalized = Normalize(identity);
                    bool relevant = definition.SearchWords.Any(word => !string.IsNullOrWhiteSpace(word) && normalized.Contains(word));
                    if (definition.SpawnMode == PracticeSpawnMode.GiantSapsucker && normalized.Contains("kiwi")) relevant = true;
                    if (definition.SpawnMode == PracticeSpawnMode.CircuitBees && (normalized.Contains("locust") || normalized.Contains("bee"))) relevant = true;
                    if (definition.PrimaryAlias == "dog" && (normalized.Contains("dog") || normalized.Contains("mouth"))) relevant = true;
                    if (definition.PrimaryAlias == "old" && (normalized.Contains("rad") || normalized.Contains("mech") || normalized.Contains("oldbird"))) relevant = true;
                    if (!relevant) continue;
                    found.Add(identity);
                }
                if (found.Count == 0)
                {
                    found.AddRange(Resources.FindObjectsOfTypeAll<EnemyType>().Where(e => e != null).Take(80).Select(e => e.enemyName + "/" + e.name + "/prefabTypes=" + DescribePrefabComponentTypes(e)));
                }
                return string.Join(" | ", found.Take(80));
            }
            catch (Exception ex)
            {
                return "error:" + ex.Message;
            }
        }

        /// <summary>
        /// Reads enemyPrefab by field-or-property lookup and lists up to 80 distinct component type
        /// names, counting inactive children because of the true argument. It returns
        /// "&lt;null&gt;" when there is no prefab and an "error:" string on an exception.
        /// </summary>
        private static string DescribePrefabComponentTypes(EnemyType enemyType)
        {
            try
            {
                GameObject prefab = GetFieldOrPropertyValue(enemyType, "enemyPrefab") as GameObject;
                if (prefab == null) return "<null>";
                return string.Join(",", prefab.GetComponentsInChildren<Component>(true).Where(c => c != null).Select(c => c.GetType().Name).Distinct().Take(80));
            }
            catch (Exception ex)
            {
                return "error:" + ex.GetType().Name + ":" + ex.Message;
            }
        }

        /// <summary>
        /// The first level in StartOfRound's order that has a match wins. Within a level, Enemies
        /// are checked before OutsideEnemies, then DaytimeEnemies.
        /// </summary>
        private static EnemyType FindEnemyInSelectableLevels(EnemyDefinition definition)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.levels == null)
            {
                return null;
            }

            foreach (SelectableLevel level in StartOfRound.Instance.levels)
            {
                if (level == null)
                {
                    continue;
                }

                EnemyType match = FindEnemyInList(level.Enemies, definition);
                if (match == null) match = FindEnemyInList(level.OutsideEnemies, definition);
                if (match == null) match = FindEnemyInList(level.DaytimeEnemies, definition);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Null entries and entries without an enemy type are skipped; the first matching entry in
        /// list order is returned.
        /// </summary>
        private static EnemyType FindEnemyInList(List<SpawnableEnemyWithRarity> enemies, EnemyDefinition definition)
        {
            if (enemies == null)
            {
                return null;
            }

            foreach (SpawnableEnemyWithRarity entry in enemies)
            {
                if (entry == null || entry.enemyType == null)
                {
                    continue;
                }

                if (EnemyTypeMatchesDefinition(entry.enemyType, definition))
                {
                    return entry.enemyType;
                }
            }

            return null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns loaded assets that are not placed in a scene, so
        /// enemies absent from every level list can still be found. The first match in the returned
        /// order wins.
        /// </summary>
        private static EnemyType FindEnemyInResources(EnemyDefinition definition)
        {
            try
            {
                EnemyType[] all = Resources.FindObjectsOfTypeAll<EnemyType>();
                foreach (EnemyType enemyType in all)
                {
                    if (enemyType == null)
                    {
                        continue;
                    }

                    if (EnemyTypeMatchesDefinition(enemyType, definition))
                    {
                        return enemyType;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Resource enemy search failed for " + definition.DisplayName + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Matches by substring against one string made of the enemy name, the object name and the
        /// prefab's component type names, all normalized and joined with spaces. Exclude words are
        /// checked first, so an identity containing both an excluded and a wanted word is rejected.
        /// Blank words are ignored, and an empty search list never matches.
        /// </summary>
        private static bool EnemyTypeMatchesDefinition(EnemyType enemyType, EnemyDefinition definition)
        {
            string normalizedEnemyName = Normalize(enemyType.enemyName ?? "");
            string normalizedObjectName = Normalize(enemyType.name ?? "");
            string normalizedPrefabComponents = "";
            // If reading the prefab fails, the component part stays empty and matching uses the
            // two names alone.
            try
            {
                GameObject prefab = GetFieldOrPropertyValue(enemyType, "enemyPrefab") as GameObject;
                if (prefab != null)
                {
                    normalizedPrefabComponents = string.Join(" ", prefab
                        .GetComponentsInChildren<Component>(true)
                        .Where(c => c != null)
                        .Select(c => Normalize(c.GetType().Name))
                        .Distinct());
                }
            }
            catch
            {
            }
            string normalizedIdentity = normalizedEnemyName + " " + normalizedObjectName + " " + normalizedPrefabComponents;

            foreach (string excluded in definition.ExcludeWords)
            {
                if (!string.IsNullOrWhiteSpace(excluded) && normalizedIdentity.Contains(excluded))
                {
                    return false;
                }
            }

            foreach (string wanted in definition.SearchWords)
            {
                if (!string.IsNullOrWhiteSpace(wanted) && normalizedIdentity.Contains(wanted))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the whole dump, sorted by enemyName, and writes it as a single log entry; the
        /// returned sentence is a status message for the caller, not the dump itself.
        /// </summary>
        private static string DumpEnemyTypesToLog()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("===== PracticeSandbox EnemyType dump =====");

                EnemyType[] all = Resources.FindObjectsOfTypeAll<EnemyType>();
                foreach (EnemyType enemyType in all.OrderBy(enemy => enemy.enemyName))
                {
                    if (enemyType == null)
                    {
                        continue;
                    }

                    sb.AppendLine($"EnemyType enemyName='{enemyType.enemyName}' objectName='{enemyType.name}'");
                }

                Plugin.Log.LogInfo(sb.ToString());
                return "EnemyType dump written to BepInEx log.";
            }
            catch (Exception ex)
            {
                return "EnemyType dump failed: " + ex.Message;
            }
        }

        internal static string GetPracticeDataIndexText()
        {
            return "PRACTICE DATA\n\n" +
                "datae = entity aliases (indoor / outdoor / special)\n" +
                "datai = store / purchasable item aliases\n" +
                "datas = scrap + special / system item aliases\n";
        }

        /// <summary>
        /// Classifies a definition by its normalized display name rather than by spawn mode, so
        /// maskhornets and cadaverbloom count as special too.
        /// </summary>
        private static bool IsSpecialEntityDefinition(EnemyDefinition definition)
        {
            string normalized = Normalize(definition.DisplayName);
            return normalized == "circuitbees"
                || normalized == "giantsapsucker"
                || normalized == "maskhornets"
                || normalized == "cadaverbloom";
        }

        private static bool IsInternalEntityDefinition(EnemyDefinition definition)
        {
            string normalized = Normalize(definition.DisplayName);
            return normalized == "lassoman"
                || normalized == "redpill";
        }

        /// <summary>
        /// Writes one line per definition in the form aliases = name, optional note, [OK] or [NOT
        /// FOUND]. The status shows EnemyType as it is now, so callers need TryResolveEnemyTypes
        /// first. Only the first matching note applies, and an empty sequence prints "(none)".
        /// </summary>
        private static void AppendEntityDataSection(StringBuilder builder, string title, IEnumerable<EnemyDefinition> definitions)
        {
            builder.AppendLine(title);
            int count = 0;
            foreach (EnemyDefinition definition in definitions)
            {
                string status = definition.EnemyType != null ? "OK" : "NOT FOUND";
                string aliases = string.Join("/", definition.Aliases);
                string extra = "";
                if (definition.SpawnMode == PracticeSpawnMode.CircuitBees) extra = " + linked hive";
                else if (definition.SpawnMode == PracticeSpawnMode.GiantSapsucker) extra = " + linked nest/eggs";
                else if (Normalize(definition.DisplayName) == "maskhornets") extra = " (normally Butler-spawned)";
                else if (Normalize(definition.DisplayName) == "cadaverbloom") extra = " (special lifecycle entity)";
                else if (IsInternalEntityDefinition(definition)) extra = " [EXPERIMENTAL / INTERNAL]";
                builder.AppendLine(aliases + " = " + definition.DisplayName + extra + " [" + status + "]");
                count++;
            }
            if (count == 0) builder.AppendLine("(none)");
        }

        /// <summary>
        /// Runs the resolver first so the two internal status lines are current; all other lines
        /// are fixed text. FirstOrDefault means a definition missing from EnemyDefinitions is
        /// reported as NOT FOUND, the same as an unresolved one.
        /// </summary>
        internal static string GetEntityDataText()
        {
            TryResolveEnemyTypes();
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("ENTITY ALIASES");
            builder.AppendLine();
            builder.AppendLine("INDOOR ENTITIES");
            builder.AppendLine();
            builder.AppendLine("mas = masked");
            builder.AppendLine("nut = nutcracker");
            builder.AppendLine("bra = bracken");
            builder.AppendLine("coi = coilhead");
            builder.AppendLine("thu = thumper");
            builder.AppendLine("spi = spider");
            builder.AppendLine("hoa = hoarder");
            builder.AppendLine("hyg = hygrodere");
            builder.AppendLine("jes = jester");
            builder.AppendLine("but = butler");
            builder.AppendLine("man = maneater");
            builder.AppendLine("bar = barber");
            builder.AppendLine("gho/gir = ghostgirl");
            builder.AppendLine("  When spawning Ghost Girl, HB display is recommended. Without it, her exact behavior can be difficult to observe accurately.");
            builder.AppendLine();
            builder.AppendLine("OUTDOOR ENTITIES");
            builder.AppendLine();
            builder.AppendLine("bab = baboonhawk");
            builder.AppendLine("for = forestgiant");
            builder.AppendLine("tul = tulipsnake");
            builder.AppendLine("kid/fox = kidnapperfox");
            builder.AppendLine("roa/loc = roaminglocust");
            builder.AppendLine("old/bird = oldbird");
            builder.AppendLine("dog/eye = eyeless dog");
            builder.AppendLine();
            builder.AppendLine("SPECIAL ENTITIES");
            builder.AppendLine();
            builder.AppendLine("cir/bee = circuitbees + linked hive");
            builder.AppendLine("gia/sap = giantsapsucker + linked nest/eggs");
            builder.AppendLine("hor = maskhornets (normally Butler-spawned)");
            builder.AppendLine("cad/blo = cadaverbloom (special lifecycle entity)");
            builder.AppendLine();
            builder.AppendLine("NOTES");
            builder.AppendLine();
            EnemyDefinition las = EnemyDefinitions.FirstOrDefault(d => Normalize(d.DisplayName) == "lassoman");
            EnemyDefinition red = EnemyDefinitions.FirstOrDefault(d => Normalize(d.DisplayName) == "redpill");
            builder.AppendLine("Internal: las = lassoman [" + ((las != null && las.EnemyType != null) ? "OK" : "NOT FOUND") + "]");
            builder.AppendLine("Internal: red = redpill [" + ((red != null && red.EnemyType != null) ? "OK" : "NOT FOUND") + "]");
            builder.AppendLine();
            builder.AppendLine("NOT AVAILABLE IN THIS MOD");
            builder.AppendLine();
            builder.AppendLine("snareflea");
            builder.AppendLine("  Its ceiling-based behavior and outside-death mechanics are particularly troublesome to reproduce reliably in this arena.");
            builder.AppendLine("earth leviathan");
            builder.AppendLine("  Its behavior is highly specialized, and frankly, it is far too large for this arena. Debugging it would be a headache.");
            builder.AppendLine("manticoil");
            builder.AppendLine("  I didn't implement it. I figured nobody would miss it...");
            return builder.ToString();
        }
    }
}
