/*
 * Tags one method with a test number; Parallel defaults to true and Isolate to false.
 */
namespace NovaCS.Runtime;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class TestBodyAttribute : Attribute
{
    public int Test { get; }
    public bool Parallel { get; init; } = true;
    public bool Isolate { get; init; }

    public TestBodyAttribute(int test) => Test = test;
}
