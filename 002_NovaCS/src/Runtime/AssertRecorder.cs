/*
 * Records the values of an assertion's subexpressions as they are evaluated and, on failure, turns
 * them into a readable report. Evaluation code passes each value through Held with its node
 * number, may register element equality with Compared, and ends in Holds or Fails. Fails parses
 * the encoded plan and fills in constant values only where evaluation would have reached them. It
 * then builds AssertionNode records, blames the leaves that made the root false, renders the
 * report and hands the exception to AssertionProgram.Tell with the strict flag.
 */
namespace NovaCS.Runtime;

using System.Collections;
using System.Globalization;
using System.Text;

public sealed class AssertRecorder
{
  /// <summary>
  /// Widest is the full report line width; WidestLabel caps the column at which values start.
  /// </summary>
  const int Widest = 88;
  const int WidestLabel = 56;
  const string Marked = "   <- failed here";

  /// <summary>
  /// Indexed by plan entry; held tells a recorded null apart from a node that was never reached.
  /// </summary>
  readonly object?[] values;
  readonly bool[] held;
  /// <summary>
  /// Created on the first Compared call; a filled slot enables a sequence-difference note for that
  /// node.
  /// </summary>
  Func<object?, object?, bool>?[]? equalities;
  readonly string written;
  readonly string shown;
  readonly string plan;
  readonly SourceLocation location;
  readonly bool strict;

  internal AssertRecorder(int nodes, string written, string shown, string plan, SourceLocation location, bool strict)
  {
    values = new object?[nodes];
    held = new bool[nodes];
    this.written = written;
    this.shown = shown;
    this.plan = plan;
    this.location = location;
    this.strict = strict;
  }

  public AssertRecorder Compared<T>(int node)
  {
    equalities ??= new Func<object?, object?, bool>?[values.Length];
    equalities[node] = (left, right) => EqualityComparer<T>.Default.Equals((T)left!, (T)right!);
    return this;
  }

  public T Held<T>(int node, T value)
  {
    values[node] = value;
    held[node] = true;
    return value;
  }

  public Span<T> Held<T>(int node, Span<T> value)
  {
    Held<T>(node, (ReadOnlySpan<T>)value);
    return value;
  }

  public ReadOnlySpan<T> Held<T>(int node, ReadOnlySpan<T> value)
  {
    // A span cannot be stored in an object slot, so its contents are copied to an array.
    values[node] = value.ToArray();
    held[node] = true;
    return value;
  }

  public void Holds(bool condition)
  {
    if (!condition) Fails(null);
  }

  public bool Checks(bool condition) => condition;

  public void Fails(string? detail)
  {
    // Node 0 is the root; recording it as false lets Blame start from a failed root.
    Held(0, false);
    var (nodes, shownAt) = Tree();
    var failure = new AssertionFailedException(location, written, Said(nodes, shownAt), nodes, detail);
    AssertionProgram.Tell(failure, strict, false);
  }

  /// <summary>
  /// Each group of four hex digits becomes one char, and trailing digits short of a group are
  /// dropped; "-" means the field is absent.
  /// </summary>
  static string? Decoded(string field) => field == "-" ? null : new(Enumerable.Range(0, field.Length / 4)
    .Select(unit => (char)int.Parse(field.Substring(unit * 4, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)).ToArray());

  /// <summary>
  /// Entries are separated by ';' and fields by ','. Each entry holds a kind char, nine integers, a
  /// note char, left and right entry indices, and two encoded texts.
  /// </summary>
  List<Planned> Plan() => plan.Split(';').Select(entry => entry.Split(','))
    .Select(fields => new Planned(fields[0][0], fields.Skip(1).Take(9).Select(field => int.Parse(field, CultureInfo.InvariantCulture)).ToArray(),
      fields[10][0], int.Parse(fields[11], CultureInfo.InvariantCulture), int.Parse(fields[12], CultureInfo.InvariantCulture),
      Decoded(fields[13]), Decoded(fields[14]))).ToList();

  (List<AssertionNode> Nodes, List<int[]> ShownAt) Tree()
  {
    var planned = Plan();
    var nodes = new List<AssertionNode>();
    var shownAt = new List<int[]>();
    var sequences = new List<Replayed>();

    // Plain enumerables that are neither strings nor collections are wrapped in Replayed before
    // reading; the finally block disposes each one even if building throws.
    for (var node = 0; node < values.Length; node++)
      if (values[node] is IEnumerable enumerable and not string and not ICollection and not Replayed)
        sequences.Add((Replayed)(values[node] = new Replayed(enumerable)));

    try
    {
      Said(planned, nodes, shownAt);
    }
    finally
    {
      foreach (var sequence in sequences)
        AssertValues.Guarded(() => { sequence.Dispose(); return null; }, "it was disposed");
    }

    Blame(nodes, 0, wanted: true);
    return (nodes, shownAt);
  }

  sealed record Planned(char Kind, int[] Fields, char Note, int Left, int Right, string? Shown, string? Text);

  void Said(List<Planned> planned, List<AssertionNode> nodes, List<int[]> shownAt)
  {
    // One entry per ancestor depth; Sure on an 'a' or 'o' parent stays true only while its earlier
    // children let evaluation continue.
    var stack = new List<(char Kind, bool Held, bool Sure)>();

    for (var index = 0; index < planned.Count; index++)
    {
      var depth = planned[index].Fields[2];
      // Truncating to the current depth drops the entries of subtrees that are already finished.
      stack.RemoveRange(depth, stack.Count - depth);
      (char Kind, bool Held, bool Sure) parent = depth == 0 ? ('v', true, true) : stack[depth - 1];

      if (planned[index].Shown is not null && parent.Held && (parent.Kind is not ('a' or 'o') || parent.Sure))
      {
        values[index] = planned[index].Kind is 'a' or 'n' or 'o' or 'v' && planned[index].Shown is "true" or "false"
          ? (object)(planned[index].Shown == "true")
          : planned[index].Text;
        held[index] = true;
      }

      if (depth > 0 && parent.Kind is 'a' or 'o')
        stack[depth - 1] = parent with { Sure = parent.Sure && held[index] && values[index] is bool certain && certain == (parent.Kind == 'a') };

      stack.Add((planned[index].Kind, held[index], true));
    }

    for (var index = 0; index < planned.Count; index++)
    {
      var one = planned[index];
      // 'h' entries take part in the first pass but produce no node.
      if (one.Kind == 'h') continue;
      var fields = one.Fields;
      var node = new AssertionNode(fields[0], fields[1], fields[2], one.Kind, fields[3], fields[4]);

      if (held[index])
      {
        node.Evaluated = true;
        node.Value = one.Shown ?? AssertValues.Shown(values[index]);

        var note = one.Note switch
        {
          't' when held[one.Left] && held[one.Right] => AssertValues.TextDifference(values[one.Left]!, values[one.Right]!),
          's' when held[one.Left] && held[one.Right]
            && equalities?[index] is { } equality => AssertValues.Guarded(() => AssertValues.SequenceDifference(values[one.Left]!, values[one.Right]!, equality), "they were compared"),
          _ => null,
        };
        if (note is not null) node.Noted.Add(note);
      }

      nodes.Add(node);
      // The four remaining integers are the label's start and length and the marker's start and
      // length within shown.
      shownAt.Add(fields.Skip(5).ToArray());
    }
  }

  /// <summary>
  /// Yields only direct children, which are the following nodes one level deeper, stopping at the
  /// first node that is not deeper.
  /// </summary>
  static IEnumerable<int> Below(List<AssertionNode> nodes, int index) =>
    Enumerable.Range(index + 1, nodes.Count - index - 1).TakeWhile(next => nodes[next].Depth > nodes[index].Depth)
      .Where(next => nodes[next].Depth == nodes[index].Depth + 1);

  static void Blame(List<AssertionNode> nodes, int index, bool wanted)
  {
    var node = nodes[index];
    // Example: a root wanted true whose value is "false" passes blame on; an 'n' child is then
    // wanted false, so it is blamed only if it shows "true".
    if (!node.Evaluated || node.Value != (wanted ? "false" : "true")) return;
    if (node.Kind == 'v') node.Failed = true;
    else foreach (var next in Below(nodes, index)) Blame(nodes, next, node.Kind == 'n' ? !wanted : wanted);
  }

  string Said(List<AssertionNode> nodes, List<int[]> shownAt)
  {
    var labels = nodes.Select((node, index) => new string(' ', node.Depth * 2 + 2) + shown.Substring(shownAt[index][0], shownAt[index][1])).ToList();

    var lines = new List<(int Index, string? Value)>();
    var floor = int.MaxValue;

    // The root gets no line; floor hides every descendant of an unevaluated node until a node at
    // its depth or shallower appears.
    for (var index = 1; index < nodes.Count; index++)
    {
      var node = nodes[index];
      if (node.Depth > floor) continue;
      floor = node.Evaluated ? int.MaxValue : node.Depth;

      bool IsDeeper(int next) => nodes[next].Depth > node.Depth;
      bool HasSaid(int next) => !nodes[next].Evaluated || nodes[next].Notes.Count > 0 || nodes[next].Value is not null;

      if (!node.Evaluated) lines.Add((index, "not evaluated"));
      else if (HasSaid(index)) lines.Add((index, node.Value is null ? null : node.Value + (node.Failed ? Marked : "")));
      else if (Enumerable.Range(index + 1, nodes.Count - index - 1).TakeWhile(IsDeeper).Any(HasSaid)) lines.Add((index, null));
    }

    var markers = new string(' ', shown.Length).ToCharArray();
    for (var index = 0; index < nodes.Count; index++)
      if (nodes[index].Failed) Array.Fill(markers, '~', shownAt[index][2], shownAt[index][3]);

    // Pieces break only on spaces; a piece that cannot break there is cut at the width.
    var said = new StringBuilder();
    // The width is Widest minus the two-space indent.
    foreach (var (from, to) in Pieces(shown, Widest - 2))
    {
      said.Append("\n  ").Append(shown[from..to].TrimEnd());
      var marks = new string(markers, from, to - from).TrimEnd();
      if (marks.Length > 0) said.Append("\n  ").Append(marks);
    }

    // Example: labels of 20 and 70 characters give min(70, 56) + 3 = 59 as the value column.
    var width = lines.Count == 0 ? 0 : Math.Min(lines.Max(line => labels[line.Index].Length), WidestLabel) + 3;
    foreach (var (index, saidValue) in lines)
    {
      var label = labels[index];
      said.Append('\n').Append(label);
      // The value stays on the label's line only if it fits within Widest after at least three
      // spaces of padding; otherwise it moves to its own, deeper-indented line.
      if (saidValue is not null && Math.Max(width, label.Length + 3) + saidValue.Length <= Widest)
        said.Append(' ', Math.Max(width - label.Length, 3)).Append(saidValue);
      else if (saidValue is not null) said.Append('\n').Append(' ', nodes[index].Depth * 2 + 6).Append(saidValue);
      foreach (var note in nodes[index].Notes) said.Append('\n').Append(' ', nodes[index].Depth * 2 + 4).Append(note);
    }
    foreach (var note in nodes[0].Notes) said.Append("\n    ").Append(note);
    return said.ToString();
  }

  static IEnumerable<(int From, int To)> Pieces(string text, int width)
  {
    var from = 0;

    while (text.Length - from > width)
    {
      // Searches backward from the piece's last allowed character down to its start; a space at
      // the start itself is not used, so the cut falls at the full width instead.
      var space = text.LastIndexOf(' ', from + width - 1, width);
      var to = space > from ? space + 1 : from + width;
      yield return (from, to);
      from = to;
    }

    yield return (from, text.Length);
  }
}
