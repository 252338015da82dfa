using System.Collections.Generic;

namespace Stimmig
{
    // Pitch classes name the changes; MIDI numbers hang them in a register
    internal sealed record chord_tones(int bass, List<int> upper);
}
