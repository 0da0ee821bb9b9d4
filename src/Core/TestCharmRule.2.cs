namespace Earlier.SpellBrigadeLamaPen.Core;

/// <summary>
/// Which lamas of a run the test key (Ctrl+2) charms. Only lamas still outside the pen are of
/// interest: a lama already inside is caught by the automatic path, charming it here as well
/// would only overlap the walk. Plain code, no il2cpp references.
/// </summary>
internal static class TestCharmRule
{
    public static bool ShouldCharm(LamaInfo lama)
    {
        // Already charmed lamas are skipped, so the Ctrl+2 count only includes lamas it actually
        // charmed.
        return lama.IsOwner && !lama.InPen && !lama.Charmed && !lama.Despawning;
    }
}
