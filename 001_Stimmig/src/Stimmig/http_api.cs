/*
 * declares two attributes for parameters only: json_name holds the json name given to its
 * constructor, and when_given takes and holds nothing.
 */
namespace Stimmig;

// the name a parameter has in json.
[System.AttributeUsage(System.AttributeTargets.Parameter)]
internal sealed class json_nameAttribute : System.Attribute {
    public json_nameAttribute(string name) =>
        Name = name;

    public string Name { get; }
}

[System.AttributeUsage(System.AttributeTargets.Parameter)]
internal sealed class when_givenAttribute : System.Attribute {
    public when_givenAttribute() { }
}
