/*
 * Keeps one running instance with a named mutex. A second launch looks for the existing window by
 * either title, restores and focuses it, and exits. The first instance installs a dispatcher error
 * handler, then initializes the account service, logging and the saved language in that order, and
 * checks for updates. If an update is offered, it shows the update window and may quit. Otherwise
 * it creates the main window, which stays hidden when the "--tray" argument is given.
 */
using System.Windows;
using FlameSending.Services;
using FlameSending.Views;

namespace FlameSending;

public partial class App : Application
{
    Mutex? mutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The mutex is stored in a field so it stays held for the process lifetime; OnExit
        // disposes it.
        mutex = new Mutex(true, @"Local\FlameSending.RalleRix", out bool created);
        if (!created)
        {
            var handle = Native.FindWindow(null, "ShuFlow");
            if (handle == 0) handle = Native.FindWindow(null, "Flame Sending");
            if (handle != 0) { Native.ShowWindow(handle, 9); Native.SetForegroundWindow(handle); }
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, a) => { Log.Error(a.Exception); MessageBox.Show(LocalizationService.Current["An unexpected error occurred. See the local log."], "ShuFlow"); a.Handled = true; };
        // With explicit shutdown, closing the modal UpdateWindow before any main window exists
        // does not end the app; it ends only through Shutdown().
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        await AccountService.Current.InitializeAsync();
        Log.Startup();
        LocalizationService.Current.SetLanguage(new SettingsService().Load().Settings.Language);
        await UpdateService.Current.CheckAsync();
        if (UpdateService.Current.Kind != Shared.UpdateKind.None)
        {
            var window = new UpdateWindow();
            window.ShowDialog();
            // Quits if the update was started or is mandatory; a declined optional update falls
            // through to the normal main window.
            if (window.Started || UpdateService.Current.Required) { Shutdown(); return; }
        }
        var main = new MainWindow();
        MainWindow = main;
        // Passing --tray creates the main window without showing it.
        if (Array.IndexOf(e.Args, "--tray") < 0) main.Show();
    }

    public void ReplaceMainWindow(MainWindow old)
    {
        // The old window is detached first and the new one becomes MainWindow before the old one
        // closes, so closing it is not the app's last window.
        old.DetachForAccountChange();
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        old.Close();
    }

    protected override void OnExit(ExitEventArgs e) { mutex?.Dispose(); base.OnExit(e); }
}
