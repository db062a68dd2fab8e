/*
 * Speeds up the start of a full machine animation when the machine runs above 100%, so the
 * animation finishes within the shortened process time. A Harmony prefix on
 * AnimationWithPauseState.Start reads the machine's SpeedFactor and pulls the private m_params
 * object by reflection. It writes a new BaseSpeed into that object and then lets the original
 * Start run with the changed value. Settings come from AnimationFixConfigManager: an on/off
 * switch, a safe multiplier that only triggers a warning, an optional speed cap and detail
 * logging.
 */
using HarmonyLib;
using System;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Prototypes;
using OverclockingMod.Overclocking;

namespace OverclockingMod.HarmonyPatches
{
    /// <summary>
    /// 修复动画与计算速度不匹配的补丁
    /// 
    /// 问题：动画速度是基于默认持续时间计算的
    /// 解决方案：在动画开始时根据机器的 SpeedFactor 调整动画速度
    /// </summary>
    [HarmonyPatch]
    public static class AnimationTimingFixPatch
    {
        /// <summary>
        /// 修复动画开始时的速度计算
        /// 
        /// AnimationWithPauseState.Start() 方法会开始动画
        /// 我们在这里调整 BaseSpeed 以匹配机器的处理速度
        /// </summary>
        [HarmonyPatch(typeof(AnimationWithPauseState), "Start")]
        [HarmonyPrefix]
        public static bool Prefix(
            AnimationWithPauseState __instance,
            IEntity entity,
            Duration currentProcessDuration,
            int animationIndex)
        {
            // 检查修复是否启用
            if (!AnimationFixConfigManager.IsFixEnabled())
            {
                // Returning true from a Harmony prefix lets the original Start run. Every path in
                // this method returns true, so the patch only alters state and never skips the
                // original.
                return true; // 原方法继续执行
            }

            try
            {
                // 获取机器实体
                if (!(entity is Machine machine))
                {
                    return true;
                }

                // 获取速度因子
                Percent speedFactor = machine.SpeedFactor;
                
                // 如果速度没有超频，不需要调整
                if (speedFactor <= Percent.Hundred)
                {
                    return true;
                }

                // Rates above the configured safe multiplier are only warned about.
                AnimationFixConfig config = AnimationFixConfigManager.Config;
                // The float value is truncated to an int before the threshold check, so only the
                // whole part of the rate is compared.
                if (AnimationFixConfigManager.IsOverSafeThreshold((int)speedFactor.ToFloat()))
                {
                    Mafi.Log.Warning($"[OverclockingMod] 机器 {machine.Id} 的超频倍率 {speedFactor} 超过安全倍率 {config.MaxSafeOverclockMultiplier}x");
                }

                // 获取动画参数（使用反射，因为它是内部字段）
                AnimationWithPauseParams animParams = null;
                // FieldRefAccess is tried first. If it throws, a plain FieldInfo lookup is used
                // instead. If both fail, animParams stays null and the animation runs unchanged.
                try
                {
                    animParams = HarmonyLib.AccessTools.FieldRefAccess<AnimationWithPauseState, AnimationWithPauseParams>("m_params")
                        .Invoke(__instance);
                }
                catch
                {
                    var fieldInfo = AccessTools.Field(typeof(AnimationWithPauseState), "m_params");
                    if (fieldInfo != null)
                    {
                        animParams = fieldInfo.GetValue(__instance) as AnimationWithPauseParams;
                    }
                }

                if (animParams == null)
                {
                    return true;
                }

                // 只处理完整动画（不是平移）
                if (animParams.FillMode != AnimationWithPauseParams.FillAnimationMode.FullAnimation)
                {
                    return true;
                }

                // 计算速度调整
                // 正常情况下：动画持续时间 = 处理时间
                // 超频情况下：处理时间缩短，但动画持续时间不变
                // 需要加快动画速度以匹配新的处理时间
                
                double totalTicks = animParams.TotalDuration.Ticks;
                double processTicks = currentProcessDuration.Ticks;
                
                // 计算需要的动画速度
                // 新速度 = 原速度 * (原持续时间 / 新持续时间)
                double newAnimSpeed = totalTicks / processTicks;
                
                // 确保动画速度不会太慢
                Percent adjustedSpeed = Percent.FromDouble(newAnimSpeed);
                // Example: a TotalDuration of 60 ticks and a process duration of 20 ticks give
                // 3.0, taken as 300%. A process longer than the animation gives less than 1.0,
                // which is raised to 100% here, so the animation never runs slower than its base
                // speed.
                if (adjustedSpeed < Percent.Hundred)
                {
                    adjustedSpeed = Percent.Hundred;
                }
                // With LimitAnimationSpeed on, the speed is capped at MaxAnimationSpeedPercent.
                if (config.LimitAnimationSpeed && adjustedSpeed > config.GetMaxAnimationSpeed())
                {
                    adjustedSpeed = config.GetMaxAnimationSpeed();
                }

                // 修改 BaseSpeed 字段
                var baseSpeedField = AccessTools.Field(typeof(AnimationWithPauseParams), "BaseSpeed");
                if (baseSpeedField != null)
                {
                    // BaseSpeed is written onto the params object itself, so the new value stays
                    // on that object after this call and the original Start then uses it.
                    baseSpeedField.SetValue(animParams, adjustedSpeed);
                    if (config.LogDetails)
                    {
                        Mafi.Log.Info($"[OverclockingMod] 机器 {machine.Id} 动画速度: {adjustedSpeed}（超频 {speedFactor}，处理时间 {processTicks} ticks）");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the adjustment is logged and swallowed, so the animation
                // still starts with whatever speed it already had.
                Mafi.Log.Error("[OverclockingMod] 动画速度调整出错: " + ex.Message);
            }

            return true; // 继续执行原方法
        }
    }
}
