/*
 * Plain fields that LamaSnapshot fills and the Core rules read. Summary builds the text
 * LamaChanges compares, e.g. "Follow, in pen, charmed", adding ", not host" or ", despawning" only
 * when they apply.
 */
namespace SpellBrigadeLamaPen.Core;

/// <summary>
/// A plain copy of what the game holds on a herding lama, so the charm-vs-decharm decision can
/// be read without the engine. <see cref="SpellBrigadeLamaPen.Game.LamaSnapshot"/> fills
/// this in from a <c>HerdingTarget</c>.
/// </summary>
internal sealed class LamaInfo
{
    public int Id;
    public bool IsOwner;
    public bool InPen;
    public bool Charmed;
    public bool Despawning;

    public string State = "";

    public string Summary() =>
        $"{State}, {(InPen ? "in pen" : "outside")}, {(Charmed ? "charmed" : "not charmed")}"
        + (IsOwner ? "" : ", not host")
        + (Despawning ? ", despawning" : "");
}
