/*
 * Short-lived particle effects: confetti for Party Pop, steam for Ghost Pepper Pop, and the zap
 * on an enemy that Hot Stuff stunned. Each burst is its own object that cleans itself up once it
 * has faded. Visual only.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Drinkable;

internal static class Fx
{
    private static readonly Color[] Confetti =
    {
        BuffInfo.Gold, BuffInfo.Cyan, BuffInfo.Green, BuffInfo.Pink, BuffInfo.Purple, BuffInfo.Red,
    };

    internal static void ConfettiBurst(Vector3 at, Vector3 direction, int count)
    {
        Burst("Drinkable.Confetti", at, direction, count, Confetti[Random.Range(0, Confetti.Length)], 6f, 2.5f);
    }

    internal static void SteamPuff(Vector3 at, Vector3 direction)
    {
        Burst("Drinkable.Steam", at, direction, 12, new Color(0.9f, 0.9f, 0.9f, 0.5f), 1.2f, 1.2f);
    }

    // A one-shot burst aimed along direction, destroyed after its particles have faded.
    internal static ParticleSystem Burst(string name, Vector3 at, Vector3 direction, int count, Color color, float speed, float life)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        if (direction != Vector3.zero) go.transform.rotation = Quaternion.LookRotation(direction);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = color;
        main.startSpeed = speed;
        main.startLifetime = life;
        ps.Emit(count);
        Object.Destroy(go, life + 0.5f);
        return ps;
    }
}

// The zap on an enemy that Hot Stuff stunned, for as long as the stun lasts.
internal static class HotZap
{
    private static readonly Color Zap = new Color(1f, 0.55f, 0.1f, 0.9f);

    internal static void Play(EnemyAI enemy, PlayerControllerB by, float seconds)
    {
        if (enemy == null || seconds <= 0f) return;
        var ps = Fx.Burst("Drinkable.HotZap", enemy.transform.position + Vector3.up * 1.2f, Vector3.up, 24, Zap, 2f, seconds);
        // The zap rides on the enemy for the stun's length.
        ps.transform.SetParent(enemy.transform, true);
        // It leans away from the player who set it off, when there is one.
        if (by != null) ps.transform.rotation = Quaternion.LookRotation((enemy.transform.position - by.transform.position).normalized + Vector3.up);
    }
}
