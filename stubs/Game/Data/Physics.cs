// Stand-in for the engine's physics queries, answered from the game world: the ground is the plane
// y = 0 (solid below), and every non-air block at y >= 0 is a solid unit cube at its cell.
// Not the real engine; written from the mod's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Nothing to sync: the queries read the world's blocks directly.</summary>
        public static void SyncTransforms() { }

        // The solid cubes above ground: their min corners.
        private static List<Vector3i> Cubes()
        {
            List<Vector3i> cubes = new List<Vector3i>();
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null) return cubes;
            foreach (KeyValuePair<Vector3i, BlockValue> p in world.GetChangedBlocks())
                if (p.Key.y >= 0 && p.Value.type != 0) cubes.Add(p.Key);
            return cubes;
        }

        private static float Axis(Vector3 v, int a) { return a == 0 ? v.x : a == 1 ? v.y : v.z; }
        private static int Axis(Vector3i v, int a) { return a == 0 ? v.x : a == 1 ? v.y : v.z; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = new RaycastHit();
            float len = Mathf.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
            if (len <= 0f) return false;
            Vector3 d = new Vector3(direction.x / len, direction.y / len, direction.z / len);
            float best = maxDistance; Vector3 bestNormal = new Vector3(0f, 0f, 0f); bool hit = false;
            // Ground plane, hit from above.
            if (origin.y >= 0f && d.y < 0f)
            {
                float t = origin.y / -d.y;
                if (t <= best) { best = t; bestNormal = new Vector3(0f, 1f, 0f); hit = true; }
            }
            // Cubes (slab test); a ray starting inside a cube does not hit it.
            foreach (Vector3i c in Cubes())
            {
                float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity; int nearAxis = -1; float nearSign = 0f;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float o = Axis(origin, a), dir = Axis(d, a), lo = Axis(c, a), hi = lo + 1f;
                    if (Mathf.Abs(dir) < 1e-8f) { if (o < lo || o > hi) miss = true; continue; }
                    float t1 = (lo - o) / dir, t2 = (hi - o) / dir;
                    float enter = Mathf.Min(t1, t2), exit = Mathf.Max(t1, t2);
                    if (enter > tNear) { tNear = enter; nearAxis = a; nearSign = dir > 0f ? -1f : 1f; }
                    if (exit < tFar) tFar = exit;
                }
                if (miss || tNear > tFar || tNear < 0f || tNear > best) continue;
                best = tNear; hit = true;
                bestNormal = new Vector3(nearAxis == 0 ? nearSign : 0f, nearAxis == 1 ? nearSign : 0f, nearAxis == 2 ? nearSign : 0f);
            }
            if (!hit) return false;
            hitInfo.distance = best;
            hitInfo.point = new Vector3(origin.x + d.x * best, origin.y + d.y * best, origin.z + d.z * best);
            hitInfo.normal = bestNormal;
            return true;
        }

        /// <summary>True when the capsule (segment start..end grown by radius) overlaps the ground or a cube.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (Mathf.Min(start.y, end.y) - radius < 0f) return true;
            foreach (Vector3i c in Cubes())
            {
                // The distance from a cube to a point moving along the segment is convex, so a
                // ternary search finds its least value.
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (CubeDistSq(c, Lerp(start, end, m1)) <= CubeDistSq(c, Lerp(start, end, m2))) hi = m2; else lo = m1;
                }
                if (CubeDistSq(c, Lerp(start, end, (lo + hi) * 0.5f)) < radius * radius) return true;
            }
            return false;
        }

        private static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
        private static float CubeDistSq(Vector3i c, Vector3 p)
        {
            float sum = 0f;
            for (int a = 0; a < 3; a++)
            {
                float v = Axis(p, a), lo = Axis(c, a), hi = lo + 1f;
                float d = v < lo ? lo - v : v > hi ? v - hi : 0f;
                sum += d * d;
            }
            return sum;
        }
    }
}
