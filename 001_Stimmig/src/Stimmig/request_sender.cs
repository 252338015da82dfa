namespace Stimmig;

using System.Threading.Tasks;
using TypedArrays;

// The method and path a handler method answers.
[System.AttributeUsage(System.AttributeTargets.Method)]
internal sealed class routeAttribute : System.Attribute
{
    public routeAttribute(string method, string path) { Method = method; Path = path; }
    public string Method { get; }
    public string Path { get; }
}
// An API type whose endpoints a class serves; a class may name several.
[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
internal sealed class endpointsAttribute : System.Attribute
{
    public endpointsAttribute(System.Type api) { Api = api; }
    public System.Type Api { get; }
}
// Bounds a parameter's body: one larger than <see cref="Bytes"/> is refused
// with <see cref="Refusal"/>.
[System.AttributeUsage(System.AttributeTargets.Parameter)]
internal sealed class at_mostAttribute : System.Attribute
{
    public at_mostAttribute(int bytes, string refusal) { Bytes = bytes; Refusal = refusal; }
    public int Bytes { get; }
    public string Refusal { get; }
}
// The one media type a parameter's body is sent as.
[System.AttributeUsage(System.AttributeTargets.Parameter)]
internal sealed class sent_asAttribute : System.Attribute
{
    public sent_asAttribute(string type) { Type = type; }
    public string Type { get; }
}

// A request body: its media type and text, or its raw bytes.
internal sealed record sent_body(string type, string text, Uint8Array bytes = null);

// A file to send: its bytes and an optional receiving hook.
internal sealed record sent_file(Uint8Array bytes, System.Func<string, Task> receive = null);

// One reply, exactly as the service put it — status, media type and text.
internal sealed record answer(int status, string type, string text);

// Thrown when the service refuses a request: the spoken reason, the
// stable identifier when one is known, and the current state when the
// service sends one.
internal sealed class request_failed : System.Exception
{
    public readonly int status;
    public readonly string id;
    public readonly json_value current;
    public request_failed(int status, string message, string id = null, json_value current = null)
        : base(message) { this.status = status; this.id = id; this.current = current; }
}

// One stored file as it came back: its media type and text.
internal sealed class received_file : stored_file
{
    private string media_type;
    private string content;
    public received_file(string media_type, string content) { this.media_type = media_type; this.content = content; }
    public string type => media_type;
    public Task<string> text() => Task.FromResult(content);
}

// The binding request base: the one place that decides success,
// so a forgotten check cannot ship. The seam is `send` — default transport or a fake.
internal class request_sender
{
    private transport channel;
    public request_sender(transport send) { channel = send; }

    private async Task<answer> sent(string method, string path, sent_body body, bool may_miss)
    {
        var reply = await channel.send(method, path, body);
        // A 404 passes only when the caller allows a miss. Any other status outside 200 to 299
        // throws.
        if ((may_miss && reply.status == 404) || (reply.status >= 200 && reply.status < 300))
            return reply;
        string message = null, about = null;
        json_value now = null;
        // Only a body that looks like a JSON object is read for error, id and current. Any other
        // body leaves all three null.
        if (reply.text.StartsWith("{"))
        {
            var body_value = json.parse(reply.text);
            message = json.as_maybe_text(body_value.member("error"), "error");
            about   = json.as_maybe_text(body_value.member("id"), "id");
            now     = body_value.member("current");
        }
        // Without a spoken reason the message falls back to method, path and status, such as "GET
        // /api/player: 500".
        throw new request_failed(reply.status, message ?? $"{method} {path}: {reply.status}",
                                 about, now);
    }

    protected async Task<json_value> ask(string method, string path, sent_body body = null)
    {
        var reply = await sent(method, path, body, false);
        // An empty success body answers nothing instead of failing to parse.
        return reply.text.Length == 0 ? json.nothing() : json.parse(reply.text);
    }

    protected async Task<stored_file> ask_file(string method, string path)
    {
        var reply = await sent(method, path, null, true);       // a miss is nothing found
        // Null means the service found no such file.
        if (reply.status == 404) return null;
        return new received_file(reply.type, reply.text);
    }

    // the JSON body a writing call attaches — one media type, no caller writes it by hand
    protected static sent_body as_json(json_value value)
        => new sent_body("application/json", json.write(value, false));

    // adds one percent-encoded query parameter, unless its value is null
    protected static string asked(string address, string name, string value)
        => value == null ? address : $"{address}{(address.Contains('?') ? "&" : "?")}{name}={part(value)}";

    public static string part(string text)
    {
        var encoded = "";
        for (int i = 0; i < text.Length; i++)
        {
            int code = text[i];
            // A high surrogate is joined with the following char into one code point. The pair
            // D83D DE00 gives 0x1F600, which is sent as %F0%9F%98%80.
            if (code >= 0xD800 && code < 0xDC00 && i + 1 < text.Length)
            {
                i++;
                code = 0x10000 + (code - 0xD800) * 0x400 + (text[i] - 0xDC00);
            }
            // Only ASCII letters, digits and - . _ ~ pass through as they are. A joined pair has a
            // code of at least 0x10000, so it never passes.
            if (code < 0x80 && (char.IsLetterOrDigit(text[i]) || text[i] == '-' || text[i] == '.'
                || text[i] == '_' || text[i] == '~'))
            { encoded += text[i]; continue; }
            // Everything else is sent as its UTF-8 bytes. A space gives %20 and 'é' (0xE9) gives
            // %C3%A9.
            if (code < 0x80) encoded += escaped(code);
            else if (code < 0x800) encoded += escaped(0xC0 | (code >> 6)) + escaped(0x80 | (code & 0x3F));
            else if (code < 0x10000) encoded += escaped(0xE0 | (code >> 12)) + escaped(0x80 | ((code >> 6) & 0x3F))
                                          + escaped(0x80 | (code & 0x3F));
            else encoded += escaped(0xF0 | (code >> 18)) + escaped(0x80 | ((code >> 12) & 0x3F))
                      + escaped(0x80 | ((code >> 6) & 0x3F)) + escaped(0x80 | (code & 0x3F));
        }
        return encoded;
    }

    /// <summary>
    /// Two uppercase hex digits; every value passed here is at most 0xFF.
    /// </summary>
    private static string escaped(int value) => "%" + value.ToString("X2");
}
