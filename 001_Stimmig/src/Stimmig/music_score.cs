using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

// A part as the part list names it: its name, its abbreviation and its
// sound.
internal sealed record part_listing (string name, string abbreviation, part_sound sound);

internal sealed class score_part(xml_element element, int index, string name, string abbreviation, part_sound sound)
{
    public readonly xml_element element = element;
    public readonly int index = index;
    public readonly string name = name;
    public readonly string abbreviation = abbreviation;
    public readonly part_sound sound = sound;
    public staff_clef clef = new("G", 2, 0);
    public readonly List<part_measure> measures = new();
    public readonly List<slur_span> slurs = new();
    public readonly List<wedge_span> wedges = new();
    public bool has_notes;
}

// The whole reading: the score-wide figures, the measures and the parts,
// together with the document they were read from.
internal sealed class music_score
{
    public readonly xml_document document;
    public readonly List<score_part> parts;
    public readonly List<score_measure> measures;
    public double tempo;
    public double duration;
    public int verses;
    public List<string> verse_numbers;
    public spoken_words phonetic;
    public bool has_phonetic;

    public music_score (xml_document document)
    {
        this.document = document;
        this.parts = new List<score_part>();
        this.measures = new List<score_measure>();
        // The score plays at the default tempo until a mark sets another.
        this.tempo = music_xml.default_tempo;
        this.verse_numbers = new List<string>();
    }

    // True when some part has fewer measures than the score.
    public bool uneven => parts.Any(part => part.measures.Count < measures.Count);

    // Sets a new base tempo and scales every tempo along the way by the same
    // ratio.  A tempo that is not positive leaves the score as it is.
    public void set_base_tempo (double bpm)
    {
        // The negated test rejects NaN as well as zero and negative values.
        if (!(bpm > 0)) return;
        // Going from 120 to 90 gives a ratio of 0.75, so a change to 160 becomes 120 and the
        // speeds keep their proportions.
        double ratio = bpm / tempo;
        foreach (score_measure measure in measures)
        {
            measure.tempo_start = measure.tempo_start * ratio;
            foreach (tempo_change change in measure.tempos)
            {
                change.bpm *= ratio;
            }
        }
        tempo = bpm;
    }
}
