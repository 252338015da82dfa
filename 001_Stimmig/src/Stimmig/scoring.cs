/*
 * Holds a sung recording with its sample rate, lead and bar timings.
 */
namespace Stimmig;

sealed record path_bar(int measure, double seconds, double? length);

sealed record sung_take(TypedArrays.Float32Array samples, double sample_rate, double lead, List<path_bar> path);
