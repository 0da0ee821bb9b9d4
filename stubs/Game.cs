/*
 * Stand-in for the game itself (its classes live in the global namespace): a plain version of only
 * what the mod reads and calls, plus the little the host needs to play the game's part: a run's
 * director, a herding objective with its pen, its lamas, and its end. Pen, charm, states and walk
 * are plain fields; there is no AI, no path finding and no network.
 */
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum Objective
{
    Herding = 10,
}

public interface IAmObjective
{
}

public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
{
    public NetworkSingleton(IntPtr ptr) : base(ptr) => Instance = (T)this;

    /// <summary>The last one made; null outside a run.</summary>
    public static T? Instance { get; private set; }
}

/// <summary>The run's director: there is one in a run, and the host's is the server.</summary>
public class ObjectiveDirector : NetworkSingleton<ObjectiveDirector>
{
    public ObjectiveDirector(IntPtr ptr) : base(ptr)
    {
    }

    public IAmObjective? ActiveObjective { get; set; }

    /// <summary>Starts a herding objective; the game starts nothing for the others here.</summary>
    public IAmObjective? StartObjective(Objective objective)
    {
        if (objective != Objective.Herding)
        {
            return null;
        }

        var herd = new HerdingObjectiveManager(IntPtr.Zero) { IsServer = IsServer, Director = this };
        ActiveObjective = herd;
        herd.OnNetworkSpawn();
        return herd;
    }
}

/// <summary>A herding objective: its position is the pen's centre.</summary>
public class HerdingObjectiveManager : NetworkBehaviour, IAmObjective
{
    public static float ZoneRadius = 10f;

    public bool isDespawning;
    public Il2CppSystem.Collections.Generic.List<HerdingTarget>? currentHerdingTargets;

    private float? _destroyAt;

    public HerdingObjectiveManager(IntPtr ptr) : base(ptr)
    {
    }

    public ObjectiveDirector? Director { get; set; }

    /// <summary>Kept out of line, so that a patch on it runs whenever the objective spawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn() => currentHerdingTargets = new Il2CppSystem.Collections.Generic.List<HerdingTarget>();

    /// <summary>A lama of this objective appears at (x, z); the host owns it.</summary>
    public HerdingTarget SpawnHerdingTarget(float x, float z)
    {
        var lama = new HerdingTarget(IntPtr.Zero) { IsOwner = IsServer, Pen = this };
        lama.transform.position = new Vector3(x, 0f, z);
        currentHerdingTargets!.Add(lama);
        return lama;
    }

    /// <summary>The objective ends: despawning at once, gone one second of play later.</summary>
    public void End()
    {
        isDespawning = true;
        if (Director != null && ReferenceEquals(Director.ActiveObjective, this))
        {
            Director.ActiveObjective = null;
        }

        _destroyAt = Time.unscaledTime + 1f;
    }

    public void Update()
    {
        if (Time.unscaledTime >= _destroyAt)
        {
            Destroy(this);
        }
    }
}

public class HerdingTarget : NetworkBehaviour
{
    public HerdingTargetBaseState? currentState = new HerdingTargetIdleState();
    public bool isDespawning;

    private readonly HerdingTargetAnimationPlayer _animation = new();

    public HerdingTarget(IntPtr ptr) : base(ptr)
    {
    }

    public HerdingObjectiveManager? Pen { get; set; }

    public bool WillFollowHerders { get; private set; }

    /// <summary>Where WalkTowards last sent it; null until then.</summary>
    public Vector3? WalkingTo { get; private set; }

    public bool IsInZone
    {
        get
        {
            var zone = GetZonePosition();
            var dx = transform.position.x - zone.x;
            var dz = transform.position.z - zone.z;
            return dx * dx + dz * dz <= HerdingObjectiveManager.ZoneRadius * HerdingObjectiveManager.ZoneRadius;
        }
    }

    public Vector3 GetZonePosition() => Pen == null ? default : Pen.transform.position;

    /// <summary>True is the charm: the lama follows the herders.</summary>
    public void SetWillFollowHerders(bool follow)
    {
        WillFollowHerders = follow;
        if (follow)
        {
            currentState = new HerdingTargetFollowState();
        }
    }

    /// <summary>Virtual only so that a test's lama can refuse to walk.</summary>
    public virtual void TransitionToWalkingState() => currentState = new HerdingTargetWalkingState();

    public void TransitionToIdleState() => currentState = new HerdingTargetIdleState();

    public void WalkTowards(Vector3 to) => WalkingTo = to;

    public HerdingTargetAnimationPlayer GetAnimationPlayer() => _animation;
}

public class HerdingTargetAnimationPlayer : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    /// <summary>Whether the heart shows.</summary>
    public bool IsLoving { get; private set; }

    public void SetIsLoving(bool loving) => IsLoving = loving;
}

public class HerdingTargetBaseState : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
}

public class HerdingTargetIdleState : HerdingTargetBaseState
{
}

public class HerdingTargetFollowState : HerdingTargetBaseState
{
}

public class HerdingTargetWalkingState : HerdingTargetBaseState
{
    public Vector3 targetPosition;
}
