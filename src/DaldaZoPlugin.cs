/*
 * The plugin class that the loader instantiates. Awake builds the settings, the position tracker
 * and the catalog loader and listens for scene loads; Start hooks Benchwarp once every plugin is
 * loaded; Update ticks the tracker; OnDestroy undoes all of it. On each load of one of the four
 * injected scenes a SceneInjectSession decides whether to go on, and a coroutine loads the catalog
 * and spawns that scene's prefab root into it.
 */
using System.Collections;
using System.IO;
using BepInEx;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace DaldaZo;

[BepInPlugin("daldazo", "DaldaZo", "1.0.0")]
public sealed class DaldaZoPlugin : BaseUnityPlugin
{
    private PluginConfig _config = null!;
    private PositionTracker _tracker = null!;
    private AddressableCatalog _catalog = null!;
    private BenchwarpIntegration? _benchwarp;
    private string _pluginDir = "";

    private void Awake()
    {
        _pluginDir = Path.GetDirectoryName(Info.Location) ?? "";
        _config = new PluginConfig(Config);
        _tracker = new PositionTracker(_config, Logger, _pluginDir);
        _catalog = new AddressableCatalog(Logger);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void Start() => BenchwarpIntegration.TryCreate(_tracker, Logger, out _benchwarp);

    private void Update() => _tracker.Tick();

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        _tracker.Shutdown();
        _benchwarp?.Dispose();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        var session = new SceneInjectSession();
        var (address, rootName, catalogPath) = scene.name switch
        {
            "Belltown" => (_config.BelltownPrefabAddress, _config.BelltownSpawnedRootName, _config.BelltownCatalogRelativePath),
            "Bonetown" => (_config.BonetownPrefabAddress, _config.BonetownSpawnedRootName, _config.BonetownCatalogRelativePath),
            "Song_Enclave" => (_config.SongEnclavePrefabAddress, _config.SongEnclaveSpawnedRootName, _config.SongEnclaveCatalogRelativePath),
            "Tut_01" => (_config.Tut01PrefabAddress, _config.Tut01SpawnedRootName, _config.Tut01CatalogRelativePath),
            _ => default,
        };
        if (address == null)
            return;
        var (toggle, setting) = scene.name == "Tut_01"
            ? (_config.TutorialTextEnabled, "TutorialText")
            : (_config.EnableSceneInjection, "EnableSceneInjection");
        if (!toggle.Value)
        {
            session.Proceed = false;
            session.SkipReason = setting + " is off";
        }
        if (!session.Proceed)
        {
            Logger.LogInfo($"Skipping injection in {scene.name}: {session.SkipReason}");
            return;
        }
        StartCoroutine(Spawn(scene, session, address, rootName, Path.Combine(_pluginDir, catalogPath)));
    }

    private IEnumerator Spawn(Scene scene, SceneInjectSession session, string address, string rootName, string catalogPath)
    {
        yield return _catalog.Load(catalogPath);
        if (!_catalog.IsReady)
        {
            Logger.LogError($"Catalog not ready; {rootName} not spawned in {scene.name}");
            yield break;
        }

        var handle = Addressables.InstantiateAsync(address);
        yield return handle;
        if (handle.Status != AsyncOperationStatus.Succeeded)
        {
            Logger.LogError($"Instantiating {address} failed: {handle.OperationException?.Message}");
            yield break;
        }

        var root = handle.Result;
        root.name = rootName;
        SceneManager.MoveGameObjectToScene(root, scene);
        session.AfterSpawn?.Invoke(root);
        Logger.LogInfo($"Spawned {rootName} into {scene.name}");
    }
}
