// The page's part for playing a score and judging a sung take of one of its parts.
using Stimmig;
using TypedArrays;

static class sound
{
    /// Prints the sounds that the page's 25 ms ticks schedule in the first second of the score, then,
    /// given a WAV take that starts with the score and the part it sings, the take's analysis.
    public static int play(string score_file, string? take_file, string? part_name)
    {
        var score = music_xml.parse(File.ReadAllText(score_file));
        var player = new playback(new score_sounds(score));
        var sounds = player.play(0, false);
        for (double now = playback.tick_milliseconds / 1000.0; now < 1; now += playback.tick_milliseconds / 1000.0) sounds.AddRange(player.tick(now));
        Console.WriteLine("Zeit    Dauer  Klang");
        foreach (var sounding in sounds)
        {
            var source = sounding.source!;
            string voice = source.kind == event_kind.chord ? "Begleitung" : score.parts[source.part].name;
            var peak = mixing.peak(source, score.parts[source.part].sound, true);
            Console.WriteLine(source.kind == event_kind.click
                ? $"{sounding.time,5:0.000}  {"",5}  Klick{(sounding.strong ? " (betont)" : "")}"
                : $"{sounding.time,5:0.000}  {sounding.length,5:0.000}  {voice} {name(source.midi)} {mixing.frequency(source.midi):0.0} Hz, Spitze {peak:0.000}");
        }
        if (take_file is null || part_name is null) return 0;

        int part = score.parts.FindIndex(found => found.name == part_name);
        var read = wav.read(new Uint8Array(new ArrayBuffer(File.ReadAllBytes(take_file))));
        if (part < 0 || read is null)
        {
            Console.Error.WriteLine(part < 0 ? $"Keine Stimme {part_name}." : $"{take_file} ist keine 16-Bit-PCM-WAV-Datei.");
            return 1;
        }
        var recording = read.channels[0];
        var taken = take_analysis.of(score, part, new sung_take(recording, read.rate, 0,
            player.timeline(0, (double)recording.length / read.rate)));
        var summary = taken.summary;
        Console.WriteLine($"\n{score.parts[part].name}: {summary.score} Punkte, {summary.good} gut, {summary.ok} ok, {summary.off} daneben, {summary.miss} fehlen, im Mittel {summary.cents:+0;-0;0} Cent");
        foreach (var verdict in taken.notes.Where(verdict => verdict.rating != note_rating.good))
            Console.WriteLine($"Takt {verdict.note.measure + 1}, Note {verdict.note.index + 1} ({name(verdict.note.pitches[0])}): {verdict.rating}" +
                (verdict.sung is { } sung ? $", gesungen {name((int)Math.Round(sung))}, {verdict.cents:+0;-0;0} Cent" : ""));
        foreach (var bar in taken.bars)
            Console.WriteLine($"Takt {bar.measure + 1}: {bar.ratio:0.00} getroffen, {bar.cents:+0;-0;0} Cent");
        foreach (var weak in taken.passages)
            Console.WriteLine($"Schwach: Takt {weak.from + 1} bis {weak.to + 1}, {weak.trouble} {weak.cents} Cent");
        return 0;
    }

    /// A MIDI note number by its name, sharps for black keys: 70 gives A#4.
    static string name(int midi) => new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" }[midi % 12] + (midi / 12 - 1);
}
