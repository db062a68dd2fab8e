/*
 * Owns the single shared AnimationFixConfig and its file under the mod's config folder, which is
 * read either as JSON or as key=value lines and written back in the same format. Initialize picks
 * animation_fix.json when it exists, otherwise animation_fix.txt, and then loads it. The Config
 * getter loads lazily when nothing is loaded yet. LoadConfig builds a fresh config from the file
 * and validates it, writes defaults out when the file is missing, and keeps defaults when anything
 * throws. IsFixEnabled and IsOverSafeThreshold read through Config, so they also trigger the lazy
 * load.
 */
using Mafi;
using System;
using System.IO;
using System.Text;

namespace OverclockingMod.Overclocking {
    /// <summary>
    /// 动画修正配置管理器
    /// </summary>
    public static class AnimationFixConfigManager {
        /// <summary>
        /// Null until the first load. Every load, reset or failed load replaces it with a new
        /// object rather than editing it in place.
        /// </summary>
        private static AnimationFixConfig s_config;
        /// <summary>
        /// Set only by Initialize. Before that it is null: File.Exists reports false, LoadConfig
        /// takes the default branch, and SaveConfig's write throws inside its own try and is
        /// logged, leaving defaults in memory.
        /// </summary>
        private static string s_configPath;
        /// <summary>
        /// Taken by the Config getter and by Initialize around LoadConfig.
        /// </summary>
        private static readonly object s_lock = new object();

        /// <summary>
        /// 获取当前配置
        /// </summary>
        public static AnimationFixConfig Config {
            get {
                // Lazy load under the lock, which every read takes too: two threads never load at
                // the same time, and no reader sees a config that a load is still filling in.
                lock (s_lock) {
                    if (s_config == null) {
                        LoadConfig();
                    }
                    return s_config;
                }
            }
        }

        /// <summary>
        /// 初始化配置系统（在 MOD 入口调用）
        /// </summary>
        /// <param name="modDirectory">MOD 加载目录</param>
        public static void Initialize(string modDirectory) {
            // 优先检查 JSON 配置文件是否存在
            string jsonConfigPath = Path.Combine(modDirectory, "config", "animation_fix.json");
            // The text path is chosen whenever the JSON file is absent, even if no text file
            // exists either; LoadConfig then creates it with defaults.
            string txtConfigPath = Path.Combine(modDirectory, "config", "animation_fix.txt");
            
            // 优先使用 JSON 配置文件
            if (File.Exists(jsonConfigPath)) {
                s_configPath = jsonConfigPath;
            } else {
                s_configPath = txtConfigPath;
            }
            
            // Loads again even if Config was read earlier, so any values loaded before Initialize
            // are replaced.
            lock (s_lock) LoadConfig();
        }

        /// <summary>
        /// 自动加载配置文件（自动检测格式）
        /// </summary>
        public static void LoadConfig() {
            try {
                if (File.Exists(s_configPath)) {
                    // A fresh object means keys missing from the file keep their class defaults
                    // instead of values from an earlier load.
                    s_config = new AnimationFixConfig();
                    
                    // The extension is lowercased, so a .JSON file is parsed as JSON too. Any
                    // other extension is read as key=value lines.
                    string extension = Path.GetExtension(s_configPath).ToLower();
                    
                    // 根据文件扩展名选择解析方式
                    if (extension == ".json") {
                        // JSON 格式配置
                        LoadJsonConfig();
                    } else {
                        // 回退到 TXT 格式
                        LoadTxtConfig();
                    }
                    
                    // Clamps whatever the file held. For example, MaxSafeOverclockMultiplier=500
                    // becomes 100 and MinPauseThresholdMs=0 becomes 1.
                    s_config.Validate();
                    
                    Log.Info($"[OverclockingMod] 动画修正配置已加载：启用={s_config.EnableAnimationFix}, " +
                              $"最大安全倍率={s_config.MaxSafeOverclockMultiplier}x");
                } else {
                    // 生成默认配置并保存
                    s_config = new AnimationFixConfig();
                    // Writes the defaults to s_configPath so the file exists next time. After
                    // Initialize this is the .txt path, since the .json one was already found
                    // missing.
                    SaveConfig();
                    Log.Info("[OverclockingMod] 使用默认动画修正配置");
                }
            } catch (Exception ex) {
                Log.Error($"[OverclockingMod] 加载动画修正配置失败: {ex.Message}");
                // Any exception, such as a read error, discards values parsed so far and falls
                // back to all defaults, which are already in range without Validate.
                s_config = new AnimationFixConfig();
            }
        }

        /// <summary>
        /// 加载 JSON 格式配置文件
        /// </summary>
        private static void LoadJsonConfig() {
            // Each key is found by its first quoted occurrence, then by the first colon after it,
            // and the text after that colon is read. A key that is missing, or whose value can't
            // be read, keeps its default.
            string jsonContent = File.ReadAllText(s_configPath);
            
            // 简单的 JSON 解析（避免外部依赖）
            int pos = jsonContent.IndexOf("\"EnableAnimationFix\"");
            if (pos >= 0) {
                pos = jsonContent.IndexOf(':', pos);
                if (pos >= 0) {
                    string valueStr = jsonContent.Substring(pos + 1).Trim();
                    // Only the lowercase literals match, so True or a quoted "true" leaves the
                    // default in place.
                    if (valueStr.StartsWith("true")) s_config.EnableAnimationFix = true;
                    else if (valueStr.StartsWith("false")) s_config.EnableAnimationFix = false;
                }
            }

            pos = jsonContent.IndexOf("\"MaxSafeOverclockMultiplier\"");
            if (pos >= 0) {
                pos = jsonContent.IndexOf(':', pos);
                if (pos >= 0) {
                    // For example, text after the colon such as " 45," followed by more lines
                    // trims to "45,..." and the split leaves 45. A quoted "45" fails TryParse and
                    // the default stays.
                    string valueStr = jsonContent.Substring(pos + 1).Trim();
                    // The number ends at the next comma, or at the closing brace when it is last.
                    if (int.TryParse(valueStr.Split(',', '}')[0].Trim(), out int value))
                        s_config.MaxSafeOverclockMultiplier = value;
                }
            }

            pos = jsonContent.IndexOf("\"MinPauseThresholdMs\"");
            if (pos >= 0) {
                pos = jsonContent.IndexOf(':', pos);
                if (pos >= 0) {
                    string valueStr = jsonContent.Substring(pos + 1).Trim();
                    if (int.TryParse(valueStr.Split(',', '}')[0].Trim(), out int value))
                        s_config.MinPauseThresholdMs = value;
                }
            }

            pos = jsonContent.IndexOf("\"LogDetails\"");
            if (pos >= 0) {
                pos = jsonContent.IndexOf(':', pos);
                if (pos >= 0) {
                    string valueStr = jsonContent.Substring(pos + 1).Trim();
                    if (valueStr.StartsWith("true")) s_config.LogDetails = true;
                    else if (valueStr.StartsWith("false")) s_config.LogDetails = false;
                }
            }

            pos = jsonContent.IndexOf("\"LimitAnimationSpeed\"");
            if (pos >= 0) {
                pos = jsonContent.IndexOf(':', pos);
                if (pos >= 0) {
                    string valueStr = jsonContent.Substring(pos + 1).Trim();
                    if (valueStr.StartsWith("true")) s_config.LimitAnimationSpeed = true;
                    else if (valueStr.StartsWith("false")) s_config.LimitAnimationSpeed = false;
                }
            }

            // As with the other numbers, out-of-range values pass here and are clamped later by
            // Validate.
            pos = jsonContent.IndexOf("\"MaxAnimationSpeedPercent\"");
            if (pos >= 0) {
                pos = jsonContent.IndexOf(':', pos);
                if (pos >= 0) {
                    string valueStr = jsonContent.Substring(pos + 1).Trim();
                    if (int.TryParse(valueStr.Split(',', '}')[0].Trim(), out int value))
                        s_config.MaxAnimationSpeedPercent = value;
                }
            }
        }

        /// <summary>
        /// 加载 TXT 格式配置文件（向后兼容）
        /// </summary>
        private static void LoadTxtConfig() {
            // Reads key=value lines, skipping blank lines and lines starting with #.
            string[] lines = File.ReadAllLines(s_configPath);
            
            foreach (string line in lines) {
                string trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#")) {
                    continue;
                }

                int equalsIndex = trimmedLine.IndexOf('=');
                // Requires a non-empty key, so lines without '=' and lines beginning with '=' are
                // ignored.
                if (equalsIndex > 0) {
                    string key = trimmedLine.Substring(0, equalsIndex).Trim();
                    // Everything after the first '=' is the value, so A=1=2 yields the value 1=2,
                    // which then fails to parse.
                    string value = trimmedLine.Substring(equalsIndex + 1).Trim();

                    // Keys match case-sensitively and unknown keys are ignored. When a key appears
                    // twice, the later line wins.
                    switch (key) {
                        case "EnableAnimationFix":
                            // bool.TryParse ignores case, so the True and False that SaveConfig
                            // writes read back correctly. Unparsable text gives the class default.
                            s_config.EnableAnimationFix = ParseBool(value, true);
                            break;
                        case "MaxSafeOverclockMultiplier":
                            s_config.MaxSafeOverclockMultiplier = ParseInt(value, 30);
                            break;
                        case "MinPauseThresholdMs":
                            // A negative number such as -5 parses here and is then raised to 1 by
                            // Validate.
                            s_config.MinPauseThresholdMs = ParseInt(value, 50);
                            break;
                        case "LogDetails":
                            s_config.LogDetails = ParseBool(value, false);
                            break;
                        case "LimitAnimationSpeed":
                            s_config.LimitAnimationSpeed = ParseBool(value, true);
                            break;
                        case "MaxAnimationSpeedPercent":
                            s_config.MaxAnimationSpeedPercent = ParseInt(value, 300);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 保存配置文件（键值对格式；JSON 配置文件写回为 JSON）
        /// </summary>
        public static void SaveConfig() {
            try {
                // Creates defaults when nothing was loaded, so a save never writes from a null
                // config.
                if (s_config == null) {
                    s_config = new AnimationFixConfig();
                }

                // The save goes to s_configPath. When the JSON file was chosen it is written back
                // as JSON, so the next load reads the same values.
                string configDir = Path.GetDirectoryName(s_configPath);
                // GetDirectoryName can return null or empty for a bare file name; directory
                // creation is skipped then.
                if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir)) {
                    Directory.CreateDirectory(configDir);
                }

                // 手动构建配置文本
                StringBuilder sb = new StringBuilder();
                // The key=value text below is built on every call but written only when the path
                // is not .json.
                sb.AppendLine("# OverclockingMod 动画计时修正配置");
                sb.AppendLine("# 此文件在 MOD 加载时自动生成");
                sb.AppendLine("#");
                sb.AppendLine("# 是否启用动画计时修正功能");
                // Interpolating a bool writes True or False, which ParseBool reads back.
                sb.AppendLine($"EnableAnimationFix={s_config.EnableAnimationFix}");
                sb.AppendLine("#");
                sb.AppendLine("# 最大安全超频倍数，超过此值会记录警告");
                sb.AppendLine($"MaxSafeOverclockMultiplier={s_config.MaxSafeOverclockMultiplier}");
                sb.AppendLine("#");
                sb.AppendLine("# 最小暂停时间阈值（毫秒），过短时会直接播放完动画");
                sb.AppendLine($"MinPauseThresholdMs={s_config.MinPauseThresholdMs}");
                sb.AppendLine("#");
                sb.AppendLine("# 是否记录详细日志");
                sb.AppendLine($"LogDetails={s_config.LogDetails}");
                sb.AppendLine("#");
                sb.AppendLine("# 是否限制最大动画速度");
                sb.AppendLine($"LimitAnimationSpeed={s_config.LimitAnimationSpeed}");
                sb.AppendLine("#");
                sb.AppendLine("# 最大动画速度限制（百分比）");
                sb.AppendLine($"MaxAnimationSpeedPercent={s_config.MaxAnimationSpeedPercent}");
                
                bool isJson = Path.GetExtension(s_configPath).ToLower() == ".json";
                // Overwrites the whole file, so hand edits and comments in it are replaced by this
                // fixed layout.
                File.WriteAllText(s_configPath, isJson ? JsonConfigText() : sb.ToString());
                Log.Info("[OverclockingMod] 动画修正配置已保存");
            } catch (Exception ex) {
                // Failures are only logged, and the in-memory config is unchanged.
                Log.Error($"[OverclockingMod] 保存动画修正配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// The config as a JSON object with the keys that LoadJsonConfig reads.
        /// </summary>
        private static string JsonConfigText() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            // Booleans are lowercased because LoadJsonConfig matches only true and false.
            sb.AppendLine($"  \"EnableAnimationFix\": {s_config.EnableAnimationFix.ToString().ToLower()},");
            sb.AppendLine($"  \"MaxSafeOverclockMultiplier\": {s_config.MaxSafeOverclockMultiplier},");
            sb.AppendLine($"  \"MinPauseThresholdMs\": {s_config.MinPauseThresholdMs},");
            sb.AppendLine($"  \"LogDetails\": {s_config.LogDetails.ToString().ToLower()},");
            sb.AppendLine($"  \"LimitAnimationSpeed\": {s_config.LimitAnimationSpeed.ToString().ToLower()},");
            // The last entry has no trailing comma; LoadJsonConfig's split on '}' still ends the
            // number.
            sb.AppendLine($"  \"MaxAnimationSpeedPercent\": {s_config.MaxAnimationSpeedPercent}");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// 重置为默认配置
        /// </summary>
        public static void ResetToDefaults() {
            // Replaces the in-memory config and overwrites the file at s_configPath with defaults.
            s_config = new AnimationFixConfig();
            SaveConfig();
            Log.Info("[OverclockingMod] 动画修正配置已重置为默认值");
        }

        /// <summary>
        /// 检查是否应该应用修正
        /// </summary>
        public static bool IsFixEnabled() {
            // Reads through Config, so the first call may load the file.
            return Config?.EnableAnimationFix ?? true;
        }

        /// <summary>
        /// 检查超频倍数是否超过安全阈值
        /// </summary>
        public static bool IsOverSafeThreshold(int multiplier) {
            // The comparison is strictly greater: with the default 30, a multiplier of 30 gives
            // false and 31 gives true. Config is read twice, each time under the lock.
            return Config != null && multiplier > Config.MaxSafeOverclockMultiplier;
        }

        // 解析方法
        private static bool ParseBool(string value, bool defaultValue) {
            if (bool.TryParse(value, out bool result)) return result;
            return defaultValue;
        }

        /// <summary>
        /// Returns the caller's fallback for any text that int.TryParse rejects, including empty
        /// values and numbers beyond int range.
        /// </summary>
        private static int ParseInt(string value, int defaultValue) {
            if (int.TryParse(value, out int result)) return result;
            return defaultValue;
        }
    }
}
