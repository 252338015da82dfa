using JavaScript;

namespace Stimmig;

// A hairpin on the grid: its kind, and the measure, offset and element at
// each of its two ends.
internal sealed record wedge_span (string kind, int first_measure, double first_at, xml_element first_element, int last_measure, double last_at, xml_element last_element);
