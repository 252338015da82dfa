
namespace Stimmig;

/// <summary>One `clef` of the MusicXML file, condensed to the one mark that decides how the
///   staff reads: the sign letter, the line it sits on, and its octave shift. The common
///   pairs have names (G8, G and F in choir_checker's clef_text); anything else shows its sign
///   and line, as C3.</summary>
internal sealed record staff_clef(string sign, int line, int octave);

/// <summary>The `time` element, condensed to what the timeline needs: how many quarter beats
///   one bar holds (`beats` with `beat_type`).</summary>
internal sealed record time_signature(int beats, int beat_type);

/// <summary>One `direction`/`sound` that says a tempo: at what beat of the piece the player's
///   own clock gives the name of `bpm`.</summary>
internal sealed class tempo_change
{
    public readonly double at;
    /// <summary>
    /// Only the tempo stays writable; the beat position is fixed at construction.
    /// </summary>
    public double bpm;

    public tempo_change(double at, double bpm)
    {
        this.at = at;
        this.bpm = bpm;
    }
}


/// <summary>The ending bracket over one measure: the ending's `numbers`, whether the bracket
///   starts in this measure (`first`), and in `last` the ending's stop type ("stop" or
///   "discontinue") where the bracket ends, else null or empty.</summary>
internal sealed record volta_bracket(List<int> numbers, bool first, string? last);

/// <summary>One chord name — v2013's `chordsymbol`: whose ear it goes in and where the name reads,
///   with the timeline's own name kept as the score built it (the same one the note names use).</summary>
internal sealed class chord_symbol
{
    public readonly xml_element element;
    public readonly string step;
    public readonly int alter;
    public readonly string suffix;
    public readonly string? bass_step;
    public readonly int bass_alter;
    public readonly string name;
    /// <summary>
    /// The one writable field: the beat position is filled in after construction. Every other
    /// field, and so the name, stays as built.
    /// </summary>
    public double at;

    public chord_symbol(xml_element element, string step, int alter, string suffix,
        string? bass_step, int bass_alter)
    {
        this.element = element;
        this.step = step;
        this.alter = alter;
        this.suffix = suffix;
        this.bass_step = bass_step;
        this.bass_alter = bass_alter;
        // The name is fixed here. The "/" and bass tail appear only when bass_step is set, so step
        // "C", suffix "7" and bass "E" give "C" + sign(alter) + "7/E" + sign(bass_alter).
        name = step + chord_symbols.sign(alter) + suffix
            + (bass_step != null ? "/" + bass_step + chord_symbols.sign(bass_alter) : "");
    }
}


/// <summary>One measure of a piece, condensed from the MusicXML `measure` element: where the
///   measure starts in beats from the piece's beginning, what time it showed, and the repeat and
///   ending marks the file wrote — the map the browser timeline lives on.</summary>
internal sealed class score_measure
{
    public readonly string number;
    /// <summary>
    /// Start and duration are in beats and stay writable, so they can be set after the measure is
    /// made.
    /// </summary>
    public double start;
    public double duration;
    public time_signature time;
    public bool show_time;
    /// <summary>
    /// Keeps MusicXML's signed fifths count: positive for sharps, negative for flats, 0 for none.
    /// </summary>
    public int fifths;
    public bool show_key;
    public bool repeat_start;
    public bool repeat_end;
    public int repeat_times;
    /// <summary>
    /// Null when the measure carries no ending bracket.
    /// </summary>
    public List<int>? endings;
    public string? ending_stop;
    public volta_bracket? volta;
    public bool final;
    public bool double_bar;
    public string? section;
    public bool segno;
    public bool coda;
    public bool fine;
    public bool to_coda;
    public string? jump;
    public string? jump_to;
    public string tempo_text;
    public string expression_text;
    public List<tempo_change> tempos;
    public double tempo_start;
    public List<chord_symbol> chords;

    public score_measure(string number)
    {
        this.number = number;
        // A measure whose file gives no `time` reads as 4/4.
        time = new time_signature(4, 4);
        // Two passes is the plain repeat; only a count set later changes it.
        repeat_times = 2;
        tempo_text = "";
        expression_text = "";
        tempos = [];
        // 120 bpm holds at the measure's start until a tempo says otherwise.
        tempo_start = music_xml.default_tempo;
        chords = [];
    }

    /// <summary>Fine, To Coda, D.S./D.C. with its "al ..." word — the marking every jump sentence
    ///   leaves where it appeared (`componieren`'s jump, read by the one reader every staff keeps).</summary>
    public string jump_words => string.Join("  ", new[]
    {
        fine ? "Fine" : "",
        to_coda ? "To Coda" : "",
        jump != null
            ? (jump == "ds" ? "D.S." : "D.C.") +
              (jump_to == "fine" ? " al Fine" : jump_to == "coda" ? " al Coda" : "")
            : "",
    }.Where(said => said.Length > 0));
}

/// <summary>One head of a `note` element or chord: `step` is the staff position (7 per octave),
///   `midi` the pitch number heard, `name` the note name shown, and `accidental` the sharp, flat
///   or natural the file wrote, else null.</summary>
internal sealed class note_head
{
    public readonly xml_element element;
    public readonly int step;
    public readonly int midi;
    public readonly string name;
    public readonly string? accidental;
    /// <summary>
    /// The tie flags are the only writable fields here, so they can be set after the head is built.
    /// </summary>
    public bool tie_start;
    public bool tie_stop;
    public note_head(xml_element element, int step, int midi, string name, string? accidental)
    {
        this.element = element;
        this.step = step;
        this.midi = midi;
        this.name = name;
        this.accidental = accidental;
    }
}

/// <summary>One `grace` note or grace chord before an event — heads only, with its slash and
///   type; no beat is lost (grace elements carry no `duration`).</summary>
internal sealed class grace_note
{
    public readonly List<note_head> heads;
    public readonly bool slash;
    public readonly string type;

    public grace_note(note_head first, bool slash, string type)
    {
        // A grace starts with its first head; further chord heads go into this list, which is
        // readonly only as a reference.
        heads = [first];
        this.slash = slash;
        this.type = type;
    }
}


/// <summary>One syllable of a `lyric` element — the text with its `syllabic` edge (v2017's
///   timeline words, `unisono@timeline`): number, text, and begin/middle/end beat. Spoken lyrics
///   (kind speak, MuseScore 4.5+) are kept apart in the same boxes and never sound.</summary>
internal sealed class lyric_syllable
{
    public readonly xml_element element;
    public readonly string number;
    public readonly string text;
    public readonly string syllabic;
    public readonly bool spoken;
    /// <summary>True for a copy made by lent(): with spoken words on, a written syllable whose
    ///   verse has no phonetic line is kept as such a copy.</summary>
    public readonly bool borrowed;
    /// <summary>
    /// Verse is not a constructor argument and stays writable, so it can be assigned after
    /// construction.
    /// </summary>
    public int verse;
    public lyric_syllable(xml_element element, string number, string text, string syllabic,
        bool spoken = false, bool borrowed = false)
    {
        this.element = element;
        this.number = number;
        this.text = text;
        this.syllabic = syllabic;
        this.spoken = spoken;
        this.borrowed = borrowed;
    }

    /// <summary>
    /// The copy shares the same element, number, text, syllabic and spoken flag, and always reads
    /// borrowed. The initializer carries verse over because the constructor does not take it.
    /// </summary>
    public lyric_syllable lent() => new(element, number, text, syllabic, spoken, borrowed: true) { verse = verse };
}



/// <summary>The `tuplet` brackets on one event: `start` holds the tuplet's count where a bracket
///   begins, and `stop` is set where one ends.</summary>
internal sealed class tuplet_mark
{
    /// <summary>
    /// Null when no tuplet bracket starts on this event.
    /// </summary>
    public int? start;
    public bool stop;
}


/// <summary>One timeline event — a `note` element, timed in beats from the piece's beginning:
///   a bundle of heads (chord members share `at`), the type the file gave (`whole` when it gave
///   none), the dots, whether it is a rest, its graces, articulations, beams, lyrics and tuplet.</summary>
internal sealed class note_event
{
    public readonly xml_element element;
    /// <summary>
    /// At and duration never change after construction; every head of a chord shares this one at.
    /// </summary>
    public readonly double at;
    public readonly double duration;
    public string type;
    public int dots;
    public bool rest;
    /// <summary>A whole measure's rest: a rest with `measure="yes"` or with no `type`, drawn as a
    ///   whole rest in the middle of the measure.</summary>
    public bool measure_rest;
    public List<note_head> heads;
    public List<grace_note> graces;
    public bool staccato;
    public bool accent;
    public bool fermata;
    public string? breath;
    public xml_element? breath_element;
    /// <summary>
    /// Beams and spoken are readonly references filled in place, while heads, graces and lyrics may
    /// be replaced outright.
    /// </summary>
    public readonly Dictionary<string, string> beams;
    public List<lyric_syllable> lyrics;
    public readonly List<lyric_syllable> spoken;
    public tuplet_mark? tuplet;

    public note_event(xml_element element, double at, double duration)
    {
        this.element = element;
        this.at = at;
        this.duration = duration;
        // Type stays "whole" unless set; in MusicXML terms that face stands for a full measure, as
        // for a forward hole.
        type = "whole";
        heads = [];
        graces = [];
        beams = [];
        lyrics = [];
        spoken = [];
    }
}

/// <summary>A `direction` child kept as a mark at its beat: `kind` is dynamic, wedge, entry (a
///   numbered rehearsal mark) or words, and `value` holds the dynamic's name, the wedge type or
///   the text.</summary>
internal sealed record direction_mark(double at, mark_kind kind, string value, xml_element element);

/// <summary>One measure of one part — what the timeline events are built from: the
///   element, the part's notes, their words, and the staff's clef as it stands at the
///   start of the measure (`clef_change` when a `clef` element belongs right here).</summary>
internal sealed record part_measure(xml_element element, List<note_event> events,
    List<direction_mark> marks, staff_clef clef, bool clef_change);

/// <summary>A slur's start and end: the events it begins and ends on. A slur that starts and
///   stops on the same note is not kept.</summary>
internal sealed record slur_span(note_event first, note_event last);
