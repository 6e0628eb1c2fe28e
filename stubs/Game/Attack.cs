// Stand-in for the game's attacks: a weapon's melee or area swing, and a projectile in flight.
using System;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    /// <summary>How far up or down the swing may follow the look direction, in degrees.</summary>
    public float m_maxYAngle;
    public float m_attackStamina = 20f;
    public float m_damage = 10f;
    /// <summary>Also hits characters that are not enemies of the attacker.</summary>
    public bool m_hitFriendly;
    public Humanoid m_character;

    /// <summary>The swing leaves the character along its look direction, the pitch held within m_maxYAngle.</summary>
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character.transform;
        Vector3 look = m_character is Player p ? p.GetLookDir() : m_character.transform.forward;
        Vector3 flat = new Vector3(look.x, 0f, look.z).normalized;
        float pitch = Mathf.Clamp(Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * 57.29578f, -m_maxYAngle, m_maxYAngle);
        attackDir = (flat * Mathf.Cos(pitch * ((float)Math.PI / 180f)) + Vector3.up * Mathf.Sin(pitch * ((float)Math.PI / 180f))).normalized;
    }

    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir);
        foreach (RaycastHit h in Physics.SphereCastAll(originJoint.position, 0.3f, attackDir, m_attackRange, ~0))
        {
            Vector3 to = h.point - originJoint.position;
            if (Vector3.Angle(new Vector3(attackDir.x, 0f, attackDir.z), new Vector3(to.x, 0f, to.z)) <= m_attackAngle * 0.5f)
                Hit(h.collider, h.point, attackDir);
        }
    }

    public void DoAreaAttack()
    {
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackRange * 0.5f;
        foreach (Collider c in Physics.OverlapSphere(center, m_attackRange, ~0))
            Hit(c, c.ClosestPointOnBounds(center), (c.transform.position - center).normalized);
    }

    private void Hit(Collider collider, Vector3 point, Vector3 dir)
    {
        // Only characters take the hit in this stub; in the game a swing also damages other
        // destructible things such as trees, rocks and built pieces.
        Character target = collider.GetComponentInParent<Character>();
        if (target == null || target == m_character || target.IsDead()) return;
        if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, target)) return;
        var hit = new HitData { m_point = point, m_dir = dir, m_hitCollider = collider, m_attacker = m_character };
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.m_damage.m_damage = m_damage;
        target.Damage(hit);
    }
}

public partial class Projectile : MonoBehaviour
{
    /// <summary>Also hits characters that are not enemies of the owner.</summary>
    public bool m_hitFriendly;
    /// <summary>A friendly character it hits stops it but takes no damage.</summary>
    public bool m_noDamageFriendly = true;
    public float m_ttl = 4f;
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_damage;

    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData ?? new HitData();
        m_damage.m_attacker = owner;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Destroy(gameObject); return; }
        Vector3 step = m_vel * dt;
        foreach (RaycastHit h in Physics.SphereCastAll(transform.position, 0.1f, step, step.magnitude, ~0))
        {
            Character target = h.collider.GetComponentInParent<Character>();
            if (target == null || target == m_owner || target.IsDead()) continue;
            bool friendly = m_owner != null && !BaseAI.IsEnemy(m_owner, target);
            if (friendly && !m_hitFriendly) continue;
            if (!(friendly && m_noDamageFriendly))
            {
                HitData hit = m_damage.Clone();
                hit.m_point = h.point;
                hit.m_dir = m_vel.normalized;
                hit.m_hitCollider = h.collider;
                target.Damage(hit);
            }
            Destroy(gameObject);
            return;
        }
        // Flies in a straight line with no gravity and passes through everything but characters,
        // unlike the game's projectiles, which can fall under gravity and stop on terrain and
        // objects.
        transform.position += step;
    }
}
