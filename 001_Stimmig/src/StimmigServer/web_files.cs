/**
Alle voorkomende web bestanden en die van leren
*/
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace StimmigServer;

/// <summary>
/// Built once, when the class is first used, and shared by every lookup. The `.dmg` mapping is
/// added on top of the provider's default table.
/// </summary>
internal static class web_types
{
    // `.dmg` is not in .NET's content-type table.
    static FileExtensionContentTypeProvider made ( ) => new ( ) { Mappings = { [ ".dmg" ] = "application/x-apple-diskimage" } };

    /** The content types the server serves, with the installer-image addition. */
    public static readonly FileExtensionContentTypeProvider known = made ( );
}

/// <summary>
/// Pairs one provider for every served file with one for the learn editor. Both come either from a
/// directory on disk, through the implicit conversion, or from an in-memory zip, through `of_zip`.
/// </summary>
internal sealed class web_files ( IFileProvider all, IFileProvider learning )
{
    /** All served files, including the lernen subtree. */
    public IFileProvider all { get; } = all;
    /** The learn editor: the lernen subtree when present, nothing otherwise. */
    public IFileProvider learning { get; } = learning;

    // A directory with a lernen subdirectory provides the learn editor as well.
    public static implicit operator web_files ( string directory )
    {
        // The lernen directory is checked once, at conversion, so a lernen directory created later
        // is not picked up by `learning`.
        var lernen = Path.Combine ( directory, "lernen" );
        return new
        (
            all: new PhysicalFileProvider ( directory ),
            learning: Directory.Exists ( lernen ) ? new PhysicalFileProvider ( lernen ) : (IFileProvider) new NullFileProvider ( )
        );
    }

    /** Serve the built-in application files from a zip held in memory. */
    public static web_files of_zip ( byte [ ] zip )
    {
        // The archive stays open as long as the providers live, because entry contents are
        // decompressed only when a file is first read.
        var archive = new ZipArchive ( new MemoryStream ( zip, writable: false ), ZipArchiveMode.Read, leaveOpen: false );
        var entries = new Dictionary<string, ZipArchiveEntry> ( System.StringComparer.Ordinal );
        // Entries with an empty Name (directory entries) are skipped. Backslashes become slashes,
        // and paths that `normal` rejects are dropped. If two entries normalize to the same name,
        // the later one wins.
        foreach ( var entry in archive.Entries ) if ( entry.Name.Length > 0 && zip_files.normal ( entry.FullName.Replace ( '\\', '/' ) ) is { } name ) entries [ name ] = entry;
        // Round-tripping through Unix seconds drops sub-second precision. Every file then reports
        // the same whole-second modification time.
        var modified = System.DateTimeOffset.FromUnixTimeSeconds ( System.DateTimeOffset.UtcNow.ToUnixTimeSeconds ( ) );
        var all_files = new zip_files ( entries, "", modified, new ( ) );
        // `below` gives the prefix "lernen/", so the learning view maps "x.js" to "lernen/x.js".
        // Without such entries, every lookup in that view is not found.
        return new ( all_files, all_files.below ( "lernen" ) );
    }
}

/**
Files served from a zip archive held in memory; `below` gives a view on one of its subtrees.
*/
internal sealed class zip_files : IFileProvider
{
    readonly Dictionary<string,ZipArchiveEntry> entries;
    /// <summary>
    /// This is empty for the root and ends in "/" for a view, so prefixing a relative path yields
    /// the full entry key.
    /// </summary>
    readonly string subtree;
    readonly DateTimeOffset modified;
    /// <summary>
    /// One lock object is shared by the root and all its views, while each instance keeps its own
    /// `cached` map.
    /// </summary>
    readonly object reading;
    readonly Dictionary<string,byte[]> cached = new ( System.StringComparer.Ordinal );

    public zip_files ( Dictionary<string,ZipArchiveEntry> entries, string root, DateTimeOffset modified, object reading ) { this.entries = entries; subtree = root; this.modified = modified; this.reading = reading; }
    public zip_files below ( string directory ) => new ( entries, subtree + directory + "/", modified, reading );
    /// <summary>
    /// Leading slashes are trimmed, and an empty result means the root. For example,
    /// "/css/site.css" gives "css/site.css". A backslash, "a//b", "./x", "../x" or a trailing "a/"
    /// gives null.
    /// </summary>
    public static string? normal ( string path ) { var p = path.TrimStart ( '/' ); if ( p.Contains ( '\\' ) ) return null; var parts = p.Split ( '/' ); if ( p.Length == 0 ) return ""; return parts.Any ( part => part == "" || part == "." || part == ".." ) ? null : p; }

    /// <summary>
    /// The entry is decompressed once under the shared lock, and later calls return the stored
    /// array.
    /// </summary>
    byte [ ] bytes ( string name ) { lock ( reading ) { if ( cached.TryGetValue ( name, out var found ) ) return found; using var stream = entries [ name ].Open ( ) ; using var copy = new MemoryStream ( ); stream.CopyTo ( copy ); return cached [ name ] = copy.ToArray ( ); } }
    /// <summary>
    /// "css" counts as a directory because of "css/site.css", but not because of "cssx/a".
    /// </summary>
    bool directory ( string name ) => name.Length == 0 || entries.Keys.Any ( key => key.StartsWith ( name + "/", System.StringComparison.Ordinal ) );

    /// <summary>
    /// An exact key match gives a file with its uncompressed length. Otherwise, a path with entries
    /// beneath it gives a directory with length -1. The root and rejected paths are not found.
    /// </summary>
    public IFileInfo GetFileInfo ( string subpath ) { var inside = normal ( subpath ) ; if ( inside is null || inside.Length == 0 ) return new NotFoundFileInfo ( subpath ) ; var name = subtree + inside; if ( entries.TryGetValue ( name, out var entry ) ) return new zip_file ( Path.GetFileName ( inside ), entry.Length, modified, ( ) => bytes ( name ), false ); return directory ( name ) ? new zip_file ( Path.GetFileName ( inside ), -1, modified, ( ) => System.Array.Empty<byte> ( ), true ) : new NotFoundFileInfo ( subpath ); }

    /// <summary>
    /// The first segment after the folder prefix names each child; duplicates are removed and the
    /// rest sorted ordinally. In the lernen view with keys "lernen/a.js" and "lernen/b/c.js",
    /// listing "" yields file a.js and directory b.
    /// </summary>
    public IDirectoryContents GetDirectoryContents ( string subpath ) { var inside = normal ( subpath.TrimEnd ( '/' ) ); if ( inside is null ) return NotFoundDirectoryContents.Singleton; var prefix = ( subtree + inside ).TrimEnd ( '/' ); if ( !directory ( prefix ) ) return NotFoundDirectoryContents.Singleton; var folder = prefix.Length == 0 ? "" : prefix + "/"; return new zip_directory ( entries.Keys.Where ( key => key.StartsWith ( folder, System.StringComparison.Ordinal ) ).Select ( key => key [ folder.Length.. ].Split ( '/' ) [ 0 ] ).Distinct ( System.StringComparer.Ordinal ).Order ( System.StringComparer.Ordinal ).Select ( child => GetFileInfo ( ( inside.Length == 0 ? "" : inside + "/" ) + child ) ).ToList ( ) ); }
    /// <summary>
    /// The archive's contents do not change while it is served, so the token never fires.
    /// </summary>
    public IChangeToken Watch ( string filter ) => NullChangeToken.Singleton;

    /// <summary>
    /// Each CreateReadStream call asks the callback for the bytes, which comes from the cache after
    /// the first read.
    /// </summary>
    sealed class zip_file ( string name, long length, DateTimeOffset modified, System.Func<byte[]> content, bool is_directory ) : IFileInfo { public bool Exists => true; public long Length => length; public string? PhysicalPath => null; public string Name => name; public DateTimeOffset LastModified => modified; public bool IsDirectory => is_directory; public Stream CreateReadStream ( ) => is_directory ? throw new InvalidOperationException ( name + " is a directory" ) : new MemoryStream ( content ( ), writable: false ); }
    sealed class zip_directory ( List<IFileInfo> children ) : IDirectoryContents { public bool Exists => true; public IEnumerator<IFileInfo> GetEnumerator ( ) => children.GetEnumerator ( ); System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ( ) => GetEnumerator ( ); }
}
