/*
 * Runs one dongle session. StartAsync opens the tunnel to the hub, attaches the USB device through
 * the local port, and then starts a background loop. Once a second the loop watches the tunnel,
 * reattaches with backoff, renews the login when the hub rejects it, and sends heartbeats to the
 * broker. State, StatusText and ExpiresLocal change only through Set and SetExpiry, which raise
 * Changed only on a real change. Halt must run before every restart or end: it cancels the loop,
 * then detaches USB, then stops the tunnel.
 */
namespace BribeRex;

public enum SessionState { Getrennt, Verbinde, Verbunden, Unterbrochen, Beendet, Uebernimmt }
public enum Quality { Unbekannt, SehrGut, Gut, Maessig, Schlecht }

/// <summary>
/// Die Dongle-Sitzung: Tunnel zum Hub, USB-Anbindung, Herzschlag beim Broker,
/// Wiederverbinden nach Unterbrechung und Erneuern der Anmeldung.
/// </summary>
public sealed class SessionManager
{
    private readonly AppConfig _cfg;
    private readonly TunnelForwarder _tunnel = new();
    private readonly IUsbAttach _usb;
    private CancellationTokenSource? _loop;
    /// <summary>
    /// Kept so that Renew can activate again with the same code without involving the user.
    /// </summary>
    private string _code = "";

    public SessionManager(AppConfig cfg)
    {
        _cfg = cfg;
        Broker = new BrokerClient(cfg.BrokerUrl);
        Latency = new LatencyMonitor(cfg);
        _usb = cfg.Simulation ? new SimUsbAttach() : new UsbipWinAttach(cfg);
    }

    public BrokerClient Broker { get; }
    public LatencyMonitor Latency { get; }
    public SessionState State { get; private set; }
    public string StatusText { get; private set; } = "";
    public ActivateResponse? Info { get; private set; }
    public DateTime? ExpiresLocal { get; private set; }
    public event Action? Changed;

    public async Task StartAsync(string code, ActivateResponse info)
    {
        // Tears down any previous loop, attachment and tunnel before the new session reuses them.
        await Halt();
        _code = code;
        Info = info;
        SetExpiry(info.ExpiresAt, info.ServerTime);
        Set(SessionState.Verbinde, T.S("st_connecting"));
        try
        {
            _tunnel.Start(_cfg.LocalPort, info.Hub, info.Token);
            await _usb.AttachAsync(info.Busid, _cfg.LocalPort, CancellationToken.None);
            Set(SessionState.Verbunden, T.S("st_connected"));
        }
        catch (Exception ex) when (IsBusy(ex))
        {
            // A busy dongle is not fatal, so the loop still starts, and because State is not
            // Verbunden, Run keeps retrying the attach.
            Set(SessionState.Uebernimmt, T.S("err_dongle_busy"));
        }
        catch (Exception ex)
        {
            Log.Write("Anbindung fehlgeschlagen: " + ex.Message);
            // For any other failure the tunnel is stopped, the broker session is ended and the
            // exception goes back to the caller, so latency and the loop never start.
            _tunnel.Stop();
            await Broker.End(info.Token);
            Set(SessionState.Getrennt, ex.Message);
            throw;
        }
        Latency.Start(info.Hub, info.Token);
        _loop = new CancellationTokenSource();
        // Not awaited: it runs until Halt cancels the token, or until Renew or Heartbeat returns
        // false.
        _ = Run(_loop.Token);
    }

    public async Task StopAsync(bool release)
    {
        // Only Getrennt is skipped, so a session in Beendet still passes through here and ends up
        // Getrennt.
        if (State == SessionState.Getrennt) return;
        await Halt();
        if (release && Info is not null) await Broker.End(Info.Token);   // Dongle sofort frei
        Set(SessionState.Getrennt, T.S("st_disconnected"));
    }

    private async Task Halt()
    {
        _loop?.Cancel();
        _loop = null;
        Latency.Stop();
        await _usb.DetachAsync();
        _tunnel.Stop();
    }

    private async Task Run(CancellationToken ct)
    {
        // The first heartbeat is due HeartbeatS seconds after the loop starts, not at once.
        var beat = DateTime.UtcNow.AddSeconds(Info!.HeartbeatS);
        // MinValue means the first reattach attempt happens on the next tick.
        var retry = DateTime.MinValue;
        int tries = 0;
        try
        {
            while (true)
            {
                await Task.Delay(1000, ct);
                // A lost tunnel is noticed only while Verbunden, and it resets the backoff so
                // reattaching starts again at one second.
                if (State == SessionState.Verbunden && !_tunnel.HasActiveTunnel)
                {
                    Set(SessionState.Unterbrochen, T.S("st_interrupted"));
                    tries = 0;
                    retry = DateTime.MinValue;
                }
                if (_tunnel.HubRejection is not null)
                {
                    // False means Renew has already ended the session through End, so the loop
                    // just exits.
                    if (!await Renew(ct)) return;
                    retry = DateTime.MinValue;
                }
                if (State != SessionState.Verbunden && DateTime.UtcNow >= retry)
                {
                    // The shift is capped at 4, so tries 0, 1, 2, 3 and 4 or more give 1, 2, 4, 8
                    // and min(15, 16) = 15 seconds.
                    int wait = Math.Min(15, 1 << Math.Min(tries++, 4));
                    if (await Reattach(wait, ct)) tries = 0;
                    retry = DateTime.UtcNow.AddSeconds(wait);
                }
                if (DateTime.UtcNow >= beat)
                {
                    // The next beat is scheduled before the call, and it reads Info again, which
                    // Renew may have replaced.
                    beat = DateTime.UtcNow.AddSeconds(Info!.HeartbeatS);
                    if (!await Heartbeat(ct)) return;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>Dongle neu anbinden; belegt → Übernahme, sonst Fehler mit Wartezeit anzeigen.</summary>
    private async Task<bool> Reattach(int wait, CancellationToken ct)
    {
        await _usb.DetachAsync();
        try
        {
            await _usb.AttachAsync(Info!.Busid, _cfg.LocalPort, ct);
            // If Halt cancelled while the attach was running, the fresh attachment is undone and
            // the state is not touched.
            if (ct.IsCancellationRequested) { await _usb.DetachAsync(); return false; }  // inzwischen getrennt
            Set(SessionState.Verbunden, T.S("st_connected"));
            return true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && IsBusy(ex))
        {
            Set(SessionState.Uebernimmt, T.S("err_dongle_busy"));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The tunnel's last error is preferred over the attach message, and wait is shown as
            // the time until the next try.
            Set(SessionState.Unterbrochen, T.S("st_failed", _tunnel.LastError ?? ex.Message, wait));
        }
        return false;
    }

    private async Task<bool> Heartbeat(CancellationToken ct)
    {
        try
        {
            var st = await Broker.Status(Info!.Token, ct, Latency);
            if (st is not null) SetExpiry(st.ExpiresAt, st.ServerTime);
        }
        catch (BrokerException ex) when (ex.IsFinal)
        {
            // A final broker error stops everything; the code "abgelaufen" gets the localized
            // expiry text instead of the raw message.
            await End(ex.Code == "abgelaufen" ? T.S("st_expired") : ex.Message);
            return false;
        }
        catch (BrokerException ex) when (ex.EndsSession)
        {
            Log.Write($"Broker beendet die Anmeldung ({ex.Code}), neue Anmeldung");
            if (!await Renew(ct)) return false;
            // The new login needs the dongle attached again; the 1 only appears in the text if
            // that attempt fails.
            await Reattach(1, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Returns true below, so the loop keeps running and tries again at the next beat.
            Log.Write("Heartbeat: " + ex.Message);            // vorübergehend: weiter versuchen
        }
        return true;
    }

    /// <summary>Neue Anmeldung mit dem Code der Sitzung, ohne den Nutzer (kein Umbinden).</summary>
    private async Task<bool> Renew(CancellationToken ct)
    {
        try
        {
            var r = await Broker.Activate(_code, ct);
            // Without a session in the response, the session ends with the SMS text, if present,
            // followed by the relogin hint.
            if (r.Session is not { } info)
            {
                await End(r.Sms?.Message + " " + T.S("relogin"));
                return false;
            }
            var old = Info!;
            Info = info;
            SetExpiry(info.ExpiresAt, info.ServerTime);
            // The tunnel is restarted only if the hub address, port, certificate or busid changed;
            // otherwise only its token is swapped.
            if (info.Hub.Host != old.Hub.Host || info.Hub.Port != old.Hub.Port
                || info.Hub.CertSha256 != old.Hub.CertSha256 || info.Busid != old.Busid)
                _tunnel.Start(_cfg.LocalPort, info.Hub, info.Token);
            else
                _tunnel.UpdateToken(info.Token);
            // Restarted so latency probes use the new token.
            Latency.Start(info.Hub, info.Token);
            Log.Write("Anmeldung erneuert");
            return true;
        }
        catch (BrokerException ex)
        {
            await End(ex.Message + " " + T.S("relogin"));
            return false;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Write("Erneuerung: " + ex.Message);          // vorübergehend: später erneut
            // True keeps the loop alive, and if HubRejection is still set, the next tick calls
            // Renew again.
            return true;
        }
    }

    private async Task End(string text)
    {
        await Halt();
        Set(SessionState.Beendet, text);
    }

    // SimUsbAttach meldet einen belegten Dongle mit err_dongle_busy, usbip mit "busy" in seiner Ausgabe.
    private static bool IsBusy(Exception ex)
        => ex.Message == T.S("err_dongle_busy") || ex.Message.Contains("busy", StringComparison.OrdinalIgnoreCase);

    private void SetExpiry(long expiresAt, long serverTime)
    {
        // Ende in lokaler Zeit, um die Abweichung der PC-Uhr von der Serverzeit korrigiert
        var skew = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - serverTime;
        var local = DateTimeOffset.FromUnixTimeSeconds(expiresAt + skew).LocalDateTime;
        // Avoids raising Changed on every heartbeat when the expiry is unchanged.
        if (local == ExpiresLocal) return;
        ExpiresLocal = local;
        Changed?.Invoke();
    }

    private void Set(SessionState state, string text)
    {
        // Repeating the same state and text neither logs nor notifies, and only state transitions
        // are logged.
        if (state == State && text == StatusText) return;
        if (state != State) Log.Write($"Sitzung: {State} -> {state} ({text})");
        State = state;
        StatusText = text;
        Changed?.Invoke();
    }
}
