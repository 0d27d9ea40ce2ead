// Starts the licence server stand-in: dotnet run --project stubs/LicenseServer -- PORT
using CaptureStudio.LicenseServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 47613;
using var server = new LicenseServerStub(port);
Console.WriteLine($"Licence server stand-in on {server.BaseUrl}; it refuses every request. Ctrl+C ends it.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
