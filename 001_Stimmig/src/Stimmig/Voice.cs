/*
 * checks a sung take against the written notes. of tracks pitch over the whole recording and
 * passes it to matched twice. the first pass, offset to sing time, scores the singing. the second,
 * offset to listen time, detects the played tune being heard in the mic. all times are in seconds
 * and are shifted by the measured delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JavaScript;
using TypedArrays;

namespace Stimmig
{
    internal sealed record sing_check(double noise, bool leak, int found, int of, int? cents, int octave, string range) { }

    internal sealed record matched_tones(List<double> cents, List<int> octaves) { }

    internal static class voice_check
    {
        /// the notes a take is checked on: fresh notes at least 0.2 s long
        public static List<written_note> told(List<written_note> notes)
            =>
                notes.Where(
                    note => note.fresh && note.end - note.start >= 0.2
                ).ToList();

        /// <summary>
        /// for each note, takes the median tracked pitch in its window and keeps the absolute cents
        /// and octave if it is within 150 cents
        /// </summary>
        public static matched_tones matched(pitch_track track, List<written_note> tones, double origin)
        {
            var matched = new matched_tones(new List<double>(), new List<int>());
            foreach (var written in tones)
            {
                double duration = written.end - written.start;
                // skips min(0.12 s, a quarter of the note) after onset, so a 0.4 s note skips 0.1
                // s. the window ends 0.06 s after the note. both are converted to track steps
                int first = (int)JsMath.round((origin + written.start
                    + Math.Min(0.12, 0.25 * duration)) / track.step);
                int last = (int)JsMath.round((origin + written.end + 0.06) / track.step);
                var midi = new List<double>();
                for (int at = Math.Max(0, first); at < Math.Min(track.midi.length, last); at++)
                    if (track.midi[at] != 0) midi.Add(track.midi[at]);
                // needs at least 3 nonzero frames and a quarter of the window. a 40 step window
                // needs 10
                if (midi.Count < Math.Max(3, (last - first) * 0.25))
                    continue;
                midi.Sort((a, b) => Math.Sign(a - b));
                var offset = written_notes.deviation(midi[midi.Count / 2], written.pitches);
                if (Math.Abs(offset.cents) <= 150)
                {
                    matched.cents.Add(Math.Abs(offset.cents));
                    matched.octaves.Add(offset.octave);
                }
            }
            return matched;
        }

        /// checks a sung take: the noise level before listening, whether the played
        /// tune leaks into the mic, how close the sung notes came and in which octave
        public static sing_check of(Float32Array samples, double sample_rate,
            List<written_note> notes, double begin, double listen_at, double sing_at,
            double delay, double span, bool warm_up)
        {
            double level(double from, double to)
            {
                // level returns the rms over a time span. an empty span gives 0 because the
                // divisor is at least 1
                int first = Math.Max(0, (int)Math.Floor(from * sample_rate));
                int last = Math.Min(samples.length, (int)Math.Floor(to * sample_rate));
                double sum = 0;
                for (int index = first; index < last; index++) sum += samples[index] * samples[index];
                return Math.Sqrt(sum / Math.Max(1, last - first));
            }

            double before = level(begin + 0.15, listen_at - 0.1);
            double during = level(listen_at + delay + 0.1, listen_at + delay + span);
            var track = pitch.track(samples, sample_rate);
            var tones = voice_check.told(notes);
            var matched = voice_check.matched(track, tones, sing_at + delay);
            // there is a leak if enough notes match within 40 cents at listen time (4 of 10 tones,
            // but at least 3), or if the level during playback is above both 8x the level before
            // and 0.05
            var leak = voice_check.matched(track, tones, listen_at + delay)
                .cents.Count(cents => cents <= 40) >= Math.Max(3, tones.Count * 0.4)
                || during > Math.Max(before * 8, 0.05);
            var octaves = matched.octaves.ToList();
            octaves.Sort((a, b) => a - b);
            // median octave, the upper middle one for an even count, or 0 with no matches
            var octave = octaves.Count > 0 ? octaves[octaves.Count / 2] : 0;
            return new sing_check(
                before,
                leak,
                matched.cents.Count,
                tones.Count,
                matched.cents.Count > 0
                    ? (int)JsMath.round(matched.cents.Sum() / matched.cents.Count)
                    : (int?)null,
                octave,
                matched.cents.Count < Math.Max(3, tones.Count * 0.35) || !warm_up
                    ? null
                    : octave <= -1 ? "tief" : "hoch"
            );
        }
    }
}
