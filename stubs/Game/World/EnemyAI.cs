// Stand-in for the game's enemy base: type data, health, stuns, hits, player contact and the
// timed AI step, plus the grab/release bookkeeping the grabbing enemies share.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

// Something a melee swing or a web-breaking hit can land on.
public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

// What kind of enemy this is.
public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public bool canBeStunned = true;
    public bool canDie = true;
    // A stun of t seconds lasts t * stunTimeMultiplier.
    public float stunTimeMultiplier = 1f;
}

public class EnemyAI : NetworkBehaviour, IHittable
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public int enemyHP = 3;
    // Seconds of stun left.
    public float stunNormalizedTimer;
    // While above 0, a new stun does not take.
    public float postStunInvincibilityTimer;
    public PlayerControllerB stunnedByPlayer;
    public PlayerControllerB targetPlayer;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public bool inSpecialAnimation;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public float AIIntervalTime = 0.2f;
    public Vector3 lastNoisePosition;
    public float lastNoiseLoudness;
    private float nextAIInterval;

    public virtual void Awake()
    {
        // The enemy prefabs carry a network object (spawned by whoever spawns the enemy) and a
        // navigation agent.
        if (GetComponent<NetworkObject>() == null) gameObject.AddComponent<NetworkObject>();
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (agent == null) agent = gameObject.AddComponent<NavMeshAgent>();
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
            if (stunNormalizedTimer <= 0f) { stunnedByPlayer = null; postStunInvincibilityTimer = 0.5f; }
            return;
        }
        if (postStunInvincibilityTimer > 0f) postStunInvincibilityTimer -= Time.deltaTime;
        // The owner runs the AI step on its interval.
        if (IsOwner && Time.time >= nextAIInterval)
        {
            nextAIInterval = Time.time + AIIntervalTime;
            DoAIInterval();
        }
    }

    // The enemy's decisions, run by its owner every AIIntervalTime seconds.
    public virtual void DoAIInterval() { }

    public void SwitchToBehaviourState(int stateIndex)
    {
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        if (!setToStunned) { stunNormalizedTimer = 0f; stunnedByPlayer = null; return; }
        if (postStunInvincibilityTimer > 0f) return;
        stunNormalizedTimer = setToStunTime * enemyType.stunTimeMultiplier;
        stunnedByPlayer = setStunnedByPlayer;
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie) { KillEnemy(); return; }
        ReactBehaviourToBeingHurt();
    }

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }

    public virtual void ReactBehaviourToBeingHurt() { }

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
        LetGoOfPlayer();
        if (creatureAnimator != null) creatureAnimator.SetBool("Dead", true);
        if (destroy) Destroy(gameObject);
    }

    // The player on this collider when this enemy can touch them: both alive, the player in
    // control, the enemy neither stunned nor mid-kill.
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f || other == null) return null;
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || player.isPlayerDead || !player.isPlayerControlled) return null;
        return player;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        lastNoisePosition = noisePosition;
        lastNoiseLoudness = noiseLoudness;
    }

    // ---- shared by the enemies that grab a player ----

    protected static PlayerControllerB PlayerAt(int playerId)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null || playerId < 0 || playerId >= round.allPlayerScripts.Length) return null;
        return round.allPlayerScripts[playerId];
    }

    protected void GrabPlayer(PlayerControllerB player)
    {
        inSpecialAnimationWithPlayer = player;
        inSpecialAnimation = true;
        player.inAnimationWithEnemy = this;
        player.inSpecialInteractAnimation = true;
    }

    protected void LetGoOfPlayer()
    {
        PlayerControllerB player = inSpecialAnimationWithPlayer;
        // A kill already cleared the player's side.
        if (player != null && (player.inAnimationWithEnemy == this || player.inAnimationWithEnemy == null))
        {
            player.inAnimationWithEnemy = null;
            player.inSpecialInteractAnimation = false;
        }
        inSpecialAnimationWithPlayer = null;
        inSpecialAnimation = false;
    }

    // The closest living player within range of a point.
    internal static PlayerControllerB ClosestPlayer(Vector3 at, float range)
    {
        PlayerControllerB best = null;
        float bestDistance = range;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return null;
        foreach (PlayerControllerB p in round.allPlayerScripts)
        {
            if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
            float d = Vector3.Distance(at, p.transform.position);
            if (d <= bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }
}
