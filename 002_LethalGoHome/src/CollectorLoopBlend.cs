/*
 * Builds a loopable buffer from interleaved samples by crossfading the last overlap frames into
 * the first ones and dropping those tail frames. The overlap is capped at half the frames, and an
 * overlap below 2 returns a plain copy. For example, 10 frames with overlap 3 give 7 frames.
 * Frames 0–2 blend tail frames 7–9 into head frames 0–2 with fades 0, 0.5 and 1, and frames 3–6
 * are copied unchanged. Wrapping from result frame 6 therefore lands on original frame 7.
 */
using System;

namespace LethalGoHome;

internal static class CollectorLoopBlend
{
    internal static float[] Make(float[] samples, int channels, int overlapFrames)
    {
        if (samples is null) throw new ArgumentNullException(nameof(samples));
        if (channels < 1 || samples.Length % channels != 0) throw new ArgumentException("Invalid channel count");
        int frames = samples.Length / channels;
        int overlap = Math.Min(overlapFrames, frames / 2);
        if (overlap < 2) return (float[])samples.Clone();
        float[] result = new float[(frames - overlap) * channels];
        for (int frame = 0; frame < overlap; frame++)
        {
            float fade = (float)frame / (overlap - 1);
            for (int channel = 0; channel < channels; channel++)
            {
                float tail = samples[(frames - overlap + frame) * channels + channel];
                float head = samples[frame * channels + channel];
                result[frame * channels + channel] = tail * (1f - fade) + head * fade;
            }
        }
        Array.Copy(samples, overlap * channels, result, overlap * channels, (frames - 2 * overlap) * channels);
        return result;
    }
}
