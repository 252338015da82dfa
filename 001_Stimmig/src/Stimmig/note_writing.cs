// note_writing — the facts of a written note, and the hand that writes them
//
// A note is spelled twice: sound is where it is, but spelling says which
// line it sits on and where a bar's accidentals fall. A change of pitch
// must carry both at once, so pitch, alter, accidentals and ties are
// written here in one place.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

// ── what the two hands carry between them ──

internal sealed record edit_outcome(string? error, string? done, xml_element? note)
{
    public static edit_outcome failed(string message) => new(message, null, null);
    public static edit_outcome made(xml_element note, string? done = null) => new(null, done, note);
}

internal sealed record note_place(int measure, int nth, int head);

internal sealed record written_pitch(string letter, int alter, int octave);

internal static class note_writing
{
    // the diatonic letters, in order from C (MusicXML "step").
    public static readonly List<string> letters = new() { "C", "D", "E", "F", "G", "A", "B" };
    // the order the sharps go in; the flats take it from the other end
    private const string sharp_order = "FCGDAEB";
    // the chromatic position of each diatonic letter above C
    private static readonly int[] natural = { 0, 2, 4, 5, 7, 9, 11 };
    /// <summary>
    /// This lies outside every real alteration, so it never equals what a note plays.
    /// </summary>
    private const int no_sign = 99;    // an accidental word that names no known alteration

    // the trimmed text of a named child, or null when there is none
    public static string? said(xml_element? inside, string name)
    {
        var element = inside?.child(name);
        return element == null ? null : loose.trimmed(element.text);
    }
    public static double number_of(xml_element? inside, string name, double fallback = 0)
        => loose.otherwise(loose.number(inside?.child(name)?.text), fallback);

    // the chromatic position of a letter above C, 0 for an unknown letter
    public static int natural_of(string letter)
        => letters.IndexOf(letter) < 0 ? 0 : natural[letters.IndexOf(letter)];

    // MusicXML's order of the children inside a note.
    private static readonly List<string> note_order = new()
    {
        "grace", "cue", "chord", "pitch", "unpitched", "rest", "duration",
        "tie", "instrument", "footnote", "level", "voice", "type", "dot",
        "accidental", "time-modification", "stem", "notehead", "notehead-text",
        "staff", "beam", "notations", "lyric", "play", "listen",
    };
    public static xml_element place(xml_element note, xml_element element)
        => place_by(note_order, note, element);

    // inserts before the first child that ranks after the element; an
    // element whose name the order doesn't know lands before every known one.
    public static xml_element place_by(List<string> order, xml_element holder, xml_element element)
    {
        // A name the order doesn't know ranks -1, so every known child ranks after it.
        var rank = order.IndexOf(element.name);
        holder.insert_before(element, holder.elements.Find(other =>
            order.IndexOf(other.name) > rank));
        return element;
    }

    // the alteration a key signature, given in fifths, puts on a letter
    public static int key_alter(int fifths, string letter)
        => fifths > 0 ? (sharp_order.Substring(0, Math.Min(fifths, 7)).Contains(letter) ? 1 : 0)
        : fifths < 0 ? (letter.Length == 1 && sharp_order.Substring(7 - Math.Min(-fifths, 7)).Contains(letter) ? -1 : 0)
        : 0;

    // the sign as a number of semitones (0 when there's no pitch or alter).
    public static int read_alter(xml_element note)
        => (int)JavaScript.JsMath.round(number_of(note.child("pitch"), "alter"));

    public static void write_pitch(xml_element note, written_pitch to)
    {
        var pitch = note.child("pitch")!;
        var step = pitch.child("step");
        if (step != null) step.text = to.letter;
        var octave = pitch.child("octave");
        if (octave != null) octave.text = $"{to.octave}";
        write_alter(note, to.alter);
    }

    // the alter element: removed for 0, otherwise set or inserted before the octave
    public static void write_alter(xml_element note, int alter)
    {
        var pitch = note.child("pitch")!;
        var existing = pitch.child("alter");
        if (alter == 0)
        {
            existing?.remove();
            return;
        }
        if (existing != null) existing.text = $"{alter}";
        else pitch.insert_before(xml.element("alter", $"{alter}"), pitch.child("octave"));
    }
    public static int octave_of(xml_element? pitch)
        => loose.finite(loose.number(pitch?.child("octave")?.text))
            ? (int)loose.number(pitch?.child("octave")?.text) : 0;
    /// <summary>
    /// For example, C4 gives 12 * (4 + 1) + 0 + 0 = 60. A missing octave or step counts as 0.
    /// </summary>
    public static int midi_of(xml_element note) => 12 * (octave_of(note.child("pitch")) + 1)
        + natural_of(said(note.child("pitch"), "step") ?? "") + read_alter(note);

    // whether this note carries a `tie` child of the given type
    public static bool has_tie(xml_element note, string type)
        => note.children("tie").Any(tie => tie.attribute("type") == type);

    // the written fact behind a MIDI number: a letter that already carries
    // the key, then a plain letter, then a neighbouring letter with a sign —
    // up takes the sharp, down takes the flat.
    public static written_pitch spell(int midi, int fifths, int direction)
    {
        // Folding twice keeps the pitch class in 0..11 even for a negative MIDI number.
        var wanted = ((midi % 12) + 12) % 12;
        foreach (var letter in letters)
        {
            var a = key_alter(fifths, letter);
            // Wrapping lets a key's C flat or B sharp match the neighbouring pitch class.
            if (((natural_of(letter) + a) % 12 + 12) % 12 == wanted)
                return at(letter, a);
        }
        foreach (var letter in letters)
            if (natural_of(letter) == wanted) return at(letter, 0);
        foreach (var letter in letters)
        {
            // Only the direction chooses between sharp and flat, so a direction of 0 falls through
            // to plain C.
            if (direction > 0 && natural_of(letter) == wanted - 1) return at(letter, 1);
            if (direction < 0 && natural_of(letter) == wanted + 1) return at(letter, -1);
        }
        // This octave is not exact, since C need not match the pitch.
        return at("C", 0);

        written_pitch at(string letter, int alter)
            => new(letter, alter, (midi - natural_of(letter) - alter) / 12 - 1);
    }
    // the written word for an alteration
    private static string sign_of(int alter) => alter switch
    {
        1 => "sharp", -1 => "flat",
        2 => "double-sharp", -2 => "flat-flat",
        _ => "natural",
    };
    // the alteration an accidental word names, no_sign for any other word
    private static int alter_of(string sign) => sign switch
    {
        "sharp" => 1, "flat" => -1, "natural" => 0,
        "double-sharp" or "sharp-sharp" => 2,
        "flat-flat" => -2,
        _ => no_sign,
    };

    // Brings a measure's accidentals in line with the pitches its notes play.
    // Per letter and octave, the bar remembers the last alteration an
    // accidental set, starting from the key signature:
    //   • the edited note, a note without an accidental, and any note whose
    //     letter and octave are in `touched` (or when `touched` is null) get
    //     their accidental rewritten — shown only when the pitch differs
    //     from what the bar would otherwise read;
    //   • any other note keeps its accidental, whose word is corrected when
    //     it names a different alteration than the note plays.
    // A note that ends a tie is skipped unless its letter was already met.
    public static void renotate(xml_element measure, int fifths, xml_element? edited = null,
        HashSet<string>? touched = null)
    {
        var counted = new Dictionary<string, int>();
        foreach (var note in measure.descendants("note"))
        {
            var pitch = note.child("pitch");
            if (pitch == null) continue;
            var letter = said(pitch, "step") ?? "";
            var key = letter + said(pitch, "octave");
            var alter = read_alter(note);
            var mark = note.child("accidental");
            // A note that continues a tie is left as written and doesn't count toward the bar,
            // unless its letter and octave were already met here.
            if (has_tie(note, "stop") && !counted.ContainsKey(key)) continue;
            // Here "F4" and "F5" are kept apart. An entry exists only once a shown accidental has
            // set it; until then the key rules.
            var heard = counted.ContainsKey(key) ? counted[key] : key_alter(fifths, letter);
            // This compares by identity, so only that very element counts as edited. A null
            // touched set rewrites every note.
            if (object.ReferenceEquals(note, edited) || mark == null
                || touched == null || touched.Contains(key))
            {
                // Removing first means any new mark goes back through place, in MusicXML order.
                mark?.remove();
                if (alter != heard) place(note, xml.element("accidental", sign_of(alter)));
            }
            else if (alter_of(loose.trimmed(mark.text)) != alter)
                mark.text = sign_of(alter);
            // Only a shown accidental changes what later notes in the bar read. A note without one
            // plays what was already heard.
            if (note.child("accidental") != null) counted[key] = alter;
        }
    }

    // removes both halves of a tie of the given type, and notations left empty
    public static void remove_tie(xml_element note, string type)
    {
        foreach (var tie in note.children("tie"))
            if (tie.attribute("type") == type) tie.remove();
        foreach (var holder in note.children("notations"))
        {
            foreach (var tied in holder.children("tied"))
                if (tied.attribute("type") == type) tied.remove();
            // Only a notations left with no element children is removed.
            if (holder.first_element == null) holder.remove();
        }
    }

    // both halves of a written tie: the sounding `tie` and the drawn `tied`
    public static void add_tie(xml_element note, string type)
    {
        // Only the sounding tie is checked, so a second call adds neither half again.
        if (has_tie(note, type)) return;
        var tie = xml.element("tie", "");
        tie.set_attribute("type", type);
        place(note, tie);
        // A new notations goes where note_order puts it.
        var notations = note.child("notations")
            ?? place(note, xml.element("notations", ""));
        var tied = xml.element("tied", "");
        tied.set_attribute("type", type);
        notations.prepend(tied);
    }

    // every note element a sounding moment is written with: its own and
    // those of its chord heads
    public static List<xml_element> elements_of(note_event sung)
    {
        var all = new List<xml_element> { sung.element };
        foreach (var head in sung.heads)
            if (!all.Contains(head.element)) all.Add(head.element);
        return all;
    }

    // the slur marks of the given type a sounding moment's notes carry
    public static List<xml_element> slur_marks(note_event sung, string type)
        => elements_of(sung).SelectMany(note => note.children("notations"))
            .SelectMany(notations => notations.children("slur"))
            .Where(slur => slur.attribute("type") == type).ToList();
    /// <summary>
    /// MusicXML reads a slur without a number as number 1.
    /// </summary>
    public static string slur_number(xml_element slur) => slur.attribute("number") ?? "1";

    // every slur mark in a part without a partner: a start reopened before
    // it stopped, a stop with nothing open, and starts never stopped
    public static List<xml_element> unpaired_slurs(xml_element part)
    {
        var open = new Dictionary<string, xml_element>();
        var stray = new List<xml_element>();
        foreach (var measure in part.children("measure"))
            foreach (var note in measure.children("note"))
                foreach (var notations in note.children("notations"))
                    foreach (var slur in notations.children("slur"))
                    {
                        var number = slur_number(slur);
                        if (slur.attribute("type") == "start")
                        {
                            // A start reopened under the same number leaves the earlier one
                            // unpaired, and the newer one takes its place.
                            if (open.ContainsKey(number)) stray.Add(open[number]);
                            open[number] = slur;
                        }
                        else if (slur.attribute("type") == "stop")
                        {
                            if (!open.ContainsKey(number)) stray.Add(slur);
                            // Measures are read in order, so a slur may open in one bar and close
                            // in a later one.
                            open.Remove(number);
                        }
                    }
        stray.AddRange(open.Values);
        return stray;
    }
    public static void remove_mark(xml_element mark)
    {
        var notations = mark.parent;
        mark.remove();
        // Removing the emptied notations leaves no bare element behind.
        if (notations!.first_element == null) notations.remove();
    }

    // the divisions in force at a measure: the last value given in the
    // attributes of that measure or an earlier one, 1 when none is given
    public static double divisions_at(score_part part, int measure)
    {
        var divisions = 1.0;
        // The measure must be a valid index into part.measures.
        for (var i = 0; i <= measure; i++)
        {
            var element = part.measures[i].element.query("attributes > divisions");
            if (element != null)
                divisions = loose.otherwise(loose.number(element.text), divisions);
        }
        return divisions;
    }
}
