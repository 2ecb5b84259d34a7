// Stand-in for the signaling server: runs the broker on the loopback address given on the command
// line, e.g. dotnet run --project stubs/EvteZa.Broker -- http://127.0.0.1:5180/
using EvteZa.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5180/";
await using var broker = Broker.Start(prefix);
Console.WriteLine($"Signaling broker stand-in listening on {prefix} (Ctrl+C stops it).");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
