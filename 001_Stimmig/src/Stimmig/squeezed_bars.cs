namespace Stimmig;

using System.Collections.Generic;

// The bars a squeezed stretch keeps, and for each given bar the index of the
// kept bar it is shown in.
internal sealed record squeezed_bars(List<int> kept, List<int> place_of);
