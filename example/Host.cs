/*
 * The example host: plays the loader's part (load, register, configure and start each plugin)
 * and the game's part (scenes, the hero, frames, Benchwarp's warps) for a scenario of commands.
 */
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Benchwarp.Events;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

/// <summary>
/// One Host per run: the constructor resets process-wide state, then plugins are loaded, Start is
/// called, commands run, and Quit ends the run, in that order, as Program and the tests use it.
/// </summary>
public sealed class Host
{
    private readonly string _configDir;
    private readonly List<BaseUnityPlugin> _plugins = new();
    /// <summary>
    /// Counts simulated frames of a tenth of a second each; it only grows across commands, so
    /// Time.unscaledTime always equals _frame / 10.
    /// </summary>
    private int _frame;

    /// <summary>A new game: no plugins, time zero, the main menu.</summary>
    public Host(string configDir)
    {
        _configDir = configDir;
        // Static state outlives a Host within one process (the tests make one per run), so the
        // plugin list, any id transform a previous plugin installed, the clock and both singletons
        // are reset here.
        Chainloader.PluginInfos.Clear();
        Addressables.InternalIdTransformFunc = null;
        Time.unscaledTime = 0;
        GameManager.instance = new GameManager();
        HeroController.instance = new HeroController();
    }

    public IReadOnlyList<BaseUnityPlugin> Plugins => _plugins;

    /// <summary>Loads every plugin class in the assembly at path.</summary>
    public void LoadFrom(string path)
    {
        // Only types carrying BepInPlugin are loaded, each in the order GetTypes returns them;
        // other types in the assembly are ignored.
        foreach (var type in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
            Load(type, path);
    }

    /// <summary>Registers the plugin, gives it its config, log and info, and calls Awake.</summary>
    public void Load(Type type, string location)
    {
        var metadata = type.GetCustomAttribute<BepInPlugin>()!;
        var plugin = (BaseUnityPlugin)Activator.CreateInstance(type)!;
        plugin.Info = new PluginInfo { Instance = plugin, Location = location };
        // The config file is named after the GUID, and PluginInfos is keyed by it, so a second
        // plugin with the same GUID shares the file and replaces the first entry in PluginInfos.
        plugin.Config = new ConfigFile(Path.Combine(_configDir, metadata.GUID + ".cfg"));
        plugin.Logger = new ManualLogSource(metadata.Name);
        Chainloader.PluginInfos[metadata.GUID] = plugin.Info;
        _plugins.Add(plugin);
        // Awake runs as soon as each plugin is made, before later plugins exist; Start waits for
        // Start() so every plugin is registered by then.
        Call(plugin, "Awake");
    }

    public void Start() => _plugins.ForEach(p => Call(p, "Start"));

    public void Run(TextReader scenario)
    {
        while (scenario.ReadLine() is { } line)
            Command(line);
    }

    public void Command(string line)
    {
        // At most four parts, so a set value may hold spaces: "set Tracking CsvRelativePath a b"
        // gives set, Tracking, CsvRelativePath and "a b".
        var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || parts[0].StartsWith('#'))
            return;
        var game = GameManager.instance!;
        try
        {
            // Name and part count are matched together, so a known command with the wrong number
            // of arguments falls to default and is skipped.
            switch (parts[0], parts.Length)
            {
                case ("scene", 2):
                    game.sceneName = parts[1];
                    game.isGameplay = true;
                    SceneManager.LoadScene(parts[1]);
                    var roots = SceneManager.GetActiveScene().GetRootGameObjects().Select(r => r.name);
                    Console.WriteLine($"[host] scene {parts[1]} loaded; roots: [{string.Join(", ", roots)}]");
                    break;
                case ("menu", 1):
                    game.isGameplay = false;
                    break;
                case ("hero", 3):
                    HeroController.instance!.transform.position = new Vector3(Number(parts[1]), Number(parts[2]), 0);
                    break;
                case ("wait", 2):
                    // Each second is ten frames: wait 1.5 from frame 0 runs frames 1 to 15,
                    // setting unscaledTime from 0.1 to 1.5 and calling Update on every plugin each
                    // frame; wait 0.04 rounds to no frames.
                    for (var end = _frame + (int)Math.Round(Number(parts[1]) * 10); _frame < end;)
                    {
                        Time.unscaledTime = ++_frame / 10f;
                        _plugins.ForEach(p => Call(p, "Update"));
                    }
                    break;
                case ("benchwarp", 1):
                    ModEvents.InvokeOnBenchwarp();
                    break;
                case ("doorwarp", 1):
                    ModEvents.InvokeOnDoorwarp(game.sceneName, "door");
                    break;
                case ("set", 4):
                    // Edits the last loaded plugin's config; an unknown section or key throws
                    // KeyNotFoundException, which the catch below turns into a skipped line.
                    _plugins[^1].Config[parts[1], parts[2]].SetSerializedValue(parts[3]);
                    break;
                default:
                    Console.WriteLine("[host] unknown command, skipped: " + line);
                    break;
            }
        }
        catch (Exception ex) when (ex is FormatException or KeyNotFoundException)
        {
            // Only bad numbers and unknown settings are skipped; any other exception leaves Run.
            Console.WriteLine($"[host] {ex.Message}, skipped: {line}");
        }
    }

    /// <summary>The game quits: each plugin is destroyed.</summary>
    public void Quit() => _plugins.ForEach(p => Call(p, "OnDestroy"));

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Finds the message by name whether public or private, as Unity does; a plugin without that
    /// method is passed over.
    /// </summary>
    private static void Call(BaseUnityPlugin plugin, string message) =>
        plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
}
