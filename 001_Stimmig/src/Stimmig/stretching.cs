using Float32 = TypedArrays.Float32Array;

namespace Stimmig;

/// <summary>
/// Time stretching by WSOLA: output is exactly the input times the factor, asked
/// for in windows at (almost) original speed and pitch. A window is restarted in
/// the region just before the point where the output time, read as a position in
/// the input, reaches it, at whichever of a range of positions around that point
/// still joins the previous window most smoothly. With a factor of one it is the
/// identity, copying the record unchanged.
/// </summary>
static class stretching
{
    public static Float32 stretch(Float32 samples, double rate, double factor)
    {
        var input_length = samples.length;

        // Factors that are zero, negative or NaN, ones within 0.4% of one, and inputs under 0.2 s
        // are copied as they are. The result is always a new array, never the input itself.
        if (!(factor > 0) || Math.Abs(factor - 1) < 0.004 || input_length < rate * 0.2)
        {
            return samples.slice();
        }

        // At 44100 Hz a window is 970 samples, each pass spans 1940, and the search reaches 397
        // samples either side.
        var window = (int)JavaScript.JsMath.round(rate * 0.022);
        var overlap = 2 * window;
        var search = (int)JavaScript.JsMath.round(rate * 0.009);
        // Output always advances one window per pass while input advances window/factor. With
        // factor 2 that is 485 input samples for every 970 output samples, so the output is twice
        // as long.
        var input_step = window / factor;
        var window_shape = new Float32(overlap);

        for (var position = 0; position < overlap; position++)
        {
            // A Hann window on each pass: each window sits half a window further
            // along than the last, so the windows on either side of every pass
            // sum to one and the music comes out at unit gain.
            window_shape[position] = 0.5 - (0.5 * Math.Cos(2 * Math.PI * (position + 0.5) / overlap));
        }

        // One spare pass length lets the last window be added without running off the end. It is
        // trimmed again on return.
        var output = new Float32((int)Math.Ceiling(input_length * factor) + overlap);
        var joined_at = 0;
        var pass = 0;

        while (true)
        {
            var wants = (int)JavaScript.JsMath.round(pass * input_step);

            if (wants + overlap > input_length)
            {
                break;
            }

            // Search just around where this pass wants to read, no further than a
            // few milliseconds off, for the windows whose opening part continues
            // the joined part best.
            var start = wants;
            // This is where the previous window's second half begins in the input. The new
            // window's first half is matched against it.
            var next = joined_at + window;

            // The first pass has nothing to join, so it reads from its wanted position.
            if (pass > 0 && next + window <= input_length)
            {
                var first = Math.Max(0, wants - search);
                var last = Math.Min(input_length - overlap, wants + search);
                var cost = double.PositiveInfinity;

                // Only every second position and every fifth sample are compared, and a sum stops
                // once it passes the best so far. On equal cost the earliest position wins.
                for (var at = first; at <= last; at += 2)
                {
                    var distance = 0.0;

                    for (var position = 0; position < window && distance < cost; position += 5)
                    {
                        distance += Math.Abs(samples[at + position] - samples[next + position]);
                    }

                    if (distance < cost)
                    {
                        cost = distance;
                        start = at;
                    }
                }
            }

            // Add the window in, quietly at first so that the two windows around
            // a joint come to one another smoothly rather than as a sudden step.
            var output_at = pass * window;

            for (var position = 0; position < overlap; position++)
            {
                output[output_at + position] += samples[start + position] * window_shape[position];
            }

            joined_at = start;
            pass++;
        }

        return output.subarray(0, (int)Math.Ceiling(input_length * factor));
    }

    /// <summary>
    /// Sharp or flat between two positions, in place, by the given interval in
    /// cents, keeping the timing: the span with a cushion around it is stretched
    /// by the interval and read back that much faster. Gently either way, the
    /// change grading in and out over a moment so it is not a step, and a span
    /// too short to stretch cleanly left alone.
    /// </summary>
    public static void shift(Float32 samples, int from, int to, double rate, double cents)
    {
        // 100 cents gives a factor of about 1.0595. Below 0.0045 the change is under about 7.8
        // cents and is skipped.
        var factor = Math.Pow(2, cents / 1200);
        var cushion = (int)JavaScript.JsMath.round(rate * 0.06);
        // A cushion of 60 ms on either side, clamped to the record, gives the stretch context
        // beyond the span.
        var lo = Math.Max(0, from - cushion);
        var hi = Math.Min(samples.length, to + cushion);

        if (to - from < rate * 0.1 || hi - lo < rate * 0.22 || Math.Abs(factor - 1) < 0.0045)
        {
            return;
        }

        var stretched = stretch(samples.subarray(lo, hi), rate, factor);
        // The span is at least 0.1 s, so a quarter of it is at least 25 ms. The 15 ms ramp is
        // therefore normally the smaller value.
        double ease = Math.Min((int)JavaScript.JsMath.round(rate * 0.015), (to - from) >> 2);

        for (var position = from; position < to; position++)
        {
            // Reading the stretched copy factor times faster restores the original timing while
            // raising or lowering the pitch by the factor.
            var at = (position - lo) * factor;
            var before = (int)Math.Floor(at);
            var after = at - before;

            if (before + 1 >= stretched.length)
            {
                break;
            }

            var wanted = (stretched[before] * (1 - after)) + (stretched[before + 1] * after);
            // The blend rises from 0 to 1 over ease samples at each end of the span and stays at 1
            // between.
            var mix = Math.Min(1, Math.Min((position - from) / ease, (to - 1 - position) / ease));
            samples[position] += (wanted - samples[position]) * mix;
        }
    }
}
