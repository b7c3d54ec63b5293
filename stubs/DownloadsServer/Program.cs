// Stand-in for the product's downloads server, started from the command line:
//   dotnet run --project stubs/DownloadsServer -- <releases folder> [port]
using BrareDex.Stubs;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: DownloadsServer <releases folder> [port]");
    return 2;
}
using var server = new DownloadsServer(args[0], args.Length == 2 ? int.Parse(args[1]) : 5080);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {server.BaseUri} (key {server.Signer.Kid}); Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
