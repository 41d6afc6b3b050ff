/*
 * Keeps one running copy per install folder and chooses where company data lives. OnStartup builds
 * a machine-wide mutex name from a hash of the program folder. Copies in different folders can
 * therefore run side by side, while a second copy from the same folder is turned away. A copy
 * launched with the restart flag instead waits for the old copy to release the mutex. AppPaths
 * (AppPaths.cs) resolves the data root.
 */
using System.IO;
using System.Security.Principal;
using System.Windows;

namespace Renvivo.KhataGST.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the mutex handle stays open, and the name stays claimed, for the
    /// whole life of the process.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// Passed to the new copy when it is relaunched in place after activating, so
    /// the copy that is about to exit does not mistake the one just starting for a
    /// second instance.
    /// </summary>
    internal const string RestartedFlag = "--restarted";

    /// <summary>
    /// How long a relaunched copy waits for the one that asked it to move out of
    /// the way. Mutex ownership passes the instant that copy lets go, so in
    /// practice it is near-instant; this only bounds the wait if it is held up.
    /// </summary>
    private static readonly TimeSpan RestartHandoverTimeout = TimeSpan.FromSeconds(20);

    protected override void OnStartup(StartupEventArgs e)
    {
        // A relaunched copy waits for the running one to exit instead of being
        // turned away as a second instance.
        bool restarted = e.Args.Any(a =>
            string.Equals(a, RestartedFlag, StringComparison.OrdinalIgnoreCase));

        // One instance per install folder.
        string mutexName = "Global\\Renvivo.KhataGST.SingleInstance." + AppPaths.InstallTag(AppPaths.AppRoot);
        // With initial ownership requested, created is true only when this call made the mutex,
        // and then this thread already owns it. When the name already exists, created is false and
        // this thread does not own it.
        _mutex = new Mutex(true, mutexName, out bool created);

        // Only a restarted copy waits. WaitOne returns true once ownership passes to it, or false
        // after the 20-second timeout, which then leads to the already-running message. An
        // abandoned mutex still gives this thread ownership, so it counts as success.
        if (!created && restarted)
        {
            // Wait for the old copy to step out.
            try { created = _mutex.WaitOne(RestartHandoverTimeout); }
            catch (AbandonedMutexException) { created = true; }
        }

        if (!created)
        {
            MessageBox.Show(
                "KhataGST is already running.",
                "KhataGST", MessageBoxButton.OK, MessageBoxImage.Information);
            // Shutdown is only posted, and the startup window would still be built after this
            // returns, opening the same books: clearing StartupUri stops that.
            StartupUri = null;
            Shutdown();
            // Returning here skips the exception hook and base.OnStartup, which raises the Startup
            // event.
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            // Never let an unexpected error look like data loss.
            MessageBox.Show(
                $"KhataGST hit an unexpected problem.\n\n{args.Exception.Message}\n\nYour saved data is not affected.",
                "KhataGST", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the app running after any exception on the UI
            // dispatcher. Only the exception's message is shown.
            args.Handled = true;
        };

        base.OnStartup(e);
    }
}
