/*
 * Validates the opening RFB exchange, the twelve-byte version banner and the count-prefixed list
 * of offered security types, throwing RfbProtocolException on malformed input, and narrows that
 * list to the Apple security types the enum defines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelbeNo.Core;

public sealed class RfbProtocolException : Exception
{
    public RfbProtocolException(string message) : base(message)
    {
    }
}

public static class RfbHandshake
{
    // Apple's extended handshake is selected by offering this exact twelve-byte
    // protocol version before the security list is read.
    public const string AppleProtocolVersion = "RFB 003.889\n";

    public const int BannerLength = 12;

    // A bound on the advertised count that guards against malformed input.
    private const int MaxSecurityTypes = 64;

    public static string ParseBanner(ReadOnlySpan<byte> banner)
    {
        if (banner.Length != BannerLength)
        {
            throw new RfbProtocolException($"RFB banner must be {BannerLength} bytes.");
        }

        // The banner is RFB, a space, three digits, a dot, three digits and a newline; this checks
        // the fixed positions 0–3, 7 and 11.
        if (banner[0] != (byte)'R' || banner[1] != (byte)'F' || banner[2] != (byte)'B'
            || banner[3] != (byte)' ' || banner[7] != (byte)'.' || banner[11] != (byte)'\n')
        {
            throw new RfbProtocolException("The server did not return a valid RFB version banner.");
        }

        // Positions 4–6 and 8–10 must be ASCII digits; 7 holds the dot.
        for (var index = 4; index <= 10; index++)
        {
            if (index != 7 && (banner[index] < (byte)'0' || banner[index] > (byte)'9'))
            {
                throw new RfbProtocolException("The RFB version contains a non-numeric component.");
            }
        }

        // Returns all twelve characters, trailing newline included, the same form as
        // AppleProtocolVersion.
        return Encoding.ASCII.GetString(banner);
    }

    public static IReadOnlyList<byte> ParseSecurityTypes(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty)
        {
            throw new RfbProtocolException("The security-type response is empty.");
        }

        var count = payload[0];
        if (count == 0)
        {
            throw new RfbProtocolException("The server rejected negotiation before offering an authentication method.");
        }

        if (count > MaxSecurityTypes)
        {
            throw new RfbProtocolException("The server offered an unreasonable number of authentication methods.");
        }

        // The count byte plus exactly count type bytes: a count of 2 needs a payload of exactly 3
        // bytes.
        if (payload.Length != count + 1)
        {
            throw new RfbProtocolException("The security-type response has an invalid length.");
        }

        return payload[1..].ToArray();
    }

    public static IReadOnlyList<AppleSecurityType> GetAppleSecurityTypes(IEnumerable<byte> types)
    {
        // Unknown values are dropped and repeats collapse to their first occurrence, so the result
        // keeps the server's offer order.
        return types
            .Where(value => Enum.IsDefined(typeof(AppleSecurityType), value))
            .Select(value => (AppleSecurityType)value)
            .Distinct()
            .ToArray();
    }

}
