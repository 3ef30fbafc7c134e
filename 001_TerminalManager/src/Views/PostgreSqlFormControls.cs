/*
 * Moves values between the six PostgreSQL editor controls and a PostgreSqlConnectionForm in both
 * directions. Read copies the text fields and the password, then derives the encryption mode from
 * the selected item's string Tag. Write copies every field back and selects the encryption item by
 * the enum's numeric value.
 */
using System.Windows.Controls;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>Reads/writes the PostgreSQL editor controls.</summary>
internal sealed class PostgreSqlFormControls
{
    private readonly TextBox _host, _port, _database, _username;
    private readonly PasswordBox _password;
    private readonly ComboBox _encryption;

    public PostgreSqlFormControls(TextBox host, TextBox port, TextBox database, TextBox username,
        PasswordBox password, ComboBox encryption)
    {
        _host = host; _port = port; _database = database; _username = username;
        _password = password; _encryption = encryption;
    }

    public PostgreSqlConnectionForm Read(PostgreSqlConnectionForm? basis = null)
    {
        // When a basis is passed, that same object is filled and returned, so fields not covered
        // here keep their values.
        var form = basis ?? new PostgreSqlConnectionForm();
        form.Host = _host.Text;
        form.Port = _port.Text;
        form.Database = _database.Text;
        form.Username = _username.Text;
        form.Password = _password.Password;
        form.Encryption = SelectedEncryption();
        return form;
    }

    public void Write(PostgreSqlConnectionForm form)
    {
        _host.Text = form.Host;
        _port.Text = form.Port;
        _database.Text = form.Database;
        _username.Text = form.Username;
        _password.Password = form.Password;
        // The cast makes the item order in the combo box match the enum's numeric values.
        _encryption.SelectedIndex = (int)form.Encryption;
    }

    /// <summary>
    /// No selection, a Tag that is not a string, or a name that does not parse all fall back to
    /// VerifyFull.
    /// </summary>
    private PostgreSqlEncryption SelectedEncryption()
        => Enum.TryParse<PostgreSqlEncryption>((_encryption.SelectedItem as ComboBoxItem)?.Tag as string, out var e)
            ? e : PostgreSqlEncryption.VerifyFull;
}
