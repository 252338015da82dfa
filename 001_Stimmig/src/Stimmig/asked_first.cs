namespace Stimmig;

/// <summary>
/// Something a request should be refused for before the rest of it is read.
/// </summary>
interface asked_first
{
    /// <summary>
    /// Runs before the body is read, so a refusal here comes before any upload is taken in.
    /// </summary>
    void before_body(string route, params string[] placed);
}
