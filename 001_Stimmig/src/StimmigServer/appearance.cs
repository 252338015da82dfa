namespace StimmigServer;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Stimmig;

/// <summary>The choir image: how large it may be, and which kinds of picture it may be.</summary>
static class choir_image
{
	/// <summary>
	/// 2097152 is 2 × 1024 × 1024, the 2 MB named in the message below.
	/// </summary>
	public const int most = 2097152;

	public const string too_large = "Das Bild ist zu gross (höchstens 2 MB).";

	public const string unknown = "Das Bild muss eine PNG-, JPEG- oder WebP-Datei sein.";

	/// <summary>The type the bytes' own signature names, or null where they are no PNG, JPEG or WebP.</summary>
	public static string? type_of(byte[] bytes)
	{
		bool holds(int at, byte[] expected)
		{
			// Bytes too short for the signature at this offset are no match, so empty or short
			// bytes give null.
			if (bytes.Length < at + expected.Length)
			{
				return false;
			}
			for (var index = 0; index < expected.Length; index++)
			{
				if (bytes[at + index] != expected[index])
				{
					return false;
				}
			}
			return true;
		}

		if (holds(0, [137, 80, 78, 71, 13, 10, 26, 10]))
		{
			return "image/png";
		}
		if (holds(0, [255, 216, 255]))
		{
			return "image/jpeg";
		}
		// The WebP signature is in two parts, four bytes at the start and four at offset 8, and
		// the four between are not checked.
		if (holds(0, [82, 73, 70, 70]) && holds(8, [87, 69, 66, 80]))
		{
			return "image/webp";
		}
		return null;
	}
}

/// <summary>The look as the files said it when they were read, with the style and its tag.</summary>
sealed record kept_look(
	string stamp,
	Stimmig.appearance_colours colours,
	StimmigTheme.choir_scheme scheme,
	kept_image? image,
	string css,
	string tag
)
{
	/// <summary>The look as it is told to a client.</summary>
	public Stimmig.appearance told =>
		new Stimmig.appearance(colours.light, colours.dark, image is null ? null : "choir-image/" + image.hash);
}

/// <summary>The choir image as it was read: its bytes, their type and a short hash of them.</summary>
sealed record kept_image(byte[] bytes, string type, string hash);

/// <summary>Keeps the look between starts: the two colours and the choir image.</summary>
/// <remarks>
/// Two files in the data directory: theme.json for the colours, choir-image for the picture.
/// What is read is checked and not taken as it is: a colours file that cannot be read, or whose
/// colours cannot be read on each other, is noted and the site runs in today's colours; a
/// picture that cannot be read is noted and the site has no picture.
/// </remarks>
sealed class appearance_store
{
	/// <summary>
	/// Written without a byte order mark, so the colours file begins with its JSON.
	/// </summary>
	readonly static Encoding as_file = new UTF8Encoding(false);

	/// <summary>Today's colours, for when there is no colours file or it cannot be read.</summary>
	readonly static appearance_colours no_colours = new(null, null);

	/// <summary>
	/// Fixed when the store is made; both file paths are built from it on each use.
	/// </summary>
	string directory;
	readonly object gate;
	kept_look? last;

	public appearance_store(string data)
	{
		directory = data;
		gate = new object();
	}

	public string colours_file => Path.Combine(directory, "theme.json");

	public string image_file => Path.Combine(directory, "choir-image");

	/// <summary>Told of a file that cannot be read, for who is at the console.</summary>
	/// <remarks>The files are read again only once they change, so each is told once per change.</remarks>
	public Action<string>? noted { get; set; }

	/// <summary>A stamp of when the file was last written and how long it is, or "none".</summary>
	static string stamp_of(string location)
	{
		var file = new FileInfo(location);
		if (file.Exists == false)
		{
			return "none";
		}
		// A change that keeps both the write time and the length keeps the stamp too, and so also
		// the look read before.
		return $"{file.LastWriteTimeUtc.Ticks:x}-{file.Length:x}";
	}

	/// <summary>The look as the files now say it.</summary>
	/// <remarks>
	/// The files are read again only when their stamps change. The tag is of the style's bytes,
	/// so it is the same whichever server answers.
	/// </remarks>
	public kept_look now()
	{
		// When neither file exists this is "none/none". The stamps are taken before the lock, and
		// a write under the lock clears the held look.
		var stamp = stamp_of(colours_file) + "/" + stamp_of(image_file);
		lock (gate)
		{
			// With the same stamps no file is read again, so noted is told at most once for each
			// change.
			if (last is { } held && held.stamp == stamp)
			{
				return held;
			}
			// Reading under the lock keeps two callers from reading the files at once.
			last = read(stamp);
			return last;
		}
	}

	/// <summary>Reads the files as they stand, and notes what cannot be read.</summary>
	kept_look read(string stamp)
	{
		var (colours, scheme) = read_colours();
		var image = read_image();
		var style = StimmigTheme.theme_sheets.overrides(
			scheme, image is null ? null : new StimmigTheme.image_address($"choir-image/{image.hash}")
			).render();
		return new kept_look(stamp, colours, scheme, image, style, tag_of(as_file.GetBytes(style)));
	}

	/// <summary>A quoted tag of the first 16 hex digits of the bytes' SHA-256.</summary>
	static string tag_of(byte[] bytes)
	{
		// 16 hex digits are the first 8 bytes of the hash. The quotes are part of the tag, and the
		// style sheet route compares them as they stand.
		var hash = Convert.ToHexStringLower(SHA256.HashData(bytes)).Substring(0, 16);
		return "\"" + hash + "\"";
	}

	/// <summary>Reads the colours file, or gives today's colours where there is none or it cannot be used.</summary>
	/// <remarks>
	/// A file cannot be used when it cannot be read or parsed, when one of its colours is none,
	/// or when its colours cannot be read on each other.
	/// </remarks>
	(appearance_colours colours, StimmigTheme.choir_scheme scheme) read_colours()
	{
		if (File.Exists(colours_file) == false)
		{
			return (no_colours, StimmigTheme.choir_scheme.standard);
		}
		try
		{
			var text = File.ReadAllText(colours_file);
			var colours = appearance_colours.from_json(
				json.as_record(json.parse(text), "theme.json")
				);
			var looks = scheme_of(colours);
			// The colours are used only when every side reads and no readability check fails.
			if (looks is not null && StimmigTheme.readability.failures(looks.looks()).Count == 0)
			{
				return (colours, looks);
			}
			noted?.Invoke(colours_file
				+ " has colours that are none or cannot be read on each other; the site has today's colours.");
		}
		catch (Exception error) when (error is FormatException or IOException or UnauthorizedAccessException)
		{
			noted?.Invoke(colours_file
				+ " cannot be read (" + error.Message + "); the site has today's colours.");
		}
		return (no_colours, StimmigTheme.choir_scheme.standard);
	}

	/// <summary>The two sides of colours as a scheme, or null where one of them reads no colour.</summary>
	/// <remarks>A side that is not given is today's side.</remarks>
	public static StimmigTheme.choir_scheme? scheme_of(appearance_colours colours)
	{
		// The dark side is read only once the light side has read.
		var light = base_of(colours.light, StimmigTheme.choir_scheme.standard.light);
		if (light is not null)
		{
			var dark = base_of(colours.dark, StimmigTheme.choir_scheme.standard.dark);
			if (dark is not null)
			{
				return new StimmigTheme.choir_scheme(light, dark);
			}
		}
		return null;
	}

	/// <summary>Reads the picture as it stands, and notes what cannot be read.</summary>
	kept_image? read_image()
	{
		if (File.Exists(image_file) == false)
		{
			return null;
		}
		try
		{
			var bytes = File.ReadAllBytes(image_file);
			// The size is checked before the signature, so a file over the limit gets the same
			// note as one of an unknown type.
			if (bytes.Length <= choir_image.most)
			{
				var type = choir_image.type_of(bytes);
				if (type is not null)
				{
					// The same 16 digits form the picture's address, choir-image/<hash>.
					var hash = Convert.ToHexStringLower(SHA256.HashData(bytes)).Substring(0, 16);
					return new kept_image(bytes, type, hash);
				}
			}
			noted?.Invoke(image_file + " is no PNG, JPEG or WebP of 2 MB at most; the site has no image.");
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			noted?.Invoke(image_file + " cannot be read (" + error.Message + "); the site has no image.");
		}
		return null;
	}

	/// <summary>Sets the two colours; a side that is today's is not kept, and where both are, the file is removed.</summary>
	/// <remarks>Refused unless every colour is one and they can be read on each other.</remarks>
	public void set_colours(appearance_colours given)
	{
		var looks = scheme_of(given);
		if (looks is null)
		{
			throw new request_failed(400, "Eine der Farben ist keine Farbe (#rrggbb).");
		}
		var failures = StimmigTheme.readability.failures(looks.looks());
		if (failures is { Count: > 0 })
		{
			throw new request_failed(400, "Diese Farben sind schlecht lesbar. " + string.Join(" ", failures));
		}
		// A side equal to today's becomes null, so only the changed sides are written.
		var light = colour_of(looks.light, StimmigTheme.choir_scheme.standard.light);
		var dark = colour_of(looks.dark, StimmigTheme.choir_scheme.standard.dark);
		lock (gate)
		{
			// With both sides at today's colours the file is removed, and a later read gives
			// today's colours because there is no file.
			if (light is null && dark is null)
			{
				if (File.Exists(colours_file))
				{
					disk.insisting(() => File.Delete(colours_file));
				}
			}
			else
			{
				write(
					colours_file,
					as_file.GetBytes(json.write(new appearance_colours(light, dark).to_json(), true))
					);
			}
			// Clearing the held look makes the next now read the files, even when the write left
			// the stamps as they were.
			last = null;
		}
	}

	/// <summary>The base colours of one side: today's where none are given, or null where the given are no colours.</summary>
	internal static StimmigTheme.base_colours? base_of(look_colours? given, StimmigTheme.base_colours standard)
	{
		return given is null
			? standard
			: StimmigTheme.base_colours.read(given.paper, given.text, given.accent);
	}

	/// <summary>One side's colours as they are to be kept, or null where they are today's already.</summary>
	internal static look_colours? colour_of(StimmigTheme.base_colours colours, StimmigTheme.base_colours standard)
	{
		if (colours.same(standard) == false)
		{
			return new look_colours(colours.paper.to_css(), colours.text.to_css(), colours.accent.to_css());
		}
		return null;
	}

	/// <summary>Sets the picture.</summary>
	/// <remarks>
	/// Checked before it is kept, by its size and by the signature of its own bytes, so what is
	/// kept is what <see cref="read_image"/> would read back.
	/// </remarks>
	public void set_image(byte[] bytes)
	{
		// The size is checked first, so a picture that is too large gets 413 whatever its type.
		if (bytes.Length > choir_image.most)
		{
			throw new request_failed(413, choir_image.too_large);
		}
		if (choir_image.type_of(bytes) is null)
		{
			throw new request_failed(400, choir_image.unknown);
		}
		lock (gate)
		{
			write(image_file, bytes);
			last = null;
		}
	}

	/// <summary>Takes the picture away.</summary>
	public void remove_image()
	{
		lock (gate)
		{
			if (File.Exists(image_file))
			{
				disk.insisting(() => File.Delete(image_file));
			}
			last = null;
		}
	}

	/// <summary>Writes beside the file and moves it into place, so a start between them reads either the old file or the new one.</summary>
	static void write(string location, byte[] bytes)
	{
		// The temporary file sits in the same directory, so the move does not leave that
		// directory.
		var temporary = location + ".tmp";
		File.WriteAllBytes(temporary, bytes);
		disk.insisting(() => File.Move(temporary, location, overwrite: true));
	}

}
