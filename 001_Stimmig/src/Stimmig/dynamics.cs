using JavaScript;
using static JavaScript.JsMath;
using TypedArrays;

namespace Stimmig;
internal sealed record loudness_point(double beat, double level, bool ramp);
internal sealed record dynamic_item(double beat, int order, double level, bool up);

/* Written marks turned into a loudness curve over a part's score beats. */
internal sealed class loudness_curve
{
	private List<double> starts;
	public readonly List<loudness_point> points;
	public loudness_curve(List<double> starts, List<loudness_point> points)
		{ this.starts = starts; this.points = points; }
	public double at(int measure, double at)
	{
		// With no marks, every place plays at 1.0, the mf level.
		if (points.Count == 0) return 1.0;
		double beat = starts[measure] + at;
		int passed = -1;
		while (passed + 1 < points.Count && points[passed + 1].beat <= beat + 0.000001) passed++;
		if (passed < 0) return 1.0;
		loudness_point current = points[passed];
		// The segment stays flat unless the next point is a ramp at a later beat, which also keeps
		// the division below nonzero.
		if (passed + 1 >= points.Count || !points[passed + 1].ramp || points[passed + 1].beat <= current.beat) return current.level;
		loudness_point next = points[passed + 1];
		// Linear in beats: 1.0 at beat 8 ramping to 1.41 at beat 12 gives 1.205 at beat 10.
		return current.level + (next.level - current.level) * (beat - current.beat) / (next.beat - current.beat);
	}
};

/* Named dynamics and their amplitude multipliers, mf being 1. */
internal static class dynamics
{
	private static readonly List<string> names = ["pppp", "ppp", "pp", "p", "mp", "mf", "f", "ff", "fff", "ffff"];
	private static readonly List<double> levels = [0.125, 0.18, 0.25, 0.4, 0.63, 1.0, 1.41, 2.0, 2.5, 3.16];
	// the change a hairpin makes when no later mark resolves it
	private const double step = 1.41;
	public const double room = 0.7;
	public static double level(string name)
	{
		// fp plays at the p level. An unknown name gives 0, which of treats as no mark.
		int at = names.IndexOf(name == "fp" ? "p" : name);
		return at >= 0 ? levels[at] : 0.0;
	}
	/* The nearest name by log-distance, since the scale is roughly geometric:
	* halving and doubling are equally far apart. */
	public static string name(double level)
	{
		int nearest = 0;
		for (int i = 1; i < levels.Count; i++)
			if (Math.Abs(Math.Log(levels[i] / level)) < Math.Abs(Math.Log(levels[nearest] / level))) nearest = i;
		return names[nearest];
	}
	/* A hairpin ends one step beyond the level it started from, capped by the
	* next written mark in its direction; a mark within a beat of its end is
	* reached outright. */
	public static loudness_curve of(score_part part, music_score score)
	{
		List<double> starts = [];
		double at = 0;
		// Measure start beats come from the score's measures and are shared by every part.
		foreach (score_measure measure in score.measures) { starts.Add(at); at += measure.duration; }
		// order 0 ends wedges, 1 sets levels, 2 opens wedges
		List<dynamic_item> marks = [];
		for (int measure = 0; measure < part.measures.Count; measure++)
			foreach (direction_mark mark in part.measures[measure].marks)
				if (mark.kind == mark_kind.dynamic && dynamics.level(mark.value) > 0) marks.Add(new (starts[measure] + mark.at, 1, dynamics.level(mark.value), false));
		foreach (wedge_span wedge in part.wedges)
		{
			double start = starts[wedge.first_measure] + wedge.first_at;
			double end = starts[wedge.last_measure] + wedge.last_at;
			// Wedges of zero or negative length are dropped.
			if (end > start) { marks.Add(new (start, 2, 0, wedge.kind == "crescendo")); marks.Add(new (end, 0, 0, false)); }
		}
		// At one beat, a wedge end sorts before a mark and a mark before a wedge start. A closing
		// hairpin therefore resolves from the old level, and an opening one starts from the new.
		marks = [.. marks.OrderBy(item => item.beat).ThenBy(item => item.order)];
		List<loudness_point> points = [];
		double level = 1.0; dynamic_item open = null;
		for (int i = 0; i < marks.Count; i++)
		{
			dynamic_item current = marks[i];
			// A mark inside an open hairpin is reached by a ramp and closes it. A hairpin start
			// pins a flat point so the ramp begins there.
			if (current.order == 1) { points.Add(new (current.beat, current.level, open != null)); level = current.level; open = null; }
			else if (current.order == 2) { points.Add(new (current.beat, level, false)); open = current; }
			else if (open != null)
			{
				// Only the next written mark counts, at any distance. An end whose hairpin a mark
				// already closed adds no point.
				dynamic_item later = marks.Skip(i + 1).FirstOrDefault(later => later.order == 1);
				bool later_in_direction = later != null && (open.up ? later.level > level : later.level < level);
				double stepped = open.up ? level * step : level / step;
				// From p (0.4), a crescendo to ff (2.0) four beats after its end stops at 0.4 *
				// 1.41 = 0.564. With ff within one beat, it reaches 2.0.
				level = !later_in_direction ? stepped : later.beat <= current.beat + 1 ? later.level : open.up ? Math.Min(stepped, later.level) : Math.Max(stepped, later.level);
				points.Add(new (current.beat, level, true));
				open = null;
			}
		}
		return new (starts, points);
	}
}
/*
 * Sounding facts about a score: where each part plays which pitch, at what
 * level.
 *
 * It holds the judgement calls the score does not make: levels from the
 * written dynamics, grace notes taking the time off their target.
 */
internal sealed class sounding_note
{
	public readonly double at;
	public double duration;
	public readonly int midi;
	public readonly double level;
	// duration grows while ties extend the note
	public sounding_note(double at, double duration, int midi, double level)
		{ this.at = at; this.duration = duration; this.midi = midi; this.level = level; }
};

internal sealed class score_sounds
{
	public readonly music_score score;
	public readonly List<loudness_curve> loudness;
	public readonly List<List<List<sounding_note>>> notes;
	public score_sounds(music_score score)
	{
		this.score = score;
		loudness = [.. score.parts.Select(part => dynamics.of(part, score))];
		// Each part's index must equal its position in score.parts, the order the curves were
		// built in.
		notes = [.. score.parts.Select(part => sounding(part, loudness[part.index]))];
	}
	public double level_at(int part, int measure, double at)
	{
		// A part beyond the curves plays at 1.0.
		return part < loudness.Count ? loudness[part].at(measure, at) : 1.0;
	}
	/*
	 * One part's sounding notes, per measure: grace notes are placed at the
	 * start of their target and take their time out of it, ties extend the
	 * note they continue, and each note carries the level of the written
	 * dynamics at its place.
	 */
	public static List<List<sounding_note>> sounding(score_part part, loudness_curve loudness)
	{
		List<List<sounding_note>> by_measure = [.. part.measures.Select(measure => new List<sounding_note>())];
		// the note each midi number is still sounding, for the ties that grow it
		var open_ties = new Dictionary<int, sounding_note> {};
		for (int measure = 0; measure < part.measures.Count; measure++) foreach (note_event current in part.measures[measure].events)
		{
			// A rest ends every open tie.
			if (current.rest) { open_ties = new Dictionary<int, sounding_note>(); continue; }
			// Only heads tied in this event stay open, so a tie must resume at the very next note
			// event.
			var opened = new Dictionary<int, sounding_note> {};
			// grace notes take at most 0.125 each and half the target's time
			// between them, out of the target's start
			double grace_length = current.graces.Count > 0 ? Math.Min(0.125, current.duration / (2 * current.graces.Count)) : 0;
			for (int grace = 0; grace < current.graces.Count; grace++) foreach (note_head written in current.graces[grace].heads)
				by_measure[measure].Add(new sounding_note(current.at + grace * grace_length, grace_length, written.midi, loudness.at(measure, current.at)));
			double shifted = grace_length * current.graces.Count;
			foreach (note_head written in current.heads)
			{
				// A tie stop with no open note at that pitch starts a new note.
				sounding_note tied = open_ties.GetValueOrDefault(written.midi);
				// A continued note grows by the full written duration, with no grace shift or
				// staccato, and stays in the measure where it began.
				if (tied != null && written.tie_stop) { tied.duration += current.duration; if (written.tie_start) opened[written.midi] = tied; }
				// marks compose: an accent is 1.2 times the level, a staccato half the duration
				else { sounding_note begun = new (current.at + shifted, (current.staccato ? current.duration * 0.5 : current.duration) - shifted, written.midi, loudness.at(measure, current.at) * (current.accent ? 1.2 : 1.0)); by_measure[measure].Add(begun); if (written.tie_start) opened[written.midi] = begun; }
			}
			open_ties = opened;
		}
		return by_measure;
	}
};
