namespace BribeRex.Tests;

[Collection("stub")]
public sealed class SessionTests(StubFixture stub)
{
    private AppConfig Config(bool sim = true) =>
        new() { Simulation = sim, BrokerUrl = stub.Url, LocalPort = StubFixture.FreePort() };

    private static async Task<SessionManager> Connect(AppConfig cfg, string code, List<SessionState>? seen = null)
    {
        var s = new SessionManager(cfg);
        if (seen is not null) s.Changed += () => { lock (seen) if (seen.LastOrDefault() != s.State) seen.Add(s.State); };
        var r = await s.Broker.Activate(code, neuBinden: true);
        await s.StartAsync(code, r.Session!);
        return s;
    }

    [Fact]
    public async Task Connects_MeasuresAndReconnectsAfterTheStreamIsCut()
    {
        var seen = new List<SessionState>();
        var s = await Connect(Config(), "DEMO-2026-0001", seen);
        Assert.Equal(SessionState.Verbunden, s.State);
        Assert.Equal("exocad Demo Dongle 1", s.Info!.Dongle);
        Assert.InRange((s.ExpiresLocal!.Value - DateTime.Now).TotalDays, 27.9, 28.1);

        // Latenz: gemessen, bewertet und im Herzschlag beim Broker gemeldet
        StubFixture.WaitFor(() => s.Latency.Quality != Quality.Unbekannt, 10);
        Assert.NotNull(s.Latency.MedianMs);
        StubFixture.WaitFor(() => stub.Lines.Any(l => l.StartsWith("Status DEMO-2026-0001:") && l.Contains(" ms")), 10);

        await stub.Cut();
        StubFixture.WaitFor(() => seen.Contains(SessionState.Unterbrochen) && s.State == SessionState.Verbunden, 15);
        Assert.Equal(T.S("st_connected"), s.StatusText);
        await s.StopAsync(release: true);
        Assert.Equal(SessionState.Getrennt, s.State);
    }

    private const System.Reflection.BindingFlags Inner =
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

    private static object Field(MainForm form, string name) => typeof(MainForm).GetField(name, Inner)!.GetValue(form)!;

    /// <summary>Ein STA-Thread für alle Fenster: Mono bindet den WindowsFormsSynchronizationContext an den ersten UI-Thread.</summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Ui = StartUi();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUi()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        var ui = new Thread(() => { foreach (var run in queue.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return queue;
    }

    /// <summary>Führt das Fenster wie Program.Main mit Application.Run aus; <paramref name="shown"/> läuft nach Shown.</summary>
    private static void RunForm(Func<MainForm> create, Func<MainForm, SessionManager, Task> shown)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Ui.Add(() =>
        {
            try
            {
                var form = create();
                form.Shown += async (_, _) =>
                {
                    try { await shown(form, (SessionManager)Field(form, "_session")); }
                    catch (Exception ex) { error = ex; }
                    form.Close();
                };
                Application.Run(form);
            }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        Assert.Null(error);
    }

    [Fact]
    public void EnterPressedTwiceInTheWindowActivatesOnce()
    {
        int Activations() => stub.Lines.Count(l => l.StartsWith("Aktiviert: DEMO-2026-0003 "));
        int before = Activations();
        RunForm(() => new MainForm(Config()), async (form, session) =>
        {
            ((TextBox)Field(form, "_codeBox")).Text = "DEMO-2026-0003";
            Task Enter() => (Task)typeof(MainForm).GetMethod("ConnectAsync", Inner)!.Invoke(form, [false])!;
            await Task.WhenAll(Enter(), Enter());
            await session.StopAsync(release: true);
        });
        Assert.Equal(before + 1, Activations());
    }

    [Fact]
    public void StartedHiddenTheWindowShowsTheSessionItConnected()
    {
        CodeStore.Save("DEMO-2026-0003");           // gemerkter Code: --autostart verbindet im Tray
        string? shownState = null, status = null;
        RunForm(() => new MainForm(Config(), startHidden: true), async (form, session) =>
        {
            for (int i = 0; i < 100 && session.State != SessionState.Verbunden; i++) await Task.Delay(100);
            form.Show();
            (shownState, status) = (((Label)Field(form, "_stateLbl")).Text, session.StatusText);
            await session.StopAsync(release: true);
        });
        CodeStore.Clear();
        Assert.Equal(T.S("st_connected"), status);
        Assert.Equal(status, shownState);
    }

    [Fact]
    public async Task SecondSessionTakesOverWhenTheFirstReleases()
    {
        var first = await Connect(Config(), "DEMO-2026-0004");
        var second = await Connect(Config(), "DEMO-2026-0004");
        Assert.Equal(SessionState.Uebernimmt, second.State);
        Assert.Equal(T.S("err_dongle_busy"), second.StatusText);
        await Task.Delay(2500);
        Assert.Equal(SessionState.Uebernimmt, second.State);    // hält, solange der erste den Dongle hat

        await first.StopAsync(release: true);
        StubFixture.WaitFor(() => second.State == SessionState.Verbunden, 10);
        await second.StopAsync(release: true);
    }

    [Fact]
    public async Task ReleasedDongleIsFreeForTheNextActivationAtOnce()
    {
        var first = await Connect(Config(), "DEMO-2026-0003");
        await first.StopAsync(release: true);
        var released = await Assert.ThrowsAsync<BrokerException>(() => first.Broker.Status(first.Info!.Token, default));
        Assert.Equal("freigegeben", released.Code);
        var next = await Connect(Config(), "DEMO-2026-0003");
        Assert.Equal(SessionState.Verbunden, next.State);
        await next.StopAsync(release: true);
    }

    [Fact]
    public async Task ReleasedAtTheBrokerRenewsButMovedToAnotherPcEnds()
    {
        var s = await Connect(Config(), "DEMO-2026-0007");
        var old = s.Info!.Token;
        await s.Broker.End(old);                                 // Sitzung beim Broker freigegeben: neue Anmeldung
        StubFixture.WaitFor(() => s.State == SessionState.Verbunden && s.Info!.Token != old, 15);

        using var http = new HttpClient();                       // ein anderer PC holt den Code
        var move = await http.PostAsync(stub.Url + "/api/activate", new StringContent(
            """{"code": "DEMO-2026-0007", "machine_id": "anderer-pc", "neu_binden": "1"}""", System.Text.Encoding.UTF8, "application/json"));
        move.EnsureSuccessStatusCode();
        StubFixture.WaitFor(() => s.State == SessionState.Beendet, 15);
        Assert.EndsWith(T.S("relogin"), s.StatusText);
    }

    [Fact]
    public async Task TrialRunningOutEndsTheSession()
    {
        var s = await Connect(Config(), "DEMO-KURZ-0005");
        Assert.Equal(SessionState.Verbunden, s.State);
        StubFixture.WaitFor(() => s.State == SessionState.Beendet, 30);
        Assert.Equal(T.S("st_expired"), s.StatusText);
        await Assert.ThrowsAsync<BrokerException>(() => s.Broker.Activate("DEMO-KURZ-0005"));
    }

    [Fact]
    public async Task FailedFirstAttachEndsTheBrokerSessionAndThrows()
    {
        var s = new SessionManager(Config(sim: false));          // usbip-win2 fehlt hier
        var r = await s.Broker.Activate("DEMO-2026-0001", neuBinden: true);
        var ex = await Assert.ThrowsAsync<IOException>(() => s.StartAsync("DEMO-2026-0001", r.Session!));
        Assert.Equal(T.S("err_driver"), ex.Message);
        Assert.Equal(SessionState.Getrennt, s.State);
        var gone = await Assert.ThrowsAsync<BrokerException>(() => s.Broker.Status(r.Session!.Token, default));
        Assert.Equal("freigegeben", gone.Code);
    }

    [Fact]
    public async Task BrokerErrorsAndTheSmsCheck()
    {
        var broker = new BrokerClient(stub.Url);
        var unknown = await Assert.ThrowsAsync<BrokerException>(() => broker.Activate("XXXX-XXXX-XXXX"));
        Assert.True(unknown.IsFinal);
        Assert.Equal("unbekannt", unknown.Code);
        var expired = await Assert.ThrowsAsync<BrokerException>(() => broker.Activate("DEMO-ALT0-0006"));
        Assert.Equal("abgelaufen", expired.Code);

        // Erste Aktivierung eines Codes mit Handy-Prüfung: Nummer, SMS-Code, danach haftet der Geräteschlüssel
        var need = await Assert.ThrowsAsync<BrokerException>(() => broker.Activate("DEMO-2026-0002"));
        Assert.Equal("handy_noetig", need.Code);
        Assert.False(need.EndsSession);
        var sms = (await broker.Activate("DEMO-2026-0002", handy: "0151 23456789")).Sms!;
        var wrong = await Assert.ThrowsAsync<BrokerException>(() => broker.Activate("DEMO-2026-0002", challengeId: sms.ChallengeId, smsCode: "000000x"));
        Assert.False(wrong.IsFinal);
        var pin = stub.Lines.Last(l => l.StartsWith("SMS an")).Split(' ').Last();
        Assert.NotNull((await broker.Activate("DEMO-2026-0002", challengeId: sms.ChallengeId, smsCode: pin)).Session);
        Assert.NotNull(DeviceKeyStore.Load("DEMO-2026-0002"));
        Assert.NotNull((await broker.Activate("DEMO-2026-0002")).Session);
    }

    [Fact]
    public async Task LatencyRatingFollowsTheThresholdsAndCountsLoss()
    {
        var cfg = Config();
        var r = (await new BrokerClient(stub.Url).Activate("DEMO-2026-0001", neuBinden: true)).Session!;
        var lat = new LatencyMonitor(cfg);
        Assert.Equal(Quality.Unbekannt, lat.Quality);
        Assert.Equal(T.S("q_measuring"), lat.Describe());
        lat.Start(r.Hub, r.Token);
        StubFixture.WaitFor(() => lat.MedianMs is not null, 10);

        (int good, int ok, int slow, Quality q, string text, string? advice)[] cases =
        [
            (1000, 1000, 1000, Quality.SehrGut, "q_very_good", null),
            (0, 1000, 1000, Quality.Gut, "q_good", null),
            (0, 0, 1000, Quality.Maessig, "q_moderate", "advice_slow"),
            (0, 0, 0, Quality.Schlecht, "q_bad", "advice_slow"),
        ];
        foreach (var c in cases)
        {
            (cfg.LatencyGoodMs, cfg.LatencyOkMs, cfg.LatencySlowMs) = (c.good, c.ok, c.slow);
            Assert.Equal(c.q, lat.Quality);
            Assert.Equal(T.S(c.text), lat.Describe());
            Assert.Equal(c.advice is null ? null : T.S(c.advice), lat.Advice());
        }

        Assert.Equal(0, lat.LossPct);
        await stub.Cut();
        StubFixture.WaitFor(() => lat.LossPct > 0, 10);
        Assert.NotNull(lat.MedianMs);
        lat.Stop();
    }
}
