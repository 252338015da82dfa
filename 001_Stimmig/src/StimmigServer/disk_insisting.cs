namespace StimmigServer;

using System.IO;

/// <summary>The other half of disk: file actions that another program may hold up for a moment.</summary>
static partial class disk
{
	/// <summary>
	/// Runs a file action, and when it fails for a passing reason (the file held by another program,
	/// a virus scanner, an indexer) tries again after each of the pauses in turn, in milliseconds;
	/// after the last one the failure stands. A missing file or folder is no passing failure.
	/// </summary>
	public static void insisting(Action action)
	{
		foreach (var pause in pauses)
		{
			try
			{
				action();
				return;
			}
			catch (Exception caught) when (passing(caught))
			{
				Thread.Sleep(pause);
			}
		}
		action();
	}

	static bool passing(Exception caught) =>
		caught is UnauthorizedAccessException
		|| caught is IOException and not FileNotFoundException and not DirectoryNotFoundException;
}
