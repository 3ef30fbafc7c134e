using System.Collections.Generic;

namespace Braromex.Pam.Contracts.Web;

/// <summary>
/// A notice: a message <see cref="Key"/> with positional <see cref="Args"/>.
/// </summary>
public sealed record NoticeFrame(string Key, IReadOnlyList<string> Args) : WebRelayFrame
{
    /// <summary>
    /// Args are positional, so their order must match the placeholders in the text that Key
    /// selects.
    /// </summary>
    public override WebRelayFrameType Type => WebRelayFrameType.Notice;
}
