namespace NovaCS.Runtime;

/// <summary>
/// The text a trace keeps for a value or an exception, formatted as <see cref="AssertValues"/> does.
/// </summary>
public static class TraceValues
{
    /// <summary>
    /// A value of one of the program's own types, other than an enum, shows as its declared type, so
    /// that formatting runs none of the traced program's code. So does a value whose text would be
    /// only its type's name. Anything else is formatted as an assertion shows it.
    /// </summary>
    public static string Shown(object? value, string declared, TraceBuild build) =>
        value is not null and not Enum && build.IsProgram(value.GetType().Assembly)
            ? declared
            : AssertValues.Shown(value!) ?? declared;

    /// <summary>
    /// The exception's type and message, as in "InvalidOperationException: it broke". A throw while
    /// reading the message becomes a note, as in AssertValues.Guarded.
    /// </summary>
    public static string Exception(Exception caught) =>
        AssertValues.Guarded(() => caught.GetType().Name + ": " + caught.Message, "it was shown");
}
