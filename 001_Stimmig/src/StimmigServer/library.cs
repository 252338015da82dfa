/*
 * Answers each call of the site's API by first checking who is asking and then handing the work to
 * content_library. Every public method except health and session requires a login, and many add a
 * stronger check: edit rights, file rights, administration, or a login tied to a user. Failed
 * checks throw request_failed with an HTTP-style status. before_body runs the same checks for
 * routes whose body is streamed, before that body is read. pack and bring work through temporary
 * zip files under uploads and delete them when they fail or are done. packed_file carries pack's
 * zip to the sender.
 */
namespace StimmigServer;

using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using Stimmig;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using TypedArrays;

// What is asked of the site.
internal sealed class site : site_api, asked_first {
  /// <summary>
  /// pieces holds and changes all content; who carries the caller's rights and user; told is the
  /// session returned as given; uploads is where temporary zips go, and with the default ""
  /// Path.Combine yields a bare file name in the working directory.
  /// </summary>
  content_library pieces;
  access who;
  site_session told;
  string uploads;

  public site(content_library pieces, access who, site_session told, string uploads = "") {
    this.pieces = pieces;
    this.who = who;
    this.told = told;
    this.uploads = uploads;
  }

  public Task<health> health() { return Task.FromResult(new health("ok")); }

  public Task<site_session> session() { return Task.FromResult(told); }

  const string missing = "Das Stück gibt es nicht.";
  const string own_only = "Für eigene Stücke bitte mit der E-Mail-Adresse anmelden.";
  static readonly string too_many = "Mehr als 300 eigene Stücke gehen nicht.";

  void signed_in() {
    if (!told.authenticated) {
      throw new request_failed(401, "Bitte zuerst anmelden.");
    }
  }

  public Task<library> library() {
    signed_in();
    return Task.FromResult(pieces.read(who));
  }

  public Task<stored_file> content(string piece, string file) {
    signed_in();
    return Task.FromResult(pieces.file(piece, file, who));
  }

  /// <summary>
  /// Returns the caller's rights for later rules. A piece with no rights and a piece without edit
  /// rights give the same 404 and message as an absent piece.
  /// </summary>
  rights changing(string id) {
    signed_in();
    var can = pieces.rights_to(id, who);
    if (can is null || !can.edit) {
      throw new request_failed(404, missing);
    }
    return can;
  }

  void administration() {
    signed_in();
    if (!who.admin) {
      throw new request_failed(403, "Das kann nur die Verwaltung.");
    }
  }

  /// <summary>
  /// Passes for the administration, or for a login that has a user to own new pieces.
  /// </summary>
  void making() {
    signed_in();
    if (!who.admin && who.user is null) {
      throw new request_failed(403, own_only);
    }
  }

  // Who may send a body that is passed on as it is, checked before
  // the body is read.
  public void before_body(string route, string[] placed) {
    // placed[0] is the piece id for save and add_file. A route not listed here throws
    // InvalidOperationException instead of request_failed, so each new streamed-body route needs
    // its own case.
    switch (route) {
      case "create":
        making();
        break;
      case "save":
        changing(placed[0]);
        break;
      case "add_file":
        filing(placed[0]);
        break;
      case "bring":
        administration();
        break;
      default:
        throw new InvalidOperationException($"{route} has a body that is sent as it is, and nothing says who may send it");
    }
  }

  public Task<made_piece> create(string title, string notes) {
    making();
    var problem = library_rules.title_problem(title);
    if (problem != null) {
      throw new request_failed(400, problem);
    }
    // A login may not pile pieces up without end. The
    // administration has no such limit.
    if (who.user != null && pieces.count_owned(who.user) >= content_library.most_own) {
      throw new request_failed(400, too_many);
    }
    // Pieces made by the administration get a null owner, so they do not count toward any login's
    // limit.
    return Task.FromResult(new made_piece(pieces.create(title, notes, who.admin ? null : who.user)));
  }

  public Task describe(string id, piece_request details) {
    var can = changing(id);
    var problem = library_rules.request_problem(details);
    if (problem != null) {
      throw new request_failed(400, problem);
    }
    // Notes are passed as a function, so they are read only if use_problem calls it.
    var refusal = library_rules.use_problem(details, can, () => pieces.notes_of(id));
    if (refusal != null) {
      throw new request_failed(400, refusal);
    }
    // change can still report false, for instance when the piece is gone by now; that gives the
    // same 404.
    if (!pieces.change(id, library_rules.patch_for(details, can, who))) {
      throw new request_failed(404, missing);
    }
    return Task.CompletedTask;
  }

  public Task<List<found_piece>> search(string? query) {
    signed_in();
    // Only queries of 2 to 100 characters inclusive are searched. "a", null, or 101 characters all
    // give an empty list, not an error.
    return Task.FromResult(query != null && query.Length is >= 2 and <= 100 ? pieces.search(who, query) : new List<found_piece>());
  }

  public Task<made_piece> copy(string id) {
    signed_in();
    // Unlike create, the administration is refused here unless it also has a user, because the
    // copy needs an owner.
    if (who.user is null) {
      throw new request_failed(403, own_only);
    }
    // Seeing the piece is enough; edit rights are not needed to copy it.
    if (pieces.rights_to(id, who)?.see != true) {
      throw new request_failed(404, missing);
    }
    // A copy may not pile pieces up without end, either.
    if (pieces.count_owned(who.user) >= content_library.most_own) {
      throw new request_failed(400, too_many);
    }
    return Task.FromResult(new made_piece(pieces.copy(id, who.user)));
  }

  /// <summary>
  /// Uses the files right, which is separate from edit. add_link and remove_link need edit instead.
  /// </summary>
  void filing(string id) {
    signed_in();
    var can = pieces.rights_to(id, who);
    if (can is null || !can.files) {
      throw new request_failed(404, missing);
    }
  }

  // What was given, and only that: the buffer itself when it is all
  // of it, a copy of the given part otherwise.
  public static byte[] bytes_of(Uint8Array content) =>
    content.byteOffset == 0 && content.length == content.buffer.bytes.Length ?
    content.buffer.bytes :
    content.buffer.bytes[content.byteOffset..(content.byteOffset + content.length)];

  public Task add_file(string id, string name, Uint8Array content) {
    filing(id);
    pieces.add_file(id, name, bytes_of(content));
    return Task.CompletedTask;
  }

  public Task remove_file(string id, string file) {
    filing(id);
    if (!pieces.remove_file(id, file)) {
      throw new request_failed(404, "Diese Datei hat das Stück nicht.");
    }
    return Task.CompletedTask;
  }

  public Task add_link(string id, link_request added) {
    changing(id);
    pieces.add_link(id, added.url, added.label);
    return Task.CompletedTask;
  }

  public Task remove_link(string id, string url) {
    changing(id);
    if (!pieces.remove_link(id, url)) {
      throw new request_failed(404, "Diesen Link hat das Stück nicht.");
    }
    return Task.CompletedTask;
  }

  public Task save_choir(choir_request choir) {
    administration();
    pieces.save_choir(choir);
    return Task.CompletedTask;
  }

  public Task save_notices(notices_request asked) {
    signed_in();
    // Only a login is needed; who is passed on along with the request.
    pieces.save_notices(asked, who);
    return Task.CompletedTask;
  }

  public Task name_choir(person_named asked) {
    administration();
    pieces.name_choir(asked.name);
    return Task.CompletedTask;
  }

  // A zip of what is asked for, removed again if it holds nothing.
  public Task<stored_file> pack(string folder, string piece) {
    administration();
    // The "N" format gives 32 hex digits with no dashes, so each export gets its own file name.
    var location = Path.Combine(uploads, Guid.NewGuid().ToString("N") + ".zip");
    int count;
    try {
      count = pieces.pack(location, folder, piece, false);
    } catch (Exception) {
      // The partial zip is removed and the original exception is rethrown unchanged.
      File.Delete(location);
      throw;
    }
    // 0 if there is nothing to export.
    if (count == 0) {
      File.Delete(location);
      throw new request_failed(404, "Hier gibt es nichts zu exportieren.");
    }
    // The download name is built from the piece's title (null when only a folder is packed), the
    // piece, the folder and the current UTC day as yyyy-MM-dd.
    return Task.FromResult<stored_file>(
      new packed_file(location, library_rules.export_file(piece == null ? null : pieces.title_of(piece), piece, folder, $"{DateTime.UtcNow:yyyy-MM-dd}")));
  }

  // What is brought in: plain notes, a single piece, or a whole
  // library's archive at once.
  public async Task<brought_pieces> bring(string name, string? replace, string? existing, sent_file content) {
    administration();
    var upload = Path.Combine(uploads, Guid.NewGuid().ToString("N") + ".zip");
    try {
      // The body is received before the name is checked, so a bad replace still writes the upload;
      // the finally removes it.
      await content.receive(upload);
      if (replace != null && !library_rules.is_safe_name(replace)) {
        throw new request_failed(400, "Ungültiger Name.");
      }
      // The using ends with the try block, before the finally runs, so the stream is closed before
      // File.Delete.
      using var part = File.OpenRead(upload);
      // A bare MusicXML file (.musicxml or .xml) is brought in as the
      // piece's score.musicxml; a replaced piece keeps its PDF and source.
      if (content_library.plain_notes(name)) {
        return new brought_pieces(pieces.bring_notes(part, name, replace), null, null, null, null, null);
      }
      // Without a piece to replace, the upload may carry a whole
      // library.
      if (replace == null) {
        // Only the exact string "replace" turns on replacing existing pieces. A null result means
        // the upload is not a whole library, so it falls through to a single piece.
        var what = pieces.bring_all(part, existing == "replace");
        if (what != null) {
          return new brought_pieces(null, true, what.added, what.replaced, what.existing, what.failed);
        }
      }
      return new brought_pieces(pieces.bring(part, name, replace, false), null, null, null, null, null);
    } finally {
      File.Delete(upload);
    }
  }

  public Task remove(string id) {
    changing(id);
    pieces.remove(id);
    return Task.CompletedTask;
  }

  public Task<kept_notes> save(string id, string? started, string notes) {
    changing(id);
    return Task.FromResult(new kept_notes(pieces.save_score(id, notes, started)));
  }

  public Task<kept_notes> restore(string id, string? started) {
    changing(id);
    return Task.FromResult(new kept_notes(pieces.restore_score(id, started)));
  }
}

// What pack() left on disk, under the name it is sent with. It can
// only be sent as bytes.
internal sealed class packed_file : stored_file {
  string location;
  string called;

  public packed_file(string location, string called) {
    this.location = location;
    this.called = called;
  }

  public string path { get { return location; } }
  public string name { get { return called; } }
  public string type { get { return "application/zip"; } }

  /// <summary>
  /// Only path is meant to be read, because text always throws.
  /// </summary>
  public Task<string> text() { throw new NotSupportedException("a packed file is bytes"); }
}
