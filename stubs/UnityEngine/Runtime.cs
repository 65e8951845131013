// Stand-in for UnityEngine's runtime services (not the real engine): Time, Input, KeyCode, Debug,
// coroutine yield types, Physics (raycasts against BoxColliders), Rigidbody, SystemInfo, SceneManager.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Simulated clocks: both advance only through StandIn.Frames, at a time scale of 1, so a run is repeatable.
    /// </summary>
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static partial class Debug
    {
        public static void Log(object message) => StandIn.Log.Write("Info", "Unity Log", message);
        public static void LogError(object message) => StandIn.Log.Write("Error", "Unity Log", message);
        public static void LogException(Exception exception) => StandIn.Log.Write("Error", "Unity Log", exception);
    }

    public static partial class Screen
    {
        /// <summary>
        /// These are settable here and stay fixed unless set. In Unity both are read-only and
        /// report the real screen or window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public partial struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public partial class Collider : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        /// <summary>Ray test in the collider's own space; false when this shape does not take rays.</summary>
        internal virtual bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            // A collider that does not override this is never hit by Physics.Raycast in this stub.
            // In Unity, sphere, capsule and mesh colliders take rays too.
            distance = 0f;
            normal = Vector3.up;
            return false;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + dir) - o;
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (a > b) { float s = a; a = b; b = s; }
                if (a > near) { near = a; axis = i; }
                far = Math.Min(far, b);
                if (near > far) return false;
            }
            if (far < 0f) return false;
            // A ray that starts inside the box hits it at distance 0, because the negative near
            // value is clamped to 0. Unity's raycasts do not detect a collider that contains the
            // ray's origin.
            Vector3 localHit = o + d * Math.Max(near, 0f);
            distance = (t.TransformPoint(localHit) - origin).magnitude;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = t.TransformDirection(n).normalized;
            return true;
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>Rays hit the enabled, non-trigger BoxColliders on active objects whose layer is in the mask.</summary>
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (GameObject go in Frames.LiveObjects)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    // UseGlobal is treated like Ignore here, so triggers are hit only with
                    // Collide. In Unity, UseGlobal follows Physics.queriesHitTriggers, which is
                    // true by default.
                    if (!c.enabled || (c.isTrigger && queryTriggerInteraction != QueryTriggerInteraction.Collide)) continue;
                    if (c.Intersect(origin, dir, out float d, out Vector3 n) && d <= best)
                    {
                        best = d;
                        found = true;
                        hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
                    }
                }
            }
            return found;
        }
    }

    public static partial class SystemInfo
    {
        /// <summary>No graphics device here, as on a dedicated server.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.SceneManagement
{
    // Only the namespace is needed (src/KeeperManager.cs has `using UnityEngine.SceneManagement;`), and an
    // assembly has a namespace only through a type in it.
    public static partial class SceneManager
    {
    }
}
