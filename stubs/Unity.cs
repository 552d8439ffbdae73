// Stand-in for the Unity engine (UnityEngine, Unity.Collections) and Il2CppInterop's delegate
// conversion: just enough of an engine to keep components and run frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>Il2CppInterop wraps each native object through this constructor.</summary>
        public MonoBehaviour(IntPtr pointer) => Pointer = pointer;

        /// <summary>The native object's address: tells two objects apart.</summary>
        public IntPtr Pointer { get; }
    }

    public static class Time
    {
        /// <summary>Seconds since the start, unaffected by the game's time scale.</summary>
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The engine's player loop: keeps the live components and runs frames.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> components = new();
        private static long lastPointer;

        /// <summary>The loop's EarlyUpdate stage, where Netcode takes in what has arrived.</summary>
        public static event Action EarlyUpdate;

        public static IntPtr NewPointer() => new(++lastPointer);

        public static void Add(MonoBehaviour component) => components.Add(component);

        /// <summary>Moves unscaledTime on by the seconds given, then calls each component's Update.</summary>
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            EarlyUpdate?.Invoke();
            foreach (var component in components.ToArray())
                component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, null);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>A delegate of type T over the same method and target.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}
