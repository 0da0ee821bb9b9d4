/*
 * Decides whether Visit should decharm a lama: it must be owned here, in the pen, charmed, not
 * despawning, and not yet decharmed for this objective.
 */
namespace SpellBrigadeLamaPen.Core;

/// <summary>
/// When the decharm runs for a lama: one decharm per lama per objective.
/// </summary>
internal static class DecharmRule
{
    public static bool ShouldDecharm(LamaInfo lama, bool alreadyDecharmed)
    {
        if (!lama.IsOwner || !lama.InPen || !lama.Charmed || lama.Despawning)
        {
            return false;
        }

        return !alreadyDecharmed;
    }
}
