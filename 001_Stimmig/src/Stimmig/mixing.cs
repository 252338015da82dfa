#pragma warning disable CA1416 // for Windows compatibility is managed at the host application level


namespace Stimmig;

/// <summary>
/// How the synthesis voices an event, shared by the renderer and the live
/// plan: a struck chord is a percussive table, an articulated note a voiced
/// wave of its dynamic and instrument.
/// </summary>
static class mixing
{
   /// <summary>
   /// The peak a sound reaches, before the whole mix scales down: a struck
   /// chord by its velocity, otherwise the part's level, scaled by the dynamic
   /// when dynamics play.
   /// </summary>
   public static double peak( play_event sounding, part_sound sound, bool with_dynamics )
   {
      // With dynamics, the base level is scaled by 0.7 times the event's level. Level 1 in a
      // part other than a piano gives 0.26 × 0.7 = 0.182.
      if ( sounding.kind != event_kind.chord ) return ( sound == part_sound.piano ? 0.2 :
         0.26 ) * ( with_dynamics ? 0.7 * sounding.level : 1f );
      // Velocity alone sets a struck chord; a velocity of 1 gives 0.15.
      return 0.15 * sounding.velocity;
   }

   /// <summary>
   /// Frequency of a 12-tet note.
   /// </summary>
   public static double frequency( double midi ) => 440 * Math.Pow( 2, ( midi - 69 ) / 12 );
}
