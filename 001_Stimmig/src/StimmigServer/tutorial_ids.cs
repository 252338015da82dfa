namespace StimmigServer;

// The other half of tutorial_store: what a video's id looks like.
internal sealed partial class tutorial_store
{
	/// <summary>A video's id: 16 lower-case hex characters, eight random bytes, unlike the 32 of other ids.</summary>
	public static bool is_id(string text) =>
		text is { Length: 16 } && text.All(letter => letter is >= '0' and <= '9' or >= 'a' and <= 'f');
}
