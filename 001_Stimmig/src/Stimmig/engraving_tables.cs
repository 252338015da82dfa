/*
 * Plain holders for a bar's tabulated contents: timed notes with a MIDI number, grace notes at a
 * single point, and a bar record that bundles both lists with an error text and length values.
 * Nothing here computes anything; the constructors only store their arguments.
 */
using System.Collections.Generic;

namespace Stimmig;

internal sealed class table_note
{
    /// <summary>
    /// start, duration and midi stay writable after construction, while the source element is
    /// fixed.
    /// </summary>
    public double start;
    public double duration;
    public int midi;
    public readonly xml_element source;

    public table_note(double start, double duration, int midi, xml_element source)
    {
        this.start = start;
        this.duration = duration;
        this.midi = midi;
        this.source = source;
    }
}

internal sealed class table_grace
{
    public readonly double at;
    public readonly int midi;
    public readonly xml_element source;

    public table_grace(double at, int midi, xml_element source)
    {
        this.at = at;
        this.midi = midi;
        this.source = source;
    }
}

internal sealed class bar_table
{
    public readonly string error;
    public readonly double length;
    public readonly double quarter;
    public readonly double beat;
    public readonly List<bool> triplets;
    public readonly List<table_note> notes;
    public readonly List<table_grace> graces;

    /// <summary>
    /// The lists are stored as given, not copied, so the caller and the table share them.
    /// </summary>
    public bar_table(string error, double length, double quarter, double beat, List<bool> triplets, List<table_note> notes, List<table_grace> graces)
    {
        this.error = error;
        this.length = length;
        this.quarter = quarter;
        this.beat = beat;
        this.triplets = triplets;
        this.notes = notes;
        this.graces = graces;
    }
}
