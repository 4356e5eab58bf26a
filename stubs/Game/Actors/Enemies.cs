// Game stand-in: enemies (EnemyAI, CrawlerAI, MaskedPlayerEnemy, EnemyAICollisionDetect, IHittable). A plain stand-in, not the game.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Something a hit (a shovel, a ram) can land on.</summary>
public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

/// <summary>
/// An enemy. State 0 waits; in state 1 (or after SetMovingTowardsTargetPlayer) it hunts: it walks to its
/// target (the nearest living player by default) with its NavMeshAgent and, once close, OnCollideWithPlayer.
/// Hits take enemyHP; at 0 it dies (KillEnemy).
/// </summary>
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3, currentBehaviourStateIndex;
    public bool isEnemyDead, isOutside, movingTowardsTargetPlayer;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;
    public float stunNormalizedTimer;
    float nextAttack;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>() ?? gameObject.AddComponent<NavMeshAgent>();
        agent.speed = 5f;
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) { stunNormalizedTimer -= Time.deltaTime; return; }
        if (currentBehaviourStateIndex == 0 && !movingTowardsTargetPlayer) return;
        if (targetPlayer == null || targetPlayer.isPlayerDead) targetPlayer = NearestPlayer();
        if (targetPlayer == null) return;
        Vector3 to = targetPlayer.transform.position;
        if (Vector3.Distance(transform.position, to) < 1.5f) { OnCollideWithPlayer(targetPlayer.thisController); to = transform.position; }
        if (agent != null && agent.isOnNavMesh) agent.SetDestination(to);
        else transform.position = Vector3.MoveTowards(transform.position, to, 5f * Time.deltaTime);
    }

    PlayerControllerB NearestPlayer()
    {
        PlayerControllerB best = null;
        float range = float.MaxValue;
        foreach (PlayerControllerB p in StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : new PlayerControllerB[0])
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, transform.position) < range)
            {
                range = Vector3.Distance(p.transform.position, transform.position);
                best = p;
            }
        return best;
    }

    /// <summary>Touching a player: nothing by default.</summary>
    public virtual void OnCollideWithPlayer(Collider other) { }

    /// <summary>Hurts the touched player at most once a second.</summary>
    protected void Bite(Collider other, int damage)
    {
        PlayerControllerB p = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (p == null || p.isPlayerDead || Time.time < nextAttack) return;
        nextAttack = Time.time + 1f;
        p.DamagePlayer(damage, true, true, CauseOfDeath.Mauling);
    }

    public void SetEnemyOutside(bool outside = false) => isOutside = outside;

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = playerScript != null;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    /// <summary>Dies, unless its kind cannot die (then only destroying removes it).</summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (isEnemyDead || (!overrideDestroy && enemyType != null && !enemyType.canDie)) return;
        KillEnemyServerRpc(overrideDestroy);
    }

    /// <summary>Server: kills the enemy, and with destroy also removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyServerRpc(bool destroy)
    {
        if (!isEnemyDead) KillEnemy(destroy);
        if (!destroy) return;
        if (NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn();
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
    }
}

/// <summary>The fast biter.</summary>
public class CrawlerAI : EnemyAI
{
    public override void OnCollideWithPlayer(Collider other) => Bite(other, 40);
}

/// <summary>Looks like the player it mimics (hidden from that player while they live); hunts in state 1.</summary>
public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public bool allowSpawningWithoutPlayer;
    public int suitId;

    public override void OnCollideWithPlayer(Collider other)
    {
        if (currentBehaviourStateIndex == 1) Bite(other, 30);
    }

    public void SetSuit(int suitId) => this.suitId = suitId;

    public void SetVisibilityOfMaskedEnemy()
    {
        bool show = mimickingPlayer == null || mimickingPlayer.isPlayerDead || !mimickingPlayer.IsOwner;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = show;
    }
}

/// <summary>An enemy's hit box: hits land on its main script.</summary>
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}
