// Starts the plugins as the loader would, then plays the scenario named on the command line (or
// standard input) and quits. --no-benchwarp leaves the Benchwarp stand-in out.
using Benchwarp.Events;

var host = new Host("config");
if (!args.Contains("--no-benchwarp"))
    host.LoadFrom(typeof(ModEvents).Assembly.Location);
host.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DaldaZo.dll"));
host.Start();
var scenario = args.FirstOrDefault(a => !a.StartsWith("--"));
host.Run(scenario == null ? Console.In : File.OpenText(scenario));
host.Quit();
