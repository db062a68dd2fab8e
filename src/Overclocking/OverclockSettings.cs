/*
 * Holds one overclock choice, a clock rate plus four flags for power, workers, computing and
 * maintenance, with no logic of its own.
 */
using Mafi;

namespace OverclockingMod.Overclocking {
    /// <summary>
    /// 超频设置类 - 包含所有超频配置参数
    /// </summary>
    public class OverclockSettings {
        /// <summary>
        /// 超频倍率（1% - 3000%）
        /// </summary>
        public Percent ClockRate { get; set; }
        
        /// <summary>
        /// 是否启用电力预超频
        /// </summary>
        public bool PowerEnabled { get; set; }
        
        /// <summary>
        /// 是否启用工人预超频
        /// </summary>
        public bool WorkersEnabled { get; set; }
        
        /// <summary>
        /// 是否启用计算预超频
        /// </summary>
        public bool ComputingEnabled { get; set; }
        
        /// <summary>
        /// 是否启用维护预超频
        /// </summary>
        public bool MaintenanceEnabled { get; set; }
        
        /// <summary>
        /// 使用默认值初始化（全部启用）
        /// </summary>
        public OverclockSettings() {
            // Percent.Hundred is 100%, the rate at which scaled values stay as they are, and all
            // four flags start enabled.
            ClockRate = Percent.Hundred;
            PowerEnabled = true;
            WorkersEnabled = true;
            ComputingEnabled = true;
            MaintenanceEnabled = true;
        }
        
        /// <summary>
        /// 使用指定值初始化
        /// </summary>
        public OverclockSettings(Percent clockRate, bool power, bool workers, bool computing, bool maintenance) {
            // The rate is stored as given; nothing here enforces the 1–3000% range in the summary,
            // while the rainwater manager clamps its own rates when applying them.
            ClockRate = clockRate;
            PowerEnabled = power;
            WorkersEnabled = workers;
            ComputingEnabled = computing;
            MaintenanceEnabled = maintenance;
        }
    }
}
