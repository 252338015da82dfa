using TypedArrays;

namespace Stimmig.Tests;

/// Playing a score and judging a sung take: the browser client's sound jobs, on scores read from
/// MusicXML and on takes synthesised here as sine waves and clicks.
public class sound_tests
{
    /// A note such as "C5", a quarter unless longer; after follows its duration inside the note.
    static string n(string pitch, int length = 1, string after = "") =>
        $"<note><pitch><step>{pitch[0]}</step><octave>{pitch[^1]}</octave></pitch><duration>{length}</duration>{after}</note>";

    static string chord(string root) => $"<harmony><root><root-step>{root}</root-step></root><kind>major</kind></harmony>";
    static string words(string text) => $"<direction><direction-type><words>{text}</words></direction-type></direction>";
    static string direction(string type) => $"<direction><direction-type>{type}</direction-type></direction>";

    /// A 4/4 score at 120 bpm, one array of bar bodies per part.
    static music_score score(params string[][] parts) => music_xml.parse(
        "<score-partwise><part-list>" + string.Concat(parts.Select((_, at) => $"<score-part id=\"P{at}\"><part-name>S{at}</part-name></score-part>")) + "</part-list>" +
        string.Concat(parts.Select((bars, at) => $"<part id=\"P{at}\">{rest_runs.bars(bars)}</part>")) + "</score-partwise>");

    /// Sine tones of half amplitude one after another, each a MIDI note (0 for silence) held for seconds.
    static Float32Array tones(double rate, params (double midi, double seconds)[] notes)
    {
        var samples = new List<double>();
        foreach (var (midi, seconds) in notes)
            for (int at = 0; at < (int)(seconds * rate); at++)
                samples.Add(midi == 0 ? 0 : 0.5 * Math.Sin(2 * Math.PI * mixing.frequency(midi) * at / rate));
        return new Float32Array(samples);
    }

    static List<double> times(IEnumerable<scheduled_sound> sounds) => sounds.Select(sound => Math.Round(sound.time, 3)).ToList();

    [Fact]
    public void a_score_plays_with_count_in_speed_pause_jump_rewind_and_renders_for_a_mix()
    {
        var player = new playback(new score_sounds(score([chord("C") + n("C5") + n("D5") + n("E5") + n("F5"), n("G5", 4)])));
        var started = player.play(0, true);
        // Four count-in clicks at 120 bpm, the first strong; the notes wait for the clicks.
        Assert.Equal([0.06, 0.56, 1.06, 1.56], times(started));
        Assert.True(started.All(sound => sound.counted && sound.source is null) && started[0].strong && !started[1].strong);
        Assert.Equal(2, player.position(0.7).count_in);
        // The first beat: the note, a strong click and the held C major chord (bass 48, then 52 55 60).
        var first = player.tick(2.0);
        Assert.Equal([event_kind.note, event_kind.click, event_kind.chord, event_kind.chord, event_kind.chord, event_kind.chord], first.Select(sound => sound.source!.kind));
        Assert.Equal(2.06, first[0].time, 6);
        Assert.Equal(0.485, first[0].length, 6);
        Assert.Equal([48, 52, 55, 60], first.Skip(2).Select(sound => sound.source!.midi));
        Assert.Equal(0.5 * 8 * 0.97, first[2].length, 6);
        var position = player.position(2.31);
        Assert.Equal((0, 0.5), (position.measure, Math.Round(position.at, 6)));
        Assert.Equal([2.56, 2.56], times(player.tick(2.45)));
        // Twice as fast from beat 1: beat 2 falls a quarter second later, not half a second.
        player.set_scale(2.56, 2);
        Assert.Equal([2.81, 2.81], times(player.tick(2.7)));
        player.pause(2.9);
        Assert.False(player.playing);
        Assert.Empty(player.tick(3));
        Assert.Empty(player.jump(3, 1));
        Assert.Equal(79, player.play(3, false)[0].source!.midi);
        Assert.Equal(72, player.rewind(3.1)[0].source!.midi);
        // The whole piece for an offline mix: 5 notes and 4 chord tones, and 8 clicks with the metronome.
        Assert.Equal(9, player.rendered(0.5, false).Count);
        var mix = player.rendered(0.5, true);
        Assert.Equal(17, mix.Count);
        Assert.Equal(0.5 + 3.5 / 2, mix.Last().time, 6);
        Assert.Equal(0.5 + 4 / 2.0 + 1.5, player.rendered_seconds(0.5), 6);
        // Each sound's peak and frequency.
        var note = mix[0].source!;
        Assert.Equal(0.26 * 0.7, mixing.peak(note, part_sound.voice, true), 6);
        Assert.Equal(0.2, mixing.peak(note, part_sound.piano, false), 6);
        Assert.Equal(0.15, mixing.peak(mix.First(sound => sound.source!.kind == event_kind.chord).source!, part_sound.voice, true), 6);
        Assert.Equal(523.25, mixing.frequency(note.midi), 2);
    }

    [Fact]
    public void repeats_unroll_voltas_da_capo_al_fine_dal_segno_al_coda_and_an_upbeat_counts_in_longer()
    {
        const string forward = "<barline location=\"left\"><repeat direction=\"forward\"/></barline>";
        string ending(int number, string type, string repeat = "") =>
            $"<barline location=\"{(type == "start" ? "left" : "right")}\"><ending number=\"{number}\" type=\"{type}\"/>{repeat}</barline>";
        var voltas = score([forward + n("C5", 4), ending(1, "start") + n("D5", 4) + ending(1, "stop", "<repeat direction=\"backward\"/>"),
            ending(2, "start") + n("E5", 4) + ending(2, "stop")]);
        Assert.Equal([0, 1, 0, 2], repeats.unroll(voltas));
        Assert.Equal([0, 1, 2, 0, 1], repeats.unroll(score([n("C5", 4), n("D5", 4) + words("Fine"), n("E5", 4) + words("D.C. al Fine")])));
        Assert.Equal([0, 1, 2, 3, 1, 2, 4], repeats.unroll(score([n("C5", 4), direction("<segno/>") + n("D5", 4),
            n("E5", 4) + words("To Coda"), n("F5", 4) + words("D.S. al Coda"), direction("<coda/>") + n("G5", 4)])));
        // A one-quarter pickup counts 4 + 3 clicks, and its own click falls on its only beat.
        var pickup = score([n("G4"), n("C5", 4)]);
        Assert.True(repeats.is_upbeat(pickup, 0) && !repeats.is_upbeat(pickup, 1));
        var player = new playback(new score_sounds(pickup));
        Assert.Equal(7, player.play(0, true).Count);
        Assert.Equal(1, player.plan.events.Count(sounding => sounding.kind == event_kind.click && sounding.beat == 0 && !sounding.strong));
    }

    [Fact]
    public void dynamics_ramp_through_hairpins_and_notes_sound_with_ties_graces_staccato_and_accents()
    {
        Assert.Equal(0.4, dynamics.level("fp"));
        Assert.Equal(0, dynamics.level("laut"));
        Assert.Equal("f", dynamics.name(1.3));
        // p, then a crescendo over bar 1 that ends where ff stands: reached outright; with no mark after
        // it, one step (1.41 times) up.
        var to_ff = score([direction("<dynamics><p/></dynamics>") + direction("<wedge type=\"crescendo\"/>") + n("C5", 4),
            direction("<wedge type=\"stop\"/>") + direction("<dynamics><ff/></dynamics>") + n("C5", 4)]);
        var curve = dynamics.of(to_ff.parts[0], to_ff);
        Assert.Equal(1.2, curve.at(0, 2), 6);
        Assert.Equal(2.0, curve.at(1, 1), 6);
        var open = score([direction("<dynamics><p/></dynamics>") + direction("<wedge type=\"crescendo\"/>") + n("C5", 4),
            direction("<wedge type=\"stop\"/>") + n("C5", 4)]);
        Assert.Equal(0.4 * 1.41, dynamics.of(open.parts[0], open).at(1, 0), 6);
        // A tie across the bar line grows the note into one of 6 beats; a grace note takes its time
        // from the start of its target; staccato halves a note, an accent raises it by 1.2.
        var sounds = new score_sounds(score([n("C5", 2) + n("D5", 2, "<tie type=\"start\"/>"),
            n("D5", 2, "<tie type=\"stop\"/>") + n("E5", 1, "<notations><articulations><staccato/></articulations></notations>")
            + "<note><grace/><pitch><step>G</step><octave>5</octave></pitch><type>eighth</type></note>"
            + n("F5", 1, "<notations><articulations><accent/></articulations></notations>")]));
        var notes = sounds.notes[0];
        Assert.Equal((2.0, 4.0), (notes[0][1].at, notes[0][1].duration));
        Assert.Equal([(2.0, 0.5, 76, 1.0), (3.0, 0.125, 79, 1.0), (3.125, 0.875, 77, 1.2)],
            notes[1].Select(sound => (sound.at, sound.duration, sound.midi, Math.Round(sound.level, 6))));
    }

    [Fact]
    public void accompaniment_reads_chord_suffixes_and_voices_each_style()
    {
        Assert.Equal([0, 3, 6, 10], accompaniment.intervals("m7b5"));
        Assert.Equal([0, 4, 7, 11, 14], accompaniment.intervals("maj9"));
        Assert.Equal([0, 5, 7, 10], accompaniment.intervals("7sus4"));
        Assert.Equal([0, 3, 6, 9], accompaniment.intervals("dim7"));
        Assert.Equal([0, 7], accompaniment.intervals("5"));
        Assert.Equal([0, 3, 7, 10], accompaniment.intervals("m 7"));
        Assert.Equal([0, 4, 7, 10, 13], accompaniment.intervals("7b9"));
        // C major over two bars, written once: the strokes each style makes (4 tones, the strum 5).
        var two = score([chord("C") + n("C5", 4), n("C5", 4)]);
        var made = accompaniment.styles.ToDictionary(style => style, style => accompaniment.events(two, [0, 1], style));
        Assert.Equal([4, 8, 16, 32, 16, 16, 16, 56], accompaniment.styles.Select(style => made[style].Count));
        Assert.Equal(8, made["hold"][0].duration);
        Assert.Equal([48, 52, 55, 60, 55, 52], made["arpud"].Take(6).Select(sounding => sounding.midi));
        // The bass falls on the first beat of each pair; the strum strikes down on beats, up on 1.5 and 3.5.
        Assert.Equal([0.0, 2, 4, 6], made["bass"].Where(sounding => sounding.midi == 48).Select(sounding => sounding.beat));
        Assert.Equal([0.0, 1, 1.5, 2, 3, 3.5], made["strum"].Where(sounding => sounding.beat < 4).Select(sounding => sounding.beat).Distinct());
    }

    [Fact]
    public void playback_loops_bars_plays_a_sequence_squeezes_rests_changes_style_and_stops_at_the_end()
    {
        var three = score([chord("C") + n("C5", 4), n("D5", 4), n("E5", 4)]);
        var player = new playback(new score_sounds(three));
        player.play(0, false);
        // Changing the style while playing schedules no beat twice: the quarter chords from beat 1 on.
        player.set_style("quarter");
        Assert.Equal([0.56, 0.56, 0.56, 0.56, 0.56], times(player.tick(0.5)));
        // A loop over bars 2 and 3 while bar 1 plays starts at bar 2 and comes round again after 4 s.
        var looped = player.loop_over(1, 1, 2);
        Assert.Equal(1.06, looped[0].time, 6);
        Assert.Equal(74, looped[0].source!.midi);
        var heard = new List<scheduled_sound>();
        for (double now = 1; now < 9.5; now += 0.025) heard.AddRange(player.tick(now));
        Assert.Equal([76, 74, 76, 74], heard.Where(sound => sound.source!.kind == event_kind.note).Select(sound => sound.source!.midi));
        var position = player.position(7.1);
        Assert.Equal((2, 1), (position.measure, position.entry));
        Assert.Equal([1, 2, 1, 2], player.timeline(0, 8).Select(bar => bar.measure));
        Assert.Equal(new path_bar(2, 2, 2), player.timeline(0, 8)[1]);
        // A sequence that does not loop plays to its end, then stops at its first entry.
        player.change_sequence(10, [0, 2], false, 2);
        for (double now = 10; now < 12.2; now += 0.025) player.tick(now);
        Assert.False(player.playing);
        Assert.Equal(0, player.entry);
        // Rests all parts share fold into their first bar; a bar with chords never folds.
        var quiet = new playback(new score_sounds(rest_runs.example(fifth_rests: false)));
        quiet.squeeze(true);
        Assert.Equal([0, 4, 5, 7, 8], quiet.plan.entries.Select(entry => entry.measure));
        quiet.seek(6);
        Assert.Equal(2, quiet.entry);
        quiet.squeeze(false);
        Assert.Equal(5, quiet.plan.entries[quiet.entry].measure);
    }

    [Fact]
    public void a_wav_take_is_read_back_and_its_pitch_tracked()
    {
        var file = wav.file([tones(44100, (0, 0.5), (69, 1), (0, 0.5))], 44100);
        var read = wav.read(file)!;
        var track = pitch.track(read.channels[0], read.rate);
        Assert.Equal(220 / 11025.0, track.step, 9);
        Assert.Equal(0, track.midi[10]);
        Assert.Equal(69, track.midi[50], 1);
        Assert.Equal(0, track.midi[90]);
        var block = tones(48000, (70, 0.05));
        Assert.Equal(70, pitch.live(block, 48000), 1);
        // Too short, or too quiet, gives no pitch.
        Assert.Equal(0, pitch.live(block.subarray(0, 800), 48000));
        Assert.Equal(0, pitch.live(new Float32Array(block.Select(sample => sample / 100)), 48000));
    }

    [Fact]
    public void wav_file_writes_what_wav_read_reads_back_and_read_refuses_what_is_no_16_bit_pcm()
    {
        var bytes = wav.file([new Float32Array([0, 0.5, -1, 2]), new Float32Array([-0.25, 0, 0, -3]), new Float32Array([1])], 8000);
        Assert.Equal(44 + 4 * 2 * 2, bytes.length);
        var read = wav.read(bytes)!;
        Assert.Equal(8000, read.rate);
        Assert.Equal([0, 16383 / 32768.0, -1, 32767 / 32768.0], read.channels[0]);
        Assert.Equal([-0.25, 0, 0, -1], read.channels[1]);
        Assert.Null(wav.read(new Uint8Array(40)));
        // Not RIFF, 8 bits a sample, a chunk size past 2 GB.
        Uint8Array changed(int at, int value) { var copy = bytes.slice(); copy[at] = value; return copy; }
        Assert.Null(wav.read(changed(0, 'X')));
        Assert.Null(wav.read(changed(34, 8)));
        Assert.Null(wav.read(changed(19, 0x80)));
    }

    [Fact]
    public void a_take_is_judged_note_by_note_and_bar_by_bar_and_the_cells_of_a_bar_read()
    {
        var duet = score([chord("C") + n("E5") + n("D5") + n("C5") + n("D5"), chord("G") + n("E5") + n("D5") + n("D5", 2)],
            [n("C5") + n("B4") + n("A4") + n("B4"), n("C5") + n("B4") + n("B4", 2)]);
        var player = new playback(new score_sounds(duet));
        // The alto (C5 B4 A4 B4 | C5 B4 B4) with its A4 sung as A#4, after half a second of lead; the
        // voice stops 0.2 s early.
        var take = tones(22050, (0, 0.5), (72, 0.5), (71, 0.5), (70, 0.5), (71, 0.5), (72, 0.5), (71, 0.5), (71, 0.8), (0, 0.2));
        var taken = take_analysis.of(duet, 1, new sung_take(take, 22050, 0.5, player.timeline(0, 4)));
        Assert.Equal([note_rating.good, note_rating.good, note_rating.off, note_rating.good, note_rating.good, note_rating.good, note_rating.good],
            taken.notes.Select(verdict => verdict.rating));
        Assert.InRange(taken.notes[2].cents!.Value, 95, 105);
        Assert.Equal(0, taken.notes[2].octave);
        Assert.Equal((7, 6, 1, 86), (taken.summary.notes, taken.summary.good, taken.summary.off, taken.summary.score));
        Assert.Equal([(0, 0.75), (1, 1.0)], taken.bars.Select(bar => (bar.measure, bar.ratio)));
        Assert.Empty(taken.passages);
        Assert.Equal(4, taken.length, 6);
        // The cells of bar 2: its first quarter sung as C5, the rest B4, cut where the voice stopped.
        Assert.Equal([new sung_cell(72, false), new sung_cell(71, true)], sung_cells.of(taken.track, 0.5, player.timeline(0, 4)[1], [0, 0.25, 1]));
    }

    [Fact]
    public void weak_passages_are_named_sharp_flat_missing_or_unsure()
    {
        // Whole notes of A4: bar 1 sung 50 cents sharp, bar 3 50 flat, bar 5 silent, bar 7 a semitone
        // off either way; the bars between sung in tune.
        var eight = score(Enumerable.Range(0, 8).Select(bar => bar == 6 ? n("A4", 2) + n("A4", 2) : n("A4", 4)).ToArray());
        var take = tones(11025, (69.5, 2), (69, 2), (68.5, 2), (69, 2), (0, 2), (69, 2), (70, 1), (68, 1), (69, 2));
        var taken = take_analysis.of(eight, 0, new sung_take(take, 11025, 0, new playback(new score_sounds(eight)).timeline(0, 16)));
        Assert.Equal([new weak_passage(0, 0, passage_trouble.sharp, 50), new weak_passage(2, 2, passage_trouble.flat, 50),
            new weak_passage(4, 4, passage_trouble.missing, 0), new weak_passage(6, 6, passage_trouble.unsure, 0)],
            taken.passages.Select(passage => passage with { cents = (int)Math.Round(passage.cents / 5.0) * 5 }));
    }

    [Fact]
    public void the_live_game_scores_notes_in_tune_in_any_octave_and_a_miss_breaks_the_streak()
    {
        var notes = new List<written_note> { new(0, 0, 0, 0, 1, [69], true), new(0, 0, 1, 1, 2, [71], true) };
        var game = new live_score();
        Assert.Equal(new live_heard(true, true, 1, 0.5, 69.3, notes[0]), game.heard(0.5, 69.3, notes));
        // An octave above still hits, and the note comes back in the written octave.
        Assert.Equal(69.2, game.heard(0.6, 81.2, notes).midi, 6);
        Assert.Equal(new live_heard(false, false, 2, 0.7, 0, notes[0]), game.heard(0.7, 0, notes));
        Assert.False(game.heard(1.2, 70, notes).hit);
        Assert.Null(game.heard(3, 70, notes).note);
        Assert.Equal(new live_result(20, 2, 67), game.result());
        Assert.Equal(new live_result(0, 0, 0), new live_score().result());
    }

    [Fact]
    public void the_voice_check_hears_the_noise_the_sung_notes_and_their_octave_and_a_leak()
    {
        // Notes at 0, 0.5 and 1 s after singing starts at 1 s; the mic hears them 0.1 s late, an
        // octave low and 20 cents sharp.
        var notes = Enumerable.Range(0, 3).Select(at => new written_note(0, 0, at, at * 0.5, at * 0.5 + 0.5, [60 + 2 * at], true)).ToList();
        var take = tones(11025, (0, 1.1), (48.2, 0.5), (50.2, 0.5), (52.2, 0.5), (0, 0.5));
        var check = voice_check.of(take, 11025, notes, 0, 0.5, 1, 0.1, 0.3, true);
        Assert.Equal(new sing_check(0, false, 3, 3, 20, -1, "tief"), check);
        Assert.Null(voice_check.of(take, 11025, notes, 0, 0.5, 1, 0.1, 0.3, false).range);
        // Playback heard in the mic leaks; a note under 0.2 s is not asked for.
        Assert.True(voice_check.of(take, 11025, notes, 0, 0.5, 1, 0.1, 3, true).leak);
        Assert.Single(voice_check.told([notes[0], new(0, 0, 1, 1, 1.1, [62], true)]));
    }

    [Fact]
    public void latency_is_measured_from_recorded_clicks_and_refused_when_too_few_are_heard()
    {
        var clicks = new List<double> { 1, 2, 3, 4, 5 };
        var recording = new Float32Array(6 * 48000);
        foreach (var click in clicks.Take(4))
            for (int at = 0; at < 96; at++) recording[(int)((click + 0.05) * 48000) + at] = 0.5;
        var delay = latency.measure(recording, 48000, clicks)!;
        Assert.Equal(0.05, delay.delay, 3);
        Assert.Equal((4, 5), (delay.found, delay.of));
        Assert.Null(latency.measure(recording, 48000, [1, 2, 3, 4, 5, 5.5, 5.6, 5.7]));
    }

    [Fact]
    public void a_recording_is_stretched_in_time_at_its_pitch_and_shifted_in_pitch_at_its_time()
    {
        var take = tones(11025, (69, 1));
        var longer = stretching.stretch(take, 11025, 1.5);
        Assert.Equal(16538, longer.length);
        Assert.Equal(69, pitch.track(longer, 11025).midi[30], 1);
        var same = stretching.stretch(take, 11025, 1.002);
        Assert.Equal(take, same);
        same[0] = 1;
        Assert.NotEqual(1, take[0]);
        // A semitone up over the middle of the take, which keeps its length; a span under 0.1 s stays.
        stretching.shift(take, 2000, 9000, 11025, 100);
        Assert.Equal(11025, take.length);
        Assert.Equal(70, pitch.track(take, 11025).midi[25], 1);
        var before = take.slice();
        stretching.shift(take, 2000, 3000, 11025, 100);
        Assert.Equal(before, take);
    }
}
