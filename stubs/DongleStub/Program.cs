// Stand-in für die Server des Dongle-Herstellers, die es hier nicht gibt: den Demo-Broker (HTTP-API
// api/activate, api/status, api/end) und den Dongle-Hub (TLS, Token-Anmeldung, usbip-Import, danach
// die Dongle-Seite des Datenstroms als Echo; Modus "ping" für die Latenzmessung). Die SMS-Prüfung
// schreibt den Code auf die Konsole statt ihn zu versenden. Demo-Codes: codes.json.
// Aufruf: dotnet run --project stubs/DongleStub -- [--port 8780] [--heartbeat 30]
// Der Hub lauscht auf Port+1. POST /stub/cut trennt alle laufenden Dongle-Datenströme (Probe der Wiederverbindung).
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = 8780, heartbeat = 30;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--heartbeat") heartbeat = int.Parse(args[++i]);
}

var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var codes = JsonSerializer.Deserialize<List<DemoCode>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "codes.json")), json)!;
var gate = new object();
var sessions = new Dictionary<string, Session>();          // Token → Sitzung
var challenges = new Dictionary<string, Challenge>();      // SMS-Prüfungen
var holders = new Dictionary<string, TcpClient>();         // busid → Verbindung, die den Dongle hält
var streams = new List<TcpClient>();                       // alle Hub-Verbindungen

using var rsa = RSA.Create(2048);
var req = new CertificateRequest("CN=dongle-hub", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
var certSha = Convert.ToHexString(SHA256.HashData(cert.RawData));

var hub = new TcpListener(IPAddress.Loopback, port + 1);
hub.Start();
_ = Task.Run(async () => { while (true) _ = HubConnection(await hub.AcceptTcpClientAsync()); });

var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();
Console.WriteLine($"Broker http://127.0.0.1:{port}, Hub 127.0.0.1:{port + 1} (SHA-256 {certSha})");
foreach (var c in codes)
    Console.WriteLine($"  {c.Code}  {c.Dongle}  busid {c.Busid}  {c.TrialSeconds} s{(c.Sms ? "  SMS" : "")}");
while (true)
{
    var ctx = await http.GetContextAsync();
    _ = Task.Run(() => Serve(ctx));
}

async Task Serve(HttpListenerContext ctx)
{
    bool de = (ctx.Request.Headers["Accept-Language"] ?? "").StartsWith("de", StringComparison.OrdinalIgnoreCase);
    int status = 200;
    object answer;
    try
    {
        var text = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        var body = text.Trim() == "" ? [] : JsonNode.Parse(text)?.AsObject() ?? [];
        string? Field(string name) => body[name]?.ToString();
        lock (gate)
        {
            (status, answer) = ctx.Request.Url!.AbsolutePath switch
            {
                "/api/activate" => Activate(Field, de),
                "/api/status" => Status(Field("token") ?? "", de, body),
                "/api/end" => End(Field("token") ?? ""),
                "/stub/cut" => Cut(),
                _ => Error(de, 404, "http", "Not found", "Not found"),
            };
        }
    }
    catch (Exception ex) { (status, answer) = Error(de, 400, "anfrage", "Ungültige Anfrage: " + ex.Message, "Bad request: " + ex.Message); }
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    var bytes = JsonSerializer.SerializeToUtf8Bytes(answer, json);
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();

}

(int, object) Activate(Func<string, string?> f, bool de)
{
    var code = codes.FirstOrDefault(c => Norm(c.Code) == Norm(f("code") ?? ""));
    if (code is null) return Error(de, 404, "unbekannt", "Dieser Demo-Code ist nicht bekannt.", "This demo code is not known.");
    var now = DateTimeOffset.UtcNow;
    if (now >= (code.FirstUse ?? now).AddSeconds(code.TrialSeconds))
        return Error(de, 403, "abgelaufen", "Der Testzeitraum dieses Codes ist abgelaufen.", "The trial period of this code has expired.");
    var machine = f("machine_id") ?? "";
    string? newKey = null;
    if (code.Sms && !(f("device_key") is { } dk && code.DeviceKeys.GetValueOrDefault(machine) == dk))
    {
        if (f("challenge_id") is { } id)
        {
            if (!challenges.TryGetValue(id, out var ch) || ch.Code != code || ch.Machine != machine)
                return Error(de, 404, "sms_unbekannt", "Diese SMS-Prüfung ist nicht bekannt. Bitte neu anfordern.", "This SMS check is not known. Please request a new one.");
            if (now > ch.Until)
            {
                challenges.Remove(id);
                return Error(de, 410, "sms_abgelaufen", "Der SMS-Code ist abgelaufen. Bitte neu anfordern.", "The SMS code has expired. Please request a new one.");
            }
            if (f("sms_code") != ch.Pin)
                return Error(de, 400, "sms_falsch", "Der SMS-Code stimmt nicht.", "The SMS code is wrong.");
            challenges.Remove(id);
            code.DeviceKeys[machine] = newKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }
        else if (f("handy") is { } handy)
        {
            var pin = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            var cid = Guid.NewGuid().ToString("N");
            challenges[cid] = new Challenge(code, machine, pin, now.AddMinutes(5));
            var masked = handy.Length > 4 ? new string('*', handy.Length - 3) + handy[^3..] : "***";
            Console.WriteLine($"SMS an {handy}: Ihr exocad-Demo-Code lautet {pin}");
            return (202, new { challenge_id = cid, handy_masked = masked,
                message = de ? $"Wir haben einen Code an {masked} geschickt." : $"We sent a code to {masked}." });
        }
        else return Error(de, 400, "handy_noetig", "Bitte bestätigen Sie Ihre Handynummer.", "Please confirm your mobile number.");
    }
    if (code.Machine is { } bound && bound != machine)
    {
        // Ein PC je Code: umziehen nur ausdrücklich (oder nach bestandener SMS-Prüfung)
        if (f("neu_binden") != "1" && newKey is null)
            return Error(de, 409, "neu_binden", "Dieser Code ist auf einem anderen PC verbunden. Erneut auf Verbinden klicken, um ihn auf diesen PC zu holen.",
                "This code is connected on another PC. Click Connect again to move it to this PC.");
        foreach (var s in sessions.Values.Where(s => s.Code == code)) s.Moved = true;
    }
    code.Machine = machine;
    code.FirstUse ??= now;
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    sessions[token] = new Session(code);
    Console.WriteLine($"Aktiviert: {code.Code} auf {f("machine_name")}");
    return (200, new
    {
        token, session_id = Guid.NewGuid().ToString("N"), busid = code.Busid, dongle = code.Dongle,
        expires_at = code.Ends!.Value.ToUnixTimeSeconds(),
        server_time = now.ToUnixTimeSeconds(), heartbeat_s = heartbeat,
        hub = new { host = "127.0.0.1", port = port + 1, cert_sha256 = certSha }, device_key = newKey,
    });
}

(int, object) Status(string token, bool de, JsonObject body)
{
    if (!sessions.TryGetValue(token, out var s))
        return Error(de, 410, "freigegeben", "Die Sitzung wurde freigegeben.", "The session was released.");
    if (s.Moved)
        return Error(de, 409, "neu_binden", "Der Code wurde auf einen anderen PC geholt.", "The code was moved to another PC.");
    var now = DateTimeOffset.UtcNow;
    var end = s.Code.Ends!.Value;
    if (now >= end)
    {
        End(token);
        return Error(de, 403, "abgelaufen", "Der Testzeitraum ist abgelaufen.", "The trial period has expired.");
    }
    if (body["latenz_ms"] is { } ms)
        Console.WriteLine($"Status {s.Code.Code}: {ms} ms, max {body["latenz_max_ms"]}, Verlust {body["verlust_pct"]} %, WLAN {body["wlan"]}");
    return (200, new { ok = true, expires_at = end.ToUnixTimeSeconds(), server_time = now.ToUnixTimeSeconds() });
}

(int, object) End(string token)
{
    if (sessions.Remove(token, out var s) && s.Holder is { } held)
    {
        held.Dispose();                                     // Dongle sofort frei
        if (holders.GetValueOrDefault(s.Code.Busid) == held) holders.Remove(s.Code.Busid);
    }
    return (200, new { ok = true });
}

(int, object) Cut()
{
    foreach (var c in streams.ToList()) c.Dispose();
    Console.WriteLine("Alle Hub-Verbindungen getrennt");
    return (200, new { ok = true });
}

async Task HubConnection(TcpClient tcp)
{
    lock (gate) streams.Add(tcp);
    string? held = null;
    try
    {
        using var ssl = new SslStream(tcp.GetStream());
        await ssl.AuthenticateAsServerAsync(cert);
        var login = JsonNode.Parse(await ReadLine(ssl))!;
        Session? s;
        lock (gate)
            s = sessions.GetValueOrDefault(login["token"]?.ToString() ?? "") is { Moved: false } live
                && DateTimeOffset.UtcNow < live.Code.Ends ? live : null;
        if (s is null)
        {
            await ssl.WriteAsync(Encoding.UTF8.GetBytes("{\"ok\": false, \"message\": \"Anmeldung am Hub abgelehnt (Token ungültig).\"}\n"));
            return;
        }
        await ssl.WriteAsync(Encoding.UTF8.GetBytes("{\"ok\": true}\n"));
        if (login["mode"]?.ToString() == "ping")
        {
            while (true) await ssl.WriteAsync(Encoding.UTF8.GetBytes(await ReadLine(ssl) + "\n"));
        }

        // usbip OP_REQ_IMPORT → OP_REP_IMPORT
        var import = new byte[40];
        await ssl.ReadExactlyAsync(import);
        var busid = Encoding.ASCII.GetString(import, 8, 32).TrimEnd('\0');
        uint status;
        lock (gate)
        {
            status = busid != s.Code.Busid ? 1u : holders.ContainsKey(busid) ? 2u : 0u;
            if (status == 0) { holders[busid] = tcp; held = busid; s.Holder = tcp; }
        }
        var reply = new byte[8 + (status == 0 ? 312 : 0)];
        BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0111);
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 0x0003);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), status);
        if (status == 0) DeviceRecord(busid).CopyTo(reply, 8);
        await ssl.WriteAsync(reply);
        Console.WriteLine($"Import {busid}: Status {status}");
        if (status != 0) return;

        // Dongle-Seite: was ankommt, geht unverändert zurück
        var buf = new byte[4096];
        // A real usbip server answers each USBIP_CMD_SUBMIT with a USBIP_RET_SUBMIT header; here
        // the client receives its own command bytes back unchanged.
        for (int n; (n = await ssl.ReadAsync(buf)) > 0;) await ssl.WriteAsync(buf.AsMemory(0, n));
    }
    catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or JsonException or EndOfStreamException) { }
    finally
    {
        lock (gate)
        {
            streams.Remove(tcp);
            if (held is not null && holders.GetValueOrDefault(held) == tcp) holders.Remove(held);
        }
        if (held is not null) Console.WriteLine($"Dongle {held} frei");
        tcp.Dispose();
    }
}

// Fehlerantwort {error, message} in der Sprache der Anfrage
static (int, object) Error(bool de, int status, string error, string deText, string enText)
    => (status, new { error, message = de ? deText : enText });

static async Task<string> ReadLine(Stream s)
{
    var buf = new List<byte>();
    var one = new byte[1];
    while (buf.Count < 4096)
    {
        if (await s.ReadAsync(one) == 0) throw new EndOfStreamException();
        if (one[0] == '\n') return Encoding.UTF8.GetString([.. buf]);
        buf.Add(one[0]);
    }
    throw new IOException("Zeile zu lang");
}

// usbip_usb_device: path[256], busid[32], busnum, devnum, speed (u32), idVendor, idProduct, bcdDevice (u16), 6 × u8
static byte[] DeviceRecord(string busid)
{
    // idVendor and idProduct stay zero and the path is fixed, whereas a real usbipd fills these
    // from the exported device's sysfs entry.
    var d = new byte[312];
    Encoding.ASCII.GetBytes("/sys/devices/platform/vhci/usb1/" + busid).CopyTo(d, 0);
    Encoding.ASCII.GetBytes(busid).CopyTo(d, 256);
    var parts = busid.Split('-', '.');
    BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(288), uint.Parse(parts[0]));
    BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(292), uint.Parse(parts[^1]) + 1);
    BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(296), 2);   // full speed
    BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(306), 0x0100);
    d[310] = 1; d[311] = 1;                                    // eine Konfiguration, eine Schnittstelle
    return d;
}

static string Norm(string code) => new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

sealed class DemoCode
{
    public string Code { get; set; } = "";
    public string Dongle { get; set; } = "";
    public string Busid { get; set; } = "";
    public long TrialSeconds { get; set; }
    public bool Sms { get; set; }
    public DateTimeOffset? FirstUse;                          // der Testzeitraum läuft ab der ersten Aktivierung
    public DateTimeOffset? Ends => FirstUse?.AddSeconds(TrialSeconds);
    public string? Machine;                                   // ein PC je Code
    public readonly Dictionary<string, string> DeviceKeys = [];
}

sealed class Session(DemoCode code)
{
    public DemoCode Code => code;
    public bool Moved;                                        // Code wurde auf einen anderen PC geholt
    public TcpClient? Holder;                                 // Hub-Verbindung, die den Dongle hält
}

sealed record Challenge(DemoCode Code, string Machine, string Pin, DateTimeOffset Until);
