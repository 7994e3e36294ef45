// Stand-in for the game's radial menu (Valheim.UI): RadialBase, IRadialConfig, RadialMenuElement, GroupElement, RadialData (no real game here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    // The wheel: elements laid out in rings of MaxElementsPerLayer slots, the first StartOffset slots of
    // the inner ring left free (slot 0, at the top, is the back slot).
    public partial class RadialBase : MonoBehaviour
    {
        private const int DefaultElementsPerLayer = 6;

        private Transform m_elementContainer;
        private MonoBehaviour m_elementInfo;
        private readonly List<RadialMenuElement> m_elements = new List<RadialMenuElement>();
        private IRadialConfig m_backConfig;
        private bool m_queuedClose;
        private float m_segmentSize;
        private int m_layers;

        public bool Active { get; private set; }
        public bool CanOpen { get; set; } = true;
        public IRadialConfig CurrentConfig { get; private set; }
        public int StartOffset { get; set; }
        private int MaxElementsPerLayer { get; set; } = DefaultElementsPerLayer;

        public IReadOnlyList<RadialMenuElement> Elements => m_elements;
        public int Layers => m_layers;

        private void Awake()
        {
            var container = new GameObject("ElementContainer", typeof(RectTransform));
            container.transform.SetParent(transform, false);
            m_elementContainer = container.transform;
            var info = new GameObject("ElementInfo", typeof(RectTransform));
            info.transform.SetParent(transform, false);
            m_elementInfo = info.AddComponent<RadialElementInfo>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(IRadialConfig config, IRadialConfig backConfig)
        {
            if (config == null || !CanOpen) return;
            ClearElements();
            CurrentConfig = config;
            m_backConfig = backConfig;
            m_queuedClose = false;
            Active = true;
            config.InitRadialConfig(this);
        }

        public void QueuedClose() => m_queuedClose = true;

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            ClearElements();
            foreach (var element in elements)
            {
                element.transform.SetParent(m_elementContainer, false);
                element.gameObject.SetActive(true);
                element.Alpha = 0f;
                m_elements.Add(element);
            }
            SetElementsPerLayer(elements.Count);
            LayoutElements();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetElementsPerLayer(int count)
        {
            MaxElementsPerLayer = DefaultElementsPerLayer;
            StartOffset = 1;
            UpdateSegmentInfo();
        }

        private void UpdateSegmentInfo()
        {
            m_segmentSize = 360f / Mathf.Max(1, MaxElementsPerLayer);
        }

        // Element i sits in slot i + StartOffset: ring slot / max, clockwise from the top.
        private void LayoutElements()
        {
            int max = Mathf.Max(1, MaxElementsPerLayer);
            m_layers = 0;
            for (int i = 0; i < m_elements.Count; i++)
            {
                int slot = i + StartOffset;
                var element = m_elements[i];
                element.Layer = slot / max;
                element.Angle = (slot % max) * m_segmentSize;
                float radius = RadialData.SO.ElementsDistance * (1f + 0.6f * element.Layer);
                float rad = element.Angle * Mathf.Deg2Rad;
                element.transform.localPosition = new Vector3(Mathf.Sin(rad) * radius, Mathf.Cos(rad) * radius, 0f);
                m_layers = Mathf.Max(m_layers, element.Layer + 1);
            }
        }

        private void Update()
        {
            if (!Active) return;
            // The back input (Escape) opens the wheel this one was opened from, or closes the radial.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (m_backConfig != null) Open(m_backConfig, null);
                else QueuedClose();
                return;
            }
            RadialMenuElement selected = null;
            foreach (var element in m_elements)
            {
                element.Alpha = Mathf.MoveTowards(element.Alpha, 1f, Time.unscaledDeltaTime / 0.15f);
                if (element.Selected) selected = element;
            }
            if (m_elementInfo is RadialElementInfo info)
                info.Show(selected != null ? selected.Name : CurrentConfig?.LocalizedName, selected != null ? selected.SubTitle : null);
        }

        private void LateUpdate()
        {
            if (m_queuedClose) Close();
        }

        private void Close()
        {
            ClearElements();
            Active = false;
            CurrentConfig = null;
            m_backConfig = null;
            m_queuedClose = false;
        }

        private void ClearElements()
        {
            foreach (var element in m_elements)
                if (element != null) Destroy(element.gameObject);
            m_elements.Clear();
        }

        // Host control: choose element `index` as the player does; it interacts, and the wheel closes
        // when the element says so. False when the wheel is closed or there is no such element.
        public bool Select(int index)
        {
            if (!Active || index < 0 || index >= m_elements.Count) return false;
            var element = m_elements[index];
            foreach (var e in m_elements) e.Selected = e == element;
            element.Interact?.Invoke();
            if (element.CloseOnInteract != null && element.CloseOnInteract()) Close();
            return true;
        }
    }

    // The stock info panel under the wheel: a background, an icon and the selected element's title.
    public partial class RadialElementInfo : MonoBehaviour
    {
        private Text m_title;

        private void Awake()
        {
            Child("Background").AddComponent<Image>();
            Child("Icon").AddComponent<Image>();
            m_title = Child("Title").AddComponent<Text>();
        }

        private GameObject Child(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            return go;
        }

        public void Show(string title, string subTitle)
        {
            m_title.text = string.IsNullOrEmpty(subTitle) ? title ?? "" : title + "\n" + subTitle;
        }
    }

    public partial class RadialMenuElement : MonoBehaviour
    {
        public Image Background;
        public Image Icon;
        public Func<bool> Interact;
        public Func<bool> CloseOnInteract;

        public string Name { get; set; }
        public string SubTitle { get; set; }
        public bool Selected { get; set; }
        public float Alpha { get; set; } = 1f;
        public int Layer { get; set; }
        public float Angle { get; set; }

        private void Awake()
        {
            if (Background == null) Background = Child("Background");
            if (Icon == null) Icon = Child("Icon");
        }

        private Image Child(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            return go.AddComponent<Image>();
        }
    }

    // An element that opens another wheel.
    public partial class GroupElement : RadialMenuElement
    {
        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            Name = config.LocalizedName;
            if (Icon != null) Icon.sprite = config.Sprite;
            Interact = () =>
            {
                radial.Open(config, backConfig);
                return true;
            };
            CloseOnInteract = () => false;
        }
    }

    public partial class RadialData : ScriptableObject
    {
        private static RadialData s_so;

        public GroupElement GroupElement;
        public float ElementsDistance = 200f;

        public static RadialData SO => s_so != null && s_so.GroupElement != null ? s_so : (s_so = Create());

        private static RadialData Create()
        {
            var data = CreateInstance<RadialData>();
            var template = new GameObject("GroupElement", typeof(RectTransform));
            template.SetActive(false);
            data.GroupElement = template.AddComponent<GroupElement>();
            return data;
        }
    }

    // The HUD's own wheel: a few plain entries that close it when chosen.
    public partial class HudRadialConfig : IRadialConfig
    {
        private static readonly string[] s_entries = { "Emotes", "Hotbar", "Items" };

        public string LocalizedName => "Menu";
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            foreach (var entry in s_entries)
            {
                var element = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
                element.Name = entry;
                element.Interact = () => true;
                element.CloseOnInteract = () => true;
                elements.Add(element);
            }
            radial.ConstructRadial(elements);
        }
    }
}
