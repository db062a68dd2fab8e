/*
 * Persists overclock settings of machines, farms, ore sorting plants and rainwater harvesters to a
 * hand-written JSON file, and later restores them onto live entities. Initialize must run first;
 * until then SaveAll and LoadAndApplyAll return without doing anything. SaveAll calls CollectData
 * to copy the overclock managers' state into static dictionaries keyed by int. It writes those
 * dictionaries to the mod folder and, when a game saves path is set, to a per-game folder as well.
 * LoadAndApplyAll reads one of those files, refills the same dictionaries with ParseSimpleJson,
 * and pushes each entry back to its manager through ApplyData.
 */
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.RainwaterHarvesters;
using Mafi.Core.Prototypes;
using OverclockingMod.Overclocking;
using OverclockingMod.FarmOverclocking;
using OverclockingMod.OreSorting;
using OverclockingMod.RainwaterHarvesterModule;
using OverclockingMod.SettlementBuffer;


namespace OverclockingMod.SaveSystem
{
    /// <summary>
    /// Per-entity record of a clock rate and four resource toggles, identified by an int entity id.
    /// </summary>
    [Serializable]
    public class MachineOverclockSaveData
    {
        public int EntityId { get; set; }
        /// <summary>
        /// CollectData and ApplyData handle rates as whole percent, where 150 means 150%.
        /// </summary>
        public int ClockRateValue { get; set; }
        public bool PowerEnabled { get; set; }
        public bool WorkersEnabled { get; set; }
        public bool ComputingEnabled { get; set; }
        public bool MaintenanceEnabled { get; set; }
    }

    [Serializable]
    public class FarmOverclockSaveData
    {
        public int EntityId { get; set; }
        public int ClockRateValue { get; set; }
    }

    [Serializable]
    public class OreSortingOverclockSaveData
    {
        public int EntityId { get; set; }
        public int ClockRateValue { get; set; }
        public bool PowerEnabled { get; set; }
        public bool WorkersEnabled { get; set; }
        public bool MaintenanceEnabled { get; set; }
    }

    [Serializable]
    public class SettlementBufferSaveData
    {
        public int EntityId { get; set; }
        public string ProductProtoId { get; set; }
        public int BufferSizeValue { get; set; }
    }

    /// <summary>
    /// Identified by a prototype id string rather than an entity id, so it describes a kind of
    /// machine instead of one placed entity.
    /// </summary>
    [Serializable]
    public class MachineDefaultSaveData
    {
        public string ProtoId { get; set; }
        public int ClockRateValue { get; set; }
        public bool PowerEnabled { get; set; }
        public bool WorkersEnabled { get; set; }
        public bool ComputingEnabled { get; set; }
        public bool MaintenanceEnabled { get; set; }
    }

    [Serializable]
    public class FarmDefaultSaveData
    {
        public string ProtoId { get; set; }
        public int ClockRateValue { get; set; }
    }

    [Serializable]
    public class OreSortingDefaultSaveData
    {
        public string ProtoId { get; set; }
        public int ClockRateValue { get; set; }
        public bool PowerEnabled { get; set; }
        public bool WorkersEnabled { get; set; }
        public bool MaintenanceEnabled { get; set; }
    }

    [Serializable]
    public class RainwaterHarvesterOverclockSaveData
    {
        public int EntityId { get; set; }
        public int ClockRateValue { get; set; }
    }

    [Serializable]
    public class RainwaterHarvesterDefaultSaveData
    {
        public string ProtoId { get; set; }
        public int ClockRateValue { get; set; }
    }

    /// <summary>
    /// Container for every record list; Version starts at 1 and each list starts empty, so a fresh
    /// instance has no null lists.
    /// </summary>
    [Serializable]
    public class ModSaveData
    {
        public int Version { get; set; } = 1;
        public List<MachineOverclockSaveData> MachineOverclocks { get; set; } = new List<MachineOverclockSaveData>();
        public List<FarmOverclockSaveData> FarmOverclocks { get; set; } = new List<FarmOverclockSaveData>();
        public List<OreSortingOverclockSaveData> OreSortingOverclocks { get; set; } = new List<OreSortingOverclockSaveData>();
        public List<RainwaterHarvesterOverclockSaveData> RainwaterHarvesterOverclocks { get; set; } = new List<RainwaterHarvesterOverclockSaveData>();
        public List<SettlementBufferSaveData> SettlementBuffers { get; set; } = new List<SettlementBufferSaveData>();
        public List<MachineDefaultSaveData> MachineDefaults { get; set; } = new List<MachineDefaultSaveData>();
        public List<FarmDefaultSaveData> FarmDefaults { get; set; } = new List<FarmDefaultSaveData>();
        public List<OreSortingDefaultSaveData> OreSortingDefaults { get; set; } = new List<OreSortingDefaultSaveData>();
        public List<RainwaterHarvesterDefaultSaveData> RainwaterHarvesterDefaults { get; set; } = new List<RainwaterHarvesterDefaultSaveData>();
    }

    /// <summary>
    /// All state lives in static fields shared by every caller, so only one game's data is held at
    /// a time, and Initialize sets which file names are used.
    /// </summary>
    public static class SaveLoadManager
    {
        /// <summary>
        /// Set only by Initialize; both public entry points and both path helpers check it.
        /// </summary>
        private static bool s_initialized = false;
        private static string s_modRootPath = null;
        /// <summary>
        /// Optional; when null or empty, no second save copy is written and loading reads only the
        /// mod-folder file.
        /// </summary>
        private static string s_gameSavesPath = null;
        /// <summary>
        /// Stored already sanitized, so it can be used directly as a file or folder name.
        /// </summary>
        private static string s_gameName = null;

        /// <summary>
        /// Staging dictionaries keyed by EntityId.Value. CollectData or ParseSimpleJson fills them,
        /// and WriteSimpleJson or ApplyData reads them. Clock rates are whole percent, so 150 means
        /// 150%.
        /// </summary>
        private static readonly Dictionary<int, int> s_machineClockRates = new Dictionary<int, int>();
        /// <summary>
        /// Flags are stored apart from the rate, so an entity can have a flag without a rate entry;
        /// ApplyData only visits ids present in s_machineClockRates.
        /// </summary>
        private static readonly Dictionary<int, bool> s_machinePowerEnabled = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_machineWorkersEnabled = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_machineComputingEnabled = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_machineMaintenanceEnabled = new Dictionary<int, bool>();

        private static readonly Dictionary<int, int> s_farmClockRates = new Dictionary<int, int>();
        
        private static readonly Dictionary<int, int> s_oreSortingClockRates = new Dictionary<int, int>();
        private static readonly Dictionary<int, bool> s_oreSortingPowerEnabled = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_oreSortingWorkersEnabled = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_oreSortingMaintenanceEnabled = new Dictionary<int, bool>();

        private static readonly Dictionary<int, int> s_rainwaterHarvesterClockRates = new Dictionary<int, int>();

        /// <summary>
        /// Cleared together with the other dictionaries on every collect and parse.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> s_settlementBuffers = new Dictionary<int, Dictionary<string, int>>();

        /// <summary>
        /// Can be called again to point the manager at another game; the staging dictionaries are
        /// not cleared here, but CollectData and ParseSimpleJson clear them before refilling.
        /// </summary>
        public static void Initialize(string modRootPath, string gameName, string gameSavesPath = null)
        {
            s_modRootPath = modRootPath;
            // Sanitized once here because the name becomes part of both file paths; a null or
            // empty name becomes "default".
            s_gameName = SanitizeFilename(gameName);
            s_gameSavesPath = gameSavesPath;
            s_initialized = true;
            
            if (!string.IsNullOrEmpty(s_gameSavesPath))
                Log.Info($"[OverclockingMod] Save system initialized, game name: {s_gameName}, game saves path: {s_gameSavesPath}");
            else
                Log.Info($"[OverclockingMod] Save system initialized, game name: {s_gameName}, game saves path not set");
        }

        /// <summary>
        /// Replaces each of the nine listed characters with an underscore and keeps everything
        /// else, including spaces and dots. Example: "Colony: Alpha?" becomes "Colony_ Alpha_".
        /// </summary>
        private static string SanitizeFilename(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "default";

            var invalidChars = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
            string sanitized = name;
            foreach (char c in invalidChars)
                sanitized = sanitized.Replace(c, '_');

            return sanitized;
        }

        /// <summary>
        /// Returns &lt;modRoot&gt;/saves/&lt;game&gt;.json and creates the saves folder if needed,
        /// so the later StreamWriter finds its directory; returns null before Initialize.
        /// </summary>
        private static string GetModSaveFilePath()
        {
            if (!s_initialized)
                return null;

            string savesDir = Path.Combine(s_modRootPath, "saves");
            if (!Directory.Exists(savesDir))
                Directory.CreateDirectory(savesDir);

            return Path.Combine(savesDir, $"{s_gameName}.json");
        }

        /// <summary>
        /// Returns &lt;gameSavesPath&gt;/&lt;game&gt;/OverclockingMod.json and creates the per-game
        /// folder if needed. Returns null before Initialize or when no saves path was given.
        /// LoadAndApplyAll calls this too, so a load can create an empty folder.
        /// </summary>
        private static string GetGameSaveFilePath()
        {
            if (!s_initialized || string.IsNullOrEmpty(s_gameSavesPath))
                return null;

            string savesDir = Path.Combine(s_gameSavesPath, s_gameName);
            if (!Directory.Exists(savesDir))
                Directory.CreateDirectory(savesDir);

            return Path.Combine(savesDir, "OverclockingMod.json");
        }

        /// <summary>
        /// Snapshots the live state of the four overclock managers into the staging dictionaries,
        /// replacing whatever a previous save or load left there.
        /// </summary>
        private static void CollectData()
        {
            // Cleared first so that entities dropped from the managers since the last snapshot are
            // not written again.
            s_machineClockRates.Clear();
            s_machinePowerEnabled.Clear();
            s_machineWorkersEnabled.Clear();
            s_machineComputingEnabled.Clear();
            s_machineMaintenanceEnabled.Clear();

            s_farmClockRates.Clear();
            
            s_oreSortingClockRates.Clear();
            s_oreSortingPowerEnabled.Clear();
            s_oreSortingWorkersEnabled.Clear();
            s_oreSortingMaintenanceEnabled.Clear();

            s_rainwaterHarvesterClockRates.Clear();

            s_settlementBuffers.Clear();

            // The managers key by EntityId; only its int Value is kept, and ApplyData wraps it
            // back in an EntityId.
            foreach (var kvp in OverclockManager.OverclockDict)
            {
                int entityId = kvp.Key.Value;
                // Scales to whole percent and rounds to the nearest, so a float such as 1.0499999
                // for 105% is stored as 105, not 104.
                int value = (int)Math.Round(kvp.Value.ToFix32().ToFloat() * 100);
                s_machineClockRates[entityId] = value;
            }
            
            foreach (var kvp in OverclockManager.PowerEnabledDict)
                s_machinePowerEnabled[kvp.Key.Value] = kvp.Value;
            foreach (var kvp in OverclockManager.WorkersEnabledDict)
                s_machineWorkersEnabled[kvp.Key.Value] = kvp.Value;
            foreach (var kvp in OverclockManager.ComputingEnabledDict)
                s_machineComputingEnabled[kvp.Key.Value] = kvp.Value;
            foreach (var kvp in OverclockManager.MaintenanceEnabledDict)
                s_machineMaintenanceEnabled[kvp.Key.Value] = kvp.Value;

            foreach (var kvp in FarmOverclockManager.OverclockDict)
            {
                int entityId = kvp.Key.Value;
                int value = (int)Math.Round(kvp.Value.ToFix32().ToFloat() * 100);
                s_farmClockRates[entityId] = value;
            }
            
            foreach (var kvp in OreSortingOverclockManager.OverclockDict)
            {
                int entityId = kvp.Key.Value;
                int value = (int)Math.Round(kvp.Value.ToFix32().ToFloat() * 100);
                s_oreSortingClockRates[entityId] = value;
            }
            
            foreach (var kvp in OreSortingOverclockManager.PowerEnabledDict)
                s_oreSortingPowerEnabled[kvp.Key.Value] = kvp.Value;
            foreach (var kvp in OreSortingOverclockManager.WorkersEnabledDict)
                s_oreSortingWorkersEnabled[kvp.Key.Value] = kvp.Value;
            foreach (var kvp in OreSortingOverclockManager.MaintenanceEnabledDict)
                s_oreSortingMaintenanceEnabled[kvp.Key.Value] = kvp.Value;

            foreach (var kvp in RainwaterHarvesterOverclockManager.OverclockDict)
            {
                int entityId = kvp.Key.Value;
                int value = (int)Math.Round(kvp.Value.ToFix32().ToFloat() * 100);
                s_rainwaterHarvesterClockRates[entityId] = value;
            }

        }

        /// <summary>
        /// Pushes the staged settings onto entities that still exist, looking each one up by id and
        /// expected type. An id that resolves to no entity of that type is skipped.
        /// </summary>
        private static void ApplyData(IEntitiesManager entitiesManager, ProtosDb protosDb)
        {
            foreach (var kvp in s_machineClockRates)
            {
                // Requires the id to resolve to a Machine; otherwise a warning is logged and the
                // entry is skipped.
                if (entitiesManager.TryGetEntity<Machine>(new EntityId(kvp.Key), out Machine machine))
                {
                    // Percent() turns the stored whole number back into a Percent, so 150 restores
                    // a 150% rate.
                    Percent clockRate = kvp.Value.Percent();
                    
                    // A flag absent from the staged data is passed as true, e.g. an entity with a
                    // rate but no powerEnabled entry gets powerEnabled true.
                    bool powerEnabled = s_machinePowerEnabled.TryGetValue(kvp.Key, out bool p) ? p : true;
                    bool workersEnabled = s_machineWorkersEnabled.TryGetValue(kvp.Key, out bool w) ? w : true;
                    bool computingEnabled = s_machineComputingEnabled.TryGetValue(kvp.Key, out bool c) ? c : true;
                    bool maintenanceEnabled = s_machineMaintenanceEnabled.TryGetValue(kvp.Key, out bool m) ? m : true;
                    
                    OverclockManager.SetOverclockRate(machine.Id, clockRate, powerEnabled, workersEnabled, computingEnabled, maintenanceEnabled);
                }
                else
                {
                    Log.Warning($"[OverclockingMod] Apply: 机器 EntityId={kvp.Key} 未找到，跳过");
                }
            }

            foreach (var kvp in s_farmClockRates)
            {
                // Farms that are not found are skipped without a log entry, unlike the other three
                // kinds.
                if (entitiesManager.TryGetEntity<Farm>(new EntityId(kvp.Key), out Farm farm))
                {
                    Percent clockRate = kvp.Value.Percent();
                    FarmOverclockManager.SetOverclockRate(farm.Id, clockRate);
                }
            }
            
            foreach (var kvp in s_oreSortingClockRates)
            {
                if (entitiesManager.TryGetEntity<OreSortingPlant>(new EntityId(kvp.Key), out OreSortingPlant oreSortingPlant))
                {
                    Percent clockRate = kvp.Value.Percent();
                    
                    // Ore sorting plants have no computing toggle; the three toggles they have
                    // default to true, as for machines.
                    bool powerEnabled = s_oreSortingPowerEnabled.TryGetValue(kvp.Key, out bool p) ? p : true;
                    bool workersEnabled = s_oreSortingWorkersEnabled.TryGetValue(kvp.Key, out bool w) ? w : true;
                    bool maintenanceEnabled = s_oreSortingMaintenanceEnabled.TryGetValue(kvp.Key, out bool m) ? m : true;
                    
                    OreSortingOverclockManager.SetOverclockRate(oreSortingPlant.Id, clockRate, powerEnabled, workersEnabled, maintenanceEnabled);
                }
                else
                {
                    Log.Warning($"[OverclockingMod] Apply: 矿石分拣 EntityId={kvp.Key} 未找到，跳过");
                }
            }

            foreach (var kvp in s_rainwaterHarvesterClockRates)
            {
                if (entitiesManager.TryGetEntity<RainwaterHarvester>(new EntityId(kvp.Key), out RainwaterHarvester harvester))
                {
                    Percent clockRate = kvp.Value.Percent();
                    // The harvester manager takes the entity itself rather than its id.
                    RainwaterHarvesterOverclockManager.SetOverclockRate(harvester, clockRate);
                }
                else
                {
                    Log.Warning($"[OverclockingMod] Apply: 集水器 EntityId={kvp.Key} 未找到，跳过");
                }
            }
        }

        /// <summary>
        /// Writes the current state to the mod folder and, if a game saves path is set, writes the
        /// same content again to the per-game folder. Any exception is logged and swallowed, so a
        /// failure during the first write also skips the second.
        /// </summary>
        public static void SaveAll()
        {
            try
            {
                if (!s_initialized)
                {
                    return;
                }

                // Must come before the writes, which only read the staging dictionaries.
                CollectData();

                string modSavePath = GetModSaveFilePath();
                if (!string.IsNullOrEmpty(modSavePath))
                {
                    WriteSimpleJson(modSavePath);
                }

                string gameSavePath = GetGameSaveFilePath();
                if (!string.IsNullOrEmpty(gameSavePath))
                {
                    WriteSimpleJson(gameSavePath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("[OverclockingMod] Save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Emits JSON by hand in a fixed layout: four sections, each holding one flat object per
        /// setting, with entity ids as string keys. The file is overwritten, not appended.
        /// </summary>
        private static void WriteSimpleJson(string filePath)
        {
            using (var writer = new StreamWriter(filePath, false))
            {
                writer.WriteLine("{");
                writer.WriteLine("  \"version\": 1,");

                writer.WriteLine("  \"machines\": {");
                // The last argument says whether another property follows; only the final property
                // in each section passes false, so no trailing comma is written.
                WriteIntDict(writer, "clockRates", s_machineClockRates, true);
                WriteBoolDict(writer, "powerEnabled", s_machinePowerEnabled, true);
                WriteBoolDict(writer, "workersEnabled", s_machineWorkersEnabled, true);
                WriteBoolDict(writer, "computingEnabled", s_machineComputingEnabled, true);
                WriteBoolDict(writer, "maintenanceEnabled", s_machineMaintenanceEnabled, false);
                writer.WriteLine("  },");

                writer.WriteLine("  \"farms\": {");
                WriteIntDict(writer, "clockRates", s_farmClockRates, false);
                writer.WriteLine("  },");

                writer.WriteLine("  \"oreSorting\": {");
                WriteIntDict(writer, "clockRates", s_oreSortingClockRates, true);
                WriteBoolDict(writer, "powerEnabled", s_oreSortingPowerEnabled, true);
                WriteBoolDict(writer, "workersEnabled", s_oreSortingWorkersEnabled, true);
                WriteBoolDict(writer, "maintenanceEnabled", s_oreSortingMaintenanceEnabled, false);
                writer.WriteLine("  },");

                writer.WriteLine("  \"rainwaterHarvester\": {");
                WriteIntDict(writer, "clockRates", s_rainwaterHarvesterClockRates, false);
                // No comma after the last section, so the object stays valid JSON.
                writer.WriteLine("  }");

                writer.WriteLine("}");
            }
        }

        /// <summary>
        /// Writes one property on one line. For example, name "clockRates" with entries 12→150 and
        /// 40→80 gives "clockRates": {"12":150,"40":80}, and an empty dictionary gives {}. Ids are
        /// quoted because JSON keys must be strings.
        /// </summary>
        private static void WriteIntDict(StreamWriter writer, string name, Dictionary<int, int> dict, bool hasMore)
        {
            writer.Write($"    \"{name}\": {{");
            bool first = true;
            foreach (var kvp in dict)
            {
                // A comma goes before every entry except the first, so none trails the last one.
                if (!first) writer.Write(",");
                first = false;
                writer.Write($"\"{kvp.Key}\":{kvp.Value}");
            }
            writer.Write("}");
            if (hasMore) writer.WriteLine(","); else writer.WriteLine();
        }

        /// <summary>
        /// Same layout as WriteIntDict, for boolean values.
        /// </summary>
        private static void WriteBoolDict(StreamWriter writer, string name, Dictionary<int, bool> dict, bool hasMore)
        {
            writer.Write($"    \"{name}\": {{");
            bool first = true;
            foreach (var kvp in dict)
            {
                if (!first) writer.Write(",");
                first = false;
                // bool.ToString yields True or False; lowering it gives the JSON literals true and
                // false that ParseBoolDictContent accepts.
                writer.Write($"\"{kvp.Key}\":{kvp.Value.ToString().ToLower()}");
            }
            writer.Write("}");
            if (hasMore) writer.WriteLine(","); else writer.WriteLine();
        }

        /// <summary>
        /// Loads one file and applies it to the current world: the per-game copy if it exists,
        /// otherwise the mod-folder copy. Only one source is read; the two files are never merged.
        /// Errors are logged and swallowed.
        /// </summary>
        public static void LoadAndApplyAll(IEntitiesManager entitiesManager, ProtosDb protosDb)
        {
            try
            {
                if (!s_initialized)
                {
                    return;
                }

                // Both paths are resolved first; either may be null, which the checks below treat
                // as no file.
                string gameSavePath = GetGameSaveFilePath();
                string modSavePath = GetModSaveFilePath();

                if (!string.IsNullOrEmpty(gameSavePath) && File.Exists(gameSavePath))
                {
                    Log.Info($"[OverclockingMod] Loading from game saves directory: {gameSavePath}");
                    string json = File.ReadAllText(gameSavePath);
                    ParseSimpleJson(json);
                    // Parsing must run first, because ApplyData only reads the dictionaries that
                    // ParseSimpleJson has just refilled.
                    ApplyData(entitiesManager, protosDb);
                }
                else if (!string.IsNullOrEmpty(modSavePath) && File.Exists(modSavePath))
                {
                    Log.Info($"[OverclockingMod] Loading from MOD directory: {modSavePath}");
                    string json = File.ReadAllText(modSavePath);
                    ParseSimpleJson(json);
                    ApplyData(entitiesManager, protosDb);
                }
                else
                {
                    Log.Info("[OverclockingMod] No save file found, skipping load");
                }
                // Called once the load step has run, whether or not a file was found or any entity
                // matched, so prototype defaults reach new machines in a game without a save file.
                OverclockManager.MarkSaveLoaded();
            }
            catch (Exception ex)
            {
                Log.Error("[OverclockingMod] Load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Refills the staging dictionaries from text in the layout WriteSimpleJson produces. It is
        /// not a general JSON parser: each setting is found by a regex on section name and property
        /// name, the flat object after it is cut out by brace matching, and its contents are split
        /// on commas and colons.
        /// </summary>
        private static void ParseSimpleJson(string json)
        {
            // Cleared before parsing so nothing from an earlier save or load survives. If parsing
            // fails partway, the dictionaries keep whatever was read up to that point.
            s_machineClockRates.Clear();
            s_machinePowerEnabled.Clear();
            s_machineWorkersEnabled.Clear();
            s_machineComputingEnabled.Clear();
            s_machineMaintenanceEnabled.Clear();
            s_farmClockRates.Clear();
            s_oreSortingClockRates.Clear();
            s_oreSortingPowerEnabled.Clear();
            s_oreSortingWorkersEnabled.Clear();
            s_oreSortingMaintenanceEnabled.Clear();
            s_rainwaterHarvesterClockRates.Clear();
            s_settlementBuffers.Clear();

            try
            {
                // Parse machines
                ParseIntDict(json, "\"machines\".*?\"clockRates\"", s_machineClockRates);
                ParseBoolDict(json, "\"machines\".*?\"powerEnabled\"", s_machinePowerEnabled);
                ParseBoolDict(json, "\"machines\".*?\"workersEnabled\"", s_machineWorkersEnabled);
                ParseBoolDict(json, "\"machines\".*?\"computingEnabled\"", s_machineComputingEnabled);
                ParseBoolDict(json, "\"machines\".*?\"maintenanceEnabled\"", s_machineMaintenanceEnabled);

                // Parse farms
                ParseIntDict(json, "\"farms\".*?\"clockRates\"", s_farmClockRates);

                // Parse oreSorting
                ParseIntDict(json, "\"oreSorting\".*?\"clockRates\"", s_oreSortingClockRates);
                ParseBoolDict(json, "\"oreSorting\".*?\"powerEnabled\"", s_oreSortingPowerEnabled);
                ParseBoolDict(json, "\"oreSorting\".*?\"workersEnabled\"", s_oreSortingWorkersEnabled);
                ParseBoolDict(json, "\"oreSorting\".*?\"maintenanceEnabled\"", s_oreSortingMaintenanceEnabled);

                // Parse rainwaterHarvester
                ParseIntDict(json, "\"rainwaterHarvester\".*?\"clockRates\"", s_rainwaterHarvesterClockRates);

                // The counts come from the rate dictionaries only; flag entries are not counted.
                Log.Info($"[OverclockingMod] Loaded {s_machineClockRates.Count} machine settings, {s_farmClockRates.Count} farm settings, {s_oreSortingClockRates.Count} ore sorters, {s_rainwaterHarvesterClockRates.Count} rainwater harvesters");
            }
            catch (Exception ex)
            {
                // Logged here and not rethrown, so LoadAndApplyAll goes on to call ApplyData.
                Log.Error("[OverclockingMod] Failed to parse save data: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the object that follows the first match of pattern and parses its contents into
        /// dict. If the match, the opening brace or its closing brace is missing, dict is left
        /// unchanged.
        /// </summary>
        private static void ParseIntDict(string json, string pattern, Dictionary<int, int> dict)
        {
            // Singleline lets . match newlines, so the lazy .*? can span from the section name on
            // one line to the first matching property name on a later line.
            var match = System.Text.RegularExpressions.Regex.Match(json, pattern, 
                System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!match.Success)
                return;

            // Find the start of the dictionary after the pattern
            int dictStartPos = json.IndexOf('{', match.Index + match.Length);
            // -1 means there is no opening brace after the match.
            if (dictStartPos < 0)
                return;

            // Find the matching closing brace
            int dictEndPos = FindMatchingBrace(json, dictStartPos);
            if (dictEndPos < 0)
                return;

            // Takes the text strictly between the braces, e.g. {"12":150} yields "12":150.
            string content = json.Substring(dictStartPos + 1, dictEndPos - dictStartPos - 1);
            ParseIntDictContent(content, dict);
        }

        /// <summary>
        /// Bool counterpart of ParseIntDict, with the same lookup steps.
        /// </summary>
        private static void ParseBoolDict(string json, string pattern, Dictionary<int, bool> dict)
        {
            var match = System.Text.RegularExpressions.Regex.Match(json, pattern, 
                System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!match.Success)
                return;

            // Find the start of the dictionary after the pattern
            int dictStartPos = json.IndexOf('{', match.Index + match.Length);
            if (dictStartPos < 0)
                return;

            // Find the matching closing brace
            int dictEndPos = FindMatchingBrace(json, dictStartPos);
            if (dictEndPos < 0)
                return;

            string content = json.Substring(dictStartPos + 1, dictEndPos - dictStartPos - 1);
            ParseBoolDictContent(content, dict);
        }

        /// <summary>
        /// Scans forward from the opening brace at startPos, counting nesting depth: each { adds
        /// one, each } removes one, and the index where depth returns to zero is the match. For
        /// {"a":{}}, depth goes to 2 at the inner brace, back to 1, then 0 at the last brace.
        /// Returns -1 if the text ends first.
        /// </summary>
        private static int FindMatchingBrace(string str, int startPos)
        {
            int depth = 1;
            for (int i = startPos + 1; i < str.Length; i++)
            {
                if (str[i] == '{')
                    depth++;
                else if (str[i] == '}')
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Splits on commas, then splits each entry on colons. An entry is kept only if it has
        /// exactly two parts and both the key (quotes trimmed) and the value parse as ints. Empty
        /// content gives one empty entry, which is dropped. A repeated key keeps its last value.
        /// </summary>
        private static void ParseIntDictContent(string content, Dictionary<int, int> dict)
        {
            string[] entries = content.Split(',');
            foreach (string entry in entries)
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2)
                {
                    string keyRaw = parts[0].Trim().Trim('"');
                    string valueRaw = parts[1].Trim();
                    if (int.TryParse(keyRaw, out int key) && int.TryParse(valueRaw, out int value))
                        dict[key] = value;
                }
            }
        }

        /// <summary>
        /// Like ParseIntDictContent, but the value must be true or false in any letter case; any
        /// other value drops the entry.
        /// </summary>
        private static void ParseBoolDictContent(string content, Dictionary<int, bool> dict)
        {
            string[] entries = content.Split(',');
            foreach (string entry in entries)
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2)
                {
                    string keyRaw = parts[0].Trim().Trim('"');
                    string valueRaw = parts[1].Trim().ToLower();
                    if (int.TryParse(keyRaw, out int key) && (valueRaw == "true" || valueRaw == "false"))
                        dict[key] = valueRaw == "true";
                }
            }
        }

        /// <summary>
        /// String-keyed variant: the key is kept as text after trimming quotes, empty keys are
        /// skipped, and the value must parse as an int.
        /// </summary>
        private static void ParseStringIntDictContent(string content, Dictionary<string, int> dict)
        {
            string[] entries = content.Split(',');
            foreach (string entry in entries)
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2)
                {
                    string keyRaw = parts[0].Trim().Trim('"');
                    string valueRaw = parts[1].Trim();
                    if (int.TryParse(valueRaw, out int value) && !string.IsNullOrEmpty(keyRaw))
                        dict[keyRaw] = value;
                }
            }
        }
    }
}
