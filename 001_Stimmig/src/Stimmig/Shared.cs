/*
 * Converts a shared take to and from JSON and sends the HTTP requests that list, fetch, upload and
 * remove the shared takes of a piece. shared_requests builds each URL from the piece and take ids
 * passed through part. It sends them through the base class's ask or ask_file and turns JSON
 * answers into shared_take records, whose path list is decoded entry by entry with
 * shared_bar.from_json.
 */
using TypedArrays;

namespace Stimmig;

// A take a musician shared.
internal sealed record shared_take(string id, string piece, string part, string label,
    double lead, double scale, List<shared_bar> path,
    string owner, string owner_name, string created)
{
    /// <summary>
    /// Each json call gets a label as its second argument that names the field being read; the JSON
    /// key ownerName fills owner_name.
    /// </summary>
    public static shared_take from_json(json_value value) =>
        new(json.as_text(value.member("id"), "shared_take.id"),
            json.as_text(value.member("piece"), "shared_take.piece"),
            json.as_text(value.member("part"), "shared_take.part"),
            json.as_text(value.member("label"), "shared_take.label"),
            json.as_number(value.member("lead"), "shared_take.lead"),
            json.as_number(value.member("scale"), "shared_take.scale"),
            json.as_list(value.member("path"), "shared_take.path", static item => shared_bar.from_json(json.as_record(item, "shared_take.path"))),
            json.as_text(value.member("owner"), "shared_take.owner"),
            json.as_text(value.member("ownerName"), "shared_take.ownerName"),
            json.as_text(value.member("created"), "shared_take.created"));

    /// <summary>
    /// Writes the same keys that from_json reads, including ownerName for owner_name, with path
    /// entries written by shared_bar.to_json.
    /// </summary>
    public json_value to_json() =>
        json.record().set("id", json.text(id)).set("piece", json.text(piece))
            .set("part", json.text(part)).set("label", json.text(label))
            .set("lead", json.number(lead)).set("scale", json.number(scale))
            .set("path", json.list(path, static item => item.to_json()))
            .set("owner", json.text(owner)).set("ownerName", json.text(owner_name)).set("created", json.text(created));
}

internal sealed class shared_requests(transport send) : request_sender(send), shared_api
{
    public async Task<List<shared_take>> shared(string piece)
    {
        var value = await ask("GET", $"/api/pieces/{part(piece)}/shared", null);
        // The answer must be a list; each element is read as a record, then as a shared_take.
        return json.as_list(value, "shared", static found => shared_take.from_json(json.as_record(found, "shared_take")));
    }

    public Task<stored_file> shared_sound(string piece, string id) =>
        ask_file("GET", $"/api/pieces/{part(piece)}/shared/{part(id)}");

    /// <summary>
    /// Uploads the raw bytes as application/octet-stream and decodes the server's JSON answer as
    /// the newly created take.
    /// </summary>
    public async Task<shared_take> share(string piece, Uint8Array content) =>
        shared_take.from_json(json.as_record(await ask("POST", $"/api/pieces/{part(piece)}/shared",
            new sent_body("application/octet-stream", "", content)), "shared_take"));

    /// <summary>
    /// The DELETE answer is awaited but not used.
    /// </summary>
    public async Task unshare(string piece, string id) =>
        await ask("DELETE", $"/api/pieces/{part(piece)}/shared/{part(id)}", null);
}
