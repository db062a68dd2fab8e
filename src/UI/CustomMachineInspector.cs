/*
 * Builds the inspector window for a selected machine and puts itself in place of the game's own
 * machine inspector when it is constructed. Besides the usual sections for status, recipes, boost,
 * buffer trashing, reserve and maintenance, it adds an overclocking panel. The constructor builds
 * every component once. Observe, ObserveIndexable and DoOnSync chains then read the currently
 * inspected Entity and push fresh values into those components whenever the observed values
 * change. Player actions either go out as scheduled game commands or call OverclockManager
 * directly to change the overclock rate and its four effect flags. InputUpdate adds keyboard
 * shortcuts for the recipe picker before handing over to the base inspector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.WellPumps;
using Mafi.Core.Maintenance;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Syncers;
using Mafi.Core.Vehicles;
using Mafi.Localization;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Library.FloatingPanel;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.Ui.Statistics;

using Mafi.Unity.UiToolkit.Themes;
using HarmonyLib;

using OverclockingMod.Overclocking;

namespace OverclockingMod.UI
{
    /// <summary>
    /// Registered as a global dependency under its own type, so the container creates the instance
    /// and supplies the three constructor services.
    /// </summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    internal class CustomMachineInspector : BaseInspector<Machine>
    {
        /// <summary>
        /// Lower bound on the window width. The recipe sync callback widens the window past it when
        /// recipes need more room, but never sets it below this value.
        /// </summary>
        private static readonly Px MIN_WIDTH = 650.px();

        /// <summary>
        /// Machine state as of the last status refresh. The status floater reads this copy so that
        /// its content matches what the status line currently shows.
        /// </summary>
        public Machine.State lastSeenStatus = Machine.State.Idle;

        /// <summary>
        /// Reused set that the status floater fills with the products the machine is waiting for.
        /// </summary>
        public Set<ProductProto> missingProducts;

        /// <summary>
        /// Alert entry whose text and visibility follow the machine's slow-down message.
        /// </summary>
        public AlertIndicator.Custom slowDownNotif;

        public UpointsButtonFloater boostBtnFloater;

        public ButtonIconText boostBtn;

        /// <summary>
        /// Reused list that the trash observer refills on each poll with the products the trash
        /// button would discard. The same list is returned as the observed value.
        /// </summary>
        public Lyst<ProductQuantity> productsCache;

        public ButtonIcon trashBtn;

        public VerticalDivider trashBtnDivider;

        public Row trashProductsRow;

        /// <summary>
        /// Map from each assigned recipe to its row component, rebuilt by the recipe sync callback.
        /// </summary>
        public Dict<RecipeProto, MachineRecipeUi> recipesCache;

        /// <summary>
        /// Handed to every recipe row; it turns a move from one index to another into a
        /// ReorderRecipeCmd for this machine.
        /// </summary>
        public Action<int, int> onReorder;

        public ButtonIconText addRemoveRecipesBtn;

        public ButtonIconText addFirstRecipeBtn;

        /// <summary>
        /// The inspected entity cast to a virtual-resource miner, or null when it is not one. The
        /// reserve panel's observers read this field so they do not cast on every poll.
        /// </summary>
        public IVirtualResourceMiningEntity lastSeenVirtualMiningEntity;

        public PanelWithHeader reservePanel;

        public ProductBufferUi bufferUi;

        public PanelWithHeader maintenancePanel;

        public IMaintenanceBufferReadonly buffer;

        public MaintenanceBufferDetailedUi floater;

        /// <summary>
        /// Picker for adding and removing recipes. It is opened by both footer buttons and toggled
        /// by the shortcut in InputUpdate.
        /// </summary>
        private readonly RecipePicker m_recipePicker;

        /// <summary>
        /// Harmony's AccessTools reads the private m_inspectorsImplTypes dictionary of the given
        /// InspectorsManager by reflection and points its Machine entry at this class, so selecting
        /// a Machine opens this inspector. The swap only happens once the container has built this
        /// instance.
        /// </summary>
        public CustomMachineInspector(
            UiContext context,
            StatisticsWindow.Controller statisticsController,
            InspectorsManager inspectorsManager
        )
            : base(context)
        {
            ((Dict<Type, Type>)
                AccessTools
                    .Field(typeof(InspectorsManager), "m_inspectorsImplTypes")
                    .GetValue(inspectorsManager))[typeof(Machine)] =
                typeof(CustomMachineInspector);
            Display display = new Display().MinDigits(4);
            // Starts at the minimum width with automatic height; the recipe sync callback may
            // widen it later.
            this.WindowSize(CustomMachineInspector.MIN_WIDTH, Px.Auto);
            this.lastSeenStatus = Machine.State.Idle;
            // The three values are observed as one chain. The callback runs when any of state,
            // utilization or speed factor changes and receives the current value of all three.
            this.Observe<Machine.State>(() => this.Entity.CurrentState)
                .Observe<Percent>(() => this.Entity.Utilization)
                .Observe<Percent>(() => this.Entity.SpeedFactor)
                .Do(
                    (state, utilization, speedFactor) =>
                    {
                        // Saved before anything else so that a status floater opened later knows
                        // whether the machine is waiting for input.
                        this.lastSeenStatus = state;
                        // Maps each machine state to a status text and style. A state with no case
                        // here leaves the status as it was.
                        switch (state)
                        {
                            case Machine.State.Idle:
                                this.Status.AsIdle();
                                break;
                            case Machine.State.Broken:
                                this.Status.AsBroken();
                                break;
                            case Machine.State.Paused:
                                this.Status.AsPaused();
                                break;
                            case Machine.State.MissingWorkers:
                                this.Status.AsNoWorkers();
                                break;
                            case Machine.State.MissingPower:
                                this.Status.AsNoPower();
                                break;
                            case Machine.State.MissingComputing:
                                this.Status.AsNoComputing();
                                break;
                            case Machine.State.WaitingForInput:
                                this.Status.AsWaitingForInput();
                                break;
                            case Machine.State.InvalidPlacement:
                                // Invalid placement has no dedicated helper, so a translated text
                                // is paired with the Danger style.
                                this.Status.As(
                                    Tr.EntityStatus__InvalidPlacement,
                                    DisplayState.Danger
                                );
                                break;
                            case Machine.State.FullOutput:
                                this.Status.AsFullOutput();
                                break;
                            case Machine.State.NoRecipe:
                                // A missing recipe is also shown with the Danger style through the
                                // generic As call.
                                this.Status.As(Tr.EntityStatus__NoRecipe, DisplayState.Danger);
                                break;
                            case Machine.State.Working:
                                // Working is split three ways. Utilization below 100% gives a
                                // warning that quotes it, so 75% shows 75. Otherwise, a speed
                                // factor not near 100% gives the same warning quoting the speed,
                                // so a fully utilized machine overclocked to 200% shows 200. Only
                                // when both are full does plain working appear.
                                if (utilization < Percent.Hundred)
                                    this.Status.As(
                                        Tr.EntityStatus__WorkingPartially.Format(utilization.ToStringRounded()),
                                        DisplayState.Warning
                                    );
                                else if (!speedFactor.IsNearHundred)
                                    this.Status.As(
                                        Tr.EntityStatus__WorkingPartially.Format(speedFactor.ToStringRounded()),
                                        DisplayState.Warning
                                    );
                                else
                                    this.Status.AsWorking();
                                break;
                        }
                    }
                );
            // Allocated once and refilled by the floater on every hover instead of being created
            // anew.
            this.missingProducts = new Set<ProductProto>();
            // The floater builder runs when the status is hovered. It returns content only if the
            // last seen state was WaitingForInput and at least one input is missing; otherwise it
            // returns None and nothing extra is shown.
            this.Status.FloaterInteractive(() =>
            {
                if (this.lastSeenStatus == Machine.State.WaitingForInput)
                {
                    // Fills the shared set with the inputs the machine reports as missing.
                    this.Entity.GetAllMissingInputs(this.missingProducts);
                    if (this.missingProducts.IsNotEmpty)
                    {
                        // Turns each missing product into a large icon built from its prototype.
                        List<Icon> icons = this.missingProducts
                            .Select(
                                x =>
                                    new Icon().Large().Value(
                                        Option.Create((IProtoWithIcon)x)
                                    )
                            )
                            .ToList<Icon>();
                        // A 2 pt row with the "waiting for products" label followed by the icons.
                        return new Row(2.pt())
                            {
                                {
                                    new Label(
                                        Tr.EntityStatus__WaitingForProductsTooltip.AppendColon()
                                    )
                                },
                                {
                                    icons
                                }
                            };
                    }
                }
                return Option<UiComponent>.None;
            });
            this.Status.InfoIconPosition(Label.InfoIconPos.Start);
            // Created once with an empty message; the observer below sets the real text.
            this.slowDownNotif = new AlertIndicator.Custom(
                LocStrFormatted.Empty,
                "Assets/Unity/UserInterface/General/Speed.svg"
            );
            // On every change of the slow-down message, the alert's text is replaced. The alert is
            // shown only while that message is not empty.
            this.Observe<LocStrFormatted>(() => this.Entity.GetSlowDownMessageForUi())
                .Do(
                        msg =>
                        {
                            this.slowDownNotif.Message = msg;
                            this.AlertIndicator.CustomNotificationVisible(
                                this.slowDownNotif,
                                msg.IsNotEmpty
                            );
                        }
                );
            // Gives the picker a source of the assigned recipes in their UI form, a source of
            // every recipe the prototype offers for the UI, and an add callback and a remove
            // callback. Both callbacks schedule MachineToggleRecipeActiveCmd with the recipe's id,
            // so adding and removing go through the same command.
            this.m_recipePicker = new RecipePicker(
                this.Context,
                        () =>
                            this.Entity.RecipesAssigned.Select(
                                r => this.Entity.Prototype.GetRecipeForUi(r)
                            ),
                        () => this.Entity.Prototype.RecipesForUi.AsEnumerable(),
                        r =>
                            this.ScheduleCommand<MachineToggleRecipeActiveCmd>(
                                new MachineToggleRecipeActiveCmd(
                                    this.Entity.Id,
                                    new RecipeProto.ID(r.Id.Value)
                                )
                            ),
                        r =>
                            this.ScheduleCommand<MachineToggleRecipeActiveCmd>(
                                new MachineToggleRecipeActiveCmd(
                                    this.Entity.Id,
                                    new RecipeProto.ID(r.Id.Value)
                                )
                            )
            );
            // Each click schedules MachineBoostToggleCmd. The button's selected look comes from
            // the boost observer below, not from the click itself.
            this.boostBtn = new ButtonIconText(
                Mafi.Unity.UiToolkit.Library.Button.Unity,
                "Assets/Unity/UserInterface/General/Speed.svg",
                Tr.BoostMachine__Enable
            ).Toggleable().OnClick(() => this.ScheduleCommand<MachineBoostToggleCmd>(new MachineBoostToggleCmd(this.Entity.Id))
            );
            // Floater for the Unity-points cost. It starts with the vehicle recovery cost and
            // switches to the machine's own boost cost once the machine reports one.
            this.boostBtnFloater = this.boostBtn.AttachUpointsFloater()
                .Title(Tr.BoostMachine__Enable)
                .Desc(Tr.BoostMachine__Tooltip)
                .Cost(VehiclesManager.VEHICLE_RECOVERY_COST);
            // Appends "/ 60" and the clock glyph after the cost figure.
            this.boostBtnFloater.AddCostSuffix().Value(("/ 60 " + TmpIcon.ClockIcon).AsLoc());
            // When BoostCost is null, the button is hidden and the floater keeps its previous
            // cost. Otherwise the cost is updated. The title and the selected state follow
            // IsBoostRequested: for example, Disable is shown while a boost is requested.
            this.Observe<Upoints?>(() => this.Entity.BoostCost)
                .Observe<bool>(() => this.Entity.IsBoostRequested)
                .Do(
                            (boostCost, isBoosted) =>
                            {
                                if (boostCost.HasValue)
                                    this.boostBtnFloater.Cost(boostCost.Value);
                                this.boostBtnFloater.Title(
                                    isBoosted ? Tr.BoostMachine__Disable : Tr.BoostMachine__Enable
                                );
                                this.boostBtn.Selected(isBoosted);
                                this.boostBtn.VisibleForRender(boostCost.HasValue);
                            }
                );
            // Schedules ClearUnusedMachineBuffersCmd for the inspected machine.
            this.trashBtn = new ButtonIcon(
                Mafi.Unity.UiToolkit.Library.Button.Unity,
                "Assets/Unity/UserInterface/General/Trash128.png"
            ).OnClick(() => this.ScheduleCommand<ClearUnusedMachineBuffersCmd>(new ClearUnusedMachineBuffersCmd(this.Entity.Id)));
            // The floater shows a fixed discard cost, a title, a description and a row listing the
            // products that would be discarded.
            UpointsButtonFloater trashBtnFloater = this.trashBtn.AttachUpointsFloater();
            trashBtnFloater.Cost(MachineCommandsProcessor.COST_TO_DISCARD_PRODUCTS);
            trashBtnFloater.Desc(Tr.RemoveProductsInBuffers__Tooltip);
            trashBtnFloater.Title(Tr.RemoveProductsInBuffers__Title);
            // Kept in a field so the observer below can refill it whenever the list of products
            // changes.
            this.trashProductsRow = trashBtnFloater.AddAndReturn<Row>(new Row().StyleGroup().MarginTop(2.pt()).Padding(2.pt()).AlignSelfStretch());
            this.trashBtnDivider = new VerticalDivider().MarginLeftRight(2.pt());
            this.productsCache = new Lyst<ProductQuantity>();
            // Each poll empties the shared list, asks the machine for the products sitting in
            // unused buffers, and returns that same list as the observed value.
            this.ObserveIndexable<ProductQuantity>(() =>
            {
                this.Entity.GetUnusedBuffersToClear(
                    this.productsCache.ClearAndReturn()
                );
                return this.productsCache;
            })
            .Do(
                        products =>
                        {
                            // The trash button and its divider are visible only while there is
                            // something to discard.
                            this.trashBtn.Visible<ButtonIcon>(
                                products.IsNotEmpty
                            );
                            this.trashBtnDivider.Visible<VerticalDivider>(
                                products.IsNotEmpty
                            );
                            // Rebuilt from scratch on each change, with one compact
                            // product-quantity entry per product.
                            this.trashProductsRow.Clear();
                            foreach (ProductQuantity pq in products)
                                this.trashProductsRow.AddCached<ProductQuantityUi>()
                                    .Compact()
                                    .Value(pq);
                        }
            );
            // Declared here so the recipe sync callback further down can fill it. Its height is
            // capped at 440 px inside the scroll column.
            RecipesColumn recipes;
            ScrollColumn scrollColumn = new ScrollColumn()
            {
                    (
                        recipes = new RecipesColumn(1.pt()).AlignItemsStretch().MaxHeight(440.px())
                    )
            };
            // Footer with the boost button at one end and the trash and recipe buttons at the
            // other, spread by space-between.
            PanelFooterRow panelFooterRow = new PanelFooterRow();
            Row recipeButtonsRow = new Row();
            recipeButtonsRow.Add(this.trashBtn);
            recipeButtonsRow.Add(this.trashBtnDivider);
            // Two buttons open the same picker. The recipe sync callback shows this primary one
            // only when no recipe is assigned, and the plus-minus one only when at least one is.
            this.addFirstRecipeBtn = new ButtonIconText(
                Mafi.Unity.UiToolkit.Library.Button.Primary,
                "Assets/Unity/UserInterface/General/PlusThin.svg",
                Tr.Recipes__SetAction
            ).OnClick(() => m_recipePicker.OpenIn(this));
            this.addRemoveRecipesBtn = new ButtonIconText(
                "Assets/Unity/UserInterface/General/PlusMinus.svg",
                Tr.Recipes__SetAction
            ).OnClick(() => m_recipePicker.OpenIn(this));
            recipeButtonsRow.Add(this.addFirstRecipeBtn);
            recipeButtonsRow.Add(this.addRemoveRecipesBtn);
            panelFooterRow.BodyAdd(c => c.JustifyItemsSpaceBetween(), this.boostBtn, recipeButtonsRow);
            scrollColumn.Add(panelFooterRow);
            // Wraps the recipe list and its footer in a titled panel with a tooltip.
            this.AddPanelWithHeader(scrollColumn).Title(Tr.Recipes).TitleTooltip(Tr.Recipes__Tooltip);
            // State shared by the overclock closures. levelToPreview is written by the slider's
            // preview callback; while it is not null, the level displays show that step instead of
            // the machine's current one.
            int? levelToPreview = null;
            EdictSlider overclockSlider = null;
            Display floaterPowerLevel = null;
            Column sliderFloater = null;
            // Panel body: a tinted hazard-stripe background, and a frame inset 6 px on every side
            // that carries the panel background and border.
            Panel panel = new Panel(true);
            panel.BodyAdd(c => c.Padding(4.pt(), 3.pt(), 14.pt(), 3.pt()));
            panel.BodyAdd(
                    new UiComponent()
                        .Class(Mafi.Unity.UiToolkit.Cls.hazardStripesBg)
                        .BackgroundTint(new ColorRgba(16766976, 180))
                        .FixRepeatedBg(Mafi.Unity.UiToolkit.Theme.HazardStripesW, Mafi.Unity.UiToolkit.Theme.HazardStripesH));
            UiComponent panelFrame = new UiComponent();
            panelFrame.Add(
                        c =>
                            c.Class(Mafi.Unity.UiToolkit.Cls.panel)
                                .AbsolutePositionAll(6.px())
            );
            panelFrame.Add(new UiComponent().Class(Mafi.Unity.UiToolkit.Cls.panelBg).FixRepeatedBgForPanel());
            panelFrame.Add(new UiComponent().Class(Mafi.Unity.UiToolkit.Cls.panelBorderToColor).BackgroundTint(new ColorRgba(3355443, 255)));
            panel.Body.Add(panelFrame);
            // Heat row with a temperature icon and a percent bar. The refresh callback fills the
            // bar with the shown level divided by OverclockManager.MAX_OVERCLOCK_RATE.
            Row heatRow = new Row(2.pt());
            heatRow.Add(c => c.AlignSelfStretch().PaddingLeftRight(2.pt()));
            Icon heatIcon = new Icon("Assets/Unity/UserInterface/General/Temperature.svg").Large();
            heatRow.Add(heatIcon);
            ProgressBarPercentInline heatBar = new ProgressBarPercentInline().Fill<ProgressBarPercentInline>();
            heatRow.Add(heatBar);
            panel.Body.Add(heatRow);
            // Level row: power icon, bold label, numeric level, and a column in which a thin
            // positioned progress bar sits together with the slider.
            Row levelRow = new Row(2.pt()).Fill<Row>();
            Icon powerIcon = new Icon("Assets/Unity/UserInterface/General/Power.svg").Large();
            Label levelLabel = new Label(ModTranslation.Tr("Overclock Level").AsLoc()).FontBold<Label>();
            Display powerLevelDisplay = new Display().MinDigits(4).Large();
            Column barColumn = new Column().Fill<Column>().AlignItemsStretch();

            ProgressBar powerBar = new ProgressBar()
                .AbsolutePosition(6.px(), 26.px(), width: 6.px())
                .StatePositive();
            // The slider's floater shows the "Overclock Level:" label and the same level number as
            // the main display.
            sliderFloater = new Column();
            floaterPowerLevel = new Display().MinDigits(4).Large();
            // Power level floater
            Row floaterRow = new Row(2.pt());
            floaterRow.Add(new Label(ModTranslation.Tr("Overclock Level:").AsLoc()));
            floaterRow.Add(floaterPowerLevel);
            sliderFloater.Add(floaterRow);

            // Toggles
            Toggle powerToggle = null;
            Toggle workersToggle = null;
            Toggle computingToggle = null;
            Toggle maintenanceToggle = null;
            // Power flag: passes isOn in the power position and the stored workers, computing and
            // maintenance flags.
            powerToggle = new Toggle(false).Label(ModTranslation.Tr("Power").AsLoc()).Tooltip(ModTranslation.Tr("Enable power consumption overclocking effect").AsLoc()).OnValueChanged(isOn => {
                var currentRate = OverclockManager.GetOverclockRate(this.Entity);
                OverclockManager.SetOverclockRate(
                this.Entity.Id,
                currentRate,
                isOn,
                OverclockManager.GetWorkersEnabled(this.Entity.Id),
                OverclockManager.GetComputingEnabled(this.Entity.Id),
                OverclockManager.GetMaintenanceEnabled(this.Entity.Id)
            );
            });
            // Starts on; the refresh callback later sets every toggle from the flags stored in
            // OverclockManager.
            powerToggle.Value(true);

            // Workers flag: same pattern, with isOn in the workers position.
            workersToggle = new Toggle(false).Label(ModTranslation.Tr("Workers").AsLoc()).Tooltip(ModTranslation.Tr("Enable workers requirement overclocking effect").AsLoc()).OnValueChanged(isOn => {
                var currentRate = OverclockManager.GetOverclockRate(this.Entity);
                OverclockManager.SetOverclockRate(
                this.Entity.Id,
                currentRate,
                OverclockManager.GetPowerEnabled(this.Entity.Id),
                isOn,
                OverclockManager.GetComputingEnabled(this.Entity.Id),
                OverclockManager.GetMaintenanceEnabled(this.Entity.Id)
            );

            });
            workersToggle.Value(true);

            // Computing flag: same pattern, with isOn in the computing position.
            computingToggle = new Toggle(false).Label(ModTranslation.Tr("Computing").AsLoc()).Tooltip(ModTranslation.Tr("Enable computing requirement overclocking effect").AsLoc()).OnValueChanged(isOn =>
                {
                    var currentRate = OverclockManager.GetOverclockRate(this.Entity);
                    OverclockManager.SetOverclockRate(
                     this.Entity.Id,
                     currentRate,
                     OverclockManager.GetPowerEnabled(this.Entity.Id),
                     OverclockManager.GetWorkersEnabled(this.Entity.Id),
                     isOn,
                     OverclockManager.GetMaintenanceEnabled(this.Entity.Id)
                 );
                }
            );
            computingToggle.Value(true);

            // Maintenance flag: same pattern, with isOn in the last position.
            maintenanceToggle = new Toggle(false).Label(ModTranslation.Tr("Maintenance").AsLoc()).Tooltip(ModTranslation.Tr("Enable maintenance requirement overclocking effect").AsLoc()).OnValueChanged(isOn =>
                {
                    var currentRate = OverclockManager.GetOverclockRate(this.Entity);
                    OverclockManager.SetOverclockRate(
                     this.Entity.Id,
                     currentRate,
                     OverclockManager.GetPowerEnabled(this.Entity.Id),
                     OverclockManager.GetWorkersEnabled(this.Entity.Id),
                     OverclockManager.GetComputingEnabled(this.Entity.Id),
                     isOn
                 );
                }
            );
            maintenanceToggle.Value(true);

            // Switching on saves this machine's settings as the default for its prototype;
            // switching off removes that prototype's default. The displayed value is refreshed
            // from IsDefaultSourceEntity.
            Toggle setAsDefaultToggle = new Toggle(false).Label(ModTranslation.Tr("Set as Default").AsLoc()).Tooltip(ModTranslation.Tr("Save these settings as default for this building type").AsLoc()).OnValueChanged(isOn => {
                if (isOn)
                {
                    OverclockManager.SetMachineAsDefault(this.Entity);
                }
                else
                {
                    OverclockManager.RemoveDefaultForPrototype(this.Entity.Prototype);
                }
            });

            // On a value change, the step indexes a nine-entry table of rates from 100% to 3000%,
            // so step 4 sets 800% and step 8 sets 3000%. A step outside 0 to 8 sends nothing. The
            // rate goes out with the toggles' current values.
            overclockSlider = new EdictSlider(8, step => levelToPreview = step)
                .OnValueChanged(
                        step =>
                        {
                            int[] percentages = new int[] { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };
                            if (step >= 0 && step <= percentages.Length - 1)
                            {
                                OverclockManager.SetOverclockRate(
                                 this.Entity.Id,
                                 percentages[step].Percent(),
                                 powerToggle.GetValue(),
                                 workersToggle.GetValue(),
                                 computingToggle.GetValue(),
                                 maintenanceToggle.GetValue()
                             );
                            }
                        }
                );
            // Unlocks every step so none is blocked.
            overclockSlider.UnlockAllSteps();
            // Returns the same column every time, so the refresh callback's updates to
            // floaterPowerLevel appear in it.
            overclockSlider.Floater<EdictSlider>(() =>
            {
                return sliderFloater;
            });
            // Shifts the slider's tracker up 6 px and gives the slider at least 300 px of width.
            overclockSlider.TrackerTranslateY(-6.px());
            overclockSlider.MinWidth(300.px());
            barColumn.SetChildren(powerBar, overclockSlider);
            levelRow.Add(powerIcon);
            levelRow.Add(levelLabel);
            levelRow.Add(powerLevelDisplay);
            levelRow.Add(barColumn.Fill<Column>());
            // When editing ends, the text is parsed as a float in the current culture's number
            // format, clamped to 1–3000 and sent as a percent rate with the current toggles. For
            // example, "5000" becomes 3000% and "0" becomes 1%. Text that fails to parse changes
            // nothing.
            TextField overclockPct = new TextField().Label(ModTranslation.Tr("Exact Value").AsLoc()).ForFieldSetMinWidth(80.px()).ForFieldSetMaxWidth(80.px()).AlignSelfCenter().SelectAllOnFocus(true).Tooltip(ModTranslation.Tr("Enter exact value 1-3000, press Enter to confirm").AsLoc()).OnEditEnd(newValue => {
                if (float.TryParse(newValue, out float value))
                {
                    value = UnityEngine.Mathf.Clamp(value, 1f, 3000f);
                    OverclockManager.SetOverclockRate(
                        this.Entity.Id,
                        value.Percent(),
                        powerToggle.GetValue(),
                        workersToggle.GetValue(),
                        computingToggle.GetValue(),
                        maintenanceToggle.GetValue()
                    );
                }
            });
            panel.Body.Add(levelRow);
            panel.Body.Add(overclockPct.PaddingLeftRight(10.pt()).MarginTop(4.pt()));
            Column panelColumn = new Column(1.pt());
            panelColumn.Add(panel);
            // The panel title joins two translated strings with a dash.
            PanelWithHeader overclockPanel = this.AddPanelWithHeader(panelColumn)
                .Title(string.Concat(ModTranslation.Tr("Overclocking Settings"), " - ", ModTranslation.Tr("Designed by EVVANOR")).AsLoc());
            // The effect toggles and the default toggle share one row under the overclock panel
            // body.
            Row toggleRow = new Row(5.pt()).Fill<Row>();
            toggleRow.Add(powerToggle);
            toggleRow.Add(workersToggle);
            toggleRow.Add(computingToggle);
            toggleRow.Add(maintenanceToggle);
            toggleRow.Add(setAsDefaultToggle);
            overclockPanel.Body.Add(toggleRow.PaddingLeftRight(10.pt()));
            // Runs when the speed factor or the preview step changes. It picks the highest table
            // entry at or below the speed in percent: a ToFloat of 2.5 gives 250, so entries 100
            // and 200 qualify and the step is 1; anything under 100 stays at step 0. The slider
            // shows this step, while the displays use the preview step if there is one.
            this.Observe<Percent>(() => this.Entity.SpeedFactor).Observe<int?>(() => levelToPreview)
            .Do(
                (speedFactor, preview) => {
                    int[] percentages = new int[9] { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };
                    float speedPercent = speedFactor.ToFloat() * 100f;
                    int currentStep = 0;
                    for (int index = 0; index < percentages.Length; ++index)
                    {
                        if (speedPercent >= percentages[index])
                            currentStep = index;
                    }
                    int shownStep = preview ?? currentStep;
                    overclockSlider.Value(currentStep);
                    // The shown level is always a table entry, so a machine at 250% speed is shown
                    // as 200%.
                    Percent level = percentages[shownStep].Percent();
                    // Update power level displays
                    powerLevelDisplay.Value(level);
                    floaterPowerLevel.Value(level);

                    // Update the numeric field
                    overclockPct.SetValue(level.ToString().AsLoc());

                    // Update bars
                    powerBar.Value(level / OverclockManager.MAX_OVERCLOCK_RATE);
                    // Both bars are scaled by MAX_OVERCLOCK_RATE. The power bar looks positive
                    // while the speed factor is above zero and muted otherwise.
                    powerBar.State(speedFactor.IsPositive ? DisplayState.Positive : DisplayState.Muted);
                    heatBar.Value(level / OverclockManager.MAX_OVERCLOCK_RATE);

                    // Update toggle states from stored data
                    powerToggle.Value(OverclockManager.GetPowerEnabled(this.Entity.Id));
                    workersToggle.Value(OverclockManager.GetWorkersEnabled(this.Entity.Id));
                    computingToggle.Value(OverclockManager.GetComputingEnabled(this.Entity.Id));
                    maintenanceToggle.Value(OverclockManager.GetMaintenanceEnabled(this.Entity.Id));

                    // Update default toggle
                    setAsDefaultToggle.Value(OverclockManager.IsDefaultSourceEntity(this.Entity));
                }
            );
            // Sends the indices a recipe row reports as a reorder command for this machine.
            this.onReorder =
                (oldIdx, newIdx) =>
                        this.ScheduleCommand<ReorderRecipeCmd>(
                            new ReorderRecipeCmd(this.Entity.Id, oldIdx, newIdx)
                        );
            this.recipesCache = new Dict<RecipeProto, MachineRecipeUi>();
            // Runs on sync when the assigned recipe list or the prototype changes. It clears the
            // column and the cache, then creates one row per assigned recipe in the prototype's UI
            // form, passing an entity getter and onReorder. A recipe listed twice reuses the row
            // already cached in this pass.
            this.ObserveIndexable<RecipeProto>(() => this.Entity.RecipesAssigned)
                .Observe<MachineProto>(() => this.Entity.Prototype)
                .DoOnSync(
                            (assignedRecipes, proto) =>
                            {
                                recipes.Clear();
                                this.recipesCache.Clear();
                                foreach (RecipeProto assignedRecipe in assignedRecipes)
                                {
                                    if (!this.recipesCache.TryGetValue(
                                        assignedRecipe,
                                        out MachineRecipeUi recipeUi
                                    ))
                                    {
                                        recipeUi = new MachineRecipeUi(
                                            () => this.Entity,
                                            proto.GetRecipeForUi(assignedRecipe),
                                            this.onReorder
                                        );
                                        this.recipesCache[assignedRecipe] = recipeUi;
                                    }
                                    recipes.Add(recipeUi);
                                }
                                // FinalizeLayout receives the width available inside the minimum
                                // window and returns the width the recipes need. Adding the
                                // overhead back and taking the larger value with MIN_WIDTH means
                                // the window grows to fit wide recipes but never shrinks below 650
                                // px.
                                Px overhead = recipes.FinalizeLayout(
                                    CustomMachineInspector.MIN_WIDTH - Window.WINDOW_WIDTH_OVERHEAD
                                );
                                this.WindowSize(
                                    (overhead + Window.WINDOW_WIDTH_OVERHEAD).Max(CustomMachineInspector.MIN_WIDTH),
                                    Px.Auto
                                );
                                // Exactly one of the two recipe buttons is visible, depending on
                                // whether any row was added.
                                this.addRemoveRecipesBtn.Visible<ButtonIconText>(recipes.IsNotEmpty);
                                this.addFirstRecipeBtn.Visible<ButtonIconText>(recipes.IsEmpty);
                                // The placeholder row is added only after button visibility has
                                // been set, so the buttons reflect the real recipe count, not the
                                // placeholder.
                                if (!recipes.IsEmpty)
                                    return;
                                Row emptyRow = new Row()
                                    .StyleGroup().AlignSelfStretch().Padding(3.pt()).JustifyItemsCenter();
                                emptyRow.Add(
                                    new Label(Tr.NoRecipesAssigned));
                                recipes.Add(emptyRow);
                            }
                );
            // The reserve section applies only to machines that mine a virtual resource.
            this.lastSeenVirtualMiningEntity = null;
            // The toggle schedules WellPumpAlertSetEnabledCmd. Its shown value follows the miner's
            // NotifyOnLowReserve and is false when the machine is not a miner.
            this.bufferUi = new ProductBufferUi(false);
            this.bufferUi
                .RightRow.Add(
                    new Toggle(true)
                        .Label(Tr.NotifyOnLowReserve)
                        .AlignSelfEnd()
                        .OnValueChanged(
                                    isOn =>
                                        this.ScheduleCommand<WellPumpAlertSetEnabledCmd>(
                                            new WellPumpAlertSetEnabledCmd(
                                                this.Entity.Id,
                                                isOn
                                            )
                                        )
                        )
                        .ObserveValue<Toggle>(
                                    () =>
                                        this.lastSeenVirtualMiningEntity?.NotifyOnLowReserve
                                        ?? false
                        )
                );
            this.reservePanel = this.AddPanelWithHeader(this.bufferUi).Title(Tr.ReserveStatus);
            // Whenever the inspected machine changes, the miner cast is redone. The reserve panel
            // is visible only for miners and takes its tooltip from the miner's description.
            this.Observe<Machine>(() => this.Entity)
                .Do(
                            machine =>
                            {
                                this.lastSeenVirtualMiningEntity =
                                    machine as IVirtualResourceMiningEntity;
                                if (this.lastSeenVirtualMiningEntity != null)
                                    this.reservePanel.TitleTooltip(
                                        this.lastSeenVirtualMiningEntity.Description.AsLoc()
                                    );
                                this.reservePanel.Visible<PanelWithHeader>(
                                    this.lastSeenVirtualMiningEntity != null
                                );
                            }
                );
            // Feeds the reserve buffer with the mined product, the quantity left and the capacity.
            // When the machine is not a miner, these are None, zero and zero.
            this.bufferUi
                .Observe<Option<ProductProto>>(
                            () =>
                                Option.Create<ProductProto>(
                                    this.lastSeenVirtualMiningEntity?.ProductToMine
                                )
                )
                .Observe<Quantity>(
                            () =>
                                this.lastSeenVirtualMiningEntity?.QuantityLeftToMine
                                ?? Quantity.Zero
                )
                .Observe<Quantity>(
                            () =>
                                this.lastSeenVirtualMiningEntity?.CapacityOfMine
                                ?? Quantity.Zero
                )
                .Do(
                            (p, q, c) =>
                                this.bufferUi.Values(
                                    p,
                                    q,
                                    c
                                )
                );
            // Maintenance panel whose header holds a compact statistics button. The button opens
            // the maintenance statistics with no product selected.
            Row maintenanceRow = new Row(2.pt()).AlignSelfCenter<Row>();
            ButtonIconText statisticsBtn = new ButtonIconText(
                "Assets/Unity/UserInterface/Toolbar/Stats.svg",
                Tr.Statistics
            ).Compact<ButtonIconText>().MarginTop(2.pt()).AlignSelfCenter().OnClick(() => statisticsController.OpenAndShowMaintenanceStats(Option<ProductProto>.None));
            this.maintenancePanel = this.AddPanelWithHeader(maintenanceRow, statisticsBtn)
                .Title(Tr.GlobalMaintenanceDemand__Title, Tr.GlobalMaintenanceStatus__Tooltip);
            // The panel is shown only when the inspected entity is a MaintenanceDepot.
            this.Observe<bool>(() => this.Entity is MaintenanceDepot).DoOnSync(isDepot => {
                this.maintenancePanel.Visible<PanelWithHeader>(isDepot); });

        }

        /// <summary>
        /// The recipe-picker shortcut opens or closes the picker. The search shortcut only focuses
        /// the picker's search box while the picker is open. Both return true so the base input
        /// handling is skipped; any other input goes to the base inspector.
        /// </summary>
        public override bool InputUpdate()
        {
            if (this.Context.ShortcutsManager.IsDown(this.Context.ShortcutsManager.ToggleRecipesPicker))
            {
                if (this.m_recipePicker.IsOpen)
                    this.m_recipePicker.Close();
                else
                    this.m_recipePicker.OpenIn(this);
                return true;
            }
            if (this.m_recipePicker.IsOpen
                && this.Context.ShortcutsManager.IsDown(this.Context.ShortcutsManager.Search))
            {
                this.m_recipePicker.FocusSearch();
                return true;
            }
            return base.InputUpdate();
        }
    }
}
