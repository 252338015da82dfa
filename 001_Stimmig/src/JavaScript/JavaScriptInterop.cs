namespace JavaScriptInterop;

/// Marks a .cs type or member that stands for one of Javascript's own: in the browser the name given (or the type's own) is
/// what is called, and the .cs body is what runs here.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property)]
public sealed class ExternalAttribute(string? name = null) : Attribute
{
    /// Javascript's name for it, or null for the .cs name.
    public string? name { get; } = name;
}

/// Marks a static class whose members are Javascript's global functions.
[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalsAttribute : Attribute { }

/// What only the browser can do.
public static class only
{
    /// Thrown by a member that has no meaning outside Javascript, such as the browser's locale formatting.
    public static Exception in_javascript => new NotSupportedException("only in Javascript");
}
