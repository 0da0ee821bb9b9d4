namespace Earlier.SpellBrigadeLamaPen.Core;

/// <summary>
/// What the mod needs to know about one lama: which object it is, whether
/// this game instance is allowed to change it, whether it is standing inside the
/// herding pen, whether it still has the charm (the flag that makes it walk to
/// you) and what it is doing right now. Plain code, no il2cpp references, so the
/// rules can be unit tested without the game.
/// </summary>
internal sealed class LamaInfo
{
    /// <summary>The game's own instance id for the lama.</summary>
    public int Id;

    /// <summary>True on the machine that owns the AI (the host/server of the run).</summary>
    public bool IsOwner;

    /// <summary>From the lama's own zone check.</summary>
    public bool InPen;

    /// <summary>The charm flag: true while the lama still follows you.</summary>
    public bool Charmed;

    /// <summary>True when the lama is on its way off; the game is itself taking it away.</summary>
    public bool Despawning;

    /// <summary>The short state name, such as "Walking" or "Idle", or "none" when there is no state yet.</summary>
    public string State = "";

    /// <summary>
    /// Example: "Walking, in pen, not charmed". ", not host" and ", despawning" are only added when
    /// they apply. LamaChanges compares these strings, so a field left out here never shows up as a
    /// change.
    /// </summary>
    public string Summary()
    {
        return State + ", " + (InPen ? "in pen" : "outside") + ", " + (Charmed ? "charmed" : "not charmed")
             + (IsOwner ? "" : ", not host")
             + (Despawning ? ", despawning" : "");
    }
}
