namespace NovaCS;

using System.Runtime.CompilerServices;

/// <summary>Only a caller compiled by ncsc builds this; on C#, it is the default over a location that cannot be built at all.</summary>
public readonly record struct SourceLocation(string File, int Line, int Column, string Member)
{
    /// <summary>
    /// Member is left out, giving "file(line,column)", which starts each failure message.
    /// </summary>
    public override string ToString() => $"{File}({Line},{Column})";
}

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class CallerLocationAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class CallerExpressionAttribute : Attribute
{
    public string Parameter { get; }
    public CallerExpressionAttribute(string parameter) { Parameter = parameter; }
}
