/*
 * Lets any value, even null, be passed to a function or action through extension-method syntax.
 */
using System.Runtime.CompilerServices;

namespace NovaCS;

public static class FirstArgumentCalls
{
    /// <summary>
    /// Returns the function's result unchanged.
    /// </summary>
    public static TResult FirstArgumentCall<TValue, TResult>(this TValue value, Func<TValue, TResult> call) => call(value);

    public static void FirstArgumentCall<TValue>(this TValue value, Action<TValue> call) => call(value);
}
