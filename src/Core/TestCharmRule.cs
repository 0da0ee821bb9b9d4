namespace SpellBrigadeLamaPen.Core;

/// <summary>
/// The developer <c>Ctrl+2</c> hotkey (<see cref="ModConfig.TestHotkeys"/> setting): charms the
/// charmable lamas of the running herding objective. Engine-free.
/// </summary>
internal static class TestCharmRule
{
    /// <summary>
    /// Owned by this client, outside the pen, not despawning, and not charmed already.
    /// </summary>
    public static bool ShouldCharm(LamaInfo lama) =>
        lama.IsOwner && !lama.InPen && !lama.Charmed && !lama.Despawning;
}
