/*
 * Plays a score's sequence plan live, or renders it whole, by turning plan beats into clock
 * seconds. The plan is built from the asked measures, with runs of quiet measures left out while
 * squeezing is on, and place_of maps each asked measure to its plan entry. play sets the first
 * clock anchor and any count-in clicks. Later calls to tick emit the sounds that fall inside the
 * lookahead, add an anchor each time a loop wraps, and pause once a non-looping plan has ended.
 * jump, rewind and change_sequence pause, move the entry or rebuild the plan, and start again only
 * if sound was already playing.
 */
#pragma warning disable CA1416 // for Windows compatibility is managed at the host application level

namespace Stimmig;

/// <summary>
/// One stretch of a recording to play, lined up with the bars it matches.
/// </summary>
/// <param name="when">Clock seconds at which it starts.</param>
/// <param name="offset">Seconds into the recording.</param>
/// <param name="length">Seconds it holds.</param>
internal sealed record clip_run( double when, double offset, double length );

/// <summary>
/// One sound handed to the synthesis: when it starts, how long it holds, and
/// the play event it voices; a count-in click has no event.
/// <see cref="strong"/> marks the first beat of a measure;
/// <seealso cref="counted"/> marks a count-in click.
/// </summary>
internal sealed record scheduled_sound(
   double time, double length, play_event? source, bool strong, bool counted );

/// <summary>
/// Plays a score's sequence plan. Each tick schedules what sounds within
/// <see cref="lookahead"/> seconds; timing works in score seconds from clock
/// anchors, so a change of speed, a jump or a loop keeps the cursor in step.
/// </summary>
sealed class playback
{
   /// <summary>
   /// The 0.15 s lookahead is six times tick_milliseconds, so each horizon overlaps the next and a
   /// late tick still has sounds already queued; pointer keeps an event from being scheduled twice.
   /// </summary>
   public const double lookahead = 0.15;
   public const int tick_milliseconds = 25;

   /// <summary>
   /// The shortest a note sounds however long the score holds it, so an eighth
   /// note at extreme tempo remains an attack with a decay.
   /// </summary>
   const double shortest = 0.04;

   public score_sounds sounds;
   public sequence_plan plan;
   public bool playing;

   /// <summary>
   /// The entry the transport will take up.
   /// </summary>
   public int entry;

   /// <summary>
   /// pointer is the next plan event to schedule and last_beat the beat of the last one scheduled.
   /// end_at is the clock second at which a non-looping plan ends, set by tick.
   /// </summary>
   int pointer;
   double last_beat;
   double? end_at;
   /// <summary>
   /// Count-in state set by play: clicks per bar, seconds per click, clicks in all (an upbeat adds
   /// some), and whether clicks were asked for.
   /// </summary>
   int count_beats;
   double count_step;
   double count_total;
   bool counting_in;
   /// <summary>
   /// asked holds the measures requested before squeezing; quiet holds no runs unless squeezing is
   /// on.
   /// </summary>
   List<int> asked;
   measure_runs quiet;
   bool squeezing;

   /// <summary>
   /// The beats in one bar of the count-in: the signature's beats of the
   /// measure play started from.
   /// </summary>
   public int counted_beats => count_beats;

   /// <summary>
   /// How the plan interprets the score; a change replans.
   /// </summary>
   public string style = "hold";

   /// <summary>
   /// The effective tempo: current pace over the notated one.
   /// </summary>
   public double scale = 1f;

   /// <summary>
   /// Clock anchors: a clock second with the plan beat that sounds then. A loop
   /// adds one per pass; <see cref="beat_now"/> drops those it has passed.
   /// </summary>
   public List<clock_anchor> anchors = [];

   /// <summary>
   /// For each asked measure, its entry in the plan once quiet runs are squeezed.
   /// </summary>
   List<int> place_of = [];

   /// <summary>
   /// Starts with the repeats unrolled and no quiet runs, so place_of is the identity and asked
   /// index i is plan entry i.
   /// </summary>
   public playback( score_sounds sounds )
   {
      this.sounds = sounds;
      quiet = measure_runs.none( sounds.score.measures.Count );
      asked = repeats.unroll( sounds.score );
      place_of = Enumerable.Range( 0, asked.Count ).ToList();
      plan = new sequence_plan( sounds, asked, false, style );
   }

   /// <summary>
   /// Switching squeezing rebuilds the plan and keeps the entry on the same asked measure.
   /// </summary>
   public void squeeze( bool on )
   {
      squeezing = on;
      quiet = on ? rest_runs.quiet( sounds.score ) : measure_runs.none( sounds.score.measures.Count );
      replan( asked, plan.loop, true );
   }

   /// <summary>
   /// With same, finds the asked index whose old place is the current entry and maps it through the
   /// new place_of. Example: entry 5 came from asked index 7; after squeezing, place_of[7] is 3, so
   /// entry becomes 3. If no asked index maps to entry, set_sequence only clamps it.
   /// </summary>
   void replan( List<int> measures, bool loop, bool same )
   {
      int place = same ? place_of.IndexOf( entry ) : -1;
      set_sequence( measures, loop );
      if ( place >= 0 && place < place_of.Count )
         entry = Math.Min( place_of[place], Math.Max( 0, plan.entries.Count - 1 ) );
   }

   /// <summary>
   /// Clamps entry to the last plan entry, or to 0 when the plan is empty.
   /// </summary>
   public void set_sequence( List<int> measures, bool loop )
   {
      asked = measures;
      squeezed_bars squeezed = quiet.squeeze( measures, sounds.score );
      place_of = squeezed.place_of;
      plan = new sequence_plan( sounds, squeezed.kept, loop, style );
      entry = Math.Min( entry, Math.Max( 0, plan.entries.Count - 1 ) );
   }

   /// <summary>
   /// Keeps the asked measures if each one still exists in the new score. Otherwise it unrolls the
   /// repeats again, drops the loop and does not try to keep the place.
   /// </summary>
   public void reload( music_score score )
   {
      bool still = asked.All( measure => measure < score.measures.Count );
      sounds = new score_sounds( score );
      quiet = squeezing ? rest_runs.quiet( score ) : measure_runs.none( score.measures.Count );
      replan( still ? asked : repeats.unroll( score ), still && plan.loop, still );
   }

   /// <summary>
   /// Uses the measure's first place in asked; a measure that was not asked goes to entry 0.
   /// </summary>
   public void seek( int measure )
   {
      int place = asked.IndexOf( measure );
      entry = place < 0 || place >= place_of.Count ? 0 : Math.Min( place_of[place], plan.entries.Count - 1 );
   }

   public void set_style( string chosen )
   {
      if ( chosen == style ) return;
      style = chosen;
      replan( asked, plan.loop, true );
      if ( playing )
      {
         // After a replan during play, resumes at the first event strictly after the last
         // scheduled beat, so no sound is scheduled twice; 1e-9 absorbs rounding.
         pointer = plan.events.FindIndex( sounding => sounding.beat > last_beat + 1e-9 );
         if ( pointer < 0 ) pointer = plan.events.Count;
      }
   }

   public void set_scale( double now, double chosen )
   {
      // Re-anchors at the current beat so the new scale applies only from now on. Otherwise all
      // the time since the old anchor would be rescaled and the cursor would jump. With a loop
      // anchor pending, only the scale changes.
      if ( playing && anchors.Count == 1 )
      {
         double? beat = beat_now( now );
         if ( beat.HasValue ) anchors = [ new clock_anchor( now, beat.Value ) ];
      }
      scale = chosen;
   }

   /// <summary>
   /// Drops anchors whose successor has started, so anchors[0] is the active one; before it starts
   /// (during a count-in) the result is null. Example: scale 2 with 3 clock seconds elapsed
   /// advances 6 score seconds from the anchor's beat. The result is clamped just below plan.total.
   /// </summary>
   public double? beat_now( double now )
   {
      while ( anchors.Count > 1 && anchors[1].time <= now ) anchors.RemoveAt( 0 );
      clock_anchor anchor = anchors[0];
      if ( anchor.time > now ) return null;
      return Math.Min( plan.beat_at( plan.seconds_at( anchor.beat ) + ( now - anchor.time ) * scale ), plan.total - 0.0001 );
   }

   public play_position position( double now )
   {
      if ( !playing ) return new play_position( plan.entries[entry].measure, 0, entry, 0 );
      double? beat = beat_now( now );
      if ( !beat.HasValue )
      {
         // ahead is the number of clicks still to come. Example: 4 clicks of 0.5 s, 1.2 s before
         // start: ahead is 2.4, floor(1.6) is 1, so click 2 shows, and indeed the clicks at −2.0
         // and −1.5 have sounded.
         double ahead = ( anchors[0].time - now ) / count_step;
         return new play_position( plan.entries[entry].measure, 0, entry, counting_in
            ? (int)( Math.Max( 0, Math.Floor( count_total - ahead + 1e-6 ) ) % count_beats ) + 1
            : 0 );
      }
      // Scans back to the last entry that starts at or before the beat; the offset in it stays
      // below its duration.
      int at = plan.entries.Count - 1;
      while ( at > 0 && plan.entries[at].at > beat.Value ) at--;
      sequence_entry current = plan.entries[at];
      return new play_position( current.measure, Math.Min( beat.Value - current.at, current.duration - 0.0001 ), at, 0 );
   }

   /// <summary>
   /// Clock seconds of the bars from an entry, relative to its start, up to seconds. When looping
   /// it wraps to entry 0, adding the plan's length to the shift; guard stops after 20000 bars.
   /// </summary>
   public List<path_bar> timeline( int entry, double seconds )
   {
      List<path_bar> bars = [];
      double shift = -plan.seconds_at( plan.entries[entry].at );
      int at = entry;
      for ( int guard = 0; guard < 20000; guard++ )
      {
         if ( at >= plan.entries.Count )
         {
            if ( !plan.loop ) break;
            shift += plan.seconds_at( plan.total );
            at = 0;
         }
         sequence_entry bar = plan.entries[at];
         double start = ( plan.seconds_at( bar.at ) + shift ) / scale;
         if ( start >= seconds ) break;
         bars.Add( new path_bar( bar.measure, start,
            ( plan.seconds_at( bar.at + bar.duration ) - plan.seconds_at( bar.at ) ) / scale ) );
         at++;
      }
      return bars;
   }

   /// <summary>
   /// Clock start of an entry measured from the first anchor; an index past the end gives the
   /// plan's end.
   /// </summary>
   public double time_of( int entry ) => anchors[0].time +
      ( plan.seconds_at( entry < plan.entries.Count ? plan.entries[entry].at : plan.total ) - plan.seconds_at( anchors[0].beat ) ) / scale;

   public clip_run? clip( List<path_bar> path, double lead, double factor, double duration, int entry, double time, double? now )
      => clips( path, lead, factor, duration, entry, time, now ).FirstOrDefault();

   /// <summary>
   /// Lines a recording's path bars up with plan entries from entry onward, starting at clock
   /// second time. A run is a stretch of consecutive entries and path bars with equal measures.
   /// Between runs, path bars of quiet measures may be skipped, since the squeezed plan has left
   /// those measures out. The recording offset is (lead + path seconds) × factor.
   /// </summary>
   public List<clip_run> clips( List<path_bar> path, double lead, double factor, double duration, int entry, double time, double? now )
   {
      List<clip_run> runs = [];
      // Score seconds of the starting entry, so entry_time maps it to time.
      double origin = plan.seconds_at( plan.entries[entry].at );

      // Clock second at which a plan entry starts, or the plan's end.
      double entry_time( int index ) =>
         time + ( plan.seconds_at( index < plan.entries.Count ? plan.entries[index].at : plan.total ) - origin ) / scale;

      // Seconds of a path bar the recording actually holds.
      double usable( int place ) =>
         Math.Max( 0, Math.Min( path[place].length ?? double.PositiveInfinity, duration / factor - lead - path[place].seconds ) );

      // Recorded seconds matched from a plan entry and a path bar onwards.
      double matched( int from, int place )
      {
         double total = 0;
         while ( true )
         {
            int run = 0;
            for ( ; from + run < plan.entries.Count && place + run < path.Count &&
               plan.entries[from + run].measure == path[place + run].measure; run++ )
               total += usable( place + run );
            int next = from + run;
            int resume = place + run;
            if ( next >= plan.entries.Count ) return total;
            // The length check keeps quiet.inside within the measures quiet covers.
            while ( resume < path.Count && path[resume].measure < quiet.first.Length &&
               quiet.inside( path[resume].measure ) && path[resume].measure != plan.entries[next].measure )
               resume++;
            // Ends the match if nothing was skipped or the next entry's measure is not found.
            if ( resume == place + run || resume >= path.Count || path[resume].measure != plan.entries[next].measure )
               return total;
            from = next;
            place = resume;
         }
      }

      // The path bar that best matches a plan entry, or -1.
      int best_place( int from )
      {
         int best = -1;
         double most = 0;
         for ( int place = 0; place < path.Count; place++ )
         {
            if ( path[place].measure != plan.entries[from].measure ) continue;
            double held = matched( from, place );
            // A later bar must hold more by over 1e-9, so on ties the earliest path bar wins.
            if ( best < 0 || held > most + 1e-9 )
            {
               best = place;
               most = held;
            }
         }
         return best;
      }

      // Takes the first entry from entry onward that has a matching path bar.
      int at = entry;
      int bar = -1;
      for ( ; at < plan.entries.Count; at++ )
      {
         bar = best_place( at );
         if ( bar >= 0 ) break;
      }
      if ( bar < 0 ) return runs;

      while ( true )
      {
         int run = 0;
         while ( at + run < plan.entries.Count && bar + run < path.Count &&
            plan.entries[at + run].measure == path[bar + run].measure )
            run++;
         double start = entry_time( at );
         double offset = ( lead + path[bar].seconds ) * factor;
         // A run that ends the path plays to the recording's end; any other lasts until the next
         // run's clock start.
         double length = bar + run >= path.Count ? duration - offset : entry_time( at + run ) - start;
         // Trims a run that should already have begun. Example: start 10.0 with now 10.5 gives
         // late 0.53, so it starts at 10.53 with its offset 0.53 later and length 0.53 shorter.
         double late = now.HasValue ? Math.Max( 0, now.Value + 0.03 - start ) : 0;
         start += late;
         offset += late;
         length -= late;
         // Drops runs with a negative offset, 20 ms or less, or an offset past the recording; the
         // length is capped at what remains.
         if ( !( offset < 0 || length <= 0.02 || offset >= duration ) )
            runs.Add( new clip_run( start, offset, Math.Min( length, duration - offset ) ) );
         int next = at + run;
         int resume = bar + run;
         if ( next >= plan.entries.Count ) break;
         while ( resume < path.Count && path[resume].measure < quiet.first.Length &&
            quiet.inside( path[resume].measure ) && path[resume].measure != plan.entries[next].measure )
            resume++;
         if ( resume == bar + run || resume >= path.Count || path[resume].measure != plan.entries[next].measure )
            break;
         at = next;
         bar = resume;
      }
      return runs;
   }

   public List<scheduled_sound> play( double now, bool count_in )
   {
      sequence_entry first = plan.entries[entry];
      score_measure measure = sounds.score.measures[first.measure];
      // Length of one signature beat in quarters: 4/8 gives 0.5. Example: 3/4 at 120 bpm, scale 1,
      // gives 0.5 s a click; an upbeat lasting 1 adds 2 clicks, for 5.
      double beat = 4.0 / measure.time.beat_type;
      double start = now + 0.06;
      count_beats = measure.time.beats;
      count_step = beat * 60 / ( plan.point( first.at ).bpm * scale );
      counting_in = count_in;
      count_total = count_beats + ( repeats.is_upbeat( sounds.score, first.measure ) ? count_beats - measure.duration / beat : 0 );
      List<scheduled_sound> scheduled = [];
      if ( count_in )
      {
         for ( int click = 0; click < count_total - 1e-6; click++ )
            scheduled.Add( new scheduled_sound( start + click * count_step, 0, null, click % count_beats == 0, true ) );
         start += count_total * count_step;
      }
      // Places the entry's beat at the clock after the count-in; last_beat sits just before it so
      // set_style keeps events at that beat.
      anchors = [ new clock_anchor( start, first.at ) ];
      pointer = plan.events.FindIndex( sounding => sounding.beat >= first.at );
      if ( pointer < 0 ) pointer = plan.events.Count;
      last_beat = first.at - 1e-6;
      end_at = null;
      playing = true;
      // The first tick schedules the opening lookahead along with the clicks.
      scheduled.AddRange( tick( now ) );
      return scheduled;
   }

   public void pause( double now, int? at = null )
   {
      if ( playing )
      {
         // Stops on the entry being heard unless an explicit entry is given.
         int stood = position( now ).entry;
         playing = false;
         if ( !at.HasValue ) entry = stood;
      }
      if ( at.HasValue ) entry = at.Value;
   }

   public List<scheduled_sound> jump( double now, int measure )
   {
      bool was_playing = playing;
      pause( now );
      seek( measure );
      if ( !was_playing ) return [];
      return play( now, false );
   }

   public List<scheduled_sound> rewind( double now )
   {
      bool was_playing = playing;
      pause( now, 0 );
      if ( !was_playing ) return [];
      return play( now, false );
   }

   public List<scheduled_sound> change_sequence( double now, List<int> measures, bool loop, int measure )
   {
      bool was_playing = playing;
      pause( now );
      set_sequence( measures, loop );
      seek( measure );
      if ( !was_playing ) return [];
      return play( now, false );
   }

   public List<scheduled_sound> loop_over( double now, int first, int last )
   {
      // Keeps the current measure if it lies in the loop, otherwise starts at first.
      int measure = position( now ).measure;
      return change_sequence( now, Enumerable.Range( first, last - first + 1 ).ToList(), true,
         measure < first || measure > last ? first : measure );
   }

   public List<scheduled_sound> play_all( double now, int measure )
      => change_sequence( now, repeats.unroll( sounds.score ), false, measure );

   public List<scheduled_sound> tick( double now )
   {
      List<scheduled_sound> scheduled = [];
      if ( !playing ) return scheduled;
      if ( end_at.HasValue )
      {
         // Once the plan has ended, waits until end_at and then pauses back at entry 0.
         if ( now >= end_at.Value ) pause( now, 0 );
         return scheduled;
      }
      double horizon = now + lookahead;
      while ( true )
      {
         // Events after a wrap are timed from the newest anchor. A sound holds 97 % of its score
         // length, but never less than shortest.
         clock_anchor anchor = anchors[^1];
         double anchor_seconds = plan.seconds_at( anchor.beat );
         while ( pointer < plan.events.Count )
         {
            play_event sounding = plan.events[pointer];
            double at = anchor.time + ( plan.seconds_at( sounding.beat ) - anchor_seconds ) / scale;
            if ( at > horizon ) return scheduled;
            scheduled.Add( sounding.kind == event_kind.click
               ? new scheduled_sound( at, 0, sounding, sounding.strong, false )
               : new scheduled_sound( at, Math.Max( shortest,
                  ( anchor.time + ( plan.seconds_at( sounding.beat + sounding.duration ) - anchor_seconds ) / scale - at ) * 0.97 ),
                  sounding, false, false ) );
            last_beat = sounding.beat;
            pointer++;
         }
         double end = anchor.time + ( plan.seconds_at( plan.total ) - anchor_seconds ) / scale;
         if ( end > horizon ) return scheduled;
         // A non-looping or empty plan records its end. A loop adds an anchor at the end with beat
         // 0 and carries on with the next pass in the same tick.
         if ( !plan.loop || plan.total <= 0 )
         {
            end_at = end;
            return scheduled;
         }
         anchors.Add( new clock_anchor( end, 0 ) );
         pointer = 0;
         last_beat = -1;
      }
   }

   /// <summary>
   /// Lead, the scaled plan and a 1.5 s tail.
   /// </summary>
   public double rendered_seconds( double lead ) => lead + plan.seconds_at( plan.total ) / scale + 1.5;

   /// <summary>
   /// Offline schedule of every event from beat 0 after lead; clicks only with metronome.
   /// </summary>
   public List<scheduled_sound> rendered( double lead, bool metronome )
   {
      List<scheduled_sound> scheduled = [];
      foreach ( play_event sounding in plan.events )
      {
         double at = lead + plan.seconds_at( sounding.beat ) / scale;
         if ( sounding.kind != event_kind.click )
            scheduled.Add( new scheduled_sound( at, Math.Max( shortest,
               ( lead + plan.seconds_at( sounding.beat + sounding.duration ) / scale - at ) * 0.97 ), sounding, false, false ) );
         else if ( metronome )
            scheduled.Add( new scheduled_sound( at, 0, sounding, sounding.strong, false ) );
      }
      return scheduled;
   }
}
