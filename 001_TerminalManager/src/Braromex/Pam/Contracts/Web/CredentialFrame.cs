namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// A value typed into the login form, sent host→interceptor. <see cref="Field"/>
/// names the form field. <see cref="Action"/> routes the value on the
/// interceptor.
/// </summary>
public sealed record CredentialFrame(string Action, string Field) : WebRelayFrame
{
    /// <summary>
    /// Carries only the field name and routing action; the typed value itself travels in a
    /// SecretFrame.
    /// </summary>
    public override WebRelayFrameType Type => WebRelayFrameType.Credential;
}
