/*
 * Defines the mutable shapes of a sung score and the static tables and arithmetic that relate
 * them. A notation_head spells one pitch as a letter, an alteration and an octave. A
 * notation_event groups heads with duration, lyric, slur and beam data. A notation_measure keeps a
 * list of items per voice key, each item holding an event or a direction string. Durations are
 * counted in ticks against a fixed quarter-note grid, and choir_notation.written passes its text
 * to a new notation_reader and returns that reader's result.
 */
using System;
using System.Collections.Generic;

namespace Stimmig;

// Building blocks for engraving sung cues as MusicXML: heads, events, measures
// and the rules that relate durations, accidentals and keys.
internal sealed record checked_event(note_event sung, int index);
internal sealed record checked_head(note_head head, int index);
internal sealed record checked_token(double at, int order, string text);
internal sealed record choir_range(string[] names, int low, int high,
    string lowest, string highest);

internal sealed class notation_head
{
    public readonly int letter;               // 0..6: C D E F G A B
    public readonly int alter;                // semitones: -2 .. 2
    public readonly int octave;               // MIDI / 12 - 1
    public bool tie;
    public bool tie_stop;
    public string accidental;

    public notation_head(int letter, int alter, int octave)
    {
        this.letter = letter;
        this.alter = alter;
        this.octave = octave;
    }

    /// <summary>
    /// Sounding pitch with C4 at 60: G#4 (letter 4, alter 1, octave 4) gives 12*5 + 7 + 1 = 68,
    /// while B#3 gives 12*4 + 11 + 1 = 60, the same as C4, so spelling and pitch can differ.
    /// </summary>
    public int semitone => 12 * (octave + 1) + notation_rules.semitones[letter] + alter;
    public string written => "CDEFGAB"[letter] + notation_rules.alter_text(alter) + octave;
}

internal sealed class notation_event
{
    public readonly int line;
    public bool rest;
    public bool measure_rest;
    public bool grace;
    public bool slash;
    public readonly List<notation_head> heads;
    public string type;
    public int dots;
    public int actual;
    public int normal;
    public int ticks;
    public bool tie;
    public readonly List<string> slurs;
    public readonly List<string> articulations;
    public readonly List<string> verses;
    public readonly List<string> syllabic;
    public readonly List<bool> extend;
    public readonly Dictionary<int, string> beams;
    public string tuplet;

    public notation_event(int line)
    {
        this.line = line;
        heads = new List<notation_head>();
        // A new event reads as an eighth until something assigns another type.
        type = "eighth";
        slurs = new List<string>();
        articulations = new List<string>();
        verses = new List<string>();
        syllabic = new List<string>();
        extend = new List<bool>();
        beams = new Dictionary<int, string>();
    }
}

internal sealed class notation_item
{
    public readonly notation_event note;
    public readonly string direction;

    public notation_item(notation_event note, string direction)
    {
        this.note = note;
        this.direction = direction;
    }
}

internal sealed class notation_measure
{
    public readonly int line;
    public readonly string number;
    public bool pickup;
    public bool short_allowed;
    public int? fifths;
    public int[] time;
    public bool repeat_start;
    public bool repeat_end;
    public int times = 2;
    public string ending;
    public string ending_stop;
    public string bar_style;
    public string mark;
    public readonly Dictionary<string, List<notation_item>> voices;
    public int length;

    public notation_measure(int line, string number)
    {
        this.line = line;
        this.number = number;
        voices = new Dictionary<string, List<notation_item>>();
    }
}

internal static class notation_rules
{
    public static readonly int[] semitones = { 0, 2, 4, 5, 7, 9, 11 };

    // A tick is one 20 160th of a quarter note; the quarter is the common grid
    // and the other note values follow from it.
    public const int quarter = 20160;

    public static readonly Dictionary<string, string> types = new()
    {
        ["1"] = "whole", ["2"] = "half", ["4"] = "quarter",
        ["8"] = "eighth", ["16"] = "16th", ["32"] = "32nd", ["64"] = "64th"
    };

    /// <summary>
    /// Each value halves the one before. Since 20160 = 2^6 * 9 * 5 * 7, even the 64th (1260) still
    /// divides evenly by 3, 5, 7 or 9, for example 1260 / 7 = 180.
    /// </summary>
    public static readonly Dictionary<string, int> type_ticks = new()
    {
        ["whole"] = 80640, ["half"] = 40320, ["quarter"] = quarter, ["eighth"] = 10080,
        ["16th"] = 5040, ["32nd"] = 2520, ["64th"] = 1260
    };

    public static readonly Dictionary<string, int> beam_levels = new()
    {
        ["eighth"] = 1, ["16th"] = 2, ["32nd"] = 3, ["64th"] = 4
    };

    public static readonly HashSet<string> dynamics = new()
    {
        "pppp", "ppp", "pp", "p", "mp", "mf", "f", "ff", "fff", "ffff",
        "fp", "sf", "sfz", "sfp", "fz", "rfz", "sffz"
    };

    public static readonly Dictionary<string, string> articulation_names = new()
    {
        ["staccato"] = "staccato", ["accent"] = "accent",
        ["breath"] = "breath-mark", ["fermata"] = "fermata"
    };

    public static readonly string[] clefs = { "G", "G8", "F", "C3", "C4" };

    /// <summary>
    /// Zero and any value outside -2..2 give an empty string, so a natural prints no sign.
    /// </summary>
    public static string alter_text(int alter) => alter switch
    {
        2 => "##", 1 => "#", -1 => "b", -2 => "bb", _ => ""
    };

    /// <summary>
    /// Unlike alter_text, zero and any out-of-range value map to "natural".
    /// </summary>
    public static string accidental_name(int alter) => alter switch
    {
        2 => "double-sharp", 1 => "sharp", -1 => "flat", -2 => "flat-flat", _ => "natural"
    };

    // Sharp keys add F C G D A E B in turn; flat keys the same letters reversed.
    public static int key_alter(int fifths, int letter)
    {
        // Letter indices in the order sharps are added: F C G D A E B. Reading from the end gives
        // the flat order B E A D G C F. For fifths = -2 and letter 2 (E), step 0 checks B and step
        // 1 finds E, so the result is -1.
        int[] rising = { 3, 0, 4, 1, 5, 2, 6 };
        // The count is capped at 7, so a fifths value beyond ±7 acts like ±7, and zero returns 0
        // at once.
        for (int n = 0; n < Math.Min(Math.Abs(fifths), 7); n++)
            if ((fifths > 0 ? rising[n] : rising[6 - n]) == letter)
                return fifths > 0 ? 1 : -1;
        return 0;
    }

    /// <summary>
    /// Euclid's algorithm. gcd(a, 0) is a, which lets quarters handle zero ticks.
    /// </summary>
    public static int gcd(int a, int b) => b == 0 ? a : gcd(b, a % b);

    // A duration in ticks as a count of quarter notes, reduced to a fraction.
    public static string quarters(int ticks)
    {
        // A dotted quarter of 30240 ticks has a divisor of 10080, which gives "3/2". A half note
        // of 40320 gives "2", and 0 gives "0". A negative sign stays on the numerator.
        int divisor = gcd(Math.Abs(ticks), quarter);
        int n = quarter / divisor;
        return n == 1 ? $"{ticks / divisor}" : $"{ticks / divisor}/{n}";
    }
}

// The written score of a cue text, as read by notation_reader.
internal static class choir_notation
{
    public static string written(string text) => new notation_reader(text).written();
}
