// Stand-in for the game's network layer: ZNet, ZNetView, ZDO, ZDOVars, ZPackage, ZNetScene (no real game here).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static readonly System.DateTime s_epoch = new System.DateTime(2000, 1, 1);
    /// <summary>
    /// Starts as the server and changes only through SetServer. The game's ZNet instead reports
    /// whether this process actually hosts the world.
    /// </summary>
    private bool m_isServer = true;
    private double m_netTime;
    private Vector3 m_referencePosition;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer != null) SetReferencePosition(Player.m_localPlayer.transform.position);
    }

    public bool IsServer() => m_isServer;

    public double GetTimeSeconds() => m_netTime;

    public System.DateTime GetTime() => s_epoch + System.TimeSpan.FromSeconds(m_netTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public Vector3 GetReferencePosition() => m_referencePosition;

    // Host controls.
    public void SetServer(bool isServer) => m_isServer = isServer;

    public void AddTime(double seconds) => m_netTime += seconds;
}

public partial class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> s_views = new List<ZNetView>();
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        s_views.Add(this);
    }

    private void OnDestroy() => s_views.Remove(this);

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZDO.LocalPeer);
    }

    // Host control: detach the view from its ZDO, as when the object leaves the network.
    public void Invalidate() => m_zdo = null;
}

public partial class ZDO
{
    public const long LocalPeer = 1;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private long m_owner = LocalPeer;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;

    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;

    /// <summary>
    /// Values live only in this object. In the game a set also raises the ZDO's data revision so
    /// the change is sent to other peers.
    /// </summary>
    public void Set(int hash, float value) => m_floats[hash] = value;

    public void Set(int hash, long value) => m_longs[hash] = value;

    public void SetOwner(long uid) => m_owner = uid;

    public bool IsOwner() => m_owner == LocalPeer;
}

public static partial class ZDOVars
{
    public static readonly int s_tameTimeLeft = Hash("TameTimeLeft");
    public static readonly int s_plantTime = Hash("plantTime");

    internal static int Hash(string key)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in key) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();

    public void Write(string data)
    {
        var writer = new BinaryWriter(m_stream);
        writer.Write(data ?? string.Empty);
        writer.Flush();
    }

    public string ReadString() => new BinaryReader(m_stream).ReadString();

    public int Size() => (int)m_stream.Length;

    public void SetPos(int pos) => m_stream.Position = pos;
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private const float ActiveDistance = 128f;
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly List<ZDO> m_tempDistant = new List<ZDO>();
    private readonly HashSet<ZNetView> m_removed = new HashSet<ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (var prefab in m_prefabs)
            if (prefab != null && prefab.name == name) return prefab;
        return null;
    }

    // Each frame the views near ZNet's reference position stay, the others are removed.
    private void LateUpdate()
    {
        if (ZNet.instance == null) return;
        Vector3 reference = ZNet.instance.GetReferencePosition();
        m_tempNear.Clear();
        m_tempDistant.Clear();
        foreach (var view in Views())
        {
            if (!view.IsValid() || (!view.gameObject.activeInHierarchy && !m_removed.Contains(view))) continue;
            Vector3 d = view.transform.position - reference;
            d.y = 0f;
            (d.magnitude <= ActiveDistance ? m_tempNear : m_tempDistant).Add(view.GetZDO());
        }
        RemoveObjects(m_tempNear, m_tempDistant);
    }

    // Objects whose ZDO is not near are taken out of the scene (deactivated) until they are near again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> distantObjects)
    {
        var near = new HashSet<ZDO>(currentNearObjects);
        foreach (var view in Views())
        {
            if (!view.IsValid()) continue;
            bool keep = near.Contains(view.GetZDO());
            // Here a far object is only deactivated, then reactivated later with its components
            // and fields intact. The game instead destroys it and builds a new instance from its
            // ZDO when it comes near again, so state kept only on the component does not survive
            // there.
            if (!keep && view.gameObject.activeInHierarchy)
            {
                view.gameObject.SetActive(false);
                m_removed.Add(view);
            }
            else if (keep && m_removed.Remove(view))
            {
                view.gameObject.SetActive(true);
            }
        }
    }

    // Host query: whether the object was taken out of the scene for being far from the reference position.
    public bool IsRemoved(GameObject go) => go != null && go.GetComponent<ZNetView>() is ZNetView v && m_removed.Contains(v);

    private static ZNetView[] Views() => ZNetView.s_views.ToArray();
}
