namespace Stimmig;


// One written value with its note elements, the grace notes before it, where it starts,
// how long it lasts, its rank and whether it is a rest.
sealed class built_value(List<xml_element> notes, List<xml_element> leading, double start,
	double duration, int rank, bool rest)
{
	public readonly List<xml_element> notes    = notes;
	public readonly List<xml_element> leading  = leading;
	public readonly double            start    = start;
	public readonly double            duration = duration;
	public readonly int               rank     = rank;
	public readonly bool              rest     = rest;
}
