/*
 * Builds the text of a MusicXML partwise document for an empty score. It writes the part list
 * first, with ids P1, P2 and on in list order, then writes each part's bars. Every bar holds one
 * whole-bar rest. Bar 1 also carries the divisions, key, time and clef, and on the first part only
 * a metronome mark. The last bar closes with a light-heavy barline. The lines are joined with
 * newlines.
 */
using System.Collections.Generic;

namespace Stimmig;

/// One part of a new score: its name, abbreviation and clef.
internal sealed record new_part(string name, string abbreviation, string clef);

/// blank score — partwise scaffold
internal static class new_score
{
    /// Every measure of every part rests for the whole bar,
    ///  and bar 1 names the time signature, key and clef, so a new piece stands on its own.
    public static string empty(string title, List<new_part> parts, int beats, int beat_type, int fifths, int bars, double tempo)
    {
        int div = 24;
        // The rest's duration in divisions is beats × 4 / beat_type × div. For example, 3/4 gives
        // 3 × 4 / 4 × 24 = 72, and 6/8 gives 6 × 4 / 8 × 24 = 72.
        string rest = JavaScript.JsText.number(beats * 4d / beat_type * div);
        List<string> xml = new List<string>
        {
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>",
            "<score-partwise version=\"4.0\">",
            "  <work><work-title>" + Stimmig.xml.escaped(title) + "</work-title></work>",
            "  <part-list>"
        };
        // The ids given here must match the part ids written in the second loop, since both come
        // from the same index p.
        for (int p = 0; p < parts.Count; p++)
            xml.Add($"    <score-part id=\"P{p + 1}\"><part-name>{Stimmig.xml.escaped(parts[p].name)}</part-name><part-abbreviation>{Stimmig.xml.escaped(parts[p].abbreviation)}</part-abbreviation></score-part>");
        xml.Add("  </part-list>");
        for (int p = 0; p < parts.Count; p++)
        {
            // Where the part's clef name resolves to null, the part falls back to the treble
            // choice.
            clef_choice chosen = part_edits.clef(parts[p].clef) ?? part_edits.clef("treble");
            xml.Add($"  <part id=\"P{p + 1}\">");
            for (int m = 0; m < bars; m++)
            {
                xml.Add($"    <measure number=\"{m + 1}\">");
                // Bar 1 alone holds the attributes, which later bars inherit.
                if (m == 0)
                {
                    xml.Add($"      <attributes><divisions>{div}</divisions><key><fifths>{fifths}</fifths></key>"
                        + $"<time><beats>{beats}</beats><beat-type>{beat_type}</beat-type></time>{part_edits.clef_element(chosen).write()}</attributes>");
                    // The metronome and sound tempo go only on the first part's first bar. A tempo
                    // of 0 or NaN means no tempo mark is written.
                    if (p == 0 && tempo != 0 && !double.IsNaN(tempo))
                        xml.Add($"      <direction placement=\"above\"><direction-type><metronome><beat-unit>quarter</beat-unit><per-minute>{JavaScript.JsText.number(tempo)}</per-minute></metronome></direction-type><sound tempo=\"{JavaScript.JsText.number(tempo)}\"/></direction>");
                }
                xml.Add("      <note><rest measure=\"yes\"/><duration>" + rest + "</duration><voice>1</voice></note>");
                // With bars equal to 0, a part has no measures and no final barline.
                if (m == bars - 1) xml.Add("      <barline location=\"right\"><bar-style>light-heavy</bar-style></barline>");
                xml.Add("    </measure>");
            }
            xml.Add("  </part>");
        }
        xml.Add("</score-partwise>");
        // The trailing empty entry makes the joined text end with a newline.
        xml.Add("");
        return string.Join("\n", xml);
    }
}
