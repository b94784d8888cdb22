// Each job run through the example host, as a user would.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class JobTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("daldazo").FullName;

    private string Play(string scenario)
    {
        var log = new StringWriter();
        Console.SetOut(log);
        var host = new Host(Path.Combine(_dir, "config"));
        host.LoadFrom(typeof(Benchwarp.Events.ModEvents).Assembly.Location);
        host.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DaldaZo.dll"));
        host.Start();
        host.Run(new StringReader($"set Tracking CsvRelativePath {_dir}/positions.csv\n" + scenario));
        host.Quit();
        return log.ToString();
    }

    private string[] Events() => File.ReadAllLines(Directory.GetFiles(_dir, "positions_*.csv").Single())
        .Skip(1).Select(l => string.Join(",", l.Split(',')[1..3])).ToArray();

    [Fact]
    public void WalkAndWarpsGiveRows()
    {
        Play("scene A\nhero 0 0\nwait 1.5\nhero 5 0\nwait 0.5\nscene B\nwait 0.1\nbenchwarp\nscene C\nwait 0.1\ndoorwarp\nscene D\nwait 0.1\nmenu\nwait 0.1");
        Assert.Equal(new[] { "warp,A", "sample,A", "exit,A", "enter,B", "exit,B", "bench_warp,C", "exit,C", "door_warp,D", "exit,D" }, Events());
    }

    [Fact]
    public void SceneInjectionFollowsToggles()
    {
        var log = Play("scene Belltown\nset General EnableSceneInjection true\nscene Belltown\nscene Tut_01");
        Assert.Contains("Skipping injection in Belltown: EnableSceneInjection is off", log);
        Assert.Contains("scene Belltown loaded; roots: [daldazo_root]", log);
        Assert.Contains("scene Tut_01 loaded; roots: [evbelia_tut_root]", log);
    }
}
