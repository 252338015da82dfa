namespace StimmigServer;

using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Photino.NET;

/// <summary>
/// The desktop start: the site on a free loopback port, shown in its own window, which signs in as
/// the administration through its token. The server ends when the window closes.
/// </summary>
internal static class desktop
{
	public static void run(installation settings, string[] arguments)
	{
		var (app, entry) = prepared(settings, arguments, open_in_browser);
		app.Start();
		new PhotinoWindow()
			.SetTitle("Stimmig")
			.Load($"http://{entry.host}/desktop/enter?token={entry.token}")
			.WaitForClose();
		app.StopAsync().GetAwaiter().GetResult();
	}

	/// <summary>
	/// The entry for a free loopback port and a new token, and the application built with it on that
	/// port. The host is written as the window sends it.
	/// </summary>
	public static (WebApplication app, desktop_entry entry) prepared(installation settings, string[] arguments, Action<string> open)
	{
		var entry = new desktop_entry(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
			$"127.0.0.1:{free_port()}", person, open);
		return (settings.application([.. arguments, "--urls", $"http://{entry.host}"], entry), entry);
	}

	/// <summary>The administration under the computer's user name.</summary>
	static desktop_person person() => new(Environment.UserName, Environment.UserName);

	static int free_port()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>The computer's browser, as the system opens an address (xdg-open on Linux).</summary>
	static void open_in_browser(string address) => Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
}
