namespace NovaCS.Runtime;

/// <summary>
/// The kind of test a <see cref="TestFunctionAttribute"/> marks, as the compiler sets it. This library
/// reads none of its values.
/// </summary>
public enum TestKind
{
}
