// Stand-in for the game's melee weapons: shovel and kitchen knife. A swing hits whatever can be
// hit (IHittable) just in front of the holder, with the weapon's current hit force.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

internal static class MeleeSwing
{
    // Every hittable within reach in front of the player, except the player.
    public static List<IHittable> InFront(PlayerControllerB player, float reach)
    {
        var hits = new List<IHittable>();
        Vector3 origin = player.transform.position;
        Vector3 forward = player.transform.forward;
        // The game's weapons find targets by a sphere cast along the view; this stub scans every
        // scene behaviour by distance and facing.
        foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (b == null || !(b is IHittable hittable) || b.gameObject == player.gameObject) continue;
            Vector3 to = b.transform.position - origin;
            if (to.magnitude > reach) continue;
            if (to.sqrMagnitude > 0.0001f && Vector3.Dot(forward, to.normalized) < 0.3f) continue;
            hits.Add(hittable);
        }
        return hits;
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public float reach = 2f;
    private PlayerControllerB previousPlayerHeldBy;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null || !buttonDown) return;
        previousPlayerHeldBy = playerHeldBy;
        // The game's shovel reels up before hitting; here the hit lands at once.
        HitShovel();
    }

    private void HitShovel(bool cancel = false)
    {
        if (cancel || previousPlayerHeldBy == null) return;
        Vector3 direction = previousPlayerHeldBy.transform.forward;
        foreach (IHittable target in MeleeSwing.InFront(previousPlayerHeldBy, reach))
            target.Hit(shovelHitForce, direction, previousPlayerHeldBy, true, 1);
    }
}

public class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;
    public float reach = 1.5f;
    public PlayerControllerB previousPlayerHeldBy;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (playerHeldBy == null || !buttonDown) return;
        previousPlayerHeldBy = playerHeldBy;
        HitKnife();
    }

    public void HitKnife(bool cancel = false)
    {
        if (cancel || previousPlayerHeldBy == null) return;
        Vector3 direction = previousPlayerHeldBy.transform.forward;
        foreach (IHittable target in MeleeSwing.InFront(previousPlayerHeldBy, reach))
            target.Hit(knifeHitForce, direction, previousPlayerHeldBy, true, 1);
    }
}
