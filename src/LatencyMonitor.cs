/*
 * Measures round-trip time over a separate hub connection opened in mode "ping". Start cancels any
 * earlier loop and launches Run in the background. Run logs in through
 * TunnelForwarder.ConnectHubAsync, then sends a numbered line, waits up to 3 s for a reply line
 * and records the elapsed milliseconds, roughly once a second. An error records a lost sample,
 * pauses a second and reconnects. Add keeps the last 30 samples, recomputes median, maximum and
 * loss share, then raises Updated. Quality, Describe and Advice judge those values against the
 * AppConfig thresholds current at the moment they are read.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace BribeRex;

/// <summary>
/// Verbindungsqualität: misst über eine eigene Hub-Verbindung (Modus "ping") etwa einmal pro Sekunde
/// die Laufzeit einer Zeile und bewertet die letzten Messungen grob für die Maske und den Broker.
/// </summary>
public sealed class LatencyMonitor(AppConfig cfg)
{
    private const int Window = 30;                         // letzte Messungen
    private readonly Queue<double?> _samples = new();      // null = Antwort verloren
    private CancellationTokenSource? _cts;

    public event Action? Updated;
    public double? MedianMs { get; private set; }
    public double? MaxMs { get; private set; }
    public double LossPct { get; private set; }
    public bool OnWifi { get; private set; }

    /// <summary>
    /// Comparisons are inclusive and read cfg on every access, so changed thresholds apply without
    /// new samples; e.g. with LatencyGoodMs 20 and LatencyOkMs 50, a median of 35 ms gives Gut.
    /// </summary>
    public Quality Quality =>
        MedianMs is not double ms ? Quality.Unbekannt
        : ms <= cfg.LatencyGoodMs ? Quality.SehrGut
        : ms <= cfg.LatencyOkMs ? Quality.Gut
        : ms <= cfg.LatencySlowMs ? Quality.Maessig
        : Quality.Schlecht;

    public string Describe() => T.S(Quality switch
    {
        Quality.SehrGut => "q_very_good",
        Quality.Gut => "q_good",
        Quality.Maessig => "q_moderate",
        Quality.Schlecht => "q_bad",
        _ => "q_measuring"
    });

    /// <summary>
    /// Slow ratings get the Wi-Fi or the plain slow advice; otherwise a Wi-Fi connection still gets
    /// the LAN hint, and a connection that is not on Wi-Fi returns null.
    /// </summary>
    public string? Advice() => Quality is Quality.Maessig or Quality.Schlecht
        ? T.S(OnWifi ? "advice_slow_wifi" : "advice_slow")
        : OnWifi ? T.S("advice_lan") : null;

    public void Start(HubInfo hub, string token)
    {
        // Cancels any earlier loop before the new one begins.
        Stop();
        _cts = new CancellationTokenSource();
        // Not awaited; Run catches its own errors and keeps looping until cancelled.
        _ = Run(hub, token, _cts.Token);
    }

    public void Stop()
    {
        // Cancelling ends the pending delays, and the catch clauses in Run absorb the resulting
        // cancellation.
        _cts?.Cancel();
        _cts = null;
    }

    private async Task Run(HubInfo hub, string token, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = new TcpClient();
                var (ssl, rejection) = await TunnelForwarder.ConnectHubAsync(tcp, hub, token, "ping", ct);
                using (ssl)
                {
                    // A refused login goes to the catch below, which counts it as a lost sample
                    // and retries after a second.
                    if (rejection is not null) throw new IOException(rejection);
                    // n only numbers the lines; the reply's content is not checked, only that a
                    // line arrived.
                    for (int n = 1; ; n++)
                    {
                        // Refreshed with each ping, so Advice follows an interface change within
                        // about a second.
                        OnWifi = DetectWifi();
                        var sw = Stopwatch.StartNew();
                        await ssl.WriteAsync(Encoding.UTF8.GetBytes("ping " + n + "\n"), ct);
                        // Lesen lässt sich unter .NET Framework nicht abbrechen: Frist per WhenAny
                        var reply = TunnelForwarder.ReadLine(ssl, ct);
                        // A reply later than 3 s throws, so the sample counts as lost and the
                        // connection is rebuilt.
                        if (await Task.WhenAny(reply, Task.Delay(3000, ct)) != reply)
                            throw new TimeoutException();
                        // Awaiting the finished read again raises its error, if it failed, instead
                        // of recording a time.
                        await reply;
                        Add(sw.Elapsed.TotalMilliseconds);
                        await Task.Delay(1000, ct);
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Write("Latenzmessung: " + ex.Message);
                Add(null);                                   // verloren, neu verbinden
                // Guarded here because an exception thrown inside this catch block is not handled
                // by the sibling clause below.
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { }
            }
            catch (OperationCanceledException) { }
        }
    }

    private void Add(double? ms)
    {
        lock (_samples)
        {
            _samples.Enqueue(ms);
            while (_samples.Count > Window) _samples.Dequeue();
            // Lost samples stay in the window for the loss share but are left out of median and
            // max; e.g. 10, 30, null, 20 sorts to 10, 20, 30, giving median 20, max 30 and loss 25
            // %.
            var got = _samples.Where(s => s.HasValue).Select(s => s!.Value).OrderBy(s => s).ToList();
            // An even count averages the two middle values, e.g. 10, 20, 30, 40 gives 25.
            MedianMs = got.Count == 0 ? null
                : got.Count % 2 == 1 ? got[got.Count / 2] : (got[got.Count / 2 - 1] + got[got.Count / 2]) / 2;
            MaxMs = got.Count == 0 ? null : got[^1];
            // The queue holds at least the sample just added, so the division never sees zero.
            LossPct = 100.0 * (_samples.Count - got.Count) / _samples.Count;
        }
        Updated?.Invoke();
    }

    /// <summary>Läuft die aktive Verbindung (die mit Gateway) über WLAN?</summary>
    private static bool DetectWifi()
    {
        try
        {
            // Counts only interfaces that are up and have a gateway; Wi-Fi means at least one such
            // interface and all of them 802.11, so any wired one gives false, as does an error
            // while querying.
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Count > 0)
                .ToList();
            return active.Count > 0 && active.All(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        }
        catch { return false; }
    }
}
