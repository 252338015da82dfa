using JavaScript;
using static JavaScript.JsMath;
using TypedArrays;

namespace Stimmig;

/*
 * Expanding the score's internal repeat structure into a linear measure sequence.
 *
 * A performance runs through the form as written: second-time bars
 * appear instead of first-time ones, a D.C. goes back to the top and a D.S.
 * back to the segno, and a Fine or a To Coda ends or redirects the pass at
 * the right place.
 */
internal static class repeats
{
	public static List<int> unroll(music_score score)
	{
		List<score_measure> measures = score.measures;
		List<int> sequence = [];
		// the jump targets
		int segno = measures.FindIndex(measure => measure.segno);
		int coda = measures.FindIndex(measure => measure.coda);
		// True when the bracket run holding this measure closes without an end repeat, which makes
		// it the ending taken after a jump.
		bool last_volta(int at) {
			while (at + 1 < measures.Count && measures[at].volta != null &&
				string.IsNullOrEmpty(measures[at].volta.last) &&
				measures[at + 1].volta != null && !measures[at + 1].volta.first) at++;
			return !measures[at].repeat_end;
		}
		int current = 0, back = 0, round = 1;
		bool jumped = false;
		// The cap of 8 entries per measure stops a malformed form from looping forever. For 20
		// measures, that is 160 entries.
		for (var after_coda = false; current < measures.Count && sequence.Count < measures.Count * 8;)
		{
			score_measure measure = measures[current];
			// the pass after a D.C. or D.S., until the coda is reached
			bool coda_run = jumped && !after_coda;
			// a repeat start marks where the repeat comes back to
			if (measure.repeat_start && back != current) { back = current; round = 1; }
			// brackets not meant for this time round are skipped
			if (measure.volta != null && (coda_run
				// after the jump: only the ending that does not repeat
				? !last_volta(current)
				: !measure.volta.numbers.Contains(round))) { current++; continue; }
			sequence.Add(current);
			// Fine and To Coda only act in the returning pass
			if (coda_run && measure.fine) break;
			// Only a coda later than this measure is taken.
			if (coda_run && measure.to_coda && coda > current)
				{ after_coda = true; current = back = coda; round = 1; continue; }
			if (measure.repeat_end && !coda_run && round < measure.repeat_times)
				{ round++; current = back; continue; }
			// the pass is complete; arm the next one
			if (measure.repeat_end) { round = 1; back = current + 1; }
			// Only one D.C. or D.S. is ever taken, and a D.S. with no segno is ignored.
			if (measure.jump != null && !jumped && (measure.jump == "dc" || segno >= 0))
				{ jumped = true; int go = measure.jump == "dc" ? 0 : segno; back = go; current = go; round = 1; continue; }
			current++;
		}
		return sequence;
	}
	/* An anacrusis is an opening measure shorter than its time signature. */
	public static bool is_upbeat(music_score score, int measure)
	{
		var opening = score.measures[measure];
		// A full measure in quarters is beats * 4 / beat_type, which is 3.0 for both 3/4 and 6/8.
		// The margin absorbs rounding.
		return measure == 0 && opening.duration < opening.time.beats * 4.0 / opening.time.beat_type - 0.000001;
	}
}
