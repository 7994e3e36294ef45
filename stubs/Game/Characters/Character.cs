// Stand-in for the game's Character, Humanoid and VisEquipment classes (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, MistlandsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 100f;
    public GameObject m_visual;
    // A blow whose damage × stagger multiplier reaches this share of max health staggers.
    public float m_staggerDamageFactor = 0.3f;
    public float m_staggerTime = 1f;

    protected SEMan m_seman;
    private float m_damageTaken;
    private bool m_dead;
    private bool m_tamed;
    private bool m_inCutscene;
    private float m_staggerTimer;
    private HitData m_lastHit;
    private float m_maxAirAltitude;
    private bool m_airborne;
    private Vector3 m_lastPosition;
    private Vector3 m_velocity;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_maxAirAltitude = transform.position.y;
        m_lastPosition = transform.position;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_seman.Update(dt);
        if (!m_dead) UpdateGroundContact();
        if (dt > 0f) m_velocity = (transform.position - m_lastPosition) / dt;
        m_lastPosition = transform.position;
        // The dead leave the world one frame after dying; a player stays for its respawn.
        if (m_dead && !(this is Player)) Destroy(gameObject);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public float GetMaxHealth() => m_health;
    public float GetHealth() => Mathf.Clamp(m_health - m_damageTaken, 0f, m_health);
    public bool IsDead() => m_dead;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public SEMan GetSEMan() => m_seman;
    public virtual bool IsTeleporting() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public Vector3 GetVelocity() => m_velocity;
    public GameObject GetVisual() => m_visual != null ? m_visual : gameObject;
    public Collider GetCollider() => GetComponent<Collider>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool InCutscene() => m_inCutscene;

    public Vector3 GetCenterPoint()
    {
        Collider col = GetCollider();
        if (col != null && col.bounds.size.sqrMagnitude > 0f) return col.bounds.center;
        return transform.position + Vector3.up;
    }

    public void SetHealth(float health)
    {
        if (m_dead) return;
        m_damageTaken = m_health - Mathf.Clamp(health, 0f, m_health);
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>
    /// The showText argument is ignored here. The game uses it to decide whether to show the healed
    /// amount as floating text over the character.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (!m_dead && hp > 0f) SetHealth(GetHealth() + hp);
    }

    // Runs the hit through the damage pipeline, which calls ApplyDamage.
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        VikingLib.Combat.DamagePipeline.Process(this, hit, ApplyDamage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_damageTaken += damage;
        if (hit.m_damage.m_fire > 0f && hit.m_hitType != HitData.HitType.Burning)
            m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true);
        if (GetHealth() <= 0f)
        {
            OnDeath();
            return;
        }
        if (hit.m_pushForce > 0f)
        {
            // No physics: a push moves the character a tenth of its force away, on the ground plane.
            Vector3 push = new Vector3(hit.m_dir.x, 0f, hit.m_dir.z);
            if (push.sqrMagnitude > 0.0001f) transform.position += push.normalized * hit.m_pushForce * 0.1f;
        }
        if (hit.GetAttacker() != null && damage * hit.m_staggerMultiplier >= GetMaxHealth() * m_staggerDamageFactor) Stagger(hit.m_dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_damageTaken = m_health;
        m_staggerTimer = 0f;
    }

    /// <summary>
    /// The forceDirection argument is ignored, and only the timer is set. The game also turns the
    /// character to face against that direction and plays a stagger animation.
    /// </summary>
    public void Stagger(Vector3 forceDirection)
    {
        if (!m_dead) m_staggerTimer = m_staggerTime;
    }

    // On the ground: at most half a metre above the terrain or the water surface.
    public bool IsOnGround()
    {
        if (ZoneSystem.instance == null) return true;
        Vector3 p = transform.position;
        float surface = Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), ZoneSystem.instance.m_waterLevel);
        return p.y <= surface + 0.5f;
    }

    protected void ResetFallHeight()
    {
        m_maxAirAltitude = transform.position.y;
        m_airborne = false;
    }

    // Landing after a drop of more than 4 m hurts: 100 damage at 20 m, scaled by the fall damage modifiers.
    private void UpdateGroundContact()
    {
        float y = transform.position.y;
        if (!IsOnGround())
        {
            m_airborne = true;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        float fall = m_maxAirAltitude - y;
        bool landed = m_airborne;
        m_airborne = false;
        m_maxAirAltitude = y;
        if (!landed || fall <= 4f) return;
        float damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f * Mathf.Max(0f, 1f + m_seman.GetFallDamageModifier());
        if (damage <= 0f) return;
        HitData hit = new HitData();
        hit.m_damage.m_damage = damage;
        hit.m_point = transform.position;
        hit.m_dir = Vector3.down;
        hit.m_hitType = HitData.HitType.Fall;
        Damage(hit);
    }

    // Host control.
    public void SetMaxHealth(float health) => m_health = health;
    public void SetInCutscene(bool inCutscene) => m_inCutscene = inCutscene;
}

public partial class Humanoid : Character
{
    private static readonly ItemDrop.ItemData s_unarmed = new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "Unarmed",
            m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
            m_skillType = Skills.SkillType.Unarmed
        }
    };

    protected Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_shoulderItem;
    private ItemDrop.ItemData m_utilityItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public Inventory GetInventory() => m_inventory;

    // The right-hand weapon, else a bow in the left hand, else the bare fists.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return s_unarmed;
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                SetSlot(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                SetSlot(ref m_rightItem, item);
                SetSlot(ref m_leftItem, null);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                SetSlot(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                SetSlot(ref m_leftItem, item);
                SetSlot(ref m_rightItem, null);
                break;
            case ItemDrop.ItemData.ItemType.Helmet: SetSlot(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: SetSlot(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: SetSlot(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: SetSlot(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: SetSlot(ref m_utilityItem, item); break;
            default: return false;
        }
        UpdateVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_rightItem == item) SetSlot(ref m_rightItem, null);
        if (m_leftItem == item) SetSlot(ref m_leftItem, null);
        if (m_helmetItem == item) SetSlot(ref m_helmetItem, null);
        if (m_chestItem == item) SetSlot(ref m_chestItem, null);
        if (m_legItem == item) SetSlot(ref m_legItem, null);
        if (m_shoulderItem == item) SetSlot(ref m_shoulderItem, null);
        if (m_utilityItem == item) SetSlot(ref m_utilityItem, null);
        UpdateVisEquipment();
    }

    private static void SetSlot(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }

    // Items that left the inventory are unequipped.
    protected virtual void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
            if (item != null && !m_inventory.ContainsItem(item)) UnequipItem(item);
    }

    private void UpdateVisEquipment()
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis == null) return;
        vis.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        vis.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
    }
}

// Holds the objects shown in the character's hands (empty objects named after the item).
public partial class VisEquipment : MonoBehaviour
{
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private string m_rightItem = "";
    private string m_leftItem = "";

    public void SetRightItem(string name)
    {
        if (m_rightItem == name) return;
        m_rightItem = name;
        m_rightItemInstance = AttachItem(m_rightItemInstance, name, new Vector3(0.35f, 1.2f, 0.3f));
    }

    public void SetLeftItem(string name)
    {
        if (m_leftItem == name) return;
        m_leftItem = name;
        m_leftItemInstance = AttachItem(m_leftItemInstance, name, new Vector3(-0.35f, 1.2f, 0.3f));
    }

    private GameObject AttachItem(GameObject old, string name, Vector3 localPos)
    {
        if (old != null) Destroy(old);
        if (string.IsNullOrEmpty(name)) return null;
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = localPos;
        return go;
    }
}
