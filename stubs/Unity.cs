/*
 * Stand-in for the Unity engine, a whole engine that is not rebuilt here: plain objects with
 * Unity's null rules, a transform with a position, behaviours, the unscaled clock, and the player
 * loop that the host drives frame by frame. With it, Netcode's NetworkBehaviour and the Input
 * System's keyboard, which the host sets for a frame. Only the members the mod and the game's
 * stand-in use.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// A live engine object. As in Unity, a destroyed one compares equal to null.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        private static int _lastId;

        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public Object() => Live.Add(this);

        public int GetInstanceID() => _id;

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new(Live.OfType<T>().ToArray());

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            Live.Remove(obj);
        }

        public static bool operator ==(Object? a, Object? b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? obj) => obj is Object other && this == other;

        public override int GetHashCode() => _id;

        private static bool IsNull(Object? obj) => obj is null || obj._destroyed;
    }

    public class Transform
    {
        public Vector3 position { get; set; }
    }

    public class Component : Object
    {
        public Transform transform { get; } = new();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && this != null;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr ptr)
        {
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The frames the host runs: what the engine's own loop does in a game.</summary>
    public static class PlayerLoop
    {
        /// <summary>Advances the clock by one frame and calls Update() on each live, enabled MonoBehaviour.</summary>
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            CallOnEach("Update");
        }

        /// <summary>Calls OnApplicationQuit() on each live MonoBehaviour, as a normal close does.</summary>
        public static void Quit() => CallOnEach("OnApplicationQuit");

        private static void CallOnEach(string message)
        {
            // Unity calls these by name, public or not; objects made during the call wait for the next one.
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            for (var i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];
                var method = behaviour.GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                if (method != null && behaviour.isActiveAndEnabled)
                {
                    method.Invoke(behaviour, null);
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    public class Keyboard
    {
        /// <summary>Null until the host makes a keyboard.</summary>
        public static Keyboard? current { get; set; }

        public KeyControl leftCtrlKey { get; } = new();
        public KeyControl rightCtrlKey { get; } = new();
        public KeyControl digit1Key { get; } = new();
        public KeyControl digit2Key { get; } = new();
    }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkBehaviour(IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>Whether this game owns the object; the host owns what it spawns.</summary>
        public bool IsOwner { get; set; }

        /// <summary>Whether this game is the server (the host).</summary>
        public bool IsServer { get; set; }

        public virtual void OnNetworkSpawn()
        {
        }
    }
}
