// Stand-in for the game's enemies the plugin touches: the grabbers (Bracken, Forest Giant, Masked,
// Old Bird), the eyeless dog, hoarding bug, spore lizard, snare flea, blob and cadaver growth.
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

// Bracken: grabs a player, snaps their neck after a moment, then carries the body.
public class FlowermanAI : EnemyAI
{
    public bool inKillAnimation;
    public bool carryingPlayerBody;
    public DeadBodyInfo bodyBeingCarried;
    public float killAnimationTime = 1.5f;
    private Coroutine killAnimation;

    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, inKillAnimation || carryingPlayerBody);
        if (player != null) KillPlayerAnimationServerRpc((int)player.playerClientId);
    }

    /// <summary>
    /// This method has no ServerRpc attribute in this stub, and neither does GrabPlayerServerRpc or
    /// the masked enemy's KillPlayerAnimationServerRpc. Each of them runs on the caller instead of
    /// being sent to the server as a Netcode ServerRpc would be.
    /// </summary>
    public void KillPlayerAnimationServerRpc(int playerObjectId)
    {
        PlayerControllerB player = PlayerAt(playerObjectId);
        if (player == null || inKillAnimation || isEnemyDead) return;
        inKillAnimation = true;
        GrabPlayer(player);
        killAnimation = StartCoroutine(KillAnimation(player));
    }

    private IEnumerator KillAnimation(PlayerControllerB player)
    {
        yield return new WaitForSeconds(killAnimationTime);
        killAnimation = null;
        if (isEnemyDead || player.inAnimationWithEnemy != this) yield break;
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation);
        FinishKillAnimation(player.isPlayerDead);
        if (carryingPlayerBody) bodyBeingCarried = player.deadBody;
    }

    public void FinishKillAnimation(bool carryingBody = false)
    {
        if (killAnimation != null) StopCoroutine(killAnimation);
        killAnimation = null;
        inKillAnimation = false;
        LetGoOfPlayer();
        carryingPlayerBody = carryingBody;
        if (!carryingBody) bodyBeingCarried = null;
    }
}

// Forest Giant: picks a player up and eats them.
public class ForestGiantAI : EnemyAI
{
    public bool inEatingPlayerAnimation;
    public float eatPlayerTime = 4.5f;
    private Coroutine eatingPlayer;

    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, inEatingPlayerAnimation);
        if (player != null) GrabPlayerServerRpc((int)player.playerClientId);
    }

    public void GrabPlayerServerRpc(int playerId)
    {
        PlayerControllerB player = PlayerAt(playerId);
        if (player == null || inEatingPlayerAnimation || isEnemyDead) return;
        inEatingPlayerAnimation = true;
        GrabPlayer(player);
        if (creatureAnimator != null) creatureAnimator.SetTrigger("EatPlayer");
        eatingPlayer = StartCoroutine(EatPlayerAnimation(player));
    }

    private IEnumerator EatPlayerAnimation(PlayerControllerB player)
    {
        yield return new WaitForSeconds(eatPlayerTime);
        eatingPlayer = null;
        if (!isEnemyDead && player.inAnimationWithEnemy == this)
            player.KillPlayer(Vector3.zero, false, CauseOfDeath.Crushing);
        StopKillAnimation();
    }

    private void StopKillAnimation()
    {
        if (eatingPlayer != null) StopCoroutine(eatingPlayer);
        eatingPlayer = null;
        inEatingPlayerAnimation = false;
        LetGoOfPlayer();
    }
}

// Masked: holds a player and kills them.
public class MaskedPlayerEnemy : EnemyAI
{
    public bool inKillAnimation;
    public float killAnimationTime = 2f;
    private Coroutine killAnimation;

    public void KillPlayerAnimationServerRpc(int playerObjectId)
    {
        PlayerControllerB player = PlayerAt(playerObjectId);
        if (player == null || inKillAnimation || isEnemyDead) return;
        inKillAnimation = true;
        GrabPlayer(player);
        killAnimation = StartCoroutine(KillAnimation(player));
    }

    private IEnumerator KillAnimation(PlayerControllerB player)
    {
        yield return new WaitForSeconds(killAnimationTime);
        killAnimation = null;
        bool killed = false;
        if (!isEnemyDead && player.inAnimationWithEnemy == this)
        {
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
            killed = player.isPlayerDead;
        }
        FinishKillAnimation(killed);
    }

    public void FinishKillAnimation(bool killedPlayer = false)
    {
        if (killAnimation != null) StopCoroutine(killAnimation);
        killAnimation = null;
        inKillAnimation = false;
        LetGoOfPlayer();
    }
}

// Old Bird: the flag of its torch grab and the cancel of it (no grab is started here).
public class RadMechAI : EnemyAI
{
    public bool inTorchPlayerAnimation;
    private Coroutine torchPlayer;

    // Stops the torching on this machine; the server also clears the grab flags.
    public void CancelTorchPlayerAnimation()
    {
        if (torchPlayer != null) StopCoroutine(torchPlayer);
        torchPlayer = null;
    }
}

// Eyeless dog: in state 3 (lunging) a touch kills.
public class MouthDogAI : EnemyAI
{
    public bool inKillAnimation;

    public override void OnCollideWithPlayer(Collider other)
    {
        if (currentBehaviourStateIndex != 3) return;
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, inKillAnimation);
        if (player == null) return;
        // A touch during the lunge kills at once in this stub. The game's dog first grabs the
        // player and plays a kill animation.
        player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
    }
}

// Hoarding bug: a player hanging around annoys it; annoyed long enough it gets angry, chases
// (state 2) and bites.
public class HoarderBugAI : EnemyAI
{
    public PlayerControllerB angryAtPlayer;
    public PlayerControllerB watchingPlayer;
    public float angryTimer;
    private float annoyanceMeter;
    private float timeSinceHittingPlayer;
    public float watchRange = 8f;

    public bool IsHoarderBugAngry()
    {
        return angryTimer > 0f && angryAtPlayer != null;
    }

    public override void Update()
    {
        base.Update();
        timeSinceHittingPlayer += Time.deltaTime;
        if (angryTimer > 0f)
        {
            angryTimer -= Time.deltaTime;
            if (angryTimer <= 0f) { angryTimer = 0f; angryAtPlayer = null; }
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead) return;
        watchingPlayer = EnemyAI.ClosestPlayer(transform.position, watchRange);
        annoyanceMeter = watchingPlayer != null
            ? annoyanceMeter + AIIntervalTime
            : Mathf.Max(0f, annoyanceMeter - AIIntervalTime);
        if (annoyanceMeter > 2.5f && watchingPlayer != null)
        {
            angryAtPlayer = watchingPlayer;
            angryTimer = Mathf.Max(angryTimer, 10f);
        }
        if (IsHoarderBugAngry())
        {
            targetPlayer = angryAtPlayer;
            if (currentBehaviourStateIndex != 2) SwitchToBehaviourState(2);
        }
        else if (currentBehaviourStateIndex == 2)
        {
            targetPlayer = null;
            SwitchToBehaviourState(1);
        }
    }

    // Bites while chasing, at most twice a second.
    public override void OnCollideWithPlayer(Collider other)
    {
        if (currentBehaviourStateIndex != 2 || timeSinceHittingPlayer < 0.5f) return;
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);
        if (player == null) return;
        timeSinceHittingPlayer = 0f;
        player.DamagePlayer(30, true, true, CauseOfDeath.Mauling);
    }
}

// Spore lizard: keeps its distance from the closest player it sees (state 1) and puffs when one
// comes close (state 2).
public class PufferAI : EnemyAI
{
    private PlayerControllerB closestSeenPlayer;
    public float seeRange = 15f;
    public float puffRange = 4f;

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead) return;
        closestSeenPlayer = null;
        float best = seeRange;
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d <= best) { best = d; closestSeenPlayer = p; }
            }
        int state = closestSeenPlayer == null ? 0 : best <= puffRange ? 2 : 1;
        if (state != currentBehaviourStateIndex) SwitchToBehaviourState(state);
    }
}

// Snare flea: clings to a player's head and hurts them until it is hurt itself.
public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    private float timeSinceDamage;

    public override void Update()
    {
        base.Update();
        if (clingingToPlayer == null || isEnemyDead) return;
        if (clingingToPlayer.isPlayerDead) { StopClingingToPlayer(); return; }
        timeSinceDamage += Time.deltaTime;
        if (timeSinceDamage >= 1f)
        {
            timeSinceDamage = 0f;
            clingingToPlayer.DamagePlayer(10, true, true, CauseOfDeath.Suffocation);
        }
    }

    public void ClingToPlayer(PlayerControllerB player)
    {
        clingingToPlayer = player;
        timeSinceDamage = 0f;
        SwitchToBehaviourState(3);
    }

    // Being hurt makes it let go.
    public override void ReactBehaviourToBeingHurt()
    {
        if (clingingToPlayer != null) StopClingingToPlayer();
    }

    private void StopClingingToPlayer()
    {
        clingingToPlayer = null;
        SwitchToBehaviourState(0);
    }
}

// Hygrodere: hurts whoever stays in it, unless it is tamed for the moment.
public class BlobAI : EnemyAI
{
    private float tamedTimer;
    private float timeSinceHittingPlayer;

    public override void Update()
    {
        base.Update();
        if (tamedTimer > 0f) tamedTimer = Mathf.Max(0f, tamedTimer - Time.deltaTime);
        timeSinceHittingPlayer += Time.deltaTime;
    }

    public void OnTriggerStay(Collider other)
    {
        if (tamedTimer > 0f || timeSinceHittingPlayer < 0.25f) return;
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);
        if (player == null) return;
        timeSinceHittingPlayer = 0f;
        player.DamagePlayer(35, true, true, CauseOfDeath.Unknown);
    }
}

// One player's infection from the cadaver growth; both meters run 0 to 1.
[System.Serializable]
public class PlayerInfection
{
    public bool infected;
    public float infectionMeter;
    public float burstMeter;
}

// Cadaver growth: the infections of the players, indexed by player, growing with time.
public class CadaverGrowthAI : EnemyAI
{
    public PlayerInfection[] playerInfections = new PlayerInfection[0];
    // Meter growth per second.
    public float infectionSpeed = 0.01f;
    public float burstSpeed = 0.005f;

    private void Start()
    {
        StartOfRound round = StartOfRound.Instance;
        int n = round != null && round.allPlayerScripts != null ? round.allPlayerScripts.Length : 4;
        if (playerInfections == null || playerInfections.Length < n)
        {
            var infections = new PlayerInfection[n];
            for (int i = 0; i < n; i++)
                infections[i] = playerInfections != null && i < playerInfections.Length && playerInfections[i] != null
                    ? playerInfections[i] : new PlayerInfection();
            playerInfections = infections;
        }
    }

    public override void Update()
    {
        base.Update();
        ProgressPlayerInfections();
    }

    private void ProgressPlayerInfections()
    {
        if (playerInfections == null) return;
        foreach (PlayerInfection infection in playerInfections)
        {
            if (infection == null || !infection.infected) continue;
            infection.infectionMeter = Mathf.Min(1f, infection.infectionMeter + infectionSpeed * Time.deltaTime);
            infection.burstMeter = Mathf.Min(1f, infection.burstMeter + burstSpeed * Time.deltaTime);
        }
    }
}
