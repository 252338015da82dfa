/**
The person behind a desktop browser session: an `id` and the name shown to the user.
*/
namespace StimmigServer;

/// <summary>
/// As a record, two persons with the same id and name compare equal.
/// </summary>
internal sealed record desktop_person(string id, string name);
