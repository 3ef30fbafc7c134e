using System;
using System.Security.Cryptography;
using System.Text;

namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// A secret value for a form field. <see cref="Action"/> routes the value on
/// the interceptor; <see cref="Field"/> names the form field.
/// Zero on dispose.
/// </summary>
public sealed record SecretFrame(string Action, string Field, byte[] Value) : WebRelayFrame
{
    public override WebRelayFrameType Type => WebRelayFrameType.Secret;

    /// <summary>
    /// Wipes the caller's array in place; reading Value after Dispose yields zeros.
    /// </summary>
    public override void Dispose() => CryptographicOperations.ZeroMemory(Value);

    /// <summary>
    /// Keeps Value out of ToString and log text; Action and Field still print as given.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Action = ").Append(Action).Append(", Field = ").Append(Field)
               .Append(", Value = ***");
        return true;
    }
}
