// Stand-in for the game's combat classes: HitData, Skills, IDestructible, BaseAI, MonsterAI, Tameable, Projectile (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public partial class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows
    }
}

public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Impact, Self, Structural }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_ranged;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_toolTier;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;

    protected Character m_character;
    private bool m_alerted;
    private Vector3 m_moveDir;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    protected virtual void Update()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null || m_character.IsDead()) return;
        float dt = Time.deltaTime;
        UpdateAI(dt);
        if (m_moveDir.sqrMagnitude > 0f && !m_character.IsStaggering()) transform.position += m_moveDir * dt;
    }

    public virtual bool UpdateAI(float dt) => false;

    // Different factions are enemies, except animals; a tamed creature sides with the players.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return true;
    }

    // Seen within view range, and (unless alerted) inside the view cone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool passiveAggresive, Character target)
    {
        // Only distance and the view cone count here. The game's version also casts a ray from the
        // eye point, so that something blocking the way hides the target.
        if (me == null || target == null) return false;
        Vector3 toTarget = target.GetCenterPoint() - eyePoint;
        if (toTarget.magnitude > viewRange) return false;
        if (alerted) return true;
        Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
        Vector3 forward = new Vector3(me.forward.x, 0f, me.forward.z);
        return flat.sqrMagnitude < 0.0001f || Vector3.Angle(forward, flat) <= viewAngle * 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        // Only the distance to the target counts here. The game also limits hearing to the
        // target's own noise range.
        if (me == null || target == null) return false;
        return Vector3.Distance(me.position, target.transform.position) <= hearRange;
    }

    public bool CanSeeTarget(Character target) =>
        CanSeeTarget(transform, transform.position + Vector3.up * 1.5f, m_viewRange, m_viewAngle, m_alerted, false, target);

    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);

    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;
    public void StopMoving() => m_moveDir = Vector3.zero;

    public void LookAt(Vector3 point)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(d.normalized);
    }

    // Walks or runs along a direction on the ground plane from the next frame on.
    protected void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            StopMoving();
            return;
        }
        m_moveDir = dir.normalized * (run ? m_runSpeed : m_walkSpeed);
        LookAt(transform.position + dir);
    }
}

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    public float m_attackDamage = 10f;

    private Character m_targetCreature;
    private float m_attackTimer;

    // Hunts the nearest enemy it can see or hear, walks up to it and strikes it every attack interval.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || (!CanSeeTarget(m_targetCreature) && !CanHearTarget(m_targetCreature))))
            m_targetCreature = null;
        if (m_targetCreature == null)
        {
            m_targetCreature = FindTarget();
            m_attackTimer = m_attackInterval;
        }
        if (m_targetCreature == null)
        {
            SetAlerted(false);
            StopMoving();
            return true;
        }
        SetAlerted(true);
        Vector3 toTarget = m_targetCreature.transform.position - transform.position;
        if (toTarget.magnitude > m_attackRange)
        {
            MoveTowards(toTarget, true);
            return true;
        }
        StopMoving();
        LookAt(m_targetCreature.transform.position);
        m_attackTimer -= dt;
        if (m_attackTimer <= 0f)
        {
            m_attackTimer = m_attackInterval;
            Attack(m_targetCreature);
        }
        return true;
    }

    // Runs away from a point.
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        MoveTowards(away.sqrMagnitude > 0.0001f ? away : transform.forward, true);
        return true;
    }

    private Character FindTarget()
    {
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            if (!CanSeeTarget(c) && !CanHearTarget(c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    private void Attack(Character target)
    {
        HitData hit = new HitData();
        hit.m_damage.m_slash = m_attackDamage;
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = (target.transform.position - transform.position).normalized;
        hit.m_hitType = target is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}

public partial class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;

    private ZNetView m_nview;
    private MonsterAI m_monsterAI;
    private Character m_character;
    private float m_levelUpTime;

    private void Awake() => FindParts();

    private void Update()
    {
        FindParts();
        if (IsTamed()) m_levelUpTime += Time.deltaTime;
    }

    private void FindParts()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_monsterAI == null) m_monsterAI = GetComponent<MonsterAI>();
        if (m_character == null) m_character = GetComponent<Character>();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    // Share of the taming time still to go, from the ZDO (1 when untouched).
    public float GetTameProgressLeft()
    {
        if (m_nview == null || !m_nview.IsValid() || m_tamingTime <= 0f) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) / m_tamingTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string name = m_character != null ? m_character.GetHoverName() : gameObject.name;
        if (IsTamed()) return name + " ( Tame )";
        float left = GetTameProgressLeft();
        if (left < 1f) return name + $" ( Taming {Mathf.RoundToInt((1f - left) * 100f)}% )";
        return name + " ( Wild )";
    }

    // A tamed creature is petted; a wild one does nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || !IsTamed()) return false;
        if (user is Player player) player.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " loves you.");
        return true;
    }

    private void ResetLevelUp() => m_levelUpTime = 0f;
}

public partial class Projectile : MonoBehaviour
{
    public float m_gravity = 5f;
    public float m_rayRadius = 0.2f;
    public float m_stayTime = 1f;

    private Character m_owner;
    private Vector3 m_vel;
    private float m_hitNoise;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;
    private float m_ttl = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity.normalized);
    }

    // Flies along its velocity, hitting colliders, the ground or the water on the way; gone when its time runs out.
    private void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 0.25f));
        for (int i = 1; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
            if (CheckHit(p)) return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel.normalized);
    }

    private bool CheckHit(Vector3 p)
    {
        foreach (Collider col in Physics.OverlapSphere(p, m_rayRadius, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (col.transform.IsChildOf(transform)) continue;
            if (m_owner != null && col.transform.IsChildOf(m_owner.transform)) continue;
            OnHit(col, col.bounds.ClosestPoint(p), false, -m_vel.normalized);
            return true;
        }
        if (ZoneSystem.instance == null) return false;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        float water = ZoneSystem.instance.m_waterLevel;
        if (p.y <= water && transform.position.y > water && water > ground)
        {
            OnHit(null, new Vector3(p.x, water, p.z), true, Vector3.up);
            return true;
        }
        if (p.y <= ground)
        {
            OnHit(null, new Vector3(p.x, ground, p.z), false, Vector3.up);
            return true;
        }
        return false;
    }

    // Damages what it hit (its owner excepted), then stays a moment before it goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        transform.position = hitPoint;
        IDestructible target = collider != null ? collider.GetComponentInParent<IDestructible>() : null;
        if (!water && target != null && !(target is Character c && c == m_owner))
        {
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_hitCollider = collider;
            hit.m_ranged = true;
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        Destroy(gameObject, m_stayTime);
    }
}
