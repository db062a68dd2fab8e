/*
 * Holds the animation fix settings as plain integers and flags with their defaults, and turns them
 * into game Duration and Percent values. The manager runs Validate after each file load to clamp
 * the integers into range.
 */
using Mafi;
using System;

namespace OverclockingMod.Overclocking {
    /// <summary>
    /// 动画修正配置类
    /// </summary>
    [Serializable]
    public class AnimationFixConfig {
        public bool EnableAnimationFix { get; set; } = true;
        public int MaxSafeOverclockMultiplier { get; set; } = 30;
        public int MinPauseThresholdMs { get; set; } = 50;
        public bool LogDetails { get; set; } = false;
        public bool LimitAnimationSpeed { get; set; } = true;
        public int MaxAnimationSpeedPercent { get; set; } = 300;

        public AnimationFixConfig() {
        }

        public Duration GetMinPauseThreshold() {
            // Integer division comes first, then the result is raised to at least one tick. For
            // example, 50 ms gives 0, which becomes 1, and 250 ms gives 2.
            int ticks = Math.Max(1, MinPauseThresholdMs / 100);
            return Duration.FromTicks(ticks);
        }

        public Percent GetMaxSafeOverclockPercent() {
            // The multiplier becomes a percentage, so the default 30 gives 3000%.
            return (MaxSafeOverclockMultiplier * 100).Percent();
        }

        public Percent GetMaxAnimationSpeed() {
            return Math.Max(100, MaxAnimationSpeedPercent).Percent();
        }

        public void Validate() {
            // Each bound is inclusive. For example, a multiplier of 0 becomes 1 and one of 150
            // becomes 100.
            if (MaxSafeOverclockMultiplier < 1) MaxSafeOverclockMultiplier = 1;
            if (MaxSafeOverclockMultiplier > 100) MaxSafeOverclockMultiplier = 100;
            if (MinPauseThresholdMs < 1) MinPauseThresholdMs = 1;
            if (MinPauseThresholdMs > 1000) MinPauseThresholdMs = 1000;
            if (MaxAnimationSpeedPercent < 100) MaxAnimationSpeedPercent = 100;
            if (MaxAnimationSpeedPercent > 1000) MaxAnimationSpeedPercent = 1000;
        }
    }
}
