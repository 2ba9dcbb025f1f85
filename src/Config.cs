using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace BribeRex;

/// <summary>
/// Konfiguration. Woher sie kommt, überschreibt sich von unten nach oben:
/// eingebaute Vorgabe (BrokerUrl) → appsettings.json → Kommandozeile. So startet
/// die App auch als eine einzige EXE ohne Zusatzdatei.
/// </summary>
public sealed class AppConfig
{
    public string BrokerUrl { get; set; } = "https://dongle.pellenia.com";
    public bool Simulation { get; set; } = false;

    public int LocalPort { get; set; } = 3240;                 // Zielport des lokalen Tunnels

    public string UsbipPath { get; set; } = "";                // leer = usbip\usbip.exe neben der EXE oder in Programme\USBip
    public string AttachArgs { get; set; } = "attach -r 127.0.0.1 -b {busid}";
    public string DetachArgs { get; set; } = "detach --all";

    /// <summary>Latenz-Schwellen für die grobe Netzbewertung in der Maske (ms).</summary>
    public int LatencyGoodMs { get; set; } = 30;
    public int LatencyOkMs { get; set; } = 60;
    public int LatencySlowMs { get; set; } = 100;

    public bool LanTest { get; set; } = false;                 // explizite LAN-Testrolle

    /// <summary>
    /// Konfiguration laden: BrokerUrl → appsettings.json → Kommandozeile.
    /// </summary>
    public static AppConfig Load(string[] args)
    {
        var cfg = new AppConfig();
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(path))
            cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path)) ?? cfg;

        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--sim")
            {
                cfg.Simulation = true;
                cfg.BrokerUrl = "http://127.0.0.1:8780";
            }
            else if (args[i] == "--broker" && i + 1 < args.Length) cfg.BrokerUrl = args[++i];
            else if (args[i] == "--port" && i + 1 < args.Length) cfg.LocalPort = int.Parse(args[++i]);
        }

        // Vertrauliche Pilotverbindung: nur ausdrücklich erlaubte private LAN-Hosts
        // oder Loopback dürfen abweichend von HTTPS verwendet werden.
        var url = new Uri(cfg.BrokerUrl);
        bool insecureLan = (cfg.LanTest || args.Contains("--lan-test")) && IsPrivate(url.Host);
        if (url.Scheme != "https" && !url.IsLoopback && !insecureLan)
            throw new InvalidOperationException("BrokerUrl muss https verwenden.");
        return cfg;
    }

    private static bool IsPrivate(string host)
    {
        if (!IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }

    public static string DataDir
    {
        get
        {
            // Nur für Tests/isolierte Ausführungen: Datenverzeichnis overridebar,
            // damit eine Testinstanz nicht den Code der echten Instanz überschreibt.
            var over = Environment.GetEnvironmentVariable("BRIBEREX_DATA");
            var d = !string.IsNullOrEmpty(over)
                ? over
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalriVik");
            Directory.CreateDirectory(d);
            return d;
        }
    }
}

/// <summary>Stabile Geräte-ID: aus der Windows-MachineGuid gehasht (kein Klarname).</summary>
public static class MachineId
{
    public static string Get()
    {
        string? guid = null;
        try
        {
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string;
        }
        catch { }
        var src = "briberex:" + (guid ?? Environment.MachineName);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(src));
        return Convert.ToHexString(hash)[..32];
    }
}

/// <summary>Code per DPAPI (Windows-Benutzerkontext) verschlüsselt ablegen.</summary>
public static class CodeStore
{
    private static string FilePath => Path.Combine(AppConfig.DataDir, "code.dat");

    public static void Save(string code)
    {
        var enc = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(code), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, enc);
        Autostart.Set(true);                      // Code gespeichert → beim Windows-Start nutzen
    }

    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var dec = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(dec);
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
        Autostart.Set(false);
    }
}

/// <summary>
/// Am Computer haftender Status-Key pro Code (verschlüsselt auf der Platte).
/// Liegt er vor, fordert die Anmeldung keinen SMS-Code – auch nach Neustart nicht.
/// Notfall: %APPDATA%\RalriVik\geraet-*.dat löschen.
/// </summary>
public static class DeviceKeyStore
{
    private static string FilePath(string code)
    {
        var norm = new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(norm))).Substring(0, 16);
        return Path.Combine(AppConfig.DataDir, "geraet-" + hash + ".dat");
    }
    public static string? Load(string code)
    {
        try
        {
            var f = FilePath(code);
            return File.Exists(f)
                ? System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(f), null, System.Security.Cryptography.DataProtectionScope.CurrentUser))
                : null;
        }
        catch { return null; }
    }
    public static void Save(string code, string key)
    {
        try
        {
            File.WriteAllBytes(FilePath(code), System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(key), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception e) { Log.Write("Geräteschlüssel konnte nicht gespeichert werden: " + e.Message); }
    }
}

/// <summary>Windows-Autostart (HKCU\Run) – nur für diese EXE selbst.</summary>
public static class Autostart
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "RalriVik";

    /// <summary>Einmalige Sperre, wenn der Nutzer den Autostart bewusst entfernt.</summary>
    public static bool Enabled { get; set; } = true;

    public static void Set(bool on)
    {
        if (!Enabled) return;                 // bewusst abgeschaltet: Hintergrund lässt ihn in Ruhe
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
            if (on)
            {
                var exe = Environment.ProcessPath;
                if (exe != null) k.SetValue(Name, "\"" + exe + "\" --autostart");
            }
            else k.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }
}

/// <summary>Logging ist Zusatz: Fehler beim Log-Schreiben dürfen nie stören.</summary>
public static class Log
{
    public static event Action<string>? Line;
    public static void Write(string msg)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}";
        lock (Gate)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppConfig.DataDir, "verbindung.log"), line + Environment.NewLine);
            }
            catch { }
        }
        Line?.Invoke(line);
    }
    private static readonly object Gate = new();
}
