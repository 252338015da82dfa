/*
 * declares two data records with no logic, a live reading of a sung note and a points result.
 */
using JavaScript;
using TypedArrays;

namespace Stimmig
{
    internal sealed record live_heard(bool sung, bool hit, int streak, double held, double midi, written_note note) { }

    internal sealed record live_result(int points, int best, int share) { }
}
