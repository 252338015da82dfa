using System;
using System.Collections.Generic;
namespace Stimmig;

/// One cell's honest reading: the note actually sung there and whether
/// the voice dropped out in the cell's last stretch.
internal sealed record sung_cell(
    int midi,
    bool cut )
{
    public int midi { get; init; } = midi;

    public bool cut { get; init; } = cut;
}

internal static class sung_cells
{
    /// Per cell, walk the detected track — a cut note shows silence
    /// in the last part of the cell, where the air ran out.
    public static List< sung_cell > of( pitch_track track, double lead, path_bar bar, List< double > edges )
    {
        // Edges are shares of the bar's length; a bar without length puts every edge at its start.
        int frame( double share ) => ( int )JavaScript.JsMath.round(
            ( lead + bar.seconds + share * bar.length.GetValueOrDefault() ) / track.step );
        var cells = new List< sung_cell >();
        for ( int c = 0; c + 1 < edges.Count; c++ )
        {
            int at = Math.Max( 0, frame( edges[ c ] ) );
            int to = Math.Min( track.midi.length, frame( edges[ c + 1 ] ) );
            var heard = new List< double >();
            for ( int i = at; i < to; i++ ) if ( track.midi[ i ] != 0 ) heard.Add( track.midi[ i ] );
            int span = Math.Max( 1, to - at );
            bool cut = false;
            // Any silent frame in the last 35% marks a cut; a 20-frame cell checks its last 7.
            for ( int i = Math.Max( at, to - ( int )Math.Ceiling( span * 0.35 ) ); i < to; i++ )
                if ( track.midi[ i ] == 0 ) cut = true;
            heard.Sort( ( a, b ) => Math.Sign( a - b ) );
            // A note is reported only when at least 45% of the cell is voiced, otherwise 0.
            cells.Add( new sung_cell(
                heard.Count >= span * 0.45 ? ( int )JavaScript.JsMath.round( heard[ heard.Count / 2 ] ) : 0, cut ) );
        }
        return cells;
    }
}
