/*
 * Main shell window of the app: it builds the global hotkey hook, voice input, radial overlay,
 * tray icon and access reminders, and switches between pages by toggling the visibility of hosted
 * views in SelectSection. Every service reads its settings through delegates over the `vm` field,
 * so ReloadAccountProfile can swap in a fresh view model and rebuild voice and radial without
 * recreating the hotkey hook. Sends from hotkeys, the radial menu and the phrase library all go
 * through the shared `injection` service, guarded by ReminderRunning and the account's CanInsert
 * flag. Closing runs a two-pass sequence in OnClosing that cancels the first close, tears
 * everything down, flushes pending input, saves, and then shuts the application down. The symbol
 * defined here keeps the calls to the Conditional DiagnoseInput method in this file.
 */
#define SHUFLOW_RC_OFFLINE
using System.Windows.Automation;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FlameSending.Models;
using FlameSending.Services;
using FlameSending.Shared;
using FlameSending.ViewModels;
using FlameSending.Voice;
using Microsoft.Win32;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace FlameSending.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Phrase library page, created on the first visit to "Library" and disposed on account change,
    /// profile reload and window close.
    /// </summary>
    PhraseLibraryView? library;
    /// <summary>
    /// Window that was in the foreground after this window lost focus; library phrases are inserted
    /// there. It is cleared on every deactivation and only set again once a capture finishes.
    /// </summary>
    VoiceTarget? libraryTarget;
    /// <summary>
    /// Bumped on each deactivation, profile reload and close, so an asynchronous target capture
    /// that finishes late is thrown away instead of overwriting a newer state.
    /// </summary>
    int targetGeneration;
    /// <summary>
    /// Replaced wholesale by ReloadAccountProfile, which is why services read configuration through
    /// lambdas over this field rather than through a captured instance.
    /// </summary>
    MainViewModel vm = new();
    /// <summary>
    /// Null when the hook could not be created or after teardown, so every use is null-checked.
    /// </summary>
    HotkeyService? hotkeys;
    readonly TextInjectionService injection = new();
    readonly Forms.NotifyIcon tray;
    /// <summary>
    /// `exiting` makes OnClosing skip close-to-tray; `shuttingDown` is true while the final save is
    /// awaited; `savedForExit` lets the last Close pass straight through and stops all sends.
    /// </summary>
    bool exiting, shuttingDown, savedForExit;
    /// <summary>
    /// Ticks every 30 seconds; with `accountTicks`, every tenth tick (about every five minutes)
    /// also refreshes the account and checks for updates.
    /// </summary>
    readonly DispatcherTimer accountTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    int accountTicks;
    /// <summary>
    /// Prevents a new account/update check from starting while the previous awaited check is still
    /// running.
    /// </summary>
    bool checkingAccount;
    readonly AccessReminder reminder = new();
    AccessReminderWindow? reminderWindow;
    SignInRequiredDialog? signInDialog;
    /// <summary>
    /// True between queuing the sign-in dialog and running it, so repeated reminder refreshes do
    /// not queue it twice.
    /// </summary>
    bool signInDialogQueued;
    /// <summary>
    /// User id for which the expired-trial window has already been opened; later refreshes for the
    /// same user only update that window.
    /// </summary>
    string? expiredShownFor;
    string currentPage = "Home";
    /// <summary>
    /// Pause state of the hotkeys before entering the Account page, restored when leaving it.
    /// </summary>
    bool accountPaused;
    RadialOverlayService? radial;
    RadialSettingsView? radialSettings;
    VoiceInputService? voice;
    VoiceWindow? voiceWindow;
    readonly DispatcherTimer diagnosticToastTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    /// <summary>
    /// Clipboard writer handed to the diagnostic copy helper; kept as a field so the write can be
    /// swapped without touching the copy logic.
    /// </summary>
    Action<string> diagnosticClipboardWrite = Clipboard.SetText;

    /// <summary>
    /// Construction order matters: the hotkey hook must exist before voice and radial attach their
    /// handlers to it, and the reminder is only refreshed after Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ShellWindowBounds.Attach(this);
        DataContext = vm;
        ConfigureDiagnosticCopy();
        // Clamps the XAML size to the work area less 16 px; for example, a 1366 px wide work area
        // limits a 1400 px window to 1350 px.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 16);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 16);
        VersionLabel.Text = LocalizationService.Current["UI.3c3189cea137"] + AppVersion.Current;
        try
        {
            // Callbacks are marshalled onto the window's dispatcher with BeginInvoke so view-model
            // changes and sends run on the UI thread. If construction throws, `hotkeys` stays null
            // and the app runs without global hotkeys.
            hotkeys = new HotkeyService
            {
                GetConfiguration = () => vm.Config,
                Toggle = () => Dispatcher.BeginInvoke(() => vm.Settings.Enabled = !vm.Settings.Enabled),
                Triggered = (s, target) => Dispatcher.BeginInvoke(async () => await SendQuickMessageAsync(s, target))
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            vm.SetStatus("Global hotkeys unavailable. Restart Flame Sending.");
        }
        // Voice input gets the current configuration and the running state lazily, and reports
        // each delivery so saved time can be recorded.
        voice = new(() => vm.Config, () => ReminderRunning, injection);
        voice.Delivered += (text, recording, processing) => vm.RecordSavedTime("Voice", text, recording, processing);
        if (hotkeys is not null) hotkeys.VoiceKey = voice.Hotkey.Handle;
        // The radial overlay may only send while running and while the account allows insertion;
        // its trigger is accepted only when ValidateRadialKey returns null.
        radial = new(() => vm.Config,
            () => ReminderRunning && AccountService.Current.CanInsert,
            SendQuickMessageAsync, key => vm.SetStatus(key), text => ValidateRadialKey(text) is null);
        if (hotkeys is not null) hotkeys.RadialKey = radial.Handle;
        // Key events during hotkey capture are offered first to the library view, then to the
        // radial settings view; the hook treats the event as consumed if either returns true.
        if (hotkeys is not null) hotkeys.CaptureKey = (key, up, injected) => library?.HandleCaptureKey(key, up, injected) == true || radialSettings?.HandleCaptureKey(key, up, injected) == true;
        ConfigureLibraryTarget();
        tray = new() { Icon = LoadTrayIcon(), Text = "ShuFlow • RalleRix", Visible = true };
        tray.DoubleClick += (_, _) => ShowApp();
        RefreshTray();
        vm.Settings.PropertyChanged += SettingsChanged;
        vm.Profiles.CollectionChanged += (_, _) => RefreshTray();
        // Switching the active profile changes which shortcuts the radial menu, tray menu and
        // conflict check see, so all three are refreshed.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Active))
            {
                radial?.SettingsChanged();
                RefreshTray();
                CheckConflicts();
            }
            if (e.PropertyName == nameof(vm.Stats)) RefreshDashboard();
        };
        // Minimizing hides the window, leaving only the tray icon to bring it back.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) Hide(); };
        Closing += OnClosing;
        ApplyAccent();
        CheckConflicts();
        if (hotkeys is not null)
        {
            // The hook asks for access before every send; a denied send refreshes the reminder as
            // an explicit attempt, which may show it immediately.
            hotkeys.AccessAllowed = () => AccountService.Current.CanInsert;
            hotkeys.AccessDenied = () => RefreshReminder(true);
        }
        // The reminder is first evaluated here rather than in UpdateAccount, which skips it until
        // the window is loaded.
        Loaded += (_, _) => { RefreshReminder(); SelectSection("Home"); };
        AccountService.Current.Changed += UpdateAccount;
        UpdateAccount();
        accountTimer.Tick += async (_, _) =>
        {
            vm.RefreshSavedTime();
            AccountService.Current.ObserveClock();
            RefreshReminder();
            // Runs the network checks only on every tenth tick and only when no earlier check is
            // still awaiting.
            if (++accountTicks % 10 != 0 || checkingAccount) return; checkingAccount = true;
            try {
                await AccountService.Current.RefreshAsync();
                await UpdateService.Current.CheckAsync();
                // A required update blocks all sends (see ReminderRunning), shows a modal update
                // window and then exits the app.
                if (UpdateService.Current.Required) { RefreshReminder(); var update = new UpdateWindow { Owner = this }; update.ShowDialog(); ExitApplication(); }
            }
            finally { checkingAccount = false; }
        };
        accountTimer.Start();
        DiagnoseInput("Shell startup");
    }

    /// <summary>
    /// Calls to this method are kept only where SHUFLOW_RC_OFFLINE is defined, which the directive
    /// at the top of this file does. It logs the inputs that decide whether hotkeys can fire.
    /// </summary>
    [ConditionalAttribute("SHUFLOW_RC_OFFLINE")]
    void DiagnoseInput(string stage) => Log.Input(
        $"{stage} master={vm.Settings.Enabled} paused={hotkeys?.Paused} hookPresent={hotkeys is not null} access={AccountService.Current.CanInsert} serverClaims={AccountService.Current.Claims is not null} quickBindings={vm.Active.Shortcuts.Count(s => s.Enabled && s.Text.Length > 0 && Hotkey.TryParse(s.Hotkey, out _))} radialEnabled={vm.Settings.RadialOverlay.Enabled} radialAttached={hotkeys?.RadialKey is not null} radialValid={ValidateRadialKey(vm.Settings.RadialOverlay.Trigger) is null} voiceAttached={hotkeys?.VoiceKey is not null}");

    /// <summary>
    /// Two breakpoints: below 1000 px the sidebar and margins shrink and the time labels hide;
    /// below 1100 px the page header stacks into two rows.
    /// </summary>
    void ShellSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The handler can run before the named elements are assigned, in which case there is
        // nothing to lay out yet.
        if (ShellBody is null || ShellContent is null) return;
        var narrow = ActualWidth < 1000;
        ShellBody.ColumnDefinitions[0].Width = new GridLength(narrow ? 240 : 260);
        ShellContent.Margin = new Thickness(narrow ? 12 : 16, 16, narrow ? 12 : 16, 10);

        TimeTodayLabel.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        TimeMonthLabel.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        var stacked = ActualWidth < 1100;
        HomeInfoHeading.Margin = new Thickness(0, 0, stacked ? 0 : 300, 0);
        HomeInfoHeading.FontSize = stacked ? 23 : 28;
        // With no explicit rows the header grid uses one implicit row, so the wide layout needs
        // only the clear.
        PageHeaderGrid.RowDefinitions.Clear();
        if (stacked)
        {
            PageHeaderGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            PageHeaderGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        }
        Grid.SetRow(ActiveProfilePanel, stacked ? 1 : 0);
        Grid.SetColumn(ActiveProfilePanel, stacked ? 0 : 1);
        Grid.SetColumnSpan(ActiveProfilePanel, stacked ? 2 : 1);
        ActiveProfilePanel.HorizontalAlignment = HorizontalAlignment.Right;
        ActiveProfilePanel.Margin = stacked ? new(0, 8, 0, 0) : new(0, 22, 22, 0);
        // For example, at 1050 px (stacked) the header may be 800 px wide; at 1200 px it may be
        // 600 px; the width never goes below 100 px.
        TextPageHeader.MaxWidth = stacked ? Math.Max(100, ActualWidth - 250) : Math.Max(100, ActualWidth - 600);
        foreach (TextBlock text in TextPageHeader.Children.OfType<TextBlock>()) text.TextWrapping = TextWrapping.Wrap;
        // Card grids on the Statistics and About pages drop to one column below 1100 px and use
        // three above.
        foreach (var page in new[] { StatisticsPage, AboutPage })
            foreach (var grid in Descendants(page).OfType<UniformGrid>()) grid.Columns = ActualWidth < 1100 ? 1 : 3;
    }
    /// <summary>
    /// Lazily walks the visual tree depth-first, yielding each child before its own descendants.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }
    /// <summary>
    /// Reads the embedded icon at 32x32 and returns a clone, so the result stays usable after the
    /// stream and the loaded icon are disposed.
    /// </summary>
    static Drawing.Icon LoadTrayIcon()
    {
        using Stream stream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/FlameSending;component/Resources/app.ico"))!.Stream;
        using Drawing.Icon icon = new(stream, 32, 32);
        return (Drawing.Icon)icon.Clone();
    }

    /// <summary>
    /// Mirrors the account status into the shell. Losing admin rights drops the admin view and
    /// leaves the Admin page if it is open.
    /// </summary>
    void UpdateAccount()
    {
        AccountStatus.Text = AccountService.Current.Status;
        SidebarAccount.Text = AccountService.Current.Status;
        RefreshDashboard();
        if (IsLoaded) RefreshReminder();
        AdminNavigation.Visibility = AccountService.Current.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        if (!AccountService.Current.IsAdmin)
        {
            AdminHost.Content = null;
            if (currentPage == "Admin") SelectSection("Home");
        }
    }

    /// <summary>
    /// Decides which access prompt to show. An expired trial while running takes priority and opens
    /// one expired window per user. Otherwise the reminder model decides: `attempt` marks a blocked
    /// send, and a plain call is a periodic re-evaluation. A user who is not signed in gets the
    /// queued sign-in dialog, and a signed-in user gets the reminder window.
    /// </summary>
    void RefreshReminder(bool attempt = false)
    {
        var account = AccountService.Current;
        if (account.TrialExpired && ReminderRunning)
        {
            // The expired window replaces any sign-in prompt.
            signInDialog?.Close();
            if (expiredShownFor == account.Claims.UserId)
            {
                reminderWindow?.SetTrialExpired(vm.Settings.Language == "ru");
                return;
            }
            reminderWindow?.Close();
            reminder.Dismiss();
            expiredShownFor = account.Claims.UserId;
            AccessReminderWindow expired = new();
            reminderWindow = expired;
            expired.SetTrialExpired(vm.Settings.Language == "ru");
            expired.AccountRequested += account.OpenPurchase;
            expired.ExitRequested += ExitApplication;
            // Clears the field only if this window is still the current one, since a newer
            // reminder may already have replaced it.
            expired.Closed += (_, _) => { if (ReferenceEquals(reminderWindow, expired)) reminderWindow = null; };
            expired.Show();
            return;
        }
        // Once access is back, forgetting the user lets a later expiry show the expired window
        // again.
        if (account.CanInsert) expiredShownFor = null;
        bool show = attempt
            ? reminder.Attempt(ReminderRunning, AccountService.Current.CanInsert)
            : reminder.Update(ReminderRunning, AccountService.Current.CanInsert);
        // When the reminder model no longer wants a prompt, any open prompt is closed.
        if (!reminder.Visible)
        {
            reminderWindow?.Close();
            signInDialog?.Close();
            return;
        }
        // A new prompt opens only when none is open or queued.
        if (show && reminderWindow is null && signInDialog is null && !signInDialogQueued)
        {
            if (!account.SignedIn)
            {
                QueueSignInRequiredDialog();
                return;
            }
            AccessReminderWindow window = new();
            reminderWindow = window;
            // Closing the window by any route counts as the user dismissing the reminder.
            window.Closed += (_, _) =>
            {
                reminderWindow = null;
                reminder.Dismiss();
            };
            window.AccountRequested += () =>
            {
                if (AccountService.Current.SignedIn) AccountService.Current.OpenPurchase();
                else
                {
                    ShowApp();
                    ShowAccount(this, new RoutedEventArgs());
                }
            };
            window.SetState(AccountService.Current.SignedIn, vm.Settings.Language == "ru");
            window.Show();
        }
        // Runs on every call so an open reminder follows sign-in and language changes.
        reminderWindow?.SetState(AccountService.Current.SignedIn, vm.Settings.Language == "ru");
    }

    /// <summary>
    /// Defers the modal sign-in dialog to Background priority so it does not run inside the caller.
    /// Because state may have changed by then, it re-checks shutdown, reminder visibility and
    /// access, and dismisses the reminder instead of showing it when it is no longer needed.
    /// </summary>
    void QueueSignInRequiredDialog()
    {
        signInDialogQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            signInDialogQueued = false;
            if (shuttingDown || savedForExit || !reminder.Visible) return;
            if (!ReminderRunning || AccountService.Current.CanInsert || AccountService.Current.SignedIn)
            {
                reminder.Dismiss();
                return;
            }
            // A modal dialog needs a shown, non-minimized owner, so the shell is restored from the
            // tray first.
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            SignInRequiredDialog dialog = new() { Owner = this };
            signInDialog = dialog;
            bool accepted = false;
            try
            {
                // ShowDialog blocks here until the dialog closes; the finally block clears the
                // field and dismisses the reminder even if showing throws.
                accepted = dialog.ShowDialog() == true;
            }
            finally
            {
                signInDialog = null;
                reminder.Dismiss();
            }
            if (accepted && !shuttingDown && !savedForExit) ShowAccount(this, new RoutedEventArgs());
        });
    }

    /// <summary>
    /// Setting `exiting` makes OnClosing perform the full shutdown instead of hiding to the tray.
    /// </summary>
    public void ExitApplication()
    {
        exiting = true;
        Close();
    }

    /// <summary>
    /// Saves before opening the account page. The account view is created once and reused; it saves
    /// again before any account switch and disables navigation while busy, so the user cannot leave
    /// mid-operation.
    /// </summary>
    async void ShowAccount(object sender, RoutedEventArgs e)
    {
        await vm.SaveAsync();
        if (AccountHost.Content is null)
        {
            AccountWindow account = new() { BeforeAccountChange = () => vm.SaveAsync() };
            account.AccountChanged += ReloadAccountProfile;
            account.BusyChanged += busy =>
            {
                ShellNavigation.IsEnabled = !busy;
                AdminNavigation.IsEnabled = !busy;
                SidebarFooter.IsEnabled = !busy;
                ProfilePicker.IsEnabled = !busy;
            };
            AccountHost.Content = account;
        }
        SelectSection("Account");
    }

    /// <summary>
    /// Creates a fresh admin view on every click, using the button's Tag string; non-admins are
    /// ignored.
    /// </summary>
    void ShowAdmin(object sender, RoutedEventArgs e)
    {
        if (!AccountService.Current.IsAdmin) return;
        AdminHost.Content = new AdminWindow((string)((Button)sender).Tag);
        SelectSection("Admin");
    }

    /// <summary>
    /// Same teardown as OnClosing, but synchronous and without saving or shutting down. Setting
    /// `savedForExit` makes ReminderRunning false and lets a later Close pass straight through
    /// OnClosing.
    /// </summary>
    public void DetachForAccountChange()
    {
        signInDialog?.Close();
        library?.Dispose();
        library = null;
        LibraryHost.Content = null;
        radialSettings?.Dispose();
        radialSettings = null;
        RadialHost.Content = null;
        radial?.Dispose();
        radial = null;
        voiceWindow?.Dispose();
        voice?.Dispose();
        voice = null;
        reminderWindow?.Close();
        accountTimer.Stop();
        AccountService.Current.Changed -= UpdateAccount;
        vm.Dispose();
        hotkeys?.Dispose();
        hotkeys = null;
        tray.Visible = false;
        tray.Dispose();
        savedForExit = true;
    }

    /// <summary>
    /// Reports at most one conflict: the first enabled shortcut whose parsable key is reserved
    /// elsewhere or whose text matches the master hotkey, ignoring case.
    /// </summary>
    void CheckConflicts()
    {
        foreach (var s in vm.Active.Shortcuts.Where(s => s.Enabled && s.Hotkey.Length > 0))
        {
            if (Hotkey.TryParse(s.Hotkey, out Hotkey key) &&
                (!HotkeyService.IsAvailable(key) || s.Hotkey.Equals(vm.Settings.MasterHotkey, StringComparison.OrdinalIgnoreCase)))
            {
                vm.SetStatus("Hotkey conflict: {0}. Change it in Settings.", s.Hotkey);
                break;
            }
        }
    }

    /// <summary>
    /// Any setting change re-evaluates the reminder (master switch) and refreshes the tray and
    /// dashboard. Specific properties also rebuild the radial overlay, re-apply the accent, retitle
    /// the page or update the startup entry.
    /// </summary>
    void SettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (IsLoaded) RefreshReminder();
        if (e.PropertyName is "RadialOverlay" or "Enabled") radial?.SettingsChanged();
        if (e.PropertyName == "Accent") ApplyAccent();
        if (e.PropertyName == "Language")
        {
            PageTitle.Text = SectionTitle(currentPage);
            PageDescription.Text = SectionDescription(currentPage);
        }
        if (e.PropertyName == "StartWithWindows")
        {
            try
            {
                using RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // The executable path is quoted so paths with spaces work, and `--tray` is
                // appended. DeleteValue with `false` does not throw when the value is already
                // absent.
                if (vm.Settings.StartWithWindows) run.SetValue("FlameSending", "\"" + Environment.ProcessPath + "\" --tray");
                else run.DeleteValue("FlameSending", false);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                vm.SetStatus("Unable to change Windows startup setting.");
            }
        }
        RefreshTray();
        RefreshDashboard();
    }

    /// <summary>
    /// Replaces the application-wide "Accent" brush, so views using it as a dynamic resource
    /// restyle.
    /// </summary>
    void ApplyAccent() => System.Windows.Application.Current.Resources["Accent"] = new SolidColorBrush(UiPalette.Primary);

    /// <summary>
    /// Returns null when the library hotkey is accepted, otherwise a localized message. Checks in
    /// order: it must parse both as a hotkey and as a non-reserved voice gesture; it must not equal
    /// the master key or clash with the enabled radial trigger or voice hotkey; Windows must still
    /// have it free.
    /// </summary>
    string ValidateLibraryKey(string text)
    {
        if (!Hotkey.TryParse(text, out Hotkey candidate) ||
            !VoiceHotkey.TryParse(text, out VoiceGesture voiceCandidate) ||
            VoiceHotkey.Reserved(voiceCandidate)) return LocalizationService.Current["UI.b581c5929232"];
        if (Hotkey.TryParse(vm.Settings.MasterHotkey, out Hotkey master) && candidate == master) return LocalizationService.Current["UI.58de88cbdb35"];
        if (vm.Settings.RadialOverlay.Enabled &&
            VoiceHotkey.TryParse(vm.Settings.RadialOverlay.Trigger, out VoiceGesture radialGesture) &&
            VoiceHotkey.ConflictsWith(radialGesture, candidate)) return LocalizationService.Current["UI.68a4bc379e2a"];
        if (voice?.Settings.Enabled == true &&
            VoiceHotkey.TryParse(voice.Settings.Hotkey, out VoiceGesture voiceGesture) &&
            VoiceHotkey.ConflictsWith(voiceGesture, candidate)) return LocalizationService.Current["UI.32ec53311d24"];
        return HotkeyService.IsAvailable(candidate) ? null! : LocalizationService.Current["UI.411a9be8081e"];
    }

    /// <summary>
    /// Each guard stops with a status message: the phrase must still be in the active profile,
    /// access and running state must hold, and the captured target window must still exist.
    /// </summary>
    async Task InsertLibraryPhrase(Phrase phrase)
    {
        if (!vm.Active.Phrases.Contains(phrase)) return;
        if (!AccountService.Current.CanInsert) { RefreshReminder(true); return; }
        if (!ReminderRunning) { vm.SetStatus(LocalizationService.Current["UI.0f6458b91bde"]); return; }
        var destination = libraryTarget;
        if (destination is null || !destination.WindowAlive()) { vm.SetStatus(LocalizationService.Current["UI.49efa8f35b84"]); return; }
        string text = phrase.Text;
        if (text.Length == 0) return;
        // Focuses the captured window, waits 80 ms for focus to settle, then verifies the target
        // before typing.
        if (!Native.SetForegroundWindow(destination.Window)) { vm.SetStatus(LocalizationService.Current["UI.a454565cf12a"]); return; }
        await Task.Delay(80);
        if (!await destination.VerifyAsync()) { vm.SetStatus(LocalizationService.Current["UI.161c13d15129"]); return; }
        try
        {
            // The predicate is re-evaluated by the injection service during the send, so shutdown,
            // loss of access, phrase removal or the target failing FastSafe stops delivery part
            // way.
            if (await injection.SendAsync(text, vm.Settings, destination.Window, () => !shuttingDown && !savedForExit && ReminderRunning && AccountService.Current.CanInsert && vm.Active.Phrases.Contains(phrase) && destination.FastSafe(), false))
            {
                vm.RecordSavedTime("QuickMessages", text);
                // Only a completed send counts toward saved time and the delivery statistics.
                vm.Sent(PhraseLibrary.Delivery(vm.Active, phrase));
            }
        }
        catch (Exception ex) { Log.Error(ex); vm.SetStatus(LocalizationService.Current["UI.5db166a4d867"]); }
    }

    /// <summary>
    /// Shared send path for hotkeys (no predicate, logged as Shell) and the radial menu (extra
    /// predicate, logged as Radial). It joins the current diagnostic trace or starts a new one.
    /// </summary>
    async Task SendQuickMessageAsync(Shortcut s, nint target, Func<bool>? stillAllowed = null)
    {
        var trace = PipelineDiagnostics.Enter(PipelineDiagnostics.CurrentId == "none" ? PipelineDiagnostics.NewId() : PipelineDiagnostics.CurrentId);
        var component = stillAllowed is null ? DiagnosticComponent.Shell : DiagnosticComponent.Radial;
        PipelineDiagnostics.Record(component, DiagnosticStage.Trigger, DiagnosticOutcome.Pass);
        var source = vm;
        var profile = source.Active;
        // Snapshots the view model and profile, so a reload or profile switch during the send
        // aborts it. The shortcut must still be enabled, non-empty, and either in the profile or
        // the delivery shortcut of its phrase, which itself must still be in the profile.
        bool StillAllowed() => ReferenceEquals(vm, source) && ReferenceEquals(vm.Active, profile) && ReminderRunning && AccountService.Current.CanInsert && s.Enabled && s.Text.Length > 0 && (profile.Shortcuts.Contains(s) || ReferenceEquals(s.Phrase?.Delivery, s)) && (s.Phrase is null || profile.Phrases.Contains(s.Phrase)) && (stillAllowed?.Invoke() ?? true);
        try
        {
            string deliveredText = s.Text;
            // Checked once before starting and passed on so the injection service can stop
            // mid-send.
            bool inserted = StillAllowed() && await injection.SendAsync(deliveredText, source.Settings, target, StillAllowed, false);
            PipelineDiagnostics.Record(component, DiagnosticStage.DeliveryComplete, inserted ? DiagnosticOutcome.Pass : DiagnosticOutcome.Abort);
            if (inserted) { source.RecordSavedTime("QuickMessages", deliveredText); source.Sent(s); }
        }
        catch (Exception ex)
        {
            PipelineDiagnostics.Record(component, DiagnosticStage.DeliveryComplete, DiagnosticOutcome.Fail, ex);
            Log.Error(ex);
            // Failures keep the trace, log the exception and show a fixed hint; the trace is
            // always disposed in finally.
            vm.SetStatus("Input failed: clipboard busy or target has higher privileges. Try Keyboard Input.");
        }
        finally { trace.Dispose(); }
    }
    /// <summary>
    /// Returns null when the radial trigger is accepted. It must parse and not be reserved, must
    /// not conflict with other configured keys (its own radial setting excluded), and must not
    /// match the enabled voice hotkey with equal modifiers and a key match checked in both
    /// directions.
    /// </summary>
    string ValidateRadialKey(string text)
    {
        if (!VoiceHotkey.TryParse(text, out VoiceGesture radial) || VoiceHotkey.Reserved(radial)) return LocalizationService.Current["UI.0da06a683ca8"];
        if (VoiceHotkey.Conflicts(text, vm.Config, ignoreRadial: true)) return LocalizationService.Current["UI.bfb42fd6d72d"];
        if (voice?.Settings.Enabled == true && VoiceHotkey.TryParse(voice.Settings.Hotkey, out VoiceGesture voiceGesture) && radial.Modifiers == voiceGesture.Modifiers && (VoiceHotkey.KeyMatches(radial.Key, voiceGesture.Key) || VoiceHotkey.KeyMatches(voiceGesture.Key, radial.Key))) return LocalizationService.Current["UI.64d4ce61ec42"];
        return null!;
    }


    /// <summary>
    /// A new settings view is built on each open after disposing the previous one; its callbacks
    /// test the overlay, go back to Shortcuts and rebuild the overlay.
    /// </summary>
    void OpenRadialSettings(object sender, RoutedEventArgs e)
    {
        radialSettings?.Dispose();
        radialSettings = new(vm, ValidateRadialKey,
            () => radial?.Test(), () => SelectSection("Shortcuts"),
            () => radial?.SettingsChanged());
        RadialHost.Content = radialSettings;
        SelectSection("Radial");
    }

    /// <summary>
    /// Shortcut bound to the clicked element, or null when the sender is not bound to one.
    /// </summary>
    static Shortcut? Item(object sender) => (sender as FrameworkElement)?.DataContext as Shortcut;

    void ShowVoice(object sender, RoutedEventArgs e) => SelectSection("Voice");

    bool Confirm(string text) => new ConfirmationWindow(text) { Owner = this }.ShowDialog() == true;

    /// <summary>
    /// The shortcut joins the profile before editing, so cancelling the editor leaves it in place
    /// with its default name.
    /// </summary>
    void AddShortcut(object sender, RoutedEventArgs e)
    {
        Shortcut shortcut = new() { Name = L["New message"] };
        vm.Active.Shortcuts.Add(shortcut);
        Edit(shortcut);
    }

    void EditShortcut(object sender, RoutedEventArgs e)
    {
        if (Item(sender) is { } shortcut) Edit(shortcut);
    }

    /// <summary>
    /// Edits happen in the Editor page; values are copied back only when saved, and either way the
    /// page returns to Shortcuts.
    /// </summary>
    void Edit(Shortcut s)
    {
        EditWindow editor = new(s.Name, s.Text, s.Hotkey, key => ValidateKey(key, s), false);
        editor.Completed += saved =>
        {
            if (saved)
            {
                s.Name = editor.MessageName;
                s.Text = editor.MessageText;
                s.Hotkey = editor.HotkeyText;
            }
            EditorHost.Content = null;
            SelectSection("Shortcuts");
        };
        EditorHost.Content = editor;
        SelectSection("Editor");
    }

    /// <summary>
    /// Returns null when accepted. A null `exclude` means the master switch is being validated. An
    /// empty value clears a shortcut's hotkey but is rejected for the master. The radial trigger is
    /// checked before the empty test, and then voice, duplicates, master and availability in that
    /// order.
    /// </summary>
    string ValidateKey(string text, Shortcut? exclude)
    {
        if (vm.Settings.RadialOverlay.Enabled &&
            Hotkey.TryParse(text, out Hotkey parsed) &&
            VoiceHotkey.TryParse(vm.Settings.RadialOverlay.Trigger, out VoiceGesture radialGesture) &&
            VoiceHotkey.ConflictsWith(radialGesture, parsed)) return LocalizationService.Current["UI.2d968b292028"];
        if (string.IsNullOrWhiteSpace(text)) return exclude is null ? L["Master switch needs a hotkey."] : null!;
        if (!Hotkey.TryParse(text, out Hotkey key)) return L["Invalid hotkey. Use NumPad1, F1, or Ctrl+Alt+K."];
        if (voice?.Settings.Enabled == true &&
            VoiceHotkey.TryParse(voice.Settings.Hotkey, out VoiceGesture voiceGesture) &&
            VoiceHotkey.ConflictsWith(voiceGesture, key)) return LocalizationService.Current["UI.5722ab2482ca"];
        // Shortcut keys must be unique within the active profile; the master key must not match
        // any shortcut in any profile.
        IEnumerable<Shortcut> candidates = exclude is not null ? vm.Active.Shortcuts : vm.Profiles.SelectMany(p => p.Shortcuts);
        if (candidates.Any(s => !ReferenceEquals(s, exclude) && Hotkey.TryParse(s.Hotkey, out Hotkey other) && other == key))
            return L.Format("{0} is already assigned to another shortcut.", text);
        if (exclude is not null && Hotkey.TryParse(vm.Settings.MasterHotkey, out Hotkey master) && key == master)
            return L["This key belongs to the master switch."];
        if (!HotkeyService.IsAvailable(key)) return L["Windows or another application has reserved this hotkey."];
        return null!;
    }

    /// <summary>
    /// Reuses the shortcut editor in hotkey-only mode, validating as the master switch.
    /// </summary>
    void ChangeMaster(object sender, RoutedEventArgs e)
    {
        EditWindow editor = new(L["Master switch"], "", vm.Settings.MasterHotkey, key => ValidateKey(key, null), true);
        editor.Completed += saved =>
        {
            if (saved) vm.Settings.MasterHotkey = editor.HotkeyText;
            EditorHost.Content = null;
            SelectSection("Settings");
        };
        EditorHost.Content = editor;
        SelectSection("Editor");
    }

    void DuplicateShortcut(object sender, RoutedEventArgs e)
    {
        if (Item(sender) is { } shortcut) vm.Duplicate(shortcut);
    }

    /// <summary>
    /// Walks up from the clicked element to the first Border with a context menu, then gives the
    /// menu that card's data and opens it at the clicked element.
    /// </summary>
    void OpenShortcutMenu(object sender, RoutedEventArgs e)
    {
        for (var current = sender as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Border { ContextMenu: { } menu } card)
            {
                menu.DataContext = card.DataContext;
                menu.PlacementTarget = sender as UIElement;
                menu.IsOpen = true;
                return;
            }
        }
    }

    void ToggleShortcut(object sender, RoutedEventArgs e)
    {
        if (Item(sender) is { } shortcut) shortcut.Enabled = !shortcut.Enabled;
    }

    void ClearShortcut(object sender, RoutedEventArgs e)
    {
        if (Item(sender) is { } shortcut && Confirm("Clear this message text?")) shortcut.Text = "";
    }

    void DeleteShortcut(object sender, RoutedEventArgs e)
    {
        if (Item(sender) is { } shortcut && Confirm("Delete this shortcut?")) vm.Active.Shortcuts.Remove(shortcut);
    }

    void CreateProfile(object sender, RoutedEventArgs e)
    {
        var profile = Profile.Create(L["New profile"]);
        vm.Profiles.Add(profile);
        vm.Active = profile;
    }

    void DuplicateProfile(object sender, RoutedEventArgs e)
    {
        var profile = ProfileService.Copy(vm.Active);
        vm.Profiles.Add(profile);
        vm.Active = profile;
    }

    /// <summary>
    /// At least one profile must remain. The active profile is switched before removal so Active
    /// never points at a removed profile.
    /// </summary>
    void DeleteProfile(object sender, RoutedEventArgs e)
    {
        if (vm.Profiles.Count == 1)
        {
            vm.SetStatus("Keep at least one profile.");
            return;
        }
        if (!Confirm("Delete this profile and all its messages?")) return;
        var removed = vm.Active;
        vm.Active = vm.Profiles.First(x => !ReferenceEquals(x, removed));
        vm.Profiles.Remove(removed);
    }

    /// <summary>
    /// Serializes with the object's runtime type and the shared settings options; cancelling the
    /// dialog does nothing, and write failures become a status message.
    /// </summary>
    void Export(object data, string name)
    {
        SaveFileDialog dialog = new() { Filter = L["JSON files|*.json"], FileName = name };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(data, data.GetType(), SettingsService.Json));
            vm.SetStatus("Export complete.");
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            vm.SetStatus("Export failed. Check destination permissions.");
        }
    }

    void ExportProfile(object sender, RoutedEventArgs e) => Export(vm.Active, "FlameSending-profile.json");
    void ExportAll(object sender, RoutedEventArgs e) => Export(vm.Config, "FlameSending-settings.json");

    /// <summary>
    /// A file that fails to import leaves the profiles unchanged; a successful import becomes the
    /// active profile.
    /// </summary>
    void ImportProfile(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Filter = L["JSON files|*.json"] };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var profile = ProfileService.Import(dialog.FileName);
            vm.Profiles.Add(profile);
            vm.Active = profile;
            vm.SetStatus("Profile imported.");
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            vm.SetStatus("Invalid profile file. Nothing was imported.");
        }
    }

    /// <summary>
    /// Resets counters for all profiles, raises Stats so the dashboard redraws, and queues a save.
    /// </summary>
    void ResetStatistics(object sender, RoutedEventArgs e)
    {
        if (!Confirm("Reset statistics for all profiles?")) return;
        StatisticsService.Reset(vm.Config);
        vm.Changed(nameof(vm.Stats));
        vm.QueueSave();
    }

    void DragCard(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && Item(sender) is { } shortcut)
            DragDrop.DoDragDrop((DependencyObject)sender, shortcut, DragDropEffects.Move);
    }

    /// <summary>
    /// Moves the dragged card to the target's index; for example, dropping A onto C in A B C gives
    /// B C A.
    /// </summary>
    void CardDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(Shortcut)) is Shortcut dragged && Item(sender) is { } target && !ReferenceEquals(dragged, target))
            vm.Active.Shortcuts.Move(vm.Active.Shortcuts.IndexOf(dragged), vm.Active.Shortcuts.IndexOf(target));
    }

    /// <summary>
    /// Rebuilds the whole tray menu, listing every profile with the active one checked, and
    /// disposes the previous menu only after the new one is attached.
    /// </summary>
    void RefreshTray()
    {
        Forms.ContextMenuStrip menu = new();
        menu.Items.Add(L["Open ShuFlow"], null, (_, _) => ShowApp());
        menu.Items.Add(vm.Settings.Enabled ? L["Disable"] : L["Enable"], null, (_, _) => vm.Settings.Enabled = !vm.Settings.Enabled);
        Forms.ToolStripMenuItem profile = new(L["Profile"]);
        foreach (var p in vm.Profiles)
        {
            var item = new Forms.ToolStripMenuItem(p.Name) { Checked = p == vm.Active };
            item.Click += (_, _) => vm.Active = p;
            profile.DropDownItems.Add(item);
        }
        menu.Items.Add(profile);
        // Behaves like ExitApplication: a real exit rather than hiding to the tray.
        menu.Items.Add(L["Exit"], null, (_, _) => { exiting = true; Close(); });
        var old = tray.ContextMenuStrip;
        tray.ContextMenuStrip = menu;
        old?.Dispose();
    }

    void ShowApp()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// First close: cancel it, tear down, flush, save, then call Application.Shutdown. That closes
    /// the window again, and with `savedForExit` set this handler returns without cancelling.
    /// Closes that arrive during the save are cancelled, and a plain close with close-to-tray on
    /// just hides.
    /// </summary>
    async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (savedForExit) return;
        if (shuttingDown) { e.Cancel = true; return; }
        if (!exiting && vm.Settings.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        signInDialog?.Close();
        reminderWindow?.Close();
        library?.Dispose();
        library = null;
        LibraryHost.Content = null;
        radialSettings?.Dispose();
        radialSettings = null;
        RadialHost.Content = null;
        radial?.Dispose();
        radial = null;
        voiceWindow?.Dispose();
        voice?.Dispose();
        voice = null;
        accountTimer.Stop();
        AccountService.Current.Changed -= UpdateAccount;
        // Cancel must be set before the first await, because the closing event reads it as soon as
        // this handler yields.
        e.Cancel = true;
        shuttingDown = true;
        // Disables the window so nothing can be changed while the final flush and save are
        // awaited.
        IsEnabled = false;
        hotkeys?.Dispose();
        hotkeys = null;
        tray.Visible = false;
        tray.Dispose();
        await injection.FlushAsync();
        await vm.SaveAsync();
        savedForExit = true;
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Double-click on the title bar toggles maximize; a press with the left button drags the
    /// window.
    /// </summary>
    private void TitleDrag(object sender, MouseButtonEventArgs e) { if (e.ClickCount == 2) Maximize(sender, e); else if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    private void CopyDiagnostics(object sender, RoutedEventArgs e) => CopyDiagnosticSnapshot();

    /// <summary>
    /// The toast hides itself three seconds after being shown; the timer is stopped when the window
    /// closes.
    /// </summary>
    void ConfigureDiagnosticCopy()
    {
        DiagnosticsCopyButton.Visibility = Visibility.Visible;
        diagnosticToastTimer.Tick += (_, _) =>
        {
            diagnosticToastTimer.Stop();
            DiagnosticToast.Visibility = Visibility.Collapsed;
        };
        Closed += (_, _) => diagnosticToastTimer.Stop();
    }

    /// <summary>
    /// Collects the fields of the diagnostic report from the window, services and view model.
    /// Microphone detection only counts devices, and if enumeration throws it is reported as
    /// unknown.
    /// </summary>
    RcDiagnosticSnapshot DiagnosticSnapshot()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        string microphones;
        try { microphones = NAudio.Wave.WaveIn.DeviceCount > 0 ? "Yes (enumerated; capture permission not verified)" : "No"; }
        catch { microphones = "Unknown (enumeration unavailable)"; }
        // The process handle is disposed once the start time has been read.
        using var self = Process.GetCurrentProcess();
        return new(new DateTimeOffset(self.StartTime.ToUniversalTime()),
            AppVersion.Current, Environment.OSVersion.Version.ToString(),
            RuntimeInformation.ProcessArchitecture.ToString(), dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            InputPrivilegeDiagnostics.Integrity((uint)Environment.ProcessId, false),
            RcOfflineAccess.Current.HasAccess, vm.Settings.Enabled,
            hotkeys?.Paused ?? false, hotkeys?.DiagnosticHookInstalled ?? false,
            hotkeys?.DiagnosticPhysicalObserved ?? false,
            vm.Active.Shortcuts.Count(s => s.Enabled && s.Text.Length > 0 && Hotkey.TryParse(s.Hotkey, out _)),
            hotkeys?.RadialKey is not null, ValidateRadialKey(vm.Settings.RadialOverlay.Trigger) is null,
            vm.Settings.RadialOverlay.Enabled, voice is not null && hotkeys?.VoiceKey is not null,
            voice?.Engine.Ready == true ? "Running (ready)" : voice?.Engine.Loading == true
                ? "Starting (not yet ready)" : "Stopped / not ready", microphones,
            injection is not null) {
            VoiceWorker = voice?.Engine.WorkerDiagnostics,
            VoiceRuntime = voice?.Runtime.DiagnosticText(),
            UiLocale = LocalizationService.Current.Locale,
            RecognitionMode = voice?.Settings.Mode ?? "unknown",
            AuthAllowed = AccountService.Current.CanInsert,
            StorageLoaded = vm.StorageLoaded,
            StorageValid = vm.StorageValid,
            Migration = vm.MigrationState,
            LastSave = vm.LastStorageSave,
            PhraseCount = vm.Config.Profiles.Sum(p => p.Phrases.Count),
            FolderCount = vm.Config.Profiles.Sum(p => p.PhraseFolders.Count),
            BrokenReferences = vm.Config.Profiles.Sum(p => p.Shortcuts.Count(x =>
                x.PhraseId is not null && !p.Phrases.Any(f => f.Id == x.PhraseId))),
            UpdaterHealth = UpdateService.Current.DiagnosticHealth };
    }

    /// <summary>
    /// The disabled button is the guard against overlapping runs. The snapshot is taken on the UI
    /// thread, the report is built on the thread pool, and the clipboard write runs after the await
    /// on the UI context. The button is re-enabled in every outcome.
    /// </summary>
    async void CopyDiagnosticSnapshot()
    {
        if (!DiagnosticsCopyButton.IsEnabled) return; // Overlapping clicks cannot enqueue clipboard work.
        DiagnosticsCopyButton.IsEnabled = false;
        try
        {
            var snapshot = DiagnosticSnapshot();
            var report = await Task.Run(() => RcDiagnosticReport.Build(snapshot,
                Log.Folder, DateTimeOffset.UtcNow));
            bool copied = await RcDiagnosticCopy.TryAsync(report, diagnosticClipboardWrite);
            ShowDiagnosticToast(copied ? LocalizationService.Current["UI.cad5d7362a55"] : LocalizationService.Current["UI.8a47b256e677"]);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            ShowDiagnosticToast(LocalizationService.Current["UI.14d15847a556"]);
        }
        finally { DiagnosticsCopyButton.IsEnabled = true; }
    }

    /// <summary>
    /// Stopping before starting restarts the three-second countdown when toasts come in quick
    /// succession.
    /// </summary>
    void ShowDiagnosticToast(string text)
    {
        DiagnosticToastText.Text = text;
        DiagnosticToast.Visibility = Visibility.Visible;
        diagnosticToastTimer.Stop();
        diagnosticToastTimer.Start();
    }

    /// <summary>
    /// The sidebar goes compact when its height plus vertical margins is under 810 px.
    /// </summary>
    void SidebarSizeChanged(object sender, SizeChangedEventArgs e) => NavigationState.SetIsCompact((DependencyObject)sender, e.NewSize.Height + SidebarLayout.Margin.Top + SidebarLayout.Margin.Bottom < 810);
    /// <summary>
    /// Toggles the pause and refreshes the reminder, because pausing makes ReminderRunning false.
    /// </summary>
    private void Pause(object sender, RoutedEventArgs e)
    {
        if (hotkeys is null) return;
        hotkeys.Paused = !hotkeys.Paused;
        RefreshReminder();
        RefreshDashboard();
        vm.SetStatus(hotkeys.Paused ? "Hotkeys paused" : "Hotkeys resumed");
    }
    private void Navigate(object sender, RoutedEventArgs e)
    {
        var page = (string)((Button)sender).Tag;
        SelectSection(page);
    }
    /// <summary>
    /// Scrolling waits for Loaded priority so the Settings page has been laid out, and only happens
    /// if navigation actually landed there.
    /// </summary>
    void OpenHeroHotkeys(object sender, RoutedEventArgs e)
    {
        Navigate(sender, e);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (currentPage == "Settings") SettingsHotkeysCard.BringIntoView();
        });
    }
    /// <summary>
    /// Maps page names to localization keys; names without an entry, such as "Settings", are used
    /// as their own key.
    /// </summary>
    string SectionTitle(string page) => L[page switch { "Radial" => "Radial overlay", "Shortcuts" => "Quick Messages", "Home" => "Home", "Voice" => "Voice Input", "Editor" => "Edit shortcut", "Account" => "Account", "Library" => "UI.b4e3ca781c0e", _ => page }];
    public string CurrentSection => currentPage;
    string SectionDescription(string page) => L[page switch
    {
        "Home" => "Quick text. Local Voice Input. One workspace.",
        "Radial" => "Quick message selection through a circular menu",
        "Shortcuts" => "Save ready replies and use the messages you send most often.",
        "Voice" => "Local speech processing. Your microphone, your models, your workflow.",
        "Settings" => "Make ShuFlow work your way. Your settings are saved automatically.",
        "Profiles" => "Separate sets of messages and hotkeys for different tasks.",
        "Statistics" => "See the actual usage of your messages and hotkeys.",
        "About" => "A focused workspace for text and voice.",
        "Library" => "UI.1084c6367e0f",
        _ => ""
    }];
    /// <summary>
    /// Central page switch. The library and voice views are created lazily on first visit. Entering
    /// Account remembers and forces the hotkey pause, and leaving restores the remembered state.
    /// Each host's visibility is then set, the title and description updated, and the nav button
    /// marked, with Radial highlighting the Shortcuts button.
    /// </summary>
    public void SelectSection(string page)
    {
        if (page == "Library" && library is null)
        {
            library = new(vm, ValidateLibraryKey, InsertLibraryPhrase,
                () => { radial?.SettingsChanged(); radialSettings?.Refresh(); });
            LibraryHost.Content = library;
        }
        LibraryHost.Visibility = page == "Library" ? Visibility.Visible : Visibility.Collapsed;
        if (page == "Account" && currentPage != "Account")
        {
            accountPaused = hotkeys?.Paused == true;
            if (hotkeys is not null) hotkeys.Paused = true;
            RefreshReminder();
        }
        else if (currentPage == "Account" && page != "Account")
        {
            if (hotkeys is not null) hotkeys.Paused = accountPaused;
            RefreshReminder();
        }
        if (page == "Voice" && voiceWindow is null && voice is not null)
        {
            voiceWindow = new(voice);
            VoiceHost.Content = voiceWindow;
        }
        HomePage.Visibility = page == "Home" ? Visibility.Visible : Visibility.Collapsed;
        HomeVisualHeader.Visibility = page == "Home" ? Visibility.Visible : Visibility.Collapsed;
        TextPageHeader.Visibility = page == "Home" ? Visibility.Collapsed : Visibility.Visible;
        VoiceHost.Visibility = page == "Voice" ? Visibility.Visible : Visibility.Collapsed;
        AccountHost.Visibility = page == "Account" ? Visibility.Visible : Visibility.Collapsed;
        AdminHost.Visibility = page == "Admin" ? Visibility.Visible : Visibility.Collapsed;
        RadialHost.Visibility = page == "Radial" ? Visibility.Visible : Visibility.Collapsed;
        EditorHost.Visibility = page == "Editor" ? Visibility.Visible : Visibility.Collapsed;
        ShortcutsPage.Visibility = page == "Shortcuts" ? Visibility.Visible : Visibility.Collapsed;
        ProfilesPage.Visibility = page == "Profiles" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        StatisticsPage.Visibility = page == "Statistics" ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = page == "About" ? Visibility.Visible : Visibility.Collapsed;
        currentPage = page;
        PageTitle.Text = page == "Library" ? LocalizationService.Current["UI.b4e3ca781c0e"] : SectionTitle(page);
        PageDescription.Text = page == "Library" ? LocalizationService.Current["UI.1084c6367e0f"] : SectionDescription(page);
        PageTitle.FontSize = page == "Library" ? 26 : 34;
        if (TextPageHeader.Children[0] is FrameworkElement title) title.Visibility = page == "Library" ? Visibility.Collapsed : Visibility.Visible;
        foreach (var b in ShellNavigation.Children.OfType<Button>()) NavigationState.SetIsActive(b, (string)b.Tag == (page == "Radial" ? "Shortcuts" : page));
        // Fades content in from 0.65 to full opacity over 160 ms on every navigation.
        ContentArea.BeginAnimation(OpacityProperty, new DoubleAnimation(.65, 1, TimeSpan.FromMilliseconds(160)));
        RefreshDashboard();
        vm.Changed(nameof(vm.Stats));
        DiagnoseInput("Shell navigation");
    }
    /// <summary>
    /// Returns early when the named elements do not exist yet. Today's count is shown only if the
    /// stored day equals today's yyyy-MM-dd, otherwise 0. The most-used shortcut comes from all
    /// profiles, and "—" is shown when nothing has been used.
    /// </summary>
    void RefreshDashboard()
    {
        if (DashboardMessages is null) return;
        DashboardMessages.Text = L.Format("{0} messages · {1} enabled", vm.Active.Shortcuts.Count, vm.Active.Shortcuts.Count(s => s.Enabled));
        DashboardVoice.Text = voice is null ? "—" : voice.Availability + " · " + voice.Settings.Model + " · " + voice.Settings.Hotkey;
        DashboardAccess.Text = AccountService.Current.Status;
        ProgramSwitch.Content = vm.Settings.Enabled ? "ShuFlow ON" : "ShuFlow OFF";
        RuntimeStatus.Text = L[!vm.Settings.Enabled ? "ShuFlow is off" : hotkeys?.Paused == true ? "ShuFlow is paused" : "ShuFlow is on"];
        SidebarRuntime.Text = RuntimeStatus.Text;
        StatsTotal.Text = vm.Config.TotalSends.ToString("N0");
        StatsToday.Text = (vm.Config.Today == DateTime.Today.ToString("yyyy-MM-dd") ? vm.Config.TodaySends : 0).ToString("N0");
        StatsMost.Text = vm.Profiles.SelectMany(p => p.Shortcuts).Where(s => s.Uses > 0).OrderByDescending(s => s.Uses).FirstOrDefault()?.Name ?? "—";
    }
    /// <summary>
    /// Replaces the view model after an account switch. Everything built on the old one is
    /// disposed, with its settings handler detached first. Voice and radial are recreated and
    /// reattached to the surviving hotkey hook, and the handlers from the constructor are rewired
    /// to the new instance. The hook's capture callback reads the fields, so it follows the new
    /// views without rewiring.
    /// </summary>
    void ReloadAccountProfile()
    {
        library?.Dispose();
        library = null;
        LibraryHost.Content = null;
        libraryTarget = null;
        // Clearing the target and bumping the generation discards any capture still in flight from
        // the old session.
        ++targetGeneration;
        radialSettings?.Dispose();
        radialSettings = null;
        RadialHost.Content = null;
        radial?.Dispose();
        radial = null;
        vm.Settings.PropertyChanged -= SettingsChanged;
        vm.Dispose();
        voiceWindow?.Dispose();
        voiceWindow = null;
        VoiceHost.Content = null;
        voice?.Dispose();
        vm = new();
        DataContext = vm;
        // Recreated as at launch: radial is attached after voice and hotkeys and before
        // ApplyAccent and RefreshTray.
        voice = new(() => vm.Config, () => ReminderRunning, injection);
        voice.Delivered += (text, recording, processing) => vm.RecordSavedTime("Voice", text, recording, processing);
        if (hotkeys is not null) hotkeys.VoiceKey = voice.Hotkey.Handle;
        radial = new(() => vm.Config,
            () => ReminderRunning && AccountService.Current.CanInsert,
            SendQuickMessageAsync, key => vm.SetStatus(key), text => ValidateRadialKey(text) is null);
        if (hotkeys is not null) hotkeys.RadialKey = radial.Handle;
        vm.Settings.PropertyChanged += SettingsChanged;
        vm.Profiles.CollectionChanged += (_, _) => RefreshTray();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Active))
            {
                radial?.SettingsChanged();
                RefreshTray();
                CheckConflicts();
                RefreshDashboard();
            }
            if (e.PropertyName == nameof(vm.Stats)) RefreshDashboard();
        };
        AdminHost.Content = null;
        ApplyAccent();
        RefreshTray();
        UpdateAccount();
        SelectSection("Home");
        DiagnoseInput("Post-account reload");
    }

    /// <summary>
    /// When the window loses focus, the target is cleared and, after 60 ms, the foreground window
    /// is captured for library inserts. The result is stored only if the window is still inactive
    /// and no newer deactivation, reload or close has bumped the generation meanwhile.
    /// </summary>
    void ConfigureLibraryTarget()
    {
        Deactivated += async (_, _) =>
        {
            var generation = ++targetGeneration;
            libraryTarget = null;
            await Task.Delay(60);
            // Skips the capture if focus came back quickly or the app is closing.
            if (IsActive || shuttingDown || savedForExit) return;
            var target = await VoiceTarget.CaptureAsync(Native.GetForegroundWindow());
            if (generation == targetGeneration && !IsActive) libraryTarget = target;
        };
        Closed += (_, _) =>
        {
            ++targetGeneration;
            libraryTarget = null;
            library?.Dispose();
        };
    }

    /// <summary>
    /// True only when no update is required, the master switch is on, the hook exists and is not
    /// paused, and shutdown has not started; every send path checks it.
    /// </summary>
    bool ReminderRunning => !UpdateService.Current.Required && vm.Settings.Enabled && hotkeys is not null && !hotkeys.Paused && !shuttingDown && !savedForExit;
    /// <summary>
    /// Shorthand for the current localization service used throughout this window.
    /// </summary>
    static LocalizationService L => LocalizationService.Current;
    /// <summary>Model downloads follow only absolute https redirects without user info.</summary>
    public static bool ValidUpdateUrl(string url) => AppRelease.IsHttps(url);
}
