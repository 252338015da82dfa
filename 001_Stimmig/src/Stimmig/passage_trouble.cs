namespace Stimmig;

/// <summary>
/// Why a passage fell below the threshold.
/// </summary>
enum passage_trouble { missing, sharp, flat, late, early, unsure }
