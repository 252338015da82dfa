/*
 * Tags one method, without inheritance, with a test number, a name and a source position given to
 * the constructor. The other settings are optional init values, with Case left at -1 and Parallel
 * at true unless set.
 */
namespace NovaCS.Runtime;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class TestFunctionAttribute : Attribute
{
    public int Test { get; }
    public int Case { get; init; } = -1;
    public bool Parallel { get; init; } = true;
    public string Name { get; }
    public string File { get; }
    public int Line { get; }
    public int Column { get; }
    public string Origin { get; }
    public TestKind Kind { get; init; }
    public string? Output { get; init; }
    public string? Code { get; init; }
    public string? Error { get; init; }
    public bool Isolate { get; init; }
    public string? Inner { get; init; }

    public TestFunctionAttribute(int test, string name, string file, int line, int column, string origin)
    {
        Test = test;
        Name = name;
        File = file;
        Line = line;
        Column = column;
        Origin = origin;
    }
}
