/*
 * Lets a sequence be enumerated many times while its source is read only once, and only as far as
 * asked. Every enumerator replays the shared read list and pulls from the one shared source
 * enumerator when it reaches the list's end.
 */
using System.Collections;

namespace NovaCS.Runtime;

internal sealed class Replayed : IEnumerable, IDisposable
{
    private readonly IEnumerable source;
    private readonly List<object> read;
    private IEnumerator reading;
    private bool ended;

    public Replayed(IEnumerable source)
    {
        this.source = source;
        read = new List<object>();
    }

    public IEnumerator GetEnumerator()
    {
        var index = 0;
        while (true)
        {
            if (index == read.Count)
            {
                if (ended)
                    yield break;
                reading ??= source.GetEnumerator();
                if (!reading.MoveNext())
                {
                    ended = true;
                    yield break;
                }
                read.Add(reading.Current);
            }
            yield return read[index];
            index++;
        }
    }

    /// <summary>
    /// After Dispose no more source elements are read, so later enumerations yield only the
    /// elements already cached.
    /// </summary>
    public void Dispose()
    {
        (reading as IDisposable)?.Dispose();
        ended = true;
    }
}
