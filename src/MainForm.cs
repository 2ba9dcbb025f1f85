using System.Drawing.Drawing2D;

namespace BribeRex;

public sealed class MainForm : Form
{
    static readonly Color Brand = Color.FromArgb(0, 92, 122);
    static readonly Color BrandLight = Color.FromArgb(230, 242, 246);
    static readonly Color Ok = Color.FromArgb(30, 140, 70);
    static readonly Color Warn = Color.FromArgb(200, 120, 0);
    static readonly Color Bad = Color.FromArgb(190, 40, 40);
    static readonly Color Muted = Color.FromArgb(100, 110, 120);

    readonly AppConfig _cfg;
    readonly SessionManager _session;
    readonly NotifyIcon _tray;
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };

    // View 1: Anmeldung
    readonly Panel _codePanel = new() { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 12) };
    readonly TextBox _codeBox = new();
    readonly CheckBox _remember = new();
    readonly Button _connectBtn = new();
    readonly Label _codeMsg = new();

    enum Step { Code, Handy, Sms }
    Step _step = Step.Code;
    readonly Label _codeTitle = new(), _codeSub = new();
    readonly Label _extraLbl = new();
    readonly TextBox _extraBox = new();
    readonly LinkLabel _resendLink = new(), _backLink = new();
    string? _challengeId;
    bool _reallyClose;
    bool _reminderShown;
    SessionState _lastState;
    readonly bool _startHidden;

    // View 2: Sitzung
    readonly Panel _sessionPanel = new() { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 12), Visible = false };
    readonly Label _dongleLbl = new();
    readonly Label _stateDot = new();
    readonly Label _stateLbl = new();
    readonly Label _qualityDot = new();
    readonly Label _qualityLbl = new();
    readonly Label _adviceLbl = new();
    readonly Label _expiryLbl = new();
    readonly ProgressBar _progress = new();
    readonly Label _hintLbl = new();
    readonly Button _disconnectBtn = new();

    public MainForm(AppConfig cfg, bool startHidden = false)
    {
        _cfg = cfg;
        _startHidden = startHidden;
        _session = new SessionManager(cfg);
        _session.Changed += () => BeginInvoke(UpdateView);
        _session.Latency.Updated += () => { if (IsHandleCreated) BeginInvoke(UpdateQuality); };
        Text = "exocad Demo Dongle";
        // Font BEVOR die Fenstergröße gesetzt wird: so entspricht die Client-Größe
        // der bei 96 dpi angenommenen – die Inhalte unten sitzen sonst abgeschnitten
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(480, 480);
        Icon = MakeIcon();

        Controls.Add(_sessionPanel);
        Controls.Add(_codePanel);
        Controls.Add(BuildFooter());
        Controls.Add(BuildHeader());
        BuildCodePanel();
        BuildSessionPanel();
        _codeBox.Text = CodeStore.Load() ?? "";   // gemerkter Code: Shown verbindet damit automatisch

        _tray = new NotifyIcon { Icon = Icon, Text = "exocad Demo Dongle", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add(T.S("menu_open"), null, (_, _) => ShowFromTray());
        menu.Items.Add(T.S("menu_quit"), null, async (_, _) =>
        {
            await _session.StopAsync(release: true);
            _reallyClose = true;
            Close();
        });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowFromTray();

        _tick.Tick += (_, _) => UpdateExpiry();
        _tick.Start();

        Shown += async (_, _) =>
        {
            if (_session.State is SessionState.Verbunden or SessionState.Unterbrochen or SessionState.Uebernimmt)
                UpdateView();
            else
                await ConnectAsync(auto: true);
        };
        if (_startHidden)
        {
            Opacity = 0;                                  // Autostart: nur das Tray-Symbol
            Shown += (_, _) => { Hide(); Opacity = 1; };
        }
    }

    Control BuildHeader()
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Brand };
        var logo = new PictureBox
        {
            Image = LoadImage("logo_white.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(24, 16),
            Size = new Size(190, 52),
            BackColor = Color.Transparent
        };
        panel.Controls.Add(logo);
        panel.Controls.Add(new Label
        {
            Text = "Demo Dongle",
            ForeColor = Color.White,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 18f),
            Location = new Point(250, 25)
        });
        return panel;
    }

    static Image? LoadImage(string name)
    {
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream(name);
        return stream == null ? null : new Bitmap(Image.FromStream(stream));
    }

    Control BuildFooter()
    {
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = BrandLight };
        var line = _cfg.Simulation ? "   ·   SIMULATION" : "";
        panel.Controls.Add(new Label
        {
            Text = $"Version {Application.ProductVersion.Split('+')[0]}{line}   ·   {T.S("help")}: support@vendor.example",
            ForeColor = _cfg.Simulation ? Warn : Muted,
            AutoSize = true,
            Location = new Point(26, 6),
            Font = new Font("Segoe UI", 8.5f)
        });
        return panel;
    }

    void BuildCodePanel()
    {
        _codeTitle.AutoSize = true;
        _codeTitle.Font = new Font("Segoe UI Semibold", 11.5f);
        _codeTitle.Location = new Point(28, 22);

        _codeSub.Location = new Point(28, 48);
        _codeSub.Size = new Size(424, 22);
        _codeSub.ForeColor = Muted;

        _codeBox.Location = new Point(28, 82);
        _codeBox.Width = 424;
        _codeBox.Font = new Font("Consolas", 18f);
        _codeBox.CharacterCasing = CharacterCasing.Upper;
        _codeBox.MaxLength = 20;
        _codeBox.PlaceholderText = "XXXX-XXXX-XXXX";
        _codeBox.TextAlign = HorizontalAlignment.Center;
        _codeBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true; // sonst piept der Enter-Ton
            await ConnectAsync();
        };

        _extraLbl.AutoSize = true;
        _extraLbl.Font = new Font("Segoe UI Semibold", 10f);
        _extraBox.Width = 424;
        _extraBox.Font = new Font("Consolas", 16f);
        _extraBox.TextAlign = HorizontalAlignment.Center;
        _extraBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await ConnectAsync();
        };
        foreach (var l in new[] { _resendLink, _backLink })
        {
            l.AutoSize = true;
            l.LinkColor = Brand;
            l.Font = new Font("Segoe UI", 9f);
        }
        _resendLink.Text = T.S("link_resend");
        _resendLink.LinkClicked += async (_, _) => await ResendSmsAsync();
        _backLink.Text = T.S("link_back");
        _backLink.LinkClicked += (_, _) => { SetStep(Step.Code); _codeMsg.Text = ""; };

        _remember.Text = T.S("remember");
        _remember.AutoSize = true;
        _remember.Checked = true;
        _remember.ForeColor = Muted;
        _remember.Font = new Font("Segoe UI", 9f);

        StyleButton(_connectBtn, T.S("btn_connect"), primary: true);
        _connectBtn.Size = new Size(424, 42);
        _connectBtn.Click += async (_, _) => await ConnectAsync();

        _codeMsg.Size = new Size(424, 60);
        _codeMsg.ForeColor = Bad;
        _codePanel.Controls.AddRange(new Control[] { _codeTitle, _codeSub, _codeBox,
            _extraLbl, _extraBox, _resendLink, _backLink,
            _remember, _connectBtn, _codeMsg });
        SetStep(Step.Code);
    }

    void SetStep(Step step)
    {
        _step = step;
        bool extra = step != Step.Code;
        _codeBox.ReadOnly = extra;
        _codeBox.BackColor = extra ? BrandLight : SystemColors.Window;
        _extraLbl.Visible = _extraBox.Visible = _backLink.Visible = extra;
        _resendLink.Visible = step == Step.Sms;
        switch (step)
        {
            case Step.Code:
                _codeTitle.Text = T.S("title_code");
                _codeSub.Text = T.S("sub_code");
                _connectBtn.Text = T.S("btn_connect");
                _challengeId = null;
                break;
            case Step.Handy:
                _codeTitle.Text = T.S("title_handy");
                _codeSub.Text = T.S("sub_handy");
                _extraLbl.Text = T.S("lbl_handy");
                _extraBox.PlaceholderText = T.S("ph_handy");
                _extraBox.MaxLength = 25;
                _extraBox.Text = _handy ?? "";
                _connectBtn.Text = T.S("btn_sms");
                break;
            case Step.Sms:
                _codeTitle.Text = T.S("title_sms");
                _extraLbl.Text = T.S("lbl_sms");
                _extraBox.PlaceholderText = "123456";
                _extraBox.MaxLength = 6;
                _extraBox.Text = "";
                _connectBtn.Text = T.S("btn_activate");
                break;
        }
        int y = 132;
        if (extra)
        {
            _extraLbl.Location = new Point(28, y + 4);
            _extraBox.Location = new Point(28, y + 28);
            y += 72;
            _resendLink.Location = new Point(28, y);
            _backLink.Location = new Point(step == Step.Sms ? 28 + _resendLink.PreferredWidth + 24 : 28, y);
            y += 28;
        }
        _remember.Location = new Point(28, y);
        _connectBtn.Location = new Point(28, y + 34);
        _codeMsg.Location = new Point(28, y + 86);
        if (extra && Visible) _extraBox.Focus();
    }

    void BuildSessionPanel()
    {
        _dongleLbl.Location = new Point(28, 20);
        _dongleLbl.AutoSize = true;
        _dongleLbl.Font = new Font("Segoe UI Semibold", 13f);

        MakeDot(_stateDot, new Point(28, 60));
        _stateLbl.Location = new Point(48, 56);
        _stateLbl.Size = new Size(404, 44);

        MakeDot(_qualityDot, new Point(28, 106));
        _qualityDot.ForeColor = Muted;
        _qualityLbl.Location = new Point(48, 102);
        _qualityLbl.Size = new Size(404, 22);
        _qualityLbl.Text = T.S("quality", T.S("q_measuring"));
        _adviceLbl.Location = new Point(48, 124);
        _adviceLbl.Size = new Size(404, 36);
        _adviceLbl.ForeColor = Warn;
        _adviceLbl.Font = new Font("Segoe UI", 9f);

        _expiryLbl.Location = new Point(28, 168);
        _expiryLbl.Size = new Size(424, 44);

        _progress.Location = new Point(28, 216);
        _progress.Size = new Size(424, 8);
        _progress.Style = ProgressBarStyle.Continuous;

        _hintLbl.Location = new Point(28, 236);
        _hintLbl.Size = new Size(424, 48);
        _hintLbl.ForeColor = Muted;
        _hintLbl.Font = new Font("Segoe UI", 9f);
        _hintLbl.Text = T.S("hint_bg");

        StyleButton(_disconnectBtn, T.S("btn_disconnect"), primary: false);
        _disconnectBtn.Location = new Point(28, 292);
        _disconnectBtn.Size = new Size(424, 38);
        _disconnectBtn.Click += async (_, _) => await DisconnectAsync();

        _sessionPanel.Controls.AddRange(new Control[] { _dongleLbl, _stateDot, _stateLbl,
            _qualityDot, _qualityLbl, _adviceLbl, _expiryLbl,
            _progress, _hintLbl, _disconnectBtn });
    }

    static void MakeDot(Label dot, Point at)
    {
        dot.Location = at;
        dot.Size = new Size(14, 14);
        dot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var b = new SolidBrush(dot.ForeColor);
            e.Graphics.FillEllipse(b, 0, 0, 13, 13);
        };
    }

    void UpdateQuality()
    {
        var l = _session.Latency;
        var ping = l.MedianMs is double d ? $" · {d:0} ms" : "";
        var loss = l.LossPct > 0 ? $" · {T.S("loss", l.LossPct)}" : "";
        var wifi = l.OnWifi ? $" · {T.S("wifi")}" : "";
        _qualityLbl.Text = T.S("quality", l.Describe() + ping + loss + wifi);
        _qualityDot.ForeColor = l.Quality switch
        {
            Quality.SehrGut or Quality.Gut => Ok,
            Quality.Maessig => Warn,
            Quality.Schlecht => Bad,
            _ => Muted
        };
        _qualityDot.Invalidate();
        _adviceLbl.Text = l.Advice() ?? "";
    }

    static void StyleButton(Button b, string text, bool primary)
    {
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.Font = new Font("Segoe UI Semibold", 10.5f);
        b.BackColor = primary ? Brand : Color.White;
        b.ForeColor = primary ? Color.White : Brand;
        b.FlatAppearance.BorderColor = Brand;
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
    }

    static Icon MakeIcon()
    {
        using var stream = typeof(MainForm).Assembly.GetManifestResourceStream("pellenia.ico");
        return stream != null ? new Icon(stream) : SystemIcons.Application;
    }

    public static void RenderToFile(AppConfig cfg, string path, string? code, string? handy = null)
    {
        // Demo-Aufnahmen für die README werden aus dem echten Fenster erzeugt,
        // nicht von Hand nachgebaut – sonst laufen Oberfläche und Dokumentation aus.
        var form = new MainForm(cfg, startHidden: false)
        {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-5000, -5000),
            ShowInTaskbar = false
        };
        form._tray.Visible = false;
        form.Shown += async (_, _) =>
        {
            if (code != null)
            {
                form._remember.Checked = false;
                form._codeBox.Text = code;
                await form.ConnectAsync();
            }
            if (handy != null)
            {
                form._extraBox.Text = handy;
                await form.ConnectAsync();
            }
            await Task.Delay(code != null && handy == null && form._step == Step.Code ? 6000 : 500);
            using (var bmp = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
                bmp.Save(path);
                form._reallyClose = true;
                form.Close();
            }
        };
        Application.Run(form);
    }

    string? _handy;

    async Task ConnectAsync(bool auto = false)
    {
        if (!_connectBtn.Enabled) return;   // eine Anmeldung läuft noch (z. B. Enter zweimal gedrückt)
        var code = _codeBox.Text.Trim();
        if (code.Count(char.IsLetterOrDigit) < 12)
        {
            _codeMsg.Text = T.S("err_code_len");
            return;
        }
        var extra = _extraBox.Text.Trim();
        if (_step == Step.Handy && extra.Count(char.IsDigit) < 8)
        {
            _codeMsg.ForeColor = Bad;
            _codeMsg.Text = T.S("err_handy");
            return;
        }
        if (_step == Step.Sms && extra.Count(char.IsDigit) != 6)
        {
            _codeMsg.ForeColor = Bad;
            _codeMsg.Text = T.S("err_sms_len");
            return;
        }
        _connectBtn.Enabled = false;
        _codeMsg.ForeColor = Muted;
        _codeMsg.Text = _step == Step.Handy ? T.S("busy_sms") : T.S("busy_check");
        try
        {
            var r = _step switch
            {
                Step.Handy => await _session.Broker.Activate(code, handy: _handy = extra),
                Step.Sms => await _session.Broker.Activate(code, challengeId: _challengeId,
                                smsCode: new string(extra.Where(char.IsDigit).ToArray())),
                _ => await _session.Broker.Activate(code, neuBinden: !auto)
            };
            if (r.Sms != null)
            {
                _challengeId = r.Sms.ChallengeId;
                SetStep(Step.Sms);
                _codeSub.Text = r.Sms.Message;
                _codeMsg.Text = "";
                return;
            }
            await _session.StartAsync(code, r.Session!);
            if (_remember.Checked) CodeStore.Save(code);
            else CodeStore.Clear();
            _reminderShown = false;
            SetStep(Step.Code);
            _codeMsg.Text = "";
        }
        catch (BrokerException ex)
        {
            if (ex.IsFinal) { CodeStore.Clear(); SetStep(Step.Code); }
            else
            {
                if (ex.Code == "neu_binden")
                {
                    _codeMsg.ForeColor = Warn;
                    _codeMsg.Text = ex.Message;
                    if (auto) ShowFromTray();
                    return;
                }
                if (ex.Code == "handy_noetig") { SetStep(Step.Handy); _codeMsg.ForeColor = Muted; _codeMsg.Text = ""; return; }
                if (ex.Code is "sms_abgelaufen" or "sms_unbekannt") SetStep(_handy == null ? Step.Code : Step.Handy);
            }
            _codeMsg.ForeColor = Bad;
            _codeMsg.Text = ex.Message;
        }
        catch (Exception ex)
        {
            _codeMsg.ForeColor = Bad;
            _codeMsg.Text = ex is HttpRequestException ? T.S("err_offline") : ex.Message;
        }
        finally { _connectBtn.Enabled = true; }
    }

    async Task ResendSmsAsync()
    {
        if (!_connectBtn.Enabled) return;
        SetStep(_handy == null ? Step.Code : Step.Handy);
        await ConnectAsync();
    }

    async Task DisconnectAsync()
    {
        _disconnectBtn.Enabled = false;
        await _session.StopAsync(release: true);
        CodeStore.Clear();
        _codeMsg.ForeColor = Muted;
        _codeMsg.Text = T.S("disconnected_msg");
        _disconnectBtn.Enabled = true;
        UpdateView();
    }

    void UpdateView()
    {
        var state = _session.State;
        bool session = state is SessionState.Verbunden or SessionState.Unterbrochen
                       or SessionState.Uebernimmt;
        bool sessionView = session && _session.Info != null;   // Visible liest bei verstecktem Fenster false
        _sessionPanel.Visible = sessionView;
        _codePanel.Visible = !sessionView;

        if (sessionView)
        {
            _dongleLbl.Text = _session.Info!.Dongle;
            _stateLbl.Text = _session.StatusText;
            _stateDot.ForeColor = state switch
            {
                SessionState.Verbunden => Ok,
                SessionState.Unterbrochen => Warn,
                _ => Muted
            };
            _stateDot.Invalidate();
            UpdateExpiry();
        }
        else if (state == SessionState.Beendet)
        {
            CodeStore.Clear();
            _codeMsg.ForeColor = Bad;
            _codeMsg.Text = _session.StatusText;
            ShowFromTray();
        }

        if (state != _lastState)
        {
            if (state == SessionState.Unterbrochen)
                Balloon(T.S("b_interrupted_t"), T.S("b_interrupted"), ToolTipIcon.Warning);
            if (state == SessionState.Verbunden && _lastState == SessionState.Unterbrochen)
                Balloon(T.S("b_back_t"), T.S("b_back"), ToolTipIcon.Info);
            if (state == SessionState.Beendet)
                Balloon(T.S("b_ended_t"), _session.StatusText, ToolTipIcon.Warning);
            _lastState = state;
        }
        _tray.Text = state switch
        {
            SessionState.Verbunden => T.S("tray_connected"),
            SessionState.Unterbrochen => T.S("tray_interrupted"),
            _ => "exocad Demo Dongle"
        };
    }

    void UpdateExpiry()
    {
        if (_session.State is not (SessionState.Verbunden or SessionState.Unterbrochen or SessionState.Uebernimmt)
            || _session.ExpiresLocal is not { } expires || _session.Info == null) return;
        var rest = expires - DateTime.Now;
        if (rest < TimeSpan.Zero) rest = TimeSpan.Zero;
        var restText = rest.TotalDays >= 1
            ? T.S("rest_days", (int)rest.TotalDays, rest.Hours)
            : rest.TotalHours >= 1
                ? T.S("rest_hours", (int)rest.TotalHours, rest.Minutes)
                : T.S("rest_min", rest.Minutes);
        _expiryLbl.Text = T.S("expiry", T.When(expires)) + "\n" + restText;

        bool soon = rest.TotalDays < 3;
        _expiryLbl.ForeColor = soon ? Warn : Color.Black;

        var total = TimeSpan.FromDays(Math.Max(28, Math.Ceiling(rest.TotalDays)));
        _progress.Value = (int)Math.Clamp(100 - rest.TotalSeconds / total.TotalSeconds * 100, 0, 100);

        if (soon && !_reminderShown)
        {
            _reminderShown = true;
            Balloon(T.S("soon_t"), T.S("soon", T.When(expires)), ToolTipIcon.Info);
        }
    }

    void Balloon(string title, string text, ToolTipIcon icon)
    {
        if (Visible && WindowState != FormWindowState.Minimized && ContainsFocus) return;
        _tray.ShowBalloonTip(5000, title, text, icon);
    }

    void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Mitten in einer aktiven Sitzung versteckt X nur in den Hintergrund
        bool active = _session.State is SessionState.Verbunden or SessionState.Unterbrochen or SessionState.Uebernimmt;
        if (!_reallyClose && active && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(4000, T.S("bg_t"), T.S("bg"), ToolTipIcon.Info);
            return;
        }
        _tray.Visible = false;
        base.OnFormClosing(e);
    }

    protected override async void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        await _session.StopAsync(release: true);
    }
}
