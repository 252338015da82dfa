namespace Stimmig;

/// <summary>
/// What a mark drawn on a copy of the score is.
/// </summary>
enum mark_kind { dynamic, wedge, entry, words }
