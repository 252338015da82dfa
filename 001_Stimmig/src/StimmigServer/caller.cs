namespace StimmigServer;

// ── Connection ──────────────────────────

/// <summary>
/// The person behind a connection, as the running site knows it: role, user, group and name.
/// </summary>
internal sealed record caller(string? role, string? user = null, string? group = null, string? name = null, bool asked = false)
{
    /// <summary>
    /// The stored role strings differ from the constant names: person is "user" and guest is
    /// "member". A null role means not signed in, and set_player answers that with 401.
    /// </summary>
    public const string admin = "admin";
    public const string person = "user";
    public const string guest = "member";

    /// <summary>Who is not signed in at all.</summary>
    public static caller nobody() => new(null, null, null, null);
}
