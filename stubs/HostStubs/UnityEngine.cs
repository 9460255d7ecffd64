// Stand-in for the Unity engine: objects, components with a frame loop the host drives, the
// clipboard, held keys, and TextMeshPro text. Nothing is rendered.
namespace UnityEngine
{
    using System.Reflection;
    using Il2CppInterop.Runtime.InteropTypes;

    public class Object : Il2CppObjectBase
    {
        public Object() : base(NextPointer())
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }

        public static void Destroy(Object obj)
        {
            // Unity destroys any object, delayed until after the current frame's updates; this
            // stub acts at once and only takes a MonoBehaviour out of the LateUpdate list.
            if (obj is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Remove(behaviour);
            }
        }
    }

    public class Component : Object
    {
        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }
    }

    public class Behaviour : Component
    {
        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled { get; set; } = true;
    }

    public class Collider : Behaviour
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();

        public MonoBehaviour(IntPtr pointer) : base(pointer) => Live.Add(this);

        /// <summary>One frame's LateUpdate on every live component, as the engine's player loop would.</summary>
        public static void RunLateUpdate()
        {
            // Unity skips LateUpdate on disabled behaviours; this stub calls it on every live one
            // whatever its enabled value.
            foreach (var behaviour in Live.ToArray())
            {
                behaviour.GetType()
                    .GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(behaviour, null);
            }
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public enum KeyCode
    {
        RightShift = 303,
        LeftShift = 304,
    }

    public static class Input
    {
        /// <summary>Keys the host holds down.</summary>
        public static readonly HashSet<KeyCode> Held = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }
}

namespace TMPro
{
    public class TextMeshPro : UnityEngine.Component
    {
        public string text { get; set; } = string.Empty;
    }
}
