/*
 * Describes a pen's footprint on the ground, as a circle, square or rotated rectangle around a
 * centre, and ignores height. It answers whether a point is inside, how far outside it lies, and
 * where a point on the outline falls. It also gives English and translated descriptions. A
 * zero-sized area (None) means no limit: Contains accepts every point and HowFarOutside returns 0.
 */
using UnityEngine;

namespace AwayFromHome;

public enum PenShape
{
    Circle,
    Square,
    Rectangle,
}

public readonly struct PenArea
{
    /// <summary>
    /// Both halves are 0, so IsNone is true.
    /// </summary>
    public static readonly PenArea None = new(PenShape.Circle, Vector3.zero, 0f, 0f, 0f);

    public readonly PenShape Shape;
    public readonly Vector3 Centre;

    public readonly float HalfX;

    public readonly float HalfZ;

    public readonly float Yaw;

    public PenArea(PenShape shape, Vector3 centre, float halfX, float halfZ, float yaw)
    {
        Shape = shape;
        Centre = centre;
        HalfX = Mathf.Max(0f, halfX);
        // Circles and squares mirror HalfX into HalfZ. Negative sizes clamp to 0, which makes the
        // area None.
        HalfZ = shape == PenShape.Rectangle ? Mathf.Max(0f, halfZ) : HalfX;
        // A circle is the same at every rotation, so its yaw is dropped.
        Yaw = shape == PenShape.Circle ? 0f : yaw;
    }

    public bool IsNone => HalfX <= 0f || HalfZ <= 0f;

    /// <summary>
    /// For boxes this is the centre-to-corner distance: halves of 3 and 4 give 5.
    /// </summary>
    public float OuterRadius => Shape == PenShape.Circle ? HalfX : Mathf.Sqrt(HalfX * HalfX + HalfZ * HalfZ);

    public bool Contains(Vector3 p)
    {
        if (IsNone) return true;

        Vector3 d = p - Centre;
        d.y = 0f;

        if (Shape == PenShape.Circle) return d.sqrMagnitude <= HalfX * HalfX;

        // Rotating by -Yaw turns the offset into the pen's own axes, where the box is
        // axis-aligned.
        Vector3 local = Quaternion.Euler(0f, -Yaw, 0f) * d;
        return Mathf.Abs(local.x) <= HalfX && Mathf.Abs(local.z) <= HalfZ;
    }

    public float HowFarOutside(Vector3 p)
    {
        if (IsNone) return 0f;

        Vector3 d = p - Centre;
        d.y = 0f;

        if (Shape == PenShape.Circle) return Mathf.Max(0f, d.magnitude - HalfX);

        Vector3 local = Quaternion.Euler(0f, -Yaw, 0f) * d;
        float ax = Mathf.Max(0f, Mathf.Abs(local.x) - HalfX);
        float az = Mathf.Max(0f, Mathf.Abs(local.z) - HalfZ);
        // This is the distance to the nearest box point. For halves of 2 and a local point of (5,
        // 0, 6), ax is 3 and az is 4, so the result is 5; any point inside returns 0.
        return Mathf.Sqrt(ax * ax + az * az);
    }

    // a point on the perimeter, t in 0..1 going round
    public Vector3 PerimeterPoint(float t)
    {
        t = Mathf.Repeat(t, 1f);

        if (Shape == PenShape.Circle)
        {
            float a = t * Mathf.PI * 2f;
            return Centre + new Vector3(Mathf.Sin(a) * HalfX, 0f, Mathf.Cos(a) * HalfX);
        }
        else
        {
            float w = HalfX * 2f;
            float h = HalfZ * 2f;
            // u walks the perimeter 2(w+h). For a 4 by 2 box, t = 0.5 gives u = 6, which is 2 m
            // along the bottom edge from its right end.
            float u = t * (w + h) * 2f;
            Vector3 local;
            // The edges run in this order: the +Z edge from left to right, then the +X edge
            // downward, then the -Z edge from right to left, then the -X edge upward.
            if (u < w) local = new Vector3(-HalfX + u, 0f, HalfZ);
            else if (u < w + h) local = new Vector3(HalfX, 0f, HalfZ - (u - w));
            else if (u < w + w + h) local = new Vector3(HalfX - (u - w - h), 0f, -HalfZ);
            else local = new Vector3(-HalfX, 0f, -HalfZ + (u - w - w - h));
            // The local point is rotated back by +Yaw into world space.
            return Centre + Quaternion.Euler(0f, Yaw, 0f) * local;
        }
    }

    // plain English description, without the translation catalogue
    public string Describe()
    {
        if (IsNone) return "none";

        switch (Shape)
        {
            case PenShape.Square:
                return $"{HalfX * 2f:0.#}m square";
            case PenShape.Rectangle:
                return $"{HalfX * 2f:0.#} x {HalfZ * 2f:0.#}m pen";
            default:
                return $"{HalfX:0.#}m circle";
        }
    }

    // in-game sentence, translated where there's a translation to give
    public string DescribeLocal()
    {
        if (IsNone) return AFHText.L("$afh_pen_none");

        switch (Shape)
        {
            case PenShape.Square:
                return AFHText.L("$afh_pen_square", AFHText.N(HalfX * 2f, "0.#"));
            case PenShape.Rectangle:
                return AFHText.L("$afh_pen_rect", AFHText.N(HalfX * 2f, "0.#"), AFHText.N(HalfZ * 2f, "0.#"));
            default:
                return AFHText.L("$afh_pen_circle", AFHText.N(HalfX, "0.#"));
        }
    }
}
