namespace JavaScript;

using System.Threading;

/// `new Promise((resolve, reject) => { ... })`: a Task that settles when the executor calls `resolve` or `reject`. Its result is
/// what `resolve` was given; waiting on one that was rejected throws what it was rejected with. Whichever is called first wins.
[JavaScriptInterop.External("Promise")]
public class Promise<T> : Task<T>
{
    /// The page's construction, whose executor gets the settling callbacks.
    public Promise(System.Action<System.Action<T>, System.Action<object>> executor) : this(new settling(), executor) {}

    /// The executor runs here, on the thread that made the promise; an exception it throws rejects the promise. The task itself
    /// waits for the outcome.
    private Promise(settling outcome, System.Action<System.Action<T>, System.Action<object>> executor)
        : base(outcome.wait)
    {
        // The executor runs before Start, so resolve may come before the task is scheduled; the
        // event keeps the outcome until wait reads it. An exception thrown after resolve does not
        // change the value.
        try { executor(outcome.resolve, outcome.reject); }
        catch (System.Exception failure) { outcome.reject(failure); }
        // wait blocks a pool thread until resolve or reject is called. An executor that never
        // calls either leaves the task running indefinitely.
        Start();
    }

    /// What a Promise settles with: its value, or the error the executor rejected with.
    private sealed class settling
    {
        /// The value resolve said, or the error reject said.
        private T value;
        private object error;
        private readonly ManualResetEventSlim settled = new ManualResetEventSlim();

        /// <summary>
        /// The first call stores its value. Later calls only set the event again, which is already
        /// set.
        /// </summary>
        public void resolve(T given) { if (!settled.IsSet) value = given; settled.Set(); }
        public void reject(object reason) { if (!settled.IsSet) error = reason; settled.Set(); }

        /// Waits for the promise to settle, then gives its value or throws its error.
        public T wait()
        {
            settled.Wait();
            // A rejection that is not an Exception is thrown as an Exception carrying its text.
            return error switch
            {
                System.Exception exception => throw exception,
                not null => throw new System.Exception($"{error}"),
                _ => value,
            };
        }
    }
}
