/*
 * Holds what a probe learned from the server: its version banner, the raw offered security types
 * and those recognised as Apple types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelbeNo.Core;

public sealed record ProbeResult(
    string ServerVersion,
    IReadOnlyList<byte> OfferedSecurityTypes,
    IReadOnlyList<AppleSecurityType> AppleSecurityTypes)
{
    public bool IsAppleHighPerformance =>
        ServerVersion == RfbHandshake.AppleProtocolVersion || AppleSecurityTypes.Count > 0;

    /// <summary>
    /// Picks the first present in the order Vnc, Srp, SsLogin, Rsa, so offer order never matters;
    /// null when no Apple type was offered.
    /// </summary>
    public AppleSecurityType? PreferredSecurityType =>
        AppleSecurityTypes.Contains(AppleSecurityType.Vnc)
            ? AppleSecurityType.Vnc
            : AppleSecurityTypes.Contains(AppleSecurityType.Srp)
                ? AppleSecurityType.Srp
                : AppleSecurityTypes.Contains(AppleSecurityType.SsLogin)
                    ? AppleSecurityType.SsLogin
                    : AppleSecurityTypes.Contains(AppleSecurityType.Rsa)
                        ? AppleSecurityType.Rsa
                        : null;
}
