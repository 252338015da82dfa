using System;
namespace Stimmig;

/// How close a printed timestamp counts as landed, and how close a
/// pitch counts as sung, both set from the take itself — a wobblier
/// voice earns a looser timing window, a steadier one a tighter pitch
/// line.
internal static class tolerances
{
    /// <summary>
    /// Spread 20 gives 60 + 60 = 120 ms, kept within 110 to 260; no reading gives 180.
    /// </summary>
    public static double entry( double? spread ) => spread is { } value
        ? Math.Min( 260, Math.Max( 110, JavaScript.JsMath.round( 60 + 3 * value ) ) )
        : take_analysis.usual_tolerance;

    public static double in_tune( double? cents ) => cents is { } value
        ? Math.Min( 55, Math.Max( 30, JavaScript.JsMath.round( 20 + cents.Value ) ) )
        : take_analysis.usual_in_tune;
}
