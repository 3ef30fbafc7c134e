/*
 * Tests a PostgreSQL connection string off the UI thread and reports the outcome in a status
 * TextBlock. While the test runs, the optional button is disabled and the wait cursor is shown.
 * The status colour comes from theme brush keys: muted, then success or danger.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>Shared "Test connection" behaviour for the PostgreSQL connection editor.</summary>
internal static class PostgreSqlConnectionProbe
{
    public static async Task RunAsync(string connectionString, TextBlock status, Button? button = null)
    {
        // A disabled button means a test is already running, so a repeated click returns without
        // starting a second one.
        if (button is not null && !button.IsEnabled) return;
        if (button is not null) button.IsEnabled = false;
        // SetResourceReference keeps the colour tied to the theme resource, so it follows later
        // theme changes.
        status.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        status.Text = LocalizationService.T("Testing…");
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Opening the connection runs on the thread pool. The await resumes on the UI thread,
            // which lets the status and cursor be updated afterwards.
            var server = await Task.Run(() =>
            {
                using var con = new Npgsql.NpgsqlConnection(
                    PostgreSqlExecutor.HardenConnectionString(connectionString));
                try { con.Open(); }
                catch (Exception ex) when (PostgreSqlExecutor.IsTlsTrustFailure(ex))
                {
                    // TLS trust failures are rethrown as the executor's dedicated exception, so
                    // its message reaches the status line below.
                    throw PostgreSqlExecutor.TlsTrustFailure(ex, "the tested server");
                }
                return con.PostgreSqlVersion.ToString();
            });
            status.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Success");
            status.Text = "✓ " + LocalizationService.T("Connected — PostgreSQL {0}", server);
        }
        catch (Exception ex)
        {
            status.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
            status.Text = LocalizationService.T(ex.Message);
        }
        finally
        {
            // This runs on both success and failure, so the cursor and button are always restored.
            Mouse.OverrideCursor = null;
            if (button is not null) button.IsEnabled = true;
        }
    }
}
