using Il2CppInterop.Runtime;
using Earlier.SpellBrigadeLamaPen.Core;

namespace Earlier.SpellBrigadeLamaPen.Game;

/// <summary>
/// Takes one read-only picture of a lama. Nothing here ever changes the game.
/// </summary>
internal static class LamaSnapshot
{
    public static LamaInfo Read(HerdingTarget target)
    {
        // Before the lama has a state this is null, which Short turns into "none".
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
