/*
 * Runs the built DongleStub once for the "stub" collection. The constructor points BRIBEREX_DATA
 * at a fresh temp folder and finds the stubs folder by walking up from the test binaries. It then
 * starts the DLL with dotnet on a free port pair and a 1 s heartbeat, collects standard output and
 * waits for the "Broker" start line. Tests read Lines, break streams with Cut and poll with
 * WaitFor; Dispose kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BribeRex.Tests;

/// <summary>Startet den Stand-in für Broker und Hub (stubs/DongleStub) auf freien Ports, Herzschlag 1 s.</summary>
public sealed class StubFixture : IDisposable
{
    private readonly Process _stub;
    private readonly List<string> _lines = [];
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public StubFixture()
    {
        var data = Path.Combine(Path.GetTempPath(), "ralrivik-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("BRIBEREX_DATA", data);
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!;
        // Takes the first DongleStub.dll found anywhere under bin, whichever build configuration
        // produced it.
        var dll = Directory.GetFiles(Path.Combine(dir, "stubs", "DongleStub", "bin"), "DongleStub.dll", SearchOption.AllDirectories)[0];
        Port = FreePort();
        _stub = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --heartbeat 1")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _stub.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
        _stub.BeginOutputReadLine();
        // The stub prints this line after both listeners have started, so requests from here on
        // find them.
        WaitFor(() => Lines.Any(l => l.StartsWith("Broker")), 30);
    }

    /// <summary>
    /// Copied under the lock so callers can enumerate while output keeps arriving.
    /// </summary>
    public string[] Lines { get { lock (_lines) return [.. _lines]; } }

    /// <summary>Trennt alle Hub-Verbindungen (wie ein Netzabbruch).</summary>
    public async Task Cut()
    {
        using var http = new HttpClient();
        (await http.PostAsync(Url + "/stub/cut", new StringContent(""))).EnsureSuccessStatusCode();
    }

    public static void WaitFor(Func<bool> done, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Bedingung nicht erreicht");
            Thread.Sleep(100);
        }
    }

    public static int FreePort()
    {
        while (true)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The stub takes Port for HTTP and Port+1 for the hub, so a port is kept only if the
            // next one is free too; otherwise another one is drawn.
            try { var next = new TcpListener(IPAddress.Loopback, p + 1); next.Start(); next.Stop(); return p; }
            catch (SocketException) { }
        }
    }

    public void Dispose()
    {
        try { _stub.Kill(); } catch { }
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
