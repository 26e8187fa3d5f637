// Stand-in for UnityEngine.AI (the Unity engine's navigation module), which no registry serves.
// No baked mesh: the walkable surface is the top of the level's boxes, and walls are the boxes in the way.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public class NavMeshObstacle : Behaviour
    {
        public Vector3 center;
    }

    public static class NavMesh
    {
        /// <summary>The top of a box below the point, within the distance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            if (!Physics.Raycast(sourcePosition, Vector3.down, out RaycastHit floor, maxDistance, ~0, QueryTriggerInteraction.Ignore))
                return false;
            hit = new NavMeshHit { position = floor.point, distance = floor.distance };
            return true;
        }
    }

    /// <summary>Walks level toward its destination at its speed, turns to its heading, stops at a box in its way.</summary>
    public class NavMeshAgent : Behaviour
    {
        const float KneeHeight = 0.5f;
        public float speed = 3.5f;
        public float angularSpeed = 360f;
        public float radius = 0.4f;
        public int agentTypeID;
        public int areaMask = ~0;
        Vector3 target;
        bool hasPath;

        public bool isOnNavMesh => enabled && Physics.Raycast(transform.position + Vector3.up * KneeHeight, Vector3.down, out _, KneeHeight + 0.6f, ~0, QueryTriggerInteraction.Ignore);

        public bool SetDestination(Vector3 position)
        {
            target = position;
            hasPath = true;
            return true;
        }

        public void Warp(Vector3 position)
        {
            transform.position = position;
            hasPath = false;
        }

        /// <summary>Complete when the target stands on the same floor height (within 1 m) with no box between at knee height.</summary>
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            Vector3 from = transform.position;
            bool level = Math.Abs(targetPosition.y - from.y) <= 1f;
            bool clear = !Physics.Linecast(from + Vector3.up * KneeHeight, targetPosition + Vector3.up * KneeHeight, ~0, QueryTriggerInteraction.Ignore);
            path.status = level && clear ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        internal void Step(float deltaTime)
        {
            if (!hasPath || speed <= 0f) return;
            Vector3 pos = transform.position;
            Vector3 to = target - pos;
            to.y = 0f;
            float distance = to.magnitude;
            if (distance < 0.05f) return;
            Vector3 dir = to / distance;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), angularSpeed * deltaTime);
            float step = Math.Min(speed * deltaTime, distance);
            if (Physics.Raycast(pos + Vector3.up * KneeHeight, dir, out RaycastHit wall, step + radius, ~0, QueryTriggerInteraction.Ignore))
                step = Math.Max(0f, wall.distance - radius);
            if (step <= 0f) return;
            Vector3 next = pos + dir * step;
            // The floor under the next spot: a step up or down within knee height, none over an edge.
            if (!Physics.Raycast(next + Vector3.up * KneeHeight, Vector3.down, out RaycastHit floor, KneeHeight * 2f, ~0, QueryTriggerInteraction.Ignore))
                return;
            next.y = floor.point.y;
            transform.position = next;
        }
    }
}
