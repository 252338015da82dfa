/*
 * Sets systems down the page one after another, each as a header band for its measure marks,
 * voltas and chords, followed by its staves. The running next_top carries each system's bottom and
 * gap on to the next. Each staff's above and below reach must be worked out before this is called.
 * Every system needs at least one staff.
 */
namespace Stimmig;

// Stacks the systems and their staves down the page.
internal static class page_stacking {
    // Sets each system's header lines and staves one below another, with the
    // options' extra gaps, and returns the height used.
    public static int stack(engraving_frame frame, List<system_line> systems) {
        double space = frame.scale.space;
        double next_top = 2;
        for (int at = 0; at < systems.Count; at++) {
            system_line system = systems[at];
            double extra = at < frame.options.staff_gap.Count ? frame.options.staff_gap[at] : 0;
            List<score_measure> measures = frame.score.measures.Skip(system.first).Take(system.last - system.first + 1).ToList();
            system.top = next_top;
            // The header is 3.1 spaces deep when any measure in the system shows text, a section,
            // segno, coda or jump, and 1.2 otherwise.
            system.number_y = next_top + (measures.Any(measure => measure.tempo_text.Length > 0 || measure.expression_text.Length > 0 || measure.section != null || measure.segno || measure.coda || measure.jump_words.Length > 0) ? 3.1 : 1.2) * space;
            system.volta_y = system.number_y + 0.7 * space;
            double bottom = system.number_y + (measures.Any(measure => measure.volta != null) ? 2.3 : 0.2) * space + (measures.Any(measure => measure.chords.Count > 0) ? 1.9 * space : 0);
            system.chord_y = bottom - 0.45 * space;
            for (int number = 0; number < system.staves.Count; number++) {
                staff_layout made = system.staves[number];
                made.y = bottom + made.above;
                // The gap goes only between staves, and option entries past the list's end count
                // as zero.
                bottom = made.y + made.below + (number < system.staves.Count - 1 ? 0.4 * space + extra : 0);
            }
            system.line_top = system.staves[0].y;
            // The staff itself is four spaces tall.
            system.line_bottom = system.staves[^1].y + 4 * space;
            system.bottom = bottom;
            next_top = bottom + 2.4 * space + (at < frame.options.system_gap.Count ? frame.options.system_gap[at] : 0);
        }
        // Rounds the total height up to whole units, so 512.3 becomes 513.
        return (int)Math.Ceiling(next_top);
    }
}
