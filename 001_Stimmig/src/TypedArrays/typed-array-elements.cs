using System.Numerics;
using System.Runtime.InteropServices;

namespace TypedArrays;

/// The other half of a typed array: its elements one at a time, and a buffer made from values.
public abstract partial class TypedArray<TStored, TSeen, TSelf>
{
    /// An element by index, stored as TStored and seen as TSeen: a value too large for the stored type
    /// wraps as js's integer arrays do, and a double rounds to single precision in a Float32Array.
    public TSeen this[int index]
    {
        get => TSeen.CreateChecked(stored[index]);
        set => stored[index] = TStored.CreateTruncating(value);
    }

    /// A fresh buffer holding those values, each converted to the stored type.
    protected static ArrayBuffer holding(IEnumerable<TSeen> values)
    {
        var converted = values.Select(TStored.CreateTruncating).ToArray();
        return new(MemoryMarshal.AsBytes(converted.AsSpan()).ToArray());
    }
}
