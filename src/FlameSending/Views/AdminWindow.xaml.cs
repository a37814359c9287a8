/*
 * Admin panel control that reads an overview summary and a table for the current section from
 * admin API routes through AccountService.Current, and sends account, subscription, refund and
 * session changes back. The section comes from the constructor or from a navigation button's Tag,
 * and Load runs on Loaded, on navigation and on refresh. Every server call goes through Work,
 * which disables the control while the call runs and shows any exception text in Message. The
 * loading flag stops the selection events that fire while Load rebinds the grid from fetching
 * sessions. Otherwise, selecting a row loads that user's sessions into the second grid, and the
 * revoke actions act on that grid's selection.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FlameSending.Services;
using FlameSending.Shared;

namespace FlameSending.Views;

public partial class AdminWindow : UserControl
{
    /// <summary>
    /// Current section name, used directly in the request route, except that "shared" reads the
    /// users list and filters it.
    /// </summary>
    private string page;
    /// <summary>
    /// True only while Load runs, so SelectRow ignores selection changes caused by swapping
    /// ItemsSource.
    /// </summary>
    private bool loading;

    public AdminWindow(string section)
    {
        InitializeComponent(); page = section;
        Loaded += async (_, _) => await Load();
    }

    private AccountService Service => AccountService.Current;

    /// <summary>
    /// Turns a JSON array of objects into a DataView, adding each property name as a column the
    /// first time any object has it, so rows read before that column appeared hold DBNull there.
    /// </summary>
    private static System.Data.DataView Table(JsonElement array)
    {
        var table = new System.Data.DataTable();
        foreach (var e in array.EnumerateArray())
        {
            foreach (var p in e.EnumerateObject())
                if (!table.Columns.Contains(p.Name)) table.Columns.Add(p.Name);
            var r = table.NewRow();
            // Positive numbers in the listed fields are read as Unix seconds and shown in the
            // universal sortable "u" format; zero stays "0", and other fields and non-numbers keep
            // their JSON text.
            foreach (var p in e.EnumerateObject()) r[p.Name] = p.Value.ValueKind == JsonValueKind.Number && new[]{"at","created","last_login","last_seen","expires","manual_until","paid_until","period_start","period_end","paid_at"}.Contains(p.Name) && p.Value.GetInt64()>0 ? DateTimeOffset.FromUnixTimeSeconds(p.Value.GetInt64()).ToString("u") : p.Value.ToString();
            table.Rows.Add(r);
        }
        return table.DefaultView;
    }

    /// <summary>
    /// Text of one column in the selected grid row, or empty when nothing is selected, the column
    /// is missing or the cell is DBNull.
    /// </summary>
    private string Selected(string key) => Rows.SelectedItem is System.Data.DataRowView v && v.Row.Table.Columns.Contains(key) ? Convert.ToString(v[key]) ?? "" : "";
    /// <summary>
    /// Uses the user_id column when it has text, otherwise the row's id column; empty if neither
    /// has a value.
    /// </summary>
    private string UserId => Selected("user_id").Length>0 ? Selected("user_id") : Selected("id");

    /// <summary>
    /// Disables the whole control, including its buttons, while the action runs, and re-enables it
    /// in finally even when the action throws; a failure only shows its message.
    /// </summary>
    private async Task Work(System.Func<Task> action)
    {
        try { IsEnabled = false; await action(); }
        catch (Exception ex) { Message.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    private Task Load() => Work(async () =>
    {
        loading = true;
        try
        {
            // A missing summary property makes GetProperty throw, which Work turns into a message
            // before the grid is touched.
            var summary = await Service.Request<JsonElement>("api/admin/overview");
            Summary.Text = LocalizationService.Current.Format(
                "Accounts: {0} • Buyers: {1} • Payments: {2} • Stars: {3} • Active: {4} • Expired: {5}",
                summary.GetProperty("users"), summary.GetProperty("buyers"), summary.GetProperty("payments"),
                summary.GetProperty("stars"), summary.GetProperty("active"), summary.GetProperty("expired"));
            // Only users and shared send the search box text, escaped for the query string; other
            // sections request api/admin/{page} as is.
            var rows = await Service.Request<JsonElement>($"api/admin/{(page=="shared"?"users":page)}{(page is "users" or "shared" ? "?search="+Uri.EscapeDataString(Search.Text):"")}");
            var view = Table(rows);
            // The filter applies only when a role column came back; otherwise every returned user
            // is shown.
            if (page == "shared" && view.Table.Columns.Contains("role")) view.RowFilter = "role = 'Shared'";
            Rows.ItemsSource = view;
            // Sessions from the previous selection are cleared because the grid rows were
            // replaced.
            Sessions.ItemsSource = null;
            Message.Text = LocalizationService.Current["UI.e7eaddd1543e"];
        }
        finally { loading = false; }
    });

    /// <summary>
    /// The clicked button's Tag must hold the section name as a string.
    /// </summary>
    private async void Navigate(object sender, RoutedEventArgs e) { page = (string)((Button)sender).Tag; await Load(); }
    private async void Refresh(object sender, RoutedEventArgs e) => await Load();

    private async void SelectRow(object sender, SelectionChangedEventArgs e)
    {
        // Skipped during Load, on the audit section and when the row has no user id.
        if (loading || page == "audit" || string.IsNullOrEmpty(UserId)) return;
        // The id is copied before the request so a later selection change cannot alter it.
        var id = UserId;
        await Work(async () => Sessions.ItemsSource = Table(await Service.Request<JsonElement>($"api/admin/sessions?userId={Uri.EscapeDataString(id)}")));
    }

    private Task Change(string route, object data) => Work(async () => { await Service.Request<JsonElement>($"api/admin/{route}", data); Message.Text = LocalizationService.Current["UI.0f8daa711b6d"]; });
    /// <summary>
    /// Refuses to send when the selected row's id is not a GUID, throwing into Work so the
    /// localized message is shown; otherwise it sends to api/admin/users/{id}/{route} with PUT.
    /// </summary>
    private Task UserChange(string route, object data) => Work(async () => { if (!Guid.TryParse(UserId, out _)) throw new InvalidOperationException(LocalizationService.Current["UI.a468c39d314c"]); await Service.Request<JsonElement>($"api/admin/users/{UserId}/{route}", data, true, HttpMethod.Put); Message.Text = LocalizationService.Current["UI.596a2955dfd3"]; });
    /// <summary>
    /// The picked day plus one, as UTC midnight, becomes expiresAt, so picking day D expires at
    /// 00:00 UTC of D+1; nothing is sent without a date.
    /// </summary>
    private async void Grant(object sender, RoutedEventArgs e) { if (!Until.SelectedDate.HasValue) { Message.Text = LocalizationService.Current["UI.c3691eaa4239"]; return; } await UserChange("subscription", new { expiresAt = new DateTimeOffset(DateTime.SpecifyKind(Until.SelectedDate.Value.Date.AddDays(1), DateTimeKind.Utc)), reason = Reason.Text }); }
    /// <summary>
    /// The button's Tag holds the number of days as text, parsed with int.Parse.
    /// </summary>
    private async void AddDays(object sender, RoutedEventArgs e) => await UserChange("subscription", new { addDays = int.Parse((string)((Button)sender).Tag), reason = Reason.Text });
    private async void RemoveSubscription(object sender, RoutedEventArgs e) { if (new ConfirmationWindow(LocalizationService.Current["UI.4d712e86c437"]){Owner = Window.GetWindow(this)}.ShowDialog() == true) await UserChange("subscription", new { reason = Reason.Text }); }
    /// <summary>
    /// The password box is cleared after the call even when it fails, because Work catches the
    /// error.
    /// </summary>
    private async void CreateUser(object sender, RoutedEventArgs e) { await Change("users", new { username = NewUsername.Text, password = SharedPassword.Password }); SharedPassword.Clear(); }
    private async void Block(object sender, RoutedEventArgs e) => await UserChange("block", new { isBlocked = true, reason = Reason.Text });
    private async void Unblock(object sender, RoutedEventArgs e) => await UserChange("block", new { isBlocked = false, reason = Reason.Text });
    private async void Password(object sender, RoutedEventArgs e) { if (new ConfirmationWindow(LocalizationService.Current["UI.924634b32013"]){Owner = Window.GetWindow(this)}.ShowDialog() != true) return; await UserChange("password", new { password = SharedPassword.Password }); SharedPassword.Clear(); }
    /// <summary>
    /// Needs a charge value in the selected row and returns silently without one; the charge id is
    /// escaped into the refund route.
    /// </summary>
    private async void Refund(object sender, RoutedEventArgs e) { var charge = Selected("charge"); if (charge.Length == 0) return; if (new ConfirmationWindow(LocalizationService.Current["UI.086195a4dcd2"]){Owner = Window.GetWindow(this)}.ShowDialog() == true) await Change("refund/" + Uri.EscapeDataString(charge), new { }); }
    private async void Revoke(object sender, RoutedEventArgs e) => await RevokeSelected("revoke");
    private async void RevokeDevice(object sender, RoutedEventArgs e) => await RevokeSelected("revoke-device");
    /// <summary>
    /// Uses the id of the row selected in the sessions grid; with no selection nothing is sent.
    /// </summary>
    private Task RevokeSelected(string path) => Sessions.SelectedItem is System.Data.DataRowView v ? Change(path, new SessionRevoke(Convert.ToString(v["id"]))) : Task.CompletedTask;
}
