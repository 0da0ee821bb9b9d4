/*
 * Copies a HerdingTarget's fields into an engine-free LamaInfo, so the Core rules can decide
 * without touching Il2Cpp objects. Read must run on the main thread, because each property read
 * crosses into the game.
 */
using Il2CppInterop.Runtime;
using SpellBrigadeLamaPen.Core;

namespace SpellBrigadeLamaPen.Game;

/// <summary>
/// Gets a <see cref="LamaInfo"/> out of a <see cref="HerdingTarget"/>:
/// - <c>.Id</c>            : GetInstanceID
/// - <c>.IsOwner</c>       : NetworkBehaviour.IsOwner
/// - <c>.InPen</c>         : <c>IsInZone</c>
/// - <c>.Charmed</c>       : <c>WillFollowHerders</c>
/// - <c>.Despawning</c>    : the <c>isDespawning</c> field
/// - <c>.State</c>         : <c>currentState</c>, a HerdingTargetBaseState
/// </summary>
internal static class LamaSnapshot
{
    public static LamaInfo Read(HerdingTarget target)
    {
        // The field is typed as the base state, so the concrete state comes from its Il2Cpp type
        // name. A null state becomes "none" through StateNames.Short.
        HerdingTargetBaseState? state = target.currentState;

        return new LamaInfo
        {
            Id = target.GetInstanceID(),
            IsOwner = target.IsOwner,
            InPen = target.IsInZone,
            Charmed = target.WillFollowHerders,
            Despawning = target.isDespawning,
            State = StateNames.Short(state?.GetIl2CppType().Name),
        };
    }
}
