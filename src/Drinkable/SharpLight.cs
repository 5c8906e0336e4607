/*
 * While the SharpSight buff is active, its SharpLight setting is above zero and the player is
 * alive, keeps a brighter, wider copy of the player's night-vision light switched on. The copy is
 * made once per player and afterwards only toggled and retuned.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable;

/// <summary>
/// "Sharper Light": while Sharp Sight is active, a brighter, wider copy of
/// the player's night-vision light.
/// </summary>
internal static class SharpLight
{
    static Light light;
    static PlayerControllerB owner;
    static float baseIntensity;
    static float baseRange;

    internal static void Update(PlayerControllerB player)
    {
        bool want = Buffs.Has(BuffKind.SharpSight) && SodaConfig.Instance.SharpLight.Value > 0f && !player.isPlayerDead;
        if (!want)
        {
            if (light != null) light.enabled = false;
            return;
        }
        // A copy is made again whenever Update receives a different player from the one that owns
        // the current light.
        if (light == null || owner != player)
        {
            // A copy of the game's own night-vision light, keeping its
            // settings; any child lights of the copy are removed.
            if (player.nightVision == null) return; // not there yet, try again next frame
            if (light != null) Object.Destroy(light.gameObject); // the previous player's copy goes
            // The copy shares the original's parent and keeps all of its settings.
            var go = Object.Instantiate(player.nightVision.gameObject, player.nightVision.transform.parent);
            go.name = "Drinkable Sharp Sight";
            // GetComponentsInChildren also returns the root's own Light, so the root is skipped.
            foreach (var child in go.GetComponentsInChildren<Light>(true))
                if (child.gameObject != go) Object.Destroy(child.gameObject);
            light = go.GetComponent<Light>();
            owner = player;
            baseIntensity = player.nightVision.intensity;
            baseRange = player.nightVision.range;
        }
        float level = SodaConfig.Instance.SharpLight.Value;
        // Example: a level of 0.5 gives base × 3.5.
        light.intensity = baseIntensity * (1 + 5 * level);
        // The range is double the base, but at least 25: a base of 10 gives 25 and a base of 20
        // gives 40.
        light.range = Mathf.Max(baseRange * 2, 25f);
        light.enabled = true;
    }
}
