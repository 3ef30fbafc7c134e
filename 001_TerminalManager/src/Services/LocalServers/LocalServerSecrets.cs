using System.Security.Cryptography;

namespace TerminalManager.Services.LocalServers;

/// <summary>Passwords for the login servers.</summary>
public static class LocalServerSecrets
    {
    // No 0/O, 1/l/I: the password is read off the screen and typed elsewhere.
    private const string Alphabet = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>A new random password of 16 characters.</summary>
    public static string NewPassword() => RandomNumberGenerator.GetString(Alphabet, 16);
    }
