// Stand-in for the game's item classes: ObjectDB, ItemDrop, Inventory, Pickable, TimedDestruction (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        AddBaseStatusEffects();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);

    // The world's own effects: resting, cold, freezing, the warmth of a camp fire and burning.
    private void AddBaseStatusEffects()
    {
        AddBase<StatusEffect>("Rested", "Rested", "Resting has made you stronger.", 480f);
        AddBase<StatusEffect>("Cold", "Cold", "You are cold.", 0f);
        AddBase<StatusEffect>("Freezing", "Freezing", "You are freezing.", 0f);
        AddBase<StatusEffect>("CampFire", "Campfire", "You are warmed by the fire.", 0f);
        AddBase<SE_Burning>("Burning", "Burning", "You are on fire.", 5f);
    }

    private void AddBase<T>(string name, string displayName, string tooltip, float ttl) where T : StatusEffect
    {
        if (GetStatusEffect(name.GetStableHashCode()) != null) return;
        T se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = displayName;
        se.m_tooltip = tooltip;
        se.m_ttl = ttl;
        m_StatusEffects.Add(se);
    }
}

public partial class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_teleportable = true;
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        // A copy of this stack; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    private float m_spawnTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        m_spawnTime = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }

    // A drop lying in the world can be picked up (after half a second with the auto-pickup delay); prefabs cannot.
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (!gameObject.activeInHierarchy || IsPrefab()) return false;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        ZNetView nview = GetComponent<ZNetView>();
        return nview == null || nview.IsValid();
    }

    private bool IsPrefab() =>
        (ObjectDB.instance != null && ObjectDB.instance.m_items.Contains(gameObject))
        || (ZNetScene.instance != null && ZNetScene.instance.m_prefabs.Contains(gameObject));

    // Drops a stack of the item into the world.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public System.Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    // Tops up stacks of the same item first, then fills free slots; gives the last stack touched (null when none fit).
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData last = null;
        int left = amount;
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (left == 0) break;
            if (item.m_shared.m_name != drop.m_itemData.m_shared.m_name || item.m_stack >= maxStack) continue;
            int add = Mathf.Min(left, maxStack - item.m_stack);
            item.m_stack += add;
            left -= add;
            last = item;
        }
        // Free slots are only counted here and items get no grid position. The game's inventory
        // places each item in a cell of its width-by-height grid.
        while (left > 0 && m_inventory.Count < m_width * m_height)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(left, maxStack);
            item.m_durability = item.GetMaxDurability();
            item.m_equipped = false;
            left -= item.m_stack;
            m_inventory.Add(item);
            last = item;
        }
        if (last != null) Changed();
        return last;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => item != null && RemoveItem(item, item.m_stack);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(item => item.m_shared.m_name == name);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool IsTeleportable() => m_inventory.TrueForAll(item => item.m_shared.m_teleportable);

    private void Changed() => m_onChanged?.Invoke();
}

// Something growing in the world that gives its item to whoever picks it, once.
public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public GameObject m_hideWhenPicked;

    private ZNetView m_nview;
    private bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat || m_itemPrefab == null || character == null) return false;
        if (m_nview != null && !m_nview.IsValid()) return false;
        // Picking here is final and local: nothing ever makes the pickable grow back. In the game,
        // a pickable can return after its respawn time.
        if (character.GetInventory().AddItem(m_itemPrefab, m_amount) == null) return false;
        m_picked = true;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(false);
        return true;
    }

    public bool GetPicked() => m_picked;
}

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => Destroy(gameObject, m_timeout);
}
