using System.Threading.Tasks;

namespace Stimmig;

/// <summary>
/// Moves the prepared requests to whatever serves them and hands back the answer.
/// </summary>
interface transport
{
    /// <summary>
    /// body may be null when a request sends nothing.
    /// </summary>
    Task<answer> send(string method, string path, sent_body? body);
}
