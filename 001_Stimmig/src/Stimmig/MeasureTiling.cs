namespace Stimmig;


// One note of the measure as the table set it, with the scanned note it came from, if any.
sealed class planned_note(double start, double duration, int midi, scanned_note? from)
{
	public readonly double        start    = start;
	public readonly double        duration = duration;
	public readonly int           midi     = midi;
	public readonly scanned_note? from     = from;
	public bool tie_in;
	public bool tie_out;
}

// Everything that sounds together on one position, as the table has set it.
sealed class note_group(planned_note first)
{
	public readonly double start         = first.start;
	public readonly double duration      = first.duration;
	public readonly List<planned_note>  notes = [first];
	public readonly List<xml_element>    lyrics = [];
	public readonly List<xml_element>    marks = [];
	public readonly List<xml_element>    ends  = [];
	public readonly List<xml_element>    leading = [];
}

// The measure divided into note groups, or why it cannot be, with the groups found before that.
sealed record grouped_notes(string? error, List<note_group> groups);

static class bar_chords
{
	// Turns the table's notes into planned notes, ordered by start and pitch.
	public static List<planned_note> planned(scanned_bar bar, List<table_note> input) =>
		[.. input.Select(note => new planned_note(note.start, note.duration, note.midi,
			// A note from the file finds the scanned note it was read from.
			note.source != null ? bar.notes.LastOrDefault(old => old.source == note.source) : null))
			.OrderBy(note => note.start).ThenBy(note => note.midi)];

	// The measure divided into note groups.
	public static grouped_notes of(List<planned_note> notes, double length)
	{
		List<note_group> groups = [];
		foreach (planned_note note in notes)
		{
			// A note off the whole-division grid, without length or outside the measure
			// cannot be written.
			if (!measure_table.is_whole(note.start) || !measure_table.is_whole(note.duration) ||
				note.duration <= 0 || note.start < 0 || note.start + note.duration > length)
				return new grouped_notes("Eine Note liegt ausserhalb des Takts.", groups);
			note_group? last = groups.Count > 0 ? groups[groups.Count - 1] : null;
			// With no group yet, this compares unequal.
			if (last?.start == note.start)
			{
				if (last.duration != note.duration)
					return new grouped_notes("Töne, die gleichzeitig beginnen, müssen gleich lang sein.", groups);
				// The same note twice stays one note.
				if (!last.notes.Any(other => other.midi == note.midi)) last.notes.Add(note);
				continue;
			}
			// Groups are sorted by start and never overlap, so only the last one can reach past
			// this start.
			if (last != null && last.start + last.duration > note.start)
				return new grouped_notes("Die Noten überlappen sich.", groups);
			groups.Add(new note_group(note));
		}
		return new grouped_notes(null, groups);
	}
}
