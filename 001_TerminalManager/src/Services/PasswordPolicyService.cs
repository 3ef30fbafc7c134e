using System.Security.Cryptography;
using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// The password rules of the settings (minimum length, required character classes) and a
/// generator whose passwords meet them.
/// </summary>
public static class PasswordPolicyService
{
    /// <summary>Null when the password meets the policy, else what it lacks.</summary>
    public static string? Validate(string? password, AppSettings? settings = null)
    {
        settings ??= SettingsService.Load();
        var pw = password ?? "";
        int min = SettingsService.NormalizeMinimumPasswordLength(settings.MinimumPasswordLength);
        if (pw.Length < min)
            return LocalizationService.N("Password must be at least {0} character.|Password must be at least {0} characters.", min);
        return Composition(pw, settings);
    }

    /// <summary>
    /// The character-class rules for a master password; its length floor is the vault's own
    /// (checked by the callers).
    /// </summary>
    public static string? ValidateMasterPassword(string? password, AppSettings? settings = null) =>
        Composition(password ?? "", settings ?? SettingsService.Load());

    /// <summary>A random 20-character password with every character class.</summary>
    public static string Generate() => PasswordGenerator.Generate(20);

    private static string? Composition(string pw, AppSettings s)
    {
        if (s.PasswordRequireLowercase && !pw.Any(char.IsLower))
            return LocalizationService.T("The password must contain a lowercase letter.");
        if (s.PasswordRequireUppercase && !pw.Any(char.IsUpper))
            return LocalizationService.T("The password must contain an uppercase letter.");
        if (s.PasswordRequireDigit && !pw.Any(char.IsDigit))
            return LocalizationService.T("The password must contain a digit.");
        if (s.PasswordRequireSpecial && pw.All(char.IsLetterOrDigit))
            return LocalizationService.T("The password must contain a special character.");
        return null;
    }
}

/// <summary>Random passwords with at least one lowercase, uppercase, digit and special character.</summary>
public static class PasswordGenerator
{
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Digits = "23456789";
    private const string Special = "!#$%&*+-=?@^_";

    public static string Generate(int length)
    {
        length = Math.Max(length, 4);
        string all = Lower + Upper + Digits + Special;
        var chars = new char[length];
        chars[0] = Pick(Lower);
        chars[1] = Pick(Upper);
        chars[2] = Pick(Digits);
        chars[3] = Pick(Special);
        for (int i = 4; i < length; i++) chars[i] = Pick(all);
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }

    private static char Pick(string set) => set[RandomNumberGenerator.GetInt32(set.Length)];
}
