/*
 * Turns the score's chord symbols into accompaniment events on the beat clock used for the score's
 * notes. events walks the measures in play order and splits each measure at its chord positions.
 * The chord still sounding from the previously played measure covers the measure until its first
 * symbol. For each span it builds a measure_pulse grid from the time signature and passes
 * tones(chord) to strike, which lays out hits for the chosen style. tones voices a chord from its
 * root, its bass and the intervals that intervals parses from the suffix, using take to consume
 * known spellings. In the hold style events keeps the previous chord and its events between
 * measures so that it can lengthen them.
 */
using JavaScript;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig
{
    // Accompaniment built from the score's chord symbols, voiced in one of several styles.
    internal static class accompaniment
    {
        // The accompaniment styles that can be chosen.
        public static readonly List<string> styles = new()
        {
            "hold",
            "whole",
            "half",
            "quarter",
            "bass",
            "arp",
            "arpud",
            "strum"
        };

        /// <summary>
        /// Any step other than C, D, E, F, G or A, B included, gives 11.
        /// </summary>
        private static int pitch_class(string step)
        {
            if (step == "C")
            {
                return 0;
            }

            if (step == "D")
            {
                return 2;
            }

            if (step == "E")
            {
                return 4;
            }

            if (step == "F")
            {
                return 5;
            }

            if (step == "G")
            {
                return 7;
            }

            if (step == "A")
            {
                return 9;
            }

            return 11;
        }

        // The semitone intervals above the root that a chord symbol's suffix names. Longer
        // spellings are tried before their prefixes, so m7b5 is read before m.
        public static List<int> intervals(string suffix)
        {
            // Drops every character that loose.is_space accepts, so the later prefix matches see
            // only the remaining characters.
            string rest = "";
            foreach (char letter in suffix.ToCharArray())
            {
                if (!loose.is_space(letter))
                {
                    rest += letter;
                }
            }

            // The defaults spell a major triad; -1 marks a seventh that is absent, and the third
            // can later become -1 for a power chord.
            int third = 4;
            int fifth = 7;
            int seventh = -1;
            bool major = false;
            List<int> extra = new();

            if (take(["m7b5", "ø7", "ø"], ref rest) != null)
            {
                third = 3;
                fifth = 6;
                seventh = 10;
            }
            else if (take(["dim", "°", "o"], ref rest) != null)
            {
                third = 3;
                fifth = 6;
                if (take(["7"], ref rest) != null)
                {
                    seventh = 9;
                }
            }
            else if (take(["aug", "+"], ref rest) != null)
            {
                fifth = 8;
            }
            else if (take(["maj", "Maj", "MAJ", "M", "Δ"], ref rest) != null)
            {
                major = true;
            }
            else if (take(["m"], ref rest) != null)
            {
                third = 3;
                // Minor-major: "mMaj7" gives [0, 3, 7, 11].
                if (take(["maj", "Maj", "M", "Δ"], ref rest) != null)
                {
                    major = true;
                }
            }

            // Sus is tried both before and after the number, so "sus4" and "7sus4" both parse;
            // "7sus4" gives [0, 5, 7, 10].
            if (take(["sus2"], ref rest) != null)
            {
                third = 2;
            }
            else if (take(["sus4", "sus"], ref rest) != null)
            {
                third = 5;
            }

            // A "5" drops the third, so "5" alone gives [0, 7].
            if (take(["5"], ref rest) != null)
            {
                third = -1;
            }

            if (take(["6"], ref rest) != null)
            {
                extra.Add(9);
            }

            // 9, 11 and 13 all add only the seventh and 14; "9" and "13" both give [0, 4, 7, 10,
            // 14].
            string number = take(["7", "9", "11", "13"], ref rest);
            if (number != null)
            {
                seventh = major ? 11 : 10;
                if (number != "7")
                {
                    extra.Add(14);
                }
            }

            if (take(["sus2"], ref rest) != null)
            {
                third = 2;
            }
            else if (take(["sus4", "sus"], ref rest) != null)
            {
                third = 5;
            }

            // Reads at most four alterations and stops at the first text it does not know; any
            // text left over is ignored. For example, "7b9#9" adds 13 and then 15.
            for (int guard = 0; guard < 4 && rest.Length > 0; guard++)
            {
                if (take(["add9", "add2"], ref rest) != null)
                {
                    extra.Add(14);
                }
                else if (take(["add11", "add4"], ref rest) != null)
                {
                    extra.Add(17);
                }
                else if (take(["b5"], ref rest) != null)
                {
                    fifth = 6;
                }
                else if (take(["#5"], ref rest) != null)
                {
                    fifth = 8;
                }
                else if (take(["b9"], ref rest) != null)
                {
                    extra.Add(13);
                }
                else if (take(["#9"], ref rest) != null)
                {
                    extra.Add(15);
                }
                else
                {
                    break;
                }
            }

            // The list can repeat a pitch class, for example when an added 9 meets a 9 chord;
            // tones drops such repeats after octave folding.
            List<int> made = new() { 0 };
            if (third >= 0)
            {
                made.Add(third);
            }

            made.Add(fifth);
            if (seventh >= 0)
            {
                made.Add(seventh);
            }

            made.AddRange(extra);
            return made;
        }

        // The voicing sounded: the bass in the octave from MIDI 40, and each chord tone once in
        // the octave from MIDI 52, lowest first.
        public static chord_tones tones(chord_symbol chord)
        {
            // An alter can push this below 0 or above 11; in_octave_from folds it back. For example, Cb is
            // -1, which gives 59.
            int root = pitch_class(chord.step) + chord.alter;
            // A slash chord's bass_step replaces the root as the bass; otherwise the root is the
            // bass.
            int bass = chord.bass_step != null ? pitch_class(chord.bass_step) + chord.bass_alter : root;
            List<int> upper = new();
            foreach (int interval in intervals(chord.suffix))
            {
                // Every interval is folded into 52..63, so upper holds unique MIDI notes and
                // always has at least the root. For C9, intervals 0, 4, 7, 10 and 14 become 60,
                // 52, 55, 58 and 62.
                int tone = in_octave_from(52, root + interval);
                if (!upper.Contains(tone))
                {
                    upper.Add(tone);
                }
            }

            upper.Sort((int left, int right) => left - right);
            // The bass folds into 40..51; a C root gives 48.
            return new(in_octave_from(40, bass), upper);
        }

        // The accompaniment's events for the measures in play order, on the same beat clock as
        // the score's notes. In the hold style a chord that carries on into the next measure is
        // held instead of struck again.
        public static List<play_event> events(music_score score, List<int> sequence, string style)
        {
            List<play_event> made = new();
            chord_symbol last = null;
            // beat adds up measure durations in play order, so a repeated measure lands later on
            // the clock each time.
            double beat = 0;
            chord_symbol prior = null;
            List<play_event> held = new();
            foreach (int index in sequence)
            {
                score_measure measure = score.measures[index];
                // Each measure begins with the chord carried from the previously played measure at
                // offset 0, which lasts until the measure's first symbol; the first measure has
                // none to carry, so its span is null and skipped.
                List<double> ats = new() { 0 };
                List<chord_symbol> symbols = new() { last };
                foreach (chord_symbol found in measure.chords)
                {
                    ats.Add(found.at);
                    symbols.Add(found);
                }

                if (measure.chords.Count > 0)
                {
                    last = measure.chords[measure.chords.Count - 1];
                }

                double pulse = 4d / measure.time.beat_type;
                // Compound meters are x/8 with beats a multiple of 3 and at least 6, with a
                // dotted-quarter pulse of three subdivisions. 6/8 gives pulse 1.5 and sub 0.5, and
                // 3/4 gives pulse 1 and sub 0.5.
                bool compound = measure.time.beat_type == 8 && measure.time.beats >= 6 && measure.time.beats % 3 == 0;
                measure_pulse grid = new(compound ? 1.5d : pulse, compound ? 3 : 2, compound);
                // The number of pulses in the measure, at least 1, picks the grouping: 3/4 has 3
                // pulses, so group 3; 4/4 has 4, so 2; 6/8 has 3 / 1.5 = 2, so 2.
                grid.group = Math.Max(1d, JsMath.round(measure.duration / grid.pulse)) % 3d == 0d ? 3 : 2;
                for (int span = 0; span < ats.Count; span++)
                {
                    double from = ats[span];
                    double to = span + 1 < ats.Count ? ats[span + 1] : measure.duration;
                    chord_symbol chord = symbols[span];
                    // A symbol at offset 0 leaves the carried span [0, 0) empty, so it is skipped
                    // here.
                    if (chord == null || to <= from + 1E-06d)
                    {
                        continue;
                    }

                    // The carried chord is the same object as the last one struck, so its held
                    // events are lengthened by this span and no new hit is made.
                    if (style == "hold" && from == 0d && ReferenceEquals(prior, chord))
                    {
                        foreach (play_event before in held)
                        {
                            before.duration += to - from;
                        }

                        continue;
                    }

                    // Marks where this strike's events begin so that hold can keep exactly those.
                    int start = made.Count;
                    strike(made, style, tones(chord), beat, from, to, grid);
                    if (style == "hold")
                    {
                        prior = chord;
                        held = made.Skip(start).ToList();
                    }
                }

                beat += measure.duration;
            }

            return made;
        }

        private static void strike(
            List<play_event> made,
            string style,
            chord_tones chord,
            double start,
            double from,
            double to,
            measure_pulse beat
        )
        {
            // Adds one event per tone. late staggers the tones: a positive spread delays them from
            // low to high, a negative spread from high to low. With 4 tones, 0.012 gives 0, 0.012,
            // 0.024, 0.036 and -0.01 gives 0.03, 0.02, 0.01, 0.
            void add(double id, double duration, List<int> tones, double velocity, double spread)
            {
                for (int at = 0; at < tones.Count; at++)
                {
                    made.Add(new(event_kind.chord, start + id)
                    {
                        duration = duration,
                        midi = tones[at],
                        velocity = velocity,
                        late = Math.Abs(spread) * (spread < 0 ? tones.Count - 1 - at : at)
                    });
                }
            }

            // The harmony is the bass followed by the ascending upper tones.
            List<int> harmony = new() { chord.bass };
            harmony.AddRange(chord.upper);
            if (style == "hold" || style == "whole")
            {
                add(from, to - from, harmony, 1d, 0);
                return;
            }

            // Sets the hit spacing: two pulses for half, one pulse for quarter and bass, one
            // subdivision otherwise; in 4/4 that is 2, 1 and 0.5.
            double pulse =
                style == "half" ? 2d * beat.pulse
                    : style == "quarter" || style == "bass" ? beat.pulse
                    : beat.sub;
            // Goes up and back down without repeating the ends: [b, u1, u2, u3] becomes b, u1, u2,
            // u3, u2, u1. With two tones it only goes up.
            List<int> pattern = style == "arpud"
                ? harmony.Concat(
                        harmony.Skip(1).Take(Math.Max(0, harmony.Count - 2)).Reverse().ToList()
                    )
                    .ToList()
                : harmony;
            // The strum adds the lowest upper tone an octave higher; upper always has an entry, so
            // upper[0] exists.
            List<int> strum = harmony.Append(chord.upper[0] + 12).ToList();
            int step = 0;
            // Each hit is placed from the step count rather than by adding to `at`, so rounding does
            // not build up across hits.
            for (double at = from; at < to - 1E-06d; step++, at = from + step * pulse)
            {
                // The last hit is cut off at the end of the span.
                double duration = Math.Min(pulse, to - at);
                if (style == "half")
                {
                    add(at, duration, harmony, 1d, 0);
                }
                else if (style == "quarter")
                {
                    add(at, duration * 0.95d, harmony, 1d, 0);
                }
                else if (style == "bass")
                {
                    // at is measure-relative, so beat positions count from the measure start. In
                    // 4/4 with group 2, beats 0 and 2 sound a louder bass and beats 1 and 3 sound
                    // softer, shorter upper tones; the span's first hit is always bass.
                    if (step == 0 || JsMath.round(at / beat.pulse) % beat.group == 0)
                    {
                        add(at, duration, new() { chord.bass }, 1.15d, 0);
                    }
                    else
                    {
                        add(at, duration * 0.85d, chord.upper, 0.8d, 0);
                    }
                }
                else if (style == "arp" || style == "arpud")
                {
                    // Sounds one pattern tone per subdivision, each ringing up to 2.5
                    // subdivisions, with the first of each cycle accented.
                    add(at, Math.Min(to - at, duration * 2.5d), new() { pattern[step % pattern.Count] }, step % pattern.Count == 0 ? 1.1d : 0.9d, 0);
                }
                else if (style == "strum")
                {
                    // Downstrokes fall on multiples of per. In 4/4 the subdivisions 0 to 7 give
                    // down, rest, down, up, down, rest, down, up. In 6/8 they give down, rest, up,
                    // down, rest, up.
                    double subdivision = JsMath.round(at / beat.sub);
                    bool down = subdivision % beat.per == 0d;
                    if (down || subdivision % beat.per != 1d || ( !beat.compound && subdivision % 4d != 1d ))
                    {
                        // An upstroke leaves out the bass, runs from high to low and is softer.
                        add(at, duration * 1.7d, down ? strum : strum.Skip(1).ToList(), down ? 1d : 0.6d, down ? 0.012d : -0.01d);
                    }
                }
            }
        }

        /// <summary>
        /// Tries the spellings in array order and consumes the first that prefixes rest, so "sus4"
        /// has to come before "sus". Returns null and leaves rest unchanged when none matches.
        /// </summary>
        private static string take(string[] starts, ref string rest)
        {
            foreach (string start in starts)
            {
                if (rest.StartsWith(start, StringComparison.Ordinal))
                {
                    rest = rest.Substring(start.Length);
                    return start;
                }
            }

            return null;
        }

        // The MIDI note `pitch` names, in the octave that begins at `floor`.
        internal static int in_octave_from(int floor, int pitch)
        {
            // The outer +12 and % keep the result in 0..11, because C# % keeps the sign of a
            // negative left side. For example, in_octave_from(40, 2) gives 50.
            return floor + ((pitch - floor) % 12 + 12) % 12;
        }
    }

    // A measure's pulse: the beat length in quarter notes, how many subdivisions each beat holds,
    // whether the meter is compound, and how many beats group together.
    internal sealed class measure_pulse
    {
        public readonly double pulse;
        public readonly int per;
        public readonly bool compound;
        /// <summary>
        /// sub is the length of one subdivision in quarter notes: pulse divided by per.
        /// </summary>
        public readonly double sub;
        /// <summary>
        /// Starts at 2; events overwrites it with 2 or 3 based on the measure's length in pulses.
        /// </summary>
        public int group;

        public measure_pulse(double pulse, int per, bool compound)
        {
            this.pulse = pulse;
            this.per = per;
            this.compound = compound;
            sub = pulse / per;
            group = 2;
        }
    }
}
