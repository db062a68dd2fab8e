/*
 * Adds a settlement service module inspector that shows status, input and output buffers, and a
 * panel where the input buffer's capacity can be set or restored to its default. The constructor
 * registers this class in the inspectors manager's private type map, then builds the panels and
 * binds them to the inspected entity with observers. When the inspected entity changes,
 * CaptureDefaultCapacities records the default input capacity and AddBufferControls rebuilds the
 * settings row. Capacity changes from the text field or the restore button all go through
 * SetBufferCapacity. That method calls the buffer's ForceNewCapacityTo through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Syncers;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace OverclockingMod.SettlementBuffer
{
    /// <summary>
    /// 生活区缓冲调整界面
    /// 添加 "Restore Default" 按钮，并正确刷新 UI
    /// </summary>
    [GlobalDependency(RegistrationMode.AsEverything, false, false)]
    internal class SettlementBufferFullInspector : BaseInspector<SettlementServiceModule>
    {
        /// <summary>
        /// Each step runs once per inspector instance. Registration failures are only logged, so
        /// the panels are still built even if the type map cannot be updated.
        /// </summary>
        public SettlementBufferFullInspector(InspectorsManager inspectorsManager, Mafi.Unity.Ui.UiContext context)
            : base(context)
        {
            m_inspectorsManager = inspectorsManager;
            try
            {
                // The type map is private, so it is reached by name through reflection. Writing
                // through the indexer setter means an existing SettlementServiceModule entry is
                // replaced rather than rejected as a duplicate.
                FieldInfo typeDictField = AccessTools.Field(
                    typeof(InspectorsManager), "m_inspectorsImplTypes");
                if (typeDictField != null)
                {
                    object typeDict = typeDictField.GetValue(inspectorsManager);
                    MethodInfo setItem = typeDict
                        .GetType()
                        .GetMethod("set_Item", new[] { typeof(Type), typeof(Type) });
                    if (setItem != null)
                    {
                        setItem.Invoke(typeDict, new object[] {
                            typeof(SettlementServiceModule),
                            typeof(SettlementBufferFullInspector)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[SettlementBufferMod] 注册SettlementBufferFullInspector失败: " + ex.Message);
            }
            // Width is fixed at 600 px and height follows the content.
            WindowSize(600.px(), Px.Auto);
            // 观察状态并更新 StatusDisplay
            this.Observe(() => Entity.CurrentState).Do(state =>
            {
                // Any state not listed below leaves the status display as it was.
                switch (state)
                {
                    case SettlementServiceModule.State.Paused:
                        Status.AsPaused();
                        break;
                    case SettlementServiceModule.State.OffDuty:
                        Status.AsBroken();
                        break;
                    case SettlementServiceModule.State.Working:
                        Status.AsWorking();
                        break;
                    case SettlementServiceModule.State.NoInputs:
                        Status.AsWaitingForInput();
                        break;
                    case SettlementServiceModule.State.NoWorkers:
                        Status.AsNoWorkers();
                        break;
                    case SettlementServiceModule.State.NoPower:
                        Status.AsNoPower();
                        break;
                    case SettlementServiceModule.State.OutputFull:
                        Status.AsFullOutput();
                        break;
                }
            });

            // 输入面板
            var inputBuffer = new ProductBufferUi(false);
            // Shows the settlement's total input need, converted to a per-60 rate by the tooltip's
            // wording, next to the input buffer.
            DisplayWithIcon demandDisplay = new DisplayWithIcon()
                                              .MinDigits(3)
                                              .Tooltip(Tr.TotalSettlementNeed.AppendPer60());
            AddPanelWithHeader(new Row
            {
                inputBuffer,
                new VerticalDivider().MarginLeftRight(2.pt()),
                demandDisplay
            }).Title(Tr.InputsTitle);

            // Last month's consumption is tinted Negative when above zero, because consumed goods
            // leave the buffer.
            inputBuffer.RightRow.Add(new DisplayWithIcon("Assets/Unity/UserInterface/General/Calendar_Time.svg")
                .Compact()
                .MinDigits(3)
                .Tooltip(Tr.ConsumedLastMonth.AppendAs60())
                .ObserveValue(() => Entity.TotalInputLastMonth)
                .ObserveState(() => Entity.TotalInputLastMonth.IsPositive ? DisplayState.Negative : DisplayState.Muted));

            demandDisplay.AddSuffixIcon()
                .Value("Assets/Unity/UserInterface/Toolbar/Settlement.svg", null);

            // The three chained observers feed one Do callback, so the buffer, icon and need value
            // update together whenever any of the three changes.
            inputBuffer.Observe(() => Entity.InputProduct)
                .Observe(() => Entity.InputProductCapacity)
                .Observe(() => Entity.GetTotalInputNeedPerMonth())
                .Do((pq, c, need) =>
                {
                    inputBuffer.Values(pq.Product, pq.Quantity, c, false);
                    // An empty input buffer is flagged as Warning.
                    inputBuffer.State(pq.Quantity.IsZero ? DisplayState.Warning : DisplayState.Normal);
                    demandDisplay.IconValue(pq.Product);
                    // The need is rounded to one decimal place for display.
                    demandDisplay.Value(need.ToStringRounded(1).AsLoc());
                    demandDisplay.State(need.IsPositive ? DisplayState.Negative : DisplayState.Muted);
                });

            // 输出面板
            var outputBuffer = new ProductBufferUi(false);
            DisplayWithIcon outputDisplay = new DisplayWithIcon()
                                              .MinDigits(3)
                                              .Tooltip(Tr.TotalSettlementOutput.AppendPer60());
            AddPanelWithHeader(new Row
            {
                outputBuffer,
                new VerticalDivider().MarginLeftRight(2.pt()),
                outputDisplay
            }).Title(Tr.Production).ObserveVisible(this, () => Entity.OutputProduct.HasValue);

            outputBuffer.RightRow.Add(new DisplayWithIcon("Assets/Unity/UserInterface/General/Calendar_Time.svg")
                .Compact()
                .MinDigits(3)
                .Tooltip(Tr.ProducedLastMonth.AppendAs60())
                .ObserveValue(() => Entity.TotalOutputLastMonth)
                .ObserveState(() => Entity.TotalOutputLastMonth.IsPositive ? DisplayState.Positive : DisplayState.Muted));

            outputDisplay.AddSuffixIcon()
                .Value("Assets/Unity/UserInterface/Toolbar/Settlement.svg", null);

            outputBuffer.Observe(() => Entity.OutputProduct)
                .Observe(() => Entity.OutputProductCapacity)
                .Observe(() => Entity.GetTotalOutputNeedPerMonth())
                .Do((pq, c, totalOutput) =>
                {
                    // When OutputProduct is empty the panel is hidden, and the displays simply
                    // keep their previous values.
                    if (pq.HasValue)
                    {
                        outputBuffer.Values(pq.Value.Product, pq.Value.Quantity, c, false);
                        // With capacity 400: quantity 400 or more gives Danger, 200 to 399 gives
                        // Warning (50% is 200), and below 200 gives Normal.
                        outputBuffer.State((pq.Value.Quantity >= c) ? DisplayState.Danger
                            : (pq.Value.Quantity >= c.ScaledBy(50.Percent())) ? DisplayState.Warning
                            : DisplayState.Normal);
                        outputDisplay.IconValue(pq.Value.Product);
                        outputDisplay.Value(totalOutput.ToStringRounded(1).AsLoc());
                        outputDisplay.State(totalOutput.IsPositive ? DisplayState.Positive : DisplayState.Muted);
                    }
                });

            // "缓冲设置" 面板
            m_bufferColumn = new Column(1.pt());
            // The column starts empty and is filled by AddBufferControls once an entity is
            // observed.
            AddPanelWithHeader(m_bufferColumn).Title(ModTranslation.Tr("Buffer Settings - Overclocking MOD").AsLoc());

            // 观察实体变化，刷新缓冲控件以反映新容量
            this.Observe(() => Entity).Do((SettlementServiceModule entity) =>
            {
                // Capture must run before AddBufferControls, because the controls are only added
                // when m_hasInputBuffer is set.
                if (entity != null)
                {
                    // Each module shown has its own prototype, so its default is captured anew.
                    m_defaultCaptured = false;
                    CaptureDefaultCapacities();
                    AddBufferControls();
                }
            });
        }

        /// <summary>
        /// 获取当前缓冲区容量（优先从原型获取原始默认值，避免倍率影响）
        /// </summary>
        private void CaptureDefaultCapacities()
        {
            // The default is captured once per entity shown; the flag is cleared when the
            // inspector moves to another entity.
            if (m_defaultCaptured)
                return;

            // The flag is set only after the whole lookup succeeds. If an exception occurs, the
            // next call tries again, and m_hasInputBuffer keeps whatever value it had before.
            try
            {
                // 优先从原型对象获取默认容量
                int inputDefault = GetPrototypeDefaultCapacity();
                
                // 输入缓冲区
                FieldInfo inputField = typeof(SettlementServiceModule).GetField("m_inputBuffer", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (inputField != null)
                {
                    object inputObj = inputField.GetValue(Entity);
                    if (inputObj != null)
                    {
                        PropertyInfo capacityProp = inputObj.GetType().GetProperty("Capacity", 
                            BindingFlags.Public | BindingFlags.Instance);
                        if (capacityProp != null)
                        {
                            // A prototype value above zero wins. Otherwise the buffer's current
                            // capacity is taken, so the "default" becomes whatever capacity the
                            // buffer has when the entity is first shown.
                            if (inputDefault > 0) {
                                m_defaultInputCapacity = inputDefault;
                            } else {
                                Quantity inputQuantity = (Quantity)capacityProp.GetValue(inputObj);
                                m_defaultInputCapacity = inputQuantity.Value;
                            }
                            // The input row is shown only when the buffer exists and exposes a
                            // public Capacity property.
                            m_hasInputBuffer = true;
                        }
                        else
                        {
                            m_hasInputBuffer = false;
                        }
                    }
                    else
                    {
                        m_hasInputBuffer = false;
                    }
                }
                else
                {
                    m_hasInputBuffer = false;
                }

                m_defaultCaptured = true;
            }
            catch (Exception ex)
            {
                Log.Error("[SettlementBufferMod] 记录默认容量失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 从原型对象获取默认的缓冲区容量（vanilla 默认容量）
        /// </summary>
        private int GetPrototypeDefaultCapacity()
        {
            // Three prototype members are tried in order: InputBufferCapacity field,
            // BufferCapacity field, then Capacity property. The first one holding a Quantity or an
            // int is returned. A member of any other type is skipped and the next name is tried.
            try
            {
                // 获取实体的原型
                FieldInfo protoField = typeof(SettlementServiceModule).GetField("m_proto",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                if (protoField != null)
                {
                    object proto = protoField.GetValue(Entity);
                    if (proto != null)
                    {
                        // 输入缓冲区容量（尝试多种可能的字段名）
                        FieldInfo inputCapField = proto.GetType().GetField("InputBufferCapacity", 
                            BindingFlags.Instance | BindingFlags.Public);
                        if (inputCapField != null)
                        {
                            object value = inputCapField.GetValue(proto);
                            // A Quantity is reduced to its integer Value so every source returns a
                            // plain int.
                            if (value is Quantity quantity)
                                return quantity.Value;
                            if (value is int intValue)
                                return intValue;
                        }

                        FieldInfo bufferCapField = proto.GetType().GetField("BufferCapacity", 
                            BindingFlags.Instance | BindingFlags.Public);
                        if (bufferCapField != null)
                        {
                            object value = bufferCapField.GetValue(proto);
                            if (value is Quantity quantity)
                                return quantity.Value;
                            if (value is int intValue)
                                return intValue;
                        }

                        // 尝试通用属性名
                        PropertyInfo capacityProp = proto.GetType().GetProperty("Capacity", 
                            BindingFlags.Instance | BindingFlags.Public);
                        if (capacityProp != null)
                        {
                            object value = capacityProp.GetValue(proto);
                            if (value is Quantity quantity)
                                return quantity.Value;
                            if (value is int intValue)
                                return intValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[SettlementBufferMod] 获取原型默认容量失败: " + ex.Message);
            }

            // The caller treats any value of zero or below as "not found", so a prototype capacity
            // of 0 also falls back to the live buffer.
            return -1; // 获取失败返回 -1
        }

        /// <summary>
        /// 添加缓冲区控制面板
        /// </summary>
        private void AddBufferControls()
        {
            try
            {
                // The column is cleared first so that repeated rebuilds, on entity switch or
                // restore, replace the row rather than adding a second one.
                m_bufferColumn.Clear();

                // A new button is made on each rebuild and placed at the end of the input row. Its
                // click handler restores defaults and then rebuilds the column.
                var localRestoreButton = new ButtonIconText(Button.Primary, "Assets/Unity/UserInterface/General/Reset.svg", ModTranslation.Tr("Restore Default").AsLoc())
                    .Width(120.px())
                    .Height(30.px())
                    .AlignSelfCenter()
                    .OnClick(() => this.RestoreDefaults(), false);

                // The input buffer is the only row built. Without it the settings panel shows just
                // its header.
                if (m_hasInputBuffer)
                {
                    AddBufferControl(m_bufferColumn, ModTranslation.Tr("Input Buffer"), "m_inputBuffer", localRestoreButton);
                }
            }
            catch (Exception ex)
            {
                Log.Error("[SettlementBufferMod] AddBufferControls 失败: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Rebuilding after the change is needed because the row's displays are filled once when
        /// built and do not observe the buffer.
        /// </summary>
        private void RestoreDefaults()
        {
            try
            {
                if (m_hasInputBuffer)
                {
                    SetBufferCapacity("m_inputBuffer", m_defaultInputCapacity);
                }
                AddBufferControls();
            }
            catch (Exception ex)
            {
                Log.Error("[SettlementBufferMod] 还原默认值失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the named private buffer field from the entity and builds one row with the title,
        /// stored quantity / capacity, an edit field and an optional button. If the field, the
        /// buffer object or either property is missing, it logs and returns without adding a row.
        /// </summary>
        private void AddBufferControl(Column parent, string title, string fieldName, ButtonIconText restoreButton = null)
        {
            try
            {
                // 使用反射获取私有字段
                System.Reflection.FieldInfo fieldInfo = typeof(SettlementServiceModule).GetField(
                    fieldName,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (fieldInfo == null)
                {
                    Log.Warning("[SettlementBufferMod] 未找到字段: " + fieldName);
                    return;
                }

                object bufferValue = fieldInfo.GetValue(Entity);
                if (bufferValue == null)
                {
                    Log.Warning("[SettlementBufferMod] 缓冲区对象为空: " + fieldName);
                    return;
                }

                // 获取容量和数量属性
                System.Reflection.PropertyInfo capacityProp = bufferValue.GetType().GetProperty(
                    "Capacity",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                System.Reflection.PropertyInfo quantityProp = bufferValue.GetType().GetProperty(
                    "Quantity",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (capacityProp == null || quantityProp == null)
                {
                    Log.Warning("[SettlementBufferMod] " + fieldName + " 缺少必要属性，跳过");
                    return;
                }

                // Both values are read once here. The displays do not follow later changes until
                // the row is rebuilt.
                Quantity capacity = (Quantity)capacityProp.GetValue(bufferValue);
                Quantity quantity = (Quantity)quantityProp.GetValue(bufferValue);

                // 创建一行
                Row rowUi = new Row(5.pt()).Fill();

                // 标题
                rowUi.Add(new Label(title.AsLoc())
                    .AlignSelfCenter()
                    .Width(100.px()));

                // 当前存储量
                Display currentDisplay = new Display().MinDigits(4).Width(80.px());
                currentDisplay.Value(quantity);
                rowUi.Add(currentDisplay);

                // 分隔符
                rowUi.Add(new Label("/".AsLoc()).AlignSelfCenter());

                // 容量显示
                Display capacityDisplay = new Display().MinDigits(4).Width(80.px());
                capacityDisplay.Value(capacity);
                rowUi.Add(capacityDisplay);

                // 容量输入框
                TextField sizeInput = new TextField()
                    .ForFieldSetMinWidth(60.px())
                    .ForFieldSetMaxWidth(60.px())
                    .AlignSelfCenter()
                    .SelectAllOnFocus(true)
                    .Tooltip(ModTranslation.Tr("Enter exact value 1-10000, press Enter to confirm").AsLoc());

               // The field starts with the current capacity as a whole number.
               sizeInput.Text(capacity.Value.ToString());

                // 编辑结束时应用容量更改
                sizeInput.OnEditEnd(newValue =>
                {
                    // Non-digits are removed before parsing, so "1,500" becomes 1500 and "-50"
                    // becomes 50. A digit run too long for int fails TryParse, and the edit is
                    // then ignored with the typed text left in place.
                    string filteredInput = new string(newValue.Where(c => char.IsDigit(c)).ToArray());
                    if (!string.IsNullOrEmpty(filteredInput) && int.TryParse(filteredInput, out int newCapacity))
                    {
                        // The result is kept between 100 and 10000, so 50 becomes 100 and 25000
                        // becomes 10000.
                        newCapacity = UnityEngine.Mathf.Clamp(newCapacity, 100, 10000);
                        SetBufferCapacity(fieldName, newCapacity);
                        // The field is rewritten with the clamped value. The capacity display in
                        // this row is not refreshed here.
                        sizeInput.Text(newCapacity.ToString());
                    }
                });


                rowUi.Add(sizeInput);

                // 添加还原按钮（如果提供）
                if (restoreButton != null)
                {
                    rowUi.Add(restoreButton);
                }

                parent.Add(rowUi);
            }
            catch (Exception ex)
            {
                Log.Error("[SettlementBufferMod] AddBufferControl 失败: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 修改缓冲区容量 - 仅通过 ForceNewCapacityTo 方法
        /// </summary>
        private void SetBufferCapacity(string fieldName, int newCapacity)
        {
            try
            {
                System.Reflection.FieldInfo fieldInfo = typeof(SettlementServiceModule).GetField(
                    fieldName,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (fieldInfo == null)
                {
                    Log.Warning("[SettlementBufferMod] 未找到字段: " + fieldName);
                    return;
                }

                object bufferValue = fieldInfo.GetValue(Entity);
                if (bufferValue == null)
                {
                    Log.Warning("[SettlementBufferMod] 缓冲区对象为空: " + fieldName);
                    return;
                }

                // 使用 ForceNewCapacityTo（通过反射）
                System.Reflection.MethodInfo forceNewCapacityMethod = bufferValue.GetType().GetMethod(
                    "ForceNewCapacityTo",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (forceNewCapacityMethod != null)
                {
                    // ForceNewCapacityTo takes a Quantity, so the int is wrapped before the
                    // reflective call. A missing method is only logged.
                    forceNewCapacityMethod.Invoke(bufferValue, new object[] { new Quantity(newCapacity) });
                }
                else
                {
                    Log.Warning("[SettlementBufferMod] " + fieldName + " 没有 ForceNewCapacityTo 方法");
                }
            }
            catch (Exception ex)
            {
                Log.Error("[SettlementBufferMod] 修改缓冲区容量失败: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        // ========== 自定义字段 ==========
        private readonly InspectorsManager m_inspectorsManager;
        /// <summary>
        /// Holds the settings panel's content. It is cleared and refilled by AddBufferControls.
        /// </summary>
        private Mafi.Unity.UiToolkit.Library.Column m_bufferColumn;
        /// <summary>
        /// Used by RestoreDefaults. It stays at 100 until a capture succeeds.
        /// </summary>
        private int m_defaultInputCapacity = 100;
        /// <summary>
        /// Starts true and is recomputed by each successful capture.
        /// </summary>
        private bool m_hasInputBuffer = true;
        /// <summary>
        /// Cleared on each entity change so that the next entity's default is captured.
        /// </summary>
        private bool m_defaultCaptured = false;
    }
}
