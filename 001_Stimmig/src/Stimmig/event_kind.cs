namespace Stimmig;

/// <summary>
/// What a score reports about one tap.
/// </summary>
enum event_kind { note, click, chord }
