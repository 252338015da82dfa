using TypedArrays;

namespace Stimmig;

// The server's answer to a health check.
internal sealed record health(string status)
{
    /// <summary>
    /// Reads the same "status" key that to_json writes.
    /// </summary>
    public static health from_json(json_value value) => new(json.as_text(value.member("status"), "health.status"));

    public json_value to_json() => json.record().set("status", json.text(status));
}

// The id of a piece the server made.
internal sealed record made_piece(string id)
{
    /// <summary>
    /// Reads the same "id" key that to_json writes.
    /// </summary>
    public static made_piece from_json(json_value value) => new(json.as_text(value.member("id"), "made_piece.id"));

    public json_value to_json() => json.record().set("id", json.text(id));
}

// A hash the server returned for kept notes.
internal sealed record kept_notes(string hash)
{
    /// <summary>
    /// Reads the same "hash" key that to_json writes.
    /// </summary>
    public static kept_notes from_json(json_value value) => new(json.as_text(value.member("hash"), "kept_notes.hash"));

    public json_value to_json() => json.record().set("hash", json.text(hash));
}
