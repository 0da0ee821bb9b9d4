using System;

namespace Earlier.SpellBrigadeLamaPen.Core;

/// <summary>
/// Turns a game type name into the short word used in logs: "HerdingTargetWalkingState"
/// becomes "Walking". No il2cpp references here, so it is trivial to unit test.
/// </summary>
internal static class StateNames
{
    private const string Prefix = "HerdingTarget";
    private const string Suffix = "State";

    /// <summary>
    /// These must match what Short returns, because callers compare state strings against them.
    /// </summary>
    public const string Follow = "Follow";
    public const string Walking = "Walking";

    public static string Short(string? typeName)
    {
        if (string.IsNullOrEmpty(typeName))
            return "none";
        // cut is the length of the middle part. Requiring it above zero keeps a bare
        // "HerdingTargetState" as it is instead of turning it into an empty name.
        int cut = typeName.Length - Prefix.Length - Suffix.Length;
        if (cut > 0 && typeName.StartsWith(Prefix, StringComparison.Ordinal) && typeName.EndsWith(Suffix, StringComparison.Ordinal))
            return typeName.Substring(Prefix.Length, cut);
        return typeName;
    }
}
