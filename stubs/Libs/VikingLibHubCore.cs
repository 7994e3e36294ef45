// Stand-in for the maker's library VikingLib: the hub's view model (views, nodes, portal summary) (no real library here).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace VikingLib.UI.Hub.Core
{
    public enum TextStyle { Title, Body, Caption }

    public enum TextAlign { Left, Center, Right }

    public partial class HubView
    {
        public string ViewTitle { get; set; }
        public bool ShowBackToHub { get; set; }
        public HubNode Root { get; set; }
    }

    public partial class HubViewContext
    {
        private readonly Action _rebuild;

        public HubViewContext(Action rebuild)
        {
            _rebuild = rebuild;
        }

        public void RequestRebuild() => _rebuild?.Invoke();
    }

    public abstract partial class HubNode
    {
        public string Id { get; set; }

        // The nodes inside this one, for walking the view.
        public virtual IEnumerable<HubNode> ChildNodes() => Array.Empty<HubNode>();

        // One line of text saying what this node shows.
        public abstract string Describe();

        protected string Named(string kind) => string.IsNullOrEmpty(Id) ? kind : $"{kind} {Id}";

        protected static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public partial class ScrollColumnNode : HubNode
    {
        public float ItemGap { get; set; }
        public List<HubNode> Children { get; } = new();
        public override IEnumerable<HubNode> ChildNodes() => Children;
        public override string Describe() => Named("Column");
    }

    public partial class CardNode : HubNode
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string HeaderBadge { get; set; }
        public List<HubNode> Children { get; } = new();
        public override IEnumerable<HubNode> ChildNodes() => Children;

        public override string Describe()
        {
            string text = $"Card: {Title}";
            if (!string.IsNullOrEmpty(HeaderBadge)) text += $" [{HeaderBadge}]";
            if (!string.IsNullOrEmpty(Subtitle)) text += $" - {Subtitle}";
            return text;
        }
    }

    public partial class TextNode : HubNode
    {
        public string Text { get; set; }
        public TextStyle Style { get; set; } = TextStyle.Body;
        public TextAlign Align { get; set; } = TextAlign.Left;

        public TextNode()
        {
        }

        public TextNode(string text, TextStyle style, TextAlign align)
        {
            Text = text;
            Style = style;
            Align = align;
        }

        public override string Describe() => $"Text: {Text}";
    }

    public partial class FilterChip
    {
        public string Id { get; }
        public string Label { get; }
        public bool Active { get; }

        public FilterChip(string id, string label, bool active)
        {
            Id = id;
            Label = label;
            Active = active;
        }
    }

    public partial class SubTabBarNode : HubNode
    {
        public string SummaryText { get; set; }
        public List<FilterChip> Tabs { get; } = new();
        public Action<string> OnTabSelected { get; set; }

        public override string Describe()
        {
            var chips = new List<string>();
            foreach (FilterChip chip in Tabs)
            {
                chips.Add(chip.Active ? $"[{chip.Label}]*" : $"[{chip.Label}]");
            }
            return $"Tabs: {string.Join(" ", chips)}  {SummaryText}";
        }
    }

    public partial class CustomViewNode : HubNode
    {
        public float MinHeight { get; set; }
        public Action<RectTransform> RenderInto { get; set; }
        public override string Describe() => Named("Custom");
    }

    public partial class MasterDetailNode : HubNode
    {
        public HubNode Master { get; set; }
        public HubNode Detail { get; set; }
        public float MasterRatio { get; set; }
        public override IEnumerable<HubNode> ChildNodes() => new[] { Master, Detail };
        public override string Describe() => Named("MasterDetail");
    }

    public partial class SplitPaneNode : HubNode
    {
        public HubNode First { get; set; }
        public HubNode Second { get; set; }
        public bool Horizontal { get; set; }
        public float SplitRatio { get; set; }
        public override IEnumerable<HubNode> ChildNodes() => new[] { First, Second };
        public override string Describe() => Named("Split");
    }

    public partial class BadgeNode : HubNode
    {
        public string Text { get; set; }
        public string Tone { get; set; }

        public BadgeNode(string text, string tone)
        {
            Text = text;
            Tone = tone;
        }

        public override string Describe() => $"Badge: {Text}";
    }

    public partial class ProgressBarNode : HubNode
    {
        public string Label { get; set; }
        public float Value { get; set; }
        public float Max { get; set; }
        public string ValueText { get; set; }
        public string ToneKey { get; set; }

        public override string Describe() => $"Bar: {Label} {ValueText ?? F(Value) + " / " + F(Max)}";
    }

    public partial class StatRowNode : HubNode
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public string SingleSource { get; set; }
        public string ToneKey { get; set; }

        public override string Describe() =>
            string.IsNullOrEmpty(SingleSource) ? $"Row: {Label}: {Value}" : $"Row: {Label}: {SingleSource} {Value}";
    }

    public partial class BentoGridNode : HubNode
    {
        public int Columns { get; set; }
        public List<HubNode> Items { get; } = new();
        public override IEnumerable<HubNode> ChildNodes() => Items;
        public override string Describe() => Named("Grid");
    }

    public partial class ButtonNode : HubNode
    {
        public string Label { get; set; }
        public bool Primary { get; set; }
        public Action OnClick { get; set; }

        public ButtonNode(string label, bool primary)
        {
            Label = label;
            Primary = primary;
        }

        public override string Describe() => $"Button: {Label}";
    }

    public partial class HubPortalPip
    {
        public string Label { get; }
        public bool Active { get; }
        public string Tone { get; }

        public HubPortalPip(string label, bool active, string tone)
        {
            Label = label;
            Active = active;
            Tone = tone;
        }
    }

    public partial class HubPortalSummary
    {
        public string Headline { get; }
        public string Badge { get; }
        public string Description { get; }
        public List<HubPortalPip> Pips { get; }

        public HubPortalSummary(string headline, string badge, string description, List<HubPortalPip> pips)
        {
            Headline = headline;
            Badge = badge;
            Description = description;
            Pips = pips;
        }
    }
}
