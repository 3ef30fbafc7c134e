namespace TerminalManager.Services;

/// <summary>
/// Decisions about the encryption of a VNC connection: the encryption mode a profile editor
/// opens on, and what to do with a password on a link without TLS.
/// </summary>
public static class VncSecurity
{
    // The encryption mode a new profile starts on when no valid default is configured.
    public const string NewProfileEncryption = "require";

    /// <summary>
    /// What the connection dialog opens on for the encryption menu. A profile being created picks
    /// up the configured default when that setting names a real policy; an unset or unknown
    /// setting opens on <see cref="NewProfileEncryption"/>.
    /// An existing profile always reopens on what it saved. Pure: the caller
    /// passes the setting in, so the decision is testable.
    /// </summary>
    public static string InitialEncryptionForEditor(bool isNewProfile, string? stored)
        => InitialEncryptionForEditor(isNewProfile, stored, null);

    public static string InitialEncryptionForEditor(bool isNewProfile, string? stored, string? configuredDefault)
    {
        // An existing profile gets back exactly what it saved. The configured default is not
        // consulted.
        if (!isNewProfile) return stored;
        // The configured default is trimmed and lowercased, so " Prefer " counts as "prefer".
        string v = (configuredDefault ?? "").Trim().ToLowerInvariant();
        // Only "off", "prefer" and "require" are accepted. Any other text, or none, falls to
        // "require".
        if (v == "off" || v == "prefer" || v == NewProfileEncryption) return v;
        return NewProfileEncryption;
    }

    /// <summary>
    /// What to do about a password on a link: send it, ask, or refuse. A link that negotiated TLS
    /// is always safe, as is a connection without a password. With
    /// <paramref name="warningSuppressed"/> the password is sent; without an interactive desktop
    /// the decision fails closed.
    ///
    /// Pure — the caller passes what it already knows, so the decision is testable.
    /// </summary>
    public static VncPasswordExposure DecidePasswordExposure(
        bool tlsEstablished, bool hasPassword, bool warningSuppressed, bool canPrompt)
    {
        // The checks run in this order. TLS or no password always sends, even when prompting is
        // impossible.
        if (tlsEstablished) return VncPasswordExposure.Send;   // encrypted link — nothing to warn about
        if (!hasPassword) return VncPasswordExposure.Send;     // no password — nothing to expose
        if (warningSuppressed) return VncPasswordExposure.Send;
        // no interactive desktop (headless test/automation run) → fail closed
        if (!canPrompt) return VncPasswordExposure.Refuse;
        return VncPasswordExposure.Ask;
    }
}
