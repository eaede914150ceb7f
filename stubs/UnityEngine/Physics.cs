// Stand-in for Unity's physics: colliders, rigidbodies, layers, and overlap/ray queries over the live colliders.
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Size used by the queries: a collider is a sphere of this radius around its transform position.
        internal virtual float QueryRadius => 0f;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override float QueryRadius => radius;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;

        /// <summary>
        /// Only the radius counts, so a capsule is queried as a sphere; Unity also uses the
        /// capsule's height and direction.
        /// </summary>
        internal override float QueryRadius => radius;
    }

    public class Rigidbody : Component
    {
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's layer settings.
        /// </summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke",
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        private static Collider[] Candidates(int layerMask) =>
            Component.LiveComponents.OfType<Collider>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0)
                .ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (Collider c in Candidates(layerMask))
            {
                if (count >= results.Length)
                    break;
                if (Vector3.Distance(c.transform.position, position) <= radius + c.QueryRadius)
                    results[count++] = c;
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (Collider c in Candidates(layerMask))
            {
                Vector3 to = c.transform.position - origin;
                float along = Vector3.Dot(to, dir);
                float r = c.QueryRadius;
                float miss = (to - dir * along).magnitude;
                if (along < 0f || miss > r)
                    continue;
                // When the origin is inside a collider's sphere and its centre lies ahead, the hit
                // is reported at distance 0, unlike Unity, which does not report colliders the ray
                // starts inside.
                float distance = Mathf.Max(0f, along - System.MathF.Sqrt(r * r - miss * miss));
                if (distance > maxDistance || (found && distance >= hitInfo.distance))
                    continue;
                hitInfo = new RaycastHit { point = origin + dir * distance, distance = distance, collider = c };
                found = true;
            }
            return found;
        }
    }
}
