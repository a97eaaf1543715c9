/*
 * Tests whether an oriented box overlaps another collider shape using plain vector math. Box
 * caches a collider's centre, half extents, rotated axes and the half size of its world-aligned
 * bounding box. The box-box overload uses that cached bound as a quick reject and then runs the
 * separating-axis test in Separated. Spheres and capsules are moved into the box's local frame and
 * compared by squared distance against the squared radius. None of the methods keep state between
 * calls.
 */
using UnityEngine;

namespace AutoPlaceMiner;

// 纯数学碰撞检测，不依赖 Unity 场景或组件。
internal static class MinerPlacementGeometry
{
    internal readonly struct Box
    {
        public readonly Vector3 Center;
        public readonly Vector3 Extents;
        public readonly Vector3 X;
        public readonly Vector3 Y;
        public readonly Vector3 Z;
        public readonly Vector3 Bounds;

        public Box(ColliderData collider)
        {
            Center = collider.pos;
            Extents = collider.ext;
            X = collider.q * Vector3.right;
            Y = collider.q * Vector3.up;
            Z = collider.q * Vector3.forward;
            // Each component sums the extents, weighted by how far each rotated axis points along
            // that world axis. Unrotated, Bounds equals Extents; a 90° turn about Y swaps the x
            // and z values.
            Bounds = new Vector3(
                Mathf.Abs(X.x) * Extents.x + Mathf.Abs(Y.x) * Extents.y + Mathf.Abs(Z.x) * Extents.z,
                Mathf.Abs(X.y) * Extents.x + Mathf.Abs(Y.y) * Extents.y + Mathf.Abs(Z.y) * Extents.z,
                Mathf.Abs(X.z) * Extents.x + Mathf.Abs(Y.z) * Extents.y + Mathf.Abs(Z.z) * Extents.z);
        }

        /// <summary>
        /// Since X, Y and Z are q applied to orthogonal unit vectors, these dot products give the
        /// point's coordinates in the box frame, where the box spans ±Extents on each axis.
        /// </summary>
        public Vector3 ToLocal(Vector3 point)
        {
            Vector3 d = point - Center;
            return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        }
    }

    // 标准化 SAT 盒形检测，必须覆盖 3 个世界轴、6 个局部面轴和 9 个边叉积轴。
    public static bool Intersects(in Box a, in Box b)
    {
        // 简单位于三维 AABB 外即可证明两个旋转盒不相交。
        Vector3 d = b.Center - a.Center;
        // The 1e-5 slack only widens this early reject; touching boxes are still decided by the
        // axis tests below.
        if (Mathf.Abs(d.x) > a.Bounds.x + b.Bounds.x + 1e-5f ||
            Mathf.Abs(d.y) > a.Bounds.y + b.Bounds.y + 1e-5f ||
            Mathf.Abs(d.z) > a.Bounds.z + b.Bounds.z + 1e-5f) return false;

        // Face normals of a, then of b; any single separating axis proves there is no overlap.
        if (Separated(a.X, d, a, b) || Separated(a.Y, d, a, b) || Separated(a.Z, d, a, b)) return false;
        if (Separated(b.X, d, a, b) || Separated(b.Y, d, a, b) || Separated(b.Z, d, a, b)) return false;
        // Edge-pair axes: parallel edges give a near-zero cross product, which Separated treats as
        // not separating, so the answer then rests on the other axes.
        return !Separated(Vector3.Cross(a.X, b.X), d, a, b) &&
               !Separated(Vector3.Cross(a.X, b.Y), d, a, b) &&
               !Separated(Vector3.Cross(a.X, b.Z), d, a, b) &&
               !Separated(Vector3.Cross(a.Y, b.X), d, a, b) &&
               !Separated(Vector3.Cross(a.Y, b.Y), d, a, b) &&
               !Separated(Vector3.Cross(a.Y, b.Z), d, a, b) &&
               !Separated(Vector3.Cross(a.Z, b.X), d, a, b) &&
               !Separated(Vector3.Cross(a.Z, b.Y), d, a, b) &&
               !Separated(Vector3.Cross(a.Z, b.Z), d, a, b);
    }

    private static bool Separated(Vector3 axis, Vector3 delta, in Box a, in Box b)
    {
        // A degenerate axis never separates. The axis need not be unit length, because the radii
        // and the centre distance scale by the same factor.
        if (axis.sqrMagnitude < 1e-10f) return false;
        float r1 = a.Extents.x * Mathf.Abs(Vector3.Dot(axis, a.X)) +
                   a.Extents.y * Mathf.Abs(Vector3.Dot(axis, a.Y)) +
                   a.Extents.z * Mathf.Abs(Vector3.Dot(axis, a.Z));
        float r2 = b.Extents.x * Mathf.Abs(Vector3.Dot(axis, b.X)) +
                   b.Extents.y * Mathf.Abs(Vector3.Dot(axis, b.Y)) +
                   b.Extents.z * Mathf.Abs(Vector3.Dot(axis, b.Z));
        // Two unrotated boxes with extents 1 whose centres are 3 apart on x project radii 1 and 1
        // on the x axis, and 3 > 2 separates them.
        return Mathf.Abs(Vector3.Dot(delta, axis)) > r1 + r2;
    }

    // 按碰撞体形状分别处理；未知形状保守视为相交。
    public static bool Intersects(in Box box, ColliderData collider)
    {
        switch (collider.shape)
        {
            case EColliderShape.Box:
                Box other = new Box(collider);
                return Intersects(in box, in other);
            case EColliderShape.Sphere:
                // The sphere centre is mapped into the box frame; a centre inside the box has
                // distance 0 and always overlaps.
                return PointDistanceSquared(box.ToLocal(collider.pos), box.Extents) <= collider.radius * collider.radius;
            case EColliderShape.Capsule:
                // collider.ext serves as the half segment of the capsule's axis, so the core runs
                // from pos - ext to pos + ext.
                return SegmentDistanceSquared(box.ToLocal(collider.pos - collider.ext),
                    box.ToLocal(collider.pos + collider.ext), box.Extents) <= collider.radius * collider.radius;
            default:
                return true;
        }
    }

    private static float PointDistanceSquared(Vector3 p, Vector3 ext)
    {
        // Only the part of each coordinate beyond its extent counts. p (3, 0.5, 0) with ext
        // (1,1,1) gives 2, 0, 0 and a result of 4.
        float dx = Mathf.Max(0f, Mathf.Abs(p.x) - ext.x);
        float dy = Mathf.Max(0f, Mathf.Abs(p.y) - ext.y);
        float dz = Mathf.Max(0f, Mathf.Abs(p.z) - ext.z);
        return dx * dx + dy * dy + dz * dz;
    }

    // 线段到轴对齐盒的平方距离，按穿越盒面的分段做有界迭代。
    internal static float SegmentDistanceSquared(Vector3 start, Vector3 end, Vector3 ext)
    {
        Vector3 delta = end - start;
        float best = Mathf.Min(PointDistanceSquared(start, ext), PointDistanceSquared(end, ext));
        float lo = 0f;
        // The segment is cut where it crosses any of the six planes ±ext, so there are at most six
        // cuts and seven pieces, which bounds the loop. On each piece the same axes lie outside
        // the box, so squared distance is a quadratic in t whose minimum, -numerator/denominator,
        // is clamped to the piece. For example, (-2,2,0) to (2,2,0) with ext (1,1,1) splits at t
        // 0.25 and 0.75 and returns 1.
        for (int iter = 0; iter < 7 && lo < 1f; iter++)
        {
            float hi = 1f;
            for (int i = 0; i < 3; i++)
            {
                float d = delta[i];
                if (Mathf.Abs(d) < 1e-10f) continue;
                float a = (-ext[i] - start[i]) / d;
                float b = (ext[i] - start[i]) / d;
                // hi becomes the nearest crossing strictly after lo, or 1 when none remain.
                if (a > lo && a < hi) hi = a;
                if (b > lo && b < hi) hi = b;
            }
            Vector3 mid = start + delta * ((lo + hi) * 0.5f);
            float denominator = 0f;
            float numerator = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(mid[i]) <= ext[i]) continue;
                float bound = mid[i] < 0f ? -ext[i] : ext[i];
                denominator += delta[i] * delta[i];
                numerator += delta[i] * (start[i] - bound);
            }
            // When the piece's midpoint is inside the box on every axis, denominator is 0 and t =
            // lo is used; both endpoints were already measured before the loop.
            float next = denominator > 0f ? Mathf.Clamp(-numerator / denominator, lo, hi) : lo;
            best = Mathf.Min(best, PointDistanceSquared(start + delta * next, ext));
            lo = hi;
        }
        return best;
    }
}
