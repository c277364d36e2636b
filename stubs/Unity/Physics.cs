// Stand-in for the Unity engine: colliders, line casts against their bounds, layers and the navigation mesh.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public struct LayerMask
    {
        // Fixed layer numbers for the names the plugin uses.
        static readonly Dictionary<string, int> layers = new()
        {
            ["Default"] = 0, ["PhysGrabObject"] = 16, ["PhysGrabObjectCart"] = 17, ["PhysGrabObjectHinge"] = 18, ["StaticGrabObject"] = 19
        };
        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (m, n) => m | 1 << layers[n]);
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        protected abstract Vector3 Size { get; }
        // A box of Size around the transform, scaled with it.
        public Bounds bounds
        {
            get
            {
                var s = Vector3.Scale(Size, transform.lossyScale);
                return new(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        protected override Vector3 Size => size;
    }

    public static class Physics
    {
        // True when the segment crosses the bounds of an enabled, non-trigger collider on an active object on a layer in the mask.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Any(c => c.enabled && !c.isTrigger && (layerMask & 1 << c.gameObject.layer) != 0 &&
                Crosses(start, end, c.bounds));

        static bool Crosses(Vector3 a, Vector3 b, Bounds box)
        {
            float t0 = 0, t1 = 1;
            Vector3 d = b - a, lo = box.min, hi = box.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (a[i] < lo[i] || a[i] > hi[i]) return false; continue; }
                float u = (lo[i] - a[i]) / d[i], w = (hi[i] - a[i]) / d[i];
                if (u > w) (u, w) = (w, u);
                t0 = Math.Max(t0, u);
                t1 = Math.Min(t1, w);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // The navigation mesh is everywhere: a point samples to itself, a path is the straight line.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
