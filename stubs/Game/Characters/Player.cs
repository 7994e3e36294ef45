// Stand-in for the game's Player, Game, PlayerProfile, Tutorial and MessageHud classes (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_maxInteractDistance = 5f;
    public float m_fireRange = 3f;
    public float m_oneshotEmoteTime = 1.5f;

    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private readonly List<string> m_trophies = new List<string>();
    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();
    private GameObject m_lookTarget;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private bool m_underRoof;
    private string m_emote = "";
    private bool m_emoteOneshot;
    private float m_emoteTime;
    private bool m_teleporting;
    private float m_teleportTimer;
    private bool m_distantTeleport;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private string m_guardianPower = "";
    private Ship m_controlledShip;
    private bool m_placeMode;
    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_crouch;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        float dt = Time.deltaTime;
        FindHoverObject(out m_hovering, out m_hoveringCreature);
        UpdateTeleport(dt);
        UpdateEmote(dt);
        UpdateMovement(dt);
        UpdateEnvStatusEffects(dt);
    }

    /// <summary>
    /// The message type is ignored and the localized text goes to Host.Print. The game shows it on
    /// the message HUD at the given place.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Host.Print(Localization.instance.Localize(msg));

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public List<string> GetTrophies() => new List<string>(m_trophies);

    public void AddTrophy(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy || item.m_dropPrefab == null) return;
        string name = Utils.GetPrefabName(item.m_dropPrefab);
        if (!m_trophies.Contains(name)) m_trophies.Add(name);
    }

    // Trophies that reach the inventory count as collected.
    protected override void OnInventoryChanged()
    {
        base.OnInventoryChanged();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddTrophy(item);
    }

    public GameObject GetHoverObject() => m_hovering;

    // The object the player looks at, within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        if (m_lookTarget == null || !m_lookTarget.activeInHierarchy) return;
        if (Vector3.Distance(m_lookTarget.transform.position, transform.position) > m_maxInteractDistance) return;
        hover = m_lookTarget;
        hoverCreature = hover.GetComponentInParent<Character>();
    }

    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emote = emote ?? "";
        m_emoteOneshot = oneshot;
        m_emoteTime = 0f;
    }

    public bool InEmote() => m_emote.Length > 0;
    public string GetEmote() => m_emote;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopEmote() => m_emote = "";

    // A one-shot emote ends on its own once played.
    private void UpdateEmote(float dt)
    {
        if (!InEmote() || !m_emoteOneshot) return;
        m_emoteTime += dt;
        if (m_emoteTime >= m_oneshotEmoteTime) m_emote = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool InCutscene() => base.InCutscene();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanMove() => !IsDead() && !IsTeleporting() && !IsStaggering() && !InCutscene();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        bool uiOpen = Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible()
                      || Minimap.IsOpen() || StoreGui.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        return !uiOpen && !InCutscene() && !IsTeleporting();
    }

    // The controls of one frame; moving ends an emote.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the direction, run and crouch are kept; attack, secondary attack, block, jump and
        // dodge are ignored. The game's player acts on all of them.
        m_moveDir = movedir;
        m_run = run || autoRun;
        m_crouch = crouch;
        if (movedir.sqrMagnitude > 0.0001f && InEmote()) StopEmote();
    }

    private void UpdateMovement(float dt)
    {
        Vector3 dir = m_moveDir;
        m_moveDir = Vector3.zero;
        if (dir.sqrMagnitude <= 0.0001f || !CanMove()) return;
        if (dir.sqrMagnitude > 1f) dir = dir.normalized;
        float speed = (m_run ? m_runSpeed : m_walkSpeed) * (1f + m_seman.GetSpeedModifier());
        transform.position += dir * speed * dt;
    }

    public bool IsCrouching() => m_crouch;

    // Sensed while an alerted enemy is within 30 m.
    public bool IsSensed()
    {
        foreach (Character c in GetAllCharacters())
        {
            if (c == null || c == this || c.IsDead() || !BaseAI.IsEnemy(this, c)) continue;
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai != null && ai.IsAlerted() && Vector3.Distance(c.transform.position, transform.position) < 30f) return true;
        }
        return false;
    }

    public bool IsTeleportable() => m_inventory.IsTeleportable();

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_distantTeleport = distantTeleport;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public override bool IsTeleporting() => m_teleporting;

    // The player arrives after 2 s (0.5 s for a near teleport).
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < (m_distantTeleport ? 2f : 0.5f)) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        ResetFallHeight();
        m_teleporting = false;
    }

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force) return;
        if (Tutorial.instance != null) Tutorial.instance.ShowText(name);
        m_shownTutorials.Add(name);
    }

    public string GetGuardianPowerName() => m_guardianPower;
    public Ship GetControlledShip() => m_controlledShip;
    public bool InPlaceMode() => m_placeMode;

    // Cold at night outdoors away from a fire; the camp fire effect near any fireplace.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvStatusEffects(float dt)
    {
        bool nearFire = false;
        foreach (Fireplace fire in FindObjectsOfType<Fireplace>())
        {
            if (Vector3.Distance(fire.transform.position, transform.position) <= m_fireRange)
            {
                nearFire = true;
                break;
            }
        }
        SetEnvEffect(SEMan.s_statusEffectCampFire, nearFire);
        SetEnvEffect(SEMan.s_statusEffectCold, EnvMan.IsNight() && !m_underRoof && !nearFire);
    }

    private void SetEnvEffect(int hash, bool active)
    {
        if (active && !m_seman.HaveStatusEffect(hash)) m_seman.AddStatusEffect(hash);
        else if (!active && m_seman.HaveStatusEffect(hash)) m_seman.RemoveStatusEffect(hash, true);
    }

    // Host controls.
    public void SetHoverObject(GameObject target)
    {
        m_lookTarget = target;
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    public void SetControlledShip(Ship ship) => m_controlledShip = ship;
    public void SetPlaceMode(bool placeMode) => m_placeMode = placeMode;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;

    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public partial class PlayerProfile
{
    private Vector3 m_homePoint;
    private Vector3 m_customSpawnPoint;
    private bool m_haveCustomSpawnPoint;

    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public Vector3 GetHomePoint() => m_homePoint;
    public void SetHomePoint(Vector3 point) => m_homePoint = point;

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_customSpawnPoint = point;
        m_haveCustomSpawnPoint = true;
    }
}

public partial class Tutorial : MonoBehaviour
{
    public class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public bool m_isMunin;
        public string m_text = "";
    }

    public static Tutorial instance;

    public List<TutorialText> m_texts = new List<TutorialText>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The raven shows the text's topic to the player.
    public void ShowText(string name)
    {
        TutorialText text = m_texts.Find(t => t.m_name == name);
        if (text != null) Host.Print((text.m_isMunin ? "[Munin] " : "[Hugin] ") + text.m_topic);
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
