using System;
using System.Windows;

namespace TerminalManager.Views;

/// <summary>
/// Whether the editors may take new secrets right now, and if not, why and whether the
/// person can set up a master password from the editor.
/// </summary>
public sealed class SecretEditorPolicy
{
    /// <summary>Secrets may be typed and stored (no database, a PAM gateway, or an unlocked vault).</summary>
    public static readonly SecretEditorPolicy Open = new(true, "", null);

    /// <summary>True where secrets may be typed and saved.</summary>
    public bool Allowed { get; }

    /// <summary>Why secrets cannot be saved, in English (callers translate it); empty when allowed.</summary>
    public string Hint { get; }

    /// <summary>Runs the master-password setup owned by the editor window; null where it is not offered.</summary>
    public Func<Window, bool>? SetUp { get; }

    /// <summary>Whether the editor offers to set a master password.</summary>
    public bool OffersSetup => SetUp != null;

    private SecretEditorPolicy(bool allowed, string hint, Func<Window, bool>? setUp)
    {
        Allowed = allowed;
        Hint = hint;
        SetUp = setUp;
    }

    /// <summary>
    /// The policy for a database. With a vault, secrets are sealed under the master key, so they
    /// are allowed only while the key is loaded. Without one, no secret is stored; the setup is
    /// offered to whoever may set the master password (the owner of a hosted database, an admin
    /// elsewhere), and only while the database server is reachable.
    /// </summary>
    public static SecretEditorPolicy Decide(bool masterKeyLoaded, bool isCloud, bool vaultOn,
        bool isCloudOwner, bool isAdmin, bool offline, Func<Window, bool> setUp)
    {
        if (vaultOn)
            return masterKeyLoaded
                ? Open
                : new SecretEditorPolicy(false,
                    "Passwords cannot be saved while the vault is locked. Unlock it with the master password first.", null);
        bool maySet = isCloud ? isCloudOwner : isAdmin;
        if (!maySet)
            return new SecretEditorPolicy(false, MasterPasswordSetup.OwnerHintText(isCloud), null);
        if (offline)
            return new SecretEditorPolicy(false,
                "Passwords are saved only after a master password is set. The master password can only be set up or changed while the database server is reachable.", null);
        return new SecretEditorPolicy(false,
            "Passwords are saved only after a master password is set. Set one to store passwords in this database.", setUp);
    }
}
