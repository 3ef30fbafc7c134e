using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using TerminalManager.Services.KeePass;

namespace TerminalManager.Tests.Import;

public class Kdb1ReaderTests
{
    [Fact]
    public void Kdb1OpensThroughAesKdfAndKeepsGroupPaths()
    {
        // 50 key-transform rounds keep the test quick; the reader takes the count from the header.
        var entries = Kdb1.Read(Kdb1File("right", 50), "right", null);

        var e = Assert.Single(entries);
        Assert.Equal(("Web\\Mail", "mailbox", "carol", "pw-1", "https://mail.test"),
            (e.GroupPath, e.Title, e.UserName, e.Password, e.Url));
    }

    [Fact]
    public void WrongPasswordIsRefused() =>
        Assert.Throws<KeePassWrongKeyException>(() => Kdb1.Read(Kdb1File("right", 50), "wrong", null));

    /// <summary>A KeePass 1.x file with one group path Web\Mail and one entry, written by the format's rules.</summary>
    private static byte[] Kdb1File(string password, uint rounds)
    {
        var body = new MemoryStream();
        // Each field is a 2-byte type and a 4-byte length, both little-endian, then the data; type
        // 0xFFFF closes a record.
        void Field(ushort type, byte[] data)
        {
            Span<byte> head = stackalloc byte[6];
            BinaryPrimitives.WriteUInt16LittleEndian(head, type);
            BinaryPrimitives.WriteInt32LittleEndian(head[2..], data.Length);
            body.Write(head);
            body.Write(data);
        }
        byte[] U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
        byte[] U16(ushort v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); return b; }
        // Strings are written as UTF-8 with a terminating NUL.
        byte[] Str(string s) => Encoding.UTF8.GetBytes(s + "\0");
        // groups: Web (level 0), Mail (level 1)
        Field(1, U32(1)); Field(2, Str("Web")); Field(8, U16(0)); Field(0xFFFF, []);
        Field(1, U32(2)); Field(2, Str("Mail")); Field(8, U16(1)); Field(0xFFFF, []);
        Field(2, U32(2)); Field(4, Str("mailbox")); Field(5, Str("https://mail.test"));
        Field(6, Str("carol")); Field(7, Str("pw-1")); Field(8, Str("")); Field(0xFFFF, []);
        var plain = body.ToArray();

        var masterSeed = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(16);
        var transformSeed = RandomNumberGenerator.GetBytes(32);
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        using (var ecb = Aes.Create())
        {
            ecb.Key = transformSeed;
            // The 32-byte SHA-256 of the password is two AES blocks, so ECB needs no padding; it
            // is encrypted once per round under the transform seed.
            for (int i = 0; i < rounds; i++) key = ecb.EncryptEcb(key, PaddingMode.None);
        }
        // Final key = SHA-256(master seed followed by SHA-256 of the transformed key).
        var finalKey = SHA256.HashData([.. masterSeed, .. SHA256.HashData(key)]);
        byte[] cipher;
        using (var cbc = Aes.Create())
        {
            cbc.Key = finalKey;
            cipher = cbc.EncryptCbc(plain, iv, PaddingMode.PKCS7);
        }

        // Header layout: master seed at 16, IV at 32, body hash at 56, transform seed at 88, round
        // count at 120.
        var header = new byte[124];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x9AA2D903);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 0xB54BFB65);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 0x3);           // SHA-2 + AES
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), 0x00030004);
        masterSeed.CopyTo(header, 16);
        iv.CopyTo(header, 32);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(48), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(52), 1);
        // The hash of the plain body lets the reader confirm the decryption.
        SHA256.HashData(plain).CopyTo(header, 56);
        transformSeed.CopyTo(header, 88);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(120), rounds);
        return [.. header, .. cipher];
    }
}
