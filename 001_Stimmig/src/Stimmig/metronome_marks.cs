using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

// A MusicXML metronome mark.
internal static class metronome_marks
{
    // The beat units, from the longest to the shortest.
    private static readonly List<string> units = new() { "breve", "whole", "half", "quarter", "eighth", "16th", "32nd", "64th", "128th" };

    // The notehead each unit is written with, for drawing the mark.
    private static readonly List<string> signs = new() { "𝅜", "𝅝", "𝅗𝅥", "♩", "♪", "𝅘𝅥𝅯", "𝅘𝅥𝅰", "𝅘𝅥𝅱", "𝅘𝅥𝅲" };

    // The length of each unit in quarter notes.
    private static readonly List<double> quarters = new() { 8, 4, 2, 1, 0.5, 0.25, 0.125, 0.0625, 0.03125 };

    private static int unit (xml_element mark)
    {
        // A missing or unknown unit gives -1.
        return units.IndexOf(loose.trimmed(mark.child("beat-unit")?.text ?? ""));
    }

    private static string per_minute (xml_element mark)
    {
        return loose.trimmed(mark.child("per-minute")?.text ?? "");
    }

    // The mark as shown: the notehead, its dots and the number per minute;
    // empty when the unit or the number is missing.
    public static string shown (xml_element mark)
    {
        int unit = metronome_marks.unit(mark);
        string speed = per_minute(mark);
        if (unit < 0 || speed.Length == 0) return "";
        // A dotted quarter at 60 shows as "♩. = 60"; units from the 16th on get a thin space
        // before the dots.
        return $"{signs[unit]}{(unit >= 5 ? "\u2009" : "")}{new string('.', mark.children("beat-unit-dot").Count)} = {speed}";
    }

    // The mark as quarter notes per minute.
    public static double tempo (xml_element mark)
    {
        int unit = metronome_marks.unit(mark);
        if (unit < 0) return 0;
        double beat = quarters[unit];
        double dot = beat;
        // Each dot adds half of what the previous step added: a dotted quarter is 1.5 quarters and
        // a double-dotted one is 1.75.
        for (int i = mark.children("beat-unit-dot").Count; i > 0; i--)
        {
            dot /= 2;
            beat += dot;
        }
        // A dotted quarter at 60 gives 90 quarters per minute.
        double bpm = loose.number(per_minute(mark)) * beat;
        // NaN and negative results both give 0.
        return bpm > 0 ? bpm : 0;
    }
}
