// Stand-in for the Unity engine's physics (UnityEngine): queries answered from the colliders in
// the scene (boxes for the ground and walls, upright capsules for characters) by marching along
// each collider's signed distance, with the engine's layer masks and triggers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers =
        {
            "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle",
            "character", "character_net", "character_ghost", "hitbox", "character_noenv",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | (1 << l));
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>Signed distance from a world point to the surface: negative inside.</summary>
        internal abstract float Distance(Vector3 point);

        public Vector3 ClosestPoint(Vector3 point)
        {
            float distance = Distance(point);
            return distance <= 0f ? point : point - Normal(point) * distance;
        }

        internal Vector3 Normal(Vector3 point)
        {
            const float e = 0.001f;
            return new Vector3(
                Distance(point + Vector3.right * e) - Distance(point - Vector3.right * e),
                Distance(point + Vector3.up * e) - Distance(point - Vector3.up * e),
                Distance(point + Vector3.forward * e) - Distance(point - Vector3.forward * e)).normalized;
        }
    }

    /// <summary>An axis-aligned box.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// The box stays aligned to the world axes and ignores the transform's rotation, whereas a
        /// Unity BoxCollider turns with its transform.
        /// </summary>
        internal override float Distance(Vector3 point)
        {
            Vector3 half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            Vector3 p = point - (transform.position + center);
            Vector3 q = new Vector3(Mathf.Abs(p.x) - half.x, Mathf.Abs(p.y) - half.y, Mathf.Abs(p.z) - half.z);
            Vector3 outside = new Vector3(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f), Mathf.Max(q.z, 0f));
            return outside.magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
        }
    }

    /// <summary>An upright capsule.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        /// <summary>
        /// The capsule always stands along world y, and its radius and height ignore lossyScale,
        /// whereas Unity follows the collider's direction, rotation and scale.
        /// </summary>
        internal override float Distance(Vector3 point)
        {
            Vector3 middle = transform.position + center;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            float y = Mathf.Clamp(point.y - middle.y, -half, half);
            return Vector3.Distance(point, middle + Vector3.up * y) - radius;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// These are plain fields, not linked to the transform as Unity's Rigidbody.position and
        /// rotation are.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 linearVelocity;
    }

    public static class Physics
    {
        /// <summary>
        /// Casts probe every 0.02 units, so a collider thinner than that can be stepped over, which
        /// Unity's exact casts never do.
        /// </summary>
        private const float Step = 0.02f;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction)
                .OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        /// <summary>
        /// A collider already overlapping the sphere at the start is skipped here, while Unity's
        /// SphereCastNonAlloc reports it with distance 0.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count < results.Length)
                {
                    results[count++] = hit;
                }
            }
            return count;
        }

        /// <summary>
        /// Only eleven points along the segment are tested, unlike Unity's exact capsule test.
        /// </summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                bool touches = false;
                for (int i = 0; i <= 10 && !touches; i++)
                {
                    touches = collider.Distance(point0 + (point1 - point0) * (i / 10f)) <= radius;
                }
                if (touches && count < results.Length)
                {
                    results[count++] = collider;
                }
            }
            return count;
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            Engine.s_objects.Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
                .SelectMany(o => o.m_components.OfType<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToArray();

        // The first contact with each collider along the path of a sphere (a ray for radius 0);
        // a collider that already holds the start is not reported, as in the engine.
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Colliders(layerMask, triggers))
            {
                if (collider.Distance(origin) <= radius)
                {
                    continue;
                }
                for (float travelled = Step; travelled <= maxDistance + Step; travelled += Step)
                {
                    float along = Mathf.Min(travelled, maxDistance);
                    if (collider.Distance(origin + dir * along) > radius)
                    {
                        continue;
                    }
                    // Halves the last step to find the contact closely.
                    float low = along - Step, high = along;
                    for (int i = 0; i < 12; i++)
                    {
                        float mid = (low + high) * 0.5f;
                        if (collider.Distance(origin + dir * mid) > radius)
                        {
                            low = mid;
                        }
                        else
                        {
                            high = mid;
                        }
                    }
                    Vector3 centre = origin + dir * high;
                    Vector3 normal = collider.Normal(centre);
                    yield return new RaycastHit
                    {
                        distance = high,
                        point = centre - normal * radius,
                        normal = normal,
                        collider = collider,
                    };
                    break;
                }
            }
        }
    }
}
