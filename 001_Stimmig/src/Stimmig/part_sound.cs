namespace Stimmig;

/// <summary>
/// How one part sounds.
/// </summary>
enum part_sound { voice, piano, guitar }
