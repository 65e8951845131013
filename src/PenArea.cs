/*
 * Describes a pen's footprint on the ground, as a circle, square or rotated rectangle around a
 * centre, and ignores height. It answers whether a point is inside, how far outside it lies, and
 * where a point on the outline falls. It also gives English and translated descriptions. A
 * zero-sized area (None) means no limit: Contains accepts every point and HowFarOutside returns 0.
 */
using UnityEngine;

namespace AwayFromHome;

public readonly partial struct PenArea
{
    /// <summary>
    /// Both halves are 0, so IsNone is true.
    /// Zero extents, so IsNone is true.
    /// </summary>
    public static readonly PenArea None = new(PenShape.Circle, Vector3.zero, 0f, 0f, 0f);

    public readonly PenShape Shape;
    public readonly Vector3 Centre;

    public readonly float HalfZ;

    public PenArea(PenShape shape, Vector3 centre, float halfX, float halfZ, float yaw)
    {
        Shape = shape;
        Centre = centre;
        // Negative lengths clamp to 0, which makes the pen None.
        HalfX = Mathf.Max(0f, halfX);
        // Circles and squares mirror HalfX into HalfZ. Negative sizes clamp to 0, which makes the
        // area None.
        // Circle and Square ignore the halfZ argument and use HalfX.
        HalfZ = shape == PenShape.Rectangle ? Mathf.Max(0f, halfZ) : HalfX;
        // A circle is the same at every rotation, so its yaw is dropped.
        Yaw = shape == PenShape.Circle ? 0f : yaw;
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
