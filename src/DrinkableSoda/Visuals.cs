using GameNetcodeStuff;
using UnityEngine;

namespace DrinkableSoda;

// Per-frame visuals for the local player: status row, compass and light
static class Visuals
{
    internal static void Update(PlayerControllerB player)
    {
        StatusRow.Update();
        Compass.Update(player);
        SharpLight.Update(player);
    }

    internal static string FormatTime(float s)
    {
        int t = Mathf.CeilToInt(Mathf.Max(0f, s));
        return t < 60 ? t + "s" : $"{t / 60}:{t % 60:00}";
    }
}
