namespace TerminalManager.Services;

/// <summary>Why "open all in this folder" leaves a connection out.</summary>
public enum OpenAllRefusal
{
    /// <summary>It is opened.</summary>
    None,
    /// <summary>Its credential sits in a folder the user may not use.</summary>
    NoAccess,
    /// <summary>Its password is stored but cannot be read here (locked vault, other key).</summary>
    PasswordUnavailable,
    /// <summary>It signs in with a password and has none.</summary>
    NoPassword,
}
