// Stand-in of the public RadioBrowser directory and the stations' streams, for running TuneBit
// here: `dotnet run --project stubs/RadioBrowser [--urls URL | URL]` serves until Ctrl+C.
using RadioBrowserStandIn;

string url = StationDirectory.DefaultUrl;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
    else if (args[i].StartsWith("--urls=")) url = args[i]["--urls=".Length..];
    else if (!args[i].StartsWith("--")) url = args[i];
}

using var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
using (var directory = new StationDirectory(url))
{
    Console.WriteLine($"RadioBrowser stand-in listening on {directory.BaseUrl} (Ctrl+C stops)");
    stopped.Wait();
}
