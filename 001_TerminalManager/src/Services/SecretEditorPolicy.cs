using System.Windows;

namespace TerminalManager.Services;

/// <summary>
/// Whether an editor may take new saved secrets (passwords, keys, passphrases) for the current
/// database, and when it may not, why and what the person can do: a database without a master
/// password keeps no secrets, and a locked vault cannot seal one. Hint is an English text the
/// editor localizes.
/// </summary>
public sealed class SecretEditorPolicy
{
    /// <summary>Secrets are saved as usual (vault unlocked, or a store with no vault rule of its own).</summary>
    public static readonly SecretEditorPolicy Open = new(true, "", false, null);

    private const string NoVaultHint =
        "This database has no master password yet, so passwords are not saved in it - you type them each time you connect.";
    private const string NoCloudVaultHint =
        "This cloud database has no master password yet, so passwords are not saved in it - you type them each time you connect.";

    private SecretEditorPolicy(bool allowed, string hint, bool offersSetup, Func<Window, bool>? setUp)
    {
        Allowed = allowed;
        Hint = hint;
        OffersSetup = offersSetup;
        SetUp = setUp;
    }

    /// <summary>New secrets may be saved.</summary>
    public bool Allowed { get; }

    /// <summary>Why they may not (empty when they may).</summary>
    public string Hint { get; }

    /// <summary>The editor offers to set up a master password here.</summary>
    public bool OffersSetup { get; }

    /// <summary>Sets up the master password from the editor (true once one exists); null when not offered.</summary>
    public Func<Window, bool>? SetUp { get; }

    /// <summary>
    /// The policy for the state given: an unlocked vault allows secrets; a locked one asks for the
    /// master password; a database without one offers to set it up to whoever may (the owner of
    /// a cloud database, an administrator elsewhere), never while offline.
    /// </summary>
    public static SecretEditorPolicy Decide(bool keyLoaded, bool isCloud, bool vaultOn, bool isCloudOwner,
        bool isAdmin, bool offline, Func<Window, bool> setUp)
    {
        if (vaultOn)
            return keyLoaded ? Open : new SecretEditorPolicy(false, CryptoService.LockedVaultSaveText, false, null);
        bool mayConfigure = (isCloud ? isCloudOwner : isAdmin) && !offline;
        return new SecretEditorPolicy(false, isCloud ? NoCloudVaultHint : NoVaultHint,
            mayConfigure, mayConfigure ? setUp : null);
    }
}
