/*
 * Each frame, keeps a target or picks the nearest enemy Health within Range on the opposing team's
 * layer, then hits it whenever the cooldown runs out. InCombat lets UnitMover hold still while a
 * target is held.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(AttackStats), typeof(Team))]
public class UnitCombat : MonoBehaviour
{
    private AttackStats stats;
    private Team team;
    private Health target;
    private float cooldownRemaining = 0f;
    public bool InCombat => target != null;

    private void Awake()
    {
        stats = GetComponent<AttackStats>();
        team = GetComponent<Team>();
    }

    private void Update()
    {
        // A held target is kept until it is destroyed or out of range, and only then is a new
        // search run.
        if (target == null || !IsInRange(target.transform))
        {
            target = FindNearestEnemy();
        }

        if (target != null)
        {
            // The cooldown only runs while a target is held, and += keeps any overshoot: with
            // Cooldown 1 and remaining at -0.2, the next hit comes 0.8 s later. Because it starts
            // at 0, the first hit lands on the first frame with a target.
            cooldownRemaining -= Time.deltaTime;
            if (cooldownRemaining <= 0)
            {
                target.TakeDamage(stats.Damage);
                cooldownRemaining += stats.Cooldown;
            }
        }
    }

    private bool IsInRange(Transform t)
    {
        return Vector3.Distance(transform.position, t.position) <= stats.Range;
    }

    private Health FindNearestEnemy()
    {
        // The mask is 1 shifted by the enemy layer index: team A hunts TeamB, and any other id
        // hunts TeamA.
        int enemyMask = 1 << (team.Id == TeamID.A
            ? LayerMask.NameToLayer("TeamB")
            : LayerMask.NameToLayer("TeamA"));

        Collider[] candidates = Physics.OverlapSphere(transform.position, stats.Range, enemyMask);
        Health nearest = null;
        float nearestDist = float.MaxValue;

        foreach (Collider c in candidates)
        {
            float d = Vector3.Distance(transform.position, c.transform.position);
            // A collider without Health is not a target, so it cannot hide a real enemy behind it.
            Health health = c.GetComponent<Health>();
            if (health != null && d < nearestDist)
            {
                nearest = health;
                nearestDist = d;
            }
        }

        return nearest;
    }
}
