/*
 * Keeps a choir's pieces on disk, one folder per id under the library folder, each holding a
 * piece.json manifest and the files it names; earlier scores go to a per-id history folder under
 * file names that are UTC stamps. Reading methods such as read, file and search go to disk without
 * taking the gate lock, while the methods that change a manifest, a score, a piece's files or
 * chor.json take it. ZIP imports (bring for one piece, bring_all for a whole export) build the new
 * folder in a staging ".incoming-" folder, back up the current score with keep_version, and then
 * swap the folder in through put_in_place. pack writes the export archive, marked by
 * stimmig-export.json, that bring_all reads back. Trouble that is only reported goes to the noted
 * callback, and deleted ids go to removed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;
using Stimmig;

namespace StimmigServer;

/// <summary>
/// Besides the folder paths, an instance holds the gate lock and the song-text cache, so all calls
/// for one library should go through the same instance.
/// </summary>
internal sealed class content_library
{
	/// <summary>
	/// Each subfolder is a piece id. chor.json and leftover ".incoming-" and ".outgoing-" staging
	/// folders also live here.
	/// </summary>
	private string library_folder;

	/// <summary>
	/// Holds one folder per piece id, with earlier scores named by a fixed-width timestamp plus
	/// ".musicxml".
	/// </summary>
	private string history_folder;

	/// <summary>
	/// Supplies person and group names. It is also asked whether a group still exists and, on
	/// import, which group a name matches.
	/// </summary>
	private people persons;

	/// <summary>
	/// After each backup, all but the newest 30 history files are deleted. With 31 files present,
	/// SkipLast(30) yields only the oldest one.
	/// </summary>
	public const int kept_versions = 30;

	private const string gone = "Das Stück gibt es nicht mehr.";

	private const string changed_elsewhere = "Die Noten wurden inzwischen an anderer Stelle geändert.";

	private const string moment = "yyyyMMdd'T'HHmmssfff";

	/// <summary>
	/// Maps a file's extension to the Content-Type that file() reports. Unknown extensions fall
	/// back to application/octet-stream there.
	/// </summary>
	private static readonly FileExtensionContentTypeProvider kinds;

	/// <summary>
	/// UTF-8 without a byte order mark, because the constructor flag is false. It is used for every
	/// text this class writes and as the fallback when read_text finds no mark.
	/// </summary>
	private static readonly Encoding as_file;

	/// <summary>
	/// The lock object taken by every method that changes the library.
	/// </summary>
	private readonly object gate;

	/// <summary>
	/// Receives messages about problems that are reported but not thrown, such as a leftover folder
	/// that could not be deleted.
	/// </summary>
	public Action<string> noted;

	/// <summary>
	/// Called with the id after remove has deleted a piece and its history. It runs while the gate
	/// is held.
	/// </summary>
	public Action<string> removed;

	/// <summary>
	/// The 31 letters that new_id draws from. new_id uses the same letters as a literal.
	/// </summary>
	public const string id_letters = "23456789abcdefghjkmnpqrstuvwxyz";

	private static readonly string[] sheets;

	private static readonly string[] sounds;

	public const int most_own = 300;

	/// <summary>
	/// Caches each id's song-text lines together with the last write time of the score they were
	/// read from. words_of reuses an entry only while that time is unchanged.
	/// </summary>
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime, List<string>)> words;

	/// <summary>
	/// Name of the entry that pack writes last. bring_all treats an archive as a full export only
	/// when this entry is present.
	/// </summary>
	public const string archive_mark = "stimmig-export.json";

	/// <summary>
	/// 157286400 bytes is 150 × 1024 × 1024. It limits each uploaded stream and each entry, both by
	/// declared length and by the bytes actually extracted.
	/// </summary>
	private const long most_file = 157286400L;

	/// <summary>
	/// The most files a single-piece ZIP may hold, counted after directory entries, dot files and
	/// __MACOSX entries are dropped.
	/// </summary>
	private const int most_entries = 80;

	/// <summary>
	/// The same limit for a whole export read by bring_all.
	/// </summary>
	private const int most_archive_entries = 4000;

	/// <summary>
	/// The extensions files_of accepts for a piece's files: the score, the PDF, the MuseScore
	/// source and the sound formats.
	/// </summary>
	private static readonly string[] stored;

	public content_library(string root, string history, people known)
	{
		library_folder = root;
		history_folder = history;
		persons = known;
		gate = new object();
		// Both callbacks start as empty delegates, so they can be invoked without a null check.
		noted = delegate
		{
		};
		removed = delegate
		{
		};
		words = new System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime, List<string>)>();
	}

	/// <summary>
	/// Uses a nobody instance as the people source.
	/// </summary>
	public content_library(string root, string history) : this(root, history, new nobody())
	{
	}

	/// <summary>
	/// Starts from the provider's built-in table and adds mappings for the two score formats.
	/// </summary>
	private static FileExtensionContentTypeProvider known_kinds()
	{
		FileExtensionContentTypeProvider provider = new FileExtensionContentTypeProvider();
		provider.Mappings[".musicxml"] = "application/vnd.recordare.musicxml+xml";
		provider.Mappings[".mscz"] = "application/octet-stream";
		return provider;
	}

	/// <summary>
	/// Gives null when the file is missing or when reading or parsing throws FormatException or
	/// IOException. Any other exception reaches the caller. The file name is passed to
	/// json.as_record along with the parsed value.
	/// </summary>
	private static T load<T>(string location, Func<json_value, T> read) where T : class
	{
		try
		{
			return ((!File.Exists(location)) ? null : read(json.as_record(json.parse(File.ReadAllText(location)), Path.GetFileName(location))));
		}
		catch (Exception ex) when (ex is FormatException || ex is IOException)
		{
			return null;
		}
	}

	/// <summary>
	/// The id is checked with is_safe_name before it is joined to the library path. A failing id
	/// gives null, just as a missing or unreadable manifest does.
	/// </summary>
	private piece_file described(string id)
	{
		if (!library_rules.is_safe_name(id))
		{
			return null;
		}
		return load(Path.Combine(library_folder, id, "piece.json"), piece_file.from_json);
	}

	/// <summary>
	/// Gives a full path only for an existing file. Both names must pass is_safe_name, and
	/// piece.json is refused in any letter case, so file() and pack cannot serve the manifest
	/// through this route.
	/// </summary>
	private string resolve(string id, string name)
	{
		if (!library_rules.is_safe_name(id) || !library_rules.is_safe_name(name) || name.Equals("piece.json", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}
		string location = Path.Combine(library_folder, id, name);
		if (!File.Exists(location))
		{
			return null;
		}
		return location;
	}

	/// <summary>
	/// Skips any folder whose manifest does not load. library_rules.view receives a file-exists
	/// test, the name lookups and whether history exists, and may return null to leave a piece out.
	/// A missing chor.json reads as an empty choir_file.
	/// </summary>
	public library read(access who)
	{
		choir_file choir = load(Path.Combine(library_folder, "chor.json"), choir_file.from_json) ?? new choir_file(null, null);
		List<piece_entry> pieces = new List<piece_entry>();
		if (Directory.Exists(library_folder))
		{
			foreach (string id in from folder in Directory.EnumerateDirectories(library_folder)
				select Path.GetFileName(folder))
			{
				piece_file piece = described(id);
				if (!(piece == null))
				{
					piece_entry entry = library_rules.view(id, piece, who, (string name) => resolve(id, name) != null, persons.person_name, persons.group_name, versions(id).Count > 0);
					if (entry != null)
					{
						pieces.Add(entry);
					}
				}
			}
		}
		return library_rules.read(choir, pieces, who);
	}

	/// <summary>
	/// A file is served only when the piece grants "see". A withheld file also needs "edit". The
	/// content type comes from kinds.
	/// </summary>
	public stored_file file(string id, string name, access who)
	{
		string path = resolve(id, name);
		piece_file piece;
		if (path == null || (piece = described(id)) == null)
		{
			return null;
		}
		rights rights = library_rules.rights_of(piece, who);
		if (!rights.see || (!rights.edit && library_rules.is_withheld(piece, name)))
		{
			return null;
		}
		return new disk_file(path, kinds.TryGetContentType(path, out string content) ? content : "application/octet-stream");
	}

	public string title_of(string id)
	{
		return described(id)?.title;
	}

	public rights rights_to(string id, access who)
	{
		piece_file piece = described(id);
		if (piece == null)
		{
			return null;
		}
		return library_rules.rights_of(piece, who);
	}

	/// <summary>
	/// Unlike described, this gives the manifest as a raw json_value, so fields that piece_file
	/// does not model survive a rewrite.
	/// </summary>
	private json_value manifest(string id)
	{
		if (!library_rules.is_safe_name(id))
		{
			return null;
		}
		return load(Path.Combine(library_folder, id, "piece.json"), (json_value kept) => kept);
	}

	/// <summary>
	/// The manifest's "score" member must be text, and it is then resolved inside the piece folder,
	/// so a missing score file also gives null.
	/// </summary>
	private string score_path(string id)
	{
		json_value score = manifest(id)?.member("score");
		if (score == null || score.kind != json_kind.text)
		{
			return null;
		}
		return resolve(id, score.text);
	}

	/// <summary>
	/// A byte order mark picks the decoding when present; without one, the bytes are read as UTF-8.
	/// </summary>
	private static string read_text(byte[] bytes)
	{
		using StreamReader reader = new StreamReader(new MemoryStream(bytes), as_file, detectEncodingFromByteOrderMarks: true);
		return reader.ReadToEnd();
	}

	/// <summary>
	/// Writes the text to location + ".tmp" and then moves it over the target, so the target is
	/// replaced by a move and not rewritten in place. A stale .tmp is simply overwritten on the
	/// next write.
	/// </summary>
	private static void write(string location, string text)
	{
		string temporary = location + ".tmp";
		File.WriteAllText(temporary, text, as_file);
		disk.insisting(delegate
		{
			File.Move(temporary, location, overwrite: true);
		});
	}

	/// <summary>
	/// The current target is moved aside to a unique ".outgoing-" folder before the stage moves in.
	/// If moving the stage fails, the old folder is moved back and the error is rethrown. If
	/// deleting the old folder fails, it is reported and left for clear_leftovers.
	/// </summary>
	private void put_in_place(string stage, string target)
	{
		string aside = null;
		if (Directory.Exists(target))
		{
			aside = Path.Combine(library_folder, ".outgoing-" + Guid.NewGuid().ToString("N"));
			disk.insisting(delegate
			{
				Directory.Move(target, aside);
			});
		}
		try
		{
			disk.insisting(delegate
			{
				Directory.Move(stage, target);
			});
		}
		catch (Exception) when (aside != null)
		{
			// This catch runs only when something was moved aside. With no earlier folder, the
			// failure passes up unchanged.
			Directory.Move(aside, target);
			throw;
		}
		if (aside != null)
		{
			try
			{
				disk.insisting(delegate
				{
					Directory.Delete(aside, recursive: true);
				});
			}
			catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
			{
				noted($"What {Path.GetFileName(target)} was before it was replaced is left in {aside}: {error.Message}");
			}
		}
	}

	/// <summary>
	/// Deletes staging folders that an interrupted import or swap left behind. Folders that cannot
	/// be deleted are reported and skipped.
	/// </summary>
	public void clear_leftovers()
	{
		if (!Directory.Exists(library_folder))
		{
			return;
		}
		// The list is built before any deletion, so the directory is not enumerated while it
		// changes.
		foreach (string leftover in (from folder in Directory.EnumerateDirectories(library_folder)
			where Path.GetFileName(folder).StartsWith(".incoming-") || Path.GetFileName(folder).StartsWith(".outgoing-")
			select folder).ToList())
		{
			try
			{
				Directory.Delete(leftover, recursive: true);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				noted(leftover + " could not be removed: " + ex.Message);
			}
		}
	}

	private void rewrite(string id, json_value kept)
	{
		write(Path.Combine(library_folder, id, "piece.json"), json.write(kept));
	}

	/// <summary>
	/// The stamp names have a fixed width, so ordinal order is time order and the last entry is the
	/// newest version.
	/// </summary>
	private List<string> versions(string id)
	{
		string folder = Path.Combine(history_folder, id);
		if (!Directory.Exists(folder))
		{
			return new List<string>();
		}
		return Directory.EnumerateFiles(folder, "*.musicxml").Order(StringComparer.Ordinal).ToList();
	}

	/// <summary>
	/// Gives the current UTC time unless the newest stamp parses and is at or after now; then it
	/// gives that stamp plus one millisecond. For example, if the newest stamp is 5 ms ahead of the
	/// clock, the new name sorts 1 ms after it instead of colliding with or sorting before it.
	/// </summary>
	private DateTime later_than_newest(string id)
	{
		DateTime now = DateTime.UtcNow;
		string newest = versions(id).LastOrDefault();
		if (newest == null || !DateTime.TryParseExact(Path.GetFileNameWithoutExtension(newest), "yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var taken) || !(taken >= now))
		{
			return now;
		}
		return taken.AddMilliseconds(1.0);
	}

	/// <summary>
	/// Draws 10 of the 31 letters until neither a library folder nor a history folder has that
	/// name, so a new piece never inherits someone else's history.
	/// </summary>
	private string new_id()
	{
		string id;
		do
		{
			id = RandomNumberGenerator.GetString("23456789abcdefghjkmnpqrstuvwxyz".AsSpan(), 10);
		}
		while (Directory.Exists(Path.Combine(library_folder, id)) || Directory.Exists(Path.Combine(history_folder, id)));
		return id;
	}

	/// <summary>
	/// Turns the text into UTF-8 bytes for the byte-based overload.
	/// </summary>
	public string create(string title, string notes, string owner)
	{
		return create(title, as_file.GetBytes(notes), owner);
	}

	/// <summary>
	/// The score is checked before the lock is taken, so a bad upload gives 400 without holding the
	/// gate. The score bytes are stored as given, and the manifest starts with empty or null
	/// fields.
	/// </summary>
	private string create(string title, byte[] notes, string owner)
	{
		string problem = library_rules.new_score_problem(read_text(notes));
		if (problem != null)
		{
			throw new request_failed(400, problem);
		}
		lock (gate)
		{
			string id = new_id();
			Directory.CreateDirectory(Path.Combine(library_folder, id));
			File.WriteAllBytes(Path.Combine(library_folder, id, "score.musicxml"), notes);
			json_value kept = json.record().set("title", json.text(title.Trim())).set("subtitle", json.text(""))
				.set("order", json.nothing())
				.set("tempo", json.nothing())
				.set("parts", json.list(new string[0], json.text))
				.set("score", json.text("score.musicxml"))
				.set("pdf", json.nothing())
				.set("source", json.nothing())
				.set("audio", json.list(new string[0], json.text))
				.set("owner", json.maybe_text(owner));
			// A piece without an owner is marked private from the start.
			if (owner == null)
			{
				kept.set("private", json.flag(value: true));
			}
			rewrite(id, kept);
			return id;
		}
	}

	/// <summary>
	/// Gives false when the manifest does not load. Otherwise library_rules.patched applies the
	/// patch to the raw manifest and the result replaces piece.json.
	/// </summary>
	public bool change(string id, piece_patch patch)
	{
		lock (gate)
		{
			json_value kept = manifest(id);
			if (kept == null)
			{
				return false;
			}
			rewrite(id, library_rules.patched(kept, patch));
			return true;
		}
	}

	/// <summary>
	/// Deletes the piece folder and its history under the lock, then reports the id through
	/// removed. Gives false for an id that fails is_safe_name or has no folder.
	/// </summary>
	public bool remove(string id)
	{
		lock (gate)
		{
			if (!library_rules.is_safe_name(id) || !Directory.Exists(Path.Combine(library_folder, id)))
			{
				return false;
			}
			Directory.Delete(Path.Combine(library_folder, id), recursive: true);
			if (Directory.Exists(Path.Combine(history_folder, id)))
			{
				Directory.Delete(Path.Combine(history_folder, id), recursive: true);
			}
			removed(id);
			return true;
		}
	}

	/// <summary>
	/// The score is checked before locking. Under the lock, the current file is backed up to
	/// history, the history is trimmed, and only then is the new score written. The method returns
	/// the new score's hash, which a client can pass back later as started.
	/// </summary>
	public string save_score(string id, string notes, string started)
	{
		string problem = library_rules.score_problem(notes);
		if (problem != null)
		{
			throw new request_failed(400, problem);
		}
		lock (gate)
		{
			string location = score_path(id);
			if (location == null)
			{
				throw new request_failed(404, "Das Stück gibt es nicht mehr.");
			}
			// started is the hash the client last saw. If another save changed the file since
			// then, the hashes differ and the call fails with 409. A null started skips this
			// check, and letter case is ignored.
			if (started != null && !started.Equals(notes_hash.of(File.ReadAllText(location)), StringComparison.OrdinalIgnoreCase))
			{
				throw new request_failed(409, "Die Noten wurden inzwischen an anderer Stelle geändert.");
			}
			string backup = Directory.CreateDirectory(Path.Combine(history_folder, id)).FullName;
			DateTime taken = later_than_newest(id);
			json_value kept = manifest(id);
			// An existing scoreOriginal text is kept. Without one, the current file's hash becomes
			// the original only if no scoreEdited is recorded; otherwise original stays null and
			// no scoreOriginal is written. For example, the first save of an untouched piece
			// records hash A as original and stamps scoreEdited.
			string original = kept.member("scoreOriginal") is json_value clean && clean.kind == json_kind.text ? clean.text : ((!(kept.member("scoreEdited") is json_value edited && edited.kind == json_kind.text)) ? notes_hash.of(File.ReadAllText(location)) : null);
			File.Copy(location, Path.Combine(backup, taken.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture) + ".musicxml"));
			foreach (string excess in versions(id).SkipLast(kept_versions))
			{
				File.Delete(excess);
			}
			write(location, notes);
			string edit = notes_hash.of(notes);
			if (original != null)
			{
				kept.set("scoreOriginal", json.text(original));
			}
			// When the new score hashes the same as the original, scoreEdited is dropped;
			// otherwise it is stamped with the current UTC time in round-trip format. For example,
			// saving content A again after edits clears the edited mark.
			rewrite(id, (original == edit) ? kept.without("scoreEdited") : kept.set("scoreEdited", json.text(DateTime.UtcNow.ToString("o"))));
			return edit;
		}
	}

	/// <summary>
	/// Moves the newest backup over the score, so each restore uses up one history file and a
	/// second call steps back one more version. The manifest is rewritten only when it records
	/// scoreOriginal. The method returns the restored score's hash.
	/// </summary>
	public string restore_score(string id, string started)
	{
		lock (gate)
		{
			string location = score_path(id);
			if (location == null)
			{
				throw new request_failed(404, "Es gibt keine frühere Fassung.");
			}
			string newest = versions(id).LastOrDefault();
			if (newest == null)
			{
				throw new request_failed(404, "Es gibt keine frühere Fassung.");
			}
			if (started != null && !started.Equals(notes_hash.of(File.ReadAllText(location)), StringComparison.OrdinalIgnoreCase))
			{
				throw new request_failed(409, "Die Noten wurden inzwischen an anderer Stelle geändert.");
			}
			// File.Move keeps the moved file's own write time, which is older than the current
			// score's. The time is therefore set to now, so that words_of sees a new stamp and
			// reads the text again.
			File.Move(newest, location, overwrite: true);
			File.SetLastWriteTimeUtc(location, DateTime.UtcNow);
			string restored = notes_hash.of(File.ReadAllText(location));
			json_value kept = manifest(id);
			if (kept.member("scoreOriginal") is json_value original && original.kind == json_kind.text)
			{
				// A restored score that differs from the original gets a scoreEdited stamp only if
				// none is recorded.
				if (original.text != restored && (!(kept.member("scoreEdited") is json_value edited) || edited.kind != json_kind.text))
				{
					kept.set("scoreEdited", json.text(DateTime.UtcNow.ToString("o")));
				}
				if (original.text == restored)
				{
					// Back at the original, the edited mark goes. If no history is left,
					// scoreOriginal goes too, and the manifest looks as it did before any edit.
					kept = ((versions(id).Count == 0) ? kept.without("scoreEdited").without("scoreOriginal") : kept.without("scoreEdited"));
				}
				rewrite(id, kept);
			}
			return restored;
		}
	}

	/// <summary>
	/// Gives the live item list inside the manifest, so adding to it changes kept. A member that is
	/// missing or not a list is replaced by a fresh empty list first.
	/// </summary>
	private static List<json_value> entries(json_value kept, string name)
	{
		if (kept.member(name) is json_value listed && listed.kind == json_kind.list)
		{
			return listed.items;
		}
		json_value fresh = json.list(new string[0], json.text);
		kept.set(name, fresh);
		return fresh.items;
	}

	private static string text_of(json_value entry, string name)
	{
		if (!(entry.member(name) is json_value kept) || kept.kind != json_kind.text)
		{
			return null;
		}
		return kept.text;
	}

	/// <summary>
	/// PDFs go to the "documents" list and sounds to "audio". A label that is empty or longer than
	/// 80 characters is replaced by a default. Each list holds at most 40 entries, and the file is
	/// written before the manifest is rewritten.
	/// </summary>
	public void add_file(string id, string name, byte[] content)
	{
		string extension = Path.GetExtension(name ?? "").ToLowerInvariant();
		string label = Path.GetFileNameWithoutExtension(name ?? "").Trim();
		bool sheet = sheets.Contains(extension);
		if (!sheet && !sounds.Contains(extension))
		{
			throw new request_failed(400, "Erlaubt sind PDF-Dateien und Aufnahmen (MP3, M4A, WAV, OGG).");
		}
		// Any empty file is refused. A PDF must be longer than 4 bytes and start with four fixed
		// byte values.
		if (content.Length == 0 || (sheet && (content.Length <= 4 || content[0] != 37 || content[1] != 80 || content[2] != 68 || content[3] != 70)))
		{
			throw new request_failed(400, "Die Datei ist leer oder kein PDF.");
		}
		if (label.Length == 0 || label.Length > 80)
		{
			label = (sheet ? "Noten" : "Aufnahme");
		}
		lock (gate)
		{
			json_value kept = manifest(id);
			if (kept == null)
			{
				throw new request_failed(400, "Das Stück gibt es nicht mehr.");
			}
			List<json_value> shelf = entries(kept, sheet ? "documents" : "audio");
			if (shelf.Count >= 40)
			{
				throw new request_failed(400, "Mehr Dateien gehen bei einem Stück nicht.");
			}
			string stem = library_rules.slug(label);
			if (string.IsNullOrEmpty(stem))
			{
				stem = "datei";
			}
			string file = stem + extension;
			// A taken name gets a number, starting at 2. If "stem.pdf" exists, the file becomes
			// "stem-2.pdf", then "stem-3.pdf", and so on.
			for (int taken = 2; File.Exists(Path.Combine(library_folder, id, file)); taken++)
			{
				file = $"{stem}-{taken}{extension}";
			}
			File.WriteAllBytes(Path.Combine(library_folder, id, file), content);
			json_value fresh = json.record();
			fresh.set("label", json.text(label)).set("file", json.text(file));
			shelf.Add(fresh);
			rewrite(id, kept);
		}
	}

	/// <summary>
	/// Removes every entry naming this file from both documents and audio. The file itself is
	/// deleted only when some entry named it, so names that are not listed are left untouched.
	/// </summary>
	public bool remove_file(string id, string file)
	{
		lock (gate)
		{
			if (!library_rules.is_safe_name(file) || manifest(id) is not json_value kept)
			{
				return false;
			}
			bool gone = false;
			string[] shelves = new string[2] { "documents", "audio" };
			foreach (string shelf in shelves)
			{
				if (kept.member(shelf) is json_value listed && listed.kind == json_kind.list)
				{
					// RemoveAll returns the number of entries removed, so gone becomes true if
					// either list lost an entry.
					gone |= listed.items.RemoveAll((json_value entry) => text_of(entry, "file") == file) > 0;
				}
			}
			if (!gone)
			{
				return false;
			}
			File.Delete(Path.Combine(library_folder, id, file));
			rewrite(id, kept);
			return true;
		}
	}

	/// <summary>
	/// Accepts only absolute http or https addresses with a host and at most 500 characters in
	/// normalized form. The normalized AbsoluteUri is returned, and add_link stores and compares
	/// that form.
	/// </summary>
	public static string link_address(string url)
	{
		if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out Uri address) || (!(address.Scheme == Uri.UriSchemeHttps) && !(address.Scheme == Uri.UriSchemeHttp)) || address.Host.Length == 0 || address.AbsoluteUri.Length > 500)
		{
			return null;
		}
		return address.AbsoluteUri;
	}

	/// <summary>
	/// The label is trimmed and cut to 80 characters. A piece holds at most 20 links, and the same
	/// normalized address cannot be added twice.
	/// </summary>
	public void add_link(string id, string url, string label)
	{
		string address = link_address(url);
		if (address == null)
		{
			throw new request_failed(400, "Bitte eine Webadresse angeben (sie beginnt mit https://).");
		}
		string title = (label ?? "").Trim();
		if (title.Length > 80)
		{
			title = title.Substring(0, 80);
		}
		lock (gate)
		{
			json_value kept = manifest(id);
			if (kept == null)
			{
				throw new request_failed(400, "Das Stück gibt es nicht mehr.");
			}
			List<json_value> shelf = entries(kept, "links");
			if (shelf.Count >= 20)
			{
				throw new request_failed(400, "Mehr Links gehen bei einem Stück nicht.");
			}
			if (shelf.Any((json_value entry) => text_of(entry, "url") == address))
			{
				throw new request_failed(400, "Diesen Link hat das Stück schon.");
			}
			json_value fresh = json.record();
			fresh.set("label", json.text(title)).set("url", json.text(address));
			shelf.Add(fresh);
			rewrite(id, kept);
		}
	}

	public bool remove_link(string id, string url)
	{
		lock (gate)
		{
			json_value kept = manifest(id);
			if (!(kept?.member("links") is json_value shelf) || shelf.kind != json_kind.list)
			{
				return false;
			}
			// Compares the given url with the stored address exactly and removes only the first
			// match.
			int found = shelf.items.FindIndex((json_value entry) => text_of(entry, "url") == url);
			if (found < 0)
			{
				return false;
			}
			shelf.items.RemoveAt(found);
			rewrite(id, kept);
			return true;
		}
	}

	/// <summary>
	/// Gives null when the piece has no readable score or reading it throws IOException.
	/// </summary>
	public string notes_of(string id)
	{
		try
		{
			return (score_path(id) is string score) ? read_text(File.ReadAllBytes(score)) : null;
		}
		catch (IOException)
		{
			return null;
		}
	}

	public int count_owned(string owner)
	{
		if (!Directory.Exists(library_folder))
		{
			return 0;
		}
		// Counts every folder whose manifest names this owner, whatever its group.
		return Directory.EnumerateDirectories(library_folder).Count((string folder) => described(Path.GetFileName(folder))?.owner == owner);
	}

	/// <summary>
	/// Yields ids lazily. A piece counts as private when its owner matches and its group is empty
	/// or missing.
	/// </summary>
	private IEnumerable<string> private_of(string owner)
	{
		if (!Directory.Exists(library_folder))
		{
			return Array.Empty<string>();
		}
		return from folder in Directory.EnumerateDirectories(library_folder)
			select Path.GetFileName(folder) into id
			where described(id) is piece_file piece && piece.owner == owner && string.IsNullOrEmpty(piece.@group)
			select id;
	}

	public int count_private(string owner)
	{
		return private_of(owner).Count();
	}

	public int remove_private_of(string owner)
	{
		// The ids are listed before deleting, so removal does not disturb the directory scan.
		// Count(remove) counts only the ids that remove actually deleted, and each removal takes
		// the gate by itself.
		return private_of(owner).ToList().Count(remove);
	}

	/// <summary>
	/// Makes a new piece from the original's score bytes, titled with the original title plus "
	/// (Kopie)", or with the id when the title is blank. It then carries over subtitle, tempo and
	/// parts. The score is checked again inside create.
	/// </summary>
	public string copy(string id, string owner)
	{
		if (!(described(id) is piece_file original) || !(resolve(id, original.score ?? "") is string score))
		{
			throw new request_failed(400, "Das Stück gibt es nicht mehr.");
		}
		string copy = create((string.IsNullOrWhiteSpace(original.title) ? id : original.title) + " (Kopie)", File.ReadAllBytes(score), owner);
		lock (gate)
		{
			// The copy is looked up again under the lock. If it is gone by then, the extra fields
			// are skipped and its id is still returned.
			if (manifest(copy) is json_value kept)
			{
				rewrite(copy, kept.set("subtitle", json.text(original.subtitle ?? "")).set("tempo", json.maybe_number(original.tempo)).set("parts", json.list(original.parts ?? new List<string>(), json.text)));
			}
		}
		return copy;
	}

	public void save_choir(choir_request choir)
	{
		lock (gate)
		{
			// Replaces the whole notice list. Notices tied to a group that persons no longer knows
			// are dropped, while notices without a group stay.
			json_value kept = json.list((choir.notices ?? new List<notice_request>()).Where((notice_request said) => string.IsNullOrEmpty(said.group) || persons.group_name(said.group) != null).ToList(), notice_json);
			json_value file = json.record().set("name", json.text((choir.name ?? "").Trim())).set("notices", kept);
			Directory.CreateDirectory(library_folder);
			write(choir_location, json.write(file));
		}
	}

	/// <summary>
	/// Title and text are trimmed, and the folder is normalized with folder_path. "group" is
	/// written only when it is non-empty.
	/// </summary>
	private static json_value notice_json(notice_request said)
	{
		json_value kept = json.record().set("title", json.text((said.title ?? "").Trim())).set("text", json.text((said.text ?? "").Trim()))
			.set("folder", json.text(library_rules.folder_path(said.folder)));
		if (!string.IsNullOrEmpty(said.group))
		{
			return kept.set("group", json.text(said.group));
		}
		return kept;
	}

	/// <summary>
	/// A non-admin may manage only a group they lead, and never the group-less list. The saved
	/// notices replace only the chosen group's notices, and the other groups' notices are kept.
	/// </summary>
	public void save_notices(notices_request asked, access who)
	{
		string group = asked.group ?? "";
		if (!who.admin)
		{
			if (group.Length == 0 || !who.admin_groups.Contains(group))
			{
				throw new request_failed(403, "Du kannst nur Mitteilungen für die Gruppen verwalten, die du leitest.");
			}
		}
		// A notice may leave its group null, which the chosen group fills in later, but naming
		// another group fails. For example, with group "g1" chosen, a notice marked "g2" gives
		// 400.
		if ((asked.notices ?? new List<notice_request>()).Any((notice_request said) => said.group != null && said.group != group))
		{
			throw new request_failed(400, "Die Mitteilungen müssen zur gewählten Gruppe gehören.");
		}
		lock (gate)
		{
			// Checked under the lock, so a group deleted after the request arrived is refused.
			if (group.Length > 0 && persons.group_name(group) == null)
			{
				throw new request_failed(400, "Diese Gruppe gibt es nicht mehr.");
			}
			json_value kept = load(choir_location, (json_value read) => read) ?? json.record();
			List<json_value> notices = (kept.member("notices")?.items ?? new List<json_value>()).Where(delegate (json_value said)
			{
				string notice_group = said.member("group")?.text ?? "";
				// Keeps notices of other groups that still exist, plus group-less ones unless the
				// group-less list is the one being saved.
				return notice_group != group && (notice_group.Length == 0 || persons.group_name(notice_group) != null);
			}).ToList();
			notices.AddRange((asked.notices ?? new List<notice_request>()).Select((notice_request said) => notice_json(said with
			{
				group = group
			})));
			Directory.CreateDirectory(library_folder);
			write(choir_location, json.write(kept.set("notices", json.list(notices, (json_value said) => said))));
		}
	}

	/// <summary>
	/// The file is rewritten only when at least one notice was removed.
	/// </summary>
	public void remove_notices_of(string group)
	{
		lock (gate)
		{
			if (!(load(choir_location, (json_value read) => read) is json_value kept) || !(kept.member("notices") is json_value notices) || notices.kind != json_kind.list)
			{
				return;
			}
			List<json_value> rest = notices.items.Where((json_value said) => (said.member("group")?.text ?? "") != group).ToList();
			if (rest.Count != notices.items.Count)
			{
				write(choir_location, json.write(kept.set("notices", json.list(rest, (json_value said) => said))));
			}
		}
	}

	/// <summary>
	/// Only "name" changes. The notices and any other members of chor.json are kept.
	/// </summary>
	public void name_choir(string name)
	{
		lock (gate)
		{
			json_value kept = load(choir_location, (json_value read) => read) ?? json.record();
			Directory.CreateDirectory(library_folder);
			write(choir_location, json.write(kept.set("name", json.text(name.Trim()))));
		}
	}

	private string choir_location => Path.Combine(library_folder, "chor.json");

	/// <summary>
	/// A score that fails to parse is cached as an empty list under its stamp, so it is not parsed
	/// again until the file changes.
	/// </summary>
	private List<string> words_of(string id, string location)
	{
		DateTime stamp = File.GetLastWriteTimeUtc(location);
		if (words.TryGetValue(id, out (DateTime, List<string>) kept) && kept.Item1 == stamp)
		{
			return kept.Item2;
		}
		List<string> lines;
		try
		{
			lines = song_text.lines(xml.read(read_text(File.ReadAllBytes(location))));
		}
		catch (Exception ex) when (ex is FormatException || ex is IOException)
		{
			lines = new List<string>();
		}
		words[id] = (stamp, lines);
		return lines;
	}

	/// <summary>
	/// Gives an empty list when the query yields no search terms. Only pieces the caller may see
	/// and whose score file exists are searched.
	/// </summary>
	public List<found_piece> search(access who, string query)
	{
		List<string> wanted = song_text.asked(query);
		List<found_piece> found = new List<found_piece>();
		if (wanted.Count == 0 || !Directory.Exists(library_folder))
		{
			return found;
		}
		// Sorted by "order", with pieces without one last, then by lowercased title (or id), then
		// by id. The 60-result cap therefore keeps the first matches in this order.
		foreach (var (id, piece) in Directory.EnumerateDirectories(library_folder)
			.Select((string folder) => Path.GetFileName(folder))
			.Select((string name) => (id: name, piece: described(name)))
			.Where(entry => entry.piece != null && entry.piece.score != null && resolve(entry.id, entry.piece.score) != null && library_rules.rights_of(entry.piece, who).see)
			.OrderBy(entry => entry.piece.order ?? int.MaxValue)
			.ThenBy(entry => (string.IsNullOrWhiteSpace(entry.piece.title) ? entry.id : entry.piece.title).ToLower(), StringComparer.Ordinal)
			.ThenBy(entry => entry.id, StringComparer.Ordinal))
		{
			found_piece match = song_text.found(id, wanted, piece.title, piece.subtitle, words_of(id, resolve(id, piece.score)));
			if (match != null)
			{
				found.Add(match);
			}
			if (found.Count >= 60)
			{
				break;
			}
		}
		return found;
	}

	/// <summary>
	/// Turns a JSON value into text: nothing gives null, numbers go through number_text, flags
	/// become "true" or "false", and lists and records become their JSON text.
	/// </summary>
	private static string said(json_value value)
	{
		if (value == null)
		{
			return null;
		}
		return value.kind switch
		{
			json_kind.nothing => null,
			json_kind.text => value.text,
			json_kind.number => json.number_text(value.number),
			json_kind.flag => value.flag ? "true" : "false",
			_ => json.write(value),
		};
	}

	/// <summary>
	/// A deep copy made by writing and reparsing, so later changes to the copy cannot touch the
	/// source tree.
	/// </summary>
	private static json_value copy_of(json_value value)
	{
		return json.parse(json.write(value, indented: false));
	}

	/// <summary>
	/// Reads in 81920-byte chunks and gives null once the total would pass 41943040 bytes (40 ×
	/// 1024 × 1024), whatever length the entry declares. A corrupt entry also gives null.
	/// </summary>
	private static byte[] unpacked(ZipArchiveEntry entry)
	{
		try
		{
			using MemoryStream kept = new MemoryStream();
			using Stream stream = entry.Open();
			byte[] piece = new byte[81920];
			for (int read = stream.Read(piece); read > 0; read = stream.Read(piece))
			{
				if (kept.Length + read > 41943040)
				{
					return null;
				}
				kept.Write(piece, 0, read);
			}
			return kept.ToArray();
		}
		catch (InvalidDataException)
		{
			return null;
		}
	}

	/// <summary>
	/// The nested archive is read fully into memory through unpacked, so the same 40 MiB cap
	/// applies. Gives null when it is too large or not a ZIP.
	/// </summary>
	private static ZipArchive open_packed(ZipArchiveEntry entry)
	{
		try
		{
			byte[] bytes = unpacked(entry);
			return (bytes != null) ? new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read) : null;
		}
		catch (InvalidDataException)
		{
			return null;
		}
	}

	/// <summary>
	/// For an .mxl, the first rootfile in META-INF/container.xml whose path ends in .xml or
	/// .musicxml and exists as an entry wins. If the container is missing, larger than 1000000
	/// bytes, unreadable or unhelpful, the first .xml or .musicxml entry outside META-INF is used.
	/// </summary>
	private static ZipArchiveEntry packed_score(ZipArchive mxl)
	{
		try
		{
			if (mxl.GetEntry("META-INF/container.xml") is ZipArchiveEntry container && container.Length < 1000000 && unpacked(container) is byte[] bytes)
			{
				foreach (string name in from file in xml.read(read_text(bytes)).root.descendants("rootfile")
					select file.attribute("full-path") ?? "")
				{
					string extension = Path.GetExtension(name).ToLowerInvariant();
					// Despite the double negation, this is true exactly when the extension is
					// ".xml" or ".musicxml".
					if (!(extension != ".xml") || !(extension != ".musicxml"))
					{
						if (mxl.GetEntry(name) is ZipArchiveEntry entry)
						{
							return entry;
						}
					}
				}
			}
		}
		catch (Exception error) when (error is FormatException || error is InvalidDataException)
		{
		}
		return mxl.Entries.FirstOrDefault((ZipArchiveEntry entry) => !entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) && Path.GetExtension(entry.Name).ToLowerInvariant() is ".xml" or ".musicxml");
	}

	/// <summary>
	/// Only an .mscx at the top level of the archive counts.
	/// </summary>
	private static ZipArchiveEntry muse_score_notes(ZipArchive mscz)
	{
		return mscz.Entries.FirstOrDefault((ZipArchiveEntry entry) => !entry.FullName.Contains('/') && Path.GetExtension(entry.Name).Equals(".mscx", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Counts the bytes actually copied and throws InvalidDataException once they pass most_file.
	/// The partial file stays in the stage folder, which the caller deletes.
	/// </summary>
	private static void extract(ZipArchiveEntry entry, string location)
	{
		using Stream source = entry.Open();
		using FileStream target = File.Create(location);
		byte[] piece = new byte[81920];
		long taken = 0L;
		for (int read = source.Read(piece); read > 0; read = source.Read(piece))
		{
			taken += read;
			if (taken > most_file)
			{
				throw new InvalidDataException(entry.Name + " ist zu gross.");
			}
			target.Write(piece, 0, read);
		}
	}

	/// <summary>
	/// A null byte array gives null, meaning no complaint. Otherwise the root must be
	/// score-partwise with at least one part, and any error while reading becomes a message that
	/// includes the error text.
	/// </summary>
	private static string unfit(byte[] notes)
	{
		if (notes == null)
		{
			return null;
		}
		try
		{
			xml_element root = xml.read(read_text(notes)).root;
			return (!(root.name == "score-partwise") || root.child("part") == null) ? "Die Datei ist keine MusicXML-Partitur." : null;
		}
		catch (Exception error)
		{
			return "Die Noten sind kein gültiges XML: " + error.Message;
		}
	}

	private static string readable(string name)
	{
		// Strips a leading number and its separators, turns hyphens and underscores into spaces,
		// and capitalizes the first letter. For example, "03_ave-verum" becomes "Ave verum". If
		// nothing is left, as with "12-", the name is returned unchanged.
		string spaced = Regex.Replace(name, "^\\d+[\\s._-]+", "").Replace('-', ' ').Replace('_', ' ')
			.Trim();
		if (spaced.Length == 0)
		{
			return name;
		}
		return char.ToUpperInvariant(spaced[0]) + spaced[1..];
	}

	/// <summary>
	/// Backs up the current score, if any, under a stamp after the newest one, then trims the
	/// history to kept_versions.
	/// </summary>
	private void keep_version(string id)
	{
		string score = score_path(id);
		if (score == null)
		{
			return;
		}
		string backup = Directory.CreateDirectory(Path.Combine(history_folder, id)).FullName;
		File.Copy(score, Path.Combine(backup, later_than_newest(id).ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture) + ".musicxml"));
		foreach (string excess in versions(id).SkipLast(kept_versions))
		{
			File.Delete(excess);
		}
	}

	/// <summary>
	/// True exactly when the name ends in .musicxml or .xml, in any letter case. A null name counts
	/// as empty and gives false.
	/// </summary>
	public static bool plain_notes(string name)
	{
		string text = name;
		if (name == null)
		{
			text = "";
		}
		string extension = Path.GetExtension(text).ToLowerInvariant();
		bool flag;
		if (!(extension == ".musicxml"))
		{
			flag = !(extension == ".xml");
		}
		else
		{
			flag = false;
		}
		return !flag;
	}

	/// <summary>
	/// Wraps a bare score as score.musicxml in an in-memory ZIP and passes it to bring with
	/// notes_only, so a replaced piece keeps its PDF and MuseScore source. Reading content.Length
	/// requires a stream that supports it.
	/// </summary>
	public string bring_notes(Stream content, string name, string replace)
	{
		if (content.Length > most_file)
		{
			throw new request_failed(400, "Die Datei ist zu gross.");
		}
		using MemoryStream offered = new MemoryStream();
		using (ZipArchive packed = new ZipArchive(offered, ZipArchiveMode.Create, leaveOpen: true))
		{
			using Stream score = packed.CreateEntry("score.musicxml").Open();
			content.CopyTo(score);
		}
		offered.Position = 0L;
		return bring(offered, name, replace, notes_only: true);
	}

	/// <summary>
	/// Imports one piece from a ZIP, or replaces the piece with id replace. Checks, file choice and
	/// title all happen before the gate is taken. The new folder is then staged and swapped in, and
	/// the method returns the piece id.
	/// </summary>
	public string bring(Stream content, string name, string replace, bool notes_only = false)
	{
		ZipArchive zip;
		try
		{
			zip = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
		}
		catch (InvalidDataException)
		{
			throw new request_failed(400, "Die Datei ist kein gültiges ZIP-Archiv.");
		}
		using (zip)
		{
			// Directory entries (empty Name), names starting with a dot and __MACOSX entries are
			// ignored throughout.
			List<ZipArchiveEntry> entries = zip.Entries.Where((ZipArchiveEntry entry) => entry.Name.Length > 0 && !entry.Name.StartsWith('.') && !entry.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal)).ToList();
			if (entries.Count > most_entries)
			{
				throw new request_failed(400, $"Das ZIP enthält zu viele Dateien (höchstens {most_entries}).");
			}
			if (entries.Any((ZipArchiveEntry entry) => entry.Length > most_file))
			{
				throw new request_failed(400, "Eine Datei im ZIP ist zu gross.");
			}
			json_value packed = null;
			// An optional piece.json anywhere in the archive supplies metadata. If it parses but
			// is not a record, it is ignored; if it does not parse, the call fails with 400.
			ZipArchiveEntry packed_manifest = entries.FirstOrDefault((ZipArchiveEntry entry) => entry.Name.Equals("piece.json", StringComparison.OrdinalIgnoreCase));
			if (packed_manifest != null)
			{
				try
				{
					byte[] bytes = unpacked(packed_manifest);
					packed = ((bytes != null && json.parse(read_text(bytes)) is { kind: json_kind.record } parsed) ? parsed : null);
				}
				catch (FormatException)
				{
					throw new request_failed(400, "Die piece.json im ZIP ist nicht lesbar.");
				}
			}
			// An .mxl entry is opened only when there is no plain .musicxml entry.
			ZipArchive bundle = (named(".musicxml") == null && named(".mxl") is ZipArchiveEntry mxl) ? open_packed(mxl) : null;
			using (bundle)
			{
				// The score is chosen in this order: a .musicxml entry, then the score inside the
				// .mxl, then packed_score over the upload itself, which finds .xml files.
				ZipArchiveEntry score = named(".musicxml") ?? ((bundle != null) ? packed_score(bundle) : packed_score(zip));
				ZipArchiveEntry pdf = named(".pdf");
				ZipArchiveEntry mscz = named(".mscz");
				byte[] musicxml = null;
				bool converted = false;
				if (score == null)
				{
					// A top-level .mscx in the upload means the upload is itself MuseScore data.
					// Otherwise an .mscz entry is opened, and its .mscx is converted.
					using (ZipArchive inner = (muse_score_notes(zip) == null && mscz != null) ? open_packed(mscz) : null)
					{
						ZipArchiveEntry scorefile = (inner == null) ? muse_score_notes(zip) : muse_score_notes(inner);
						if (scorefile == null)
						{
							throw new request_failed(400, "Im ZIP fehlen die Noten: eine MusicXML-Datei (.musicxml oder .mxl) oder eine MuseScore-Datei (.mscz).");
						}
						byte[] raw = unpacked(scorefile);
						musicxml = ((raw != null) ? muse_score.to_music_xml(raw) : null);
						if (musicxml == null)
						{
							throw new request_failed(400, "Die MuseScore-Datei liess sich nicht lesen. Exportiere die Noten in MuseScore als MusicXML und lade diese Datei hoch.");
						}
						// converted is true only when the .mscx sat in the upload itself. The
						// upload is then stored whole as score.mscz further down.
						converted = inner == null;
					}
				}
				if (score != null)
				{
					// Only a MusicXML score taken from the archive is checked here. A converted
					// score is not run through unfit.
					string problem = unfit(unpacked(score));
					if (problem != null)
					{
						throw new request_failed(400, problem);
					}
				}
				List<ZipArchiveEntry> recordings = entries.Where((ZipArchiveEntry entry) => Path.GetExtension(entry.Name).Equals(".mp3", StringComparison.OrdinalIgnoreCase)).ToList();
				// The piece's name comes from the upload's file name, or else from the score or
				// .mscz entry name. A trailing ".musx" is cut only when something remains; for
				// example, "song.musx.mxl" gives "song".
				string place = Path.GetFileNameWithoutExtension(name ?? "");
				if (place == null || place.Length == 0)
				{
					string fallback = score?.Name;
					if (fallback == null)
					{
						fallback = mscz?.Name ?? "";
					}
					place = Path.GetFileNameWithoutExtension(fallback);
				}
				if (place.EndsWith(".musx", StringComparison.OrdinalIgnoreCase) && place.Length > 5)
				{
					place = place.Substring(0, place.Length - 5);
				}
				string imported = said(packed?.member("title"));
				// A title from piece.json wins over one made from the file name. A blank title is
				// allowed only when replacing a piece.
				string title = ((imported != null && imported.Length > 0) ? imported : readable(place));
				if (replace == null && string.IsNullOrWhiteSpace(title))
				{
					throw new request_failed(400, "Aus dem Dateinamen lässt sich kein Titel für das Stück bilden.");
				}
				lock (gate)
				{
					Directory.CreateDirectory(library_folder);
					string id = replace ?? new_id();
					string target = Path.Combine(library_folder, id);
					json_value existing = ((replace == null) ? null : manifest(id));
					if (replace != null && existing == null)
					{
						throw new request_failed(400, "Das Stück, das ersetzt werden soll, gibt es nicht mehr.");
					}
					// Pieces that belong to a person cannot have their files replaced, and the
					// call fails with 403.
					if (said(existing?.member("owner")) is string owner && owner.Length > 0)
					{
						throw new request_failed(403, "Das Stück gehört einer Person. Seine Dateien lassen sich nicht ersetzen.");
					}
					string stage = Path.Combine(library_folder, ".incoming-" + Guid.NewGuid().ToString("N"));
					Directory.CreateDirectory(stage);

					// Used only in notes_only mode: copies the existing file named by a manifest
					// member into the stage under a fixed name, and reports whether it did.
					bool copy_kept(string member, string file)
					{
						if (!notes_only)
						{
							return false;
						}
						if (!(said(existing?.member(member)) is string held) || !library_rules.is_safe_name(held) || !File.Exists(Path.Combine(target, held)))
						{
							return false;
						}
						File.Copy(Path.Combine(target, held), Path.Combine(stage, file));
						return true;
					}

					// Copies an old entry and its file into the stage. A clash with a file already
					// staged gets a number, so "a.pdf" becomes "a-2.pdf".
					json_value copy_reference(json_value entry)
					{
						json_value copied = copy_of(entry);
						if (said(entry.member("file")) is string file && library_rules.is_safe_name(file) && File.Exists(Path.Combine(target, file)))
						{
							string kept = file;
							int taken = 2;
							while (File.Exists(Path.Combine(stage, kept)))
							{
								kept = $"{Path.GetFileNameWithoutExtension(file)}-{taken}{Path.GetExtension(file)}";
								taken++;
							}
							File.Copy(Path.Combine(target, file), Path.Combine(stage, kept));
							copied.set("file", json.text(kept));
						}
						return copied;
					}

					// The existing manifest's value wins unless it is missing or nothing;
					// otherwise the uploaded piece.json supplies the value. Either way a deep copy
					// is returned.
					json_value union_kept(string key)
					{
						json_value value = ((existing?.member(key) is json_value at && at.kind != json_kind.nothing) ? at : packed?.member(key));
						if (value == null)
						{
							return json.nothing();
						}
						return copy_of(value);
					}

					try
					{
						try
						{
							if (score != null)
							{
								extract(score, Path.Combine(stage, "score.musicxml"));
							}
							else
							{
								File.WriteAllBytes(Path.Combine(stage, "score.musicxml"), musicxml);
							}
							if (pdf != null)
							{
								extract(pdf, Path.Combine(stage, "score.pdf"));
							}
							if (mscz != null)
							{
								extract(mscz, Path.Combine(stage, "score.mscz"));
							}
							else if (converted)
							{
								// The whole upload is rewound and saved as the MuseScore source,
								// which requires a seekable stream.
								content.Position = 0L;
								using FileStream flat = File.Create(Path.Combine(stage, "score.mscz"));
								content.CopyTo(flat);
							}
							bool kept_pdf = pdf == null && copy_kept("pdf", "score.pdf");
							bool kept_source = mscz == null && !converted && copy_kept("source", "score.mscz");
							// Audio entries from piece.json are keyed by file name, ignoring case.
							// A file listed twice makes the call fail with 400, and listed keeps
							// their order.
							Dictionary<string, json_value> described_audio = new Dictionary<string, json_value>(StringComparer.OrdinalIgnoreCase);
							List<string> listed = new List<string>();
							IEnumerable<json_value> packed_audio = (packed?.member("audio") is json_value audio && audio.kind == json_kind.list) ? audio.items.Where((json_value found) => found.kind == json_kind.record && said(found.member("file")) != null) : Array.Empty<json_value>();
							foreach (json_value listed_audio in packed_audio)
							{
								if (!described_audio.TryAdd(said(listed_audio.member("file")), listed_audio))
								{
									throw new request_failed(400, "Die piece.json im ZIP ist nicht lesbar.");
								}
								listed.Add(said(listed_audio.member("file")));
							}
							List<json_value> shelf = new List<json_value>();
							HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
							// Recordings listed in piece.json come first in that order, then the
							// rest by name. Stored names are slugged and numbered on clashes:
							// stem.mp3, stem-2.mp3, and so on.
							foreach (ZipArchiveEntry clip in recordings.OrderBy(delegate (ZipArchiveEntry entry)
								{
									int at = listed.FindIndex((string known_name) => known_name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase));
									return (at < 0) ? int.MaxValue : at;
								}).ThenBy((ZipArchiveEntry entry) => entry.Name, StringComparer.OrdinalIgnoreCase))
							{
								string label = library_rules.slug(Path.GetFileNameWithoutExtension(clip.Name));
								string stem = ((label != null && label.Length > 0) ? label : "aufnahme");
								string file = stem + ".mp3";
								for (int taken = 2; !used.Add(file); taken++)
								{
									file = $"{stem}-{taken}.mp3";
								}
								extract(clip, Path.Combine(stage, file));
								json_value recording = described_audio.GetValueOrDefault(clip.Name);
								string given = said(recording?.member("label"));
								string shown = ((given != null && given.Length > 0) ? given : Path.GetFileNameWithoutExtension(clip.Name));
								shelf.Add(json.record().set("label", json.text(shown)).set("part", (recording?.member("part") is json_value part) ? copy_of(part) : json.nothing())
									.set("file", json.text(file)));
							}
							// Old audio entries whose file name the new recordings did not take
							// are kept, and their files are copied into the stage.
							if (existing?.member("audio") is json_value old_audio && old_audio.kind == json_kind.list)
							{
								foreach (json_value kept in old_audio.items.Where(delegate (json_value found)
									{
										if (found.kind != json_kind.record)
										{
											return false;
										}
										string held = said(found.member("file"));
										return held == null || !used.Contains(held);
									}).ToList())
								{
									shelf.Add(copy_reference(kept));
								}
							}
							// Old documents are carried over whole, each with its file copied.
							json_value carried_documents = ((existing?.member("documents") is json_value documents && documents.kind == json_kind.list) ? new json_value
							{
								kind = json_kind.list,
								items = documents.items.Where((json_value found) => found.kind == json_kind.record).Select((json_value found) => copy_reference(found)).ToList()
							} : null);
							// One to four leading digits followed by a separator become the order
							// when neither manifest has one. "12 Ave" gives 12, and "12345 x"
							// gives nothing.
							Match number = Regex.Match(place, "^\\d{1,4}(?=[\\s._-])");
							string kept_title = said(union_kept("title"));
							json_value order = union_kept("order");
							json_value fresh = json.record().set("title", json.text((kept_title != null && kept_title.Length > 0) ? kept_title : title)).set("subtitle", json.text(said(union_kept("subtitle")) ?? ""))
								.set("order", (order != null && order.kind != json_kind.nothing) ? order : (number.Success ? json.number(int.Parse(number.Value)) : json.nothing()))
								.set("tempo", union_kept("tempo"));
							// These settings follow the union_kept rule, so replacing a piece
							// keeps its folder, sharing, owner and links.
							foreach (string setting in new string[12]
							{
								"folder", "private", "groups", "owner", "group", "sharedFolder", "noPrint", "warmup", "warmupDirection", "tutorial",
								"comp", "links"
							})
							{
								fresh.set(setting, union_kept(setting));
							}
							// A new piece that has neither a private setting nor any groups is
							// made private.
							if (replace == null && union_kept("private").kind == json_kind.nothing)
							{
								if (!(union_kept("groups") is json_value inside && inside.kind == json_kind.list && inside.items != null && inside.items.Count > 0))
								{
									fresh.set("private", json.flag(value: true));
								}
							}
							// For parts, unlike union_kept, the uploaded piece.json wins over the
							// existing manifest.
							json_value parts = ((packed?.member("parts") is json_value listed_parts && listed_parts.kind != json_kind.nothing) ? listed_parts : existing?.member("parts"));
							fresh.set("parts", (parts != null && parts.kind != json_kind.nothing) ? copy_of(parts) : json.list(new string[0], json.text))
								.set("score", json.text("score.musicxml"))
								.set("pdf", (pdf == null && !kept_pdf) ? json.nothing() : json.text("score.pdf"))
								.set("source", (mscz == null && !converted && !kept_source) ? json.nothing() : json.text("score.mscz"))
								.set("audio", new json_value
								{
									kind = json_kind.list,
									items = shelf
								});
							if (carried_documents != null)
							{
								fresh.set("documents", carried_documents);
							}
							// The manifest is written into the stage, and the live score is backed
							// up before the swap, so a replaced score can be restored.
							write(Path.Combine(stage, "piece.json"), json.write(fresh));
							keep_version(id);
						}
						catch (Exception error) when (error is IOException || error is InvalidDataException)
						{
							// Extraction and disk errors become a 400 that includes the error
							// message.
							throw new request_failed(400, "Das ZIP konnte nicht entpackt werden: " + error.Message);
						}
						try
						{
							put_in_place(stage, target);
						}
						catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
						{
							noted($"The piece {id} was not put in its place: {error}");
							// A failed swap is logged in full and reported as 503, so the client
							// can try again.
							throw new request_failed(503, "Das Stück liess sich gerade nicht ablegen, weil eine seiner Dateien benutzt wird. Bitte gleich noch einmal versuchen.");
						}
						return id;
					}
					finally
					{
						// After a successful swap the stage no longer exists. After a failure it
						// is deleted here.
						if (Directory.Exists(stage))
						{
							disk.insisting(delegate
							{
								Directory.Delete(stage, recursive: true);
							});
						}
					}
				}
			}

			// Gives the first kept entry with this extension, ignoring case.
			ZipArchiveEntry named(string extension)
			{
				return entries.FirstOrDefault((ZipArchiveEntry entry) => Path.GetExtension(entry.Name).Equals(extension, StringComparison.OrdinalIgnoreCase));
			}
		}
	}

	/// <summary>
	/// Lists the file names a manifest refers to: the score, the PDF, the source, and the audio and
	/// document files. Only names that pass is_safe_name and carry a stored extension are kept,
	/// each once regardless of case.
	/// </summary>
	private static List<string> files_of(json_value kept)
	{
		return new string[3]
			{
				said(kept.member("score")),
				said(kept.member("pdf")),
				said(kept.member("source"))
			}.Concat(files("audio")).Concat(files("documents")).OfType<string>()
			.Where((string file) => library_rules.is_safe_name(file) && stored.Contains(Path.GetExtension(file).ToLowerInvariant()))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		IEnumerable<string> files(string key)
		{
			if (!(kept.member(key) is json_value shelf) || shelf.kind != json_kind.list)
			{
				return Array.Empty<string>();
			}
			return from entry in shelf.items
				select (entry.kind == json_kind.record) ? said(entry.member("file")) : null;
		}
	}

	/// <summary>
	/// Writes an export to location. Only pieces without an owner are included, and each is read
	/// under the gate by itself. A folder filter keeps the prefix and the folders below it, so
	/// "Advent" matches "Advent/Kinder" but not "Adventus". Returns the number of pieces written.
	/// </summary>
	public int pack(string location, string folder, string piece, bool learning = false)
	{
		string prefix = library_rules.folder_path(folder);
		json_value names = json.record();
		int count = 0;
		using ZipArchive pack = ZipFile.Open(location, ZipArchiveMode.Create);
		void put(string name, string text)
		{
			using Stream target = pack.CreateEntry(name, CompressionLevel.Fastest).Open();
			target.Write(as_file.GetBytes(text));
		}
		Directory.CreateDirectory(library_folder);
		List<string> folders = Directory.EnumerateDirectories(library_folder).Order(StringComparer.Ordinal).ToList();
		foreach (string path in folders)
		{
			string id = Path.GetFileName(path);
			if (!library_rules.is_safe_name(id) || (piece != null && id != piece))
			{
				continue;
			}
			lock (gate)
			{
				json_value kept = manifest(id);
				if (kept == null || said(kept.member("owner")) is { Length: >0 })
				{
					continue;
				}
				string piece_folder = library_rules.folder_path(said(kept.member("folder")));
				if (prefix.Length != 0 && piece_folder != prefix && !piece_folder.StartsWith(prefix + "/", StringComparison.Ordinal))
				{
					continue;
				}
				piece_file card = piece_file.from_json(json.as_record(kept, id));
				// For learning exports, hidden pieces and withheld files are left out.
				if (learning && card.hidden == true)
				{
					continue;
				}
				IEnumerable<string> ids = ((kept.member("groups") is json_value listed && listed.kind == json_kind.list) ? listed.items.Select(said).OfType<string>() : Array.Empty<string>());
				foreach (string member in ids)
				{
					// Records each group's display name once, so bring_all can match groups by
					// name in another library.
					if (names.member(member) == null && persons.group_name(member) is string label)
					{
						names.set(member, json.text(label));
					}
				}
				foreach (string file in files_of(kept))
				{
					if (learning && library_rules.is_withheld(card, file))
					{
						continue;
					}
					string source = resolve(id, file);
					if (source != null)
					{
						// MusicXML text is compressed, while the other files, already compact
						// media or archives, are stored as they are.
						pack.CreateEntryFromFile(source, id + "/" + file, file.EndsWith(".musicxml", StringComparison.OrdinalIgnoreCase) ? CompressionLevel.Fastest : CompressionLevel.NoCompression);
					}
				}
				put(id + "/piece.json", json.write(kept));
				count++;
			}
		}
		// The mark is written after all pieces because it carries their count.
		json_value mark = json.record().set("format", json.number(1.0)).set("pieces", json.number(count))
			.set("groups", names);
		if (learning)
		{
			mark.set("name", json.text((load(Path.Combine(library_folder, "chor.json"), choir_file.from_json) ?? new choir_file(null, null)).name ?? ""));
		}
		put("stimmig-export.json", json.write(mark));
		return count;
	}

	/// <summary>
	/// Brings back an archive that pack wrote: each "id/" folder is one piece. Gives null when the
	/// upload is no ZIP or holds no stimmig-export.json, so it is brought in as one piece. A piece
	/// whose id is in the library is replaced only when replace_existing is true, else kept; the
	/// groups of a piece are matched by the names the export gives for them. A piece that cannot be
	/// brought in is listed as failed and the rest go on.
	/// </summary>
	public brought_archive bring_all(Stream content, bool replace_existing)
	{
		ZipArchive zip;
		try
		{
			zip = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
		}
		catch (InvalidDataException)
		{
			return null;
		}
		using (zip)
		{
			// Without the mark, the method returns null so that the caller can import the upload
			// as a single piece.
			ZipArchiveEntry marked = zip.GetEntry(archive_mark);
			if (marked == null)
			{
				return null;
			}
			List<ZipArchiveEntry> entries = zip.Entries.Where((ZipArchiveEntry entry) => entry.Name.Length > 0 && !entry.Name.StartsWith('.') && !entry.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal)).ToList();
			if (entries.Count > most_archive_entries)
			{
				throw new request_failed(400, $"Das ZIP enthält zu viele Dateien (höchstens {most_archive_entries}).");
			}
			json_value names;
			try
			{
				byte[] bytes = unpacked(marked);
				// names is the mark's "groups" record and may be null. A mark that is not a
				// readable record fails the whole import.
				names = ((bytes != null && json.parse(read_text(bytes)) is { kind: json_kind.record } parsed) ? parsed : throw new FormatException()).member("groups");
			}
			catch (FormatException)
			{
				throw new request_failed(400, "Die stimmig-export.json im ZIP ist nicht lesbar.");
			}
			brought_archive brought = new brought_archive();
			// Only entries exactly one folder deep count. They are grouped by folder name, which
			// serves as the piece id, and taken in name order.
			foreach (IGrouping<string, ZipArchiveEntry> folder in from entry in entries
				where entry.FullName.Count((char letter) => letter == '/') == 1
				group entry by entry.FullName.Substring(0, entry.FullName.IndexOf('/')) into folder
				orderby folder.Key
				select folder)
			{
				string id = folder.Key;
				string shown = id;
				try
				{
					if (!library_rules.is_safe_name(id))
					{
						throw new request_failed(400, "Ungültiger Name.");
					}
					json_value packed;
					try
					{
						byte[] bytes = (folder.FirstOrDefault((ZipArchiveEntry entry) => entry.Name.Equals("piece.json", StringComparison.OrdinalIgnoreCase)) is ZipArchiveEntry packed_manifest) ? unpacked(packed_manifest) : null;
						packed = ((bytes != null && json.parse(read_text(bytes)) is { kind: json_kind.record } parsed) ? parsed : throw new FormatException());
						// The parse result is discarded. This call only checks that the manifest
						// converts, with a FormatException counting as unreadable.
						piece_file.from_json(packed);
					}
					catch (FormatException)
					{
						throw new request_failed(400, "Die piece.json im ZIP ist nicht lesbar.");
					}
					if (said(packed.member("title")) is { Length: >0 } title)
					{
						shown = title;
					}
					// An early skip before any file is read. The check is repeated under the lock.
					if (!replace_existing && manifest(id) != null)
					{
						brought.existing.Add(shown);
						continue;
					}
					// Maps each file the manifest names to the folder entry with that name,
					// ignoring case. Names without an entry are left out.
					Dictionary<string, ZipArchiveEntry> files = new Dictionary<string, ZipArchiveEntry>();
					foreach (string file in files_of(packed))
					{
						if (folder.FirstOrDefault((ZipArchiveEntry entry) => entry.Name.Equals(file, StringComparison.OrdinalIgnoreCase)) is ZipArchiveEntry found)
						{
							files[file] = found;
						}
					}
					// If the named score exists and is not a usable MusicXML score, this piece
					// fails.
					if (said(packed.member("score")) is string notes && files.TryGetValue(notes, out ZipArchiveEntry score) && unfit(unpacked(score)) is string problem)
					{
						throw new request_failed(400, problem);
					}
					// The export names the groups it knew; they are matched outside the gate,
					// because group_for takes the accounts' lock and may make the group. A group
					// the export does not name keeps its id.
					if (packed.member("groups") is json_value listed && listed.kind == json_kind.list)
					{
						// For example, if the export names group "g1" as "Alt" and
						// group_for("Alt") gives "k7", then "g1" becomes "k7". Distinct merges
						// groups that end up the same.
						packed.set("groups", json.list(listed.items.Select(said).OfType<string>().Select((string group) => (said(names?.member(group)) is string label && persons.group_for(label) is string here) ? here : group).Distinct().ToList(), json.text));
					}
					lock (gate)
					{
						Directory.CreateDirectory(library_folder);
						// Read again under the gate, because another call may have created or
						// changed the piece since the first check.
						json_value existing = manifest(id);
						if (existing != null && !replace_existing)
						{
							brought.existing.Add(shown);
							continue;
						}
						if (said(existing?.member("owner")) is { Length: >0 })
						{
							throw new request_failed(403, "Das Stück gehört einer Person. Seine Dateien lassen sich nicht ersetzen.");
						}
						// A new piece keeps its id unless a folder or a history already has it.
						string place = (existing == null && (Directory.Exists(Path.Combine(library_folder, id)) || Directory.Exists(Path.Combine(history_folder, id)))) ? new_id() : id;
						string stage = Path.Combine(library_folder, ".incoming-" + Guid.NewGuid().ToString("N"));
						Directory.CreateDirectory(stage);
						try
						{
							foreach (KeyValuePair<string, ZipArchiveEntry> file in files)
							{
								extract(file.Value, Path.Combine(stage, file.Key));
							}
							// The manifest comes from packed, with groups already remapped, not
							// from the archive's own piece.json bytes.
							write(Path.Combine(stage, "piece.json"), json.write(packed));
							keep_version(place);
							put_in_place(stage, Path.Combine(library_folder, place));
						}
						finally
						{
							if (Directory.Exists(stage))
							{
								disk.insisting(delegate
								{
									Directory.Delete(stage, recursive: true);
								});
							}
						}
						((existing == null) ? brought.added : brought.replaced).Add(shown);
					}
				}
				catch (Exception ex) when (ex is request_failed || ex is FormatException || ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
				{
					noted($"The piece {id} was not brought in: {ex.Message}");
					brought.failed.Add(shown);
				}
			}
			return brought;
		}
	}

	/// <summary>
	/// Builds the shared tables once. stored is the score formats plus every sound extension, so
	/// files_of and add_file agree on recordings.
	/// </summary>
	static content_library()
	{
		kinds = known_kinds();
		as_file = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
		sheets = [".pdf"];
		sounds = [".mp3", ".m4a", ".wav", ".ogg"];
		List<string> allowed = [".musicxml", ".pdf", ".mscz"];
		allowed.AddRange(sounds);
		stored = allowed.ToArray();
	}
}
