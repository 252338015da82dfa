using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.StaticWebAssets;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.HttpOverrides;

using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using System.IO.Compression;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Routing;

using TypedArrays;

namespace Stimmig;

internal sealed record found_piece {
	
	/// <summary>
	/// An explicit constructor rather than a positional one means the compiler makes no
	/// Deconstruct, hence the one written below.
	/// </summary>
	public found_piece(string id, string text, int from, int length) {
		this.id = id;
		this.text = text;
		this.from = from;
		this.length = length;
	}
	
	public string id { get; init; }
	public string text { get; init; }
	public int from { get; init; }
	public int length { get; init; }
	
	/// <summary>
	/// id must be present as text, and from and length as whole numbers. Only text may be missing,
	/// and to_json writes it back the same way.
	/// </summary>
	public static found_piece from_json(json_value value) => new found_piece(
		/* id */ json.as_text(value.member("id"), "found_piece.id"),
		/* text */ json.as_maybe_text(value.member("text"), "found_piece.text"),
		/* from */ json.as_whole(value.member("from"), "found_piece.from"),
		/* length */ json.as_whole(value.member("length"), "found_piece.length")
	);
	public json_value to_json() => json.record()
		.set("id", json.text(id))
		.set("text", json.maybe_text(text))
		.set("from", json.number(from))
		.set("length", json.number(length));
	
	/// <summary>
	/// Out parameters follow constructor order, so positional deconstruction reads the same as
	/// construction.
	/// </summary>
	public void Deconstruct(out string id, out string text, out int from, out int length) {
		id = this.id;
		text = this.text;
		from = this.from;
		length = this.length;
	}
	
}

/// <summary>
/// Outcome of bringing pieces in from a zip, with names sorted into added, replaced, existing and
/// failed. Record equality compares these lists by reference, not by contents.
/// </summary>
internal sealed record brought_pieces {
	
	public brought_pieces(
		[when_given] string id,
		[when_given] bool? archive,
		[when_given] List<string> added,
		[when_given] List<string> replaced,
		[when_given] List<string> existing,
		[when_given] List<string> failed
	) {
		this.id = id;
		this.archive = archive;
		this.added = added;
		this.replaced = replaced;
		this.existing = existing;
		this.failed = failed;
	}
	
	public string id { get; init; }
	public bool? archive { get; init; }
	public List<string> added { get; init; }
	public List<string> replaced { get; init; }
	public List<string> existing { get; init; }
	public List<string> failed { get; init; }
	
	/// <summary>
	/// Every member is read with a maybe reader, so a reply that leaves any of them out still
	/// parses. Callers must allow for a missing id, flag or list.
	/// </summary>
	public static brought_pieces from_json(json_value value) => new brought_pieces(
		/* id */ json.as_maybe_text(value.member("id"), "brought_pieces.id"),
		/* archive */ json.as_maybe_flag(value.member("archive"), "brought_pieces.archive"),
		/* added */ json.as_maybe_list(value.member("added"), "brought_pieces.added", (item) => json.as_text(item, "brought_pieces.added")),
		/* replaced */ json.as_maybe_list(value.member("replaced"), "brought_pieces.replaced", (item) => json.as_text(item, "brought_pieces.replaced")),
		/* existing */ json.as_maybe_list(value.member("existing"), "brought_pieces.existing", (item) => json.as_text(item, "brought_pieces.existing")),
		/* failed */ json.as_maybe_list(value.member("failed"), "brought_pieces.failed", (item) => json.as_text(item, "brought_pieces.failed"))
	);
	public json_value to_json() => json.record()
		.given("id", json.maybe_text(id))
		.given("archive", json.maybe_flag(archive))
		.given("added", json.maybe_list(added, (item) => json.text(item)))
		.given("replaced", json.maybe_list(replaced, (item) => json.text(item)))
		.given("existing", json.maybe_list(existing, (item) => json.text(item)))
		.given("failed", json.maybe_list(failed, (item) => json.text(item)));
	
	public void Deconstruct(out string id, out bool? archive, out List<string> added, out List<string> replaced, out List<string> existing, out List<string> failed) {
		id = this.id;
		archive = this.archive;
		added = this.added;
		replaced = this.replaced;
		existing = this.existing;
		failed = this.failed;
	}
	
}

/// <summary>
/// Each method makes one HTTP call. Path segments go through part() and query values through
/// asked(). Each reply is checked as a record or list, and the label passed names the type expected
/// there.
/// </summary>
internal sealed class site_requests : request_sender, site_api {
	
	public site_requests(transport send) : base(send) { }
	
	/// <summary>
	/// Inside this class "health" names the method, so the record type needs the namespace prefix.
	/// The same holds for library below.
	/// </summary>
	public async Task<health> health() => Stimmig.health.from_json(json.as_record(await ask("GET", "/api/health"), "health"));
	
	public async Task<site_session> session() => site_session.from_json(json.as_record(await ask("GET", "/api/session"), "site_session"));
	
	/* Whole library. */
	public async Task<library> library() => Stimmig.library.from_json(json.as_record(await ask("GET", "/api/library"), "library"));
	
	/* Fetches a published piece's file. */
	public Task<stored_file> content(
		/* Key name for piece */
		string piece,
		/* Name of the file */
		string file
	) => ask_file("GET", "/content/" + part(piece) + "/" + part(file));
	
	/* Starts a new piece from its title and first draft. */
	public async Task<made_piece> create(
		/* Title for created piece */
		string title,
		/* Score markup for created piece */
		string notes
	) => made_piece.from_json(json.as_record(await ask("POST", asked("/api/pieces/new", "title", title), new sent_body("application/xml", notes)), "made_piece"));
	
	/* Renames or changes how a piece shows. */
	public async Task describe(
		/* Key name for piece */
		string id,
		/* piece's describing fields */
		piece_request details
	) => await ask("PUT", "/api/pieces/" + part(id), as_json(details.to_json()));
	
	/* Full-text search over the library. */
	public async Task<List<found_piece>> search(
		/* Word(s) to find. */
		string query
	) => json.as_list(await ask("GET", asked("/api/search", "q", query)), "search", (found) => found_piece.from_json(json.as_record(found, "found_piece")));
	
	/* Starts a new piece from a copy of another. */
	public async Task<made_piece> copy(
		/* Key name for piece */
		string id
	) => made_piece.from_json(json.as_record(await ask("POST", "/api/pieces/" + part(id) + "/copy"), "made_piece"));
	
	/* Adds a named file to a piece. */
	public async Task add_file(
		/* Key name for piece */
		string id,
		/* Name of added file */
		string name,
		/* Bytes of added file */
		Uint8Array content
	) => await ask("POST", asked("/api/pieces/" + part(id) + "/files", "name", name), new sent_body("application/octet-stream", "", content));
	
	/* Removes a file from a piece. */
	public async Task remove_file(
		/* Key name for piece */
		string id,
		/* Name of file to be removed */
		string file
	) => await ask("DELETE", "/api/pieces/" + part(id) + "/files/" + part(file));
	
	/* Adds a link to a piece. */
	public async Task add_link(
		/* Key name for piece */
		string id,
		/* The added link. */
		link_request added
	) => await ask("POST", "/api/pieces/" + part(id) + "/links", as_json(added.to_json()));
	
	/* Removes a link from a piece. */
	public async Task remove_link(
		/* Key name for piece */
		string id,
		/* URL for link to be removed */
		string url
	) => await ask("DELETE", asked("/api/pieces/" + part(id) + "/links", "url", url));
	
	/* Sets the choir's name and details. */
	public async Task save_choir(
		/* Request made by client. */
		choir_request choir
	) => await ask("PUT", "/api/admin/choir", as_json(choir.to_json()));
	
	/* Sets the choir's notice board. */
	public async Task save_notices(
		/* Request made by client. */
		notices_request asked
	) => await ask("PUT", "/api/notices", as_json(asked.to_json()));
	
	/// <summary>
	/// Sets only the choir's name, on its own admin path apart from save_choir.
	/// </summary>
	public async Task name_choir(
		/* Request made by client. */
		person_named asked
	) => await ask("PUT", "/api/admin/choir/name", as_json(asked.to_json()));
	
	/* Zips one piece's folder for export. */
	public Task<stored_file> pack(
		string folder,
		/* Key name for piece */
		string piece
	) => ask_file("GET", asked(asked("/api/admin/export", "folder", folder), "piece", piece));
	
	/* Brings a piece folder in from a zip. */
	public async Task<brought_pieces> bring(
		/* Name of piece brought in */
		string name,
		string replace,
		string existing,
		sent_file content
	) => brought_pieces.from_json(json.as_record(await ask("POST", asked(asked(asked("/api/admin/pieces", "name", name), "replace", replace), "existing", existing), new sent_body("application/zip", "", content.bytes)), "brought_pieces"));
	
	/* Discards a piece. */
	public async Task remove(
		/* Key name for piece */
		string id
	) => await ask("DELETE", "/api/pieces/" + part(id));
	
	/* Keeps a draft as the piece's score. */
	public async Task<kept_notes> save(
		/* Key name for piece */
		string id,
		string started,
		/* New score file */
		string notes
	) => kept_notes.from_json(json.as_record(await ask("PUT", asked("/api/pieces/" + part(id) + "/score", "base", started), new sent_body("application/xml", notes)), "kept_notes"));
	
	/* Puts a piece's score back to what it was before the last save. */
	public async Task<kept_notes> restore(
		string id,
		string started
	) => kept_notes.from_json(json.as_record(await ask("POST", asked("/api/pieces/" + part(id) + "/score/restore", "base", started)), "kept_notes"));
	
}

/// <summary>
/// Describing fields of a piece. Title, subtitle, order and tempo must be passed, though each may
/// be null. The rest default to null.
/// </summary>
internal sealed record piece_details {
	
	public piece_details(
		string title,
		string subtitle,
		int? order,
		double? tempo,
		string folder = null,
		bool? hidden = null,
		bool? printable = null,
		bool? warmup = null,
		string warmup_direction = null,
		string tutorial = null,
		string comp = null,
		List<string> groups = null,
		string share = null,
		string shared_folder = null
	) {
		this.title = title;
		this.subtitle = subtitle;
		this.order = order;
		this.tempo = tempo;
		this.folder = folder;
		this.hidden = hidden;
		this.printable = printable;
		this.warmup = warmup;
		this.warmup_direction = warmup_direction;
		this.tutorial = tutorial;
		this.comp = comp;
		this.groups = groups;
		this.share = share;
		this.shared_folder = shared_folder;
	}
	
	public string title { get; init; }
	public string subtitle { get; init; }
	public int? order { get; init; }
	public double? tempo { get; init; }
	public string folder { get; init; }
	public bool? hidden { get; init; }
	public bool? printable { get; init; }
	public bool? warmup { get; init; }
	public string warmup_direction { get; init; }
	public string tutorial { get; init; }
	public string comp { get; init; }
	/// <summary>
	/// Record equality compares this list by reference, so two details with the same group names
	/// can still be unequal.
	/// </summary>
	public List<string> groups { get; init; }
	public string share { get; init; }
	public string shared_folder { get; init; }
	
	/// <summary>
	/// The arguments go in a different order from this record's constructor: groups, share and
	/// shared_folder follow hidden and come before printable. Several neighbours share a type, so a
	/// swap still compiles. Keep each name matched to its slot.
	/// </summary>
	public piece_request request() => new piece_request(title, subtitle, order, tempo, folder, hidden, groups, share, shared_folder, printable, warmup, warmup_direction, tutorial, comp);
	
	/// <summary>
	/// Outputs follow constructor order, not the order request() uses.
	/// </summary>
	public void Deconstruct(out string title, out string subtitle, out int? order, out double? tempo, out string folder, out bool? hidden, out bool? printable, out bool? warmup, out string warmup_direction, out string tutorial, out string comp, out List<string> groups, out string share, out string shared_folder) {
		title = this.title;
		subtitle = this.subtitle;
		order = this.order;
		tempo = this.tempo;
		folder = this.folder;
		hidden = this.hidden;
		printable = this.printable;
		warmup = this.warmup;
		warmup_direction = this.warmup_direction;
		tutorial = this.tutorial;
		comp = this.comp;
		groups = this.groups;
		share = this.share;
		shared_folder = this.shared_folder;
	}
	
}
