// Stand-in for the Unity engine's physics queries over the scene's active colliders: a ray cast, a box
// overlap, and MeshCollider's ray against the front faces of its mesh.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 point { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        /// <summary>
        /// The base collider, and so TerrainCollider, never reports a hit in this stub, whereas
        /// Unity's colliders are hit on their own shape.
        /// </summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }

    public sealed class TerrainCollider : Collider { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        public override Bounds bounds
        {
            get
            {
                var world = transform.localToWorldMatrix; var points = sharedMesh.vertices;
                var box = new Bounds(world.MultiplyPoint3x4(points[0]), Vector3.zero);
                foreach (Vector3 p in points) box.Encapsulate(world.MultiplyPoint3x4(p));
                return box;
            }
        }

        /// <summary>The nearest front face (clockwise seen from the ray) within maxDistance, in world units.</summary>
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!sharedMesh) return false;
            var world = transform.localToWorldMatrix; var points = sharedMesh.vertices; var tri = sharedMesh.triangles;
            float nearest = maxDistance;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = world.MultiplyPoint3x4(points[tri[i]]), b = world.MultiplyPoint3x4(points[tri[i + 1]]),
                    c = world.MultiplyPoint3x4(points[tri[i + 2]]);
                Vector3 normal = Vector3.Cross(b - a, c - a);
                float facing = Vector3.Dot(ray.direction, normal);
                if (facing >= 0) continue;
                float t = Vector3.Dot(a - ray.origin, normal) / facing;
                if (t < 0 || t > nearest) continue;
                Vector3 p = ray.GetPoint(t);
                if (Vector3.Dot(Vector3.Cross(b - a, p - a), normal) < 0 || Vector3.Dot(Vector3.Cross(c - b, p - b), normal) < 0 ||
                    Vector3.Dot(Vector3.Cross(a - c, p - c), normal) < 0) continue;
                nearest = t;
                hitInfo = new RaycastHit { collider = this, distance = t, point = p, normal = normal.normalized };
            }
            return hitInfo.collider;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        static Collider[] Active(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled &&
                (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Active(layerMask, queryTriggerInteraction))
                if (count < results.Length && c.Raycast(ray, out RaycastHit hit, maxDistance)) results[count++] = hit;
            return count;
        }

        /// <summary>Colliders whose world box meets the world box around the oriented box.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unity tests the oriented box against each collider's actual shape, so this stub can
            // report colliders that Unity would not.
            var box = new Bounds(center, Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                box.Encapsulate(center + orientation * new Vector3(
                    (corner & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (corner & 2) == 0 ? -halfExtents.y : halfExtents.y,
                    (corner & 4) == 0 ? -halfExtents.z : halfExtents.z));
            int count = 0;
            foreach (Collider c in Active(mask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                if (count < results.Length && b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y &&
                    b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z) results[count++] = c;
            }
            return count;
        }
    }
}
