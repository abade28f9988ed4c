/*
 * Draws wireframe boxes around the colliders of spawned enemies and of other live,
 * player-controlled characters, and spawns practice props and items. RefreshHitboxVisuals rebuilds
 * the shared PracticeHitboxVisuals list against the current colliders, while UpdateHitboxVisuals
 * only refits the boxes already in that list, so new colliders appear only after a refresh or an
 * AddHitboxVisualsForEnemy call. Each box is one dynamic mesh of twelve thin cuboids, one per edge
 * of the collider's world bounds. CreateVisibleBoundsBox records failures in
 * hitboxCreateFailureCount and hitboxLastCreateError, which a refresh resets first and reports at
 * its end. The spawn helpers look prefabs up by name keywords, use primitive markers when none is
 * found, and resolve typed item names through aliases, then name prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PracticeSandbox
{
    internal static partial class PracticeController
    {
        /// <summary>
        /// Reads the local player's sprintMeterUI by reflection and returns that component's color
        /// member; returns the fixed fallback color when the player, the UI or a Color value is
        /// missing, or when any lookup throws.
        /// </summary>
        private static Color GetSprintHudColorOrFallback()
        {
            try
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                object uiObj = GetFieldOrPropertyValue(player, "sprintMeterUI");
                // The second null test uses Unity's overloaded equality, so a destroyed component
                // that still exists as a C# object also falls through to the fallback.
                if (uiObj is Component ui && ui != null)
                {
                    object colorObj = GetFieldOrPropertyValue(ui, "color");
                    if (colorObj is Color c) return c;
                }
            }
            catch (Exception) { }

            return new Color(1f, 0.55f, 0.08f, 1f);
        }

        /// <summary>
        /// Adds boxes for one enemy without touching other entries, so, unlike a refresh, it never
        /// removes stale boxes and never looks at players.
        /// </summary>
        private static void AddHitboxVisualsForEnemy(EnemyAI enemy)
        {
            if (!PracticeActive || !PracticeHitboxOverlayEnabled || enemy == null || enemy.gameObject == null || !enemy.gameObject.activeInHierarchy) return;

            // Instance IDs already in the list, so a collider that has a box gets no second one;
            // the set grows as boxes are added below.
            HashSet<int> tracked = new HashSet<int>(
                PracticeHitboxVisuals
                    .Where(v => v != null && v.Collider != null)
                    .Select(v => v.Collider.GetInstanceID()));

            foreach (Collider collider in enemy.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || tracked.Contains(collider.GetInstanceID())) continue;

                bool attack = IsColliderBasedAttackCandidate(collider);
                // Attack colliders get thicker edges and more padding, using the same numbers as
                // RefreshHitboxVisuals and UpdateHitboxVisuals, so a box keeps its look when it is
                // refit.
                float thickness = attack ? 0.05f : 0.03f;
                PracticeBoundsBoxVisual visual = CreateVisibleBoundsBox(
                    "PracticeHitbox_" + collider.GetInstanceID(),
                    attack ? new Color(1f, 0.1f, 0.08f, 1f) : Color.white,
                    thickness);
                // A failed creation has already been counted and logged by CreateVisibleBoundsBox;
                // the collider stays untracked and is retried on the next refresh.
                if (visual == null) continue;
                UpdateVisibleBoundsBox(visual, collider.bounds, attack ? 0.025f : 0.012f, thickness);
                SetVisibleBoundsBoxActive(visual, collider.enabled && collider.gameObject.activeInHierarchy);
                PracticeHitboxVisuals.Add(new PracticeHitboxVisual
                {
                    Collider = collider,
                    Box = visual,
                    Attack = attack
                });
                tracked.Add(collider.GetInstanceID());
            }
        }

        /// <summary>
        /// Brings PracticeHitboxVisuals into line with the colliders that exist now: it gathers
        /// them, drops boxes whose collider is gone, recreates boxes whose attack classification
        /// changed, and creates boxes for colliders not yet tracked.
        /// </summary>
        private static void RefreshHitboxVisuals(bool forceLog, string reason = "direct")
        {
            // The failure counters are reset first, so the warning at the end, and the
            // three-warning limit in CreateVisibleBoundsBox, count only this pass.
            hitboxCreateFailureCount = 0;
            hitboxLastCreateError = "";
        // With the overlay off, every box is destroyed instead of hidden.
        if (!PracticeActive || !PracticeHitboxOverlayEnabled)
            {
                ClearHitboxVisuals();
                return;
            }

            List<Collider> activeColliders = new List<Collider>();

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            // SpawnedEnemies is copied, so it can change during the loop without breaking the
            // enumeration; destroyed or inactive enemies add no colliders.
            foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
            {
                if (enemy == null || enemy.gameObject == null || !enemy.gameObject.activeInHierarchy) continue;
                activeColliders.AddRange(enemy.GetComponentsInChildren<Collider>(true));
            }

            PlayerControllerB[] allPlayerScripts = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (allPlayerScripts != null)
            {
                foreach (PlayerControllerB player in allPlayerScripts)
                {
                    // Skips the local player, dead players and inactive player objects, so only
                    // other characters that are alive and controlled get boxes.
                    if (player == null || player == localPlayer || player.gameObject == null || !player.gameObject.activeInHierarchy || player.isPlayerDead) continue;
                    if (!GetBoolFieldOrPropertyValue(player, "isPlayerControlled")) continue;

                    activeColliders.AddRange(player.GetComponentsInChildren<Collider>(true));
                }
            }

            // Distinct removes a collider reached twice, and only colliders in this set keep their
            // boxes in the pruning pass below.
            List<Collider> activeCollidersList = activeColliders.Where(c => c != null).Distinct().ToList();
            HashSet<int> active = new HashSet<int>(activeCollidersList.Select(c => c.GetInstanceID()));

            // Iterates over a copy because entries are removed from the list inside the loop.
            foreach (PracticeHitboxVisual visual in PracticeHitboxVisuals.ToArray())
            {
                if (visual == null || visual.Collider == null || visual.Box == null || visual.Box.Root == null || !active.Contains(visual.Collider.GetInstanceID()))
                {
                    if (visual?.Box != null) DestroyVisibleBoundsBox(visual.Box);
                    PracticeHitboxVisuals.Remove(visual);
                }
            }

            // GroupBy followed by First keeps one entry per instance ID, so a duplicate in the
            // list cannot make ToDictionary throw on a repeated key.
            Dictionary<int, PracticeHitboxVisual> tracked = PracticeHitboxVisuals
                .Where(v => v != null && v.Collider != null)
                .GroupBy(v => v.Collider.GetInstanceID())
                .ToDictionary(g => g.Key, g => g.First());

            foreach (Collider collider in activeCollidersList)
            {
                bool attack = IsColliderBasedAttackCandidate(collider);

                // A tracked collider whose classification is unchanged is skipped; if it changed,
                // for example from normal to attack, the old box is destroyed and a new one in the
                // other color and thickness is built below.
                if (tracked.TryGetValue(collider.GetInstanceID(), out PracticeHitboxVisual existing) && existing != null)
                {
                    if (existing.Attack != attack)
                    {
                        if (existing.Box != null) DestroyVisibleBoundsBox(existing.Box);
                        PracticeHitboxVisuals.Remove(existing);
                        tracked.Remove(collider.GetInstanceID());
                    }
                    else { continue; }
                }

                float thickness = attack ? 0.05f : 0.03f;
                PracticeBoundsBoxVisual boundsBox = CreateVisibleBoundsBox(
                    "PracticeHitbox_" + collider.GetInstanceID(),
                    attack ? new Color(1f, 0.1f, 0.08f, 1f) : Color.white,
                    thickness);

                if (boundsBox == null) continue;
                UpdateVisibleBoundsBox(boundsBox, collider.bounds, attack ? 0.025f : 0.012f, thickness);
                SetVisibleBoundsBoxActive(boundsBox, collider.enabled && collider.gameObject.activeInHierarchy);
                PracticeHitboxVisual visual = new PracticeHitboxVisual
                {
                    Collider = collider,
                    Box = boundsBox,
                    Attack = attack
                };
                PracticeHitboxVisuals.Add(visual);
                tracked[collider.GetInstanceID()] = visual;
            }

            // One warning per refresh, showing the total failures and the last message.
            if (hitboxCreateFailureCount > 0)
            {
                Plugin.Log.LogWarning($"[Hitbox] refresh failures={hitboxCreateFailureCount} lastError='{hitboxLastCreateError}'");
            }
        }

        /// <summary>
        /// Only flags that a refresh is wanted; nothing is rebuilt here. A blank reason leaves the
        /// earlier reason in place, and nothing is flagged while the overlay is off.
        /// </summary>
        private static void MarkHitboxVisualsDirty(string reason)
        {
            if (!PracticeHitboxOverlayEnabled) return;
            hitboxRefreshDirty = true;
            if (!string.IsNullOrWhiteSpace(reason)) hitboxDirtyReason = reason;
        }

        /// <summary>
        /// Counts other players with the same filter RefreshHitboxVisuals uses for player boxes;
        /// any exception gives 0.
        /// </summary>
        private static int CountRemoteControlledPlayers()
        {
            try
            {
                PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                PlayerControllerB[] all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
                if (all == null) return 0;
                int count = 0;
                foreach (PlayerControllerB player in all)
                {
                    if (player == null || player == localPlayer || player.isPlayerDead || player.gameObject == null || !player.gameObject.activeInHierarchy) continue;
                    if (!GetBoolFieldOrPropertyValue(player, "isPlayerControlled")) continue;
                    count++;
                }
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Classifies a collider as an attack collider. The exclusion words are checked first, so a
        /// path holding both "sight" and "attack" is not an attack; then the inclusion words, then
        /// the two reflection checks against the owning EnemyAI.
        /// </summary>
        private static bool IsColliderBasedAttackCandidate(Collider collider)
        {
            if (collider == null) return false;

            // The whole hierarchy path is normalized and tested against the lowercase keywords
            // below, so a keyword on any ancestor counts, not only on the collider's own object.
            string path = Normalize(GetHierarchyPath(collider.gameObject));

            if (path.Contains("scannode") || path.Contains("lineofsight") || path.Contains("audio") || path.Contains("vision") || path.Contains("sight") || collider.gameObject.layer == 22)
                return false;

            if (path.Contains("attack") ||
                path.Contains("damage") ||
                path.Contains("kill") ||
                path.Contains("bite") ||
                path.Contains("mouth") ||
                path.Contains("hitbox") ||
                path.Contains("weapon") ||
                path.Contains("death") ||
                path.Contains("maul"))
                return true;

            EnemyAI owner = collider.GetComponentInParent<EnemyAI>();
            // Colliders with no EnemyAI above them, such as those on players, can be attacks only
            // through the name keywords.
            if (owner == null) return false;

            try
            {
                // The type is looked up by name at runtime; when it resolves to null this check is
                // skipped.
                Type collisionDetectType = AccessTools.TypeByName("EnemyAICollisionDetect");

                if (collisionDetectType != null)
                {
                    // The attack collider may be owned by the same EnemyAICollisionDetect object,
                    // or its immediate child, while EnemyAI is a parent component.
                    if (collider.gameObject.GetComponent(collisionDetectType) != null)
                        return true;

                    Transform parent = collider.transform.parent;
                    if (parent != null &&
                        parent.gameObject.GetComponent(collisionDetectType) != null &&
                        parent.GetComponentInParent<EnemyAI>() == owner)
                        return true;
                }
            }
            catch { }

            try
            {
                // AccessTools.Method finds the method in the type or its bases; a DeclaringType
                // other than EnemyAI means the enemy's class overrides OnCollideWithPlayer, and
                // then any trigger collider under that enemy counts as an attack.
                MethodInfo collisionMethod = AccessTools.Method(owner.GetType(), "OnCollideWithPlayer");

                if (collisionMethod != null &&
                    collisionMethod.DeclaringType != typeof(EnemyAI) &&
                    collider.isTrigger)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Builds triangle indices for twelve cuboids, each with 8 vertices and 36 indices (6 faces
        /// of 2 triangles), giving 432 indices over 96 vertices. Every cube index is shifted by 8
        /// per box, so index 2 of box 3 becomes 26.
        /// </summary>
        private static int[] BuildBoundsBoxTriangleTemplate()
        {
            int[] cubeTriangles = new int[]
            {
                0, 2, 1, 0, 3, 2,
                4, 5, 6, 4, 6, 7,
                0, 1, 5, 0, 5, 4,
                3, 7, 6, 3, 6, 2,
                0, 4, 7, 0, 7, 3,
                1, 2, 6, 1, 6, 5
            };

            int[] triangles = new int[12 * cubeTriangles.Length];
            for (int boxIndex = 0; boxIndex < 12; boxIndex++)
            {
                int vertexOffset = boxIndex * 8;
                int triangleOffset = boxIndex * cubeTriangles.Length;
                for (int i = 0; i < cubeTriangles.Length; i++)
                    triangles[triangleOffset + i] = vertexOffset + cubeTriangles[i];
            }

            return triangles;
        }

        /// <summary>
        /// Writes the 8 corners of one axis-aligned cuboid into slots boxIndex*8 through
        /// boxIndex*8+7. Corners 0 to 3 lie on the -z face and 4 to 7 on the +z face, in the order
        /// the triangle template expects.
        /// </summary>
        private static void WriteBoundsCuboidVertices(Vector3[] vertices, int boxIndex, Vector3 center, Vector3 size)
        {
            int offset = boxIndex * 8;
            Vector3 half = size * 0.5f;

            vertices[offset + 0] = center + new Vector3(-half.x, -half.y, -half.z);
            vertices[offset + 1] = center + new Vector3( half.x, -half.y, -half.z);
            vertices[offset + 2] = center + new Vector3( half.x,  half.y, -half.z);
            vertices[offset + 3] = center + new Vector3(-half.x,  half.y, -half.z);
            vertices[offset + 4] = center + new Vector3(-half.x, -half.y,  half.z);
            vertices[offset + 5] = center + new Vector3( half.x, -half.y,  half.z);
            vertices[offset + 6] = center + new Vector3( half.x,  half.y,  half.z);
            vertices[offset + 7] = center + new Vector3(-half.x,  half.y,  half.z);
        }

        /// <summary>
        /// Creates a GameObject holding a dynamic mesh with 96 zero vertices and the shared
        /// triangle template; nothing is visible until UpdateVisibleBoundsBox writes real
        /// positions.
        /// </summary>
        private static PracticeBoundsBoxVisual CreateVisibleBoundsBox(string name, Color color, float thickness)
        {
            GameObject go = null;
            try
            {
                go = new GameObject(name);
                MeshFilter meshFilter = go.AddComponent<MeshFilter>();
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();

                Mesh mesh = new Mesh();
                mesh.name = name + " Mesh";
                // MarkDynamic because the vertices are rewritten every time the box is refit.
                mesh.MarkDynamic();
                mesh.vertices = new Vector3[12 * 8];
                // The triangles are set after the vertex array, since every index must fall below
                // the vertex count already set (96 here).
                mesh.triangles = BoundsBoxTriangleTemplate;
                meshFilter.sharedMesh = mesh;

                Material material = CreateVisibleMaterial(name + " Material", color, true);
                renderer.sharedMaterial = material;
                // Shadows, probes and motion vectors are turned off so the edges render only as
                // flat overlay geometry.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

                return new PracticeBoundsBoxVisual
                {
                    Root = go,
                    Mesh = mesh,
                    Renderer = renderer,
                    Material = material,
                    Thickness = Mathf.Max(0.005f, thickness),
                    RenderMethod = "CombinedMeshEdges/CreateVisibleMaterial"
                };
            }
            catch (Exception ex)
            {
                // Returns null on any exception; the partly built GameObject is destroyed, and
                // only the first three failures since the last reset are logged.
                hitboxCreateFailureCount++;
                hitboxLastCreateError = ex.GetType().Name + ":" + ex.Message;
                if (go != null)
                {
                    try { UnityEngine.Object.Destroy(go); } catch { }
                }
                if (hitboxCreateFailureCount <= 3)
                    Plugin.Log.LogWarning("[Hitbox] visual creation failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Refits the twelve edge cuboids to the padded bounds. It returns without change unless
        /// Vertices holds exactly 96 entries. Example: bounds from (0,0,0) to (1,2,1) with padding
        /// 0.025 and thickness 0.05 give size (1.05,2.05,1.05) and center (0.5,1,0.5), so box 0
        /// sits at (0.5,-0.025,-0.025) with size (1.05,0.05,0.05).
        /// </summary>
        private static void UpdateVisibleBoundsBox(PracticeBoundsBoxVisual visual, Bounds bounds, float padding, float thickness)
        {
            if (visual == null || visual.Root == null || visual.Mesh == null || visual.Vertices == null || visual.Vertices.Length != 96) return;

            Vector3 min = bounds.min - Vector3.one * padding;
            Vector3 max = bounds.max + Vector3.one * padding;
            Vector3 size = max - min;
            Vector3 center = (min + max) * 0.5f;
            // Each length is clamped to at least the edge thickness, so a flat collider still
            // yields visible cuboids: a size.x of 0.024 (zero width plus 2×0.012 padding) with
            // thickness 0.03 becomes sx 0.03.
            float edge = Mathf.Max(0.005f, thickness);
            float sx = Mathf.Max(edge, size.x);
            float sy = Mathf.Max(edge, size.y);
            float sz = Mathf.Max(edge, size.z);
            visual.Thickness = edge;

            // X edges
            WriteBoundsCuboidVertices(visual.Vertices, 0, new Vector3(center.x, min.y, min.z), new Vector3(sx, edge, edge));
            WriteBoundsCuboidVertices(visual.Vertices, 1, new Vector3(center.x, min.y, max.z), new Vector3(sx, edge, edge));
            WriteBoundsCuboidVertices(visual.Vertices, 2, new Vector3(center.x, max.y, min.z), new Vector3(sx, edge, edge));
            WriteBoundsCuboidVertices(visual.Vertices, 3, new Vector3(center.x, max.y, max.z), new Vector3(sx, edge, edge));

            // Vertical Y edges
            WriteBoundsCuboidVertices(visual.Vertices, 4, new Vector3(min.x, center.y, min.z), new Vector3(edge, sy, edge));
            WriteBoundsCuboidVertices(visual.Vertices, 5, new Vector3(min.x, center.y, max.z), new Vector3(edge, sy, edge));
            WriteBoundsCuboidVertices(visual.Vertices, 6, new Vector3(max.x, center.y, min.z), new Vector3(edge, sy, edge));
            WriteBoundsCuboidVertices(visual.Vertices, 7, new Vector3(max.x, center.y, max.z), new Vector3(edge, sy, edge));

            // Z edges
            WriteBoundsCuboidVertices(visual.Vertices, 8, new Vector3(min.x, min.y, center.z), new Vector3(edge, edge, sz));
            WriteBoundsCuboidVertices(visual.Vertices, 9, new Vector3(min.x, max.y, center.z), new Vector3(edge, edge, sz));
            WriteBoundsCuboidVertices(visual.Vertices, 10, new Vector3(max.x, min.y, center.z), new Vector3(edge, edge, sz));
            WriteBoundsCuboidVertices(visual.Vertices, 11, new Vector3(max.x, max.y, center.z), new Vector3(edge, edge, sz));

            // The array is assigned again because writing to Vertices does not change the mesh;
            // RecalculateBounds keeps culling in line with the moved edges.
            visual.Mesh.vertices = visual.Vertices;
            visual.Mesh.RecalculateBounds();
        }

        /// <summary>
        /// SetActive is called only when the state differs, which avoids repeated activation calls
        /// on every update.
        /// </summary>
        private static void SetVisibleBoundsBoxActive(PracticeBoundsBoxVisual visual, bool active)
        {
            if (visual?.Root != null && visual.Root.activeSelf != active)
                visual.Root.SetActive(active);
        }

        /// <summary>
        /// The mesh and material were created in code, so destroying the GameObject does not free
        /// them; each is destroyed on its own.
        /// </summary>
        private static void DestroyVisibleBoundsBox(PracticeBoundsBoxVisual visual)
        {
            if (visual == null) return;
            if (visual.Root != null) UnityEngine.Object.Destroy(visual.Root);
            if (visual.Mesh != null) UnityEngine.Object.Destroy(visual.Mesh);
            if (visual.Material != null) UnityEngine.Object.Destroy(visual.Material);
        }

        /// <summary>
        /// Refits each tracked box to its collider's current bounds and shows it only while the
        /// collider is enabled and its object is active. Entries with a missing collider or box are
        /// destroyed and removed.
        /// </summary>
        private static void UpdateHitboxVisuals()
        {
            foreach (PracticeHitboxVisual visual in PracticeHitboxVisuals.ToArray())
            {
                if (visual == null || visual.Collider == null || visual.Box == null || visual.Box.Root == null)
                {
                    if (visual?.Box != null) DestroyVisibleBoundsBox(visual.Box);
                    PracticeHitboxVisuals.Remove(visual);
                    continue;
                }

                float thickness = visual.Attack ? 0.05f : 0.03f;
                UpdateVisibleBoundsBox(visual.Box, visual.Collider.bounds, visual.Attack ? 0.025f : 0.012f, thickness);
                SetVisibleBoundsBoxActive(visual.Box, visual.Collider.enabled && visual.Collider.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// Each destroy is wrapped in try/catch so one failure cannot stop the others, and the list
        /// is cleared either way.
        /// </summary>
        private static void ClearHitboxVisuals()
        {
            foreach (PracticeHitboxVisual visual in PracticeHitboxVisuals.ToArray())
            {
                if (visual?.Box != null)
                {
                    try { DestroyVisibleBoundsBox(visual.Box); }
                    catch { }
                }
            }

            PracticeHitboxVisuals.Clear();
        }

        /// <summary>
        /// Places a hive prefab, when one is found, 0.3 units above the floor center of the enemy
        /// area; otherwise a yellow cylinder marker. Both are passed to RegisterUtilityObject.
        /// </summary>
        private static void CreateBeeHiveAtEnemyCenter()
        {
            Vector3 pos = GetEnemyAreaCenterOnFloor() + Vector3.up * 0.3f;

            GameObject hive =
                FindPrefabByKeywords("hive", "beehive", "redlocusthive", "red locust hive");

            GameObject spawnedHive;

            if (hive != null)
            {
                spawnedHive = UnityEngine.Object.Instantiate(
                    hive,
                    pos,
                    Quaternion.identity);

                // The network spawn is attempted before renaming; a failure there is swallowed,
                // and the object then exists only locally.
                TrySpawnNetworkObject(spawnedHive);
                spawnedHive.name = "Practice Bee Hive";
            }
            else
            {
                spawnedHive = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                spawnedHive.name = "Practice Bee Hive Marker";

                spawnedHive.transform.position = pos;
                spawnedHive.transform.localScale =
                    new Vector3(1.6f, 0.8f, 1.6f);

                ApplyMaterial(
                    spawnedHive,
                    CreateVisibleMaterial(
                        "PracticeBeeHiveYellow",
                        new Color(1f, 0.75f, 0.05f, 1f),
                        true));
            }

            RegisterUtilityObject(spawnedHive);

            Plugin.Log.LogInfo(
                "Practice bee hive object created near enemy area center.");
        }

        /// <summary>
        /// Places three eggs around the enemy area center. With i-1 as the sideways factor, eggs 0
        /// and 2 sit 1.25 units left and right, and egg 1 sits at the center 1 unit forward, all
        /// 0.25 units up.
        /// </summary>
        private static void CreateSapsuckerEggsAtEnemyCenter()
        {
            Vector3 center = GetEnemyAreaCenterOnFloor();

            for (int i = 0; i < 3; i++)
            {
                Vector3 offset =
                    EnemyAreaRight * ((i - 1) * 1.25f) +
                    EnemyAreaForward *
                        (i == 1 ? 1.0f : 0f);

                Vector3 pos =
                    center + offset + Vector3.up * 0.25f;

                // The prefab search runs again on each of the three passes; the bare "egg" keyword
                // matches any prefab whose normalized name holds "egg".
                GameObject egg =
                    FindPrefabByKeywords(
                        "sapsuckeregg",
                        "sapsucker egg",
                        "egg");

                GameObject spawnedEgg;

                if (egg != null)
                {
                    spawnedEgg = UnityEngine.Object.Instantiate(
                        egg,
                        pos,
                        Quaternion.identity);

                    TrySpawnNetworkObject(spawnedEgg);
                    spawnedEgg.name = "Practice Sapsucker Egg";
                }
                else
                {
                    spawnedEgg = GameObject.CreatePrimitive(
                        PrimitiveType.Sphere);

                    spawnedEgg.name =
                        "Practice Sapsucker Egg Marker";

                    spawnedEgg.transform.position = pos;
                    spawnedEgg.transform.localScale =
                        new Vector3(0.75f, 1f, 0.75f);

                    ApplyMaterial(
                        spawnedEgg,
                        CreateVisibleMaterial(
                            "PracticeSapsuckerEggWhite",
                            new Color(0.95f, 0.92f, 0.75f, 1f),
                            false));
                }

                RegisterUtilityObject(spawnedEgg);
            }

            Plugin.Log.LogInfo(
                "Practice sapsucker egg objects created near enemy area center.");
        }

        /// <summary>
        /// Returns the first asset whose normalized name contains any keyword. The outer loop runs
        /// over objects, so the order of FindObjectsOfTypeAll decides the winner rather than the
        /// order of the keywords; any exception returns null.
        /// </summary>
        private static GameObject FindPrefabByKeywords(params string[] keywords)
        {
            try
            {
                GameObject[] objs =
                    Resources.FindObjectsOfTypeAll<GameObject>();

                foreach (GameObject obj in objs)
                {
                    if (obj == null)
                    {
                        continue;
                    }

                    // An object whose scene is valid is a live scene instance; only objects with
                    // no valid scene, such as loaded prefab assets, are candidates.
                    if (obj.scene.IsValid())
                    {
                        continue;
                    }

                    string name = Normalize((obj.name ?? ""));

                    foreach (string keyword in keywords)
                    {
                        string k = Normalize(keyword);

                        // Blank keywords are skipped, since an empty string would be contained in
                        // every name.
                        if (!string.IsNullOrWhiteSpace(k) &&
                            name.Contains(k))
                        {
                            return obj;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Spawns the object's NetworkObject, if it has one that is not yet spawned, with
        /// destroyWithScene false; exceptions are swallowed.
        /// </summary>
        private static void TrySpawnNetworkObject(GameObject obj)
        {
            try
            {
                Unity.Netcode.NetworkObject networkObject =
                    obj.GetComponent<Unity.Netcode.NetworkObject>();

                if (networkObject != null &&
                    !networkObject.IsSpawned)
                {
                    networkObject.Spawn(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the parsed name, spawns the parsed count of that item, and returns a message
        /// for the user; with a count of zero or less nothing is spawned and the message reports 0.
        /// </summary>
        internal static string SpawnPracticeItemCommand(string input)
        {
            ParsedCommand parsed = ParseNameAndCount(input);

            if (string.IsNullOrWhiteSpace(parsed.Name))
            {
                return "Invalid item command. Example: sho2 or gbar";
            }

            string error;
            PracticeItemDefinition item = ResolvePracticeItem(parsed.Name, out error);

            if (item == null)
            {
                return error;
            }

            int count = 0;

            for (int i = 0; i < parsed.Count; i++)
            {
                // The loop index is passed to GetItemSpawnPositionAtPlayerFeet, which picks the
                // position of each copy.
                SpawnItem(item.Item, GetItemSpawnPositionAtPlayerFeet(i));
                count++;
            }

            string kind = item.IsBuyable ? "store item" : "scrap";
            return $"Spawned {count} {item.DisplayName} ({kind}) at your feet. Credits were not consumed.";
        }

        /// <summary>
        /// Resolves input in two stages: first an exact normalized alias, then a prefix of the
        /// normalized name. A single match wins, while several matches yield an ambiguity error
        /// listing "alias = name" lines.
        /// </summary>
        private static PracticeItemDefinition ResolvePracticeItem(string input, out string error)
        {
            error = "";
            // The cache is built on first use, so CachedPracticeItems is filled before either
            // query.
            BuildPracticeItemCacheIfNeeded();

            string normalized = Normalize(input);

            if (string.IsNullOrWhiteSpace(normalized))
            {
                error = "Unknown item: empty input";
                return null;
            }

            List<PracticeItemDefinition> aliasMatches = CachedPracticeItems
                .Where(item => item.Alias == normalized)
                .ToList();

            // An exact alias decides before any name prefix is tried, so a unique alias resolves
            // even when it is also the start of several item names.
            if (aliasMatches.Count == 1)
            {
                return aliasMatches[0];
            }

            if (aliasMatches.Count > 1)
            {
                error = "Ambiguous item alias: " + normalized + "\n" +
                        string.Join("\n", aliasMatches.Select(item => item.Alias + " = " + item.DisplayName));
                return null;
            }

            List<PracticeItemDefinition> nameStartMatches = CachedPracticeItems
                .Where(item => item.NormalizedName.StartsWith(normalized))
                .ToList();

            if (nameStartMatches.Count == 1)
            {
                return nameStartMatches[0];
            }

            if (nameStartMatches.Count > 1)
            {
                // The prefix list is cut to 12 entries, while the alias list above is shown in
                // full.
                error = "Ambiguous item name: " + normalized + "\n" +
                        string.Join("\n", nameStartMatches.Take(12).Select(item => item.Alias + " = " + item.DisplayName));
                return null;
            }

            // This message echoes the raw input, while the ambiguity messages show the normalized
            // form.
            error = "Unknown item: " + input + ". Use datai to see item/scrap aliases.";
            return null;
        }
    }
}
