using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// Marks the masked enemy that takes the place of a player whose last bulb failed. It starts
/// angry: it hunts at once instead of first roaming as a look-alike.
/// </summary>
internal sealed class AngryBulbMimic : MonoBehaviour
{
    private void Start()
    {
        MaskedPlayerEnemy masked = GetComponent<MaskedPlayerEnemy>();
        if (masked != null && masked.IsOwner && !masked.isEnemyDead && masked.currentBehaviourStateIndex == 0)
            masked.SwitchToBehaviourState(1);
    }
}
