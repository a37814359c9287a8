/*
 * Code-behind for the account window. It shows status, server and last error from the shared
 * AccountService, and runs sign-in, registration, logout, refresh, Telegram linking, renewal
 * changes and password reset through that service. Each of these operations goes through Work,
 * which disables the window, reports busy state and turns exceptions into a message. Sign-in,
 * logout and offline activation first await the optional BeforeAccountChange hook, then raise
 * AccountChanged and refresh the labels. An offline access panel is built in code; it shows the
 * device id and activates a pasted code through RcOfflineAccess.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FlameSending.Services;
using FlameSending.Shared;

namespace FlameSending.Views;

public partial class AccountWindow
{
    /// <summary>
    /// Awaited before sign-in, logout and offline activation change the account; null skips it, and
    /// an exception from it aborts the operation and is shown by Work.
    /// </summary>
    public Func<Task>? BeforeAccountChange { get; set; }

    /// <summary>
    /// Read on each access, so the window uses whatever instance AccountService.Current holds at
    /// that moment.
    /// </summary>
    private AccountService Service => AccountService.Current;

    /// <summary>
    /// Initializes the view after the XAML form is loaded.
    /// </summary>
    public AccountWindow()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates RcTestAccessHost that the panel is added
        // to.
        InitializeRcTestAccess();
        Update();
    }

    /// <summary>
    /// Updates visible values returned by AccountService into visual components.
    /// </summary>
    private void Update()
    {
        Status.Text = Service.Status;
        ServerLabel.Text = Service.ServerUrl;
        Message.Text = Service.LastError;
    }

    /// <summary>
    /// Runs an operation and shows any error in the message area.
    /// </summary>
    private async Task Work(Func<Task> action)
    {
        // Disabling the whole window blocks a second click while the task runs; finally re-enables
        // it even after an error.
        IsEnabled = false;
        BusyChanged?.Invoke(true);
        // HttpRequestException and TaskCanceledException get one fixed localized message; any
        // other exception's text is passed through LocalizeKnown.
        try { await action(); }
        catch (Exception ex) { Message.Text = ex is HttpRequestException or TaskCanceledException ? LocalizationService.Current["UI.d6718fade953"] : LocalizationService.Current.LocalizeKnown(ex.Message); }
        finally { IsEnabled = true; BusyChanged?.Invoke(false); }
    }
    /// <summary>
    /// Raised with true when Work starts and with false when it ends, including after a failure.
    /// </summary>
    public event Action<bool>? BusyChanged;

    /// <summary>
    /// Handles the Click event of the SignIn.
    /// </summary>
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    /// <param name="e">
    /// The event data associated with the event.
    /// </param>
    private async void SignIn(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        // Awaited before LoginAsync, so the hook runs while the previous account is still in
        // place.
        if (BeforeAccountChange is not null) await BeforeAccountChange();
        await Service.LoginAsync(Login.Text, Password.Password);
        // The password boxes are cleared only after a successful login; on failure Work leaves
        // them as typed and shows the error.
        Password.Clear(); Repeat.Clear();
        // If migration is possible the user is asked; declining or closing the dialog (ShowDialog
        // not true) claims the data without migration, as does the case where migration is not
        // possible.
        if (LocalAccountData.CanMigrate && new ConfirmationWindow(LocalizationService.Current["UI.d1e1b2903d68"]) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            LocalAccountData.Migrate();
        else LocalAccountData.ClaimWithoutMigration();
        AccountChanged?.Invoke();
        Update();
    });

    /// <summary>
    /// Handles the Click event of the Register.
    /// </summary>
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    /// <param name="e">
    /// The event data associated with the event.
    /// </param>
    private async void Register(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        // Registration does not sign in or raise AccountChanged; on success it only shows a
        // confirmation message.
        await Service.RegisterAsync(Login.Text, Password.Password, Repeat.Password);
        Message.Text = LocalizationService.Current["UI.1f57393c0b8e"];
    });

    /// <summary>
    /// Handles the Click event of the Logout.
    /// </summary>
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    /// <param name="e">
    /// The event data associated with the event.
    /// </param>
    private async void Logout(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        if (BeforeAccountChange is not null) await BeforeAccountChange();
        await Service.LogoutAsync(); AccountChanged?.Invoke(); Update();
    });

    /// <summary>
    /// Handles the Click event of the Refresh.
    /// </summary>
    /// <param name="sender">
    /// The source of the event.
    /// </param>
    /// <param name="e">
    /// The event data associated with the event.
    /// </param>
    private async void Refresh(object sender, RoutedEventArgs e) => await Work(async () => { await Service.RefreshAsync(); Update(); });
    private async void LinkTelegram(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        // The response must hold a string url property; GetProperty throws if it is missing, and
        // Work then shows that error.
        var link = await Service.Request<JsonElement>("api/telegram-link", new { }, true);
        Link.Text = link.GetProperty("url").GetString(); Message.Text = LocalizationService.Current["UI.13aed1ce897a"];
    });
    private async void CancelRenewal(object sender, RoutedEventArgs e) => await Renewal(true);
    private async void EnableRenewal(object sender, RoutedEventArgs e) => await Renewal(false);
    /// <summary>
    /// Shared by both renewal buttons: cancel true sends a cancel request and false an enable
    /// request, and the same message is shown either way.
    /// </summary>
    private Task Renewal(bool cancel) => Work(async () =>
    {
        await Service.Request<JsonElement>("api/renewal", new RenewalChange(cancel), true);
        Message.Text = LocalizationService.Current["UI.3ecd2d50dc32"];
    });
    private async void Reset(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        // The code is trimmed but the passwords are sent as typed; the fields are cleared only
        // after the request succeeds.
        await Service.Request<JsonElement>("api/reset", new ResetPassword(ResetCode.Text.Trim(), NewPassword.Password, NewPasswordRepeat.Password), false);
        ResetCode.Clear(); NewPassword.Clear(); NewPasswordRepeat.Clear(); Message.Text = LocalizationService.Current["UI.db9b15f216c5"];
    });

    private void InitializeRcTestAccess()
    {
        // Initialize runs before DeviceId is read into the read-only box and the copy handler.
        var access = RcOfflineAccess.Current;
        access.Initialize();

        var show = new Button { Content = LocalizationService.Current["UI.3394f57ab3bd"], HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var content = new StackPanel { Visibility = System.Windows.Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 12) };
        content.Children.Add(new TextBlock
        {
            Text = LocalizationService.Current["UI.04118f360f37"],
            TextWrapping = TextWrapping.Wrap
        });
        var id = new TextBox { Text = access.DeviceId, IsReadOnly = true, Height = 40, MinHeight = 0, Padding = new Thickness(12, 6, 12, 6), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        content.Children.Add(id);
        var copy = new Button { Content = LocalizationService.Current["Copy result"], HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        copy.Click += (_, _) =>
        {
            // Clipboard access can throw if another process holds the clipboard; any failure shows
            // a message instead of propagating.
            try { System.Windows.Clipboard.SetText(access.DeviceId); Message.Text = LocalizationService.Current["UI.bf56aeecadc8"]; }
            catch { Message.Text = LocalizationService.Current["UI.add40d21f83b"]; }
        };
        content.Children.Add(copy);
        content.Children.Add(new TextBlock { Text = LocalizationService.Current["UI.340657218678"], Margin = new Thickness(0, 8, 0, 0) });
        var code = new TextBox { MaxLength = 2048, TextWrapping = System.Windows.TextWrapping.Wrap, Height = 76, MinHeight = 0, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        // Shared by Cancel and Escape: it clears the pasted code, collapses the panel and shows a
        // message.
        void Hide()
        {
            code.Clear();
            content.Visibility = System.Windows.Visibility.Collapsed;
            Message.Text = LocalizationService.Current["UI.2277aa6fe167"];
        }
        content.Children.Add(code);
        var activate = new Button { Content = LocalizationService.Current["UI.15fc037dc04b"] };
        var cancel = new Button { Content = LocalizationService.Current["Cancel"] };
        activate.Click += async (_, _) => await Work(async () =>
        {
            // Validate runs before the hook and Activate, so if it throws, neither of them runs
            // and the current account is left as it is.
            access.Validate(code.Text);
            if (BeforeAccountChange is not null) await BeforeAccountChange();
            access.Activate(code.Text);
            code.Clear();
            AccountChanged?.Invoke();
            Update();
        });
        cancel.Click += (_, _) => Hide();
        // PreviewKeyDown on the panel catches Escape from any child, such as the code box; setting
        // Handled stops further routing.
        content.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Escape)
                return;
            Hide();
            e.Handled = true;
        };
        var actions = new WrapPanel();
        actions.Children.Add(activate);
        actions.Children.Add(cancel);
        content.Children.Add(actions);
        show.Click += (_, _) =>
        {
            // Toggles visibility and clears the code either way, so the panel always reopens
            // empty.
            content.Visibility = content.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            code.Clear();
        };
        RcTestAccessHost.Children.Add(show);
        RcTestAccessHost.Children.Add(content);
    }

    /// <summary>
    /// Raised after sign-in, logout or offline activation succeed, just before the labels are
    /// refreshed.
    /// </summary>
    public event Action? AccountChanged;
}
