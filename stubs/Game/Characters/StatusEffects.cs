// Stand-in for the game's status effects: SEMan, StatusEffect, SE_Stats, SE_Burning, and the stable string hash (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same string gives the same number on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different string hash, so the numbers here
            // differ from the game's for the same name, and hashes the game has saved or sent
            // won't match these.
            int h = (int)2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    // Adds a copy of ObjectDB's effect; one already running is returned (its time reset when asked).
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // Advances every effect; those whose time to live has run out end.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!m_statusEffects.Contains(se)) continue;
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && m_statusEffects.Remove(se)) se.Stop();
        }
    }

    public float GetSpeedModifier()
    {
        float sum = 0f;
        foreach (StatusEffect se in m_statusEffects) if (se is SE_Stats s) sum += s.m_speedModifier;
        return sum;
    }

    public float GetFallDamageModifier()
    {
        float sum = 0f;
        foreach (StatusEffect se in m_statusEffects) if (se is SE_Stats s) sum += s.m_fallDamageModifier;
        return sum;
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    // Objects shown on the character while the effect lasts.
    public GameObject[] m_startEffectPrefabs = new GameObject[0];

    protected Character m_character;
    protected float m_time;
    private GameObject[] m_startEffectInstances;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffectInstances = new GameObject[m_startEffectPrefabs.Length];
        for (int i = 0; i < m_startEffectPrefabs.Length; i++)
            if (m_startEffectPrefabs[i] != null && character != null)
                m_startEffectInstances[i] = Instantiate(m_startEffectPrefabs[i], character.transform, false);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void Stop()
    {
        if (m_startEffectInstances == null) return;
        foreach (GameObject go in m_startEffectInstances) if (go != null) Destroy(go);
        m_startEffectInstances = null;
    }

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        copy.m_startEffectInstances = null;
        copy.m_time = 0f;
        return copy;
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_fallDamageModifier;
    public float m_maxMaxFallSpeed;
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
}

// Burns the character: fire damage every damage interval while it lasts.
public partial class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_fireDamagePerHit = 2f;

    private float m_damageTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_damageTimer = 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_damageTimer += dt;
        if (m_damageTimer < m_damageInterval || m_character == null || m_character.IsDead()) return;
        m_damageTimer -= m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage.m_fire = m_fireDamagePerHit;
        hit.m_hitType = HitData.HitType.Burning;
        hit.m_point = m_character.GetCenterPoint();
        m_character.Damage(hit);
    }
}
