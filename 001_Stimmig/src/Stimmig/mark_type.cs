namespace Stimmig;

/// <summary>
/// What a thing in the score is.
/// </summary>
enum mark_type { slur, dynamic, entry, wedge, tie, breath, words }
