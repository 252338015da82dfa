/*
 * Helpers for the tutorial tests: byte samples named after video and JPEG formats, a fresh
 * temporary folder for each call, a receiver that writes given bytes, and a catcher for refusal
 * statuses.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Stimmig;

namespace StimmigServer;

internal static class tutorial_tests
{
	public static readonly byte[] mp4 =
	[
		0x00, 0x00, 0x00, 0x20, .."ftypisom"u8.ToArray(), 0x00, 0x00, 0x02, 0x00, .."isomiso2avc1mp41"u8.ToArray(),
		0x00, 0x00, 0x00, 0x08, .."free"u8.ToArray(),
	];
	public static readonly byte[] webm =
		[0x1a, 0x45, 0xdf, 0xa3, 0x9f, 0x42, 0x86, 0x81, 0x01, 0x42, 0x82, 0x84, .."webm"u8.ToArray(), 0x42, 0x87, 0x81, 0x04];

	private static string directory()
	{
		var place = Path.Combine(Path.GetTempPath(), "stimmig_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(place);
		return place;
	}

	private static Func<string, Task> sent(byte[] bytes) => location => File.WriteAllBytesAsync(location, bytes);

	/// <summary>
	/// Returns the status of a request_failed, whether thrown directly or wrapped by a task;
	/// returns 0 when nothing throws, and lets other exceptions through.
	/// </summary>
	private static int refused(Action asked)
	{
		try { asked(); }
		catch (AggregateException thrown) when (thrown.InnerException is request_failed asked_for) { return asked_for.status; }
		catch (request_failed asked_for) { return asked_for.status; }
		return 0;
	}

	/// <summary>
	/// Starts with the three bytes that set_poster checks for a JPEG.
	/// </summary>
	public static readonly byte[] jpeg =
		[0xff, 0xd8, 0xff, 0xe0, 0x00, 0x10, .."JFIF"u8.ToArray(), 0x00];
}
