namespace Stimmig;

/// <summary>
/// How well one note was sung.
/// </summary>
enum note_rating { good, ok, off, miss }
