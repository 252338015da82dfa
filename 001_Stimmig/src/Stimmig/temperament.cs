using JavaScript;
using static JavaScript.JsMath;
using TypedArrays;

namespace Stimmig;
internal sealed record thinned(TypedArrays.Float32Array data, double rate);
internal sealed record pitch_track(double step, TypedArrays.Float32Array midi);

/*
 * Local F0 estimation on the decoded mono.
 *
 * The estimator is YIN, with a parabolic interpolation of the minimum.
 */
internal static class pitch
{
	private const int target_rate = 11025;
	private const int window = 512;
	private const int hop = 220;
	// lowest and highest frequency the lag range looks at, in Hz
	private const int low = 62;
	private const int high = 1050;
	private const double yin_threshold = 0.15;

	/* Pure midi of a pure frequency. The anchor is equal temperament at A4 =
	 * 440, for which an octave is exactly 12. */
	public static double midi_of(double hz) => 69 + 12 * Math.Log2(hz / 440);

	/*
	 * Band-limit by averaging non-overlapping groups of samples, bringing the
	 * rate down towards the target rate. Averaging is a crude low-pass, but
	 * every lag the pitch detector reads sits far below its cutoff.
	 */
	public static thinned thin(Float32Array samples, double sample_rate)
	{
		// At least 1, so input below the target rate is never upsampled. 44100 Hz and 48000 Hz
		// both give a ratio of 4.
		int ratio = (int)max(1, round(sample_rate / target_rate));
		Float32Array data = new(samples.length / ratio);
		for (int i = 0; i < data.length; i++) {
			double sum = 0;
			for (int j = 0; j < ratio; j++) {
				sum += samples[i * ratio + j];
			}
			// whole groups only
			data[i] = sum / ratio;
		}
		// This is the true rate after grouping, not the target: 48000 / 4 gives 12000.
		return new (data, sample_rate / ratio);
	}
	/*
	 * Normalised difference function and first local minimum under
	 * the threshold. Returns the estimated frequency in Hz; 0 if unvoiced
	 * (no minimum under the threshold) or if the candidate range is degenerate.
	 */
	public static double yin(Float32Array data, int start, int size, double rate, Float32Array scratch)
	{
		// At 11025 Hz the lags run from 10 to 177, about 1102 Hz down to 62 Hz. The floor of 2
		// keeps best_lag - 1 on an entry computed below.
		int lag_start = Math.Max(2, (int)Math.Floor(rate / high));
		int lag_end = Math.Min((int)Math.Floor(rate / low), scratch.length - 1);
		double running = 0;
		int best_lag = -1;
		scratch[0] = 1.0;
		// the indices are what drive each sum, so an iterator adds nothing here
		for (int lag = 1; lag <= lag_end; lag++)
		{
			double squared = 0;
			for (int j = 0; j < size; j++)
			{
				// Reads reach start + size - 1 + lag_end, so callers must leave that many samples
				// past start.
				double d = data[start + j] - data[start + j + lag];
				squared += d * d;
			}
			running += squared;
			// A zero running sum, as in a silent opening, gives 1, which never passes the
			// threshold.
			scratch[lag] = running != 0 ? squared * lag / running : 1.0;
		}
		for (int lag = lag_start; lag <= lag_end; lag++)
		{
			// first dip under the threshold, then down to its local minimum
			if (scratch[lag] >= yin_threshold) continue;
			while (lag + 1 <= lag_end && scratch[lag + 1] < scratch[lag]) lag++;
			best_lag = lag;
			break;
		}
		if (best_lag < 0) return 0;
		// Parabolic interpolation around the minimum.
		double x0 = scratch[best_lag - 1];
		double x1 = scratch[best_lag];
		// At the end of the range, the missing right neighbour is taken as equal to the minimum.
		double x2 = best_lag < lag_end ? scratch[best_lag + 1] : x1;
		double denominator = x0 + x2 - 2 * x1;
		double shift = denominator != 0 ? 0.5 * (x0 - x2) / denominator : 0;
		// At 11025 Hz, a minimum at lag 25 with no shift gives 441 Hz.
		return rate / (best_lag + shift);
	}
	/*
	 * Pitch track over the whole run, one YIN estimate per hop.
	 *
	 * Frames whose rms falls below a small fraction of the run's 90th-percentile
	 * level are left at 0 rather than carrying the last estimate over.
	 */
	public static pitch_track track(Float32Array samples, double sample_rate)
	{
		var(data, rate) = thin(samples, sample_rate);
		int lag_end = (int)Math.Floor(rate / low);
		// Each frame needs window + lag_end samples for yin's lagged reads, so a run shorter than
		// that gives no frames.
		int frame_count = Math.Max(0, (int)Math.Floor((data.length - window - lag_end) / (double)hop));
		Float32Array midi = new (frame_count);
		Float32Array level = new (frame_count);
		// One entry past lag_end, so yin's own cap keeps the full lag range.
		Float32Array scratch = new (lag_end + 2);
		List<double> levels = [];
		for (int i = 0; i < frame_count; i++)
		{
			double squared = 0;
			for (int j = 0; j < window; j++)
			{
				double value = data[i * hop + j];
				squared += value * value;
			}
			level[i] = Math.Sqrt(squared / window);
			levels.Add(level[i]);
		}
		levels.Sort((a, b) => Math.Sign(a - b));
		// The gate is 8% of the 90th-percentile frame level, floored at 0.004. With 100 frames
		// that is the 91st smallest, and a level of 0.2 gives 0.016.
		double threshold = Math.Max(0.004, 0.08 * (frame_count > 0 ? levels[(int)Math.Floor(frame_count * 0.9)] : 0));
		for (int frame = 0; frame < frame_count; frame++)
		{
			if (level[frame] < threshold) continue;
			double hz = yin(data, frame * hop, window, rate, scratch);
			if (hz != 0) midi[frame] = midi_of(hz);
		}
		// The hop in seconds, about 0.02 s at 11025 Hz. A midi of 0 marks a silent or unvoiced
		// frame.
		return new (hop / rate, midi);
	}
	/*
	 * One block's worth of pitch, for a live monitor. An rms gate runs before
	 * the detection proper; a block that is too short or too quiet gives 0.
	 */

	// 'block' is supposed to be mono
	private static Float32Array live_scratch = new(0);
	public static double live(Float32Array block, double sample_rate)
	{
		var (data, rate) = thin(block, sample_rate);
		int lag_end = (int)Math.Floor(rate / low);
		// Keeps lag_end + 1 samples after the analysed part for yin's lagged reads.
		int size = data.length - lag_end - 1;
		if (size < 128) return 0;
		double squared = 0;
		for (int j = 0; j < size; j++) squared += data[j] * data[j];
		// A fixed rms gate of 0.008, since a single block has no run-wide level to scale against.
		if (Math.Sqrt(squared / size) < 0.008) return 0;
		// Reallocated only when the thinned rate changes lag_end.
		if (live_scratch.length != lag_end + 2) live_scratch = new(lag_end + 2);
		double hz = yin(data, 0, size, rate, live_scratch);
		return hz != 0 ? midi_of(hz) : 0;
	}
}
