using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Which prompt the program may show about the master password.
/// </summary>
public enum MasterPasswordPromptKind
{
    /// <summary>Nothing to show.</summary>
    None,

    /// <summary>Ask once whether to protect the passwords with a master password.</summary>
    AskOwner,

    /// <summary>The owner: the master password is off and can be turned on.</summary>
    Owner,

    /// <summary>The owner, while offline.</summary>
    OwnerOffline,
}

/// <summary>Which prompt fits a situation; split from the window so each case is a test.</summary>
public static class MasterPasswordPrompt
{
    /// <summary>
    /// What to show for the situation the window reads from the live process.
    /// </summary>
    public static MasterPasswordPromptKind Decide(
        MasterPasswordPromptMode mode, MasterPasswordVault vault,
        bool isOwner, bool offline, bool askedBefore) => (mode, vault, isOwner, askedBefore) switch
    {
        // The PAM gateway is never asked.
        (MasterPasswordPromptMode.Pam, _, _, _) => MasterPasswordPromptKind.None,

        // Only a vault known to be off is asked about; one whose state could not be read is not.
        (_, not MasterPasswordVault.Off, _, _) => MasterPasswordPromptKind.None,

        (_, _, true, _) when offline => MasterPasswordPromptKind.OwnerOffline,
        (_, _, true, _) => MasterPasswordPromptKind.Owner,

        // Everyone else is asked at most once.
        (_, _, false, false) => MasterPasswordPromptKind.AskOwner,
        _ => MasterPasswordPromptKind.None,
    };

    /// <summary>Which kind of connected database the process is running against.</summary>
    public static MasterPasswordPromptMode ModeOf(bool isPamGateway, bool isBraromexCloud, bool isCloud) =>
        isPamGateway ? MasterPasswordPromptMode.Pam
        : isBraromexCloud ? MasterPasswordPromptMode.Cloud
        : isCloud ? MasterPasswordPromptMode.PostgreSql
        : MasterPasswordPromptMode.Local;

    /// <summary>
    /// Who counts as the owner: for a local profile the cloud owner, otherwise an administrator.
    /// </summary>
    public static bool IsOwner(MasterPasswordPromptMode mode, AppUser? user) =>
        user is not null && (mode == MasterPasswordPromptMode.Local
            ? user.IsCloudOwner
            : user.IsAdmin);

    /// <summary>Whether this profile has already been asked; the key differs per mode.</summary>
    public static bool AskedBefore(MasterPasswordPromptMode mode, AppSettings s) => mode switch
    {
        MasterPasswordPromptMode.Local => s.MasterPasswordAskOwnerShown,
        MasterPasswordPromptMode.PostgreSql or MasterPasswordPromptMode.Cloud =>
            MasterPasswordAskKey.Shown(s),
        _ => false,
    };

    /// <summary>Records that the profile has been asked; the key differs per mode.</summary>
    public static void MarkAsked(MasterPasswordPromptMode mode, AppSettings s)
    {
        switch (mode)
        {
            case MasterPasswordPromptMode.Local:
                s.MasterPasswordAskOwnerShown = true;
                break;
            case MasterPasswordPromptMode.PostgreSql:
            case MasterPasswordPromptMode.Cloud:
                MasterPasswordAskKey.Mark(s);
                break;
            default:
                // The PAM gateway and any other mode record nothing, matching AskedBefore
                // returning false for them.
                return;
        }
    }

    /// <summary>
    /// Turns whatever the caller could not determine into <see cref="MasterPasswordVault.Unknown"/>;
    /// the prompt depends on it not asking about a vault it could not see.
    /// </summary>
    public static MasterPasswordVault VaultOf(Func<bool> isEnabled)
    {
        try { return isEnabled() ? MasterPasswordVault.On : MasterPasswordVault.Off; }
        catch (Exception) { return MasterPasswordVault.Unknown; }
    }
}
