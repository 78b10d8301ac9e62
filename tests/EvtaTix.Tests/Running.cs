using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace EvtaTix.Tests;

/// <summary>One of the built programs, started as a user starts it, on a free loopback port.</summary>
public sealed class Started : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();

    /// <summary>
    /// This initializer runs before the constructor body, so the port is chosen before the program
    /// is started with --urls.
    /// </summary>
    public string Url { get; } = "http://127.0.0.1:" + FreePort();
    /// <summary>
    /// The output handlers run on other threads, so every read and append takes this lock.
    /// </summary>
    public string Output { get { lock (output) return output.ToString(); } }
    public int? ExitCode => process.HasExited ? process.ExitCode : null;

    public Started(string program, string workDir, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in (string[])[Path.Combine(AppContext.BaseDirectory, program + ".dll"), "--urls", Url, .. args]) info.ArgumentList.Add(a);
        process = Process.Start(info)!;
        // Handlers are attached before reading begins so that no early line is lost.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>Waits until the program listens, or has stopped.</summary>
    public Started Ready()
    {
        // Returning on exit as well keeps a program that fails to start from taking the whole
        // timeout.
        Running.Until(() => Output.Contains("Now listening on") || process.HasExited);
        return this;
    }

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // Kills the whole process tree, not just the dotnet host.
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}

/// <summary>
/// The upstream stand-in, the proxy against it (capture on, SyncToAuthorEnabled on) with session A
/// opened on manuscript Motor and its model image loaded, and a second proxy with the probe off whose
/// upstream is not there.
/// </summary>
public sealed class Running : IDisposable
{
    public const string Cookie = "sid=studio-a";
    /// <summary>
    /// Both proxies run in this directory, so their session files land side by side.
    /// </summary>
    public readonly string CaptureDir = Directory.CreateTempSubdirectory("evtatix").FullName;
    public readonly Started Upstream, Proxy, Off;
    public readonly HttpClient Http = new();

    public Running()
    {
        Upstream = new Started("Upstream", AppContext.BaseDirectory).Ready();
        Proxy = new Started("EvtaTix", CaptureDir, "--TargetBaseUrl", Upstream.Url, "--CaptureEnabled", "true", "--SyncToAuthorEnabled", "true").Ready();
        Off = new Started("EvtaTix", CaptureDir, "--TargetBaseUrl", "http://127.0.0.1:" + Started.FreePort(), "--ProbeEnabled", "false").Ready();
        // Opens session A on Motor, which several tests read without opening it again.
        Post(Proxy, "/server", Envelope("<ManuScript.listFieldsRq manuscript=\"Motor\"/>")).Wait();
        // Waits until the field checks have run, so that tests see a finished status.
        Until(() => Get("fields?session=A").Result.TryGetProperty("status", out var s) && s.GetString() != "unchecked");
    }

    public static string Envelope(string requests) => $"<envelope><requests>{requests}</requests></envelope>";

    public async Task<HttpResponseMessage> Post(Started to, string path, string body, string cookie = Cookie)
    {
        using var rq = new HttpRequestMessage(HttpMethod.Post, to.Url + path) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
        rq.Headers.Add("Cookie", cookie);
        return await Http.SendAsync(rq);
    }

    /// <summary>A panel route's JSON answer.</summary>
    public async Task<JsonElement> Get(string route, Started? on = null) =>
        JsonDocument.Parse(await Http.GetStringAsync((on ?? Proxy).Url + "/evtatix/" + route)).RootElement;

    /// <summary>
    /// Checks every 100 ms and throws TimeoutException once the given number of seconds has passed
    /// without success.
    /// </summary>
    public static void Until(Func<bool> done, int seconds = 30)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
            if (DateTime.UtcNow > until) throw new TimeoutException();
    }

    public void Dispose()
    {
        // The proxies are stopped before the upstream they relay to.
        Off.Dispose();
        Proxy.Dispose();
        Upstream.Dispose();
        Http.Dispose();
    }
}

/// <summary>
/// One Running is shared by every test in this collection, so tests see each other's captures and
/// session state.
/// </summary>
[CollectionDefinition(nameof(Running))]
public sealed class RunningCollection : ICollectionFixture<Running>;
