// Stand-in for the service's control-plane server: started from the command line it serves the
// payment API on http://127.0.0.1:5080 (or the address given with --urls) with the
// "cloudpayments" provider, and never marks an order paid.
using ControlPlane;

var urls = args.SkipWhile(arg => arg != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
await using var server = await ControlPlaneServer.StartAsync(urls, "cloudpayments");
Console.WriteLine($"Control-plane stand-in listening on {string.Join(", ", server.Urls)}");
await server.WaitForShutdownAsync();
