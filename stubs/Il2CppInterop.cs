// Stand-in for Il2CppInterop (the runtime that wraps IL2CPP objects for managed code): each object
// lives once, under a unique non-zero Pointer, and every wrapper made for that pointer reads and
// writes the same state. Unity objects keep their state here, so `new TextMeshPro(ptr)`, Cast<T>()
// and TryCast<T>() all reach the one object.
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private sealed class Native
        {
            internal Type Type;
            internal Il2CppObjectBase Instance;
            internal Dictionary<string, object> Fields = new();
            internal bool Destroyed;
        }

        private static readonly Dictionary<IntPtr, Native> natives = new();
        private static long last = 0x10000;
        private readonly Native native;

        public IntPtr Pointer { get; }

        // A new object of this wrapper's own type.
        protected Il2CppObjectBase()
        {
            Pointer = Allocate(GetType());
            native = natives[Pointer];
            native.Instance = this;
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            if (!natives.TryGetValue(pointer, out native))
                throw new NullReferenceException($"No object at 0x{pointer:X}");
            Pointer = pointer;
            native.Instance ??= this;
        }

        internal static IntPtr Allocate(Type type, Dictionary<string, object> fields = null)
        {
            var pointer = (IntPtr)Interlocked.Add(ref last, 16);
            natives[pointer] = new Native { Type = type, Fields = fields ?? new() };
            return pointer;
        }

        // The object as the one managed instance that runs it (what the player loop calls).
        internal Il2CppObjectBase Instance => native.Instance;
        internal bool Destroyed { get => native.Destroyed; set => native.Destroyed = value; }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (!typeof(T).IsAssignableFrom(native.Type)) return null;
            return this as T ?? native.Instance as T ?? (T)Activator.CreateInstance(typeof(T), Pointer);
        }

        public T Cast<T>() where T : Il2CppObjectBase =>
            TryCast<T>() ?? throw new InvalidCastException($"{native.Type.Name} is not a {typeof(T).Name}");

        private protected T Get<T>(T fallback = default, [CallerMemberName] string name = null) =>
            native.Fields.TryGetValue(name, out var value) ? (T)value : fallback;

        private protected void Set<T>(T value, [CallerMemberName] string name = null) => native.Fields[name] = value;

        // A copy of this object's state under a new pointer; references are remapped by the caller.
        private protected Il2CppObjectBase Copy() =>
            (Il2CppObjectBase)Activator.CreateInstance(native.Type, Allocate(native.Type, new(native.Fields)));

        private protected void Remap(Func<object, object> map)
        {
            foreach (var key in native.Fields.Keys.ToArray()) native.Fields[key] = map(native.Fields[key]);
        }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        // The IL2CPP delegate type is built around the managed one.
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class =>
            (T)Activator.CreateInstance(typeof(T), @delegate);
    }
}

namespace Il2CppSystem
{
    public sealed class Action<T>
    {
        private readonly Delegate target;

        public Action(Delegate target) => this.target = target;

        public void Invoke(T value) => target.DynamicInvoke(value);
    }
}
