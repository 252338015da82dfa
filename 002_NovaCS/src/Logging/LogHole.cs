using System;

namespace NovaCS.Logging;

/// <summary>
/// How one hole - `{user.Token}` or `{{user.Token}}` - is written out. It holds the hole's name, format
/// and alignment, the marking that says how much of its value may show, and the category it is redacted
/// under.
/// </summary>
public sealed record LogHole(
    string Name,
    string? Format = null,
    int Alignment = 0,
    Sensitivity Sensitivity = Sensitivity.None,
    int ShowFirstChars = 0,
    int ShowLastChars = 0,
    string? Category = null);

/// <summary>
/// Marks a declaration whose value a message should not be free to print. The declaration may be a
/// class, a struct, an interface, a method, a property, a field, a parameter or a return value.
/// </summary>
/// <remarks>
/// No attribute means <see cref="Sensitivity.None"/>.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface
    | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = true)]
public sealed class LoggingAttribute : Attribute
{
    /// <summary>
    /// Only the sensitivity is taken here. ShowFirstChars and ShowLastChars are named arguments and
    /// stay zero when left out, and LogMarkingRules.Valid turns a Mask with zero at both ends into
    /// a censoring.
    /// </summary>
    public LoggingAttribute(Sensitivity sensitivity) => Sensitivity = sensitivity;

    /// <summary>
    /// How much of the value is hidden.
    /// </summary>
    public Sensitivity Sensitivity { get; }

    /// <summary>
    /// Characters from the start to show when a value is kept apart - when <see cref="Sensitivity"/>
    /// is <see cref="NovaCS.Logging.Sensitivity.Mask"/>. Zero shows none of that end.
    /// </summary>
    public int ShowFirstChars { get; set; }

    /// <summary>
    /// Characters from the end to show, the same way.
    /// </summary>
    public int ShowLastChars { get; set; }
}

/// <summary>
/// Sets, for a whole assembly, how a type declared elsewhere is marked wherever it is logged.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class LoggingOfAttribute : Attribute
{
    /// <summary>
    /// The declaration is stored as given, with no check that it names a type.
    /// </summary>
    public LoggingOfAttribute(string declaration, Sensitivity sensitivity)
    {
        Declaration = declaration;
        Sensitivity = sensitivity;
    }

    /// <summary>
    /// The type being marked: "T:" and its full name, with nested types joined by '.' instead of
    /// '+', such as <c>T:Git.Tokens.Token</c> or <c>T:Shared.Token</c>.
    /// </summary>
    public string Declaration { get; }

    /// <summary>
    /// This uses the same scale as LoggingAttribute.Sensitivity. AllowMultiple lets one assembly
    /// mark several types, one attribute for each.
    /// </summary>
    public Sensitivity Sensitivity { get; }

    /// <summary>
    /// Characters from the start to show when the value is masked.
    /// </summary>
    public int ShowFirstChars { get; set; }

    /// <summary>
    /// Characters from the end to show when the value is masked.
    /// </summary>
    public int ShowLastChars { get; set; }
}
