/*
 * FlatPoint holds an x and z pair, and PenSpot.Pick turns the lama's position, the pen center and
 * two random values into a target spot on the ground.
 */
#nullable enable

namespace SpellBrigadeLamaPen.Core;

/// <summary>
/// A point on the pen's ground (x and z only; the lama keeps its own height).
/// </summary>
internal struct FlatPoint
{
    public float X;
    public float Z;

    public FlatPoint(float x, float z)
    {
        X = x;
        Z = z;
    }
}

/// <summary>
/// Where a decharmed lama walks: inside the pen, 15–45 % of the pen radius from the pen center,
/// with the deviation angle measured from the line the lama is standing on (pen center to lama),
/// at most 60 degrees either way. So each lama ends up on its own side of the pen center,
/// spread out and kept off the center and off the edge. Engine-free.
/// </summary>
internal static class PenSpot
{
    public const float MinFraction = 0.15f;
    public const float MaxFraction = 0.45f;

    public const float MaxTurnDegrees = 60f;

    public static FlatPoint Pick(FlatPoint lama, FlatPoint center, float penRadius,
        float distanceRandom, float turnRandom)
    {
        var dx = lama.X - center.X;
        var dz = lama.Z - center.Z;
        var len = MathF.Sqrt(dx * dx + dz * dz);
        // A lama standing on the center has no direction, so the +x axis is used instead.
        if (len < 0.001f)
        {
            dx = 1f;
            dz = 0f;
            len = 1f;
        }

        // turnRandom 0 gives -60°, 0.5 gives 0° and 1 gives +60°. Example: lama at (10, 0), center
        // (0, 0), radius 10, distanceRandom 0.5 gives dist = 10 × (0.15 + 0.30 × 0.5) = 3. Then
        // turnRandom 0.5 gives (3, 0), and turnRandom 1 gives about (1.5, 2.6). The rotation keeps
        // the unit length, so the spot is always exactly dist from the center.
        var angle = (Clamp01(turnRandom) * 2f - 1f) * MaxTurnDegrees * MathF.PI / 180f;
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        var ux = dx / len;
        var uz = dz / len;

        var dist = penRadius * (MinFraction + (MaxFraction - MinFraction) * Clamp01(distanceRandom));
        return new FlatPoint(center.X + (ux * cos - uz * sin) * dist,
            center.Z + (ux * sin + uz * cos) * dist);
    }

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
