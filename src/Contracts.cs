/*
 * Holds the shapes of the broker's replies and errors. An activation yields an ActivateResult
 * whose Session or Sms may be null. A failed call surfaces as BrokerException, whose Status and
 * Code decide whether a retry loop stops or the hardware session ends.
 */
namespace BribeRex;

// Broker-Verträge

public sealed class HubInfo
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string CertSha256 { get; set; } = "";
}

public sealed class ActivateResponse
{
    public string Token { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Busid { get; set; } = "";
    public string Dongle { get; set; } = "";
    public long ExpiresAt { get; set; }
    public long ServerTime { get; set; }
    /// <summary>
    /// Stays 30 unless a value is assigned.
    /// </summary>
    public int HeartbeatS { get; set; } = 30;
    public HubInfo Hub { get; set; } = new();
    public string? DeviceKey { get; set; }
}

public sealed class SmsChallenge
{
    public string ChallengeId { get; set; } = "";
    public string HandyMasked { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed record ActivateResult(ActivateResponse? Session, SmsChallenge? Sms);

public sealed class StatusResponse
{
    public bool Ok { get; set; }
    public long ExpiresAt { get; set; }
    public long ServerTime { get; set; }
}

sealed class ErrorResponse
{
    public string? Error { get; set; }
    public string? Message { get; set; }
}

public sealed class BrokerException(int status, string? code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;

    /// <summary>Fehler, die ein erneutes Versuchen nie heilt — die Schleife hält an.</summary>
    public bool IsFinal => Code is "abgelaufen" or "gesperrt" or "unbekannt" or "anderer_rechner";

    /// <summary>Hardware-Zuordnung endet. Transiente Fehler (Hub 502, Timeout) beenden sie nicht.</summary>
    public bool EndsSession => IsFinal || Status is 403 or 410 || Code is "freigegeben" or "neu_binden";
}
