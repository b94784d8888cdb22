// Each job run through the example host, as a user would.
using BepInEx;
using Silksong.ModMenu.Plugin;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test plays a scenario through a fresh Host, with config and CSV under its own temp
/// directory; tests run one at a time because Console output and the host's static state are shared
/// by the whole process.
/// </summary>
public sealed class JobTests
{
    private static readonly string DaldaZoDll = Path.Combine(AppContext.BaseDirectory, "DaldaZo.dll");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("daldazo").FullName;
    private Host _host = null!;

    /// <summary>
    /// Captures the console as the log, loads the Benchwarp plugin then DaldaZo unless load says
    /// otherwise, points CsvRelativePath into the temp directory with a leading set command, and
    /// quits unless quit is false so the caller can keep playing.
    /// </summary>
    private string Play(string scenario, Action<Host>? load = null, string csv = "positions.csv", bool quit = true)
    {
        var log = new StringWriter();
        Console.SetOut(log);
        _host = new Host(Path.Combine(_dir, "config"));
        (load ?? (host =>
        {
            host.LoadFrom(typeof(Benchwarp.Events.ModEvents).Assembly.Location);
            host.LoadFrom(DaldaZoDll);
        }))(_host);
        _host.Start();
        _host.Run(new StringReader($"set Tracking CsvRelativePath {_dir}/{csv}\n" + scenario));
        if (quit)
            _host.Quit();
        return log.ToString();
    }

    /// <summary>
    /// Single fails unless exactly one positions_*.csv exists; the header is skipped and columns 1
    /// and 2 are kept, so a row "x,warp,A,y" gives "warp,A".
    /// </summary>
    private string[] Events(string dir = "") => File.ReadAllLines(Directory.GetFiles(Path.Combine(_dir, dir), "positions_*.csv").Single())
        .Skip(1).Select(l => string.Join(",", l.Split(',')[1..3])).ToArray();

    [Fact]
    public void SettingsAreBoundAndEditedValueIsRead()
    {
        Play("");
        var cfg = Path.Combine(_dir, "config", "daldazo.cfg");
        var text = File.ReadAllText(cfg);
        Assert.Contains("## Seconds between sample rows while in a gameplay room.", text);
        Assert.Contains("# Default value: 60", text);
        Assert.IsType<ConfigEntrySubgroup>(Assert.Single(_host.Plugins[^1].Config["General", "TutorialText"].Description.Tags));
        // The file is edited as a user would, then a new Host rereads it; the root showing up in
        // Belltown proves the edited value was read.
        File.WriteAllText(cfg, text.Replace("EnableSceneInjection = false", "EnableSceneInjection = true", StringComparison.OrdinalIgnoreCase));
        Assert.Contains("scene Belltown loaded; roots: [daldazo_root]", Play("scene Belltown"));
    }

    [Fact]
    public void WalkAndWarpsGiveRows()
    {
        Play("scene A\nhero 0 0\nwait 1.5\nhero 5 0\nwait 0.5\nscene B\nwait 0.1\nbenchwarp\nscene C\nwait 0.1\ndoorwarp\nscene D\nwait 0.1\nhero 0 0\nwait 1.5\nhero 5 0\nwait 0.7\nscene E\nwait 0.1\nmenu\nwait 0.1");
        Assert.Equal(new[] { "warp,A", "sample,A", "exit,A", "enter,B", "exit,B", "bench_warp,C", "exit,C", "door_warp,D", "sample,D", "sample,D", "exit,D", "enter,E", "exit,E" }, Events());
    }

    [Fact]
    public void CatalogRedirectsShippedBundlesAndStripsGameIds()
    {
        var log = Play("scene Tut_01");
        Assert.Matches(@"Rewrite bundle -> .*addressables.StandaloneWindows64.daldazo_assets_all_\w+\.bundle \(exists=True\)", log);
        var game = new ResourceLocationBase("k", "game/(reference)scenes_0123456789abcdef0123456789ABCDEF.bundle");
        // The transform the plugin installed is then called directly on a game-style bundle id.
        Assert.Equal("game/scenes.bundle", Addressables.InternalIdTransformFunc!(game));
    }

    [Fact]
    public void SceneInjectionFollowsToggles()
    {
        var log = Play("scene Belltown\nset General EnableSceneInjection true\nscene Belltown\nscene Tut_01\nset General TutorialText false\nscene Tut_01");
        Assert.Contains("Skipping injection in Belltown: EnableSceneInjection is off", log);
        Assert.Contains("scene Belltown loaded; roots: [daldazo_root]", log);
        Assert.Contains("scene Tut_01 loaded; roots: [evbelia_tut_root]", log);
        Assert.Contains("Skipping injection in Tut_01: TutorialText is off", log);
    }

    // The branches the jobs rest on.

    [Fact]
    public void ExpiredPendingWarpLabelsNoArrival()
    {
        // Waiting 31 seconds before the next scene lets the pending bench warp expire.
        Play("scene A\nwait 0.1\nbenchwarp\nwait 31\nscene B\nwait 0.1");
        Assert.Contains("warp,B", Events());
    }

    [Fact]
    public void TrackingOffMidRoomWritesExit()
    {
        Play("scene A\nwait 0.1\nset General EnablePositionTracking false\nwait 0.1\nscene B\nwait 0.1");
        Assert.Equal(new[] { "warp,A", "exit,A" }, Events());
    }

    [Fact]
    public void FailedWriteIsKeptForNextFlush()
    {
        var blocker = Path.Combine(_dir, "blocked");
        File.WriteAllText(blocker, "");
        // A file named blocked sits where the CSV's folder should be, so writes fail; with quit
        // false the blocker is then removed and more frames run, which must write the rows that
        // failed.
        var log = Play("scene A\nwait 0.1", csv: "blocked/positions.csv", quit: false);
        File.Delete(blocker);
        _host.Run(new StringReader("wait 0.1\nmenu\nwait 0.1"));
        _host.Quit();
        Assert.Contains("Position CSV write failed", log);
        Assert.Equal(new[] { "warp,A", "exit,A" }, Events("blocked"));
    }

    [Fact]
    public void TemplateWithoutBaseNameOrExtension()
    {
        // A path ending in a slash has neither base name nor extension, so the file must be named
        // positions_ plus a timestamp and eight hex digits.
        Play("scene A\nwait 0.1", csv: "sub/");
        Assert.Matches(@"positions_\d{8}_\d{6}_[0-9a-f]{8}\.csv$", Directory.GetFiles(Path.Combine(_dir, "sub")).Single());
    }

    [Fact]
    public void BenchwarpWithoutEventsWarnsAndTrackingGoesOn()
    {
        var log = Play("scene A\nwait 0.1", host =>
        {
            // A plugin under Benchwarp's GUID, but its type comes from this test assembly rather
            // than Benchwarp's.
            host.Load(typeof(BenchwarpWithoutEvents), typeof(BenchwarpWithoutEvents).Assembly.Location);
            host.LoadFrom(DaldaZoDll);
        });
        Assert.Contains("Benchwarp is installed but DaldaZo could not hook ModEvents", log);
        Assert.Equal(new[] { "warp,A", "exit,A" }, Events());
    }

    [Fact]
    public void MissingCatalogIsLogged()
    {
        // The location points into the temp directory, where no catalog lies, so loading it fails
        // and nothing is spawned.
        var log = Play("scene Tut_01", host => host.Load(typeof(DaldaZo.DaldaZoPlugin), Path.Combine(_dir, "DaldaZo.dll")));
        Assert.Contains("Addressables catalog missing", log);
        Assert.Contains("scene Tut_01 loaded; roots: []", log);
    }
}

/// <summary>
/// Same GUID as Benchwarp, so Chainloader lists it where Benchwarp would be.
/// </summary>
[BepInPlugin("io.github.homothetyhk.benchwarp", "Benchwarp", "1.0.0")]
public sealed class BenchwarpWithoutEvents : BaseUnityPlugin
{
}
