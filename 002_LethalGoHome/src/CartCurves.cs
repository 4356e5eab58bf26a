using UnityEngine;

namespace LethalGoHome;

// A keyed curve: points given as x, y, in tangent, out tangent and type, all
// over 0 to 1, then scaled to the given ranges.
internal sealed class GameCurve
{
    private readonly float xMin;
    private readonly float xMax;
    private readonly float yMin;
    private readonly float yMax;

    private readonly float[] px;
    private readonly float[] py;
    private readonly float[] ta;
    private readonly float[] tb;
    private readonly int[] type;

    public GameCurve(float xMin, float xMax, float yMin, float yMax, float[,] points)
    {
        this.xMin = xMin;
        this.xMax = xMax;
        this.yMin = yMin;
        this.yMax = yMax;

        var count = points.GetLength(0);
        px = new float[count];
        py = new float[count];
        ta = new float[count];
        tb = new float[count];
        type = new int[count];
        for (var i = 0; i < count; i++)
        {
            px[i] = points[i, 0];
            py[i] = points[i, 1];
            ta[i] = points[i, 2];
            tb[i] = points[i, 3];
            type[i] = (int)points[i, 4];
        }
    }

    public float Evaluate(float x)
    {
        // x is mapped onto 0 to 1 and clamped, so input past either end takes the end key's value.
        // Keys must rise in x, and there must be at least two of them.
        var t = Mathf.Clamp01((x - xMin) / (xMax - xMin));

        var right = 1;
        // right becomes the first key past t, capped at the last key, and the segment takes its
        // type from the left key's row.
        while (right < px.Length - 1 && px[right] <= t)
            right++;
        var left = right - 1;

        // The floor stops keys at the same x from dividing by zero.
        var span = Mathf.Max(px[right] - px[left], 1e-6f);
        var local = Mathf.Clamp01((t - px[left]) / span);

        float v;
        switch (type[left])
        {
            case 2: // eased in: quadratic towards the next key
                v = py[left] + (py[right] - py[left]) * local * local;
                break;
            case 5: // hermite, with the tangents scaled over the span
            {
                // The tangents are per unit of t, so multiplying by span turns them into per unit
                // of local. The segment leaves the left key by its out tangent and reaches the
                // right key by its in tangent.
                var m0 = tb[left] * span;
                var m1 = ta[right] * span;
                v = py[left] + m0 * local + (3f * (py[right] - py[left]) - 2f * m0 - m1) * local * local +
                    (2f * (py[left] - py[right]) + m0 + m1) * local * local * local;
                break;
            }
            default: // linear, and the fallback for anything else
                v = py[left] + (py[right] - py[left]) * local;
                break;
        }

        // Overshoot is flattened to 0 to 1 before scaling into the y range.
        return yMin + Mathf.Clamp01(v) * (yMax - yMin);
    }
}

/// <summary>
/// BoostBlend gives 1 at 0, about 0.19 at 0.5 and 0 at 1.
/// </summary>
internal static class CartCurves
{
    // Speed factor by how well the push lines up with the cart's own heading.
    public static readonly GameCurve SpeedByAlignment = new(-1f, 1f, 0f, 1f, new[,]
    {
        { 0f, 0.250362f, 0f, 0f, 1f },
        { 0.351029f, 0.301013f, 0f, 0f, 1f },
        { 0.739726f, 0.770115f, 0f, 0.99702f, 1f },
        { 0.879452f, 0.990805f, 0.99702f, 0f, 1f },
        { 1f, 0.990805f, 1f, 0f, 0f },
    });

    // Falls from 1 to 0 over its range.
    public static readonly GameCurve BoostBlend = new(0f, 1f, 0f, 1f, new[,]
    {
        { 0f, 1f, 0f, -1.492982f, 5f },
        { 1f, 0f, 1f, 1f, 0f },
    });

    /// <summary>
    /// Over 0 to 5 this gives about 1.40 at 0 and about 0.60 from 5 on.
    /// </summary>
    public static readonly GameCurve AfterCollect = new(0f, 5f, 0f, 2f, new[,]
    {
        { 0f, 0.701149f, 0f, -0.104885f, 5f },
        { 0.09589f, 0.4f, -0.104885f, -0.094544f, 5f },
        { 1f, 0.298851f, 1f, 0f, 0f },
    });
}
