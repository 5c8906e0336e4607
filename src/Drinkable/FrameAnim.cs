/*
 * Picks the buff icon's current animation frame and a pulsing tint from the game clock. Both
 * results depend only on Time.time, so every icon drawn in the same frame shows the same frame and
 * colour.
 */
using Object = UnityEngine.Object;

using UnityEngine;

namespace Drinkable;

/// <summary>
/// The four animation frames of the buff icon, played on a loop of just under half a second.
/// </summary>
internal static class FrameAnim
{
    private static Sprite[] frames;
    private static readonly float[] Ends = { 0.1333f, 0.2667f, 0.3667f, 0.4833f };

    internal static Sprite Current(Sprite fallback)
    {
        if (frames == null)
        {
            // Sprites load on the first call. A missing sprite stays null, and the fallback is
            // shown in its place.
            frames = new Sprite[4];
            for (var i = 0; i < 4; i++)
                frames[i] = Assets.Icon("BuffFrame_" + (i + 1));
        }

        // For example, at Time.time 1.0 the result is 1.0 % 0.4833 = 0.0334, which is below
        // 0.1333, so frame 0 shows.
        var at = Time.time % Ends[3];
        var index = 3;
        for (var i = 0; i < 3; i++)
            if (at < Ends[i])
            {
                index = i;
                break;
            }

        return frames[index] != null ? frames[index] : fallback;
    }

    /// <summary>
    /// Fades from white to a red tint and back over two seconds, eased at both ends so the change
    /// is gradual.
    /// </summary>
    internal static Color Blink(float alpha = 1f)
    {
        var t = Time.time % 2f;
        var tri = t < 1f ? t : 2f - t;
        // Smoothstep on a 0..1..0 triangle. At t = 1 the colour is (0.651, 0.359, 0.359).
        var eased = tri * tri * (3f - 2f * tri);
        return new Color(1f - 0.349f * eased, 1f - 0.641f * eased, 1f - 0.641f * eased, alpha);
    }
}
