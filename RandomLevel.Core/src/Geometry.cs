/*
 * Small float rectangle helpers for measuring widgets, with Bottom below Top so that Height is Top
 * minus Bottom. IsUsable rejects degenerate or broken measurements, and SameAs compares two
 * measurements edge by edge.
 */
using System;

namespace RandomLevel.Core;

public readonly struct Point
{
    public readonly float X;
    public readonly float Y;

    public Point(float x, float y)
    {
        X = x;
        Y = y;
    }
}

public readonly struct Box
{
    public readonly float Left;
    public readonly float Bottom;
    public readonly float Right;
    public readonly float Top;

    public Box(float left, float bottom, float right, float top)
    {
        Left = left;
        Bottom = bottom;
        Right = right;
        Top = top;
    }

    public float Width => Right - Left;

    public float Height => Top - Bottom;

    public float CenterX => (Left + Right) * 0.5f;

    public float CenterY => (Bottom + Top) * 0.5f;

    /// <summary>
    /// Both extents must exceed 0.0001, no edge may be NaN, and Left and Right must be finite.
    /// </summary>
    public bool IsUsable =>
        Width > 0.0001f
        && Height > 0.0001f
        && !float.IsNaN(Left)
        && !float.IsNaN(Bottom)
        && !float.IsNaN(Right)
        && !float.IsNaN(Top)
        && !float.IsInfinity(Left)
        && !float.IsInfinity(Right);

    /// <summary>
    /// Every edge must be within the tolerance; one edge outside it is enough to fail.
    /// </summary>
    public bool Near(Box other, float tolerance)
    {
        return Math.Abs(Left - other.Left) <= tolerance
            && Math.Abs(Bottom - other.Bottom) <= tolerance
            && Math.Abs(Right - other.Right) <= tolerance
            && Math.Abs(Top - other.Top) <= tolerance;
    }

    // Two measurements of the same widget may differ by the layout pass jitter, so stillness is
    // judged with a tolerance that scales with the widget itself instead of one fixed epsilon.
    public bool SameAs(Box other, float absolute, float relative)
    {
        // Negative arguments count as zero. Example: absolute 1, relative 0.02 and widths 100 and
        // 102 give a tolerance of 1 + 2.04 = 3.04 on every edge.
        float scale = Math.Max(0f, relative) * Math.Max(Width, other.Width);
        float tolerance = Math.Max(0f, absolute) + scale;
        return Near(other, tolerance);
    }

    /// <summary>
    /// Edges print with at most two decimals.
    /// </summary>
    public override string ToString()
        => "[" + Left.ToString("0.##") + "," + Bottom.ToString("0.##")
           + " -> " + Right.ToString("0.##") + "," + Top.ToString("0.##") + "]";
}
