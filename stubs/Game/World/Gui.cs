// Stand-in for the game's screens and helpers: Utils, Localization, Console, Chat, menus, InventoryGui, Hud, Fireplace (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Valheim.UI;

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;
}

public partial class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    public static Localization instance => s_instance ??= new Localization();

    // "$item_wood" becomes its translation; unknown tokens and plain text stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }

    // Host control: key without the leading '$'.
    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Print(string text) => Host.Print(text);

    /// <summary>
    /// Only SetVisible changes this, so unlike the game the console never opens from a key press
    /// here.
    /// </summary>
    public static bool IsVisible() => instance != null && instance.m_visible;

    // Runs a typed line as the named registered command; false when there is no such command.
    public bool TryRunCommand(string line)
    {
        string[] parts = (line ?? string.Empty).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        var command = Jotunn.Managers.CommandManager.Instance.FindCommand(parts[0]);
        if (command == null) return false;
        string[] args = new string[parts.Length - 1];
        System.Array.Copy(parts, 1, args, 0, args.Length);
        command.Run(args);
        return true;
    }

    // Host control.
    public void SetVisible(bool visible) => m_visible = visible;
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    private bool m_focus;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focus;

    // Host control.
    public void SetFocus(bool focus) => m_focus = focus;
}

public partial class TextInput : MonoBehaviour
{
    private static bool s_visible;

    public static bool IsVisible() => s_visible;

    // Host control.
    public static void SetVisible(bool visible) => s_visible = visible;
}

public partial class Menu : MonoBehaviour
{
    private static bool s_visible;

    public static bool IsVisible() => s_visible;

    // Host control.
    public static void SetVisible(bool visible) => s_visible = visible;
}

public partial class StoreGui : MonoBehaviour
{
    private static bool s_visible;

    public static bool IsVisible() => s_visible;

    // Host control.
    public static void SetVisible(bool visible) => s_visible = visible;
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Nothing in this stub sets m_visible, so this is always false.
    /// </summary>
    public bool IsVisible() => m_visible;
}

public partial class Container : MonoBehaviour
{
}

// The inventory screen: a root panel holding the player, crafting and info panels, and the stack on the cursor.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_crafting;
    public RectTransform m_info;
    private GameObject m_root;
    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("root", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        m_player = Panel("Player");
        m_crafting = Panel("Crafting");
        m_info = Panel("Info");
        m_root.SetActive(false);
    }

    private RectTransform Panel(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(m_root.transform, false);
        return (RectTransform)go.transform;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Update()
    {
        if (m_visible && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) Hide();
    }

    /// <summary>
    /// This only remembers the container and shows the empty root panel. Unlike the game, no
    /// container or player items are drawn.
    /// </summary>
    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
        m_root.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_visible = false;
        m_root.SetActive(false);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item != null ? inventory : null;
        m_dragAmount = item != null ? amount : 0;
    }

    // Host control: pick up `amount` of a stack onto the cursor (at most the whole stack).
    public void PickUp(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        SetupDragItem(item, inventory, Mathf.Clamp(amount, 1, item.m_stack));
    }

    // Host reads.
    public ItemDrop.ItemData GetDragItem() => m_dragItem;

    public int GetDragAmount() => m_dragAmount;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public RadialBase m_radialMenu;
    public IRadialConfig m_config;
    private bool m_pieceSelectionVisible;

    private void Awake()
    {
        instance = this;
        var radial = new GameObject("radial", typeof(RectTransform));
        radial.transform.SetParent(transform, false);
        m_radialMenu = radial.AddComponent<RadialBase>();
        m_config = new HudRadialConfig();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;

    // Host control.
    public void SetPieceSelectionVisible(bool visible) => m_pieceSelectionVisible = visible;
}

public partial class Fireplace : MonoBehaviour
{
    public string m_name = "Campfire";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return "";
        // The hover text is fixed, with no fuel count or burning state, unlike the game's
        // fireplace hover text.
        return Localization.instance.Localize(m_name + "\n[E] Add fuel");
    }
}
