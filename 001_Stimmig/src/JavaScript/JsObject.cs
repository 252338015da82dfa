namespace JavaScript;

using System.Dynamic;

/// The parts of Object a page definition uses.
[JavaScriptInterop.External(nameof(Object))]
public static class JsObject
{
    /// Object.fromEntries: an object from its key and value pairs, in the order the entries give them.
    public static object fromEntries<T>(System.Collections.Generic.IReadOnlyDictionary<string, T> entries)
    {
        // The indexer writes each entry, so every value is stored as an object under its key and
        // can be read as a member.
        System.Collections.Generic.IDictionary<string, object> result = new ExpandoObject();
        foreach (var entry in entries)
            result[entry.Key] = entry.Value;
        return result;
    }
}
