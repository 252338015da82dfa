/*
 * Converts a MuseScore score element into a partwise MusicXML document. run reads the Measure list
 * of every Staff and takes repeat and ending data from the first staff through read_bars. It
 * groups consecutive staves into parts by each Part's Staff count and calls write_part for each
 * group. write_part walks the measure positions across its staves, adds barlines and first-measure
 * attributes, and calls write_voice for each voice, which emits notes, directions and attributes
 * while counting ticks, then calls beam. The division (div), the derived whole-note length and the
 * worded set are instance state shared by these calls, and worded is cleared at the start of every
 * part.
 */
namespace StimmigServer;

using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Wraps the MuseScore score element passed to the constructor. run builds a new document on each
/// call, but the worded set is instance state that write_part clears.
/// </summary>
internal sealed class muse_score_converter(XElement score)
{
	private XElement root = score;

	/// <summary>
	/// Turns a "top/bottom" string into ticks as top * whole / bottom. For example, "3/4" with div
	/// 480 gives 3 * 1920 / 4 = 1440. Null, malformed text, or a denominator of zero or less
	/// returns 0, and callers treat 0 as "no length given". The integer division truncates.
	/// </summary>
	private long fraction(string? value)
	{
		var pieces = (value ?? "").Trim().Split('/');

		if (pieces.Length != 2 || !long.TryParse(pieces[0], out var top) || !long.TryParse(pieces[1], out var bottom) || bottom <= 0)
			return 0;

		return top * whole / bottom;
	}

	/// <summary>
	/// Concatenates direct text and the text of nested elements recursively, skips sym elements,
	/// and trims the result. A null element yields an empty string, so callers get a string and
	/// never null.
	/// </summary>
	private static string text(XElement? element) => string.Concat(
		(element?.Nodes() ?? Array.Empty<XNode>()).Select(node => node switch
		{
			XText plain => plain.Value,
			XElement child when child.Name.LocalName != "sym" => text(child),
			_ => ""
		})
	).Trim();

	/// <summary>
	/// Returns the text of the first metaTag whose name attribute matches, or an empty string when
	/// there is none.
	/// </summary>
	private string meta(string name) => text(
		root.Elements("metaTag").FirstOrDefault(tag => (string?)tag.Attribute("name") == name)
	);

	public XDocument run()
	{
		// One list of Measure elements per Staff, in document order. At least one Staff is
		// required, because staves[0] is indexed directly below.
		List<List<XElement>> staves = root
			.Elements("Staff")
			.Select(staff => staff.Elements("Measure").ToList())
			.ToList();
		var parts = root.Elements("Part").ToList();
		// Repeat and ending data comes from the first staff only, and every part shares the same
		// list.
		var bars = read_bars(staves[0]);
		var list = new XElement("part-list");
		var document = new XElement("score-partwise", new XAttribute("version", "4.0"));
		// The title comes from the first VBox Text styled "title", then the workTitle meta tag,
		// then the text of the first VBox Text.
		var title = text(
			root
				.Descendants("VBox")
				.Elements("Text")
				.FirstOrDefault(found => (string?)found.Element("style") == "title")?
				.Element("text")
		);

		if (title.Length == 0)
			title = meta("workTitle");

		if (title.Length == 0)
			title = text(root.Descendants("VBox").Elements("Text").FirstOrDefault()?.Element("text"));

		if (title.Length > 0)
		{
			document.Add(new XElement("work", new XElement("work-title", title)));
			document.Add(new XElement("movement-title", title));
		}

		var identification = new XElement("identification");
		var composer = meta("composer");

		if (composer.Length > 0)
			identification.Add(new XElement("creator", new XAttribute("type", "composer"), composer));

		var lyricist = meta("lyricist");

		if (lyricist.Length > 0)
			identification.Add(new XElement("creator", new XAttribute("type", "lyricist"), lyricist));

		identification.Add(
			new XElement(
				"encoding",
				new XElement("software", "Stimmig (from a MuseScore file)")
			)
		);

		// The part-list is attached here while it is still empty. The loop below fills the same
		// element, so its score-part entries appear before all part elements.
		document.Add(identification, list);

		// start indexes staves and part_of indexes Part elements. Each pass consumes staff_count
		// staves. For example, Parts with 2 and 1 staves over 3 staves give P1 = staves 0–1 and P2
		// = staff 2. Staves beyond the listed Parts become one-staff parts with no Part data.
		for (int start = 0, part_of = 0; start < staves.Count; part_of++)
		{
			var part = part_of < parts.Count ? parts[part_of] : null;
			// The lower bound of 1 keeps the loop moving even when a Part lists no Staff. The
			// upper bound stops a part from reaching past the remaining staves.
			var staff_count = Math.Clamp(
				part?.Elements("Staff").Count() ?? 1,
				1,
				staves.Count - start
			);
			var id = $"P{part_of + 1}";
			var name = text(part?.Element("trackName"));

			if (name.Length == 0)
				name = text(part?.Element("Instrument")?.Element("longName"));

			// Falls back to "Stimme n" when the part has neither a track name nor an instrument
			// long name.
			var score_part = new XElement(
				"score-part",
				new XAttribute("id", id),
				new XElement("part-name", name.Length > 0 ? name : $"Stimme {part_of + 1}")
			);
			var short_name = text(part?.Element("Instrument")?.Element("shortName"));

			if (short_name != null && short_name.Length > 0)
				score_part.Add(new XElement("part-abbreviation", short_name));

			var instrument = text(part?.Element("Instrument")?.Element("instrumentId"));

			if (instrument != null && instrument.Length > 0)
				score_part.Add(
					new XElement(
						"score-instrument",
						new XAttribute("id", $"{id}-I1"),
						new XElement("instrument-name", name),
						new XElement("instrument-sound", instrument)
					)
				);

			// Holds the defaultClef of each staff in this part, used only when a staff's first
			// measure has no Clef. It is empty when there is no Part element.
			var default_clefs = part?.Elements("Staff").Select(staff => (string?)staff.Element("defaultClef")).ToList() ?? [];

			list.Add(score_part);
			document.Add(
				write_part(
					id,
					staves.GetRange(start, staff_count),
					bars,
					default_clefs
				)
			);

			start += staff_count;
		}

		return new XDocument(new XDeclaration("1.0", "UTF-8", null), document);
	}

	/// <summary>
	/// Falls back to 480 ticks per quarter when Division is absent or not positive. Every duration,
	/// the divisions attribute and whole depend on this value.
	/// </summary>
	private readonly int div =
		score.Element("Division") is { } division && (int)division is var value && value > 0
			? value
			: 480;

	/// <summary>
	/// Sort key for the children of an attributes element. A name not in the list gets index -1 and
	/// sorts first. OrderBy is stable, so equal keys keep their insertion order.
	/// </summary>
	private static readonly string[] attribute_order =
	[
		"divisions",
		"key",
		"time",
		"staves",
		"clef"
	];

	/// <summary>
	/// Sort key for the children of notations, with the same -1 rule for names not in the list.
	/// </summary>
	private static readonly string[] notation_order =
	[
		"tied",
		"slur",
		"tuplet",
		"articulations",
		"fermata"
	];

	/// <summary>
	/// Read the repeat signs and ending signs from the measures.
	/// </summary>
	private List<muse_score_bar> read_bars(List<XElement> measures)
	{
		// Creates one bar per measure so that bar indexes line up with measure positions.
		var bars = measures.Select(measure => new muse_score_bar()).ToList();

		for (var place = 0; place < measures.Count; place++)
		{
			var measure = measures[place];
			var bar = bars[place];

			bar.repeat_start = measure.Element("startRepeat") != null;

			if (measure.Element("endRepeat") is { } repeat)
			{
				bar.repeat_end = true;
				// A repeat count above 2 is kept. Any other value, or text that does not parse,
				// becomes 2, which write_part leaves out of the times attribute.
				bar.times = int.TryParse(repeat.Value, out var times) && times > 2 ? times : 2;
			}

			// Only the last BarLine in the measure counts. A subtype not in the switch gives no
			// bar style.
			bar.style = (string?)measure.Descendants("BarLine").LastOrDefault()?.Element("subtype") switch
			{
				"end" => "light-heavy",
				"double" => "light-light",
				"dashed" => "dashed",
				"dotted" => "dotted",
				_ => null
			};

			// Each Volta spanner marks an ending start here and an ending stop in a later bar.
			// When a measure has several voltas, the last one processed sets ending_start.
			foreach (var spanner in measure.Descendants("Spanner").Where(spanner => (string?)spanner.Attribute("type") == "Volta" && spanner.Element("Volta") != null))
			{
				var endings = text(spanner.Element("Volta")?.Element("endings"));

				if (endings.Length == 0)
					endings = "1";

				var location = spanner.Element("next")?.Element("location");
				// hops is the number of measures to the spanner's end and defaults to 1.
				var hops = (int?)location?.Element("measures") ?? 1;
				// When the end location has no fraction part, the volta ends on a barline, so the
				// stop belongs to the bar before. For example, place 4 with measures 2 and no
				// fractions stops at bar 5; with fractions it stops at bar 6. The result is
				// clamped to this bar through the last bar.
				bool full = location?.Element("fractions") == null;
				var stop = Math.Clamp(
					place + hops - (full ? 1 : 0),
					place,
					bars.Count - 1
				);

				bar.ending_start = endings;
				bars[stop].ending_stop = endings;
				// An endHookType of "1" gives a hooked "stop"; any other value gives
				// "discontinue".
				bars[stop].ending_stop_type = (string?)spanner.Element("Volta")?.Element("endHookType") == "1"
					? "stop"
					: "discontinue";
			}
		}

		return bars;
	}

	private XElement write_part(string id, List<List<XElement>> staves, List<muse_score_bar> bars, List<string?> default_clefs)
	{
		var part = new XElement("part", new XAttribute("id", id));
		// Cleared so that text hairpins recorded in one part cannot suppress wedge stops in the
		// next.
		worded.Clear();

		// Iterates to the longest staff. A staff shorter than width is skipped at the positions it
		// lacks.
		int width = staves.Max(staff => staff.Count);
		int number = 1;
		/* Four quarters per whole bar is what we start with. */
		long bar_length = this.whole;
		int beats = 4;
		int beat_type = 4;

		for (int place = 0; place < width; place++)
		{
			// The time signature is read from the first staff only. beats, beat_type and
			// bar_length carry forward until the next TimeSig.
			var first = place < staves[0].Count ? staves[0][place] : null;
			var signature = first?.Descendants("TimeSig").FirstOrDefault();
			long length;

			if (signature != null)
			{
				beats = (int?)signature.Element("sigN") ?? beats;
				beat_type = (int?)signature.Element("sigD") is { } type && type > 0 ? type : beat_type;
				// For example, 6/8 gives 6 * 1920 / 8 = 1440 ticks with div 480.
				bar_length = beats * this.whole / beat_type;
			}

			// A len attribute on the measure overrides the nominal length, and that length is what
			// full-measure rests use.
			var entry = fraction((string?)first?.Attribute("len"));
			length = entry > 0 ? entry : bar_length;

			var measure = new XElement("measure");

			// A first measure shorter than the signature is written as pickup "0" with
			// implicit="yes", so numbering still begins at 1 on the next measure. For example, len
			// "1/4" in 4/4 gives 480 < 1920.
			if (place == 0 && length < bar_length)
			{
				measure.Add(
					new XAttribute("number", "0"),
					new XAttribute("implicit", "yes")
				);
			}
			else
				measure.Add(new XAttribute("number", number++));

			// bar is null when this part has more measures than the first staff.
			var bar = place < bars.Count ? bars[place] : null;

			if (bar?.repeat_start == true || bar?.ending_start != null)
			{
				var barline = new XElement("barline", new XAttribute("location", "left"));

				// Turns the ending text into printed labels. For example, "1,2" becomes "1.,2" and
				// then "1.,2.".
				if (bar.ending_start != null)
					barline.Add(
						new XElement(
							"ending",
							new XAttribute("number", bar.ending_start),
							new XAttribute("type", "start"),
							bar.ending_start.Replace(",", ".,") + "."
						)
					);

				if (bar.repeat_start)
					barline.Add(
						new XElement(
							"repeat",
							new XAttribute("direction", "forward")
						)
					);

				measure.Add(barline);
			}

			if (place == 0)
			{
				// Divisions, staves and default clefs go only into the first measure. attribute
				// groups them into one attributes element placed after any left barline.
				attribute(measure, new XElement("divisions", div));

				if (staves.Count > 1)
					attribute(measure, new XElement("staves", staves.Count));

				for (var staff = 0; staff < staves.Count; staff++)
				{
					/* If the clef signature in the document is missing from the first measure, we adjust by
					adding it manually from the default clef. */
					if (
						staff < default_clefs.Count
						&& staves[staff].Count > 0
						&& !staves[staff][0].Descendants("Clef").Any()
					)
					{
						var fixing = clef(default_clefs[staff]);

						if (fixing != null)
						{
							if (staves.Count > 1)
								fixing.Add(new XAttribute("number", staff + 1));

							attribute(measure, fixing);
						}
					}
				}
			}

			// cursor holds the tick length of the last voice written. A backup by that amount
			// rewinds to the measure start before the next voice, including the first voice of the
			// next staff.
			long cursor = 0;

			for (var staff = 0; staff < staves.Count; staff++)
				if (place < staves[staff].Count)
				{
					var with_voices = staves[staff][place];
					var voice_of = 0;

					foreach (var voice in with_voices.Elements("voice"))
					{
						var voice_no = voice_of++;

						// The first voice is always written, even when empty. Later voices are
						// written only if they contain a Chord, so voices holding only rests are
						// dropped.
						if (voice_no <= 0 || voice.Elements("Chord").Any())
						{
							if (cursor > 0)
								measure.Add(
									new XElement(
										"backup",
										new XElement("duration", cursor)
									)
								);

							// Voice numbers are staff * 4 + voice index + 1. For example, the
							// second staff's first voice is 5.
							cursor = write_voice(
								measure,
								voice,
								staff,
								staves.Count,
								staff * 4 + voice_no + 1,
								length,
								beats,
								beat_type
							);
						}
					}

					// Markers and jumps placed directly in the measure, outside voices, are added
					// after all voices. A null result from jump is ignored by Add.
					foreach (var marker in
						from found in with_voices.Elements()
						let name = found.Name.LocalName
						where name is "Marker" or "Jump"
						select found
					)
						measure.Add(jump(marker));
				}

			if (bar?.style != null || bar?.repeat_end == true || bar?.ending_stop != null)
			{
				var barline = new XElement("barline", new XAttribute("location", "right"));

				// An end repeat always forces light-heavy, which overrides any style read from the
				// BarLine.
				if (bar.style != null || bar.repeat_end)
					barline.Add(
						new XElement(
							"bar-style",
							bar.repeat_end ? "light-heavy" : bar.style
						)
					);

				if (bar.ending_stop != null)
					barline.Add(
						new XElement(
							"ending",
							new XAttribute("number", bar.ending_stop),
							new XAttribute("type", bar.ending_stop_type ?? "stop")
						)
					);

				if (bar.repeat_end)
				{
					var repeat = new XElement(
						"repeat",
						new XAttribute("direction", "backward")
					);

					// The times attribute is written only for counts above 2.
					if (bar.times > 2)
						repeat.Add(new XAttribute("times", bar.times));

					barline.Add(repeat);
				}

				measure.Add(barline);
			}

			part.Add(measure);
		}

		return part;
	}

	/// <summary>
	/// Reuses the measure's last child when it is an attributes element and otherwise appends a new
	/// one. An attribute that follows notes therefore starts a new attributes element at that point
	/// in the measure. Children are re-sorted after every add.
	/// </summary>
	private static void attribute(XElement measure, XElement what)
	{
		if (measure.LastNode is not XElement bag || bag.Name.LocalName != "attributes")
		{
			bag = new XElement("attributes");
			measure.Add(bag);
		}

		bag.Add(what);
		bag.ReplaceNodes(bag.Elements().OrderBy(child => Array.IndexOf(attribute_order, child.Name.LocalName)).ToList());
	}

	private static XElement direction(string placement, XElement type, XElement? sound = null) => new("direction",
		new XAttribute("placement", placement),
		new XElement("direction-type", type),
		sound
	);

	/// <summary>
	/// Markers map their label to a segno, a coda or words with a matching sound. An unknown label
	/// returns null. Jump elements become "D.S." when jumpTo contains "segno" and "D.C." otherwise,
	/// with " al Fine" or " al Coda" taken from playUntil. For example, jumpTo "segno" with
	/// playUntil "coda" gives "D.S. al Coda" and a dalsegno sound.
	/// </summary>
	private static XElement? jump(XElement e)
	{
		XElement sound(string name, string value) => new("sound", new XAttribute(name, value));

		if (e.Name.LocalName == "Marker")
			return ((string?)e.Element("label") ?? "").ToLowerInvariant() switch
			{
				"segno" or "varsegno" => direction("above", new XElement("segno"), sound("segno", "segno")),
				"codab" or "varcoda" or "codetta" => direction("above", new XElement("coda"), sound("coda", "coda")),
				"fine" => direction("above", new XElement("words", "Fine"), sound("fine", "yes")),
				"coda" or "tocoda" => direction("above", new XElement("words", "To Coda"), sound("tocoda", "coda")),
				_ => null
			};

		var segno = ((string?)e.Element("jumpTo") ?? "").Contains("segno", StringComparison.OrdinalIgnoreCase);
		var until = ((string?)e.Element("playUntil") ?? "").ToLowerInvariant();
		var words = (segno ? "D.S." : "D.C.") +
					(until == "fine" ? " al Fine" : until.StartsWith("coda", StringComparison.Ordinal) ? " al Coda" : "");

		return direction(
			"above",
			new XElement("words", words),
			segno ? sound("dalsegno", "segno") : sound("dacapo", "yes")
		);
	}

	/// <summary>
	/// Insert the inner element where it belongs.
	/// </summary>
	private static void insert(XElement note, XElement what, params string[] before)
	{
		// Places the element before the first child named in before, or at the end when none
		// exists.
		var next = note.Elements().FirstOrDefault(child => before.Contains(child.Name.LocalName));

		if (next != null)
			next.AddBeforeSelf(what);
		else
			note.Add(what);
	}

	/// <summary>
	/// Easier way to add stuff to the <notations> element.
	/// </summary>
	private static XElement notations(XElement note)
	{
		// Returns the existing notations element. A new one is placed before any lyric.
		var found = note.Element("notations");

		if (found != null)
			return found;

		var added = new XElement("notations");
		insert(note, added, "lyric");

		return added;
	}

	/// <summary>
	/// Adds the element and then re-sorts all notations children by notation_order.
	/// </summary>
	private static void notation(XElement note, XElement what)
	{
		var bag = notations(note);

		bag.Add(what);
		bag.ReplaceNodes(bag.Elements().OrderBy(child => Array.IndexOf(notation_order, child.Name.LocalName)).ToList());
	}

	/// <summary>
	/// An articulation is staccato, tenuto, accent, etc. This thing is affected by the MusicXML order, and for
	/// this reason we sort the tags that we write.
	/// </summary>
	private static void articulation(XElement note, string name)
	{
		// A new articulations element goes through notation so that it takes its sorted place. A
		// name already present is not added twice.
		var bag = notations(note).Element("articulations");

		if (bag == null)
		{
			bag = new XElement("articulations");
			notation(note, bag);
		}

		if (bag.Element(name) == null)
			bag.Add(new XElement(name));
	}

	/// <summary>
	/// Writes one voice into the measure and returns its length in ticks. position is the voice's
	/// tick offset. previous is the last non-grace note or rest, the target for breath marks and
	/// tuplet stops. fermata and once are flags waiting for the next eligible note. tuplets holds
	/// nested ratios. sung collects timed events for beam.
	/// </summary>
	private long write_voice(XElement measure, XElement voice, int staff, int staff_count, int number, long length, int beats, int beat_type)
	{
		long position = 0;
		XElement? previous = null;
		var fermata = false;
		var once = false;
		var tuplets = new Stack<(int, int)>();
		var sung = new List<muse_score_sounded>();

		foreach (var found in voice.Elements())
		{
			var name = found.Name.LocalName;

			// A location element skips time. It is written as forward and advances position, and
			// non-positive lengths are ignored.
			if (name == "location")
			{
				var jumped = fraction((string?)found.Element("fractions"));

				if (jumped <= 0)
					continue;

				measure.Add(new XElement("forward", new XElement("duration", jumped)));
				position += jumped;
			}
			else if (name == "Clef")
			{
				// The concert clef type is preferred over subtype. Unknown clef types are dropped.
				var how = clef((string?)found.Element("concertClefType") ?? (string?)found.Element("subtype"));

				if (how == null)
					continue;

				if (staff_count > 1)
					how.Add(new XAttribute("number", staff + 1));

				attribute(measure, how);
			}
			else if (name == "KeySig")
			{
				// Key and time signatures are written only from the first staff, since they apply
				// to the whole part.
				if (staff != 0)
					continue;

				var signature = new XElement("key",
					new XElement(
						"fifths",
						(int?)found.Element("concertKey") ?? (int?)found.Element("accidental") ?? 0
					)
				);
				var mode = (string?)found.Element("mode");

				// The mode element is written only for "major" or "minor".
				if (mode == "major" || mode == "minor")
					signature.Add(new XElement("mode", (string?)found.Element("mode")));

				attribute(measure, signature);
			}
			else if (name == "TimeSig")
			{
				if (staff != 0)
					continue;

				attribute(
					measure,
					new XElement("time",
						new XElement("beats", (int?)found.Element("sigN") ?? 4),
						new XElement("beat-type", (int?)found.Element("sigD") ?? 4)
					)
				);
			}
			else if (name == "Tempo")
			{
				// The tempo value is beats per second. It is scaled to per minute and rounded to
				// two decimals. For example, 2 gives 120 and 1.5 gives 90. A missing or
				// unparseable value counts as 2.
				var bpm = Math.Round(
					(double.TryParse((string?)found.Element("tempo"), NumberStyles.Float, CultureInfo.InvariantCulture, out var per_second) ? per_second : 2d) * 60d,
					2
				);
				var per_minute = bpm.ToString(CultureInfo.InvariantCulture);
				var tempo_text = text(found.Element("text"));
				// A metronome mark is used when the text is empty or contains sym elements,
				// because text drops those symbols. Otherwise the tempo text is written as words.
				var as_metronome =
					tempo_text.Length == 0
					|| found.Element("text") is {} descriptions && descriptions.Descendants("sym").Any();
				var marking = as_metronome
					? new XElement("metronome",
						new XElement("beat-unit", "quarter"),
						new XElement("per-minute", per_minute)
					)
					: new XElement("words", tempo_text);

				measure.Add(
					direction(
						"above",
						marking,
						new XElement("sound", new XAttribute("tempo", per_minute))
					)
				);
			}
			else if (name is "StaffText" or "SystemText" or "Expression" or "ExpressionText")
			{
				// A text whose sym starts with "segno" or "coda" becomes that sign with a matching
				// sound. Otherwise the visible text is written as words.
				var symbols = found.Element("text")?.Elements("sym").Select(found => found.Value.ToLowerInvariant());
				var symbol = symbols?.FirstOrDefault(found => found.StartsWith("segno", StringComparison.Ordinal) || found.StartsWith("coda", StringComparison.Ordinal));

				if (symbol != null)
				{
					var sign = symbol.StartsWith("segno", StringComparison.Ordinal) ? "segno" : "coda";

					measure.Add(direction("above", new XElement(sign), new XElement("sound", new XAttribute(sign, sign))));
					continue;
				}

				var shown = text(found.Element("text"));

				if (shown?.Length > 0)
					measure.Add(direction("above", new XElement("words", shown), null));
			}
			else if (name == "RehearsalMark")
			{
				var numbers = text(found.Element("text"));

				if (numbers?.Length > 0)
					measure.Add(direction("above", new XElement("rehearsal", numbers), null));
			}
			else if (name is "Jump" or "Marker")
			{
				var mark = jump(found);

				if (mark == null)
					continue;

				measure.Add(mark);
			}
			else if (name == "Dynamic")
			{
				// The level is written as its own element when muse_score.is_dynamic accepts it,
				// and as other-dynamics otherwise. An empty level is skipped.
				var level = text(found.Element("subtype"));

				if (level?.Length == 0)
					continue;

				measure.Add(
					direction(
						"below",
						new XElement("dynamics",
							muse_score.is_dynamic(level)
								? new XElement(level)
								: new XElement("other-dynamics", level)
						)
					)
				);
			}
			else if (name == "Harmony")
			{
				var chord_symbol = harmony(found);

				if (chord_symbol == null)
					continue;

				measure.Add(chord_symbol);
			}
			else if (name == "Spanner")
			{
				if ((string?)found.Attribute("type") != "HairPin")
					continue;

				if (found.Element("HairPin") is { } hairpin)
				{
					// Subtype 0 becomes a crescendo wedge and 1 a diminuendo wedge. Any other
					// subtype becomes words: beginText, or "dim." for 3 and "cresc." otherwise.
					// Every wedge uses number 1.
					var how = (string?)hairpin.Element("subtype") ?? "0";

					if (how == "0" || how == "1")
						measure.Add(
							direction(
								"below",
								new XElement(
									"wedge",
									new XAttribute("type", how == "1" ? "diminuendo" : "crescendo"),
									new XAttribute("number", 1)
								)
							)
						);
					else
					{
						// Records the voice number so that the matching end spanner, which has
						// prev and no HairPin, writes no wedge stop for a hairpin shown as words.
						worded.Add(number);
						measure.Add(
							direction(
								"below",
								new XElement(
									"words",
									text(hairpin.Element("beginText")) is { Length: > 0 } begin
										? begin
										: how == "3" ? "dim." : "cresc."
								)
							)
						);
					}
				}
				else if (found.Element("prev") != null && !worded.Remove(number))
					measure.Add(
						direction(
							"below",
							new XElement(
								"wedge",
								new XAttribute("type", "stop"),
								new XAttribute("number", 1)
							)
						)
					);
			}
			else if (name == "Fermata")
				fermata = true;
			else if (name == "Breath")
			{
				if (previous == null)
					continue;

				articulation(previous, "breath-mark");
			}
			else if (name == "Tuplet")
			{
				// Pushes the ratio, defaulting to 3 actual in the time of 2 normal. once makes the
				// next rest or non-grace chord carry the bracket start.
				tuplets.Push((
					(int?)found.Element("actualNotes") ?? 3,
					(int?)found.Element("normalNotes") ?? 2
				));
				once = true;
			}
			else if (name == "endTuplet")
			{
				// The stop goes on the last timed note or rest, even when the stack was already
				// empty.
				if (tuplets.Count > 0)
					tuplets.Pop();

				if (previous != null)
					notation(
						previous,
						new XElement("tuplet", new XAttribute("type", "stop"))
					);
			}
			else if (name == "Rest")
			{
				var counting = (string?)found.Element("durationType") ?? "quarter";
				var measuring = counting == "measure";
				// A "measure" rest lasts its explicit duration fraction, or the measure length
				// when that is absent. Other rests are timed by scaled.
				long count = measuring
					? (fraction((string?)found.Element("duration")) is var explicit_length && explicit_length > 0
						? explicit_length
						: length)
					: scaled(counting, (int?)found.Element("dots") ?? 0, tuplets);
				var rest = new XElement("note",
					new XElement("rest", measuring ? new XAttribute("measure", "yes") : null),
					new XElement("duration", count),
					new XElement("voice", number)
				);

				if (!measuring)
				{
					rest.Add(new XElement("type", counting));

					// With no dots element the comparison against null is false, so no dot is
					// added.
					for (var dot = 0; dot < (int?)found.Element("dots"); dot++)
						rest.Add(new XElement("dot"));

					if (tuplets.Count > 0)
						rest.Add(modification(tuplets));
				}

				if (staff_count > 1)
					rest.Add(new XElement("staff", staff + 1));

				if (once)
				{
					notation(rest, new XElement("tuplet",
						new XAttribute("type", "start"),
						new XAttribute("bracket", "yes")
					));
					once = false;
				}

				measure.Add(rest);
				previous = rest;
				// Rests enter sung with level 0 and not beamable, so they end any beam group.
				sung.Add(new muse_score_sounded(rest, position, 0, false));
				position += count;
			}
			else if (name == "Chord")
			{
				var counting = (string?)found.Element("durationType") ?? "quarter";
				int dots = (int?)found.Element("dots") ?? 0;
				// The first child named acciaccatura, appoggiatura or grace… makes the chord a
				// grace chord. Only acciaccatura gets slash="yes".
				var grouping = found.Elements().FirstOrDefault(child => {
					string name = child.Name.LocalName;

					return name == "acciaccatura" || name == "appoggiatura" || child.Name.LocalName.StartsWith("grace", StringComparison.Ordinal);
				});
				// Grace notes get no duration. They are not counted in position or sung, and never
				// become previous.
				long chord_length = grouping == null ? scaled(counting, dots, tuplets) : 0;
				XElement? first = null;

				/* We create a note for each chord part. */
				foreach (var head in found.Elements("Note"))
				{
					var note = new XElement("note");

					if (grouping != null)
						note.Add(
							new XElement("grace",
								grouping.Name.LocalName == "acciaccatura"
									? new XAttribute("slash", "yes")
									: null
							)
						);

					// Every note after the first carries a chord element, so all notes share one
					// onset.
					if (first != null)
						note.Add(new XElement("chord"));

					note.Add(pitch(head));

					if (grouping == null)
						note.Add(new XElement("duration", chord_length));

					var spanners = head.Elements("Spanner")
						.Where(spanner => (string?)spanner.Attribute("type") == "Tie")
						.ToList();
					// A Tie spanner with prev ends a tie. One with next, or a Tie child element,
					// starts one. Both are written as tie for sound and as tied for notation.
					bool stop = spanners.Any(tie => tie.Element("prev") != null);
					bool go = spanners.Any(tie => tie.Element("next") != null) || head.Element("Tie") != null;

					if (stop)
						note.Add(new XElement("tie", new XAttribute("type", "stop")));

					if (go)
						note.Add(new XElement("tie", new XAttribute("type", "start")));

					note.Add(
						new XElement("voice", number),
						new XElement("type", counting)
					);

					for (var dot = 0; dot < dots; dot++)
						note.Add(new XElement("dot"));

					var accidental = text(head.Element("Accidental")?.Element("subtype"));

					// Accidentals that shown cannot map are left out.
					if (accidental?.Length > 0 && shown(accidental) is { } sign)
						note.Add(new XElement("accidental", sign));

					if (grouping == null && tuplets.Count > 0)
						note.Add(modification(tuplets));

					if (staff_count > 1)
						note.Add(new XElement("staff", staff + 1));

					if (stop)
						notation(note, new XElement("tied", new XAttribute("type", "stop")));

					if (go)
						notation(note, new XElement("tied", new XAttribute("type", "start")));

					measure.Add(note);

					if (first == null)
						first = note;
				}

				// Slurs, tuplet starts, articulations, fermatas and lyrics attach only to the
				// first note of the chord.
				if (first != null)
				{
					foreach (var slur in from spanner in found.Elements("Spanner")
						where (string?)spanner.Attribute("type") == "Slur"
						select spanner
					)
						notation(
							first,
							new XElement("slur",
								new XAttribute("type",
									slur.Element("prev") != null ? "stop" : "start"
								),
								new XAttribute("number", 1)
							)
						);

					if (once && grouping == null)
					{
						notation(first, new XElement("tuplet",
							new XAttribute("type", "start"),
							new XAttribute("bracket", "yes")
						));
						once = false;
					}

					// Matches articulation subtypes by substring, so one subtype can add several
					// marks. A subtype starting with "fermata" sets the flag used just below for
					// this same chord.
					foreach (var mark in found.Elements("Articulation").Select(mark => text(mark.Element("subtype"))))
					{
						if (mark.Contains("Staccato", StringComparison.Ordinal))
							articulation(first, "staccato");

						if (mark.Contains("Tenuto", StringComparison.Ordinal))
							articulation(first, "tenuto");

						if (mark.Contains("Accent", StringComparison.Ordinal))
							articulation(first, "accent");

						if (mark.Contains("Marcato", StringComparison.Ordinal))
							articulation(first, "strong-accent");

						if (mark.StartsWith("fermata", StringComparison.Ordinal))
							fermata = true;
					}

					if (fermata && grouping == null)
					{
						notation(first, new XElement("fermata"));
						fermata = false;
					}

					// Verses are ordered by no, numbered no + 1, and get syllabic "single" unless
					// the value is begin, middle or end.
					foreach (var sung_in_verses in found.Elements("Lyrics").OrderBy(sung => (int?)sung.Element("no") ?? 0))
					{
						var words = text(sung_in_verses.Element("text"));

						if (words.Length == 0)
							continue;

						first.Add(
							new XElement("lyric",
								new XAttribute("number", ((int?)sung_in_verses.Element("no") ?? 0) + 1),
								new XElement(
									"syllabic",
									(string?)sung_in_verses.Element("syllabic") switch {
										"begin" or "middle" or "end" => (string?)sung_in_verses.Element("syllabic"),
										_ => "single"
									}
								),
								new XElement("text", words)
							)
						);
					}

					if (grouping == null)
					{
						// Under the indexing that scaled uses, index 4 is div ticks and each
						// further step halves the length. index − 4 is therefore the beam count,
						// for example 1 for the index after the quarter. Shorter steps are clamped
						// to 0.
						previous = first;
						sung.Add(
							new muse_score_sounded(
								first,
								position,
								Math.Max(0, muse_score.duration_index(counting) - 4),
								true
							)
						);
						position += chord_length;
					}
				}
			}
		}

		beam(sung, beats, beat_type);

		return position;
	}

	/// <summary>
	/// Computes the tick length from the duration index: div * 2^(4−index) or div / 2^(index−4),
	/// with an unknown type treated as index 4. Each dot adds half of the previous addition. For
	/// example, index 4 with one dot at div 480 gives 480 + 240 = 720. Each nested tuplet then
	/// scales by normal/actual, so 240 under 3:2 gives 160, truncated at each step.
	/// </summary>
	private long scaled(string type, int dots, Stack<(int, int)> tuplets)
	{
		var index = muse_score.duration_index(type);

		if (index < 0)
			index = 4;

		long flat = index <= 4 ? div * (1L << (4 - index)) : div / (1L << (index - 4));
		var ticks = flat;

		for (var dot = 1; dot <= dots; dot++)
			ticks += flat >> dot;

		foreach (var tup in tuplets)
			ticks = ticks * tup.Item2 / tup.Item1;

		return ticks;
	}

	/// <summary>
	/// Nested tuplets are combined by multiplying all actual counts and all normal counts.
	/// </summary>
	private static XElement modification(Stack<(int, int)> tuplets) => new("time-modification",
		new XElement("actual-notes", tuplets.Aggregate(1, (all, tuplet) => all * tuplet.Item1)),
		new XElement("normal-notes", tuplets.Aggregate(1, (all, tuplet) => all * tuplet.Item2))
	);

	/// <summary>
	/// For example, tpc 14 gives floor(15/7) − 2 = 0, tpc 21 gives 1, and tpc 7 gives −1.
	/// </summary>
	private static int alter_of(int tpc) => (int)Math.Floor((tpc + 1) / 7.0) - 2;

	/// <summary>
	/// The double modulo keeps the index in 0–6 for any tpc. For example, tpc 14 and tpc 21 both
	/// give index 1, 'C'.
	/// </summary>
	private static char step_of(int tpc) => "FCGDAEB"[(((tpc + 1) % 7) + 7) % 7];

	private static XElement pitch(XElement head) {
		var sounding = (int?)head.Element("pitch") ?? 60;
		// A missing tpc is looked up by pitch class. The double modulo keeps the index in 0–11
		// even for negative pitches.
		var spelled = (int?)head.Element("tpc") ?? new[] { 14, 21, 16, 23, 18, 13, 20, 15, 22, 17, 24, 19 }[(((sounding % 12) + 12) % 12)];
		var alteration = alter_of(spelled);
		var highness = new XElement("pitch", new XElement("step", step_of(spelled)));

		if (alteration != 0)
			highness.Add(new XElement("alter", alteration));

		// Subtracting the alteration keeps the octave tied to the written step. For example, pitch
		// 60 with tpc 26 gives step B, alter 1 and octave floor(59/12) − 1 = 3.
		highness.Add(new XElement("octave", (int)Math.Floor((sounding - alteration) / 12.0) - 1));

		return highness;
	}

	private static string? shown(string subtype) => subtype switch
	{
		"accidentalSharp" => "sharp",
		"accidentalFlat" => "flat",
		"accidentalNatural" => "natural",
		"accidentalDoubleSharp" => "double-sharp",
		"accidentalDoubleFlat" => "flat-flat",
		_ => null
	};

	/// <summary>
	/// Maps a clef type to its sign, line and octave shift. An unknown type returns null, and
	/// callers then write no clef. The octave change is written only when it is not zero.
	/// </summary>
	private static XElement? clef(string? type)
	{
		var meaning = type switch
		{
			"G" => ("G", 2, 0),
			"G8vb" or "G8vbp" => ("G", 2, -1),
			"G8va" => ("G", 2, 1),
			"G15ma" => ("G", 2, 2),
			"G15mb" => ("G", 2, -2),
			"F" => ("F", 4, 0),
			"F8vb" => ("F", 4, -1),
			"F8va" => ("F", 4, 1),
			"F15mb" => ("F", 4, -2),
			"F_B" => ("F", 3, 0),
			"F_C" => ("F", 5, 0),
			"C1" => ("C", 1, 0),
			"C2" => ("C", 2, 0),
			"C3" => ("C", 3, 0),
			"C4" => ("C", 4, 0),
			"C5" => ("C", 5, 0),
			"PERC" or "PERC2" => ("percussion", 2, 0),
			_ => ((string, int, int)?)null
		};

		if (meaning == null)
			return null;

		var clef_element = new XElement("clef",
			new XElement("sign", meaning.Value.Item1),
			new XElement("line", meaning.Value.Item2)
		);

		if (meaning.Value.Item3 != 0)
			clef_element.Add(new XElement("clef-octave-change", meaning.Value.Item3));

		return clef_element;
	}

	private static XElement? harmony(XElement e)
	{
		XElement tone(string prefix, int tpc) {
			var piece = new XElement(prefix, new XElement(prefix + "-step", step_of(tpc)));

			if (alter_of(tpc) != 0)
				piece.Add(new XElement(prefix + "-alter", alter_of(tpc)));

			return piece;
		}

		// Reads from a harmonyInfo child when one exists, otherwise from the Harmony element
		// itself. A chord without a root returns null.
		var analysis = e.Element("harmonyInfo") ?? e;
		var root = (int?)analysis.Element("root");

		if (root == null)
			return null;

		var chord_name = text(analysis.Element("name"));
		// An empty name means major, and a name not listed maps to "other". Any non-empty name is
		// also kept in the kind's text attribute.
		var kind = chord_name switch
		{
			"maj" or "Maj" or "M" or "" => "major",
			"min" or "mi" or "-" or "m" => "minor",
			"7" => "dominant",
			"ma7" or "M7" or "j7" or "maj7" or "Maj7" => "major-seventh",
			"mi7" or "m7" or "-7" or "min7" => "minor-seventh",
			"dim" or "o" => "diminished",
			"o7" or "dim7" => "diminished-seventh",
			"m7b5" or "0" or "ø" => "half-diminished",
			"aug" or "+" => "augmented",
			"sus" or "sus4" => "suspended-fourth",
			"sus2" => "suspended-second",
			"6" => "major-sixth",
			"m6" => "minor-sixth",
			"9" => "dominant-ninth",
			"maj9" or "Maj9" => "major-ninth",
			"m9" => "minor-ninth",
			"mMaj7" or "mmaj7" or "m(maj7)" => "major-minor",
			"5" => "power",
			_ => "other"
		};
		var harmony = new XElement("harmony",
			tone("root", root.Value),
			new XElement("kind", chord_name.Length > 0 ? new XAttribute("text", chord_name) : null, kind)
		);
		var base_tone = (int?)analysis.Element("base");

		if (base_tone != null)
			harmony.Add(tone("bass", base_tone.Value));

		return harmony;
	}

	private void beam(List<muse_score_sounded> events, int beats, int beat_type)
	{
		// Sets the beam-group span in ticks. Compound meters (x/8 with beats a multiple of 3 above
		// 3) use whole * 3 / 8, for example 720 at div 480. Beat types of 4 or more use one
		// quarter (div). Smaller beat types use whole / beat_type, for example 960 for /2.
		var unit = beat_type == 8 && beats % 3 == 0 && beats > 3
			? whole * 3 / 8
			: beat_type >= 4 ? div : whole / beat_type;

		for (var at = 0; at < events.Count;) {
			var next = at;

			// Extends the group while events are beamable, have level > 0 and start in the same
			// unit as the group's first event. For example, in 4/4 eighths at 0 and 240 share unit
			// 0, while one at 480 starts a new group.
			while (next < events.Count && events[next] is { } more && more.beamable && more.level > 0 && events[next].at / unit == events[at].at / unit)
				next++;

			if (next - at >= 2)
			{
				var deepest = events
					.GetRange(at, next - at)
					.Max(found => found.level);

				// Each beam level is written separately. For example, an eighth followed by two
				// sixteenths gives begin/continue/end on level 1 and begin/end on the sixteenths
				// at level 2. A note alone at a level gets a hook that points backward unless it
				// opens the group.
				for (var level = 1; level <= deepest; level++)
					for (var place = at; place < next; place++)
						if (events[place].level >= level)
						{
							var before = place > at && events[place - 1].level >= level;
							var after = place + 1 < next && events[place + 1].level >= level;

							// The beam goes before notations and lyric to keep the order of note
							// children.
							insert(
								events[place].note,
								new XElement("beam",
									new XAttribute("number", level),
									before && after ? "continue"
									: after ? "begin"
									: before ? "end"
									: place > at ? "backward hook"
									: "forward hook"
								),
								"notations", "lyric"
							);
						}
			}

			// Moves forward by at least one so that events which cannot start a group are stepped
			// over.
			at = Math.Max(next, at + 1);
		}
	}

	/// <summary>
	/// The length of a whole note in ticks, which is four quarters.
	/// </summary>
	private long whole => 4L * div;
	/// <summary>
	/// Voice numbers whose hairpin was written as words. A later end spanner for that number
	/// removes the entry instead of writing a wedge stop.
	/// </summary>
	private readonly HashSet<int> worded = [];
}

/// <summary>
/// Barline data for one measure position, filled by read_bars and read by write_part. A times value
/// of 2 means no times attribute is written.
/// </summary>
internal sealed class muse_score_bar
{
	public bool repeat_start;
	public bool repeat_end;
	public int times = 2;
	public string? ending_start;
	public string? ending_stop;
	public string? ending_stop_type;
	public string? style;
}

/// <summary>
/// One timed rest or chord in a voice: its first note element, its start tick within the voice, its
/// beam level, and whether it can join a beam, which is false for rests.
/// </summary>
internal sealed class muse_score_sounded(
	XElement note,
	long at,
	int level,
	bool beamable
)
{
	public XElement note = note;
	public long at = at;
	public int level = level;
	public bool beamable = beamable;
}
