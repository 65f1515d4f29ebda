/*
 * Find keeps a list of mesh renderers within 25 units, rebuilt every 2 seconds or after the ray
 * origin moves over 3 units. It tests the ray against each listed renderer's triangles, read from
 * a per-mesh Geometry cache, and keeps the nearest hit. Project then sets up a decal frame and
 * feeds two kinds of face into a DecalProjection in decal space: triangles from nearby renderers,
 * and surfaces of colliders sampled on a grid. It then sends the visible faces, grouped by target,
 * to the spray. Project reads the nearby list that Find fills, so surrounding meshes are only
 * included after a Find, and Reset clears both lists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakGraffiti;

internal sealed class MeshSurface(System.Action<string> warn)
{
    /// <summary>
    /// Receives a message for each mesh whose geometry could not be read.
    /// </summary>
    private readonly System.Action<string> warn = warn;
    /// <summary>
    /// Keyed by shared mesh; a null value marks a mesh that failed to convert, so it is not tried
    /// again.
    /// </summary>
    private readonly Dictionary<Mesh, Geometry> cache = [];
    private readonly List<MeshRenderer> nearby = [];
    /// <summary>
    /// Fixed buffer for the box overlap in Project; colliders past 96 are dropped.
    /// </summary>
    private readonly Collider[] overlaps = new Collider[96];
    /// <summary>
    /// A 17 by 17 grid of decal-space points for sampling colliders; sampled marks which grid
    /// points found a surface.
    /// </summary>
    private readonly Vector3[] samples = new Vector3[Row * Row];
    private readonly bool[] sampled = new bool[Row * Row];
    /// <summary>
    /// Scratch polygon for a partly covered grid triangle, which uses at most four slots.
    /// </summary>
    private readonly Vector3[] edge = new Vector3[6];
    private readonly List<Transform> targets = [];
    private readonly DecalProjection projection = new();
    private readonly List<DecalProjection.Face> visible = [];
    private readonly List<Vector3> vertices = [];
    private readonly List<Vector2> uv = [];
    private readonly List<int> indices = [];
    /// <summary>
    /// refresh is the unscaled time of the next renderer rescan, and center is where the last scan
    /// was taken.
    /// </summary>
    private float refresh;
    private Vector3 center;
    private const int Steps = 16, Row = Steps + 1;
    /// <summary>
    /// Decal frame set by Project: origin is the hit point, right, up and normal are the axes,
    /// width and height the size, and depth the half-thickness of the projection box.
    /// </summary>
    private Vector3 origin, right, up, normal;
    private float width, height, depth;

    /// <summary>
    /// Rejects targets on the listed layers, anything under a CameraQuad, Camera, Character or
    /// Bodypart, and items that a character holds.
    /// </summary>
    internal static bool Excluded(Transform target)
    {
        var layer = target.gameObject.layer;
        return layer is 1 or 5 or 10 or 11 or 22 or 31
            || target.GetComponentInParent<CameraQuad>()
            || target.GetComponentInParent<Camera>()
            || target.GetComponentInParent<Character>()
            || target.GetComponentInParent<Bodypart>()
            || target.GetComponentInParent<Item>() is Item item
                && (item.holderCharacter || item.trueHolderCharacter);
    }

    internal void Reset()
    {
        nearby.Clear();
        targets.Clear();
        System.Array.Clear(overlaps, 0, overlaps.Length);
        refresh = 0;
        // The mesh cache is only emptied once it passes 96 entries, which bounds its size across
        // resets.
        if (cache.Count > 96) cache.Clear();
    }

    // Cache nearby renderers instead of scanning every mesh on every frame.
    internal bool Find(Camera camera, Ray ray, ref float distance,
        out Transform parent, out Vector3 normal)
    {
        // Rescans when the refresh time has passed or the ray origin moved more than 3 units
        // (squared 9); Reset sets refresh to 0, which forces this.
        if (Time.unscaledTime >= refresh || (center - ray.origin).sqrMagnitude > 9f)
        {
            center = ray.origin;
            refresh = Time.unscaledTime + 2f;
            nearby.Clear();
            foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var layer = r.gameObject.layer;
                // Keeps renderers whose bounds lie within 25 units (squared 625), that draw more
                // than shadows and that are not named Graffiti.
                if (layer is not (5 or 10 or 11 or 20 or 22))
                    if (r.bounds.SqrDistance(center) <= 625f &&
                        r.shadowCastingMode != ShadowCastingMode.ShadowsOnly &&
                        r.name != "Graffiti")
                        nearby.Add(r);
            }
        }
        parent = null; normal = Vector3.zero;
        // Each hit lowers distance, so the bounds and triangle tests only accept later renderers
        // that are nearer, and parent ends as the closest hit.
        foreach (var r in nearby)
            if (r && r.bounds.IntersectRay(ray, out float d)
                && d <= distance && GetGeometry(camera, r) is Geometry shape
                && shape.Intersect(r.transform.worldToLocalMatrix, ray,
                    ref distance, out var hitNormal))
            { parent = r.transform; normal = hitNormal; }
        // Uses Unity's object-to-bool conversion, so this is true only when some renderer was hit.
        return parent;
    }

    private Geometry GetGeometry(Camera camera, MeshRenderer r)
    {
        // Disabled, invisible, inactive, camera-culled and excluded renderers are skipped before
        // any mesh data is read.
        if (!r.enabled || !r.isVisible || !r.gameObject.activeInHierarchy ||
            (camera.cullingMask & (1 << r.gameObject.layer)) == 0 ||
            !r.TryGetComponent(out MeshFilter filter) || Excluded(r.transform))
            return null;
        var mesh = filter.sharedMesh;
        // Meshes with more than 100000 or fewer than 3 vertices are ignored.
        if (!mesh || mesh.vertexCount > 100000 || mesh.vertexCount < 3)
            return null;
        if (!cache.TryGetValue(mesh, out var geometry))
        {
            try { geometry = new Geometry(mesh); }
            catch (System.Exception e)
            { warn($"Graffiti mesh {mesh.name}: {e.Message}"); }
            // Stored even when construction threw, so a failing mesh is warned about once and
            // afterwards returns null from the cache.
            cache[mesh] = geometry;
        }
        return geometry;
    }

    /// <summary>
    /// Maps decal space to world: x and y are fractions of width and height, so -0.5 to 0.5 spans
    /// the decal, and z is a distance along the normal.
    /// </summary>
    private Vector3 World(Vector3 p) => origin + right * (width * p.x) +
        up * (height * p.y) + normal * p.z;

    /// <summary>
    /// Inverse of World, which holds only while right, up and normal are orthonormal.
    /// </summary>
    private Vector3 Projected(Vector3 point)
    {
        var v = point - origin;
        return new(Vector3.Dot(v, right) / width, Vector3.Dot(v, up) / height,
            Vector3.Dot(v, normal));
    }

    internal bool Project(Spray spray, Camera camera, Transform primary,
        Collider physical, Vector3 hit, Vector3 horizontal, Vector3 vertical,
        Vector3 facing, float w, float h)
    {
        origin = hit; right = horizontal; up = vertical; normal = facing;
        width = w; height = h;
        // Example: a 1 by 0.5 decal gives a depth of 0.32, while a 2-unit decal is capped at 0.55.
        depth = Mathf.Min(Mathf.Max(w, h) * 0.32f, 0.55f);
        projection.Begin(depth);
        targets.Clear();
        var extents = new Vector3(w * 0.5f, h * 0.5f, depth);
        // Squared distance from the hit to a corner of the projection box; renderers whose bounds
        // lie farther away are skipped.
        var reach = extents.sqrMagnitude;
        // The primary target is sampled through its collider when one was hit, and otherwise
        // through its renderer's mesh.
        if (physical) AddCollider(physical);
        else if (primary.TryGetComponent(out MeshRenderer primaryRenderer))
            AddRenderer(camera, primaryRenderer);
        foreach (var r in nearby)
            if (r && r.transform != primary && r.bounds.SqrDistance(origin) <= reach)
                AddRenderer(camera, r);
        // The box is centred on the hit, with its z axis along -normal, so it covers depth on both
        // sides of the surface.
        int count = Physics.OverlapBoxNonAlloc(origin, extents, overlaps,
            Quaternion.LookRotation(-normal, up), Physics.AllLayers,
            QueryTriggerInteraction.Ignore);
        // The transform check stops an object whose renderer was already added from also being
        // sampled as a collider.
        for (int i = 0; i < count; i++)
            if (overlaps[i] is Collider collider && collider != physical &&
                !Excluded(collider.transform) && !targets.Contains(collider.transform) &&
                (collider.gameObject.layer == 20 ||
                 collider is TerrainCollider or MeshCollider ||
                 collider.TryGetComponent<MeshRenderer>(out _)))
                AddCollider(collider);
        projection.Visible(visible);
        // Faces are taken in runs that share an owner, which relies on Visible returning each
        // owner's faces next to each other; each run becomes one part in that target's local
        // space.
        for (int f = 0; f < visible.Count;)
        {
            int owner = visible[f].Owner;
            var target = targets[owner]; var local = target.worldToLocalMatrix;
            vertices.Clear(); indices.Clear(); uv.Clear();
            while (f < visible.Count && visible[f].Owner == owner)
            {
                var face = visible[f++];
                Append(face.A, local); Append(face.B, local); Append(face.C, local);
            }
            spray.SetPart(target, vertices, uv, indices);
        }
        return visible.Count > 0;
    }

    private void Append(Vector3 point, Matrix4x4 local)
    {
        // Corners are not shared between faces: each corner gets its own vertex.
        indices.Add(vertices.Count);
        // Decal x and y from -0.5 to 0.5 map to UV 0 to 1; for example, x = -0.25 gives u = 0.25.
        uv.Add(new(0.5f + point.x, 0.5f + point.y));
        // Lifted 0.006 along the normal so the decal sits just off the surface, then stored in the
        // target's local space for SetPart.
        vertices.Add(local.MultiplyPoint3x4(World(point) + normal * 0.006f));
    }

    private void AddRenderer(Camera camera, MeshRenderer renderer)
    {
        if (GetGeometry(camera, renderer) is not Geometry geometry) return;
        int owner = targets.Count; targets.Add(renderer.transform);
        var world = renderer.transform.localToWorldMatrix;
        var triangles = geometry.Indices; var points = geometry.Points;
        // Every triangle of the mesh is added in decal space, with no culling here.
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            var a = Projected(world.MultiplyPoint3x4(points[triangles[i]]));
            var b = Projected(world.MultiplyPoint3x4(points[triangles[i + 1]]));
            var c = Projected(world.MultiplyPoint3x4(points[triangles[i + 2]]));
            projection.Add(owner, a, b, c);
        }
    }

    private bool Sample(Collider collider, ref Vector3 p)
    {
        // Casts from depth in front of the decal plane back along -normal for twice depth, so
        // surfaces up to depth behind the hit are found.
        p.z = depth;
        if (!collider.Raycast(new(World(p), -normal), out var hit, depth * 2f) ||
            Vector3.Dot(normal, hit.normal) < .12f) return false;
        // Turns the hit distance into a height over the decal plane: with a depth of 0.32 and a
        // hit at 0.3, z becomes 0.02.
        p.z = depth - hit.distance;
        return true;
    }

    // Approximate curved bounds with a grid, refining the outline between samples.
    private void AddCollider(Collider collider)
    {
        int owner = targets.Count; targets.Add(collider.transform);
        for (int y = 0; y <= Steps; y++) for (int x = 0; x <= Steps; x++)
        {
            int i = y * Row + x;
            samples[i] = new(x / (float)Steps - .5f, y / (float)Steps - .5f);
            sampled[i] = Sample(collider, ref samples[i]);
        }
        for (int y = 0; y < Steps; y++) for (int x = 0; x < Steps; x++)
        {
            int i = y * Row + x;
            // Splits each grid cell into two triangles that share the diagonal from i + Row to i +
            // 1.
            Triangle(collider, owner, i, i + Row, i + 1);
            Triangle(collider, owner, i + Row, i + Row + 1, i + 1);
        }
    }

    private void Triangle(Collider collider, int owner, int a, int b, int c)
    {
        // Fully missed triangles are dropped and fully sampled ones are added as they are; mixed
        // ones are clipped to the surface outline.
        if (!sampled[a] && !sampled[b] && !sampled[c]) return;
        if (sampled[a] && sampled[b] && sampled[c])
        { projection.Add(owner, samples[a], samples[b], samples[c]); return; }
        int count = 0;
        // Keeps the edge's start if it was sampled; where the edge crosses the outline, six
        // bisection steps place the crossing within 1/64 of the edge length, on the sampled side.
        void Edge(int from, int to)
        {
            if (sampled[from]) edge[count++] = samples[from];
            if (sampled[from] == sampled[to]) return;
            var inside = samples[sampled[from] ? from : to];
            var outside = samples[sampled[from] ? to : from];
            for (int s = 0; s < 6; s++)
            {
                var middle = (inside + outside) * .5f;
                if (Sample(collider, ref middle)) inside = middle;
                else outside = middle;
            }
            edge[count++] = inside;
        }
        Edge(a, b); Edge(b, c); Edge(c, a);
        // Fans the resulting polygon of three or four points out from its first point.
        for (int i = 2; i < count; i++) projection.Add(owner, edge[0], edge[i - 1], edge[i]);
    }

    /// <summary>
    /// Möller–Trumbore test over every triangle; nearest is counted in multiples of direction, and
    /// only hits beyond 0.01 that are closer than nearest are kept.
    /// </summary>
    internal static bool IntersectTriangles(Vector3[] points, int[] indices,
        Vector3 origin, Vector3 direction, ref float nearest, out Vector3 normal)
    {
        normal = Vector3.zero;
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            var a = points[indices[i]];
            var ab = points[indices[i + 1]] - a;
            var ac = points[indices[i + 2]] - a;
            var face = Vector3.Cross(direction, ac); var det = Vector3.Dot(ab, face);
            // A determinant near zero means the ray runs parallel to the triangle's plane.
            if (Mathf.Abs(det) < 1e-10f) continue;
            var offset = origin - a; var u = Vector3.Dot(offset, face) / det;
            if (u is < 0 or > 1) continue;
            var cross = Vector3.Cross(offset, ab); var v = Vector3.Dot(direction, cross) / det;
            if (v < 0 || u + v > 1) continue;
            var t = Vector3.Dot(ac, cross) / det;
            // normal is the unnormalized face cross product, so it stays zero until a hit is
            // recorded.
            if (t > .01f && t < nearest) { nearest = t; normal = Vector3.Cross(ab, ac); }
        }
        return normal.sqrMagnitude > 0;
    }

    private sealed class Geometry
    {
        internal readonly Vector3[] Points;
        internal readonly int[] Indices;

        internal Geometry(Mesh source)
        {
            // Readable meshes are copied directly; others are read back from their GPU vertex and
            // index buffers.
            if (source.isReadable)
            { Points = source.vertices; Indices = source.triangles; return; }
            // The decoding loop below only handles positions made of three 32-bit floats.
            if (source.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 ||
                source.GetVertexAttributeDimension(VertexAttribute.Position) != 3)
                throw new System.NotSupportedException("Unsupported position format");
            int stream = source.GetVertexAttributeStream(VertexAttribute.Position);
            int stride = source.GetVertexBufferStride(stream);
            int offset = source.GetVertexAttributeOffset(VertexAttribute.Position);
            using GraphicsBuffer vertices = source.GetVertexBuffer(stream);
            using GraphicsBuffer indexBuffer = source.GetIndexBuffer();
            // checked makes an overflowing size throw, and GetGeometry catches that.
            var raw = new byte[checked(stride * source.vertexCount)];
            vertices.GetData(raw);
            Points = new Vector3[source.vertexCount];
            for (int i = 0; i < Points.Length; i++)
            {
                Points[i] = new(System.BitConverter.ToSingle(raw, offset),
                    System.BitConverter.ToSingle(raw, offset + 4),
                    System.BitConverter.ToSingle(raw, offset + 8));
                offset += stride;
            }
            // Indices are only read up to the end of the submesh that reaches furthest.
            int used = 0;
            for (int i = 0; i < source.subMeshCount; i++)
            { var m = source.GetSubMesh(i);
                used = System.Math.Max(used, m.indexStart + m.indexCount); }
            int[] all = new int[used];
            // 16-bit index buffers are read as ushort and widened to int.
            if (source.indexFormat == IndexFormat.UInt32) indexBuffer.GetData(all);
            else
            {
                ushort[] small = new ushort[used]; indexBuffer.GetData(small);
                for (int i = 0; i < small.Length; i++) all[i] = small[i];
            }
            var list = new List<int>(used);
            for (int part = 0; part < source.subMeshCount; part++)
            {
                var m = source.GetSubMesh(part);
                // Only triangle submeshes are used; adding baseVertex points each index at the
                // shared vertex array.
                if (m.topology == MeshTopology.Triangles)
                    for (int i = 0; i < m.indexCount; i++)
                        list.Add(all[m.indexStart + i] + m.baseVertex);
            }
            Indices = [.. list];
        }

        internal bool Intersect(Matrix4x4 inverse, Ray ray, ref float nearest, out Vector3 normal)
        {
            // The direction is not renormalized, so the hit parameter matches world distance along
            // the unit-length world ray.
            var origin = inverse.MultiplyPoint3x4(ray.origin);
            var direction = inverse.MultiplyVector(ray.direction);
            if (!IntersectTriangles(Points, Indices, origin, direction,
                    ref nearest, out normal)) return false;
            // The transpose of worldToLocal carries the local face normal to world space, and
            // stays correct under non-uniform scale.
            normal = inverse.transpose.MultiplyVector(normal).normalized;
            // Flipped so that the normal faces back toward the ray origin.
            if (Vector3.Dot(normal, ray.direction) > 0) normal = -normal;
            return true;
        }
    }
}
