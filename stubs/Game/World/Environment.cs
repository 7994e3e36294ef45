// Stand-in for the game's world and environment: EnvMan, ZoneSystem, Heightmap, TerrainComp, ClutterSystem, Floating, Minimap (no real game here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200;
    private const double MorningFraction = 0.26;
    private double m_dayOffsetSec;
    private Vector3 m_windDir = new Vector3(1f, 0f, 1f).normalized;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double WorldSeconds() => (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) + m_dayOffsetSec;

    public float GetDayFraction()
    {
        double days = WorldSeconds() / m_dayLengthSec;
        return (float)(days - System.Math.Floor(days));
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    // Time passes to the next morning (world time moves on when there is a ZNet).
    public void SkipToMorning()
    {
        double days = WorldSeconds() / m_dayLengthSec;
        double day = System.Math.Floor(days);
        if (days - day >= MorningFraction) day += 1;
        double delta = (day + MorningFraction) * m_dayLengthSec - WorldSeconds();
        if (ZNet.instance != null) ZNet.instance.AddTime(delta);
        else m_dayOffsetSec += delta;
    }

    /// <summary>
    /// Here the wind holds still until SetWindDir changes it, unlike the game's wind, which shifts
    /// over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetWindDir() => m_windDir;

    // Host controls.
    public void SetDayFraction(float fraction)
    {
        m_dayOffsetSec += (fraction - GetDayFraction()) * (double)m_dayLengthSec;
    }

    public void SetWindDir(Vector3 dir) => m_windDir = dir.normalized;
}

public struct Vector2s
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public const float ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public readonly List<Vector2s> m_pokedZones = new List<Vector2s>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    // Loaded: the zones around ZNet's reference position, and every zone poked.
    public bool IsZoneLoaded(Vector3 point)
    {
        Vector2s zone = GetZone(point);
        if (m_pokedZones.Contains(zone)) return true;
        Vector2s center = GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        return Mathf.Abs(zone.x - center.x) <= 1 && Mathf.Abs(zone.y - center.y) <= 1;
    }

    public void PokeLocalZone(Vector2s zone) => m_pokedZones.Add(zone);

    public float GetGroundHeight(Vector3 p)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm == null) return 0f;
        hm.WorldToVertex(p, out int x, out int y);
        return hm.transform.position.y + hm.GetHeight(x, y);
    }
}

// A square of terrain centred on its transform, (m_width + 1)² vertices m_scale apart.
public partial class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    private float[] m_baseHeights;
    private TerrainComp m_terrainComp;

    public int PokeCount { get; private set; }

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var hm in s_heightmaps)
        {
            if (hm == null || !hm.gameObject.activeInHierarchy) continue;
            float half = hm.m_width * hm.m_scale / 2f;
            Vector3 d = point - hm.transform.position;
            if (Mathf.Abs(d.x) <= half && Mathf.Abs(d.z) <= half) return hm;
        }
        return null;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 d = worldPos - transform.position;
        x = Mathf.FloorToInt(d.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(d.z / m_scale + 0.5f) + m_width / 2;
    }

    // Height over the heightmap's own position: the base height plus the compiler's deltas.
    public float GetHeight(int x, int y)
    {
        int w = m_width + 1;
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        int index = y * w + x;
        float h = BaseHeights()[index];
        if (m_terrainComp != null) h += m_terrainComp.GetDelta(index);
        return h;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainComp == null)
        {
            m_terrainComp = gameObject.AddComponent<TerrainComp>();
            m_terrainComp.Initialize(this);
        }
        return m_terrainComp;
    }

    /// <summary>
    /// This only counts calls. The game rebuilds the terrain mesh here, so in this stub nothing is
    /// rebuilt.
    /// </summary>
    public void Poke(int delay, bool immediate) => PokeCount++;

    // Host control: the terrain's own height at a vertex.
    public void SetBaseHeight(int x, int y, float height) => BaseHeights()[y * (m_width + 1) + x] = height;

    private float[] BaseHeights()
    {
        int n = (m_width + 1) * (m_width + 1);
        if (m_baseHeights == null || m_baseHeights.Length != n) m_baseHeights = new float[n];
        return m_baseHeights;
    }
}

public partial class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private int m_width;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;
    private ZNetView m_nview;
    private static readonly int s_saveCountHash = ZDOVars.Hash("TCSaves");

    public int SaveCount { get; private set; }

    internal void Initialize(Heightmap hmap)
    {
        m_hmap = hmap;
        m_width = hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        m_paintMask = new Color[n];
        m_modifiedPaint = new bool[n];
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
    }

    internal float GetDelta(int index)
    {
        if (m_modifiedHeight == null || index >= m_modifiedHeight.Length || !m_modifiedHeight[index]) return 0f;
        return m_levelDelta[index] + m_smoothDelta[index];
    }

    public Color GetPaint(int x, int y) => m_paintMask[y * (m_width + 1) + x];

    /// <summary>
    /// This stores only a running count under the TCSaves key and ignores clearUndo, unlike the
    /// game, which writes the modified heights and paint into the ZDO.
    /// </summary>
    private void Save(bool clearUndo)
    {
        SaveCount++;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_saveCountHash, (long)SaveCount);
    }
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    /// <summary>
    /// ResetGrass only records requests here, and no grass is regenerated as it is in the game.
    /// </summary>
    public readonly List<Vector4> m_grassResets = new List<Vector4>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Recorded as (x, y, z, radius).
    public void ResetGrass(Vector3 center, float radius) => m_grassResets.Add(new Vector4(center.x, center.y, center.z, radius));
}

public enum LiquidType
{
    Water,
    Tar,
    All
}

public partial class Floating : MonoBehaviour
{
    /// <summary>
    /// This ignores the point, the wave factor and the liquid type and gives a flat level: the
    /// ZoneSystem water level, or 30 when there is no ZoneSystem. Unlike the game, it has no waves
    /// and no tar.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public float m_exploreRadius = 100f;
    /// <summary>
    /// Explored areas are kept as a list of circles rather than the game's grid of explored map
    /// pixels. IsExplored compares only x and z.
    /// </summary>
    public readonly List<Vector4> m_explored = new List<Vector4>();
    private bool m_largeMapOpen;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;

    // Recorded as (x, y, z, radius).
    public void Explore(Vector3 p, float radius) => m_explored.Add(new Vector4(p.x, p.y, p.z, radius));

    public bool IsExplored(Vector3 p)
    {
        foreach (var e in m_explored)
        {
            float dx = p.x - e.x, dz = p.z - e.z;
            if (dx * dx + dz * dz <= e.w * e.w) return true;
        }
        return false;
    }

    // Host control.
    public void SetMapOpen(bool open) => m_largeMapOpen = open;
}
