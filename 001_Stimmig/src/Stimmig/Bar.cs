namespace Stimmig;


// The length and the beat the editing table shows for a measure.
sealed record bar_shape(double length, double beat);

/// <summary>
/// The first and last measure index an edit may change. Both equal the edited measure when no slur
/// leads out of it.
/// </summary>
sealed record bar_reach(int first, int last);

// One note as the editor sees it. By the time notes are scanned, ties are already joined,
// so the table reads exactly what is heard. A tied held note is one note, however many
// separate notes it takes to write one. In file order, so grace notes can wait for a note.
sealed class scanned_note(
	double start, double duration, int midi, xml_element source, bool tie_in)
{
	public readonly double start     = start;
	/// <summary>
	/// The length written in this one element. duration starts equal and grows by each joined tied
	/// note: at 24 divisions, a quarter tied to an eighth has written 24 and duration 36.
	/// </summary>
	public readonly double written   = duration;
	public double         duration   = duration;
	public readonly int    midi       = midi;
	public readonly xml_element source = source;
	/// <summary>
	/// The head element first, then each tied continuation in the order it was joined.
	/// </summary>
	public readonly List<xml_element> pieces = [source];
	/// <summary>
	/// Only a note at the very start of the measure that ends a tie counts as continuing one from
	/// the measure before.
	/// </summary>
	public readonly bool   tie_in     = tie_in;
	/// <summary>
	/// Set when a tie starts but no matching note follows in this measure, so the tie goes on past
	/// the barline.
	/// </summary>
	public bool            tie_out;
}

// Something in a measure that is not a note. Its place is what decides whether it stays put when
// the notes are written from the left.
sealed class bar_other(xml_element element, double at)
{
	public readonly xml_element element = element;
	public readonly double      at      = at;
}

// A measure as the editing table needs it, or the reason it cannot be edited.
sealed class scanned_bar(xml_element element, double divisions)
{
	public readonly xml_element element   = element;
	public readonly double      divisions = divisions;

	// Why the table cannot be used.
	public string? error;

	// Filled in by scan. Only measures without a reason to refuse get this far.
	public double length;
	public double beat;

	// Harmonies and the like, where they stood.
	public readonly List<bar_other>    others = [];
	public readonly List<scanned_note> notes  = [];
	public readonly List<table_grace>  graces = [];
	/// <summary>
	/// One flag per whole quarter of the measure, true where a triplet touches that quarter. Empty
	/// for compound measures without triplets.
	/// </summary>
	public List<bool>                  triplets = [];
}

static class measure_table
{
	// Several voices on one staff, and writing them again would mix them up.
	public const string several_voices =
		"Dieser Takt hat mehrere Stimmen auf einer Zeile und lässt sich in der MIDI-Ansicht nicht bearbeiten.";
	// A measure the editor does not write: backup, forward, or notes that stand outside their place.
	public const string not_editable =
		"Dieser Takt lässt sich in der MIDI-Ansicht nicht bearbeiten.";
	// Triplets outside the eighth grid that is known about.
	public const string other_triplets = "Dieser Takt enthält Triolen, die die MIDI-Ansicht noch nicht kann (nur solche im Achteltriolen-Raster).";
	public const string outside = "Eine Note liegt ausserhalb des Takts.";
	public const string unequal_chord = "Töne, die gleichzeitig beginnen, müssen gleich lang sein.";
	public const string overlapping = "Die Noten überlappen sich.";
	public const string not_writable = "Diese Tonlänge lässt sich hier nicht schreiben.";

	/// <summary>
	/// False for NaN and infinities, so such values count as off the grid.
	/// </summary>
	public static bool is_whole(double value) =>
		loose.finite(value) && Math.Floor(value) == value;

	// Greatest common divisor, for measures that count their duration in mixed units.
	static double greatest_common(double a, double b) =>
		b == 0 || double.IsNaN(b) ? a : greatest_common(b, a % b);

	// A part may count its measures in different divisions. Every length in the part is
	// multiplied by one factor so that the common divisor of its divisions becomes a
	// multiple of 24. This changes the figures, not the sound.
	public static void prepare(music_score score)
	{
		foreach (score_part part in score.parts)
		{
			double figure = 0.0;
			foreach (xml_element el in part.element.query_all("attributes > divisions"))
			{
				// Text that is not a number counts as 1. Divisions 8 and 12 give a common divisor
				// of 4, so the factor is 24 / gcd(24, 4) = 6, which makes them 48 and 72.
				figure = greatest_common(figure, loose.otherwise(loose.number(el.text), 1.0));
			}
			// Without a usable figure the part is left as it is.
			double factor = figure != 0 && !double.IsNaN(figure) ? 24.0 / greatest_common(24.0, figure) : 1.0;
			// Divisions such as 24 and 48 already have a common divisor that is a multiple of 24,
			// so nothing is rewritten.
			if (factor == 1.0) continue;
			// Durations, offsets and divisions are scaled together, so every ratio between them
			// stays the same.
			foreach (xml_element scaled in part.element.query_all("duration, offset, divisions"))
			{
				double value = loose.number(scaled.text);
				if (loose.finite(value)) scaled.text = JavaScript.JsText.number(value * factor);
			}
		}
	}

	// A measure that cannot be taken apart gets an apologetic message instead of a scrambled score.
	static scanned_bar refused(scanned_bar bar, string why)
	{
		bar.error = why;
		return bar;
	}

	// Reads a measure for the editing table. Measures it cannot take apart come back with
	// an error in them.
	public static scanned_bar scan(music_score score, score_part part, int measure)
	{
		xml_element el = part.measures[measure].element;
		double div = note_writing.divisions_at(part, measure);
		scanned_bar result = new(el, div);
		// Backup and forward mean voices are written one after the other, so the
		// editor would mix them up. Notes in several voices are refused the same way.
		if (el.query("backup, forward") != null ||
			el.children("note").Select(note => note_writing.said(note, "voice") ?? "1").Distinct().Count() > 1)
		{
			return refused(result, several_voices);
		}
		// Divisions the triplet grid cannot split.
		if (div % 12 != 0)
		{
			return refused(result, not_editable);
		}

		List<scanned_note> notes = [];
		HashSet<int> triplet_quarters = [];
		List<xml_element> leading = [];
		double at = 0.0;
		scanned_note? last = null;
		foreach (xml_element item in el.elements)
		{
			if (item.name != "note")
			{
				// Other elements take the place reached so far; a harmony adds its own offset to
				// that.
				result.others.Add(new bar_other(item, at + (item.name == "harmony"
					? note_writing.number_of(item, "offset", 0.0) : 0.0)));
				continue;
			}
			// A grace note takes no time, changes nothing after it and belongs to the
			// note after it, so its place is that note's place.
			bool pitched = item.child("pitch") != null;
			// A grace note without a pitch is dropped.
			if (item.child("grace") != null)
			{
				if (pitched) leading.Add(item);
				continue;
			}
			// Notes that sound together carry the same place; only the first one moves
			// the place on. Rests in a chord are skipped.
			if (item.child("chord") != null)
			{
				// A chord tone takes the place and written length of the note before it, whatever
				// its own duration says. A chord tone before any note has nothing to join and is
				// dropped.
				if (last != null && pitched)
					notes.Add(new scanned_note(last.start, last.written, note_writing.midi_of(item), item, last.start == 0 && note_writing.has_tie(item, "stop")));
				continue;
			}
			double duration = note_writing.number_of(item, "duration", 0.0);
			// Rests get pitch 0 and are not listed, but they still move the place on.
			scanned_note note = new(at, duration, pitched ? note_writing.midi_of(item) : 0, item,
				at == 0 && note_writing.has_tie(item, "stop"));
			last = note;
			at += note.written;
			if (pitched)
			{
				notes.Add(note);
				foreach (xml_element g in leading) result.graces.Add(new table_grace(note.start, note_writing.midi_of(g), g));
			}
			// Grace notes waiting before a rest are dropped with it.
			leading = [];
			// Only triplets on the eighth-note grid are known; anything else is refused.
			if (item.child("time-modification") is { } tm)
			{
				// One triplet eighth. At 24 divisions it is 8, so a triplet note must start on and
				// last a multiple of 8.
				double unit = div / 3.0;
				if (note_writing.said(tm, "actual-notes") != "3" || note_writing.said(tm, "normal-notes") != "2" ||
					last.written <= 0 || (last.start % unit) != 0 || (last.written % unit) != 0)
				{
					return refused(result, other_triplets);
				}
				// Marks every quarter the triplet touches. At 24 divisions, start 16 and length 16
				// mark quarters 0 and 1.
				for (int i = (int)Math.Floor(last.start / div); i * div < last.start + last.written; i++) triplet_quarters.Add(i);
			}
		}
		if (notes.Any(note => !is_whole(note.start) || !is_whole(note.written)))
		{
			return refused(result, not_editable);
		}

		time_signature time = score.measures[measure].time;
		// An empty measure takes its length from the time signature: 3/4 at 24 divisions gives 3 *
		// 4 / 4 * 24 = 72.
		result.length = at != 0 ? at : time.beats * 4.0 / time.beat_type * div;
		// Compound time is driven by dotted quarters, pure time by its beats.
		bool compound = time.beat_type == 8 && time.beats > 3 && time.beats % 3 == 0;
		// Compound measures get a triplet grid only when they hold triplets.
		if (!compound || triplet_quarters.Count > 0)
		{
			// A last stretch shorter than a quarter gets no flag.
			for (int i = 0; i < Math.Floor(result.length / div); i++) result.triplets.Add(triplet_quarters.Contains(i));
		}
		// At 24 divisions, 6/8 gives 36, 4/4 gives 24 and 3/8 gives 12. Beat types below 4 are
		// raised to 4, so 2/2 also gives 24.
		result.beat = compound ? div * 1.5 : div * 4.0 / Math.Max(4, time.beat_type);

		// Only the head of a tie chain is a note: joined measures show one, and a
		// chain across a barline shows one line and then the next.
		HashSet<scanned_note> joined = [];
		foreach (scanned_note note in notes)
		{
			if (joined.Contains(note)) continue;
			scanned_note tail = note;
			// A continuation must start where the tail ends, have the same pitch and carry a tie
			// stop. Each one is joined at most once, so it is never listed later as a head of its
			// own.
			while (note_writing.has_tie(tail.source, "start"))
			{
				scanned_note? next = notes.Find(other => !ReferenceEquals(other, tail) && !joined.Contains(other) &&
					other.start == tail.start + tail.written && other.midi == tail.midi && note_writing.has_tie(other.source, "stop"));
				if (next == null) { note.tie_out = true; break; }
				joined.Add(next);
				note.duration += next.written;
				note.pieces.Add(next.source);
				tail = next;
			}
			result.notes.Add(note);
		}
		return result;
	}

	// The measure as the editing table sees it.
	public static bar_table read(music_score score, int part_index, int measure)
	{
		scanned_bar bar = scan(score, score.parts[part_index], measure);
		// A refused measure still comes back, with its error and no notes.
		return new bar_table(bar.error, bar.length, bar.divisions, bar.beat, bar.triplets,
			[.. bar.notes.Select(note => new table_note(note.start, note.duration, note.midi, note.source))], bar.graces);
	}

	// The first and the last measure an edit may touch: slurs that start or end in this
	// measure reach the measures where their other end lies.
	public static bar_reach reach(music_score score, int part_index, int measure)
	{
		score_part part = score.parts[part_index];
		List<note_event> events = part.measures[measure].events;
		int first = measure, last = measure;
		// A slur end that lies in no measure leaves the reach as it is.
		foreach (slur_span slur in part.slurs) if (events.Contains(slur.first) || events.Contains(slur.last))
		{
			int find(note_event target) => part.measures.FindIndex(other => other.events.Contains(target));
			int at = find(slur.first); if (at >= 0) first = Math.Min(first, at);
			at = find(slur.last);  if (at >= 0) last  = Math.Max(last, at);
		}
		return new bar_reach(first, last);
	}

	// Applies the notes of a measure to its file and returns the result. Everything else in the
	// measure stays where it is and keeps its file order. input is read only.
	public static edit_outcome write(
		music_score score, int part_index, int measure, List<table_note> input,
		List<bool> triplets, List<table_grace> graces, bar_shape? shape = null)
	{
		score_part part = score.parts[part_index];
		scanned_bar bar = scan(score, part, measure);
		// Scanning again makes the edit apply to the file as it is now, and a refused measure is
		// never written.
		if (bar.error != null) return edit_outcome.failed(bar.error);

		// Grouping and tiling use the measure length the editor shows, not the one in the file.
		double length = shape != null ? shape.length : bar.length;
		List<planned_note> notes = bar_chords.planned(bar, input);
		grouped_notes grouped = bar_chords.of(notes, length);
		if (grouped.error != null) return edit_outcome.failed(grouped.error);
		double beat = shape != null ? shape.beat : bar.beat;
		// The triplet flags come from the caller, not from the scan.
		List<plan_item>? plan = bar_plan.of(grouped.groups, triplet_grid.of(grouped.groups, triplets, bar.divisions, length, beat), length);
		if (plan == null) return edit_outcome.failed(not_writable);

		// Slurs left without a partner by the writing are removed. A half slur that was
		// already unpaired before is kept where it is.
		List<xml_element> before = note_writing.unpaired_slurs(part.element);
		new bar_writer(score, part, measure, bar, length).write(notes, grouped.groups, plan, graces, beat);
		foreach (xml_element left in note_writing.unpaired_slurs(part.element))
		{
			if (!before.Contains(left)) note_writing.remove_mark(left);
		}
		return edit_outcome.made(null, null);
	}
}
