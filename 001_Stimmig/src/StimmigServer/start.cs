namespace StimmigServer;

using System;
using System.IO;
using Microsoft.AspNetCore.Builder;

/// <summary>
/// The start. `password TEXT` prints the line to keep for that password; `desktop` shows the site in
/// its own window; anything else runs the server with the installation's settings, and its arguments
/// (such as `--urls`) go to the host.
/// </summary>
internal static class start
{
	// The window needs a single-threaded apartment on Windows.
	[STAThread]
	static int Main(string[] arguments)
	{
		if (arguments is ["password", var text])
		{
			Console.WriteLine(password_hash.create(text));
			return 0;
		}
		if (arguments is ["desktop", .. var rest])
		{
			desktop.run(installation.from_environment(), rest);
			return 0;
		}
		installation.from_environment().application(arguments).Run();
		return 0;
	}
}

/// <summary>
/// An installation's settings, which arrive as environment variables: STIMMIG_DATA the data folder,
/// STIMMIG_WEB the web folder (or a .zip of it), STIMMIG_ADMIN_PASSWORD and STIMMIG_SITE_PASSWORD
/// the lines that `password` prints.
/// </summary>
internal sealed record installation(string data, string web, password_hash? administration, password_hash? site)
{
	public static installation from_environment() => new(
		setting("STIMMIG_DATA") ?? "data",
		setting("STIMMIG_WEB") ?? "web",
		password("STIMMIG_ADMIN_PASSWORD"),
		password("STIMMIG_SITE_PASSWORD"));

	static string? setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

	/// <summary>No password for an empty setting; one that `password` did not make stops the start.</summary>
	static password_hash? password(string name) => setting(name) is not { } line ? null
		: password_hash.parse(line) ?? throw new InvalidOperationException(
			$"{name} is not a line that `password` made; run the start with `password` and the password to get one.");

	/// <summary>
	/// The accounts, the library and the site's files opened, and the web application built over them,
	/// for the desktop when a desktop_entry is given.
	/// </summary>
	public WebApplication application(string[] arguments, desktop_entry? desktop = null)
	{
		Directory.CreateDirectory(data);
		web_files files = web.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
			? web_files.of_zip(File.ReadAllBytes(web))
			: Directory.CreateDirectory(web).FullName;
		var people = accounts.open(Path.Combine(data, "accounts.json"));
		var pieces = new content_library(Path.Combine(data, "library"), Path.Combine(data, "history"), people);
		return StimmigServer.web.application(arguments, files, pieces, people, data,
			new site_passwords(administration, site), desktop: desktop);
	}
}
