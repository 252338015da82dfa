namespace NovaCS;

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class LazyAttribute : Attribute { }

public sealed class LazyValue<T>
{
    readonly Lazy<T> held;
    /// <summary>
    /// Even with concurrent readers the function runs at most once. An exception it throws is kept
    /// and thrown again on every read.
    /// </summary>
    public LazyValue(Func<T> value) => held = new Lazy<T>(value, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    public T Value => held.Value;
    /// <summary>
    /// A null stands for an argument that was not given.
    /// </summary>
    public static T Or(LazyValue<T> value, T fallback) => value == null ? fallback : value.Value;
    /// <summary>The point where a thing is just its answer; a value, where the argument has no place.</summary>
    [System.Diagnostics.CodeAnalysis.Experimental("NCS0636", Message = "this asks of its callers what only a caller compiled by ncsc can give, the place of the call, an argument that waits or a literal as written: call it from novaCS, or turn this diagnostic off to take what C# gives")]
    public static implicit operator LazyValue<T>(T value) => new LazyValue<T>(() => value);
}
