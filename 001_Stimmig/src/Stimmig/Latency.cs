/*
 * measures how late each played click shows up in the mic recording, where clicks holds the play
 * times in seconds. the samples are cut into frames of about 2 ms and each frame gets its rms
 * level. the middle frame level is the noise floor. each click's onset is searched for in a window
 * around it, and the delays found are averaged after outliers are dropped. returns null if fewer
 * than 60% of the clicks give a usable delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JavaScript;
using TypedArrays;

namespace Stimmig
{
    internal sealed record click_delay(double delay, double spread, int found, int of) { }

    internal static class latency
    {
        /// mic click lands some time after the one played. per click, the first
        /// frame loud enough within its window gives the delay; outliers around
        /// the middle delay are dropped before averaging
        public static click_delay measure(Float32Array samples, double sample_rate, List<double> clicks)
        {
            // at 48000 Hz the window is 96 samples, so rate is 500 frames per second
            int window = (int)JsMath.round(sample_rate / 500);
            double rate = sample_rate / window;
            // trailing samples that do not fill a whole frame are ignored
            var frames = new Float32Array(samples.length / window);
            var values = new List<double>();
            for (int i = 0; i < frames.length; i++)
            {
                double sum = 0;
                for (int j = 0; j < window; j++)
                {
                    double value = samples[i * window + j];
                    sum += value * value;
                }
                frames[i] = Math.Sqrt(sum / window);
                values.Add(frames[i]);
            }
            values.Sort((a, b) => Math.Sign(a - b));
            // the floor is the median frame level, or 0 when there are no frames
            double floor = values.Count > 0 ? values[values.Count / 2] : 0;
            var delays = new List<double>();
            foreach (var click in clicks)
            {
                // the window runs from 0.12 s before the click to 0.48 s after it. at rate 500, a
                // click at 1.0 s searches frames 440 to 739
                int first = Math.Max(0, (int)JsMath.round((click - 0.12) * rate));
                int last = Math.Min(frames.length, (int)JsMath.round((click + 0.48) * rate));
                double peak = 0;
                for (int i = first; i < last; i++) peak = Math.Max(peak, frames[i]);
                // a click with no clear peak counts as not found
                if (peak < Math.Max(floor * 6, 0.012))
                    continue;
                // the onset is the first frame reaching 30% of the peak, but never below 4x the
                // floor. the delay can be negative
                double cut = Math.Max(floor * 4, peak * 0.3);
                for (int i = first; i < last; i++)
                {
                    if (frames[i] >= cut)
                    {
                        delays.Add(i / rate - click);
                        break;
                    }
                }
            }
            // with 5 clicks at least 3 delays are needed
            if (delays.Count < (int)Math.Ceiling(clicks.Count * 0.6))
                return null;
            var sorted = delays.ToList();
            sorted.Sort((a, b) => Math.Sign(a - b));
            var middle = sorted[sorted.Count / 2];
            // delays more than 70 ms from the median are dropped. the count is checked again after
            // that
            var kept = delays.Where(pt => Math.Abs(pt - middle) < 0.07).ToList();
            if (kept.Count < (int)Math.Ceiling(clicks.Count * 0.6))
                return null;
            double delay = kept.Aggregate(0.0, (sum, each) => sum + each) / kept.Count;
            // spread is the population standard deviation of the kept delays
            return new click_delay(
                delay,
                Math.Sqrt(kept.Aggregate(0.0, (sum, each) => sum + Math.Pow(each - delay, 2)) / kept.Count),
                kept.Count,
                clicks.Count
            );
        }
    }
}
