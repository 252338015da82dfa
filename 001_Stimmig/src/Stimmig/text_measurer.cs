namespace Stimmig;

/// <summary>
/// How wide a run of text is drawn.
/// </summary>
interface text_measurer
{
    /// <summary>
    /// The same text can measure differently with pixels and bold, so both go along with it.
    /// </summary>
    double width(string text, int pixels, bool bold);
}
