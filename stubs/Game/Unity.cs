/*
 * Stand-in for the parts of Unity (UnityEngine), Il2CppInterop and Il2CppSystem that the plugin
 * calls. The host program (stubs/Host) drives it: it presses keys for one frame, advances the frame
 * clock and updates the components that plugins add.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>Unity's key codes, with Unity's numbers, for the keys the host offers.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>The keys that went down this frame; the host presses them and clears them after the frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new();

        public static bool GetKeyDown(KeyCode key) { lock (Down) return Down.Contains(key); }

        public static void Press(KeyCode key) { lock (Down) Down.Add(key); }

        public static void EndFrame() { lock (Down) Down.Clear(); }
    }

    /// <summary>The frame clock, advanced by <see cref="PlayerLoop.RunFrame"/>.</summary>
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>A component: Unity calls its private Update once a frame.</summary>
    public class MonoBehaviour
    {
        public MonoBehaviour(IntPtr pointer) { }
    }

    /// <summary>One frame of the player loop: the clock, then every added component's Update.</summary>
    public static class PlayerLoop
    {
        public static readonly List<MonoBehaviour> Components = new();

        public static void RunFrame()
        {
            Time.frameCount++;
            foreach (var component in Components.ToArray())
                component.GetType().GetMethod("Update", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.Invoke(component, null);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public sealed class Camera
    {
    }

    /// <summary>
    /// A rectangle on a screen-space canvas: its size, its pivot as a fraction of that size, and
    /// where the pivot sits on the screen (pixels, y up).
    /// </summary>
    public sealed class RectTransform(Vector2 size, Vector2 pivotFraction, Vector2 screenPosition)
    {
        public Rect rect => new(-pivotFraction.x * size.x, -pivotFraction.y * size.y, size.x, size.y);
        public Vector2 pivot => pivotFraction;
        public Vector2 position => screenPosition;
    }

    public static class RectTransformUtility
    {
        /// <summary>A screen-space canvas has no camera: the local point is the offset from the pivot.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera? cam,
            out Vector2 localPoint)
        {
            localPoint = new Vector2(screenPoint.x - rect.position.x, screenPoint.y - rect.position.y);
            return true;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers a managed type with the IL2CPP runtime; AddComponent refuses any type not registered.</summary>
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class { lock (Registered) Registered.Add(typeof(T)); }
    }
}

namespace Il2CppSystem
{
    /// <summary>The IL2CPP runtime's own delegate type, as Unity's APIs take it.</summary>
    public sealed class Action<T>(System.Action<T> run)
    {
        public void Invoke(T value) => run(value);
    }
}
