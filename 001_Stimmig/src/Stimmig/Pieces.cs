namespace Stimmig;


// One value a note is made of: where it starts and how long it lasts in divisions, its
// type and how many dots it has.
sealed class note_piece(double start, double duration, string type, int dots)
{
	public readonly double start    = start;
	public readonly double duration = duration;
	public readonly string type     = type;
	public readonly int    dots     = dots;
	// Set by triplet_grid.cut: whether the piece is a triplet value and whether it opens
	// or closes its triplet run.
	public bool triplet;
	public bool opens;
	public bool closes;
}

// The note values from the largest to the smallest.
static class note_values
{
	public static readonly List<string> types = ["whole", "half", "quarter", "eighth", "16th", "32nd"];

	// The length written from its start as a row of values, each time the largest that fits
	// and starts on its own grid. A dotted value may also start half way into its length when
	// it then ends on the grid twice as coarse.
	public static List<note_piece>? split(double start, double duration, double divisions, bool rest, double beat)
	{
		List<note_piece> pieces = [];
		double at = start;
		double left = duration;
		while (left > 0)
		{
			note_piece? best = null;
			for (int i = 0; i < types.Count; i++)
			{
				// At 24 divisions: whole 96, half 48, quarter 24, eighth 12, 16th 6, 32nd 3. A
				// value that is not whole is skipped.
				double length = divisions * 4.0 / Math.Pow(2, i);
				if (!measure_table.is_whole(length)) continue;
				// A note may start on half its own value, such as a quarter 12 divisions in. A
				// 32nd of 3 has no whole half, so it needs its own grid.
				double straight = measure_table.is_whole(length / 2) ? length / 2 : length;
				double dotted = length * 1.5;
				// At 24 divisions a dotted quarter (36) may start at 12, since 12 + 36 = 48 ends
				// on the half grid.
				bool dotted_lead = measure_table.is_whole(length / 2) && at % length == length / 2 &&
					(at + dotted) % (length * 2) == 0;
				// A dotted rest is only taken when it is shorter than the beat and starts half
				// way into its value, or when it is the beat itself and starts on a beat. Rests
				// take straight values only on their own grid.
				bool joins = rest
					? (dotted_lead && dotted < beat) || (dotted == beat && at % beat == 0)
					: at % length == 0 || dotted_lead;
				// In 4/4 at 24 divisions, a note of 36 from 0 becomes one dotted quarter, but a
				// rest of 36 becomes a quarter and an eighth. In 6/8 (beat 36) the rest is a
				// dotted quarter too.
				if (measure_table.is_whole(dotted) && dotted <= left && joins && (best == null || dotted > best.duration))
					best = new note_piece(at, dotted, types[i], 1);
				if (length <= left && at % (rest ? length : straight) == 0 && (best == null || length > best.duration))
					best = new note_piece(at, length, types[i], 0);
			}
			// Null when what is left is shorter than a 32nd or no value fits where it starts.
			if (best == null) return null;
			pieces.Add(best);
			at += best.duration;
			left -= best.duration;
		}
		return pieces;
	}
}

// One run of eighth-note triplets in a measure, from where it starts to where it ends,
// in divisions from the start of the measure.
sealed class triplet_span(double from, double to)
{
	public readonly double from = from;
	public double to = to;
}

// The quarters of one measure that are written as eighth-note triplets. Quarters that
// follow each other without a group edge between them share one run.
sealed class triplet_grid
{
	// Divisions per quarter and the length of a beat.
	double divisions;
	double beat;
	// Only the quarters that are triplets.
	readonly Dictionary<int, triplet_span> spans = [];

	public triplet_grid(double divisions, double beat) { this.divisions = divisions; this.beat = beat; }

	public bool triple(int quarter) => spans.ContainsKey(quarter);

	public static triplet_grid of(List<note_group> groups, List<bool>? triplets, double divisions, double length, double beat)
	{
		// The places where groups start and end.
		HashSet<double> edges = [.. groups.SelectMany(group => new[] { group.start, group.start + group.duration })];
		triplet_grid grid = new(divisions, beat);
		int quarters = (int)Math.Floor(length / divisions);
		for (int quarter = 0; quarter < quarters; quarter++)
		{
			double from = quarter * divisions, to = from + divisions;
			// A quarter is a triplet only where the measure marks it and a group starts or
			// ends inside it.
			if (triplets != null && quarter < triplets.Count && triplets[quarter] && edges.Any(edge => edge > from && edge < to))
			{
				// Without an edge on the boundary, the run of the quarter before goes on.
				grid.spans[quarter] = quarter > 0 && grid.triple(quarter - 1) && !edges.Contains(from)
					? grid.spans[quarter - 1] : new(from, to);
				grid.spans[quarter].to = to;
			}
		}
		return grid;
	}

	// A note or rest cut into values: triplet values inside triplet quarters, ordinary
	// values everywhere else. Null when it cannot be written.
	public List<note_piece>? cut(double start, double duration, bool rest)
	{
		// An eighth of a triplet.
		double eighth = divisions / 3.0;
		List<note_piece> splits = [];
		double end = start + duration;
		double at = start;
		while (at < end)
		{
			int quarter = (int)Math.Floor(at / divisions);
			if (triple(quarter))
			{
				triplet_span span = spans[quarter];
				double stop = Math.Min(end, span.to);
				// Inside a triplet run everything has to lie on the triplet eighths.
				if ((at - quarter * divisions) % eighth != 0 || (stop - at) % eighth != 0) return null;
				while (at < stop)
				{
					// Four triplet eighths are written as a half, two as a quarter, one as an eighth.
					int units = stop - at >= 4 * eighth ? 4 : stop - at >= 2 * eighth ? 2 : 1;
					splits.Add(new note_piece(at, units * eighth, units == 4 ? "half" : units == 2 ? "quarter" : "eighth", 0)
						{ triplet = true, opens = at == span.from, closes = at + units * eighth == span.to });
					at += units * eighth;
				}
				continue;
			}
			// Ordinary values up to the next triplet quarter or to the end.
			double plain_end = end;
			// The ordinary stretch stops at the first triplet quarter that begins before the end.
			for (int next = quarter + 1; next * divisions < end; next++)
				if (triple(next)) { plain_end = next * divisions; break; }
			List<note_piece>? pieces = note_values.split(at, plain_end - at, divisions, rest, beat);
			if (pieces == null) return null;
			splits.AddRange(pieces);
			at = plain_end;
		}
		return splits;
	}
}

// One value of the measure's plan: the note group it belongs to, or none for a rest, and
// whether it is the first or the last value of that group.
sealed class plan_item(note_piece piece, note_group? group, bool first, bool last)
{
	public readonly note_piece   piece = piece;
	public readonly note_group?  group = group;   // none for a rest filling a gap between groups
	public readonly bool         first = first;
	public readonly bool         last  = last;
}

static class bar_plan
{
	public static List<plan_item>? of(List<note_group> groups, triplet_grid grid, double length)
	{
		List<plan_item> plan = [];
		double at = 0.0;
		// Fills a gap from where notes have got to with rests.
		bool gap(double to)
		{
			// Nothing to fill when the groups touch.
			if (to <= at) return true;
			List<note_piece>? values = grid.cut(at, to - at, true);
			if (values != null) foreach (note_piece piece in values) plan.Add(new plan_item(piece, null, false, false));
			return values != null;
		}
		foreach (note_group group in groups)
		{
			List<note_piece>? pieces = grid.cut(group.start, group.duration, false);
			// The group is cut before the gap is filled, but its values go into the plan after the
			// rests. Any failure leaves no plan at all.
			if (!gap(group.start) || pieces == null) return null;
			// first and last mark the two ends of the group's row of values.
			for (int i = 0; i < pieces.Count; i++) plan.Add(new plan_item(pieces[i], group, i == 0, i == pieces.Count - 1));
			at = group.start + group.duration;
		}
		// A measure with notes is filled with rests up to its end.
		if (groups.Count == 0) return plan;
		return gap(length) ? plan : null;
	}
}
