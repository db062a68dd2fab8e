// Stands in for the game's API: the UI toolkit, as plain components that keep their state and render as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Prototypes;
using Mafi.Core.Syncers;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Library.FloatingPanel;
using Mafi.Unity.UiToolkit.Themes;

namespace Mafi.Unity.UiToolkit
{
    /// <summary>
    /// Builds the UI as a tree of plain objects whose layout and style calls return the component
    /// unchanged, and renders it as indented text. A shown component writes its Line, if it has
    /// one, and then its children two spaces further in. A Row joins its children's texts into one
    /// line, and a hidden or unrendered component writes nothing for its whole subtree. Components
    /// act as registrars, so ObserveValue and ObserveVisible register observers that set a toggle's
    /// value or a component's visibility when the value they read changes. Buttons only store their
    /// click action. Toggle.PlayerClick and TextField.PlayerSubmit stand for player input and call
    /// the handlers set with OnValueChanged and OnEditEnd.
    /// </summary>
    public static class Cls
    {
        public const string hazardStripesBg = "hazardStripesBg";
        public const string panel = "panel";
        public const string panelBg = "panelBg";
        public const string panelBorderToColor = "panelBorderToColor";
    }

    public static class Theme
    {
        public const int HazardStripesW = 64;
        public const int HazardStripesH = 64;
    }

    public static class TmpIcon
    {
        public const string ClockIcon = "<sprite name=clock>";
    }
}

namespace Mafi.Unity.UiToolkit.Themes
{
    public enum Outer { None, EdgeShadowTop }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public readonly struct Px
    {
        internal readonly float Value;
        internal Px(float value) { Value = value; }
        public static Px Auto => new Px(float.NaN);
        public Px Max(Px other) => other.Value > Value ? other : this;
        public static Px operator +(Px a, Px b) => new Px(a.Value + b.Value);
        public static Px operator -(Px a, Px b) => new Px(a.Value - b.Value);
        public static Px operator -(Px a) => new Px(-a.Value);
    }

    /// <summary>A piece of UI with children. It renders as one line of text (or none) and its children below it.</summary>
    public class UiComponent : IEnumerable, IUpdaterRegistrar
    {
        internal readonly List<UiComponent> Children = new List<UiComponent>();
        internal bool IsVisible = true;
        internal bool IsRendered = true;

        public UiComponent() { }

        public void Add(UiComponent child) => Children.Add(child);
        public void Add(IEnumerable<UiComponent> children) => Children.AddRange(children);
        public T AddAndReturn<T>(T child) where T : UiComponent { Add(child); return child; }
        public T AddCached<T>() where T : UiComponent, new() => AddAndReturn(new T());
        public void Clear() => Children.Clear();
        public void SetChildren(params UiComponent[] children) { Clear(); Children.AddRange(children); }

        /// <summary>What a player reads on this component, or null when it shows no text of its own.</summary>
        internal virtual string Line => null;
        internal bool Shown => IsVisible && IsRendered;

        internal virtual void Render(List<string> lines, string indent)
        {
            if (!Shown) return;
            var line = Line;
            if (line != null) lines.Add(indent + line);
            foreach (var c in Children) c.Render(lines, line != null ? indent + "  " : indent);
        }

        /// <summary>The texts of this component and its shown children, in order.</summary>
        internal IEnumerable<string> Texts()
        {
            if (!Shown) yield break;
            if (Line != null) yield return Line;
            foreach (var t in Children.SelectMany(c => c.Texts())) yield return t;
        }

        /// <summary>This component and every descendant.</summary>
        internal IEnumerable<UiComponent> Tree() => new[] { this }.Concat(Children.SelectMany(c => c.Tree()));

        IEnumerator IEnumerable.GetEnumerator() => Children.GetEnumerator();
    }

    public static class UiComponentExtensions
    {
        public static Px px(this int value) => new Px(value);
        public static Px pt(this int value) => new Px(value * 1.5f);

        // Layout and style: a text rendering has no layout, so these keep the component as it is.
        public static T Fill<T>(this T c) where T : UiComponent => c;
        public static T AlignSelfCenter<T>(this T c) where T : UiComponent => c;
        public static T AlignSelfStretch<T>(this T c) where T : UiComponent => c;
        public static T AlignSelfEnd<T>(this T c) where T : UiComponent => c;
        public static T AlignItemsStretch<T>(this T c) where T : UiComponent => c;
        public static T JustifyItemsCenter<T>(this T c) where T : UiComponent => c;
        public static T JustifyItemsSpaceBetween<T>(this T c) where T : UiComponent => c;
        public static T StyleGroup<T>(this T c) where T : UiComponent => c;
        public static T FontBold<T>(this T c) where T : UiComponent => c;
        public static T Large<T>(this T c) where T : UiComponent => c;
        public static T Compact<T>(this T c) where T : UiComponent => c;
        public static T MaxHeight<T>(this T c, Px value) where T : UiComponent => c;
        public static T MinWidth<T>(this T c, Px value) where T : UiComponent => c;
        public static T Width<T>(this T c, Px value) where T : UiComponent => c;
        public static T Width<T>(this T c, Percent value) where T : UiComponent => c;
        public static T Height<T>(this T c, Px value) where T : UiComponent => c;
        public static T MarginTop<T>(this T c, Px value) where T : UiComponent => c;
        public static T MarginLeftRight<T>(this T c, Px value) where T : UiComponent => c;
        public static T Padding<T>(this T c, Px value) where T : UiComponent => c;
        public static T Padding<T>(this T c, Px top, Px right, Px bottom, Px left) where T : UiComponent => c;
        public static T PaddingLeftRight<T>(this T c, Px value) where T : UiComponent => c;
        public static T PaddingTop<T>(this T c, Px value) where T : UiComponent => c;
        public static T Gap<T>(this T c, Px value) where T : UiComponent => c;
        public static T Class<T>(this T c, string cls) where T : UiComponent => c;
        public static T BackgroundTint<T>(this T c, ColorRgba? color) where T : UiComponent => c;
        public static T FixRepeatedBg<T>(this T c, float width, float height) where T : UiComponent => c;
        public static T FixRepeatedBgForPanel<T>(this T c) where T : UiComponent => c;
        public static T AbsolutePositionAll<T>(this T c, Px value) where T : UiComponent => c;
        public static T AbsolutePosition<T>(this T c, Px? top = null, Px? left = null, Px? right = null, Px? width = null) where T : UiComponent => c;
        public static T Tooltip<T>(this T c, LocStrFormatted tooltip, bool a = false, bool b = false) where T : UiComponent => c;

        public static T Visible<T>(this T c, bool visible) where T : UiComponent { c.IsVisible = visible; return c; }
        public static T VisibleForRender<T>(this T c, bool visible) where T : UiComponent { c.IsRendered = visible; return c; }
        public static T Add<T>(this T c, Action<T> build) where T : UiComponent { build(c); return c; }

        /// <summary>Keeps the toggle's value in sync with what the function reads.</summary>
        public static T ObserveValue<T>(this T toggle, Func<bool> value) where T : Toggle { toggle.Observe(value).Do(v => toggle.Value(v)); return toggle; }
        public static T ObserveVisible<T>(this T c, IUpdaterRegistrar registrar, Func<bool> visible) where T : UiComponent { registrar.Observe(visible).Do(v => c.IsVisible = v); return c; }
        public static T Floater<T>(this T slider, Func<Option<UiComponent>> floater) where T : Ui.Library.EdictSlider { slider.FloaterContent = floater; return slider; }
        public static T OnClick<T>(this T button, Action onClick, bool playSound = true) where T : Button { button.OnClickAction = onClick; return button; }
        public static UpointsButtonFloater AttachUpointsFloater(this Button button) => button.Floater = new UpointsButtonFloater();
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public enum DisplayState { Default, Normal, Positive, Warning, Negative, Danger, Muted }

    public class Row : UiComponent
    {
        public Row() { }
        public Row(Px gap) { }

        /// <summary>A row reads as one line: the texts of its children side by side.</summary>
        internal override void Render(List<string> lines, string indent)
        {
            var texts = Texts().ToList();
            if (texts.Count > 0) lines.Add(indent + string.Join("  ", texts));
        }
    }

    public class Column : UiComponent
    {
        public Column() { }
        public Column(Px gap) { }
        public Column(Outer style) { }
    }

    public class ScrollColumn : Column { }

    public class Panel : UiComponent
    {
        public Panel(bool withBorder) { Add(Body); }
        public Column Body { get; } = new Column();
        public void BodyAdd(Action<Column> build) => build(Body);
        public void BodyAdd(UiComponent child) => Body.Add(child);
    }

    public class PanelFooterRow : Row
    {
        public void BodyAdd(Action<Row> build, params UiComponent[] children) { build(this); foreach (var c in children) Add(c); }
    }

    public class PanelWithHeader : UiComponent
    {
        private LocStrFormatted m_title;
        internal PanelWithHeader() { Add(Body); }
        public Column Body { get; } = new Column();
        public PanelWithHeader Title(LocStrFormatted title) { m_title = title; return this; }
        public PanelWithHeader Title(LocStrFormatted title, LocStrFormatted tooltip) => Title(title);
        public PanelWithHeader TitleTooltip(LocStrFormatted tooltip) => this;
        internal override string Line => $"== {m_title} ==";
    }

    public class Icon : UiComponent
    {
        private Option<IProtoWithIcon> m_proto;
        public Icon() { }
        public Icon(string path) { }
        public Icon Value(Option<IProtoWithIcon> proto) { m_proto = proto; return this; }
        internal override string Line => m_proto.HasValue ? m_proto.Value.ToString() : null;
    }

    public class Label : UiComponent
    {
        public enum InfoIconPos { Start, End }
        private readonly LocStrFormatted m_text;
        public Label(LocStrFormatted text) { m_text = text; }
        internal override string Line => m_text.ToString();
    }

    public sealed class ButtonStyle { }

    public class Button : UiComponent
    {
        public static ButtonStyle Unity { get; } = new ButtonStyle();
        public static ButtonStyle Primary { get; } = new ButtonStyle();
        internal Action OnClickAction;
        internal UpointsButtonFloater Floater;
        internal virtual string Caption => "";
        internal override string Line => $"({Caption})" + (Floater == null ? "" : " {" + string.Join("  ", Floater.Texts()) + "}");
    }

    public class ButtonIconText : Button
    {
        private readonly LocStrFormatted m_text;
        private bool m_selected;
        public ButtonIconText(ButtonStyle style, string icon, LocStrFormatted text) { m_text = text; }
        public ButtonIconText(string icon, LocStrFormatted text) { m_text = text; }
        public ButtonIconText Toggleable() => this;
        public void Selected(bool selected) => m_selected = selected;
        internal override string Caption => m_text + (m_selected ? " *" : "");
    }

    public class ButtonIcon : Button
    {
        private readonly string m_icon;
        public ButtonIcon(ButtonStyle style, string icon) { m_icon = icon; }
        internal override string Caption => System.IO.Path.GetFileNameWithoutExtension(m_icon);
    }

    public class VerticalDivider : UiComponent
    {
        internal override string Line => "|";
    }

    public class Toggle : UiComponent
    {
        private bool m_value;
        private LocStrFormatted m_label;
        private Action<bool> m_onValueChanged;
        public Toggle() { }
        public Toggle(bool value) { m_value = value; }
        public Toggle Label(LocStrFormatted label) { m_label = label; return this; }
        public Toggle OnValueChanged(Action<bool> onValueChanged) { m_onValueChanged = onValueChanged; return this; }
        public void Value(bool value) => m_value = value;
        public bool GetValue() => m_value;
        /// <summary>A player's click: the value flips and the handler hears of it.</summary>
        internal void PlayerClick() { m_value = !m_value; m_onValueChanged?.Invoke(m_value); }
        internal override string Line => $"[{(m_value ? "x" : " ")}] {m_label}";
    }

    public class TextField : UiComponent
    {
        private string m_text = "";
        private LocStrFormatted m_label;
        private Action<string> m_onEditEnd;
        public TextField Label(LocStrFormatted label) { m_label = label; return this; }
        public TextField ForFieldSetMinWidth(Px width) => this;
        public TextField ForFieldSetMaxWidth(Px width) => this;
        public TextField SelectAllOnFocus(bool selectAll) => this;
        public TextField OnEditEnd(Action<string> onEditEnd) { m_onEditEnd = onEditEnd; return this; }
        public void Text(string text) => m_text = text;
        public void SetValue(LocStrFormatted value) => m_text = value.ToString();
        /// <summary>A player types the text and presses Enter.</summary>
        internal void PlayerSubmit(string text) { m_text = text; m_onEditEnd?.Invoke(text); }
        internal override string Line => $"{m_label}: [{m_text}]";
    }

    public class ProgressBar : UiComponent
    {
        private Percent m_value;
        private DisplayState m_state;
        public ProgressBar StatePositive() { m_state = DisplayState.Positive; return this; }
        public void Value(Percent value) => m_value = value;
        public void State(DisplayState state) => m_state = state;
        internal override string Line => $"bar {m_value} ({m_state})";
    }

    public class ProgressBarPercentInline : UiComponent
    {
        private Percent m_value;
        public void Value(Percent value) => m_value = value;
        internal override string Line => $"bar {m_value}";
    }
}

namespace Mafi.Unity.UiToolkit.Library.FloatingPanel
{
    public static class Window
    {
        public static readonly Px WINDOW_WIDTH_OVERHEAD = 20.px();
    }

    public interface IWindowHost { }

    public sealed class CostSuffix
    {
        internal LocStrFormatted Text;
        public void Value(LocStrFormatted text) => Text = text;
    }

    /// <summary>The floater that a button shows on hover, with the Unity it costs.</summary>
    public class UpointsButtonFloater : UiComponent
    {
        private LocStrFormatted m_title;
        private Upoints m_cost;
        private readonly CostSuffix m_suffix = new CostSuffix();
        public UpointsButtonFloater Title(LocStrFormatted title) { m_title = title; return this; }
        public UpointsButtonFloater Desc(LocStrFormatted desc) => this;
        public UpointsButtonFloater Cost(Upoints cost) { m_cost = cost; return this; }
        public CostSuffix AddCostSuffix() => m_suffix;
        internal override string Line => $"{m_title}: {m_cost}{(m_suffix.Text.IsNotEmpty ? " " + m_suffix.Text : "")}";
    }
}
