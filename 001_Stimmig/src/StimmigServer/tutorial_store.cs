using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Stimmig;

namespace StimmigServer;

// The video tutorials live in a plain list, tutorials.json, in their folder next to the video and poster files.
internal sealed partial class tutorial_store
{
	public const int most_title = 120;
	public const int most_description = 1000;
	public const string changed_elsewhere = "Inzwischen anderswo geändert – bitte nochmals prüfen.";
	private readonly string directory;
	private readonly object gate = new();
	private static readonly Encoding as_file = new UTF8Encoding(false);
	private List<tutorial_video> known;

	public tutorial_store(string directory)
	{
		this.directory = directory;
		// .upload files come from uploads that were cut off before they were checked. No list
		// entry names them, so they are removed at start.
		if (Directory.Exists(directory))
			foreach (var scratch in Directory.EnumerateFiles(directory, "*.upload"))
			{
				disk.insisting(() => File.Delete(scratch));
			}
	}

	public string list_file => Path.Combine(directory, "tutorials.json");
	public string folder => directory;

	public Action<string> noted { get; set; }

	public List<tutorial_video> all()
	{
		lock (gate)
			return kept().ToList();
	}

	public tutorial_video find(string id)
	{
		lock (gate)
			return kept().FirstOrDefault(video => video.id == id);
	}

	private List<tutorial_video> kept()
	{
		// The list is read from disk once. After that only write replaces it, and callers hold
		// gate.
		if (known != null) return known;
		known = [];
		if (!File.Exists(list_file)) return known;

		try
		{
			known = json.as_list(json.parse(File.ReadAllText(list_file)), "tutorials.json",
					item =>
					{
						var v = json.as_record(item, "a video");
						// An entry stored without a version counts as version 1, like a new
						// upload.
						return tutorial_video.from_json(v.member("version") == null ? v.set("version", json.number(1)) : v);
					})
				.Where(fits)
				.ToList();
		}
		catch (Exception thrown) when (thrown is FormatException or IOException or UnauthorizedAccessException)
		{
			noted?.Invoke(list_file + " cannot be read (" + thrown.Message + "); it is kept as tutorials.json.broken, and the site has no videos.");
			// Moving the broken file aside keeps it from being overwritten by the next write. The
			// site then starts from an empty list.
			disk.insisting(() => File.Move(list_file, list_file + ".broken", true));
		}
		return known;
	}

	// An id names nothing outside the directory, the video file belongs to its video, and the poster
	// is a JPEG whose name says which JPEG it is.
	private static bool fits(tutorial_video video) =>
		is_id(video.id) &&
		(video.file == video.id + ".mp4" || video.file == video.id + ".webm") &&
		(video.poster == "" || Regex.IsMatch(video.poster, "^" + video.id + "-[0-9a-f]{8}\\.jpg$"));

	private void write(List<tutorial_video> videos)
	{
		Directory.CreateDirectory(directory);
		// Writing to .tmp and then moving means the list on disk is always either the old one or
		// the new one, never half written.
		var temporary = list_file + ".tmp";
		disk.held(temporary, as_file.GetBytes(json.write(
			json.list(videos, video => video.to_json()), true)));
		disk.insisting(() => File.Move(temporary, list_file, true));
		// known changes only after the move succeeds. A failed write leaves the previous list in
		// memory.
		known = videos;
	}

	public async Task<tutorial_video> add(string title, Func<string, Task> receive)
	{
		Directory.CreateDirectory(directory);
		// 8 random bytes give 16 lowercase hex characters. This id also names the scratch file,
		// the video file and the poster.
		var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
		var upload = Path.Combine(directory, id + ".upload");
		try
		{
			// The upload is received outside the lock, so a long transfer does not hold up listing
			// or editing.
			await receive(upload);   // it may be refused for being too big, or for being a lie, and then it is removed

			// What was sent is checked before it is kept: a program who claims otherwise can send
			// anything, and the later request for the video would then send it back out labelled as a video.
			var head = new byte[64];
			int read;
			// A file shorter than 64 bytes is judged only on the bytes that arrived.
			using (var stream = File.OpenRead(upload)) read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
			var kind = video_file.kind_of(head.AsSpan(0, read));
			if (kind == null)
				throw new request_failed(400, "Das Video muss eine MP4- oder WebM-Datei sein.");

			var video = new tutorial_video(id, title, "", 0, id + "." + kind, "", 1);
			// The file is moved into place before the list names it, so a listed video has its
			// file on disk.
			disk.insisting(() => File.Move(upload, Path.Combine(directory, video.file)));
			lock (gate)
			{
				var before = kept();
				var after = new List<tutorial_video>(1 + before.Count);
				after.AddRange(before);
				after.Add(video);
				write(after);
			}
			return video;
		}
		finally
		{
			// This removes the scratch file after a refusal or a failed check. After a successful
			// move it is no longer there.
			if (File.Exists(upload)) disk.insisting(() => File.Delete(upload));
		}
	}

	/// <summary>The name a video is listed under: the title the maker typed, cut to the longest title allowed, or "Video" when there is none</summary>
	public static string titled(string title)
	{
		var value = (title ?? "").Trim();
		return value is null or "" ? "Video" : value[..Math.Min(value.Length, most_title)];
	}

	private List<tutorial_video> changed(string id, Func<tutorial_video, tutorial_video> change, bool text)
	{
		lock (gate)
		{
			var videos = kept();
			var at = videos.FindIndex(video => video.id == id);
			if (at < 0)
				throw new request_failed(404, "Dieses Video gibt es nicht.");
			var after = videos.ToList();
			// only a change of the text makes a new version
			after[at] = change(after[at]) with { version = after[at].version + (text ? 1 : 0) };
			write(after);
			return after.ToList();
		}
	}

	/// <summary>Changes the title and description of a video, when the maker is still looking at the version it
	/// changes</summary>
	public List<tutorial_video> describe(string id, tutorial_text text)
	{
		if (text.title == null && text.description == null)
			throw new request_failed(400, "Es gibt nichts zu speichern.");
		if (text.version is not int seen)
			throw new request_failed(400, "Es fehlt, welche Fassung des Videos geändert wurde.");

		lock (gate)
		{
			// The check and the change happen under one lock; changed takes the same lock again.
			// An unknown id falls through to the 404 in changed.
			var current = kept().FirstOrDefault(video => video.id == id);
			if (current != null && current.version != seen)
				throw new request_failed(409, changed_elsewhere, id, current.to_json());

			return changed(id, video => video with
			{
				title = text.title is { } title ? titled(title) : video.title,
				description = text.description is { } description ? description.Trim()[..Math.Min(description.Trim().Length, most_description)] : video.description
			}, text: true);
		}
	}

	/// <summary>Keeps a new poster for a video and removes the one it replaces</summary>
	public List<tutorial_video> set_poster(string id, byte[] bytes, double? seconds)
	{
		if (bytes.Length < 3 || bytes[0] != 0xff || bytes[1] != 0xd8 || bytes[2] != 0xff)
			throw new request_failed(400, "Das Vorschaubild muss ein JPEG sein.");
		// The name comes from the first 8 hex characters of the image's SHA-256. The same image
		// always gets the same name, and a new image gets a new name, which the year-long caching
		// of posters relies on.
		var name = id + "-" + Convert.ToHexStringLower(SHA256.HashData(bytes)).Substring(0, 8) + ".jpg";
		lock (gate)
		{
			string before = "";
			changed(id, video =>
			{
				before = video.poster;
				var temporary = Path.Combine(directory, name + ".tmp");
				disk.held(temporary, bytes);
				disk.insisting(() => File.Move(temporary, Path.Combine(directory, name), true));
				return video with { poster = name, seconds = seconds ?? video.seconds };
			}, text: false);
			poster_kept?.Invoke();
			// The old poster is deleted only when no video still names it. Sending the same image
			// again leaves before equal to name, so the file stays.
			if (before.Length > 0 && kept().All(video => video.poster != before)) gone(before);
			return kept().ToList();
		}
	}

	public Action poster_kept { get; set; }

	public List<tutorial_video> order(List<string> ids)
	{
		lock (gate)
		{
			var videos = kept();
			// The ids must be exactly the current videos, each once. For example, with videos a, b
			// and c, "c, a, b" is accepted and "a, a, b" is refused.
			if (ids.Count != videos.Count || ids.Distinct().Count() != ids.Count || ids.Any(id => videos.All(video => video.id != id)))
				throw new request_failed(400, "Die Reihenfolge muss jedes Video einmal nennen.");
			write(ids.Select(id => videos.Single(video => video.id == id)).ToList());
			return known.ToList();
		}
	}

	/// <summary>Deletes a video: the list first, then its files.</summary>
	public List<tutorial_video> remove(string id)
	{
		tutorial_video video;
		List<tutorial_video> video_kept;
		lock (gate)
		{
			video = kept().FirstOrDefault(video => video.id == id)
				?? throw new request_failed(404, "Dieses Video gibt es nicht.");
			// The list is written before the files go, so they stop being served first. The files
			// are deleted outside the lock.
			video_kept = kept().Where(video => video.id != id).ToList();   // it stops being wanted before it stops being there
			write(video_kept);
		}
		gone(video.file);
		if (video.poster.Length > 0) gone(video.poster);
		return video_kept.ToList();
	}

	private void gone(string file)
	{
		var location = Path.Combine(directory, file);
		if (File.Exists(location)) disk.insisting(() => File.Delete(location));
	}

	/// <summary>Where a published file is on the disk - null for anything the record does not already mention</summary>
	public string location_of(string file)
	{
		lock (gate)
			return kept().Any(video => video.file == file || (video.poster.Length > 0 && video.poster == file)) ? Path.Combine(directory, file) : null;
	}
}
