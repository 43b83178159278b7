// Stand-in for the Unity engine's physics (UnityEngine): axis-aligned box colliders, rigidbodies
// that are only flagged kinematic or not, and raycasts that return the nearest box on the layer
// mask. There is no simulation; a Collision is made by the caller and sent as a message.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    /// <summary>A box around the transform's position, aligned with the world axes.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public GameObject gameObject;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>The nearest box on the mask that the ray enters within maxDistance; boxes holding the origin are not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (((1 << box.gameObject.layer) & layerMask) == 0) continue;
                if (Enter(box, origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = box };
                }
            }
            return found;
        }

        private static bool Enter(BoxCollider box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 c = box.transform.position + box.center;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] min = { c.x - box.size.x / 2f, c.y - box.size.y / 2f, c.z - box.size.z / 2f };
            float[] max = { c.x + box.size.x / 2f, c.y + box.size.y / 2f, c.z + box.size.z / 2f };
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            int enterAxis = -1;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > tEnter)
                {
                    tEnter = Math.Min(t1, t2);
                    enterAxis = i;
                }
                tExit = Math.Min(tExit, Math.Max(t1, t2));
            }
            if (enterAxis < 0 || tEnter < 0f || tEnter > tExit) return false;
            float[] n = new float[3];
            n[enterAxis] = -Math.Sign(d[enterAxis]);
            normal = new Vector3(n[0], n[1], n[2]);
            distance = tEnter;
            return true;
        }
    }
}
