using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Stimmig;

/// <summary>
/// The default transport: each request goes over HTTP to the server at the address it was given,
/// and the session cookie the server sets is sent back with every later request, as a browser does.
/// </summary>
internal sealed class http_transport(Uri server) : transport, IDisposable
{
    private readonly HttpClient client = new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = server };

    public async Task<answer> send(string method, string path, sent_body? body)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body != null)
        {
            // Bytes go as they are; text goes as UTF-8 under the body's media type.
            request.Content = body.bytes != null
                ? new ByteArrayContent(body.bytes.buffer.bytes, body.bytes.byteOffset, body.bytes.length)
                : new StringContent(body.text, System.Text.Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(body.type);
        }
        using var reply = await client.SendAsync(request);
        return new answer((int)reply.StatusCode, reply.Content.Headers.ContentType?.MediaType ?? "",
            await reply.Content.ReadAsStringAsync());
    }

    public void Dispose() => client.Dispose();
}
