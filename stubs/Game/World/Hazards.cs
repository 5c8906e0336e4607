// Stand-in for the game's map hazards and fixtures: turrets, landmines, spike traps, steam valves,
// spider webs, lightning, and the entrances.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum TurretMode
{
    Detection,
    Charging,
    Firing,
    Berserk
}

// Turret: spots a player in range, charges, then fires at them while they stay in range.
public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public TurretMode turretMode;
    public float detectionRange = 15f;
    public int damagePerShot = 33;
    private float modeTimer;
    private float fireTimer;

    private void Update()
    {
        if (!turretActive) { turretMode = TurretMode.Detection; return; }
        switch (turretMode)
        {
            case TurretMode.Detection:
                if (CheckForPlayersInRange(detectionRange) != null) { turretMode = TurretMode.Charging; modeTimer = 0f; }
                break;
            case TurretMode.Charging:
                modeTimer += Time.deltaTime;
                if (modeTimer >= 1.5f) { turretMode = TurretMode.Firing; fireTimer = 0f; }
                break;
            case TurretMode.Firing:
            case TurretMode.Berserk:
                PlayerControllerB target = CheckForPlayersInRange(detectionRange);
                if (target == null) { turretMode = TurretMode.Detection; break; }
                fireTimer += Time.deltaTime;
                if (fireTimer >= 0.21f)
                {
                    fireTimer = 0f;
                    target.DamagePlayer(damagePerShot, true, true, CauseOfDeath.Gunshots);
                }
                break;
        }
    }

    // The closest living player within range.
    public PlayerControllerB CheckForPlayersInRange(float range = 3f) => EnemyAI.ClosestPlayer(transform.position, range);
}

// Landmine: the local player stepping on it arms it; stepping off sets it off.
public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public bool mineActivated = true;
    public float killRange = 5.7f;
    public float damageRange = 6.4f;
    private bool localPlayerOnMine;

    private static bool IsLocal(PlayerControllerB p)
    {
        return p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
    }

    public void OnTriggerEnter(Collider other)
    {
        if (hasExploded || !mineActivated || other == null) return;
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (!IsLocal(player) || player.isPlayerDead) return;
        localPlayerOnMine = true;
    }

    public void OnTriggerExit(Collider other)
    {
        if (hasExploded || !mineActivated || other == null || !localPlayerOnMine) return;
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (!IsLocal(player)) return;
        localPlayerOnMine = false;
        TriggerMineOnLocalClientByExiting();
    }

    public void TriggerMineOnLocalClientByExiting()
    {
        if (hasExploded) return;
        Detonate();
    }

    // Kills players close to the mine and hurts those a little farther.
    public void Detonate()
    {
        if (hasExploded) return;
        hasExploded = true;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
            float d = Vector3.Distance(transform.position, p.transform.position);
            if (d < killRange) p.KillPlayer(Vector3.up * 20f, true, CauseOfDeath.Blast);
            else if (d < damageRange) p.DamagePlayer(50, true, true, CauseOfDeath.Blast);
        }
    }
}

// Spike roof trap: slams down on a player standing under it.
public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive = true;
    public float slamInterval = 2f;
    private float lastSlam = -100f;

    public void OnTriggerStay(Collider other)
    {
        if (!trapActive || other == null || Time.time - lastSlam < slamInterval) return;
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null || player.isPlayerDead || !player.isPlayerControlled) return;
        lastSlam = Time.time;
        player.KillPlayer(Vector3.down * 10f, true, CauseOfDeath.Crushing);
    }
}

// Steam valve: bursts at its set time and leaks (nothing repairs it here).
public class SteamValveHazard : NetworkBehaviour
{
    public float valveBurstTime = float.MaxValue;
    private bool valveHasBurst;
    private bool valveHasBeenRepaired;

    private void Update()
    {
        if (!valveHasBurst && Time.time >= valveBurstTime) BurstValve();
    }

    public void BurstValve()
    {
        valveHasBurst = true;
        valveHasBeenRepaired = false;
    }
}

// Bunker spider web: catches the local player walking in (slows them); a hit breaks it.
public class SandSpiderWebTrap : NetworkBehaviour, IHittable
{
    public PlayerControllerB currentTrappedPlayer;
    public bool webBroken;

    public void OnTriggerEnter(Collider other)
    {
        if (webBroken || other == null || currentTrappedPlayer != null) return;
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null || player.isPlayerDead || GameNetworkManager.Instance == null
            || player != GameNetworkManager.Instance.localPlayerController) return;
        currentTrappedPlayer = player;
        player.isMovementHindered++;
    }

    public void OnTriggerExit(Collider other)
    {
        if (other == null || currentTrappedPlayer == null) return;
        if (other.GetComponent<PlayerControllerB>() == currentTrappedPlayer) Release();
    }

    private void Release()
    {
        if (currentTrappedPlayer != null)
            currentTrappedPlayer.isMovementHindered = Mathf.Max(0, currentTrappedPlayer.isMovementHindered - 1);
        currentTrappedPlayer = null;
    }

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (webBroken) return false;
        webBroken = true;
        Release();
        Destroy(gameObject);
        return true;
    }
}

// Stormy weather: a lightning strike kills players right at the strike and hurts those near it.
public class StormyWeather : MonoBehaviour
{
    public GrabbableObject targetingMetalObject;
    public float killRange = 2.4f;
    public float damageRange = 5f;

    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject)
    {
        if (useTargetedObject && targetingMetalObject != null) strikePosition = targetingMetalObject.transform.position;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
            float d = Vector3.Distance(strikePosition, p.transform.position);
            if (d < killRange) p.KillPlayer(Vector3.up * 10f, true, CauseOfDeath.Electrocution);
            else if (d < damageRange) p.DamagePlayer(50, true, true, CauseOfDeath.Electrocution);
        }
    }
}

// A door into or out of the facility; id 0 is the main entrance, others are fire exits.
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
}
