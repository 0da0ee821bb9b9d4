namespace Earlier.SpellBrigadeLamaPen.Core;

/// <summary>
/// Decides whether we should decharm a lama. Plain code, no il2cpp references, so it can be
/// unit tested right way.
/// </summary>
internal static class DecharmRule
{
    /// <summary>
    /// True when the host sees a lama standing inside the pen that still has the charm on.
    /// <paramref name="alreadyDecharmed"/> is the lamas we already decharmed; it does no good
    /// to hit the same lama twice.
    /// </summary>
    public static bool ShouldDecharm(LamaInfo lama, bool alreadyDecharmed)
    {
        // alreadyDecharmed stops a second decharm of the same lama, even if it reads charmed again
        // on a later heartbeat.
        return lama.IsOwner && lama.InPen && lama.Charmed && !lama.Despawning && !alreadyDecharmed;
    }
}
