namespace TerminalManager.Services;

/// <summary>
/// Decisions the client makes about a secret it was given, written once
/// here so that the places which must agree on them cannot drift apart.
/// </summary>
public static class SecretWithheld
{
    /// <summary>
    /// Unavailable, with no plain value, and the stored value is not sealed
    /// under the master password.
    /// </summary>
    public static bool Of(bool unavailable, string plain, string? protectedBlob) =>
        unavailable
        && string.IsNullOrEmpty(plain)
        && !CryptoService.IsMasterKeyProtected(protectedBlob);

    /// <summary>
    /// The value was withheld from this person: not revealed to them, a
    /// password is on record, and what arrived is empty. Such an empty must
    /// not be written back over the stored password.
    /// </summary>
    public static bool ByPortal(string passwordState, string? blob,
        bool revealedToThisPerson) =>
        !revealedToThisPerson && passwordState != "empty" && string.IsNullOrEmpty(blob);

    /// <summary>
    /// What counts as a password this machine cannot read: unavailable, and
    /// not merely withheld from this person.
    /// </summary>
    public static bool CountsAsUnreadable(bool unavailable, bool withheldByPortal) =>
        unavailable && !withheldByPortal;

    /// <summary>
    /// The vault is locked and the value is sealed under the master password,
    /// so the master password is needed to open it.
    /// </summary>
    public static bool LockedByMasterPassword(bool vaultLocked, string? protectedBlob) =>
        vaultLocked && CryptoService.IsMasterKeyProtected(protectedBlob);
}
