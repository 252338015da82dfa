namespace StimmigServer;

using System.IO;

/// <summary>Writes to the drive.</summary>
static partial class disk
{
	static readonly int[] pauses = [1, 2, 5, 10, 20, 50, 100, 200, 400, 700];

	/// <summary>Writes a file of the given bytes, held by nobody else while it is written, and flushed to the drive.</summary>
	public static void held(string location, byte[] bytes)
	{
		using var file = new FileStream(
			location, FileMode.Create, FileAccess.Write, FileShare.None
			);
		file.Write(bytes);
		// Flushing to the drive, not only out of the stream, keeps the bytes if the machine stops
		// right after.
		file.Flush(flushToDisk: true);
	}
}
