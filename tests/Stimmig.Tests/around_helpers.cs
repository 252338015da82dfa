using System.Buffers.Binary;
using System.Text;
using TypedArrays;

namespace Stimmig.Tests;

/// What the tests of the jobs around the pieces share: sessions, a piece, a take, a refusal's status.
static class around
{
    public const string score =
        "<?xml version=\"1.0\"?><score-partwise version=\"3.1\"><part-list><score-part id=\"P1\"><part-name>Sopran</part-name>"
        + "</score-part></part-list><part id=\"P1\"><measure number=\"1\"><attributes><divisions>1</divisions></attributes>"
        + "<note><pitch><step>C</step><octave>5</octave></pitch><duration>4</duration><type>whole</type></note></measure></part></score-partwise>";

    /// Signs the raw client in as the administration, for what the requests classes do not show.
    public static Task sign_in(HttpClient client) => client.PostAsync("/api/login", new StringContent(
        $"{{\"password\": \"{running_server.admin_password}\"}}", Encoding.UTF8, "application/json"));

    /// A transport signed in as a person the administration admitted, through the sign-in mail's preview.
    public static async Task<http_transport> person(running_server server, http_transport admin, string email)
    {
        await new account_requests(admin).add_user(new user_request(email, [], false, null));
        return await server.person(email);
    }

    /// A piece of the library that is not private, so it goes into learning packages.
    public static async Task<string> piece(http_transport admin)
    {
        var site = new site_requests(admin);
        var made = await site.create("Lied", score);
        await site.describe(made.id, new piece_request("Lied", null, null, null, null, false, null, null, null, null, null, null, null, null));
        return made.id;
    }

    /// A silent WAV of 100 frames, as the client's wav writes it.
    public static Uint8Array wav_file() => wav.file([new Float32Array(100)], 8000);

    /// What sharing sends: the note's length, the note, and the sound.
    public static Uint8Array take(string note, Uint8Array sound)
    {
        var said = Encoding.UTF8.GetBytes(note);
        var bytes = new byte[4 + said.Length + sound.length];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, said.Length);
        said.CopyTo(bytes, 4);
        sound.buffer.bytes.AsSpan(sound.byteOffset, sound.length).CopyTo(bytes.AsSpan(4 + said.Length));
        return new Uint8Array(new ArrayBuffer(bytes));
    }

    public static Uint8Array of(byte[] bytes) => new(new ArrayBuffer(bytes));

    /// A web folder of its own: "Seite" as its index page, "Lernen" as the learning edition's.
    public sealed class web_folder : IDisposable
    {
        public readonly string path = Directory.CreateTempSubdirectory("stimmig_web_").FullName;

        public web_folder()
        {
            Directory.CreateDirectory(Path.Combine(path, "lernen"));
            File.WriteAllText(Path.Combine(path, "index.html"), "Seite");
            File.WriteAllText(Path.Combine(path, "lernen", "index.html"), "Lernen");
        }

        public void Dispose() => Directory.Delete(path, true);
    }
}
