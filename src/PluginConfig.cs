/*
 * Binds the plugin's BepInEx settings and supplies fixed asset addresses. The three toggles go
 * through BindToggle, which tags each with a ModMenu ConfigEntrySubgroup built from its menu path.
 * The tracking numbers are plain Bind calls and carry no menu tag. Callers read values live
 * through the ConfigEntry objects, so a changed setting is seen without rebuilding this object.
 * All four scene groups share one catalog path.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Plugin;

namespace DaldaZo;

internal sealed class PluginConfig
{
    public PluginConfig(ConfigFile file)
    {
        EnableSceneInjection = BindToggle(file, "General", "EnableSceneInjection", false,
            "Chibi replacements in Bellhart, Bone Bottom, and Songclave.", "General");
        TutorialTextEnabled = BindToggle(file, "General", "TutorialText", true,
            "Inject tutorial text in Tut_01. Off = keep the vanilla spawn title.", "General");
        EnablePositionTracking = BindToggle(file, "General", "EnablePositionTracking", true,
            "Log Hornet's room-local position to a CSV (enter/exit always; samples on an interval).",
            "General");
        // PositionTracker clamps these values when reading them: at least 0.1 s for sampling, 1 s
        // for flushing, 1 unit of warp distance, and 0.5 for the movement window and walk
        // threshold.
        TrackingSampleIntervalSeconds = file.Bind(
            "Tracking",
            "SampleIntervalSeconds",
            1f,
            "Seconds between sample rows while in a gameplay room. Enter/exit ignore this.");
        TrackingFlushIntervalSeconds = file.Bind(
            "Tracking",
            "FlushIntervalSeconds",
            60f,
            "Seconds between writing buffered sample rows to disk. Enter/exit flush immediately.");
        // Only the folder, base name and extension are used; an empty base name becomes positions
        // and a missing extension becomes .csv before the timestamp and session id are appended.
        TrackingCsvRelativePath = file.Bind(
            "Tracking",
            "CsvRelativePath",
            Path.Combine("logs", "positions.csv"),
            "CSV path template relative to this plugin DLL. Each session writes positions_yyyyMMdd_HHmmss_<id>.csv.");
        TrackingWarpDistance = file.Bind(
            "Tracking",
            "WarpDistance",
            15f,
            "Same-room position jump (room-local units) logged as warp instead of sample.");
        // Also scales the pending-warp timeout in PositionTracker to 15 times this value, with a
        // minimum of 5 s, so the default 2 gives 30 s.
        TrackingMovementWindowSeconds = file.Bind(
            "Tracking",
            "MovementWindowSeconds",
            2f,
            "Seconds before a room change to measure walking; little movement implies warp (e.g. Benchwarp).");
        TrackingWalkThreshold = file.Bind(
            "Tracking",
            "WalkThreshold",
            3f,
            "Max room-local travel in the movement window below which a room arrival is logged as warp.");
    }

    public ConfigEntry<bool> EnableSceneInjection { get; }
    public ConfigEntry<bool> TutorialTextEnabled { get; }
    public ConfigEntry<bool> EnablePositionTracking { get; }

    public ConfigEntry<float> TrackingSampleIntervalSeconds { get; }
    public ConfigEntry<float> TrackingFlushIntervalSeconds { get; }
    public ConfigEntry<string> TrackingCsvRelativePath { get; }
    public ConfigEntry<float> TrackingWarpDistance { get; }
    public ConfigEntry<float> TrackingMovementWindowSeconds { get; }
    public ConfigEntry<float> TrackingWalkThreshold { get; }
    /// <summary>
    /// Addresses and spawned root names are constants, not config entries.
    /// </summary>
    public string BelltownPrefabAddress => "Assets/Mods/Ralvator2026/daldazo_root.prefab";
    public string BelltownSpawnedRootName => "daldazo_root";
    public string BelltownCatalogRelativePath => SharedCatalogRelativePath;

    public string BonetownPrefabAddress => "Assets/Mods/Ralvator2026/evbelia_bowntown_root.prefab";
    public string BonetownSpawnedRootName => "evbelia_bowntown_root";
    public string BonetownCatalogRelativePath => SharedCatalogRelativePath;

    public string SongEnclavePrefabAddress => "Assets/Mods/Ralvator2026/evbelia_song_enclave_root.prefab";
    public string SongEnclaveSpawnedRootName => "evbelia_song_enclave_root";
    public string SongEnclaveCatalogRelativePath => SharedCatalogRelativePath;

    public string Tut01PrefabAddress => "Assets/Mods/Ralvator2026/evbelia_tut_root.prefab";
    public string Tut01SpawnedRootName => "evbelia_tut_root";
    public string Tut01CatalogRelativePath => SharedCatalogRelativePath;

    /// <summary>
    /// Relative to the plugin folder; Path.Combine inserts the platform's separator.
    /// </summary>
    private static readonly string SharedCatalogRelativePath = Path.Combine("addressables", "catalog.bin");

    /// <summary>
    /// The first element of menuPath names the subgroup and the rest become its further path
    /// segments; an empty menuPath binds with no tags.
    /// </summary>
    private static ConfigEntry<bool> BindToggle(
        ConfigFile file,
        string section,
        string key,
        bool defaultValue,
        string description,
        params string[] menuPath)
    {
        // Needs at least one element; the caller only reaches it when menuPath.Length is nonzero.
        ConfigEntrySubgroup GetSubGroup(string[] path)
        {
            var rest = new LocalizedText[path.Length - 1];
            for (var i = 1; i < path.Length; i++)
                rest[i - 1] = path[i];
            return new ConfigEntrySubgroup(path[0], rest);
        }

        // The null argument applies no acceptable-value range.
        return file.Bind(
            section,
            key,
            defaultValue,
            new ConfigDescription(
                description,
                null,
                menuPath.Length == 0
                    ? Array.Empty<object>()
                    : new object[] { GetSubGroup(menuPath) }));
    }
}
