using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig
{
    /// <summary>
    /// A sounded event on the plan's clock, in quarter-note beats. duration stays writable so that
    /// a held chord can be lengthened. late staggers the tones of a chord.
    /// </summary>
    internal sealed class play_event
    {
        public readonly event_kind kind;
        public readonly double beat;
        public double duration;
        public int midi;
        public int part;
        public double level;
        public bool strong;
        public double velocity;
        public double late;

        public play_event(event_kind kind, double beat)
        {
            this.kind = kind;
            this.beat = beat;
            level = 1d;
            velocity = 1d;
        }
    }

    // One plan position: a 0-based score index, when it begins on the event clock, and how long it
    // is.
    internal sealed record sequence_entry(int measure, double at, double duration);

    // Where a constant-tempo piece of the beat clock begins, in beats and in seconds, and its
    // tempo.
    internal sealed class tempo_point
    {
        public readonly double beat;
        public double bpm;
        public readonly double seconds;

        public tempo_point(double beat, double bpm, double seconds)
        {
            this.beat = beat;
            this.bpm = bpm;
            this.seconds = seconds;
        }
    }

    // One playback plan: the measures to sound in order, their notes, beat clicks, and
    // accompaniment on one event clock in quarter-note beats, the tempo as constant pieces, and
    // whether it loops.
    internal sealed class sequence_plan
    {
        public readonly List<int> measures;
        public readonly List<sequence_entry> entries = new();
        public readonly bool loop;
        public readonly List<play_event> events;
        public readonly List<tempo_point> tempo = new();
        public readonly double total;

        public sequence_plan(
            score_sounds sounds,
            List<int> measures,
            bool loop,
            string style
        )
        {
            this.measures = measures;
            this.loop = loop;
            music_score score = sounds.score;
            List<play_event> made = new();
            double offset = 0;
            foreach (int index in measures)
            {
                score_measure measure = score.measures[index];
                entries.Add(new(index, offset, measure.duration));

                // One tempo piece per change, so converting between beats and seconds keeps
                // counting from the right tempo.
                tempo_from(offset, measure.tempo_start);
                for (int t = 0; t < measure.tempos.Count; t++)
                {
                    tempo_change change = measure.tempos[t];
                    tempo_from(offset + change.at, change.bpm);
                }

                for (int part = 0; part < sounds.notes.Count; part++)
                {
                    List<sounding_note> sounding = sounds.notes[part][index];
                    for (int i = 0; i < sounding.Count; i++)
                    {
                        sounding_note found = sounding[i];
                        made.Add(new(event_kind.note, offset + found.at)
                        {
                            duration = found.duration,
                            midi = found.midi,
                            part = part,
                            level = found.level
                        });
                    }
                }

                // One click per beat (in the measure's own meter), with beat one marked strong;
                // an upbeat measure counts its clicks back from its end.
                double each = 4d / measure.time.beat_type;
                // An upbeat measure gets no strong click. With a duration of 1.5 in quarter-note
                // beats, its one click falls half a beat in.
                if (repeats.is_upbeat(score, index))
                {
                    for (int hop = (int)Math.Floor(measure.duration / each + 1E-06d); hop >= 1; hop--)
                    {
                        made.Add(new(event_kind.click, offset + measure.duration - hop * each));
                    }
                }
                else
                {
                    for (int beat = 0; beat * each < measure.duration - 1E-06d; beat++)
                    {
                        made.Add(new(event_kind.click, offset + beat * each) { strong = beat == 0 });
                    }
                }

                offset += measure.duration;
            }

            // These events line up with the notes because both sides add measure durations from 0
            // in the same order.
            made.AddRange(accompaniment.events(score, measures, style));
            total = offset;
            // OrderBy is stable, so events on the same beat stay in the order they were added:
            // notes, then clicks, then accompaniment.
            events = made.OrderBy((play_event sounding) => sounding.beat).ToList();
        }

        // Records where a piece of tempo begins; an unchanged tempo adds nothing, and a change at
        // the same beat replaces the last one.
        private void tempo_from(double beat, double bpm)
        {
            // The first piece starts the seconds count at 0.
            if (tempo.Count == 0)
            {
                tempo.Add(new(beat, bpm, 0));
                return;
            }

            tempo_point before = tempo[tempo.Count - 1];
            if (before.bpm == bpm)
            {
                return;
            }

            // A zero-length piece spans no seconds, so only its tempo is replaced.
            if (before.beat == beat)
            {
                before.bpm = bpm;
                return;
            }

            // For example, with 120 bpm from beat 0, a change at beat 8 begins at 4 seconds.
            tempo.Add(new(beat, bpm, before.seconds + (beat - before.beat) * 60d / before.bpm));
        }

        // The tempo piece a beat falls in.
        public tempo_point point(double beat)
        {
            // Beats before the first piece use the first piece. This assumes at least one piece,
            // which exists only when the plan has a measure.
            int at = tempo.Count - 1;
            while (at > 0 && tempo[at].beat > beat)
            {
                at--;
            }

            return tempo[at];
        }

        public double seconds_at(double beat)
        {
            tempo_point at = point(beat);
            // For example, with a piece at beat 8, 4 seconds and 60 bpm, beat 10 falls at 6
            // seconds.
            return at.seconds + (beat - at.beat) * 60d / at.bpm;
        }

        public double beat_at(double seconds)
        {
            int at = tempo.Count - 1;
            while (at > 0 && tempo[at].seconds > seconds)
            {
                at--;
            }

            // This inverts seconds_at with the same search, keyed on seconds.
            return tempo[at].beat + (seconds - tempo[at].seconds) * tempo[at].bpm / 60d;
        }
    }

    // A pairing of the two clocks: a time in seconds and the beat at that time.
    internal sealed record clock_anchor(double time, double beat);

    // Where playing stands: the measure, the beat within it, the plan entry, and the count-in.
    internal sealed record play_position(int measure, double at, int entry, int count_in);
}
