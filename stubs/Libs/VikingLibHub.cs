// Stand-in for the maker's library VikingLib: the hub registry, theme helpers and widget font (no real library here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.UI.Hub.Core;

namespace VikingLib.UI.Hub
{
    public partial interface IStructuredHubTab
    {
        string Id { get; }
        string DisplayName { get; }
        int SortOrder { get; }
        Sprite HubIcon { get; }
        HubPortalSummary GetPortalSummary();
        HubView BuildView(HubViewContext ctx);
        void BuildContent(RectTransform container);
        void OnShow();
        void OnHide();
        void OnRefresh();
        bool HandleBack();
        void Dispose();
    }

    public static partial class VikingHubRegistry
    {
        private static readonly List<IStructuredHubTab> Tabs = new();
        private static readonly Dictionary<CustomViewNode, RectTransform> Rendered = new();
        private static IStructuredHubTab _active;
        private static HubViewContext _context;
        private static GameObject _hubRoot;

        public static bool IsOpen => _active != null;

        // Host view: the view the open tab built last, and the object its custom nodes render under.
        public static HubView CurrentView { get; private set; }
        public static GameObject ContentRoot { get; private set; }

        public static IReadOnlyList<IStructuredHubTab> RegisteredTabs => Tabs;

        public static void RegisterTab(IStructuredHubTab tab)
        {
            if (tab == null)
            {
                return;
            }
            int index = Tabs.FindIndex(t => t.Id == tab.Id);
            if (index >= 0 && Tabs[index] == tab)
            {
                return;
            }
            if (index >= 0)
            {
                if (_active == Tabs[index])
                {
                    Close();
                }
                Tabs.RemoveAt(index);
            }
            Tabs.Add(tab);
            Tabs.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
        }

        public static void UnregisterTab(string id)
        {
            int index = Tabs.FindIndex(t => t.Id == id);
            if (index < 0)
            {
                return;
            }
            if (_active == Tabs[index])
            {
                Close();
            }
            Tabs.RemoveAt(index);
        }

        public static bool IsRegistered(string id) => Tabs.Exists(t => t.Id == id);

        public static void RefreshActiveTab()
        {
            if (_active == null)
            {
                return;
            }
            _active.OnRefresh();
            Rebuild();
        }

        // Host control: opens the hub on this tab and builds its view. False when no such tab.
        public static bool Open(string tabId)
        {
            IStructuredHubTab tab = Tabs.Find(t => string.Equals(t.Id, tabId, StringComparison.OrdinalIgnoreCase));
            if (tab == null)
            {
                return false;
            }
            if (_active != null && _active != tab)
            {
                _active.OnHide();
            }
            if (_hubRoot == null)
            {
                _hubRoot = new GameObject("VikingHub", typeof(RectTransform), typeof(HubBackKey));
                UnityEngine.Object.DontDestroyOnLoad(_hubRoot);
            }
            _hubRoot.SetActive(true);
            _active = tab;
            _context = new HubViewContext(() => { if (_active == tab) Rebuild(); });
            tab.OnShow();
            Rebuild();
            return true;
        }

        // Host control: closes the hub and drops its view.
        public static void Close()
        {
            if (_active == null)
            {
                return;
            }
            IStructuredHubTab tab = _active;
            _active = null;
            _context = null;
            CurrentView = null;
            DropContent();
            if (_hubRoot != null)
            {
                _hubRoot.SetActive(false);
            }
            tab.OnHide();
        }

        // Escape asks the open tab to go back first and closes the hub when the tab does not handle it.
        private sealed class HubBackKey : MonoBehaviour
        {
            private void Update()
            {
                if (_active != null && Input.GetKeyDown(KeyCode.Escape) && !_active.HandleBack())
                {
                    Close();
                }
            }
        }

        // Host control: presses a chip (by id or label) or a button (by label or id) of the open view.
        public static bool Click(string idOrLabel)
        {
            if (CurrentView?.Root == null)
            {
                return false;
            }
            foreach (HubNode node in Walk(CurrentView.Root))
            {
                if (node is SubTabBarNode bar)
                {
                    foreach (FilterChip chip in bar.Tabs)
                    {
                        if (Matches(idOrLabel, chip.Id, chip.Label))
                        {
                            bar.OnTabSelected?.Invoke(chip.Id);
                            return true;
                        }
                    }
                }
                else if (node is ButtonNode button && Matches(idOrLabel, button.Id, button.Label))
                {
                    button.OnClick?.Invoke();
                    return true;
                }
            }
            return false;
        }

        // Host control: a GameObject of this name rendered inside the current view's custom nodes.
        public static GameObject FindRendered(string name)
        {
            return ContentRoot == null ? null : FindByName(ContentRoot.transform, name);
        }

        // Host control: the open view as indented text lines (two spaces a level).
        public static List<string> Describe()
        {
            var lines = new List<string>();
            if (_active == null)
            {
                return lines;
            }
            lines.Add($"Hub: {CurrentView?.ViewTitle ?? _active.DisplayName}");
            HubPortalSummary portal = _active.GetPortalSummary();
            if (portal != null)
            {
                var pips = new List<string>();
                foreach (HubPortalPip pip in portal.Pips ?? new List<HubPortalPip>())
                {
                    pips.Add(pip.Label + (pip.Active ? "*" : "") + (pip.Tone != null ? $"({pip.Tone})" : ""));
                }
                lines.Add($"  Portal: {portal.Headline}" + (portal.Badge != null ? $" [{portal.Badge}]" : "")
                    + (pips.Count > 0 ? "  " + string.Join(" ", pips) : ""));
            }
            if (CurrentView?.Root != null)
            {
                DescribeNode(CurrentView.Root, 1, lines);
            }
            return lines;
        }

        private static void DescribeNode(HubNode node, int depth, List<string> lines)
        {
            string indent = new string(' ', depth * 2);
            string line = node.Describe();
            if (node is CustomViewNode custom && Rendered.TryGetValue(custom, out RectTransform rt) && rt != null)
            {
                var names = new List<string>();
                for (int i = 0; i < rt.childCount; i++)
                {
                    names.Add(rt.GetChild(i).gameObject.name);
                }
                lines.Add($"{indent}{line}: {string.Join(", ", names)}");
                foreach (Text text in rt.GetComponentsInChildren<Text>(true))
                {
                    if (!string.IsNullOrEmpty(text.text)) lines.Add($"{indent}  \"{text.text}\"");
                }
                foreach (TextMeshProUGUI text in rt.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (!string.IsNullOrEmpty(text.text)) lines.Add($"{indent}  \"{text.text}\"");
                }
                return;
            }
            lines.Add(indent + line);
            foreach (HubNode child in node.ChildNodes())
            {
                if (child != null)
                {
                    DescribeNode(child, depth + 1, lines);
                }
            }
        }

        private static void Rebuild()
        {
            IStructuredHubTab tab = _active;
            if (tab == null)
            {
                return;
            }
            DropContent();
            ContentRoot = new GameObject("VikingHubContent", typeof(RectTransform));
            ContentRoot.transform.SetParent(_hubRoot.transform, false);
            HubView view = tab.BuildView(_context);
            if (_active != tab)
            {
                return;
            }
            CurrentView = view;
            if (view?.Root == null)
            {
                return;
            }
            foreach (HubNode node in Walk(view.Root))
            {
                if (node is CustomViewNode custom)
                {
                    var go = new GameObject(string.IsNullOrEmpty(custom.Id) ? "CustomView" : custom.Id, typeof(RectTransform));
                    go.transform.SetParent(ContentRoot.transform, false);
                    var rt = go.GetComponent<RectTransform>();
                    rt.sizeDelta = new Vector2(Mathf.Max(custom.MinHeight, 100f), custom.MinHeight);
                    Rendered[custom] = rt;
                    custom.RenderInto?.Invoke(rt);
                }
            }
        }

        // The old content goes inactive at once and is destroyed at the end of the frame.
        private static void DropContent()
        {
            Rendered.Clear();
            if (ContentRoot != null)
            {
                ContentRoot.SetActive(false);
                UnityEngine.Object.Destroy(ContentRoot);
            }
            ContentRoot = null;
        }

        private static IEnumerable<HubNode> Walk(HubNode root)
        {
            var stack = new Stack<HubNode>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                HubNode node = stack.Pop();
                yield return node;
                var children = new List<HubNode>(node.ChildNodes());
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    if (children[i] != null)
                    {
                        stack.Push(children[i]);
                    }
                }
            }
        }

        private static bool Matches(string wanted, string id, string label)
        {
            return string.Equals(wanted, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(wanted, label, StringComparison.OrdinalIgnoreCase);
        }

        private static GameObject FindByName(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.gameObject.name == name)
                {
                    return child.gameObject;
                }
                GameObject found = FindByName(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public static partial class VikingHubTheme
    {
        // Names of the sounds played, oldest first (nothing is heard in this stand-in).
        public static List<string> PlayedSfx { get; } = new();

        public static void PlaySfx(string name)
        {
            PlayedSfx.Add(name);
        }

        // The sprite of the manifest resource whose name ends with "." + fileName, or null.
        public static Sprite LoadEmbeddedSprite(Assembly asm, string fileName)
        {
            if (asm == null || string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            foreach (string resource in asm.GetManifestResourceNames())
            {
                if (!resource.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                using Stream stream = asm.GetManifestResourceStream(resource);
                if (stream == null)
                {
                    return null;
                }
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var texture = new Texture2D(2, 2);
                if (!texture.LoadImage(buffer.ToArray()))
                {
                    return null;
                }
                texture.name = fileName;
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            return null;
        }
    }
}

namespace VikingLib.UI.Hub.Rendering
{
    public static partial class UnityWidgetRenderer
    {
        private static TMP_FontAsset _font;

        public static TMP_FontAsset ResolveActiveFont()
        {
            if (_font == null)
            {
                _font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                _font.name = "VikingHubFont";
            }
            return _font;
        }
    }
}
