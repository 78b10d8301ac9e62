/*
 * Runs a local HTTP proxy that answers panel routes itself and relays every other request to the
 * configured target. Relayed exchanges pass through an unbounded channel to one background
 * consumer, which can write a capture and then feeds the traffic observer. A timer sweeps the
 * model registry every minute. After the host stops, the channel is completed so the consumer
 * drains queued exchanges before exit.
 */
using System.Threading.Channels;
using EvtaTix.AuthorDesktop;

// The proxy's start: settings from appsettings.json beside the program, shadowed by environment
// variables; the listen address is ASP.NET Core's own Urls setting.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var config = builder.Configuration;
var settings = ProxySettings.From(config);
var target = config["TargetBaseUrl"] ?? "";
var urls = config["Urls"] ?? "http://localhost:8099";
builder.WebHost.UseUrls(urls);
// Only the first of several semicolon-separated URLs is checked; a returned message aborts startup
// with exit code 1.
if (Relay.CheckTarget(target, urls.Split(';')[0]) is { } refused)
{
    Console.Error.WriteLine(refused);
    return 1;
}
foreach (var line in settings.ProbeBanner()) Console.WriteLine(line);
Console.WriteLine(settings.ModelImageOnOpenLine());
Console.WriteLine(settings.FieldDiffOnOpenLine());
Console.WriteLine(settings.FieldDiffMaxFetchesLine());

var registry = new ModelRegistry(TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), () => DateTime.UtcNow, Console.WriteLine);
using var sweep = new Timer(_ => registry.Sweep(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
var http = Relay.CreateClient();
var probe = new SpeakProbe(http, target, settings, registry, Console.WriteLine);
var traffic = new Traffic(registry, probe, Console.WriteLine);
using var capture = settings.CaptureEnabled ? new CaptureWriter(Directory.GetCurrentDirectory()) : null;
var queue = Channel.CreateUnbounded<Queued>();
// Depth records how many exchanges were still waiting when this one arrived; the consumer ignores
// it.
var relay = new Relay(http, target, probe, x => queue.Writer.TryWrite(new Queued(x, queue.Reader.Count)));
IAuthorDesktop desktop = OperatingSystem.IsWindows() ? new WindowsAuthorDesktop() : new StandInAuthorDesktop();
var panel = new Panel(registry, probe, settings, desktop);

// One consumer writes the capture and reads the traffic, in the order the exchanges completed.
var consumer = Task.Run(async () =>
{
    await foreach (var (x, _) in queue.Reader.ReadAllAsync())
        try
        {
            // A failed capture write skips Observe for that exchange; the error is logged and the
            // loop goes on.
            if (capture is not null) await capture.Write(x);
            traffic.Observe(x);
        }
        catch (Exception e) { Console.WriteLine($"[traffic] exchange {x.Seq}: {e.Message}"); }
});

var app = builder.Build();
app.Run(context => Panel.Route(context.Request) is { } route ? panel.Answer(context, route) : relay.Forward(context));
await app.RunAsync();
// Completing the writer lets ReadAllAsync end once the queue is empty.
queue.Writer.Complete();
await consumer;
return 0;

internal record Queued(Exchange X, int Depth);
