// Stand-in for the game's damageable and working world objects: rocks, trees, building pieces, Smelter, Ship, Plant, SlowUpdate (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A hit below the object's tool tier does nothing; otherwise its total damage wears the object down.
internal static class WearRule
{
    internal static bool Hit(ref float damageTaken, float health, HitData hit, int minToolTier)
    {
        if (hit == null || damageTaken >= health || hit.m_toolTier < minToolTier) return false;
        damageTaken += hit.GetTotalDamage();
        return damageTaken >= health;
    }
}

public partial class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    private float m_damageTaken;

    public float GetHealth() => Mathf.Max(0f, m_health - m_damageTaken);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (WearRule.Hit(ref m_damageTaken, m_health, hit, m_minToolTier)) Destroy(gameObject);
    }
}

// A rock of several parts: each collider below it has its own health and breaks off on its own.
public partial class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    private readonly Dictionary<Collider, float> m_damageTaken = new Dictionary<Collider, float>();

    public float GetAreaHealth(Collider area) =>
        Mathf.Max(0f, m_health - (m_damageTaken.TryGetValue(area, out float taken) ? taken : 0f));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        Collider area = hit?.m_hitCollider;
        if (area == null || !area.transform.IsChildOf(transform)) return;
        m_damageTaken.TryGetValue(area, out float taken);
        bool broken = WearRule.Hit(ref taken, m_health, hit, m_minToolTier);
        m_damageTaken[area] = taken;
        if (!broken) return;
        area.enabled = false;
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
            if (GetAreaHealth(c) > 0f) return;
        Destroy(gameObject);
    }
}

public partial class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    private float m_damageTaken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (WearRule.Hit(ref m_damageTaken, m_health, hit, m_minToolTier)) Destroy(gameObject);
    }
}

public partial class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    private float m_damageTaken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (WearRule.Hit(ref m_damageTaken, m_health, hit, m_minToolTier)) Destroy(gameObject);
    }
}

public partial class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    private float m_damageTaken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (WearRule.Hit(ref m_damageTaken, m_health, hit, m_minToolTier)) Destroy(gameObject);
    }
}

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    private float m_damageTaken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (WearRule.Hit(ref m_damageTaken, m_health, hit, 0)) Destroy(gameObject);
    }
}

// Turns queued ore into metal, one piece per m_secPerProduct of world time.
public partial class Smelter : MonoBehaviour
{
    public float m_secPerProduct = 30f;
    public int m_maxOre = 10;

    private int m_queuedOre;
    private int m_processed;
    private double m_progress;
    private double m_lastTime;

    private void Awake() => m_lastTime = NetTime();

    private void Update()
    {
        double dt = GetDeltaTime();
        if (m_queuedOre <= 0)
        {
            m_progress = 0;
            return;
        }
        m_progress += dt;
        while (m_progress >= m_secPerProduct && m_queuedOre > 0)
        {
            m_progress -= m_secPerProduct;
            m_queuedOre--;
            m_processed++;
        }
    }

    // World seconds since the last call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetDeltaTime()
    {
        double now = NetTime();
        double dt = now - m_lastTime;
        m_lastTime = now;
        return dt;
    }

    private static double NetTime() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetProcessedCount() => m_processed;

    // Host control: returns how many were taken.
    public int AddOre(int count)
    {
        int taken = Mathf.Clamp(count, 0, m_maxOre - m_queuedOre);
        m_queuedOre += taken;
        return taken;
    }
}

// A ship; the player steering it is set on the player (Player.SetControlledShip).
public partial class Ship : MonoBehaviour
{
}

// Calls SUpdate every frame on the objects that need a periodic update.
public partial class SlowUpdate : MonoBehaviour
{
    private void Update() => SUpdate();

    public virtual void SUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
    }
}

// A planted crop: the ZDO keeps its plant time; it is grown once its grow time has passed.
public partial class Plant : SlowUpdate
{
    public float m_growTime = 4000f;

    private ZNetView m_nview;
    private bool m_grown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        if (m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    private float GetGrowTime() => m_growTime;

    private double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return 0.0;
        System.DateTime now = ZNet.instance.GetTime();
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, now.Ticks);
        return (now - new System.DateTime(planted)).TotalSeconds;
    }

    public override void SUpdate()
    {
        if (!m_grown && m_nview != null && m_nview.IsValid() && TimeSincePlanted() >= GetGrowTime()) m_grown = true;
    }

    public bool IsGrown() => m_grown;
}
