/*
 * Builds a replacement inspector for rainwater harvesters and swaps it into the inspectors
 * manager's type table through reflection, so harvester inspectors open as this class. The upper
 * panel shows stored water, an estimated yield and a status that depends on rain and fill level.
 * The lower panel has a nine-step overclock slider and a set-as-default toggle, both of which
 * write through RainwaterHarvesterOverclockManager. Observers read the rate and the default flag
 * back from that manager, so the slider, displays, bar and toggle follow the manager's state
 * rather than their own.
 */
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Environment;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Syncers;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Library.FloatingPanel;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Themes;
using System;
using System.Linq;
using System.Reflection;

namespace OverclockingMod.RainwaterHarvesterModule;

[GlobalDependency(RegistrationMode.AsEverything)]
internal class CustomRainwaterHarvesterInspector : BaseInspector<RainwaterHarvester> {
    private EdictSlider _overclockSlider;
    private Toggle _setAsDefaultToggle;
    private Display _overclockDisplay;
    private Display _floaterOverclockDisplay;

    public CustomRainwaterHarvesterInspector(UiContext context, InspectorsManager inspectorsManager, WeatherManager weatherManager)
    : base(context) {
        // The private m_inspectorsImplTypes map of InspectorsManager is edited in place; mapping
        // RainwaterHarvester to this type makes later inspector lookups for harvesters build this
        // class.
        var field = typeof(InspectorsManager).GetField("m_inspectorsImplTypes", BindingFlags.NonPublic | BindingFlags.Instance);
        var dictionary = (Dict<Type, Type>)field.GetValue(inspectorsManager);
        dictionary[typeof(RainwaterHarvester)] = typeof(CustomRainwaterHarvesterInspector);
            
        ProductBufferUi bufferUi = new ProductBufferUi();
        DisplayWithIcon display = new DisplayWithIcon();

        Column yieldColumn = new Column(Outer.EdgeShadowTop);
        Row yieldRow = new Row(2.pt());
        yieldRow.Add((Row c) => c.AlignSelfCenter());
        yieldRow.Add(new Label(Tr.EstimatedWaterYieldTitle));
        yieldRow.Add(display.Compact().Tooltip(string.Format("/ 60 {0}", TmpIcon.ClockIcon).AsLoc()));
        yieldColumn.Add(yieldRow);
            
        AddPanelWithHeader(
            (Column c) => c.Gap(2.pt()),
            bufferUi.Width(80.Percent()).AlignSelfCenter(),
            yieldColumn.PaddingTop(2.pt()).MarginTop(2.pt())).Title(Tr.WaterStored);
        // Status combines both observed values: raining and full gives the negative full-storage
        // message, raining and not full the positive collecting one, and no rain a warning
        // whatever the fill level.
        this.Observe(() => weatherManager.CurrentWeather.RainIntensity.IsPositive).Observe(() => this.Entity.IsFull).Do((isRaining, isFull) =>
        {
            if (isRaining)
            {
                if (isFull)
                    this.Status.As(Tr.RainHarvester_FullStorage, DisplayState.Negative);
                else
                    this.Status.As(Tr.RainHarvester_Collecting, DisplayState.Positive);
            }
            else
                this.Status.As(Tr.RainHarvester_WaitingForRain, DisplayState.Warning);
            // The buffer turns negative whenever storage is full, even when it is not raining.
            bufferUi.State(isFull ? DisplayState.Negative : DisplayState.Default);
        });
        this.Observe<FluidProductProto>(() => this.Entity.Prototype.WaterProto).Observe<Quantity>(() => this.Entity.Capacity).Observe<Quantity>(() => this.Entity.StoredWater).Do((waterProto, capacity, quantity) =>
        {
            bufferUi.Values(Option<ProductProto>.Some(waterProto), quantity, capacity);
            display.IconValue(waterProto);
        });
        // The estimate applies 14 to the rain sum, multiplies by the per-day full-rain amount and
        // divides by 12; that result is shown as the yield value.
        this.Observe<PartialQuantity>(() => weatherManager.GetSumOfRainyFortnights().Apply(14) * this.Entity.WaterCollectedPerDayFullRain / 12).Do(avgCollectionPerMonth => display.Value(avgCollectionPerMonth));
        Panel panel = new Panel(true);
        panel.BodyAdd((Column body) => body.Padding(4.pt(), 3.pt(), 14.pt(), 3.pt()));
        panel.BodyAdd(new UiComponent().Class(Cls.hazardStripesBg).BackgroundTint(new ColorRgba(16766976, 180)).FixRepeatedBg(Theme.HazardStripesW, Theme.HazardStripesH));
        UiComponent panelFrame = new UiComponent();
        panelFrame.Add((UiComponent c) => c.Class(Cls.panel).AbsolutePositionAll(6.px()));
        panelFrame.Add(new UiComponent().Class(Cls.panelBg).FixRepeatedBgForPanel());
        panelFrame.Add(new UiComponent().Class(Cls.panelBorderToColor).BackgroundTint(new ColorRgba(3355443, byte.MaxValue)));
        panel.Body.Add(panelFrame);

        Row levelRow = new Row(2.pt()).Fill();
        Icon powerIcon = new Icon("Assets/Unity/UserInterface/General/Power.svg").Large();
        Label levelLabel = new Label(ModTranslation.Tr("Level").AsLoc()).FontBold();
        this._overclockDisplay = new Display().MinDigits(4).Large();
        Column barColumn = new Column().Fill().AlignItemsStretch();
        // The bar sits absolutely positioned in the same column as the slider, inset 6 px on both
        // sides and 26 px from the top.
        ProgressBar powerBar = new ProgressBar().AbsolutePosition(6.px(), 26.px(), null, 6.px()).StatePositive();

        Column floaterColumn = new Column();
        this._floaterOverclockDisplay = new Display().MinDigits(4).Large();
        Row floaterRow = new Row(2.pt());
        floaterRow.Add(new Label(ModTranslation.Tr("Overclock Level:").AsLoc()));
        floaterRow.Add(this._floaterOverclockDisplay);
        floaterColumn.Add(floaterRow);

        // Turning the toggle on stores this harvester as the default source; turning it off drops
        // the default for the whole prototype, not only for this entity.
        this._setAsDefaultToggle = new Toggle().Label(ModTranslation.Tr("Set as Default").AsLoc()).Tooltip(ModTranslation.Tr("Save these settings as default for this building type").AsLoc(), true, false).OnValueChanged(isOn => {
            if (isOn)
            {
                RainwaterHarvesterOverclockManager.SetHarvesterAsDefault(this.Entity);
            }
            else
            {
                RainwaterHarvesterOverclockManager.RemoveDefaultForPrototype(this.Entity.Prototype);
            }
        });
        // Overclock percentages indexed by slider step: step 0 is 100%, step 3 is 600% and step 8
        // is 3000%.
        int[] values = new int[9] { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };
        // The top step is values.Length - 1 = 8, giving nine positions; the constructor callback
        // does nothing, so rate changes only go through OnValueChanged.
        this._overclockSlider = new EdictSlider(values.Length - 1, (int? step) => { }).OnValueChanged(step =>
        {
            // The upper bound is the last index of values, the slider's top step.
            if (step >= 0 && step <= values.Length - 1)
            {
                // For example, step 5 sets a rate of 1000%.
                RainwaterHarvesterOverclockManager.SetOverclockRate(this.Entity, values[step].Percent());
            }
        });
        this._overclockSlider.UnlockAllSteps();

        this._overclockSlider.Floater(floaterColumn);
        this._overclockSlider.TrackerTranslateY(-6.px());

        this._overclockSlider.MinWidth(300.px());

        barColumn.SetChildren(new UiComponent[] { powerBar, this._overclockSlider });
        levelRow.Add(powerIcon);
        levelRow.Add(levelLabel);
        levelRow.Add(this._overclockDisplay);
        levelRow.Add(barColumn.Fill());
        panel.Body.Add(levelRow);

        Column panelColumn = new Column(1.pt());
        panelColumn.Add(panel);
        PanelWithHeader overclockPanel = this.AddPanelWithHeader(panelColumn).Title(string.Concat(ModTranslation.Tr("Rainwater Harvester Overclocking"), " - ", ModTranslation.Tr("Designed by EVVANOR")).AsLoc());
        Row bottom = new Row(5.pt()).Fill();
        bottom.Add(this._setAsDefaultToggle);
        overclockPanel.Body.Add(bottom.PaddingLeftRight(10.pt()));

        this.Observe<Percent>(() => RainwaterHarvesterOverclockManager.GetOverclockRate(this.Entity)).Observe<bool>(() => RainwaterHarvesterOverclockManager.IsDefaultSourceEntity(this.Entity)).Do((overclockRate, isDefaultSource) =>
        {
            // Reverse lookup from rate to step: a rate of 600% gives 6.0 * 100 = 600, which
            // matches index 3. A rate that matches no entry within 1 leaves the slider at step 0,
            // while the numeric displays still show the real rate.
            int selectedStep = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (Math.Abs(overclockRate.ToFloat() * 100f - values[i]) < 1f)
                {
                    selectedStep = i;
                    break;
                }
            }
            this._overclockSlider.Value(selectedStep);
            this._overclockDisplay.Value(overclockRate);
            this._floaterOverclockDisplay.Value(overclockRate);
            // The bar fills in proportion to the 3000% top value, so a rate of 1500% shows it half
            // full.
            powerBar.Value(overclockRate / 3000.Percent());
            // A zero rate mutes the bar.
            powerBar.State(overclockRate.IsPositive ? DisplayState.Positive : DisplayState.Muted);
            this._setAsDefaultToggle.Value(isDefaultSource);
        });
    }
}
