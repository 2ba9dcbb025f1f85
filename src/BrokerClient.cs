/*
 * Talks JSON over HTTP to the broker, with every request passing through PostRaw, which turns any
 * non-success status into a BrokerException. Activate sends the code with a hashed machine ID and
 * any locally stored device key. A 202 reply returns an SMS challenge instead of a session;
 * otherwise a device key in the reply is stored for later activations. Status reports the session
 * token with optional network quality figures, and End closes the session while ignoring all
 * errors.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BribeRex;

/// <summary>
/// HTTPS-Client gegen den Demo-Broker. Bewusst ohne Zertifikat-Pinning:
/// TLS prüft hier der Windows-Zertifikatsspeicher.
/// </summary>
public sealed class BrokerClient
{
    /// <summary>
    /// Snake_case maps response properties such as DeviceKey to device_key; dictionary keys below
    /// are written literally.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http;

    public BrokerClient(string baseUrl)
    {
        // One trailing slash makes relative paths like "api/status" resolve under any path in
        // baseUrl instead of replacing its last segment.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalriVik/0.2");
        // Fehlertexte zur Sprache der Maske – so übernimmt der Broker sie unverändert.
        _http.DefaultRequestHeaders.AcceptLanguage.ParseAdd(T.Lang);
    }

    private async Task<(int Status, string Body)> PostRaw(string path, object body, CancellationToken ct)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(path, content, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            ErrorResponse? err = null;
            // A body that is not the expected error JSON still yields a BrokerException, with code
            // "http" and a status-based message.
            try { err = JsonSerializer.Deserialize<ErrorResponse>(text, Json); } catch { }
            throw new BrokerException((int)resp.StatusCode, err?.Error ?? "http", err?.Message ?? T.S("err_server", (int)resp.StatusCode));
        }
        return ((int)resp.StatusCode, text);
    }

    private async Task<T?> Post<T>(string path, object body, CancellationToken ct)
        => JsonSerializer.Deserialize<T>((await PostRaw(path, body, ct)).Body, Json);

    public async Task<ActivateResult> Activate(string code, CancellationToken ct = default,
        string? handy = null, string? challengeId = null, string? smsCode = null, bool neuBinden = false)
    {
        var body = new Dictionary<string, string>
        {
            ["code"] = code,
            ["machine_id"] = MachineId.Get(),
            ["machine_name"] = Environment.MachineName,
        };
        if (handy is not null) body["handy"] = handy;
        if (challengeId is not null) body["challenge_id"] = challengeId;
        if (smsCode is not null) body["sms_code"] = smsCode;
        // neuBinden is sent as the string "1" because this body is a string dictionary.
        if (neuBinden) body["neu_binden"] = "1";
        var dk = DeviceKeyStore.Load(code);                 // haftet der Key am Rechner?
        if (dk is not null) body["device_key"] = dk;        // dann kein SMS nötig
        var (status, text) = await PostRaw("api/activate", body, ct);
        // 202 carries only the challenge, so no session or device key is read here.
        if (status == 202)                                 // SMS-Prüfung nötig, noch nichts geprüft
            return new ActivateResult(null, JsonSerializer.Deserialize<SmsChallenge>(text, Json));
        var sess = JsonSerializer.Deserialize<ActivateResponse>(text, Json);
        if (!string.IsNullOrEmpty(sess?.DeviceKey))        // haftender Key: lokal sichern
            DeviceKeyStore.Save(code, sess.DeviceKey);
        return new ActivateResult(sess, null);
    }

    public Task<StatusResponse?> Status(string token, CancellationToken ct, LatencyMonitor? lat = null)
    {
        var body = new Dictionary<string, object> { ["token"] = token };
        // Matches only when a median exists; ms then also stands in for a missing MaxMs, e.g.
        // median 23.46 sends 23.5 for both.
        if (lat is { MedianMs: double ms })
        {
            body["latenz_ms"] = Math.Round(ms, 1);
            body["latenz_max_ms"] = Math.Round(lat.MaxMs ?? ms, 1);
            body["verlust_pct"] = Math.Round(lat.LossPct, 1);
            body["wlan"] = lat.OnWifi;
        }
        return Post<StatusResponse>("api/status", body, ct);
    }

    public async Task End(string token)
    {
        // Uses no cancellation, and failures are dropped so callers can end a session
        // unconditionally.
        try { await Post<StatusResponse>("api/end", new { token }, CancellationToken.None); }
        catch { }
    }
}
