/*
 * Produces a pan-and-zoom matrix for one moment of playback. Progress is first reshaped by the
 * configured curve, then zoom and center are blended between the configured start and end values.
 * It keeps no state, so one instance serves every call.
 */
using AudioPlayback;

internal sealed class KenBurnsAnimation : IPresetAnimation {

	internal KenBurnsAnimation() {
	}

	public Matrix44 transform(IPresetAnimation.Parameter param, PresetAnimationConfiguration config) {
		float progress = ApplyInterpolation(param.progress, param.sec, config.kenBurnsInterpolation);
		double remaining = 1d - progress;
		// Blends the reciprocal scales linearly: start 1 and end 2 at progress 0.5 give 1 / (0.25
		// + 0.5) ≈ 1.333 rather than 1.5.
		float zoomRate = (float)(1d / ((double)progress / (double)config.kenBurnsScaleEnd + remaining / config.kenBurnsScaleStart));
		// Center moves linearly (start x 0.2 and end 0.6 at 0.5 give 0.4), and the offset below is
		// 0.5 minus it, here 0.1.
		float centerX = (float)((double)config.kenBurnsCenterEndX * (double)progress + config.kenBurnsCenterStartX * remaining);
		float centerY = (float)((double)config.kenBurnsCenterEndY * (double)progress + config.kenBurnsCenterStartY * remaining);
		Matrix44 result = new Matrix44();
		using (Vector2 center = new Vector2(centerX, centerY)) {
			using (Vector2 scale = new Vector2(zoomRate, zoomRate)) {
				using (Vector2 offset = new Vector2((float)(0.5 - centerX), (float)(0.5 - centerY))) {
					result.SetTransform2D(center, scale, 0f, offset);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// For runs of at least half a second, FastSlow covers 80% of the motion in the first half
	/// second and SlowFast in the last. For a 5 s run (sec 2.5, progress 0.5), FastSlow splits at
	/// 0.1, giving 0.8 + 0.4 * 0.2 / 0.9 ≈ 0.889.
	/// </summary>
	private static float ApplyInterpolation(float progress, float sec, KenBurnsInterpolation interpolation) {
		switch (interpolation) {
			case KenBurnsInterpolation.FastSlow: {
					float fastEnd = global::System.Math.Min(1f, ProgressForSeconds(progress, sec, 0.5f));
					if ((double)progress <= (double)fastEnd) {
						return fastEnd == 0f ? 0f : (float)(progress * 0.800000011920929 / fastEnd);
					}
					return (float)(((double)progress - (double)fastEnd) * 0.19999998807907104 / (1d - fastEnd) + 0.800000011920929);
				}
			case KenBurnsInterpolation.SlowFast: {
					float fastPart = global::System.Math.Min(1f, ProgressForSeconds(progress, sec, 0.5f));
					double slowEnd = 1d - fastPart;
					if (progress < slowEnd) {
						return (float)(progress * 0.19999998807907104 / slowEnd);
					}
					return (float)((progress - slowEnd) * 0.800000011920929 / fastPart + 0.19999998807907104);
				}
			case KenBurnsInterpolation.EaseOut:
				return (float)(progress * 2d - (double)progress * progress);
			case KenBurnsInterpolation.EaseIn:
				return (float)((double)progress * progress);
			default:
				return progress;
		}
	}

	/// <summary>
	/// Recovers the duration as sec / progress and returns the share of it that seconds covers. For
	/// example, 1 s at progress 0.25 means 4 s, so the result is 0.5 / 4 = 0.125; zero progress or
	/// zero sec returns 0.
	/// </summary>
	private static float ProgressForSeconds(float progress, float sec, float seconds) {
		if (0d == progress) {
			return 0f;
		}
		float duration = (float)((double)sec / (double)progress);
		if (0d == duration) {
			return 0f;
		}
		return (float)((double)seconds / (double)duration);
	}
}
