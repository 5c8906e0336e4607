/*
 * Joins the "Sodas Buff 4" drinks to the game: their Harmony patches (each applied on its own
 * through NewDrinks.Try, since these classes carry no class-level HarmonyPatch), their per-frame
 * ticks for the local player and their network message handlers.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace Drinkable;

internal static class Batch2
{
    internal static void Patch(Harmony h)
    {
        NewDrinks.Try(h, typeof(BlobAI), "Update", typeof(Party), null, null, nameof(Party.BlobPostfix));
        NewDrinks.Try(h, typeof(BlobAI), "OnTriggerStay", typeof(Party), nameof(Party.BlobTouchPrefix), null);
        NewDrinks.Try(h, typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions", typeof(HotStuff), null, null, nameof(HotStuff.TouchPostfix));
        NewDrinks.Try(h, typeof(PlayerControllerB), "DamagePlayer", typeof(HotStuff), nameof(HotStuff.DamagePrefix), null);
        NewDrinks.Try(h, typeof(SandSpiderWebTrap), "OnTriggerEnter", typeof(HotStuff), nameof(HotStuff.WebPrefix), null);
    }

    internal static void Tick(PlayerControllerB me)
    {
        Party.Tick(me);
        DangerSense.Tick(me);
        Buddies.Tick(me);
        HotStuff.Steam(me);
    }

    internal static void Register(CustomMessagingManager cmm)
    {
        Party.Register(cmm);
        HotStuff.Register(cmm);
    }
}
