// Stand-in for the IL2CPP interop layer and UnityEngine, which can't be had here: a managed object
// plays the native one, with a pointer of its own.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;

        /// <summary>The native object's address: non-zero and unique to each object.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _lastPointer) * 16);

        /// <summary>The object as T, or null when it isn't one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace UnityEngine
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }
}
