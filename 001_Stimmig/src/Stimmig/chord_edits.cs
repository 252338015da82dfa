/*
 * Turns typed chord symbols into MusicXML harmony elements in the first part, and moves them by
 * semitones. set_chord is the entry point: it finds a chord already at the requested place, then
 * removes it, rewrites it through write_harmony, or builds a new harmony that put_at positions
 * among the notes. parse yields the typed_chord that write_harmony and transposed both take, and
 * the two name tables serve transposed only.
 */
namespace Stimmig;
using System;
using System.Linq;
using System.Collections.Generic;

/// <summary>A chord symbol as it is typed — root, suffix, optional bass.</summary>
sealed record typed_chord(string step, int alter, string suffix, string bass_step, int bass_alter)
{
    /// <summary>
    /// The slash and bass appear only when bass_step is set; bass_alter is ignored otherwise.
    /// </summary>
    public string name => step + chord_symbols.sign(alter) + suffix + (bass_step != null ? "/" + bass_step + chord_symbols.sign(bass_alter) : "");
}

/// <summary>Writes chord symbols back into the music.</summary>
static class chord_edits
{
    /// <summary>
    /// Indexed by pitch class 0–11 from C, each name being a letter plus at most one sign, which
    /// transposed relies on when it splits a name back into letter and alter.
    /// </summary>
    static readonly List<string> sharp_names = new List<string>{ "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
    static readonly List<string> flat_names = new List<string>{ "C", "Db", "D", "Eb", "E", "F", "Gb", "G", "Ab", "A", "Bb", "B" };

    /// <summary>A chord symbol as it is typed: root, suffix, optional bass — null when it is not one.</summary>
    public static typed_chord parse(string text)
    {
        string cleaned = loose.trimmed(text).Replace("♯", "#").Replace("♭", "b");
        // Groups: 1 root letter (H allowed), 2 root sign, 3 suffix up to a slash, 4 and 5 optional
        // bass letter and sign; anything else, such as a second slash, yields null.
        JavaScript.RegExpMatch match = new JavaScript.RegExp("^([A-Ha-h])(#|b)?([^/]*)(?:\\/([A-Ha-h])(#|b)?)?$").exec(cleaned);
        if (match == null)
        {
            return null;
        }
        string step(string letter) => letter.ToUpperInvariant() == "H" ? "B" : letter.ToUpperInvariant();
        string root = match[1];
        // Normalises the suffix start: "Cmin7" and "Cmi7" become "Cm7", "C-7" becomes "Cm7", and a
        // bare "sus" becomes "sus4" while "sus2" and "sus4" stay.
        string suffix = JavaScript.RegExpText.replace(JavaScript.RegExpText.replace(JavaScript.RegExpText.replace(loose.trimmed(match[3] ?? ""), new JavaScript.RegExp("^(min|mi)(?!n)"), "m"), new JavaScript.RegExp("^-"), "m"), new JavaScript.RegExp("^sus(?![24])"), "sus4");
        // A lower-case root means minor: "a7" gets "m7", while "am7", "adim" or "ao" keep theirs;
        // "amaj7" is not counted as minor and becomes "mmaj7".
        if (root != root.ToUpperInvariant() && !new JavaScript.RegExp("^(m(?!aj)|dim|°|o)").test(suffix))
        {
            suffix = "m" + suffix;
        }
        // Suffixes over 12 characters or holding <, >, & or a double quote are refused, keeping
        // the text attribute written later short and free of markup characters.
        if (suffix.Length > 12 || new JavaScript.RegExp("[<>&\"]").test(suffix))
        {
            return null;
        }
        return new typed_chord(step(root), alter_of(match[2]), suffix, match[4] != null ? step(match[4]) : null, alter_of(match[5]));
    }

    /// <summary>Writes a chord symbol into a harmony element — root, kind and bass, keeping its offset.</summary>
    public static void write_harmony(xml_element harmony, typed_chord chord)
    {
        // The offset is taken before clear so it can be appended again after root, kind and bass,
        // the order MusicXML expects inside harmony.
        xml_element offset = harmony.child("offset");
        harmony.clear();
        xml_element root = xml.element("root", "");
        root.append(xml.element("root-step", chord.step));
        if (chord.alter != 0)
        {
            root.append(xml.element("root-alter", $"{chord.alter}"));
        }
        // Suffixes kind_of does not recognise get kind "other"; the typed suffix is kept in the
        // text attribute either way.
        xml_element kind = xml.element("kind", chord_symbols.kind_of(chord.suffix) ?? "other");
        kind.set_attribute("text", chord.suffix);
        harmony.append(root);
        harmony.append(kind);
        if (chord.bass_step != null)
        {
            xml_element bass = xml.element("bass", "");
            bass.append(xml.element("bass-step", chord.bass_step));
            if (chord.bass_alter != 0)
            {
                bass.append(xml.element("bass-alter", $"{chord.bass_alter}"));
            }
            harmony.append(bass);
        }
        if (offset != null)
        {
            harmony.append(offset);
        }
    }

    /// <summary>A chord symbol moved up or down a number of semitones.</summary>
    public static typed_chord transposed(typed_chord chord, int semitones, bool flats)
    {
        string moved(string step, int alter)
        {
            // The double modulo keeps the pitch class in 0–11, since C# keeps the sign: -3 % 12 is
            // -3, and (-3 + 12) % 12 gives 9.
            int to = ((note_writing.natural_of(step) + alter + semitones) % 12 + 12) % 12;
            return (flats ? flat_names : sharp_names)[to];
        }
        // "F#" gives 1, "Bb" gives -1, "C" gives 0.
        int offset_of(string name) => name.Length >= 2 ? name[1] == '#' ? 1 : -1 : 0;
        string root = moved(chord.step, chord.alter);
        string bass = chord.bass_step != null ? moved(chord.bass_step, chord.bass_alter) : null;
        return new typed_chord(root.Substring(0, 1), offset_of(root), chord.suffix, bass != null ? bass.Substring(0, 1) : null, bass != null ? offset_of(bass) : 0);
    }

    /// <summary>Puts a piece of bar content in front of the first note at or after a place in the bar — returning how far that place lies from where it was put.</summary>
    public static double put_at(xml_element bar, double target, xml_element made)
    {
        // at counts divisions from the bar start and advances only for notes that take time: grace
        // and chord notes are skipped, and backup or forward elements are not counted.
        double at = 0;
        xml_element before = null;
        foreach (xml_element entry in bar.elements)
        {
            if (entry.name == "note" && entry.child("grace") == null && entry.child("chord") == null)
            {
                // Example: two notes of 4 divisions, target 2; the first starts at 0, so at
                // becomes 4; the second starts at 4 ≥ 2, so made goes before it and 2 − 4 = −2 is
                // returned.
                if (at >= target)
                {
                    before = entry;
                    break;
                }
                at += note_writing.number_of(entry, "duration", 0);
            }
        }
        // When no counted note starts at or after target, made goes before the first barline that
        // is not at the left.
        bar.insert_before(made, before ?? bar.children("barline").Find(line => line.attribute("location") != "left"));
        return target - at;
    }

    /// <summary>Sets, moves, or — given nothing — takes away a chord symbol on the first part's copy of a measure.</summary>
    public static edit_outcome set_chord(music_score score, int measure, double at, string text)
    {
        score_part part = score.parts.Count > 0 ? score.parts[0] : null;
        if (part == null || measure < 0 || measure >= part.measures.Count)
        {
            return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
        }
        xml_element bar = part.measures[measure].element;
        // Positions are compared with a tolerance of 0.000001 so floating-point places still
        // match.
        chord_symbol existing = score.measures[measure].chords.Find(chord => Math.Abs(chord.at - at) < 0.000001);
        if (loose.trimmed(text).Length == 0)
        {
            if (existing != null)
            {
                existing.element.remove();
            }
            // The message is null when there was nothing to remove.
            return edit_outcome.made(null, existing != null ? "Akkord entfernt." : null);
        }
        typed_chord chord = parse(text);
        if (chord == null)
        {
            return edit_outcome.failed("Diesen Akkord verstehe ich nicht. Beispiele: C, Am, G7, Dm7, F/A, Bb, F#m, Esus4.");
        }
        if (existing != null)
        {
            write_harmony(existing.element, chord);
        }
        else
        {
            xml_element symbol = xml.element("harmony", "");
            // at is scaled by the bar's divisions and rounded: at 1.5 with divisions 2 gives
            // target 3; a nonzero remainder from put_at becomes the offset, which write_harmony
            // keeps.
            double left = put_at(bar, JavaScript.JsMath.round(at * note_writing.divisions_at(part, measure)), symbol);
            if (left != 0)
            {
                symbol.append(xml.element("offset", JavaScript.JsText.number(left)));
            }
            write_harmony(symbol, chord);
        }
        return edit_outcome.made(null, "Akkord " + chord.name + " gesetzt.");
    }

    internal static int alter_of(string sign)
    {
        return sign == "#" ? 1 : sign == "b" ? -1 : 0;
    }
}
