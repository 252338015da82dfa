using System.Text;
using NovaCS.Runtime;
namespace NovaCS;
/// <summary>One clause of the formula as it stood at assert time, whether or not anything later read it.</summary>
public sealed class AssertionNode
{
    public int Start { get; }
    public int Length { get; }
    public int Depth { get; }
    public char Kind { get; }
    public int MarkStart { get; }
    public int MarkLength { get; }
    public string Value { get; internal set; }
    public bool Evaluated { get; internal set; }
    public bool Failed { get; internal set; }
    public IReadOnlyList<string> Notes => Noted;
    internal readonly List<string> Noted = new();
    internal AssertionNode(int start, int length, int depth, char kind, int markStart, int markLength)
    { Start = start; Length = length; Depth = depth; Kind = kind; MarkStart = markStart; MarkLength = markLength; }
}

/// <summary>What a handler is handed when an assert inside its scope fails; the exception itself still flies.</summary>
public sealed class AssertionFailure
{
    public string Expression { get; }
    public string Message => Exception.Message;
    public SourceLocation Location => Exception.Location;
    public string Detail => Exception.Detail;
    /// <summary>The formula's subexpressions in the order they completed, each with the value it read as.</summary>
    public IReadOnlyList<AssertionNode> Tree => Exception.Tree ?? Array.Empty<AssertionNode>();
    public AssertionFailedException Exception { get; }
    /// <summary>
    /// Expression is taken from the exception's Condition, so the two always agree.
    /// </summary>
    internal AssertionFailure(AssertionFailedException exception) { Expression = exception.Condition; Exception = exception; }
}

/// <summary>The handler that falls by the wayside: one per scope on one class, and the one taken is the inner innermost.</summary>
public static class Assertion
{
    /// <summary>The handler for this call chain, or null if none is set anywhere between here and the root.</summary>
    public static Action<AssertionFailure> Handler { get => AssertionProgram.Current.Handler; set => AssertionProgram.Current.Handler = value; }
    public static IDisposable Use(Action<AssertionFailure> handler) => AssertionProgram.Enter(handler);
    /// <summary>
    /// This is null for any other exception, and for a failure built without a tree.
    /// </summary>
    public static IReadOnlyList<AssertionNode> TreeOf(Exception failure) => (failure as AssertionFailedException)?.Tree;
}

/// <summary>A string whose holes are judged in its place; ncsc builds this in place of the string it would have been.</summary>
[System.Runtime.CompilerServices.InterpolatedStringHandler]
public sealed class InterpolatedString
{
    private readonly string format;
    private Func<object>[] valueFunctions;
    private Func<string>[] holeFunctions;
    private readonly List<string> parts = new();
    private readonly List<string> expressions = new();
    private readonly List<LazyValue<object>> values = new();
    private readonly List<int> alignments = new();
    private readonly List<string> formats = new();
    private readonly StringBuilder last = new();
    [System.Diagnostics.CodeAnalysis.Experimental("NCS0636", Message = "this asks of its callers what only a caller compiled by ncsc can give, the place of the call, an argument that waits or a literal as written: call it from novaCS, or turn this diagnostic off to take what C# gives")] public InterpolatedString(int literalLength, int formattedCount) { }
    /// <summary>
    /// parts must hold one entry more than holes, and at least one, since the last entry becomes
    /// the trailing text. Each hole is wrapped once, so it runs at most once however often it is
    /// read.
    /// </summary>
    public InterpolatedString(string format, string[] parts, string[] expressions, Hole[] holes, int[] alignments, string[] formats)
    { this.format = format; this.parts.AddRange(parts.Take(parts.Length - 1)); last.Append(parts[parts.Length - 1]); this.expressions.AddRange(expressions); values.AddRange(holes.Select(hole => new LazyValue<object>(() => hole.Invoke()))); this.alignments.AddRange(alignments); this.formats.AddRange(formats); }
    public void AppendLiteral(string text) => last.Append(text);
    public void AppendFormatted<T>(T value) => AppendFormatted(value, 0, null);
    public void AppendFormatted<T>(T value, int alignment) => AppendFormatted(value, alignment, null);
    public void AppendFormatted<T>(T value, string format) => AppendFormatted(value, 0, format);
    /// <summary>
    /// A hole closes the literal text before it. Its expression text is empty because plain C#
    /// passes none.
    /// </summary>
    public void AppendFormatted<T>(T value, int alignment, string format)
    { parts.Add(last.ToString()); last.Clear(); expressions.Add(""); values.Add(new LazyValue<object>(() => value)); alignments.Add(alignment); formats.Add(format); }
    /// <summary>
    /// Literal braces are doubled and holes become index markers: the text "a{", a hole and then
    /// "b" give "a{{{0}b".
    /// </summary>
    public string Format => format ?? string.Concat(parts.Select((part, index) => $"{Escaped(part)}{{{index}}}")) + Escaped(last.ToString());
    public string[] Parts => [.. parts, last.ToString()];
    public string[] Expressions => expressions.ToArray();
    /// <summary>
    /// This is built once on first read. Each function reads the shared lazy value, so the hole
    /// itself runs only once.
    /// </summary>
    public Func<object>[] Values => valueFunctions ??= values.Select(value => new Func<object>(() => value.Value)).ToArray();
    /// <summary>
    /// These use the same lazy values as Values, so formatting a hole does not run it a second
    /// time.
    /// </summary>
    public Func<string>[] Holes => holeFunctions ??= Enumerable.Range(0, values.Count).Select(index => new Func<string>(() => Text(index))).ToArray();
    /// <summary>
    /// This forces every hole, in order.
    /// </summary>
    public override string ToString() { var built = new StringBuilder(); for (var index = 0; index < parts.Count; index++) built.Append(parts[index]).Append(Text(index)); return built.Append(last).ToString(); }
    public static implicit operator string(InterpolatedString text) => text.ToString();
    private static string Escaped(string text) => text.Replace("{", "{{").Replace("}", "}}");
    /// <summary>
    /// An alignment of 0 and a null format mean no padding and the default text, as in an ordinary
    /// interpolated string.
    /// </summary>
    private string Text(int index) { var text = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(0, 1); text.AppendFormatted(values[index].Value, alignments[index], formats[index]); return text.ToStringAndClear(); }
    /// <summary>A function of nothing once bound, so the statement holds it without naming the type of what it judges.</summary>
    public delegate object Hole();
}
