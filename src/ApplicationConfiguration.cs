using Velopack;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor DPI awareness lets windows rescale when moved between monitors.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
