/*
 * Holds a name, an optional output string and an optional value array, all set only by the
 * constructor.
 */
namespace NovaCS.Runtime;

public sealed class TestCase
{
    public string Name { get; }
    public string? Output { get; }
    public object?[]? Values { get; }

    public TestCase(string name, string? output, object?[]? values)
    {
        Name = name;
        Output = output;
        Values = values;
    }
}
