/*
 * Saves and puts back the XML of a score around an edit. `of` copies a range of measures from one
 * part, and `all` copies the part list and every part. `restore` puts a snapshot's elements into
 * the live document. It returns a new snapshot holding the live elements it displaced, so
 * restoring that result reverses the swap.
 */
namespace Stimmig {
    /// <summary>
    /// A copy of one measure of one part, taken so it can be put back.
    /// </summary>
    internal sealed class measure_shot(int part, int measure, xml_element copy) {
        public readonly int part = part;
        public readonly int measure = measure;
        public readonly xml_element copy = copy;
    }

    /// What an edit may change: either the part list and every part whole,
    /// or some measures of one part.
    internal sealed class edit_snapshot(bool whole) {
        public readonly bool whole = whole;
        public xml_element listed;
        public readonly List<xml_element> parts = [];
        public readonly List<measure_shot> measures = [];
    }

    internal static class snapshots {
        public static edit_snapshot of(music_score score, int part_index, int first, int last) {
            score_part part = score.parts[part_index];
            edit_snapshot shots = new(false);
            // Widens the range by one measure on each side, because editing a bar can also remove
            // tie or slur halves in its neighbours. For example, first 5 and last 3 copy measures
            // 2 to 6, clamped to the part's bounds.
            for (int i = Math.Max(0, Math.Min(first, last) - 1);
                 i <= Math.Min(part.measures.Count - 1, Math.Max(first, last) + 1); i++)
                shots.measures.Add(new measure_shot(part_index, i, part.measures[i].element.copy()));
            return shots;
        }

        public static edit_snapshot all(music_score score) {
            xml_element root = score.document.root;
            edit_snapshot shots = new(true) { listed = root.child("part-list")?.copy() };
            foreach (xml_element part in root.children("part")) shots.parts.Add(part.copy());
            return shots;
        }

        public static edit_snapshot restore(music_score score, edit_snapshot shots) {
            edit_snapshot taken = new(shots.whole);
            if (shots.whole) {
                xml_element root = score.document.root;
                taken.listed = root.child("part-list");
                // The part list is swapped only when both the live document and the snapshot have
                // one.
                if (taken.listed != null && shots.listed != null) taken.listed.replace_with(shots.listed);
                foreach (xml_element part in root.children("part")) {
                    taken.parts.Add(part);
                    part.remove();
                }
                // Removed parts come back at the end of the root, in the snapshot's order.
                foreach (xml_element part in shots.parts) root.append(part);
                return taken;
            }
            foreach (measure_shot shot in shots.measures) {
                // The measure is found by its position among the part's measure children when
                // restoring.
                xml_element at = score.parts[shot.part].element.children("measure")[shot.measure];
                at.replace_with(shot.copy);
                taken.measures.Add(new measure_shot(shot.part, shot.measure, at));
            }
            return taken;
        }
    }

    /// <summary>
    /// One jump sign: its side, sign, words, sound, value and name.
    /// </summary>
    internal sealed record jump_sign(string side, string sign, string words, string sound, string value, string name);
}
