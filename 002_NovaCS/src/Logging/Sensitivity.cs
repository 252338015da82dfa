namespace NovaCS.Logging;

/// <summary>
/// How much of a value may show where it is logged, in order of strictness: of two markings, the one
/// with the higher value wins.
/// </summary>
public enum Sensitivity
{
    /// <summary>
    /// The value is written as it is.
    /// </summary>
    None = 0,

    /// <summary>
    /// Only the characters the marking keeps at either end show, the rest is one fixed run of stars.
    /// </summary>
    Mask,

    /// <summary>
    /// The value is written as a token keyed with the configured key: the same value under the same
    /// category gives the same token, and nothing of its text shows.
    /// </summary>
    Anonymize,

    /// <summary>
    /// Nothing of the value shows.
    /// </summary>
    Censor,

    /// <summary>
    /// Nothing of the value shows, and no weaker marking can lift this one.
    /// </summary>
    Never
}

/// <summary>
/// What a hub does with marked values, whatever the markings say.
/// </summary>
public enum SensitiveMode
{
    /// <summary>
    /// Each value is redacted the way it is marked.
    /// </summary>
    AsMarked = 0,

    /// <summary>
    /// Every marked value is censored, masks and tokens included.
    /// </summary>
    CensorAll
}
