using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// The shape of the pen a stone holds its livestock to.
    /// </summary>
    /// <remarks>
    /// <see cref="Circle"/> is value 0, and <see cref="global::AwayFromHome.LivestockPin"/>'s
    /// reader maps any unknown value to Circle.
    /// </remarks>
    public enum PenShape
    {
        Circle = 0,
        Square = 1,
        Rectangle = 2
    }

    /// <summary>
    /// One pen's footprint.
    /// </summary>
    /// <remarks>
    /// A plain value type carrying its own geometry, so every caller can be reasoned
    /// about without a stone to hand.
    /// </remarks>
    public readonly partial struct PenArea
    {
        // Circle: HalfX is the radius and HalfZ equals it. Square/Rectangle: half extents.
        public readonly float HalfX;
        // Degrees about +y. Meaningless for a circle, which stores 0.
        public readonly float Yaw;

        /// <summary>No pen: a length is zero. Callers test this before trusting anything else.</summary>
        public bool IsNone => HalfX <= 0f || HalfZ <= 0f;

        /// <summary>Radius of the bounding circle centred on <see cref="Centre"/>.</summary>
        /// For boxes this is the centre-to-corner distance: halves of 3 and 4 give 5.
        public float OuterRadius =>
            Shape == PenShape.Circle ? HalfX : Mathf.Sqrt(HalfX * HalfX + HalfZ * HalfZ);

        /// <summary>
        /// True when <paramref name="p"/> is on the pen, measured in 2D (vertical is not a
        /// leash dimension).
        /// </summary>
        public bool Contains(Vector3 p)
        {
            // An empty pen means no leash at all, which means "anywhere" rather than "nowhere".
            if (IsNone) return true;

            Vector3 d = p - Centre;
            // Height is dropped: only the ground-plane offset counts.
            d.y = 0f;

            if (Shape == PenShape.Circle)
                return d.sqrMagnitude <= HalfX * HalfX;

            // Into the pen's own axes (the inverse of the yaw that built it), then an
            // axis test. Inclusive like the circle's <=: a mover standing on the edge
            // is inside, not outside.
            // Rotating by -Yaw turns the offset into the pen's own axes, where the box is
            // axis-aligned.
            Vector3 local = Quaternion.Euler(0f, -Yaw, 0f) * d;
            return Mathf.Abs(local.x) <= HalfX && Mathf.Abs(local.z) <= HalfZ;
        }

        /// <summary>
        /// How far outside the pen <paramref name="p"/> is. Zero when inside.
        /// </summary>
        public float HowFarOutside(Vector3 p)
        {
            if (IsNone) return 0f;

            Vector3 d = p - Centre;
            d.y = 0f;

            // Example: a 10 m circle and a point 13 m out gives 3.
            if (Shape == PenShape.Circle)
                return Mathf.Max(0f, d.magnitude - HalfX);

            Vector3 local = Quaternion.Euler(0f, -Yaw, 0f) * d;
            float overX = Mathf.Max(0f, Mathf.Abs(local.x) - HalfX);
            float overZ = Mathf.Max(0f, Mathf.Abs(local.z) - HalfZ);
            // Distance to the nearest edge or corner. Example: halves 5 and 5, local point (7, 9)
            // gives sqrt(2²+4²)≈4.47. Inside on one axis leaves only the other.
            // This is the distance to the nearest box point. For halves of 2 and a local point of (5,
            // 0, 6), overX is 3 and overZ is 4, so the result is 5; any point inside returns 0.
            return Mathf.Sqrt(overX * overX + overZ * overZ);
        }

        /// <summary>
        /// A point ON the pen's boundary.
        /// </summary>
        /// <remarks>
        /// <paramref name="t"/> is a fraction of the way round, evenly spaced in distance:
        /// 0.5 opposite 0. On a circle 0 is due +Z.
        /// </remarks>
        // a point on the perimeter, t in 0..1 going round
        public Vector3 PerimeterPoint(float t)
        {
            // Wraps any t into [0, 1): 1.25 becomes 0.25, and -0.25 becomes 0.75.
            t = Mathf.Repeat(t, 1f);

            if (Shape == PenShape.Circle)
            {
                float angle = t * Mathf.PI * 2f;
                // Sin on x and cos on z put t=0 at +Z and t=0.25 at +X.
                return Centre + new Vector3(Mathf.Sin(angle) * HalfX, 0f, Mathf.Cos(angle) * HalfX);
            }

            // Walk the outline at uniform arc length. HalfX runs along this pen's local X.
            float width = HalfX * 2f;
            float depth = HalfZ * 2f;
            float perimeter = (width + depth) * 2f;
            // Starts at local (-HalfX, HalfZ) and walks +X first. Example: a 10 x 6 pen has
            // perimeter 32. t=0.5 gives d=16 and the point (5, -3), opposite the start.
            // d walks the perimeter, 2(width+depth). For a 4 by 2 box, t = 0.5 gives d = 6, which is 2 m
            // along the bottom edge from its right end.
            float d = t * perimeter;

            // The edges run in this order: the +Z edge from left to right, then the +X edge
            // downward, then the -Z edge from right to left, then the -X edge upward.
            Vector3 local;
            if (d < width)
                local = new Vector3(-HalfX + d,                            0f, HalfZ);
            else if (d < width + depth)
                local = new Vector3(HalfX,                                 0f, HalfZ - (d - width));
            else if (d < width + depth + width)
                local = new Vector3(HalfX - (d - width - depth),           0f, -HalfZ);
            else
                local = new Vector3(-HalfX,                                0f, -HalfZ + (d - width - depth - width));

            // Turned by +Yaw, the inverse of the -Yaw used in Contains.
            // The local point is rotated back by +Yaw into world space.
            return Centre + Quaternion.Euler(0f, Yaw, 0f) * local;
        }

        // A one-line label for logs -- "how big is my pen" is the whole question, and eight
        // decimal places answer it badly.
        // plain English description, without the translation catalogue
        public string Describe()
        {
            if (IsNone) return "none";
            // Squares and rectangles report full width. Circles report the radius: a 2 m
            // half-extent square reads "4m square".
            if (Shape == PenShape.Square) return (HalfX * 2f).ToString("0.#") + "m square";
            if (Shape == PenShape.Rectangle) return (HalfX * 2f).ToString("0.#") + " x " + (HalfZ * 2f).ToString("0.#") + "m pen";
            return HalfX.ToString("0.#") + "m circle";
        }
    }
}
