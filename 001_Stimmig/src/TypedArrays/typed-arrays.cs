using System.Collections;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using JavaScriptInterop;

namespace TypedArrays;

/// A byte buffer — the one buffer its typed arrays read and write.
[External]
public sealed class ArrayBuffer
{
    /// The bytes by reference, shared by every typed array over this buffer.
    internal readonly byte[] bytes;

    /// A zeroed buffer of that many bytes.
    public ArrayBuffer(int length) => bytes = new byte[length];

    /// <summary>
    /// This wraps the array itself, not a copy, so whoever passes it must not keep writing to it.
    /// </summary>
    internal ArrayBuffer(byte[] bytes) => this.bytes = bytes;

    /// The number of bytes.
    public int byteLength => bytes.Length;

    /// A copy of the bytes from begin up to end, clamped into reach.
    public ArrayBuffer slice(int begin, int end)
    {
        // A begin below zero counts as zero. The end is clamped to at least begin, so slice(6, 2)
        // gives an empty buffer rather than throwing.
        var at = Math.Clamp(begin, 0, bytes.Length);
        // The range makes a copy, so the new buffer shares no bytes with this one.
        return new(bytes[at..Math.Clamp(end, at, bytes.Length)]);
    }
}

/// A typed array's shared shape — a window onto its ArrayBuffer's bytes, its elements stored at
/// TStored (the value plain numbers in .cs become on their way in) and seen as TSeen (the value plain
/// numbers come back out as), which differ only for Float32Array's single precision against the
/// double the code means. A .cs array over the same values — js's TypedArray.from([...]) — is what
/// js means by such an array, equal to it by index throughout.
[External]
public abstract partial class TypedArray<TStored, TSeen, TSelf>(ArrayBuffer buffer, int byteOffset, int length) : IEnumerable<TSeen>
    where TStored : unmanaged, INumber<TStored>
    where TSeen : INumber<TSeen>
    where TSelf : TypedArray<TStored, TSeen, TSelf>
{
    /// The bytes one element of TStored stands for.
    protected static int size => Unsafe.SizeOf<TStored>();

    /// A whole new one of this type over a buffer from the byte on — the kind of its bytes preserved,
    /// which js's slice's copy goes back through the constructors indirectly to preserve too.
    protected abstract TSelf over(ArrayBuffer buffer, int byteOffset, int length);

    /// The buffer behind the array.
    public ArrayBuffer buffer { get; } = buffer;

    /// Where the array's bytes begin.
    public int byteOffset { get; } = byteOffset;

    /// Elements in the array.
    public int length { get; } = length;

    /// The elements in their stored type, as they sit in the buffer.
    Span<TStored> stored => MemoryMarshal.Cast<byte, TStored>(buffer.bytes.AsSpan(byteOffset, length * size));

    /// A window into the same buffer over the elements from begin up to end, clamped into reach.
    public TSelf subarray(int begin, int end)
    {
        // Indices are in elements and become bytes here. A Float32Array at byteOffset 8 asked for
        // subarray(2, 5) gives byteOffset 16 and length 3.
        var at = Math.Clamp(begin, 0, length);
        return over(buffer, byteOffset + (at * size), Math.Clamp(end, at, length) - at);
    }

    /// A window onto the same buffer from begin to the end.
    public TSelf subarray(int begin) => subarray(begin, length);

    /// A copy of the elements from begin up to end, clamped, in a fresh buffer.
    public TSelf slice(int begin, int end)
    {
        var window = subarray(begin, end);
        // The window's bytes are copied into a buffer of their own. The result starts at offset
        // zero, and later writes to either array don't reach the other.
        return over(new(MemoryMarshal.AsBytes(window.stored).ToArray()), 0, window.length);
    }

    /// A copy of every element in a fresh buffer.
    public TSelf slice() => slice(0, length);

    /// Takes the elements from source into this one — js's set over a typed array — memmove between
    /// same-typed arrays.
    public void set(TSelf source, int offset = 0) => source.stored.CopyTo(stored[offset..]);

    /// The same from a .cs array, every value converted to this typed array's.
    public void set(IReadOnlyList<TSeen> source, int offset = 0)
    {
        // Each value goes through the indexer one at a time. The loop runs to the source's end,
        // not this array's.
        for (var index = 0; index < source.Count; index += 1)
        {
            this[offset + index] = source[index];
        }
    }

    /// The elements in order, as converted — js's iteration.
    public IEnumerator<TSeen> GetEnumerator()
    {
        for (var index = 0; index < length; index += 1)
        {
            // Each element is read through the indexer as the step comes, so writes to the buffer
            // during iteration show in later elements.
            yield return this[index];
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// Twenty-four-bit-precision floats — js's Float32Array, single precision stored and double seen, so
/// that values converge where js's converge and otherwise differ in their last places just as js's do.
[External]
public sealed class Float32Array : TypedArray<float, double, Float32Array>
{
    /// An integral length, elements zeroed.
    public Float32Array(int length) : base(new(length * size), 0, length) { }

    /// A window onto a buffer from its start to its end.
    public Float32Array(ArrayBuffer buffer) : base(buffer, 0, buffer.byteLength / size) { }

    /// An array holding those values, each converted to single precision — which js's `from`d
    /// float32 arrays do on the way in.
    public Float32Array(IEnumerable<double> values) : this(holding(values)) { }

    /// A window of an existing buffer over its own bytes.
    Float32Array(ArrayBuffer buffer, int byteOffset, int length) : base(buffer, byteOffset, length) { }

    /// <summary>
    /// The result shares whatever buffer it is given: subarray passes this array's own buffer,
    /// while slice passes a fresh copy.
    /// </summary>
    protected override Float32Array over(ArrayBuffer buffer, int byteOffset, int length) => new(buffer, byteOffset, length);
}

/// Double-precision floats — a plain double in .cs, the precision it already has.
[External]
public sealed class Float64Array : TypedArray<double, double, Float64Array>
{
    /// An integral length, elements zeroed.
    public Float64Array(int length) : base(new(length * size), 0, length) { }

    /// A window onto a buffer from its start to its end.
    public Float64Array(ArrayBuffer buffer) : base(buffer, 0, buffer.byteLength / size) { }

    /// An array holding those values.
    public Float64Array(IEnumerable<double> values) : this(holding(values)) { }

    /// A window of an existing buffer over its own bytes.
    Float64Array(ArrayBuffer buffer, int byteOffset, int length) : base(buffer, byteOffset, length) { }

    /// <summary>
    /// This has the same contract as the other kinds: the window shares the buffer it is handed.
    /// </summary>
    protected override Float64Array over(ArrayBuffer buffer, int byteOffset, int length) => new(buffer, byteOffset, length);
}

/// Sixteen-bit signed integers — js's Int16Array.
[External]
public sealed class Int16Array : TypedArray<short, int, Int16Array>
{
    /// An integral length, elements zeroed.
    public Int16Array(int length) : base(new(length * size), 0, length) { }

    /// A window onto a buffer from its start to its end.
    public Int16Array(ArrayBuffer buffer) : base(buffer, 0, buffer.byteLength / size) { }

    /// An array holding those values.
    public Int16Array(IEnumerable<int> values) : this(holding(values)) { }

    /// A window of an existing buffer over its own bytes.
    Int16Array(ArrayBuffer buffer, int byteOffset, int length) : base(buffer, byteOffset, length) { }

    protected override Int16Array over(ArrayBuffer buffer, int byteOffset, int length) => new(buffer, byteOffset, length);
}

/// Thirty-two-bit signed integers.
[External]
public sealed class Int32Array : TypedArray<int, int, Int32Array>
{
    /// An integral length, elements zeroed.
    public Int32Array(int length) : base(new(length * size), 0, length) { }

    /// A window onto a buffer from its start to its end.
    public Int32Array(ArrayBuffer buffer) : base(buffer, 0, buffer.byteLength / size) { }

    /// An array holding those values.
    public Int32Array(IEnumerable<int> values) : this(holding(values)) { }

    /// A window of an existing buffer over its own bytes.
    Int32Array(ArrayBuffer buffer, int byteOffset, int length) : base(buffer, byteOffset, length) { }

    protected override Int32Array over(ArrayBuffer buffer, int byteOffset, int length) => new(buffer, byteOffset, length);
}

/// Eight-bit unsigned integers — js's Uint8Array, bytes in and bytes out.
[External]
public sealed class Uint8Array : TypedArray<byte, int, Uint8Array>
{
    /// An integral length, elements zeroed.
    public Uint8Array(int length) : base(new(length), 0, length) { }

    /// A window onto a buffer from its start to its end.
    public Uint8Array(ArrayBuffer buffer) : base(buffer, 0, buffer.byteLength) { }

    /// An array holding those values.
    public Uint8Array(IEnumerable<int> values) : this(holding(values)) { }

    /// A window of an existing buffer over its own bytes.
    Uint8Array(ArrayBuffer buffer, int byteOffset, int length) : base(buffer, byteOffset, length) { }

    /// <summary>
    /// With one-byte elements, byte offsets and element indices coincide here.
    /// </summary>
    protected override Uint8Array over(ArrayBuffer buffer, int byteOffset, int length) => new(buffer, byteOffset, length);
}

/// <summary>
/// The array encode returns holds exactly the UTF-8 bytes, so its length is the byte count, not the
/// character count: "é" gives 2.
/// </summary>
[External]
public sealed class TextEncoder
{
    public TextEncoder() { }

    /// UTF-8, nothing else — js's encoding rule, whatever encoding an instance is asked for.
    public Uint8Array encode(string text) => new(new ArrayBuffer(Encoding.UTF8.GetBytes(text)));
}

/// <summary>
/// decode reads only the window a Uint8Array covers, so a subarray decodes just its own bytes, not
/// the whole buffer.
/// </summary>
[External]
public sealed class TextDecoder
{
    public TextDecoder() { }

    /// The bytes a typed array's window covers in its buffer, read as UTF-8.
    public string decode(Uint8Array bytes) => Encoding.UTF8.GetString(bytes.buffer.bytes, bytes.byteOffset, bytes.length);

    /// The whole of a raw ArrayBuffer, read as UTF-8.
    public string decode(ArrayBuffer bytes) => Encoding.UTF8.GetString(bytes.bytes);
}
