namespace NovaCS;

/// <summary>
/// The assertion handlers of one call chain: each <see cref="Enter"/> opens a scope inside the current
/// one, and the root scope, shared by the whole process, is where every chain ends.
/// </summary>
internal sealed class AssertionProgram
{
    private static readonly AssertionProgram Root = new(null, null);

    /// <summary>
    /// Because this is AsyncLocal, a scope follows the async flow that entered it.
    /// </summary>
    private static readonly AsyncLocal<AssertionProgram?> current = new();

    private readonly AssertionProgram? outer;
    private Action<AssertionFailure>? handler;

    private AssertionProgram(AssertionProgram? outer, Action<AssertionFailure>? handler)
    {
        this.outer = outer;
        this.handler = handler;
    }

    /// <summary>
    /// The innermost scope of this call chain, or the root when none is entered.
    /// </summary>
    public static AssertionProgram Current => current.Value ?? Root;

    /// <summary>
    /// This scope's own handler, or else the nearest one set on the way out to the root. Setting it
    /// sets this scope's own.
    /// </summary>
    public Action<AssertionFailure>? Handler
    {
        get => handler ?? outer?.Handler;
        set => handler = value;
    }

    /// <summary>
    /// Opens a scope with its handler until the returned handle is disposed.
    /// </summary>
    public static IDisposable Enter(Action<AssertionFailure> handler)
    {
        var scope = new AssertionProgram(Current, handler);
        current.Value = scope;
        return new Leave(scope);
    }

    /// <summary>
    /// Hands the innermost handler the failure, then throws it: a handler is told, it does not catch.
    /// The two flags are the compiler's, and neither changes what is told or thrown here.
    /// </summary>
    public static void Tell(AssertionFailedException exception, bool strict, bool thrown)
    {
        Current.Handler?.Invoke(new AssertionFailure(exception));
        throw exception;
    }

    private sealed class Leave(AssertionProgram scope) : IDisposable
    {
        /// <summary>
        /// The scope gives way to its outer one.
        /// </summary>
        public void Dispose() => current.Value = scope.outer;
    }
}
