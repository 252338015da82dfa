/*
 * Data types for laid-out notation. placed_note works out its vertical extent and default stem
 * direction from its heads when it is built, and leaves its mutable fields open for later
 * assignment. staff_measure gathers rests, beam bars and tuplet signs under one measure index, and
 * slur_arc keeps the tapped_mark it belongs to.
 */
using System.Collections.Generic;
using System.Security.Cryptography;


namespace Stimmig;

sealed class placed_note
{
    public readonly note_event sung;

    public readonly int place;

    public readonly int measure;

    public readonly int bottom_line;

    public readonly double x;

    public readonly List<placed_head> heads;

    public readonly double top;

    public readonly double bottom;

    public bool down;

    public double tip;

    public bool stemmed;

    public double stem_x;

    public bool beamed;

    public int group;

    public double upper;

    public double lower;

    public double accent_y;

    public double fermata_y;

    public placed_note(note_event sung, int place, int measure, int bottom_line, double x, List<placed_head> heads)
    {
        this.sung = sung;
        this.place = place;
        this.measure = measure;
        this.bottom_line = bottom_line;
        this.x = x;
        this.heads = heads;
        // heads must be non-empty and ordered bottom to top, because the last head gives top and
        // the first gives bottom. An empty list throws here.
        this.top = heads[heads.Count - 1].y;
        this.bottom = heads[0].y;
        // The stem points down when the top head lies at least as far above position 4 as the
        // bottom head lies below it. For example, positions 2 and 7 give 7 - 4 = 3 and 4 - 2 = 2,
        // and 3 >= 2, so down is true. A tie also gives down.
        this.down = heads[heads.Count - 1].position - 4 >= 4 - heads[0].position;
        // group starts at -1 rather than the default 0.
        this.group = -1;
    }
}

sealed record placed_rest(string sign, double x, double center, double y, int dots);

sealed record beam_bar(double from_x, double from_y, double to_x, double to_y, double thickness);

sealed record tuplet_sign(int number, bool bracket, double from_x, double to_x, double middle, double y, double hook, double gap, int pixels);

sealed record multi_rest(int count, double from_x, double to_x);

sealed class staff_measure
{
    public readonly int index;

    public multi_rest multi;

    public readonly List<placed_rest> rests;

    public readonly List<beam_bar> beams;

    public readonly List<tuplet_sign> tuplets;

    public staff_measure(int index)
	{
        this.index = index;
        // The lists start empty so entries can be added at once, while multi stays null.
        this.rests = new List<placed_rest>();
        this.beams = new List<beam_bar>();
        this.tuplets = new List<tuplet_sign>();
    }
}

sealed class tapped_mark
{
    public readonly mark_type kind;

    public readonly int part;

    public readonly int measure;

    public xml_element element;

    public string key;

    public tapped_mark(mark_type kind, int part, int measure)
    {
        this.kind = kind;
        this.part = part;
        this.measure = measure;
    }
}

sealed record slur_arc(double from_x, double from_y, double to_x, double to_y, double length, double control, tapped_mark mark);
