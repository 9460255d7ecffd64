// Stand-in for Il2CppInterop's managed wrappers: a native pointer per object, a collected flag,
// TryCast, managed-only marking and the reference array. No native runtime lies behind them.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer = 0x1000;

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        public IntPtr Pointer { get; }

        /// <summary>Set by the host when the native object is gone.</summary>
        public bool WasCollected { get; set; }

        public static IntPtr NextPointer() => new(Interlocked.Add(ref _lastPointer, 0x10));

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T>
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}
