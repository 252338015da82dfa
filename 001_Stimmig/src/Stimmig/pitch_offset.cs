/*
 * Pairs a pitch offset in cents with an octave number.
 */
namespace Stimmig;

sealed record pitch_offset(double cents, int octave);
