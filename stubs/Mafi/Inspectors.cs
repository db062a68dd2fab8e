// Stands in for the game's API: inspectors, their manager and the game's own inspector widgets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Input;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Syncers;
using Mafi.Localization;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Library.FloatingPanel;

namespace Mafi.Unity
{
    public interface IUnityInputMgr { }
}

namespace Mafi.Unity.Audio
{
    public sealed class AudioDb { }
}

namespace Mafi.Unity.InputControl
{
    public sealed class CursorPickingManager { }
}

namespace Mafi.Unity.UiStatic.Cursors
{
    public sealed class CursorManager { }
}

namespace Mafi.Unity.Ui
{
    public sealed class KeyBindings
    {
        private readonly string m_name;
        internal KeyBindings(string name) { m_name = name; }
        public override string ToString() => m_name;
    }

    public sealed class ShortcutsManager
    {
        internal readonly HashSet<KeyBindings> Down = new HashSet<KeyBindings>();
        public KeyBindings ToggleRecipesPicker { get; } = new KeyBindings("ToggleRecipesPicker");
        public KeyBindings Search { get; } = new KeyBindings("Search");
        public bool IsDown(KeyBindings key) => Down.Contains(key);
    }

    public sealed class UiContext
    {
        internal UiContext(IInputScheduler inputScheduler) { InputScheduler = inputScheduler; }
        public ShortcutsManager ShortcutsManager { get; } = new ShortcutsManager();
        internal IInputScheduler InputScheduler { get; }
        /// <summary>The recipe picker a player has open, if any.</summary>
        internal Inspectors.RecipePicker OpenRecipePicker { get; set; }
    }

    /// <summary>Knows which inspector opens for which entity type and creates each inspector once.</summary>
    public sealed class InspectorsManager
    {
        private readonly Dict<Type, Type> m_inspectorsImplTypes = new Dict<Type, Type>();
        private readonly Dictionary<Type, object> m_inspectors = new Dictionary<Type, object>();
        private readonly DependencyResolver m_resolver;

        public InspectorsManager(AllImplementationsOf<IMod> allMods, Audio.AudioDb audioDb, InputControl.CursorPickingManager cursorPickingManager,
            DependencyResolver resolver, UiStatic.Cursors.CursorManager cursorManager, IUnityInputMgr inputMgr)
        {
            Mods = allMods.Implementations.ToArray();
            m_resolver = resolver;
            m_inspectorsImplTypes[typeof(OreSortingPlant)] = typeof(Inspectors.OreSortingPlantInspector);
        }

        /// <summary>The mods this manager was handed.</summary>
        internal IMod[] Mods { get; }

        /// <summary>The inspector for the entity's type, else for its nearest base type; null when there is none.</summary>
        internal object InspectorFor(object entity)
        {
            for (var type = entity.GetType(); type != null; type = type.BaseType)
            {
                if (!m_inspectorsImplTypes.TryGetValue(type, out var inspectorType)) continue;
                if (!m_inspectors.TryGetValue(inspectorType, out var inspector))
                    m_inspectors[inspectorType] = inspector = m_resolver.Resolve(inspectorType);
                return inspector;
            }
            return null;
        }

        /// <summary>Drops every inspector created so far; the next opening creates them anew.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisposeForHotReload() => m_inspectors.Clear();
    }
}

namespace Mafi.Unity.Ui.Library
{
    public class Display : UiComponent
    {
        private string m_value = "";
        public Display MinDigits(int digits) => this;
        public void Value(Percent value) => m_value = value.ToString();
        public void Value(Quantity value) => m_value = value.ToString();
        internal override string Line => m_value;
    }

    public sealed class SuffixIcon
    {
        public void Value(string iconPath, ColorRgba? tint) { }
    }

    public class DisplayWithIcon : UiComponent
    {
        private string m_value = "";
        private IProtoWithIcon m_icon;
        private DisplayState m_state;
        public DisplayWithIcon() { }
        public DisplayWithIcon(string iconPath) { }
        public DisplayWithIcon MinDigits(int digits) => this;
        public DisplayWithIcon ObserveValue(Func<Quantity> value) { this.Observe(value).Do(v => Value(v)); return this; }
        public DisplayWithIcon ObserveState(Func<DisplayState> state) { this.Observe(state).Do(State); return this; }
        public SuffixIcon AddSuffixIcon() => new SuffixIcon();
        public void IconValue(IProtoWithIcon icon) => m_icon = icon;
        public void Value(LocStrFormatted value) => m_value = value.ToString();
        public void Value(PartialQuantity value) => m_value = value.ToString();
        public void State(DisplayState state) => m_state = state;
        internal override string Line => $"{(m_icon == null ? "" : m_icon + " ")}{m_value} ({m_state})";
    }

    public class ProductBufferUi : UiComponent
    {
        private Option<ProductProto> m_product;
        private Quantity m_quantity, m_capacity;
        private DisplayState m_state;
        public ProductBufferUi(bool showBar = true) { Add(RightRow); }
        public Row RightRow { get; } = new Row();
        public void Values(Option<ProductProto> product, Quantity quantity, Quantity capacity, bool showZero = true)
        {
            m_product = product;
            m_quantity = quantity;
            m_capacity = capacity;
        }
        public void State(DisplayState state) => m_state = state;
        internal override string Line => $"{(m_product.HasValue ? m_product.Value.ToString() : "-")} {m_quantity}/{m_capacity} ({m_state})";
    }

    public class ProductQuantityUi : UiComponent
    {
        private ProductQuantity m_value;
        public ProductQuantityUi Value(ProductQuantity value) { m_value = value; return this; }
        internal override string Line => m_value.ToString();
    }

    public class MaintenanceBufferDetailedUi : UiComponent { }

    /// <summary>A slider over steps 0 to its top step.</summary>
    public class EdictSlider : UiComponent
    {
        private readonly int m_maxStep;
        private readonly Action<int?> m_onPreview;
        private Action<int> m_onValueChanged;
        private int m_step;
        private UiComponent m_floater;
        internal Func<Option<UiComponent>> FloaterContent;

        public EdictSlider(int maxStep, Action<int?> onPreview) { m_maxStep = maxStep; m_onPreview = onPreview; }
        public EdictSlider OnValueChanged(Action<int> onValueChanged) { m_onValueChanged = onValueChanged; return this; }
        public void UnlockAllSteps() { }
        public void Value(int step) => m_step = step;
        public void TrackerTranslateY(Px offset) { }
        public void Floater(UiComponent floater) => m_floater = floater;
        internal int Step => m_step;

        /// <summary>A player drags the tracker to a step and lets go: previews, the new value, then the end of the preview.</summary>
        internal void PlayerDrag(int step)
        {
            m_onPreview?.Invoke(step);
            m_step = step;
            m_onValueChanged?.Invoke(step);
            m_onPreview?.Invoke(null);
        }

        internal override string Line
        {
            get
            {
                var floater = m_floater ?? (FloaterContent?.Invoke() is { HasValue: true } f ? f.Value : null);
                return $"slider {m_step}/{m_maxStep}" + (floater == null ? "" : " {" + string.Join("  ", floater.Texts()) + "}");
            }
        }
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    /// <summary>What the game's inspector host needs of any inspector.</summary>
    internal interface IInspector
    {
        object Entity { get; }
        void Open(object entity);
        IEnumerable<UiComponent> Components { get; }
        InspectorStatus Status { get; }
        AlertIndicator AlertIndicator { get; }
        bool InputUpdate();
    }

    public sealed class InspectorStatus
    {
        private Func<Option<UiComponent>> m_floater;
        internal LocStrFormatted Text { get; private set; }
        internal DisplayState State { get; private set; }

        public void As(LocStrFormatted text, DisplayState state) { Text = text; State = state; }
        public void AsIdle() => As("Idle".AsLoc(), DisplayState.Muted);
        public void AsBroken() => As("Broken".AsLoc(), DisplayState.Danger);
        public void AsPaused() => As("Paused".AsLoc(), DisplayState.Warning);
        public void AsNoWorkers() => As("Not enough workers".AsLoc(), DisplayState.Danger);
        public void AsNoPower() => As("Not enough power".AsLoc(), DisplayState.Danger);
        public void AsNoComputing() => As("Not enough computing".AsLoc(), DisplayState.Danger);
        public void AsWaitingForInput() => As("Waiting for input".AsLoc(), DisplayState.Warning);
        public void AsFullOutput() => As("Output full".AsLoc(), DisplayState.Warning);
        public void AsWorking() => As("Working".AsLoc(), DisplayState.Positive);
        public void FloaterInteractive(Func<Option<UiComponent>> floater) => m_floater = floater;
        public void InfoIconPosition(Label.InfoIconPos position) { }

        internal string Line
        {
            get
            {
                var floater = m_floater?.Invoke() ?? Option<UiComponent>.None;
                return $"Status: {Text} ({State})" + (floater.HasValue ? " {" + string.Join("  ", floater.Value.Texts()) + "}" : "");
            }
        }
    }

    public class AlertIndicator
    {
        public sealed class Custom
        {
            public Custom(LocStrFormatted message, string iconPath) { Message = message; }
            public LocStrFormatted Message { get; set; }
        }

        internal readonly List<Custom> Visible = new List<Custom>();

        public void CustomNotificationVisible(Custom notification, bool visible)
        {
            Visible.Remove(notification);
            if (visible) Visible.Add(notification);
        }
    }

    public abstract class BaseInspector<TEntity> : IUpdaterRegistrar, IWindowHost, IInspector where TEntity : class
    {
        private readonly List<UiComponent> m_panels = new List<UiComponent>();

        protected BaseInspector(UiContext context) { Context = context; }

        public TEntity Entity { get; private set; }
        public UiContext Context { get; }
        public InspectorStatus Status { get; } = new InspectorStatus();
        public AlertIndicator AlertIndicator { get; } = new AlertIndicator();

        public void WindowSize(Px width, Px height) { }

        public PanelWithHeader AddPanelWithHeader(params UiComponent[] children) => AddPanelWithHeader(null, children);

        public PanelWithHeader AddPanelWithHeader(Action<Column> buildBody, params UiComponent[] children)
        {
            var panel = new PanelWithHeader();
            buildBody?.Invoke(panel.Body);
            foreach (var c in children) panel.Body.Add(c);
            m_panels.Add(panel);
            return panel;
        }

        protected void ScheduleCommand<TCmd>(TCmd cmd) => Context.InputScheduler.ScheduleInputCmd(cmd);

        /// <summary>Handles this frame's input; true when it was consumed.</summary>
        public virtual bool InputUpdate() => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnActivated() { }

        object IInspector.Entity => Entity;
        void IInspector.Open(object entity) { Entity = (TEntity)entity; OnActivated(); }
        IEnumerable<UiComponent> IInspector.Components => m_panels;
    }
}

namespace Mafi.Unity.Ui.Inspectors
{
    /// <summary>The game's own farm inspector.</summary>
    public class FarmInspector : BaseInspector<Farm>
    {
        public FarmInspector(UiContext context) : base(context) { }
    }

    /// <summary>The game's own ore sorting plant inspector.</summary>
    public class OreSortingPlantInspector : BaseInspector<OreSortingPlant>
    {
        public OreSortingPlantInspector(UiContext context) : base(context) { }
    }

    /// <summary>A window in which a player picks the recipes a machine runs.</summary>
    public sealed class RecipePicker
    {
        private readonly UiContext m_context;
        private readonly Func<IEnumerable<IRecipeForUi>> m_assigned;
        private readonly Func<IEnumerable<IRecipeForUi>> m_all;
        private readonly Action<IRecipeForUi> m_onPick;
        private readonly Action<IRecipeForUi> m_onUnpick;

        public RecipePicker(UiContext context, Func<IEnumerable<IRecipeForUi>> assigned, Func<IEnumerable<IRecipeForUi>> all,
            Action<IRecipeForUi> onPick, Action<IRecipeForUi> onUnpick)
        {
            m_context = context;
            m_assigned = assigned;
            m_all = all;
            m_onPick = onPick;
            m_onUnpick = onUnpick;
        }

        public bool IsOpen { get; private set; }
        internal bool IsSearchFocused { get; private set; }

        public void OpenIn(IWindowHost host) { IsOpen = true; m_context.OpenRecipePicker = this; }
        public void Close() { IsOpen = false; IsSearchFocused = false; m_context.OpenRecipePicker = null; }
        public void FocusSearch() => IsSearchFocused = true;

        /// <summary>A player picks a recipe: an assigned one is removed, any other is added.</summary>
        internal void PlayerPick(Proto.ID recipeId)
        {
            var recipe = m_all().First(r => r.Id.Equals(recipeId));
            if (m_assigned().Any(r => r.Id.Equals(recipeId))) m_onUnpick(recipe);
            else m_onPick(recipe);
        }

        internal string Line => $"Recipe picker: {string.Join(", ", m_all().Select(r => r.Id))}{(IsSearchFocused ? " [search]" : "")}";
    }

    public class RecipesColumn : UiComponent
    {
        public RecipesColumn(Px gap) { }
        public Px FinalizeLayout(Px width) => width;
        public bool IsNotEmpty => Children.Count > 0;
        public bool IsEmpty => Children.Count == 0;
    }

    public class MachineRecipeUi : UiComponent
    {
        private readonly IRecipeForUi m_recipe;
        internal readonly Action<int, int> OnReorder;

        public MachineRecipeUi(Func<IRecipeExecutorForUi> executor, IRecipeForUi recipe, Action<int, int> onReorder)
        {
            m_recipe = recipe;
            OnReorder = onReorder;
        }

        internal override string Line => $"recipe {m_recipe.Id}";
    }
}

namespace Mafi.Unity.Ui.Statistics
{
    public class StatisticsWindow
    {
        public sealed class Controller
        {
            internal int MaintenanceStatsOpened { get; private set; }
            public void OpenAndShowMaintenanceStats(Option<ProductProto> product) => MaintenanceStatsOpened++;
        }
    }
}

namespace UnityEngine
{
    // Stands in for UnityEngine.Mathf.
    public static class Mathf
    {
        /// <summary>
        /// When min is greater than max, System.Math.Clamp throws an ArgumentException for both
        /// overloads. Unity's Mathf.Clamp does not throw in that case: it returns min when the
        /// value is below min, otherwise max when the value is above max.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }
}
