// Engine stand-in (UnityEngine.AI): a navigation mesh that is everywhere; agents walk straight to their destination. A plain stand-in, not the engine.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Every point is on the mesh: the hit is the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, hit = true };
            return true;
        }

        /// <summary>The path is the straight line between the two points.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    /// <summary>Walks straight at speed toward its destination each physics step.</summary>
    public class NavMeshAgent : Behaviour
    {
        Vector3 target, nextPosition;
        bool hasPath;

        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isOnNavMesh => isActiveAndEnabled;
        public Vector3 velocity { get; set; }
        public NavMeshPath path { get; set; } = new NavMeshPath();
        public Vector3 destination { get => target; set => SetDestination(value); }
        public float remainingDistance => hasPath ? Vector3.Distance(nextPosition, target) : 0f;

        internal void OnStandInAdded() { Physics.Ensure(); nextPosition = transform.position; }

        public bool SetDestination(Vector3 target)
        {
            this.target = target;
            hasPath = true;
            nextPosition = transform.position;
            return NavMesh.CalculatePath(nextPosition, target, NavMesh.AllAreas, path);
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = nextPosition = newPosition;
            ResetPath();
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
            path = new NavMeshPath();
        }

        internal static void StepAll(float dt)
        {
            foreach (NavMeshAgent a in Object.FindObjectsOfType<NavMeshAgent>()) if (a.isActiveAndEnabled) a.Step(dt);
        }

        void Step(float dt)
        {
            if (updatePosition) nextPosition = transform.position;
            Vector3 to = target - nextPosition;
            if (!hasPath || isStopped || to.magnitude <= 0.01f || dt <= 0f) { velocity = Vector3.zero; return; }
            // The agent moves at full speed from the first step and stops dead on arrival, whereas
            // a Unity agent speeds up and slows down at its acceleration.
            Vector3 step = to.magnitude > speed * dt ? to.normalized * (speed * dt) : to;
            velocity = step / dt;
            nextPosition += step;
            if (updatePosition) transform.position = nextPosition;
            Vector3 flat = new Vector3(step.x, 0f, step.z);
            // Turns at once to face the step direction, where a Unity agent turns at its
            // angularSpeed.
            if (updateRotation && flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
