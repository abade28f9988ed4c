// Stand-in for the engine's navigation: baked data covers the top faces of its box sources;
// SamplePosition, isOnNavMesh and Warp answer from them; an enabled agent steps each frame in a
// straight line toward its destination at its speed (no path finding).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    /// <summary>
    /// Baked data lives in the shared static Added list once AddNavMeshData registers it. Every
    /// query here, including an agent's on-mesh test, its Warp and each Step, searches all
    /// registered surfaces in that list rather than one agent type's mesh.
    /// </summary>
    public enum NavMeshBuildSourceShape { Box = 2 }
    public enum NavMeshObstacleShape { Box = 1 }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshData : Object
    {
        internal readonly List<NavMeshBuildSource> Surfaces = new List<NavMeshBuildSource>();
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public bool valid => data != null && NavMesh.Added.Contains(data);
        public void Remove() => NavMesh.Added.Remove(data);
    }

    public static class NavMeshBuilder
    {
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            NavMeshData data = new NavMeshData();
            // Unity bakes meshes and terrain within the given bounds using the agent settings.
            // This build keeps only box sources and ignores settings, bounds, position and
            // rotation.
            data.Surfaces.AddRange(sources.Where(s => s.shape == NavMeshBuildSourceShape.Box));
            return data;
        }
    }

    public static class NavMesh
    {
        internal static readonly List<NavMeshData> Added = new List<NavMeshData>();

        public static int GetSettingsCount() => 1;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => GetSettingsByID(0);
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            if (data != null && !Added.Contains(data)) Added.Add(data);
            return new NavMeshDataInstance { data = data };
        }

        /// <summary>The nearest point of a baked top face within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { distance = float.PositiveInfinity };
            foreach (NavMeshBuildSource s in Added.Where(d => d).SelectMany(d => d.Surfaces))
            {
                if ((areaMask & (1 << s.area)) == 0) continue;
                Vector3 h = s.size * 0.5f;
                Vector3 local = s.transform.InverseMultiplyPoint(sourcePosition);
                Vector3 onTop = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), h.y, Mathf.Clamp(local.z, -h.z, h.z));
                Vector3 world = s.transform.MultiplyPoint3x4(onTop);
                float distance = Vector3.Distance(world, sourcePosition);
                if (distance <= maxDistance && distance < hit.distance)
                    hit = new NavMeshHit { position = world, distance = distance, mask = 1 << s.area, hit = true };
            }
            return hit.hit;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; }
    }

    public class NavMeshAgent : Behaviour
    {
        const float OnMeshTolerance = 0.3f;
        Vector3 target;
        bool placed;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public Vector3 velocity { get; set; }
        public bool hasPath { get; private set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        public Vector3 destination => hasPath ? target : transform.position;
        public bool isOnNavMesh => enabled && owner.activeInHierarchy && NavMesh.SamplePosition(transform.position, out _, OnMeshTolerance, ~0);

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, OnMeshTolerance * 4f, ~0)) return false;
            transform.position = hit.position;
            hasPath = false;
            velocity = Vector3.zero;
            return true;
        }
        public bool SetDestination(Vector3 position)
        {
            if (!isOnNavMesh) return false;
            target = position;
            hasPath = true;
            return true;
        }
        public void ResetPath() => hasPath = false;

        /// <summary>
        /// One frame's straight-line step toward the destination, kept on the mesh. In its first
        /// frame a new agent is placed on the mesh below it, as the engine places a new agent.
        /// </summary>
        internal void Step()
        {
            if (!placed && isActiveAndEnabled)
            {
                placed = true;
                if (!isOnNavMesh && NavMesh.SamplePosition(transform.position, out NavMeshHit below, 5f, ~0)) transform.position = below.position;
            }
            if (!isActiveAndEnabled || !hasPath || !updatePosition || !NavMesh.SamplePosition(target, out NavMeshHit goal, 100f, ~0)) { velocity = Vector3.zero; return; }
            Vector3 from = transform.position;
            Vector3 flat = new Vector3(goal.position.x - from.x, 0f, goal.position.z - from.z);
            if (flat.magnitude <= Mathf.Max(stoppingDistance, 0.05f)) { velocity = Vector3.zero; return; }
            // The agent moves at full speed from its first frame and turns at once, ignoring
            // acceleration and angularSpeed, which Unity's agent uses to ramp up speed and
            // turning.
            Vector3 next = Vector3.MoveTowards(from, new Vector3(goal.position.x, from.y, goal.position.z), speed * Time.deltaTime);
            if (!NavMesh.SamplePosition(next, out NavMeshHit onMesh, OnMeshTolerance * 4f, ~0)) { velocity = Vector3.zero; return; }
            transform.position = onMesh.position;
            transform.rotation = Quaternion.LookRotation(flat);
            velocity = (onMesh.position - from) / Time.deltaTime;
        }
    }
}
