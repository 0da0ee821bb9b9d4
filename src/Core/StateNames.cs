/*
 * Shortens the game's state type names for the logs and for the Follow/Walking comparisons that
 * Decharmer and WalkWatchdog make; those constants must match the shortened form.
 */
namespace SpellBrigadeLamaPen.Core;

/// <summary>
/// The herding lamas' state class names: the full class is e.g.
/// <c>HerdingTargetFollowState</c> / <c>HerdingTargetWalkingState</c>.
/// <see cref="Short"/> reduces a runtime type name of the form
/// <c>HerdingTarget&lt;Name&gt;State</c> to <c>&lt;Name&gt;</c>; any other name is kept whole.
/// Engine-free.
/// </summary>
internal static class StateNames
{
    private const string Prefix = "HerdingTarget";
    private const string Suffix = "State";

    /// <summary>The state of a lama following the herders.</summary>
    public const string Follow = "Follow";

    /// <summary>
    /// The state a lama is sent into after its decharm.
    /// </summary>
    public const string Walking = "Walking";

    public static string Short(string? typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            return "none";
        }

        // Example: "HerdingTargetFollowState" has 24 characters, and 24 − 13 − 5 = 6, so
        // Substring(13, 6) gives "Follow". A bare "HerdingTargetState" has middle 0 and is kept
        // whole, and null or empty gives "none".
        var middle = typeName.Length - Prefix.Length - Suffix.Length;
        if (middle > 0 && typeName.StartsWith(Prefix, StringComparison.Ordinal) && typeName.EndsWith(Suffix, StringComparison.Ordinal))
        {
            return typeName.Substring(Prefix.Length, middle);
        }

        return typeName;
    }
}
