namespace StimmigServer;

using System.Text.RegularExpressions;

/// <summary>The other half of player_host: what counts as a hostname.</summary>
internal static partial class player_host
{
	/// <summary>Labels of letters, digits and inner hyphens, each at most 63 long, joined by dots.</summary>
	[GeneratedRegex(@"^(?=.{1,253}$)[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*$")]
	private static partial Regex host_name();

	/// <summary>
	/// The hostname as it is kept: trimmed, lower case and without a trailing dot; empty for none; null
	/// for what is no bare hostname, such as an address with https:// or a path, a port or a blank inside.
	/// </summary>
	public static string? normalised(string? typed)
	{
		string named = (typed ?? "").Trim().TrimEnd('.').ToLowerInvariant();
		if (named.Length == 0)
			return "";
		return host_name().IsMatch(named) ? named : null;
	}
}
