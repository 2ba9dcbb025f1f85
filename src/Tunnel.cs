/*
 * Runs a loopback listener and, for each local usbip connection, opens a TLS connection to the
 * hub, sends a JSON login line with the token and then copies bytes both ways until one side ends.
 * Start stops any previous listener first, so the forwarder can be restarted with another hub. Hub
 * and token are read per accepted connection. HubRejection and LastError report the outcome of the
 * latest connection, and Stop closes the listener and every socket still in flight.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace BribeRex;

/// <summary>
/// Baut pro lokaler usbip-Verbindung einen TLS-Tunnel zum Hub auf: Hub-Anmeldung mit Token,
/// danach wird die usbip-TCP-Verbindung transparent weitergereicht.
/// </summary>
public sealed class TunnelForwarder : IDisposable
{
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private HubInfo _hub = new();
    private volatile string _token = "";
    /// <summary>
    /// Holds the local and the hub socket of each running connection under its own lock, so Stop
    /// can close connections that are still copying.
    /// </summary>
    private readonly List<TcpClient> _open = [];
    /// <summary>
    /// Counts connections past hub login, changed with Interlocked; SessionManager polls
    /// HasActiveTunnel to detect an interruption.
    /// </summary>
    private int _active;
    public bool HasActiveTunnel => Volatile.Read(ref _active) > 0;
    public string? LastError { get; private set; }

    /// <summary>Vom Hub wegen falschem Token abgelehnte Anmeldung (bis der Token erneuert wird).</summary>
    public string? HubRejection { get; private set; }

    public void Start(int port, HubInfo hub, string token)
    {
        Stop();
        _hub = hub; _token = token;
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoop(_listener, _cts.Token);
        Log.Write($"Tunnel lauscht auf 127.0.0.1:{port} -> {hub.Host}:{hub.Port}");
    }

    public void UpdateToken(string token) { _token = token; HubRejection = null; }

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient local;
            try { local = await listener.AcceptTcpClientAsync(); }
            catch { break; }
            _ = Handle(local, ct);
        }
    }

    private async Task Handle(TcpClient local, CancellationToken ct)
    {
        var remote = new TcpClient { NoDelay = true };
        local.NoDelay = true;
        lock (_open) { _open.Add(local); _open.Add(remote); }
        try
        {
            // The token is read here, so a token set later by UpdateToken only affects new
            // connections.
            var (ssl, rejection) = await ConnectHubAsync(remote, _hub, _token, null, ct);
            if (rejection is not null)
            {
                HubRejection = rejection;
                Log.Write("Hub lehnt Anmeldung ab: " + HubRejection);
                return;
            }
            HubRejection = null;
            LastError = null;
            Interlocked.Increment(ref _active);
            try
            {
                var ls = local.GetStream();
                // Beide Richtungen parallel; endet eine (z.B. usbip detach), wird die andere weggeräumt.
                await Task.WhenAny(ls.CopyToAsync(ssl, ct), ssl.CopyToAsync(ls, ct));
            }
            finally { Interlocked.Decrement(ref _active); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A certificate whose fingerprint does not match makes the TLS handshake fail with
            // AuthenticationException, shown as err_cert instead of the raw message.
            LastError = ex is AuthenticationException ? T.S("err_cert") : ex.Message;
            Log.Write("Tunnel-Fehler: " + LastError);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on every path, including rejection; disposing both sockets also ends the copy
            // direction still running after WhenAny returned.
            lock (_open) { _open.Remove(local); _open.Remove(remote); }
            local.Dispose();
            remote.Dispose();
        }
    }

    /// <summary>Hub-TCP-Verbindung, TLS-Handshake (Zertifikat per Fingerprint) und Anmeldezeile.</summary>
    internal static async Task<(SslStream ssl, string? rejection)> ConnectHubAsync(
        TcpClient remote, HubInfo hub, string token, string? mode, CancellationToken ct)
    {
        using (var to = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The ten-second limit covers only the TCP connect; linking it means cancelling ct
            // aborts the connect too.
            to.CancelAfter(TimeSpan.FromSeconds(10));
            await remote.ConnectAsync(hub.Host, hub.Port, to.Token);
        }
        remote.NoDelay = true;
        // The certificate is accepted only if the hex SHA-256 over its raw bytes equals
        // hub.CertSha256, ignoring case; no chain or name check is made.
        var ssl = new SslStream(remote.GetStream(), false, (_, cert, _, _) =>
                cert is not null && string.Equals(
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.GetRawCertData())),   // Mono: kein GetCertHash(SHA256)
                    hub.CertSha256, StringComparison.OrdinalIgnoreCase));
        await ssl.AuthenticateAsClientAsync("dongle-hub");

        // Anmeldezeile: Token und Protokollversion, optional mit Modus.
        var req = mode is null
            ? JsonSerializer.Serialize(new { token, version = 1 })
            : JsonSerializer.Serialize(new { token, version = 1, mode });
        await ssl.WriteAsync(Encoding.UTF8.GetBytes(req + "\n"), ct);
        using var doc = JsonDocument.Parse(await ReadLine(ssl, ct));
        // A reply without "ok" or with ok false counts as rejection, returning its "message" or
        // "abgelehnt"; the stream is returned either way.
        if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return (ssl, doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "abgelehnt" : "abgelehnt");
        return (ssl, null);
    }

    /// <summary>
    /// Reads one byte at a time so nothing after the newline is consumed, because the following
    /// bytes belong to the usbip stream. The newline is dropped; end of stream, or 4096 bytes
    /// without one, throws IOException.
    /// </summary>
    internal static async Task<string> ReadLine(Stream s, CancellationToken ct)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        while (buf.Count < 4096)
        {
            if (await s.ReadAsync(one, ct) == 0) throw new IOException("Hub hat die Verbindung geschlossen.");
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString([.. buf]);
            buf.Add(one[0]);
        }
        throw new IOException("Antwort des Hubs zu lang.");
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        lock (_open) { foreach (var c in _open) c.Dispose(); _open.Clear(); }
        _listener = null;
    }

    public void Dispose() => Stop();
}
