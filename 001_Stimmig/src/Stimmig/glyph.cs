/*
 * Maps the words a score uses for clefs, time digits, accidentals, breath marks, rests and
 * dynamics onto single characters of a music font, so drawing code can set each sign as one
 * character of text. The constants hold those characters. The lookup functions turn a word or
 * digit into one of them, or into a layout number such as an accidental's width or a rest's
 * position. Each lookup matches its word exactly, case and spelling included. An unknown word
 * gives null or NaN, and an unknown time digit gives the empty string, so callers must check the
 * result before drawing.
 */
namespace Stimmig
{
    /**
     * The music font's code points for notes, clefs, flags, rests and marks.
     */
    static class glyph
    {
        /// <summary>
        /// Jump signs and clefs; the treble clef with the octave below is its own character, not a
        /// treble clef with an 8 added.
        /// </summary>
        public const string segno = "\uE047";
        public const string coda = "\uE048";
        public const string treble_clef = "\uE050";
        public const string treble_clef_8_below = "\uE052";
        public const string alto_clef = "\uE05C";
        public const string bass_clef = "\uE062";

        public const string time_0 = "\uE080";
        public const string time_1 = "\uE081";
        public const string time_2 = "\uE082";
        public const string time_3 = "\uE083";
        public const string time_4 = "\uE084";
        public const string time_5 = "\uE085";
        public const string time_6 = "\uE086";
        public const string time_7 = "\uE087";
        public const string time_8 = "\uE088";
        public const string time_9 = "\uE089";

        public const string whole_head = "\uE0A2";
        public const string half_head = "\uE0A3";
        public const string black_head = "\uE0A4";
        public const string dot = "\uE1E7";

        /// <summary>
        /// Flags come in pairs, the up form followed by the down form on the next code point, so a
        /// stem direction picks one of two constants.
        /// </summary>
        public const string flag_eighth_up = "\uE240";
        public const string flag_eighth_down = "\uE241";
        public const string flag_sixteenth_up = "\uE242";
        public const string flag_sixteenth_down = "\uE243";
        public const string flag_thirty_second_up = "\uE244";
        public const string flag_thirty_second_down = "\uE245";

        public const string flat = "\uE260";
        public const string natural = "\uE261";
        public const string sharp = "\uE262";

        public const string accent = "\uE4A0";
        public const string fermata = "\uE4C0";
        public const string breath_comma = "\uE4CE";
        public const string breath_tick = "\uE4CF";
        public const string breath_upbow = "\uE4D0";
        public const string breath_salzedo = "\uE4D5";

        public const string whole_rest = "\uE4E3";
        public const string half_rest = "\uE4E4";
        public const string quarter_rest = "\uE4E5";
        public const string eighth_rest = "\uE4E6";
        public const string sixteenth_rest = "\uE4E7";
        public const string thirty_second_rest = "\uE4E8";

        public const string piano = "\uE520";
        public const string forte = "\uE522";
        public const string pianississimo = "\uE52A";
        public const string pianissimo = "\uE52B";
        public const string mezzo_piano = "\uE52C";
        public const string mezzo_forte = "\uE52D";
        public const string fortissimo = "\uE52F";
        public const string fortississimo = "\uE530";
        public const string forte_piano = "\uE534";
        public const string forzando = "\uE535";
        public const string sforzando = "\uE536";
        public const string sforzato = "\uE539";

        // The time numeral for each digit; an unknown digit has no sign
        public static string time_digit(int digit)
        {
            // Takes one digit only, so a time signature such as 12 must be split into 1 and 2 by
            // the caller; a value below 0 or above 9 gives the empty string rather than null, so
            // the result can be joined to other text without a check.
            switch (digit)
            {
                case 0: return time_0;
                case 1: return time_1;
                case 2: return time_2;
                case 3: return time_3;
                case 4: return time_4;
                case 5: return time_5;
                case 6: return time_6;
                case 7: return time_7;
                case 8: return time_8;
                case 9: return time_9;
                default: return "";
            }
        }

        /// <summary>
        /// Only the lower-case words flat, natural and sharp are known; any other word gives null.
        /// </summary>
        public static string accidental(string word)
        {
            switch (word)
            {
                case "flat": return flat;
                case "natural": return natural;
                case "sharp": return sharp;
                default: return null;
            }
        }

        // How wide an accidental is, for leaving room for it before the head it stands by
        public static double accidental_width(string word)
        {
            // Widths are relative numbers, with sharp widest at 1.0 and natural narrowest at 0.7;
            // an unknown word gives NaN, which turns any sum it enters into NaN and makes every
            // comparison with it false.
            switch (word)
            {
                case "flat": return 0.9;
                case "natural": return 0.7;
                case "sharp": return 1.0;
                default: return double.NaN;
            }
        }

        public static string breath(string word)
        {
            switch (word)
            {
                case "comma": return breath_comma;
                case "tick": return breath_tick;
                case "upbow": return breath_upbow;
                case "salzedo": return breath_salzedo;
                default: return null;
            }
        }

        /// <summary>
        /// The two shortest lengths are keyed as 16th and 32nd, not spelled out like whole through
        /// eighth, so a caller passing sixteenth gets null.
        /// </summary>
        public static string rest(string word)
        {
            switch (word)
            {
                case "whole": return whole_rest;
                case "half": return half_rest;
                case "quarter": return quarter_rest;
                case "eighth": return eighth_rest;
                case "16th": return sixteenth_rest;
                case "32nd": return thirty_second_rest;
                default: return null;
            }
        }

        public static double rest_position(string word)
        {
            // Where a rest of this length stands: a whole rest sits apart from all the others
            switch (word)
            {
                // Takes the same six words as rest; half through 32nd all give 4, so only whole
                // differs, and any other word gives NaN.
                case "whole": return 6;
                case "half": return 4;
                case "quarter": return 4;
                case "eighth": return 4;
                case "16th": return 4;
                case "32nd": return 4;
                default: return double.NaN;
            }
        }

        public static string dynamic(string word)
        {
            switch (word)
            {
                // Keys are the usual abbreviations, matched case-sensitively, so P or FF give
                // null; sf and sfz lead to different characters.
                case "p": return piano;
                case "f": return forte;
                case "ppp": return pianississimo;
                case "pp": return pianissimo;
                case "mp": return mezzo_piano;
                case "mf": return mezzo_forte;
                case "ff": return fortissimo;
                case "fff": return fortississimo;
                case "fp": return forte_piano;
                case "fz": return forzando;
                case "sf": return sforzando;
                case "sfz": return sforzato;
                default: return null;
            }
        }
    }
}
