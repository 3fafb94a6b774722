// Stand-in for Il2CppInterop's array wrappers (Il2CppInterop.Runtime.InteropTypes.Arrays): plain
// managed arrays behind the members the plug-in calls.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppArrayBase<T>
{
    private protected readonly T[] items;

    private protected Il2CppArrayBase(T[] items) => this.items = items;

    public int Length => items.Length;

    public T this[int index]
    {
        get => items[index];
        internal set => items[index] = value;
    }

    public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
}

public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    public Il2CppStructArray(long size) : base(new T[size]) { }

    /// <summary>
    /// This stub keeps the given array itself, so later writes to it show through; Il2CppInterop
    /// copies the elements into a new IL2CPP array.
    /// </summary>
    public Il2CppStructArray(T[] items) : base(items) { }

    public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
}

public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
{
    public Il2CppReferenceArray(T[] items) : base(items) { }
}

public sealed class Il2CppStringArray : Il2CppArrayBase<string>
{
    public Il2CppStringArray(string[] items) : base(items) { }
}
