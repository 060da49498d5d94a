using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OnslaughtMusic;

/// Windows calls. Where user32 and dwmapi don't exist (Mono), they do nothing.
static class NativeMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string title);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);
    [DllImport("user32.dll")]
    private static extern int GetDpiForWindow(IntPtr handle);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

    private static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// Restores and brings forward the running window with this title.
    public static void FocusExisting(string title)
    {
        if (!OnWindows) return;
        var handle = FindWindow(null, title);
        if (handle == IntPtr.Zero) return;
        ShowWindow(handle, 9); // SW_RESTORE
        SetForegroundWindow(handle);
    }

    /// Dark title bar in the window's background colour (Windows 10 1809 and 11).
    public static void StyleTitleBar(IntPtr handle, Color color)
    {
        if (!OnWindows) return;
        int dark = 1, caption = color.R | color.G << 8 | color.B << 16;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int)); // DWMWA_CAPTION_COLOR
    }

    /// The DPI of the window's monitor on Windows; elsewhere the screen's.
    public static float Dpi(Control window)
    {
        if (OnWindows) return GetDpiForWindow(window.Handle);
        using var graphics = window.CreateGraphics();
        return graphics.DpiX;
    }

    /// Opens a URL in the system browser: the shell on Windows, xdg-open (and so $BROWSER) elsewhere.
    public static void OpenUrl(string url) => Process.Start(OnWindows
        ? new ProcessStartInfo(url) { UseShellExecute = true }
        : new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
}
