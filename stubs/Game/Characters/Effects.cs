// Stand-in for the game's CraftingStation, EffectList and ZSFX classes (no real game here).
using System.Collections.Generic;
using UnityEngine;

// Prefabs spawned together as one effect.
public partial class EffectList
{
    public List<GameObject> m_effectPrefabs = new List<GameObject>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null) continue;
            GameObject go = Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale *= scale;
            created.Add(go);
        }
        return created.ToArray();
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public EffectList m_repairItemDoneEffects = new EffectList();
}

// A sound source; nothing is played here.
public partial class ZSFX : MonoBehaviour
{
}
