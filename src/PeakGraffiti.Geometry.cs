/*
 * Clips triangles into a decal box and removes the parts that faces of other owners hide. Begin
 * resets the state and sets the half depth. Each Add clips one triangle to the box, fans it into
 * faces and indexes them in a 16×16 grid over x and y. Visible then runs every face against the
 * other-owner faces that share its cells. Split and Subtract share the polygon, scratch and
 * outside buffers, so only one clip can be in progress at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeakGraffiti;

/// <summary>Decal-space triangles clipped to the projection box; overlaps between owners are cut away.</summary>
internal sealed class DecalProjection
{
    /// <summary>
    /// One triangle in decal space. Owner decides which faces may cut it, since faces with the same
    /// owner never cut each other.
    /// </summary>
    internal readonly struct Face
    {
        internal readonly Vector3 A, B, C;
        internal readonly int Owner;
        internal Face(int owner, Vector3 a, Vector3 b, Vector3 c) { Owner = owner; A = a; B = b; C = c; }
    }

    /// <summary>
    /// Cells split the decal square, x and y in [-.5, .5], into Grid × Grid buckets.
    /// </summary>
    const int Grid = 16;

    readonly List<Face> faces = new();
    // Bounds grid: every projected triangle stores its index in all covered cells.
    readonly List<int>[] cells = new List<int>[Grid * Grid];
    /// <summary>
    /// Runs parallel to faces. Visible stamps an entry with the index of the face being cut, so a
    /// face listed in several cells cuts it only once per pass.
    /// </summary>
    readonly List<int> visited = new();
    float depth;
    /// <summary>
    /// These lists are swapped after each cutting step, so they are reused rather than reallocated.
    /// </summary>
    List<Face> pieces = new(), next = new();
    /// <summary>
    /// Split swaps polygon and scratch, so after each call the clipped result is always in polygon.
    /// </summary>
    Vector3[] polygon = new Vector3[16], scratch = new Vector3[16];
    readonly Vector3[] outside = new Vector3[16];
    /// <summary>
    /// The depth plane and the three edge planes of the face doing the cutting. All four keep their
    /// positive side.
    /// </summary>
    readonly Plane[] cuts = new Plane[4];

    /// <summary>
    /// Must run before the Adds of a new projection. The lists in the grid cells stay allocated and
    /// are only emptied.
    /// </summary>
    internal void Begin(float halfDepth)
    {
        depth = halfDepth;
        faces.Clear();
        visited.Clear();
        foreach (var cell in cells) cell?.Clear();
    }

    /// <summary>
    /// Twice the signed area in x and y, positive for counter-clockwise order. The z value is
    /// ignored, so a face seen edge-on counts as degenerate.
    /// </summary>
    static float Area(Vector3 a, Vector3 b, Vector3 c) =>
        (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

    /// <summary>
    /// Maps [-.5, .5] onto cells 0–15 and clamps anything outside. For example, v = 0 gives (0.5 ×
    /// 16) = 8, and v = .5 gives 16, which is clamped to 15.
    /// </summary>
    static int Cell(float v) => Math.Min(Grid - 1, Math.Max(0, (int)((v + .5f) * Grid)));

    static void Bounds(Face face, out int x0, out int x1, out int y0, out int y1)
    {
        x0 = Cell(Math.Min(face.A.x, Math.Min(face.B.x, face.C.x)));
        x1 = Cell(Math.Max(face.A.x, Math.Max(face.B.x, face.C.x)));
        y0 = Cell(Math.Min(face.A.y, Math.Min(face.B.y, face.C.y)));
        y1 = Cell(Math.Max(face.A.y, Math.Max(face.B.y, face.C.y)));
    }

    /// <summary>
    /// Each axis is tested on the original corners. A triangle wholly outside the box is dropped, a
    /// wholly inside axis is skipped, and otherwise the polygon is clipped on the side that
    /// crosses. Plane(+axis, limit) keeps points with v ≥ -limit, and Plane(-axis, limit) keeps v ≤
    /// limit.
    /// </summary>
    internal void Add(int owner, Vector3 a, Vector3 b, Vector3 c)
    {
        if (Math.Abs(Area(a, b, c)) < 1e-9f) return;
        polygon[0] = a; polygon[1] = b; polygon[2] = c;
        int n = 3;
        for (int axis = 0; axis < 3; axis++)
        {
            float limit = axis == 2 ? depth : .5f;
            float min = Math.Min(a[axis], Math.Min(b[axis], c[axis]));
            float max = Math.Max(a[axis], Math.Max(b[axis], c[axis]));
            if (min > limit || max < -limit) return;
            if (min >= -limit && max <= limit) continue;
            var normal = Vector3.zero; normal[axis] = 1;
            if (min < -limit) n = Split(n, new Plane(normal, limit), out _);
            if (n < 3) return;
            if (max > limit) n = Split(n, new Plane(-normal, limit), out _);
            if (n < 3) return;
        }
        // The clipped polygon is convex, so fanning it from vertex 0 gives n − 2 triangles.
        for (int i = 2; i < n; i++)
            Index(new(owner, polygon[0], polygon[i - 1], polygon[i]));
    }

    void Index(Face f)
    {
        if (Math.Abs(Area(f.A, f.B, f.C)) < 1e-9f) return;
        Bounds(f, out int left, out int right, out int bottom, out int top);
        // Example: bounds of 6 × 5 = 30 cells go over 25, so the face is split at its edge
        // midpoints into four half-size triangles, and each is checked again.
        if ((right - left + 1) * (top - bottom + 1) > 25)
        {
            // Oversized entries are subdivided so each piece covers only a few cells.
            var ab = (f.A + f.B) * .5f; var bc = (f.B + f.C) * .5f; var ca = (f.C + f.A) * .5f;
            Index(new(f.Owner, f.A, ab, ca)); Index(new(f.Owner, ab, f.B, bc));
            Index(new(f.Owner, ca, bc, f.C)); Index(new(f.Owner, ab, bc, ca));
            return;
        }

        for (int y = bottom; y <= top; y++)
            for (int x = left; x <= right; x++)
                (cells[y * Grid + x] ??= new()).Add(faces.Count);
        faces.Add(f);
        // Starts at -1 so that no face index in Visible matches it yet.
        visited.Add(-1);
    }

    /// <summary>
    /// The normal is the edge direction turned left. With sign set to the winding, it points into
    /// the triangle, so the inside of the triangle has positive distance.
    /// </summary>
    static Plane Edge(Vector3 a, Vector3 b, float sign) => new(
        new Vector3(a.y - b.y, b.x - a.x, 0) * sign, a);

    /// <summary>Sutherland–Hodgman clip; the points cut away are collected in outside.</summary>
    int Split(int count, Plane plane, out int discarded)
    {
        int n = 0; discarded = 0;
        // Starts from the last vertex so that the closing edge is handled first.
        var previous = polygon[count - 1]; var previousD = plane.GetDistanceToPoint(previous);
        for (int i = 0; i < count; i++)
        {
            var current = polygon[i]; var d = plane.GetDistanceToPoint(current);
            if (previousD < 0 != d < 0)
            {
                // Intersection point of the edge with the plane. It goes into both lists so that
                // the kept part and the cut-away part share the seam.
                var t = Vector3.LerpUnclamped(previous, current, previousD / (previousD - d));
                scratch[n++] = t; outside[discarded++] = t;
            }
            if (d >= 0) scratch[n++] = current; else outside[discarded++] = current;
            previous = current; previousD = d;
        }
        (polygon, scratch) = (scratch, polygon);
        return n;
    }

    /// <summary>Removes the part of a piece covered by the current cut planes, keeping the cut-off fans.</summary>
    void Subtract(Face piece)
    {
        foreach (var plane in cuts)
            if (plane.GetDistanceToPoint(piece.A) <= 0 && plane.GetDistanceToPoint(piece.B) <= 0 &&
                plane.GetDistanceToPoint(piece.C) <= 0)
            { next.Add(piece); return; } // Entirely outside one cut: the piece stays whole.

        // Marks where this piece's fans begin, so they can be removed if the piece turns out not
        // to be covered.
        int start = next.Count;
        polygon[0] = piece.A; polygon[1] = piece.B; polygon[2] = piece.C;
        int n = 3;
        foreach (var plane in cuts)
        {
            n = Split(n, plane, out int discarded);
            // The part inside all the cuts has collapsed, so nothing covers the piece. The fans
            // already added are undone and the whole piece is kept.
            if (n < 3) { next.RemoveRange(start, next.Count - start); next.Add(piece); return; }
            // Points cut off by this plane form a convex polygon that is kept as a fan. What is
            // left after all four cuts is the covered part, and it is dropped.
            for (int i = 2; i < discarded; i++)
                if (Math.Abs(Area(outside[0], outside[i - 1], outside[i])) > 1e-9f)
                    next.Add(new(piece.Owner, outside[0], outside[i - 1], outside[i]));
        }
    }

    /// <summary>Returns the pieces of every face that are not covered by faces of other owners.</summary>
    internal void Visible(List<Face> output)
    {
        output.Clear();
        if (faces.Count == 0) return;
        // When the first and last faces share an owner, the set is treated as single-owner and
        // every face is returned uncut.
        if (faces[0].Owner == faces[^1].Owner) { output.AddRange(faces); return; }

        for (int index = 0; index < faces.Count; index++)
        {
            var face = faces[index];
            Bounds(face, out int x0, out int x1, out int y0, out int y1);

            pieces.Clear();
            pieces.Add(face);
            // Scanning stops once every piece of the face is gone.
            for (int y = y0; y <= y1 && pieces.Count > 0; y++)
                for (int x = x0; x <= x1 && pieces.Count > 0; x++)
                    foreach (int otherIndex in cells[y * Grid + x])
                    {
                        var other = faces[otherIndex];
                        if (face.Owner == other.Owner || visited[otherIndex] == index) continue;
                        visited[otherIndex] = index;
                        // Sign makes the edge planes face inward whatever the winding. Because of
                        // this, the depth normal always has a negative z, so the parts of a piece
                        // on the −z side of the other face are removed.
                        float sign = Area(other.A, other.B, other.C) > 0 ? 1 : -1;
                        var normal = Vector3.Cross(other.C - other.A, other.B - other.A) * sign;
                        normal /= Math.Max(normal.magnitude, 1e-12f);
                        // The depth plane is nudged along z by owner order.
                        float epsilon = other.Owner < face.Owner ? .0001f : -.0001f;
                        cuts[0] = new(normal, other.A + Vector3.forward * epsilon);
                        cuts[1] = Edge(other.A, other.B, sign);
                        cuts[2] = Edge(other.B, other.C, sign);
                        cuts[3] = Edge(other.C, other.A, sign);

                        next.Clear();
                        foreach (var piece in pieces) Subtract(piece);
                        (pieces, next) = (next, pieces); if (pieces.Count == 0) break;
                    }
            output.AddRange(pieces);
        }
    }
}
