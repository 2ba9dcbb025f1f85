/*
 * Tests AppConfig.Load and the T translations, which read process-wide inputs: an appsettings.json
 * beside the test binaries, the DONGLE_LANG variable and a static cache in T. Parallel test runs
 * are switched off for the assembly, so these changes do not reach other tests mid-run.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeRex.Tests;

public sealed class ConfigTests
{
    [Theory]
    [InlineData("https://dongle.example.org", false, true)]
    [InlineData("http://example.org", false, false)]
    [InlineData("http://127.0.0.1:8780", false, true)]
    [InlineData("http://10.1.2.3:8780", false, false)]
    [InlineData("http://10.1.2.3:8780", true, true)]
    [InlineData("http://172.32.0.1:8780", true, false)]
    [InlineData("http://example.org", true, false)]
    public void BrokerUrlMustBeHttpsUnlessLoopbackOrLanTest(string url, bool lanTest, bool allowed)
    {
        string[] args = lanTest ? ["--broker", url, "--lan-test"] : ["--broker", url];
        if (allowed) Assert.Equal(url, AppConfig.Load(args).BrokerUrl);
        else Assert.Throws<InvalidOperationException>(() => AppConfig.Load(args));
    }

    [Fact]
    public void CommandLineOverridesAppSettings()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // Load reads this file from the test binaries' folder, as the first assertion shows; it is
        // deleted afterwards so later tests see defaults.
        File.WriteAllText(file, """{ "BrokerUrl": "https://a.example", "LocalPort": 5000, "LatencyGoodMs": 12 }""");
        try
        {
            var fromFile = AppConfig.Load([]);
            Assert.Equal(("https://a.example", 5000, 12, false), (fromFile.BrokerUrl, fromFile.LocalPort, fromFile.LatencyGoodMs, fromFile.Simulation));
            var sim = AppConfig.Load(["--sim", "--port", "4000"]);
            // --sim replaces the file's broker with loopback port 8780, the stub's default port,
            // and --port overrides LocalPort.
            Assert.Equal(("http://127.0.0.1:8780", 4000, true), (sim.BrokerUrl, sim.LocalPort, sim.Simulation));
            Assert.Equal("https://b.example", AppConfig.Load(["--broker", "https://b.example"]).BrokerUrl);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void LanguageComesFromDongleLangWithEnglishAsFallback()
    {
        // T caches the language in the private static _lang; clearing it by reflection makes
        // T.Lang read DONGLE_LANG again.
        var cached = typeof(T).GetField("_lang", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        try
        {
            // Padding and case are normalised: " FR " becomes "fr".
            Environment.SetEnvironmentVariable("DONGLE_LANG", " FR ");
            cached.SetValue(null, null);
            Assert.Equal("fr", T.Lang);
            Assert.Equal("Connecter", T.S("btn_connect"));
            Environment.SetEnvironmentVariable("DONGLE_LANG", "xx");
            cached.SetValue(null, null);
            Assert.Equal("en", T.Lang);
            Assert.Equal("Connection failed (x). Retrying in 3 s …", T.S("st_failed", "x", 3));
            // An unknown key comes back as the key itself.
            Assert.Equal("no_such_key", T.S("no_such_key"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DONGLE_LANG", null);
            cached.SetValue(null, null);
        }
    }
}
