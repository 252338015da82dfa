/*
 * Judges one sung take against the score. A pitch track is built from the samples, and each
 * written note along the take's path gets a verdict from the voiced frames in the core of its
 * window. Those verdicts are then folded into whole-take numbers, per-bar ratios and runs of
 * consecutive weak bars, each run labelled by its main trouble. The lateness tolerance is in
 * milliseconds and the in-tune band is in cents; both default to the constants here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Stimmig;

/// How one take was sung — each written note judged against what the
/// track actually heard, plus bar-level numbers and the runs of weak bars.
internal sealed record analysed_take(
    List< note_verdict > notes,
    take_summary summary,
    List< bar_verdict > bars,
    List< weak_passage > passages,
    pitch_track track,
    double length,
    double tolerance,
    double in_tune );

internal static class take_analysis
{
    public const double usual_tolerance = 180, usual_in_tune = 35;

    /// <summary>
    /// An empty list averages to 0, so missing data reads as no lean and no lateness.
    /// </summary>
    private static double mean( List< double > values )
        => values.Count > 0 ? values.Sum() / values.Count : 0;

    /// <summary>
    /// Only called with a non-empty list; for an even count it takes the upper of the two middle
    /// values.
    /// </summary>
    private static double median( List< double > values )
    {
        var sorted = values.ToList();
        sorted.Sort( ( a, b ) => Math.Sign( a - b ) );
        return sorted[ sorted.Count / 2 ];
    }

    /// Judge one take of `part` against the printed score.
    public static analysed_take of( music_score score, int part, sung_take take,
        double tolerance = usual_tolerance, double in_tune = usual_in_tune )
    {
        var the_track = pitch.track( take.samples, take.sample_rate );

        // Turns a score time into a track frame index by adding the lead, the audio before the
        // path starts, then dividing by the frame step.
        int frame( double seconds ) => ( int )JavaScript.JsMath.round(
            ( seconds + take.lead ) / the_track.step );

        // Length in score seconds; notes starting within 0.15 s of the end are dropped, since too
        // little of them could have been recorded.
        double length = take.samples.length / take.sample_rate - take.lead;
        var notes = written_notes.along( score, part, take.path )
            .Where( note => note.start < length - 0.15 )
            .ToList();

        var verdicts = new List< note_verdict >();
        foreach ( var note in notes )
        {
            double span = note.end - note.start;
            // The core window skips the note's attack and release. For a 1.0 s note it runs from
            // start+0.15 to end-0.10; for a 0.2 s note the 0.04 s floor sets its start.
            int from = frame( note.start + Math.Max( 0.04, span * 0.15 ) );
            int to   = frame( note.end - span * 0.10 );
            var heard = new List< double >();
            // The upper bound of at least from+1 keeps one frame in play even when a short note's
            // window collapses.
            for ( int i = Math.Max( 0, from );
                  i < Math.Min( the_track.midi.length, Math.Max( to, from + 1 ) ); i++ )
            {
                if ( the_track.midi[ i ] != 0 ) heard.Add( the_track.midi[ i ] );
            }
            // The share of core frames that were voiced, used below to tell a miss from a sung
            // note.
            double share = ( double )heard.Count / Math.Max( 1, to - from );
            double? pitch = heard.Count > 0 ? median( heard ) : null;
            pitch_offset? off = pitch is { } p ? written_notes.deviation( p, note.pitches ) : null;

            // How late the moved note arrived: from a few frames before its
            // written start to a little into its own length, the first
            // frame that sits within a semitone of it. A voice already
            // there at the window's start reads as no lateness at all.
            double? late = null;
            // Verdicts are added in note order, so this index gives the note just before the
            // current one.
            var previous = verdicts.Count > 0 ? notes[ verdicts.Count - 1 ] : null;
            // Lateness is measured only for a fresh note that is not carried over: it has no
            // predecessor, a gap of over 50 ms, or no pitch in common with the previous note.
            if ( note.fresh && ( previous is null || previous.end < note.start - 0.05 || !previous.pitches.Any( held => note.pitches.Contains( held ) )
            ) && pitch is not null )
            {
                int before = frame( note.start - 0.3 );
                int after = frame( note.start + Math.Min( 0.4, span ) );
                for ( int i = Math.Max( 0, before ); i <= Math.Min( the_track.midi.length - 1, after ); i++ )
                {
                    if ( the_track.midi[ i ] == 0 ) continue;
                    if ( Math.Abs( written_notes.deviation( the_track.midi[ i ], note.pitches ).cents ) > 100 ) continue;
                    if ( i <= before ) break;
                    // Lateness in milliseconds, negative when early. With step 0.01, i = 230, lead
                    // 0.5 and start 1.7, this gives (2.3 − 0.5 − 1.7) × 1000 = 100.
                    late = ( i * the_track.step - take.lead - note.start ) * 1000;
                    break;
                }
            }

            // With in_tune 35, a note 20 cents out is good, 50 is ok and 80 is off; a voiced share
            // under 0.3 is a miss whatever the pitch.
            note_rating rating = off is null || share < 0.3 ? note_rating.miss :
                Math.Abs( off.cents ) <= in_tune ? note_rating.good :
                Math.Abs( off.cents ) <= 2 * in_tune ? note_rating.ok : note_rating.off;
            // A good note that came in beyond the lateness tolerance, either way, is demoted to
            // ok.
            verdicts.Add( new note_verdict( note, share, pitch, off?.cents, off?.octave ?? 0, late,
                rating == note_rating.good && late is { } l && Math.Abs( l ) > tolerance ? note_rating.ok : rating ) );
        }

        var rated = verdicts.Where( verdict => verdict.cents is not null && verdict.rating != note_rating.miss ).ToList();
        // The score counts good notes fully and ok notes half: 10 notes with 6 good and 2 ok give
        // (6 + 1) / 10 × 100 = 70. Cent means use only non-missed notes.
        var summary = new take_summary(
            verdicts.Count,
            verdict_at( note_rating.good ),
            verdict_at( note_rating.ok ),
            verdict_at( note_rating.off ),
            verdict_at( note_rating.miss ),
            verdicts.Count > 0
                ? ( int )JavaScript.JsMath.round(
                    ( verdict_at( note_rating.good ) + 0.5 * verdict_at( note_rating.ok ) )
                    / verdicts.Count * 100 )
                : 0,
            ( int )JavaScript.JsMath.round( mean( rated.Select( verdict => verdict.cents.GetValueOrDefault() ).ToList() ) ),
            ( int )JavaScript.JsMath.round( mean( rated.Select( verdict => Math.Abs( verdict.cents.GetValueOrDefault() ) ).ToList() ) ),
            ( int )JavaScript.JsMath.round( mean( verdicts.Where( verdict => verdict.late is not null ).Select( verdict => verdict.late.GetValueOrDefault() ).ToList() ) ),
            ( int )JavaScript.JsMath.round( mean( rated.Select( verdict => ( double )verdict.octave ).ToList() ) ) );

        // A local function, so the summary above can call it before this declaration.
        int verdict_at( note_rating rating ) => verdicts.Count( verdict => verdict.rating == rating );

        // Bar by bar, then the runs of weak bars.
        var bars = new List< bar_verdict >();
        foreach ( var bar in take.path )
        {
            // A note belongs to a bar with the same measure whose time span contains its start;
            // the tiny epsilon absorbs float error, and a bar without a length is open-ended.
            var in_bar = verdicts.Where( verdict =>
                verdict.note.measure == bar.measure &&
                verdict.note.start >= bar.seconds - 0.000001 &&
                ( bar.length is not { } bar_length || verdict.note.start < bar.seconds + bar_length )
            ).ToList();
            // Bars with no notes are left out, so they never join or break a run.
            if ( in_bar.Count == 0 ) continue;
            var sung_cents = in_bar.Where( verdict => verdict.cents is not null && verdict.rating != note_rating.miss ).Select( verdict => verdict.cents.GetValueOrDefault() ).ToList();
            bars.Add( new bar_verdict( bar.measure, in_bar.Count,
                ( in_bar.Count( verdict => verdict.rating == note_rating.good ) + 0.5 * in_bar.Count( verdict => verdict.rating == note_rating.ok ) ) / in_bar.Count,
                ( double )in_bar.Count( verdict => verdict.rating == note_rating.miss ) / in_bar.Count,
                mean( sung_cents ), mean( in_bar.Where( verdict => verdict.late is not null ).Select( verdict => verdict.late.GetValueOrDefault() ).ToList() ) ) );
        }
        var runs = new List< List< bar_verdict > >();
        // A bar counts as weak when its weighted ratio is below 0.6.
        foreach ( var entry in bars.Where( entry => entry.ratio < 0.6 ) )
        {
            // A weak bar extends the current run only if its measure directly follows the run's
            // last one; otherwise it starts a new run.
            if ( runs.Count > 0 && runs[ runs.Count - 1 ][ runs[ runs.Count - 1 ].Count - 1 ].measure == entry.measure - 1 ) runs[ runs.Count - 1 ].Add( entry );
            else runs.Add( new List< bar_verdict >
            {
                entry,
            } );
        }

        return new analysed_take( verdicts, summary, bars,
            runs.Select( run => passage( run, tolerance ) ).ToList(),
            the_track, length, tolerance, in_tune );
    }

    /// Name one run of weak bars by its consistent trouble — mostly
    /// missing, a consistent lean in pitch (cents are sung less written, so
    /// above 25 is sharp and below -25 flat), late or early entries, and
    /// anything else unsure.
    private static weak_passage passage( List< bar_verdict > bars, double tolerance )
    {
        double missed = mean( bars.Select( bar => bar.missed ).ToList() );
        double cents = mean( bars.Select( bar => bar.cents ).ToList() );
        double late = mean( bars.Select( bar => bar.late ).ToList() );
        // Checks are ordered, so a mostly missed passage is labelled missing even if it also leans
        // sharp. With tolerance 180, a mean lateness above 126 ms counts as late.
        passage_trouble trouble = missed > 0.5 ? passage_trouble.missing :
            cents > 25 ? passage_trouble.sharp :
            cents < -25 ? passage_trouble.flat :
            late > tolerance * 0.7 ? passage_trouble.late :
            late < -tolerance * 0.7 ? passage_trouble.early :
            passage_trouble.unsure;
        // The lean is reported as a positive size for both cases: a mean of −40 cents gives flat
        // 40.
        return new weak_passage( bars[ 0 ].measure, bars[ bars.Count - 1 ].measure, trouble,
            trouble == passage_trouble.flat ? ( int )JavaScript.JsMath.round( -cents ) :
            trouble == passage_trouble.sharp ? ( int )JavaScript.JsMath.round( cents ) : 0 );
    }
}
