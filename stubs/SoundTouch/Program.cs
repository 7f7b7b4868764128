// A plain stand-in of Bose SoundTouch speakers for running TuneBit here, written from the app's
// calls: runs the speakers named on the command line until Ctrl+C.
// Usage: dotnet run --project stubs/SoundTouch -- Woonkamer Keuken Slaapkamer:BLUETOOTH
using SoundTouchStandIn;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: SoundTouch NAME[:SOURCE] ...  (e.g. Woonkamer Keuken Slaapkamer:BLUETOOTH)");
    return 1;
}

await using var speakers = await Speakers.Start(args);
foreach (var s in speakers.All)
    Console.WriteLine($"{s.Name,-16}{s.Ip,-12}{s.DeviceId}");
Console.WriteLine("SSDP on 127.0.0.1:1900; Ctrl+C stops.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
