/*
 * Runs Velopack's startup hooks, then keeps one copy running: a second launch focuses the existing
 * window and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace OnslaughtMusic;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Runs before the mutex and any window, so install and update hooks act first.
        Velopack.VelopackApp.Build().Run();

        using var mutex = new Mutex(true, "OnslaughtMusic.SingleInstance", out var firstInstance);
        if (!firstInstance)
        {
            NativeMethods.FocusExisting("Onslaught Music");
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
