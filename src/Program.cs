/*
 * Starts the launcher. An update-worker argument runs LauncherUpdateWorker and exits with its code
 * before any window or lock. Otherwise a named mutex allows only one running instance, and the
 * main form runs until it is closed.
 */
using GarroTia.Services;

namespace GarroTia;

static class Program
{
    private static Mutex? _singleInstance;

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--skulls-update-worker")
        {
            Environment.ExitCode = LauncherUpdateWorker.Run(args);
            return;
        }
        // An ack id is taken only when there are exactly two arguments, and it is passed on once
        // the form is first shown.
        var updateAck = args.Length == 2 && args[0] == "--skulls-update-ack" ? args[1] : null;

        _singleInstance = new Mutex(true, "GarroTia-M5.7C-SingleInstance", out var first);
        if (!first)
        {
            MessageBox.Show("GarroTia zaten açık.", "GarroTia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _singleInstance.Dispose();
            return;
        }
        try
        {
            ApplicationConfiguration.Initialize();
            var form = new MainForm();
            if (updateAck is not null)
            {
                form.Shown += (_, _) => LauncherUpdateWorker.AcknowledgeWhenShown(updateAck);
            }
            Application.Run(form);
        }
        finally
        {
            _singleInstance.ReleaseMutex();
            _singleInstance.Dispose();
        }
    }
}
