// Stand-in for Il2CppInterop and Il2CppSystem: type registration, the collected-wrapper flag and exception, Nullable_Unboxed.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public partial class ObjectCollectedException : Exception
    {
        public ObjectCollectedException(string message) : base(message) { }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed partial class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        internal static readonly HashSet<Type> registered = new();

        // Repeated registrations of one type are harmless.
        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        public bool WasCollected { get; internal set; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // PaladinBeam imports this namespace; nothing in it is called.
    public partial class Il2CppStructArray<T> where T : unmanaged { }
}

namespace Il2CppSystem
{
    public partial struct Nullable_Unboxed<T> where T : struct
    {
        public Nullable_Unboxed(T value) { Value = value; HasValue = true; }
        public bool HasValue { get; }
        public T Value { get; }
    }
}
