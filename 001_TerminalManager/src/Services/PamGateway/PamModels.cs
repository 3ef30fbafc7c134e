/*
 * Declares the request and answer records exchanged with the PAM gateway for password login, MFA,
 * token and Kerberos sign-in, with the answers mapped to pam_-prefixed JSON names through
 * JsonPropertyName. Each record supplies its own PrintMembers, which a record's ToString calls to
 * list its members, so passwords, challenges, codes, tokens and device values print as *** or null
 * while logins, flags and times print in full.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Serialization;

namespace TerminalManager.Services.PamGateway;

internal sealed record PamLoginRequest(string Login, string Password, string Language)
{
    // The password never reaches a log, a debug view or an exception message.
    private bool PrintMembers(StringBuilder builder)
    {
        // Login and Language print as given; the password is masked even when it is empty.
        builder.Append("Login = ").Append(Login).Append(", Password = ***, Language = ").Append(Language);
        return true;
    }
}

public sealed record PamLoginAnswer(
    [property: JsonPropertyName("pam_mfa_required")] bool MfaRequired,
    [property: JsonPropertyName("pam_challenge")] string? Challenge,
    [property: JsonPropertyName("pam_token")] string? Token,
    [property: JsonPropertyName("pam_expires_at")] DateTimeOffset? ExpiresAt)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // Challenge and Token print null when absent, so a log shows which of them the gateway
        // sent without their value; an MFA step prints MfaRequired = True, Challenge = ***, Token
        // = null.
        builder.Append("MfaRequired = ").Append(MfaRequired)
            .Append(", Challenge = ").Append(Challenge is null ? "null" : "***")
            .Append(", Token = ").Append(Token is null ? "null" : "***")
            .Append(", ExpiresAt = ").Append(ExpiresAt);
        // Returning true tells ToString that members were written, so it adds the space before the
        // closing brace.
        return true;
    }
}

internal sealed record PamMfaRequest(string Challenge, string Code)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // Both members are masked unconditionally, whatever their value.
        builder.Append("Challenge = ***, Code = ***");
        return true;
    }
}

public sealed record PamTokenAnswer(
    [property: JsonPropertyName("pam_token")] string Token,
    [property: JsonPropertyName("pam_expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("pam_device")] string? Device = null,
    [property: JsonPropertyName("pam_device_expires_at")] DateTimeOffset? DeviceExpiresAt = null)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // Token is non-nullable, so it is always masked; only Device needs the null check.
        builder.Append("Token = ***, ExpiresAt = ").Append(ExpiresAt)
            .Append(", Device = ").Append(
                Device is null
                    ? "null"
                    : "***")
            .Append(", DeviceExpiresAt = ").Append(DeviceExpiresAt);
        return true;
    }
}

internal sealed record PamKerberosRequest(string? Device)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Device = ").Append(Device is null ? "null" : "***");
        return true;
    }
}

public sealed record PamKerberosAnswer(
    [property: JsonPropertyName("pam_mfa_required")] bool MfaRequired,
    [property: JsonPropertyName("pam_challenge")] string? Challenge,
    [property: JsonPropertyName("pam_token")] string? Token,
    [property: JsonPropertyName("pam_expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("pam_login")] string? Login)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // Login is the one string here printed in plain, beside the flag and the expiry time.
        builder.Append("MfaRequired = ").Append(MfaRequired)
            .Append(", Challenge = ").Append(Challenge is null ? "null" : "***")
            .Append(", Token = ").Append(Token is null ? "null" : "***")
            .Append(", ExpiresAt = ").Append(ExpiresAt)
            .Append(", Login = ").Append(Login);
        return true;
    }
}
