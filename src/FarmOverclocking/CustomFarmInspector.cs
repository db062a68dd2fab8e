/*
 * Replaces the inspector shown for farms with a panel that adds an overclock slider and a
 * set-as-default checkbox to the base farm inspector. The constructor remaps the inspectors
 * manager so Farm uses this class, then builds the controls once; their callbacks write straight
 * into FarmOverclockManager, keyed by the inspected entity's id or prototype. On activation,
 * UpdateSlider reads the stored rate and default source back from the manager, so the shared
 * controls reflect the farm now shown. The nine-entry percentage table is the contract both ways:
 * slider step n means table entry n.
 */
using System;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Buildings.Farms;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui;
using HarmonyLib;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Icon = Mafi.Unity.UiToolkit.Library.Icon;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Display = Mafi.Unity.Ui.Library.Display;
using Mafi.Unity.Ui.Library;

namespace OverclockingMod.FarmOverclocking
{
    /// <summary>
    /// 自定义农场检查器，用于显示农场超频信息和控制
    /// </summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    internal class CustomFarmInspector : FarmInspector
    {
        /// <summary>
        /// Holds a step index from 0 to 8 into the percentage table; the user moves it, and
        /// UpdateSlider repositions it.
        /// </summary>
        private EdictSlider _overclockSlider;
        private Toggle _setAsDefaultToggle;
        
        /// <summary>
        /// Builds the controls once and reuses them for every farm, so callbacks read Entity at the
        /// moment they fire. Writing into the manager's private m_inspectorsImplTypes dictionary by
        /// reflection maps Farm to this class.
        /// </summary>
        public CustomFarmInspector(UiContext context, InspectorsManager inspectorsManager) : base(context)
        {
            ((Dict<Type, Type>)AccessTools.Field(typeof(InspectorsManager), "m_inspectorsImplTypes").GetValue(inspectorsManager))[typeof(Farm)] = typeof(CustomFarmInspector);
            var mainColumn = new Column(1.pt());
            var tickerRow = new Row(5.pt()).Fill();
            // 添加图标、标签和显示框
            tickerRow.Add(new Icon("Assets/Unity/UserInterface/General/Power.svg").Large());
            tickerRow.Add(new Label(ModTranslation.Tr("Farm Overclock Level").AsLoc()).FontBold());
            tickerRow.Add(new Display().MinDigits(4).Large());
            
            var overclockControlColumn = new Column().Fill().AlignItemsStretch();
            // 添加设置为默认的复选框
            // 显示百分比档位：100%、200%、400%、600%、800%、1000%、1500%、2000%、3000%
            _setAsDefaultToggle = new Toggle(false).Label(ModTranslation.Tr("Set as Default").AsLoc()).Tooltip(ModTranslation.Tr("Save these settings as default for this building type").AsLoc(), true);
            // Checking records this farm's current rate as the default for its prototype;
            // unchecking clears the default for the whole prototype, whichever farm set it.
            _setAsDefaultToggle.OnValueChanged(isOn =>
            {
                if (Entity == null) return;
                if (isOn)
                {
                    FarmOverclockManager.SetFarmAsDefault(Entity);
                }
                else
                {
                    FarmOverclockManager.RemoveDefaultForPrototype(Entity.Prototype);
                }
            });
            // Each step change immediately stores the mapped rate for the inspected farm and
            // rebuilds its yield modifier. Example: step 4 maps to 800%, which is stored and gives
            // a 700% yield delta.
            _overclockSlider = new EdictSlider(8, step => { }).OnValueChanged(step =>
            {
                int[] percentages = { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };
                if (step >= 0 && step <= 8)
                {
                    FarmOverclockManager.SetOverclockRate(Entity.Id, percentages[step].Percent());
                }
            });
            _overclockSlider.UnlockAllSteps();
            _overclockSlider.MinWidth(300.px());
            overclockControlColumn.Add(_overclockSlider);
            // The slider column fills the rest of the row after the icon, label and display.
            tickerRow.Add(overclockControlColumn.Fill());
            mainColumn.Add(tickerRow);
            var line = new Row(5.pt()).Fill();
            line.Add(_setAsDefaultToggle); 
            
            
            // 添加设置默认值复选框
            mainColumn.Add(line);
            // Everything goes into a single titled panel, added through the base class's
            // AddPanelWithHeader.
            AddPanelWithHeader(new Column(1.pt())
             {
                mainColumn
            }).Title((ModTranslation.Tr("Farm Overclocking Settings") + " - " + ModTranslation.Tr("Designed by EVVANOR")).AsLoc());
        }
        
        /// <summary>
        /// 更新滑动条位置
        /// </summary>
        private void UpdateSlider()
        {
            // Returns early when no farm is selected or the slider has not been built yet.
            if (Entity == null || _overclockSlider == null) return;

            var currentRate = FarmOverclockManager.GetOverclockRate(Entity.Id);
            int[] percentages = { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };

            // 找到最接近的百分比
            int closestIndex = 0;
            for (int i = 0; i < percentages.Length; i++)
            {
                // Compares the rate, converted to a float and scaled by 100, with each table entry
                // within one percentage point. Example: a stored 1500% gives 1500 and matches
                // index 6. A rate that matches no entry, such as 300%, leaves closestIndex at 0,
                // the 100% position.
                if (Math.Abs(currentRate.ToFix32().ToFloat() * 100 - percentages[i]) < 1)
                {
                    closestIndex = i;
                    break;
                }
            }

            _overclockSlider.Value(closestIndex);
            // Checked only when this exact farm is the recorded source for its prototype; another
            // farm of the same prototype that merely inherited the default shows unchecked.
            _setAsDefaultToggle.Value(FarmOverclockManager.IsDefaultSourceEntity(Entity));
        }
        
        /// <summary>
        /// 检查器激活时调用
        /// </summary>
        protected override void OnActivated()
        {
            base.OnActivated();
            // Runs after base activation and re-syncs the shared controls each time the inspector
            // is opened for a farm.
            UpdateSlider();
        }
        
        /// <summary>
        /// 设为默认切换事件处理
        /// </summary>
        private void OnSetAsDefaultToggled(bool isOn)
        {
            // Same logic as the toggle callback registered in the constructor.
            if (Entity == null) return;
            
            if (isOn)
            {
                FarmOverclockManager.SetFarmAsDefault(Entity);
            }
            else
            {
                FarmOverclockManager.RemoveDefaultForPrototype(Entity.Prototype);
            }
        }
        
        /// <summary>
        /// 超频设置滑动条值改变
        /// </summary>
        private void OnOverclockSliderValueChanged(int step)
        {
            // Same mapping as the slider callback in the constructor; steps outside 0 to 8 are
            // ignored.
            int[] percentages = { 100, 200, 400, 600, 800, 1000, 1500, 2000, 3000 };
            if (step >= 0 && step <= 8)
            {
                FarmOverclockManager.SetOverclockRate(Entity.Id, percentages[step].Percent());
            }
        }
    }
}
