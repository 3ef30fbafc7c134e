// Stands in for the NTLM side of a Windows WinRM service: the CHALLENGE, the NTLMv2 check of the
// AUTHENTICATE message, and the session's sealing (MS-NLMP, extended session security, key exchange).
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace WinRmStandIn;

/// <summary>One NTLM server context: made per connection, like the real service.</summary>
internal sealed class NtlmServer(string user, string password, string domain)
{
    private const uint Unicode = 0x1, RequestTarget = 0x4, Sign = 0x10, Seal = 0x20, Ntlm = 0x200, AlwaysSign = 0x8000,
        TargetTypeDomain = 0x10000, ExtendedSecurity = 0x80000, TargetInfo = 0x800000, Version = 0x2000000,
        Key128 = 0x20000000, KeyExchange = 0x40000000, Key56 = 0x80000000;

    private readonly byte[] _serverChallenge = RandomNumberGenerator.GetBytes(8);
    private RC4Engine? _clientSeal, _serverSeal;
    private byte[] _clientSign = [], _serverSign = [];
    private uint _clientSeq, _serverSeq;

    public bool Authenticated { get; private set; }

    /// <summary>The CHALLENGE for a NEGOTIATE message.</summary>
    public byte[] Challenge(byte[] negotiate)
    {
        // The NEGOTIATE message is never read: these flags are offered to every client, whereas
        // under MS-NLMP the server answers according to the flags the client asked for.
        uint flags = Unicode | RequestTarget | Sign | Seal | Ntlm | AlwaysSign | TargetTypeDomain | ExtendedSecurity
            | TargetInfo | Version | Key128 | KeyExchange | Key56;
        byte[] name = Encoding.Unicode.GetBytes(domain);
        var info = new MemoryStream();
        void Pair(ushort id, byte[] value)
        {
            Span<byte> head = stackalloc byte[4];
            BinaryPrimitives.WriteUInt16LittleEndian(head, id);
            BinaryPrimitives.WriteUInt16LittleEndian(head[2..], (ushort)value.Length);
            info.Write(head);
            info.Write(value);
        }
        Pair(2, name);                                        // MsvAvNbDomainName
        Pair(1, Encoding.Unicode.GetBytes("STANDIN"));        // MsvAvNbComputerName
        Pair(4, name);                                        // MsvAvDnsDomainName
        Pair(3, Encoding.Unicode.GetBytes("standin"));        // MsvAvDnsComputerName
        Pair(7, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc())); // MsvAvTimestamp
        Pair(0, []);                                          // MsvAvEOL
        byte[] targetInfo = info.ToArray();

        var message = new byte[56 + name.Length + targetInfo.Length];
        "NTLMSSP\0"u8.CopyTo(message);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(8), 2);
        Field(message, 12, name.Length, 56);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(20), flags);
        _serverChallenge.CopyTo(message, 24);
        Field(message, 40, targetInfo.Length, 56 + name.Length);
        message[48] = 10; message[49] = 0; BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(50), 20348); message[55] = 15;
        name.CopyTo(message, 56);
        targetInfo.CopyTo(message, 56 + name.Length);
        return message;
    }

    /// <summary>Checks the AUTHENTICATE message (NTLMv2) and sets up sealing; false for a wrong user or password.</summary>
    public bool Authenticate(byte[] message)
    {
        if (message.Length < 64 || BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(8)) != 3) return false;
        byte[] nt = Read(message, 20), userBytes = Read(message, 36), domainBytes = Read(message, 28), encryptedKey = Read(message, 52);
        string givenUser = Encoding.Unicode.GetString(userBytes);
        if (nt.Length < 24 || !string.Equals(givenUser, user, StringComparison.OrdinalIgnoreCase)) return false;

        byte[] ntHash = Md4(Encoding.Unicode.GetBytes(password));
        byte[] ntowf = HMACMD5.HashData(ntHash, Encoding.Unicode.GetBytes(givenUser.ToUpperInvariant() + Encoding.Unicode.GetString(domainBytes)));
        byte[] proof = HMACMD5.HashData(ntowf, (byte[])[.. _serverChallenge, .. nt.AsSpan(16)]);
        if (!CryptographicOperations.FixedTimeEquals(proof, nt.AsSpan(0, 16))) return false;

        byte[] baseKey = HMACMD5.HashData(ntowf, proof);
        // Key exchange is assumed whenever the encrypted key is 16 bytes long. The key exchange
        // flag, which MS-NLMP uses to decide this, is not read.
        byte[] sessionKey = encryptedKey.Length == 16 ? Rc4Once(baseKey, encryptedKey) : baseKey;
        _clientSign = MD5.HashData((byte[])[.. sessionKey, .. "session key to client-to-server signing key magic constant\0"u8]);
        _serverSign = MD5.HashData((byte[])[.. sessionKey, .. "session key to server-to-client signing key magic constant\0"u8]);
        _clientSeal = NewRc4(MD5.HashData((byte[])[.. sessionKey, .. "session key to client-to-server sealing key magic constant\0"u8]));
        _serverSeal = NewRc4(MD5.HashData((byte[])[.. sessionKey, .. "session key to server-to-client sealing key magic constant\0"u8]));
        Authenticated = true;
        return true;
    }

    /// <summary>Signature (16 bytes) and sealed data from the client, back to the plain message; null when the signature is wrong.</summary>
    public byte[]? Unwrap(byte[] signature, byte[] sealedData)
    {
        var plain = new byte[sealedData.Length];
        _clientSeal!.ProcessBytes(sealedData, 0, sealedData.Length, plain, 0);
        var checksum = new byte[8];
        _clientSeal.ProcessBytes(signature, 4, 8, checksum, 0);
        var seq = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(seq, _clientSeq);
        var expected = HMACMD5.HashData(_clientSign, (byte[])[.. seq, .. plain]).AsSpan(0, 8);
        if (!expected.SequenceEqual(checksum) || BinaryPrimitives.ReadUInt32LittleEndian(signature.AsSpan(12)) != _clientSeq) return null;
        _clientSeq++;
        return plain;
    }

    /// <summary>A message to the client: its signature (16 bytes) and the sealed data.</summary>
    public (byte[] Signature, byte[] Sealed) Wrap(byte[] plain)
    {
        var sealedData = new byte[plain.Length];
        _serverSeal!.ProcessBytes(plain, 0, plain.Length, sealedData, 0);
        var seq = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(seq, _serverSeq);
        var mac = HMACMD5.HashData(_serverSign, (byte[])[.. seq, .. plain]);
        var signature = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(signature, 1);
        _serverSeal.ProcessBytes(mac, 0, 8, signature, 4);
        seq.CopyTo(signature, 12);
        _serverSeq++;
        return (signature, sealedData);
    }

    private static void Field(byte[] message, int at, int length, int offset)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(at), (ushort)length);
        BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(at + 2), (ushort)length);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(at + 4), (uint)offset);
    }

    private static byte[] Read(byte[] message, int at)
    {
        int length = BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(at));
        int offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(at + 4));
        return offset + length <= message.Length ? message.AsSpan(offset, length).ToArray() : [];
    }

    private static byte[] Md4(byte[] data)
    {
        var md4 = new MD4Digest();
        md4.BlockUpdate(data, 0, data.Length);
        var hash = new byte[16];
        md4.DoFinal(hash, 0);
        return hash;
    }

    private static RC4Engine NewRc4(byte[] key)
    {
        var rc4 = new RC4Engine();
        rc4.Init(true, new KeyParameter(key));
        return rc4;
    }

    private static byte[] Rc4Once(byte[] key, byte[] data)
    {
        var output = new byte[data.Length];
        NewRc4(key).ProcessBytes(data, 0, data.Length, output, 0);
        return output;
    }
}
