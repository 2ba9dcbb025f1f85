/*
 * Two ways to bind the dongle behind the local tunnel port. The simulation sends a usbip import
 * request itself and then runs a random echo test once per second over that connection; the
 * usbip-win2 variant runs usbip.exe with argument templates from the configuration. Both detach
 * before attaching again, and their detach does not throw.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRex;

public interface IUsbAttach
{
    string Name { get; }
    Task AttachAsync(string busid, int port, CancellationToken ct);
    Task DetachAsync();
}

/// <summary>Simulationsmodus: Testdaten echo-Test gegen den USB/IP-Dienst, kein Treiber nötig.</summary>
public sealed class SimUsbAttach : IUsbAttach
{
    private TcpClient? _client;
    private CancellationTokenSource? _loop;
    public string Name => "Simulation";

    public async Task AttachAsync(string busid, int port, CancellationToken ct)
    {
        await DetachAsync();
        var c = new TcpClient { NoDelay = true };
        await c.ConnectAsync(IPAddress.Loopback, port, ct);
        var s = c.GetStream();
        // OP_REQ_IMPORT
        var req = new byte[40];
        BinaryPrimitives.WriteUInt16BigEndian(req.AsSpan(0), 0x0111);
        BinaryPrimitives.WriteUInt16BigEndian(req.AsSpan(2), 0x8003);
        Encoding.ASCII.GetBytes(busid).CopyTo(req, 8);
        await s.WriteAsync(req, ct);
        var hdr = new byte[8];
        try { await s.ReadExactlyAsync(hdr, ct); }
        catch (EndOfStreamException) { c.Dispose(); throw new IOException(T.S("err_server_conn")); }
        // The reply header has the same eight-byte layout; status 2 is reported as busy, any other
        // non-zero status with its number.
        uint status = BinaryPrimitives.ReadUInt32BigEndian(hdr.AsSpan(4));
        if (status != 0)
        {
            c.Dispose();
            throw new IOException(status == 2 ? T.S("err_dongle_busy") : T.S("err_dongle_unavail", status));
        }
        await s.ReadExactlyAsync(new byte[312], ct); // Geräte-Deskriptor überlesen

        _client = c; _loop = new CancellationTokenSource();
        _ = PingLoop(c, _loop.Token);
        Log.Write("[Simulation] Dongle " + busid + " angebunden");
    }

    /// <summary>
    /// Each round writes 64 fresh random bytes and expects exactly those back; a mismatch or broken
    /// stream is logged and ends the loop, and the client is disposed in every case.
    /// </summary>
    private static async Task PingLoop(TcpClient c, CancellationToken ct)
    {
        var s = c.GetStream();
        var outBuf = new byte[64];
        var inBuf = new byte[64];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                RandomNumberGenerator.Fill(outBuf);
                await s.WriteAsync(outBuf, ct);
                await s.ReadExactlyAsync(inBuf, ct);
                if (!outBuf.AsSpan().SequenceEqual(inBuf))
                    throw new IOException("Testdaten verfälscht");
                await Task.Delay(1000, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Write("[Simulation] Datenstrom beendet: " + ex.Message);
        }
        catch (OperationCanceledException) { }
        finally { c.Dispose(); }
    }

    public Task DetachAsync()
    {
        // Cancelling stops the echo loop, and disposing the client also ends a read or write that
        // is still waiting.
        _loop?.Cancel(); _client?.Dispose(); _client = null;
        return Task.CompletedTask;
    }
}

/// <summary>usbip-win2: startet usbip.exe attach/detach (erfordert den installierten Client-Treiber).</summary>
public sealed class UsbipWinAttach(AppConfig cfg) : IUsbAttach
{
    public string Name => "usbip-win2";

    private string Exe
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(cfg.UsbipPath)) return cfg.UsbipPath;
            string[] candidates =
            [
                Path.Combine(AppContext.BaseDirectory, "usbip", "usbip.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "USBip", "usbip.exe"),
            ];
            foreach (var c in candidates) if (File.Exists(c)) return c;
            throw new IOException(T.S("err_driver"));
        }
    }

    private async Task<(int ExitCode, string Output)> Run(string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi) ?? throw new IOException(T.S("err_usbip_start"));
        // Standard output followed by standard error, trimmed, serves both for the log and as
        // error text.
        var output = await p.StandardOutput.ReadToEndAsync(ct) + await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return (p.ExitCode, output.Trim());
    }

    public async Task AttachAsync(string busid, int port, CancellationToken ct)
    {
        // busid kommt vom Hub (vertrauenswürdig, TLS+Token), aber vor Prozessstart gegen Shellsyntax absichern
        if (!Regex.IsMatch(busid, @"^[0-9]{1,3}-[0-9]{1,3}(\.[0-9]{1,3}){0,6}$"))
            throw new IOException("Ungültige Antwort vom Server (busid).");
        // The pattern above admits ids such as "1-2" or "3-1.4" only, so no spaces or quotes reach
        // the argument string built here from the {busid} and {port} placeholders.
        string args = cfg.AttachArgs.Replace("{busid}", busid).Replace("{port}", port.ToString());
        var (code, output) = await Run(args, ct);
        Log.Write($"usbip {args} -> {code} {output}");
        // The thrown message is usbip's own output, which SessionManager.IsBusy searches for
        // "busy".
        if (code != 0) throw new IOException(string.IsNullOrEmpty(output) ? "usbip-Fehler " + code : output);
    }

    public async Task DetachAsync()
    {
        try
        {
            // No cancellation and every failure only logged, so detach never throws into the
            // session code.
            var (code, output) = await Run(cfg.DetachArgs, CancellationToken.None);
            Log.Write($"usbip {cfg.DetachArgs} -> {code} {output}");
        }
        catch (Exception ex) { Log.Write("usbip detach: " + ex.Message); }
    }
}
