// Stands in for the game's movement (not the real game): the move helper that walks an entity to a
// point at a speed, and the path navigator that plans a route over the world's ground (one frame
// after the request, as the game plans asynchronously) and walks it through the move helper.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EntityMoveHelper
{
    /// <summary>A speed of 1 covers this many metres a second (walk orders use about 0.6, runs 1.15).</summary>
    public const float MetresPerSecond = 5f;
    /// <summary>The highest step up an entity can take.</summary>
    public const float StepHeight = 1.1f;
    private readonly EntityAlive entity;
    private Vector3 moveTo;
    private float moveSpeed, stopDistance;
    public bool IsActive;
    /// <summary>True while the path navigator drives the move (not a move ordered directly).</summary>
    internal bool FromPath;

    public EntityMoveHelper(EntityAlive _entity) { entity = _entity; }

    private void SetMoveTo(Vector3 _pos, bool _canBreakBlocks, float _speed) { Go(_pos, _speed, 0.1f); }

    internal void Go(Vector3 _pos, float _speed, float _stopDistance, bool _fromPath = false)
    {
        moveTo = _pos; moveSpeed = _speed; stopDistance = _stopDistance; IsActive = true; FromPath = _fromPath;
    }

    public void Stop() { IsActive = false; }

    /// <summary>One step toward the point over the ground; a step higher than StepHeight blocks.</summary>
    internal void UpdateMove(float _dt)
    {
        World w = Entity.GameWorld();
        if (!IsActive || !entity.canCCMove || w == null) return;
        Vector3 d = moveTo - entity.position; d.y = 0f;
        float dist = d.magnitude;
        if (dist <= stopDistance || moveSpeed <= 0f) { IsActive = false; return; }
        float step = Mathf.Min(dist - stopDistance, moveSpeed * MetresPerSecond * _dt);
        Vector3 next = entity.position + d / dist * step;
        float ground = w.GroundHeight(next.x, next.z, entity.position.y);
        if (ground - entity.position.y > StepHeight) return;
        next.y = ground;
        entity.FaceTowards(next);
        entity.position = next;
    }
}

namespace GamePath
{
    public class PathNavigate
    {
        protected EntityAlive theEntity;
        private List<Vector3> path;
        private int index;
        private bool planning;
        private Vector3 goal;
        private float speed;

        public PathNavigate(EntityAlive _entity) { theEntity = _entity; }
        public bool isPlanningPath() { return planning; }
        public bool HasPath() { return path != null && index < path.Count; }
        /// <summary>Drops the route; a move the route was driving ends with it, as the game's walks a node at a time.</summary>
        public void clearPath()
        {
            path = null; planning = false;
            if (theEntity.MoveHelper.FromPath) theEntity.MoveHelper.Stop();
        }

        internal void Request(Vector3 _goal, float _speed) { goal = _goal; speed = _speed; planning = true; path = null; }

        /// <summary>Finishes a pending plan; no route found leaves no path.</summary>
        internal void Plan()
        {
            if (!planning) return;
            planning = false;
            World w = Entity.GameWorld();
            path = w == null ? null : PathFinder.Find(w, theEntity.position, goal);
            index = 0;
        }

        /// <summary>Walks the route: on to the next waypoint once within half a metre, done at the end.</summary>
        public void UpdateNavigation()
        {
            if (!HasPath()) return;
            Vector3 d = path[index] - theEntity.position; d.y = 0f;
            if (d.magnitude < 0.5f && ++index >= path.Count) { clearPath(); return; }
            theEntity.MoveHelper.Go(path[index], speed, 0.1f, true);
        }
    }

    public class ASPPathNavigate : PathNavigate
    {
        public ASPPathNavigate(EntityAlive _entity) : base(_entity) { }
    }

    /// <summary>Straight line when walkable, else A* over 1 m ground cells (steps up to StepHeight).</summary>
    internal static class PathFinder
    {
        private const int MaxNodes = 4000;

        public static List<Vector3> Find(World _w, Vector3 _from, Vector3 _to)
        {
            if (Walkable(_w, _from, _to)) return new List<Vector3> { _to };
            Cell2 start = CellOf(_from), end = CellOf(_to);
            Dictionary<Cell2, Cell2> cameFrom = new Dictionary<Cell2, Cell2>();
            Dictionary<Cell2, float> cost = new Dictionary<Cell2, float> { { start, 0f } };
            Dictionary<Cell2, float> height = new Dictionary<Cell2, float> { { start, _from.y } };
            PriorityQueue<Cell2, float> open = new PriorityQueue<Cell2, float>();
            open.Enqueue(start, 0f);
            int expanded = 0;
            while (open.Count > 0 && expanded++ < MaxNodes)
            {
                Cell2 c = open.Dequeue();
                if (c.Equals(end))
                {
                    List<Vector3> route = new List<Vector3> { _to };
                    for (Cell2 p = cameFrom.ContainsKey(c) ? cameFrom[c] : start; !p.Equals(start); p = cameFrom[p])
                        route.Insert(0, new Vector3(p.x + 0.5f, height[p], p.y + 0.5f));
                    return route;
                }
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        Cell2 n = new Cell2(c.x + dx, c.y + dz);
                        float h = _w.GroundHeight(n.x + 0.5f, n.y + 0.5f, height[c]);
                        if (h - height[c] > EntityMoveHelper.StepHeight) continue;
                        float g = cost[c] + (dx != 0 && dz != 0 ? 1.414f : 1f);
                        float known;
                        if (cost.TryGetValue(n, out known) && known <= g) continue;
                        cost[n] = g; height[n] = h; cameFrom[n] = c;
                        open.Enqueue(n, g + Mathf.Sqrt((n.x - end.x) * (n.x - end.x) + (n.y - end.y) * (n.y - end.y)));
                    }
            }
            return null;
        }

        private static Cell2 CellOf(Vector3 _p) { return new Cell2(Mathf.FloorToInt(_p.x), Mathf.FloorToInt(_p.z)); }

        /// <summary>True when every half metre of the straight line is a step the entity can take.</summary>
        public static bool Walkable(World _w, Vector3 _from, Vector3 _to)
        {
            Vector3 d = _to - _from; d.y = 0f;
            int steps = Mathf.CeilToInt(d.magnitude / 0.5f);
            float y = _from.y;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = _from + d * (i / (float)steps);
                float g = _w.GroundHeight(p.x, p.z, y);
                if (g - y > EntityMoveHelper.StepHeight) return false;
                y = g;
            }
            return true;
        }

        private struct Cell2 : System.IEquatable<Cell2>
        {
            public readonly int x, y;
            public Cell2(int _x, int _y) { x = _x; y = _y; }
            public bool Equals(Cell2 _o) { return x == _o.x && y == _o.y; }
            public override int GetHashCode() { return x * 73856093 ^ y * 83492791; }
        }
    }
}

public partial class EntityAlive
{
    /// <summary>Asks the navigator for a route to the target at the speed; it is planned on the next update.</summary>
    public void FindPath(Vector3 _target, float _speed, bool _canBreakBlocks, EAIBase _aiTask)
    {
        navigator.Request(_target, _speed);
    }
}
