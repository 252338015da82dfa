namespace Stimmig
{
    // Consecutive bars that did not come out well.
    internal sealed record weak_passage(int from, int to,
        passage_trouble trouble, int cents);
}
