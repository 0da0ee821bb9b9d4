using MathF = System.MathF;

namespace Earlier.SpellBrigadeLamaPen.Core;

/// <summary>
/// A point on the ground plane (x and z).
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
/// The spot a decharmed lama walks to, so a whole group does not pile into one square metre.
/// Plain code, no il2cpp references.
///
/// The direction is the lama's own straight line from the middle of the pen, turned by up to 60
/// degrees either way, and how far along it is 15 to 45 percent of the pen's radius.
/// A lama already standing in the middle has no own direction, so a fixed one is used;
/// the turn is still random so several lamas in the middle do not all go the same way.
///
/// This picks a spot and nothing else.
/// </summary>
internal static class PenSpot
{
    /// <summary>
    /// Fractions of the radius: with a radius of 10 the spot lies 1.5 to 4.5 from the middle, well
    /// inside the edge.
    /// </summary>
    public const float MinFraction = 0.15f;
    public const float MaxFraction = 0.45f;

    /// <summary>
    /// The largest turn either way, so a pile of lamas spreads instead of arriving on the same line.
    /// </summary>
    public const float MaxTurnDegrees = 60f;

    /// <summary>
    /// A spot for a lama standing at <paramref name="lama"/>: along its own line from
    /// <paramref name="center"/> at a random distance from 15 to 45 percent of the pen radius, turned up to
    /// <see cref="MaxTurnDegrees"/> either way.
    /// <paramref name="distanceRandom"/> and <paramref name="turnRandom"/> are both in [0, 1].
    /// </summary>
    public static FlatPoint Pick(FlatPoint lama, FlatPoint center, float penRadius,
        float distanceRandom, float turnRandom)
    {
        float dx = lama.X - center.X;
        float dz = lama.Z - center.Z;
        float len = MathF.Sqrt(dx * dx + dz * dz);
        // Below this length, dividing by len would give a wild or infinite direction.
        if (len < 0.001f)
        {
            // Standing in the middle: there is no own direction to continue, so use a fixed one.
            dx = 1f;
            dz = 0f;
            len = 1f;
        }

        // turnRandom 0 gives -60 degrees, 0.5 gives 0 and 1 gives +60. The value is converted to
        // radians for Cos and Sin.
        float turn = (Clamp01(turnRandom) * 2f - 1f) * MaxTurnDegrees * MathF.PI / 180f;
        float cos = MathF.Cos(turn);
        float sin = MathF.Sin(turn);
        float ux = dx / len;
        float uz = dz / len;

        // Example: radius 10 and distanceRandom 0.5 give 10 * (0.15 + 0.30 * 0.5) = 3.
        float distance = penRadius * (MinFraction + (MaxFraction - MinFraction) * Clamp01(distanceRandom));

        // Rotates the unit direction by turn in the x-z plane. The distance is measured from the
        // center, not from the lama, so a lama standing beyond 45 percent walks inward.
        return new FlatPoint(
            center.X + (ux * cos - uz * sin) * distance,
            center.Z + (ux * sin + uz * cos) * distance);
    }

    /// <summary>
    /// Keeps out-of-range randoms from pushing the spot past 45 percent or the turn past 60
    /// degrees.
    /// </summary>
    private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
}
