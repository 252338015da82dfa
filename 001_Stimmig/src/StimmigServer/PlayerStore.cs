using Microsoft.AspNetCore.Http;
using Stimmig;

namespace StimmigServer;

/// <summary>
/// The hostname of the public player, kept in a file of its own inside the data directory. There is no
/// default: while no name is set there is no public player.
/// </summary>
internal sealed class player_store
{
    /// <summary>
    /// The file is written as UTF-8 without a byte order mark.
    /// </summary>
    private static readonly System.Text.Encoding as_file = new System.Text.UTF8Encoding(false);

    private readonly string directory;
    private readonly object gate = new();
    private string? stamp;
    private string host = "";

    public player_store(string data) => directory = data;

    public string file => System.IO.Path.Combine(directory, "player.json");

    /// <summary>Told why there is no public player when the file names no hostname or cannot be read.</summary>
    public Action<string>? noted { get; set; }

    /// <summary>The hostname, reading the file again only when it has changed since it was last read; empty
    /// when there is none.</summary>
    public string now()
    {
        var info = new System.IO.FileInfo(file);
        // The write time and length in hex stand for the file's state, so a change that keeps both
        // is not seen. A missing file gives "none".
        string current_stamp = info.Exists ? $"{info.LastWriteTimeUtc.Ticks:x}-{info.Length:x}" : "none";
        lock (gate)
        {
            // The stamp starts null, so the first call always reads, even when the file is
            // missing.
            if (current_stamp != stamp)
            {
                host = info.Exists ? read() : "";
                // The stamp is kept even after a failed read, so a bad file is noted once per
                // change rather than on every call.
                stamp = current_stamp;
            }
            return host;
        }
    }

    /// <summary>The hostname the file holds, or empty when it holds none or cannot be read, which is then
    /// noted.</summary>
    string read()
    {
        try
        {
            var record = json.parse(System.IO.File.ReadAllText(file));
            if (record?.kind == json_kind.record)
            {
                json_value? host_member = record.member("host");
                if (host_member?.kind == json_kind.text)
                {
                    string? named = player_host.normalised(host_member.text);
                    // A null or empty result counts as no hostname.
                    if (named is { Length: > 0 })
                        return named;
                }
            }
            noted?.Invoke($"{file} names no hostname; there is no public player.");
        }
        catch (Exception error) when (error is FormatException or System.IO.IOException or UnauthorizedAccessException)
        {
            noted?.Invoke($"{file} cannot be read ({error.Message}); there is no public player.");
        }
        return "";
    }

    /// <summary>Keeps the hostname; an empty one removes the file, so that there is no public player.</summary>
    public void @set(string named)
    {
        lock (gate)
        {
            if (named.Length == 0)
            {
                if (System.IO.File.Exists(file))
                    disk.insisting(() => System.IO.File.Delete(file));
            }
            else
            {
                // This lets the first set work before the data directory exists.
                System.IO.Directory.CreateDirectory(directory);
                string temporary = file + ".tmp";
                // The file is written beside the target and then moved over it, so a reader never
                // sees a half-written file.
                System.IO.File.WriteAllBytes(temporary, as_file.GetBytes(json.write(
                    json.record().@set("host", json.text(named)), true)));
                disk.insisting(() => System.IO.File.Move(temporary, file, true));
            }
            // This forces the next now() to read again, even if the new file has the same time and
            // length as the old one.
            stamp = null;
        }
    }

    /// <summary>Whether the host asked for is the public player's, compared whole and ignoring case. There is
    /// nothing to match while no name is set.</summary>
    public bool serves(HostString asked)
    {
        string now = this.now();
        // An empty name never matches, not even a request with an empty host.
        return now is { Length: > 0 } && string.Equals(player_host.named(asked), now, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The rules for the public player's hostname, shared between the page that sets it and the store that reads it.
/// </summary>
internal static partial class player_host
{
    public const string not_a_host = "Das ist kein Hostname. Gemeint ist ein Name wie stimmig-player.example.ch, ohne https:// und ohne Pfad.";
    public const string is_this_site = "Unter diesem Namen läuft diese Seite selbst. Der Player braucht einen eigenen Namen, zum Beispiel stimmig-player.example.ch.";

    /// <summary>The host asked for, without a trailing dot.</summary>
    public static string named(HostString asked) => asked.Host.TrimEnd('.');

    /// <summary>The public player's address, or empty when there is no hostname.</summary>
    public static string address(string host) => host.Length == 0 ? "" : "https://" + host + "/";
}
