using System;
using System.Collections.Generic;
using System.Linq;
using JavaScript;

namespace Stimmig;

// MusicXML harmony symbols, read into a root, a chord suffix and a bass.
internal static class chord_symbols
{
    // One suffix per MusicXML kind.
    private static readonly Dictionary<string, string> suffixes = new()
    {
        ["major"] = "",
        ["minor"] = "m",
        ["dominant"] = "7",
        ["major-seventh"] = "maj7",
        ["minor-seventh"] = "m7",
        ["diminished"] = "dim",
        ["augmented"] = "aug",
        ["suspended-fourth"] = "sus4",
        ["suspended-second"] = "sus2",
        ["major-sixth"] = "6",
        ["minor-sixth"] = "m6",
        ["diminished-seventh"] = "dim7",
        ["half-diminished"] = "m7b5",
        ["dominant-ninth"] = "9",
        ["major-ninth"] = "maj9",
        ["minor-ninth"] = "m9",
        ["power"] = "5",
        ["major-minor"] = "mMaj7",
        ["augmented-seventh"] = "aug7",
    };

    // The MusicXML kind for a suffix; the first kind listed with that suffix
    // wins, and an unknown suffix gives null.
    public static string kind_of (string suffix)
    {
        // The major kind maps to the empty suffix, so kind_of("") gives "major".
        return suffixes.Where(known => known.Value == suffix).Select(known => known.Key).FirstOrDefault();
    }

    // Sharps for a raised note and flats for a lowered one, one sign per
    // semitone.
    public static string sign (int alter)
    {
        // An alter of 2 gives "♯♯" and -1 gives "♭".
        if (alter > 0) return new('♯', alter);
        if (alter < 0) return new('♭', -alter);
        return "";
    }

    /// <summary>
    /// A missing parent or child both give the empty string, so callers need no null checks.
    /// </summary>
    private static string said (xml_element? inside, string name)
    {
        xml_element? element = inside?.child(name);
        return element == null ? "" : loose.trimmed(element.text);
    }

    private static bool is_step (string letter)
    {
        // Only a single capital letter passes, so callers upper-case first and "c" is accepted as
        // "C".
        return letter.Length == 1 && "CDEFGAB".IndexOf(letter[0]) >= 0;
    }

    // The root step is required; alterations default to none, a missing kind
    // counts as major, and a kind the table does not know falls back to its
    // text attribute.
    public static chord_symbol? read (xml_element element)
    {
        xml_element? root = element.child("root");
        xml_element? kind = element.child("kind");
        xml_element? bass = element.child("bass");
        string step = said(root, "root-step").ToUpperInvariant();
        if (!is_step(step)) return null;
        // A kind element with unknown text looks up as null and falls through to its text
        // attribute, then to the empty suffix.
        string suffix = suffixes.GetValueOrDefault(kind != null ? loose.trimmed(kind.text) : "major") ?? kind?.attribute("text") ?? "";
        string bass_step = said(bass, "bass-step").ToUpperInvariant();
        // Unreadable alterations give 0 and fractional ones round to whole semitones; without a
        // bass element the bass alteration is always 0.
        return new(element, step,
            (int)JsMath.round(loose.otherwise(loose.number(said(root, "root-alter")), 0.0)), suffix,
            is_step(bass_step) ? bass_step : null,
            bass != null ? (int)JsMath.round(loose.otherwise(loose.number(said(bass, "bass-alter")), 0.0)) : 0);
    }
}
