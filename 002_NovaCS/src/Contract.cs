namespace NovaCS;

/// <summary>The failure: Kind is "precondition" or "postcondition", Condition the expression's own source text.</summary>
public sealed class ContractException(string kind, string condition, SourceLocation location) : Exception($"{location}: {kind} {condition} failed")
{
    public string Kind { get; } = kind;
    public string Condition { get; } = condition;
    public SourceLocation Location { get; } = location;
}

/// <summary>What checked code calls.</summary>
public static class ContractChecks
{
    /// <summary>Set while an invariant is being checked on this thread, so that invariants read under it are not checked again.</summary>
    [ThreadStatic] static bool InInvariant;
    /// <summary>
    /// This returns whether this call took the flag. Only a caller that got true may call
    /// LeaveInvariant, or an outer check's flag would be cleared early.
    /// </summary>
    public static bool EnterInvariant() { if (InInvariant) return false; InInvariant = true; return true; }
    public static void LeaveInvariant() => InInvariant = false;
    /// <summary>
    /// This clears reached and always returns false.
    /// </summary>
    public static bool Leaves(ref bool reached) { reached = false; return false; }
    /// <summary>
    /// A location is built only on failure.
    /// </summary>
    public static void Check(bool holds, string kind, string condition, string file, int line, int column, string member) { if (!holds) throw new ContractException(kind, condition, new SourceLocation(file, line, column, member)); }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class WritesCodeAttribute : Attribute { }
