// Stand-in for Unity's UnityEngine.AI: a walkable plane; a NavMeshAgent walks straight to its destination.
using UnityEngine.StandIn;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; internal set; }
        public Vector3 endPos { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Every point is on the mesh, so the nearest mesh point is the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = areaMask, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 target;

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public bool pathPending => false;
        /// <summary>On the mesh while enabled on an active object (the mesh covers the plane).</summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        /// <summary>The plane has no off-mesh links.</summary>
        public bool isOnOffMeshLink => false;
        public OffMeshLinkData currentOffMeshLinkData => default;
        /// <summary>The movement of the last frame, per second.</summary>
        public Vector3 velocity { get; private set; }

        /// <summary>The target while a path is set, else where the agent stands.</summary>
        public Vector3 destination
        {
            get => hasPath ? target : transform.position;
            set => SetDestination(value);
        }

        /// <summary>Straight-line distance (XY) left to the target; 0 without a path.</summary>
        public float remainingDistance => hasPath ? Flat(target - transform.position).magnitude : 0f;

        public bool SetDestination(Vector3 target)
        {
            this.target = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        public void Move(Vector3 offset) => transform.position += offset;
        public void CompleteOffMeshLink() { }

        static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.y);

        /// <summary>One frame (from Services.Frame): walks up to speed*deltaTime toward the target, stopping at the
        /// stopping distance; z is kept. A disabled agent loses its path.</summary>
        internal void Step(float deltaTime)
        {
            velocity = Vector3.zero;
            if (!isActiveAndEnabled) { hasPath = false; return; }
            if (!hasPath || isStopped || !updatePosition || deltaTime <= 0f) return;
            Vector2 to = Flat(target - transform.position);
            float left = to.magnitude - stoppingDistance;
            if (left <= 0f) return;
            Vector2 step = to / to.magnitude * Mathf.Min(speed * deltaTime, left);
            transform.position += new Vector3(step.x, step.y, 0f);
            velocity = new Vector3(step.x, step.y, 0f) / deltaTime;
        }
    }
}
