/*
 * Exception for a refused relay frame, whose Reason keeps the text without the message prefix.
 */
using System;

namespace Braromex.Pam.Contracts.Web;

public sealed class WebRelayFrameException : Exception
{
    public WebRelayFrameException(string reason) : base($"web relay frame refused: {reason}")
        => Reason = reason;

    public string Reason { get; }
}
