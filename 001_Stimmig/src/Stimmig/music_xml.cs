using System;
using JavaScript;

// Reading MusicXML, throwing when a file cannot be read as a score.
namespace Stimmig;

internal static class music_xml
{
    // The tempo a file without a tempo mark is played at.
    public const double default_tempo = 120;

    // The number of grid steps in a quarter note that positions snap to.
    public const double grid = 20160;

    public static double snap (double value)
    {
        // A third of a quarter becomes exactly 6720 steps, so rounding removes the floating-point
        // error.
        return JsMath.round(value * music_xml.grid) / music_xml.grid;
    }

    // A label marks spoken words when it starts with "p" and the next
    // character does not break the line.
    public static bool says_spoken (string label)
    {
        // "pa" marks spoken words; "p" alone and "p" followed by a line break do not.
        return label.Length > 1 && label[0] == 'p' && !(label[1] is '\n' or '\r' or '\u2028' or '\u2029');
    }

    // The messages for a file that is not a score.
    public const string not_a_score = "Die Datei ist keine MusicXML-Partitur.";
    public const string uneven_parts = "Die Stimmen haben nicht gleich viele Takte.";

    public static music_score parse (string text, spoken_words phonetic = spoken_words.off)
    {
        xml_document document;
        try
        {
            document = xml.read(text);
        }
        catch (Exception error)
        {
            // Any parser failure becomes a FormatException with the German message first and the
            // parser's message after it.
            throw new FormatException(music_xml.not_a_score + " (" + error.Message + ")");
        }
        return music_xml.read(document, phonetic);
    }

    public static music_score read (xml_document document, spoken_words phonetic = spoken_words.off)
    {
        // Only partwise scores are read; any other root element is rejected.
        if (document.root.name != "score-partwise") throw new FormatException(not_a_score);
        return new score_reader(document, phonetic).read();
    }
}
