// Starts every stand-in venue of this folder on its default loopback port, until Ctrl+C.
using Venues;

var venues = typeof(IVenue).Assembly.GetTypes()
    .Where(t => typeof(IVenue).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
    .Select(t => (IVenue)Activator.CreateInstance(t)!)
    .ToList();
foreach (var v in venues)
{
    // One venue that cannot start (the ARK gateway without Redis) leaves the others running.
    try { v.Start(); }
    catch (Exception e) { Console.WriteLine($"{v.Name} did not start: {e.Message}"); continue; }
    Console.WriteLine($"{v.Name} listening on 127.0.0.1:{v.Port}");
}
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
foreach (var v in venues) v.Dispose();
