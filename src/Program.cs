namespace BribeRex;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        AppConfig cfg;
        try { cfg = AppConfig.Load(args); }
        catch (Exception ex)
        {
            MessageBox.Show(T.S("config_error", ex.Message), "exocad Demo Dongle", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Eine Instanz pro Benutzer: Port 3240 und das Tray-Symbol gibt es nur einmal
        using var mutex = new Mutex(true, "RalriVik", out bool first);
        if (!first)
        {
            MessageBox.Show(T.S("already_running"), "exocad Demo Dongle", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // --screenshot DATEI [CODE [HANDY]]: Bilder für die README aus dem echten Fenster
        int shot = Array.IndexOf(args, "--screenshot");
        if (shot >= 0 && shot + 1 < args.Length)
        {
            string? Arg(int i) => i < args.Length && !args[i].StartsWith("--") ? args[i] : null;
            MainForm.RenderToFile(cfg, args[shot + 1], Arg(shot + 2), Arg(shot + 2) is null ? null : Arg(shot + 3));
            return;
        }
        Application.Run(new MainForm(cfg, startHidden: args.Contains("--autostart")));
    }
}
