// Stands in for a Mac's screen-sharing service: RFB 003.889 with the RSA-SRP login, ServerInit with
// capabilities, the session-select question, the rekey update and encrypted records, on 127.0.0.1.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using WelbeNo.Core;

namespace ScreenShareHost;

/// <summary>
/// A small screen-sharing host for one account. Each connection answers from what the client sends:
/// the key request with its RSA key, the identity envelope (decrypted with its private key) with an
/// SRP challenge for that user, the proof with its own proof and the security result; records after
/// the rekey are decrypted and handed to <see cref="OnRecord"/>, whose answer is sent back encrypted.
/// </summary>
public sealed class ScreenShareHost : IAsyncDisposable
{
    private const byte RsaSrpType = 33;
    private const ulong Iterations = 1000;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _user;
    private readonly string _password;
    private readonly Task _accept;

    public ScreenShareHost(string user, string password)
    {
        _user = user;
        _password = password;
        _listener.Start();
        _accept = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The DER key the host announces.</summary>
    public byte[] PublicKey => _key.ExportSubjectPublicKeyInfo();

    /// <summary>Security types offered after the banner.</summary>
    public byte[] SecurityTypes { get; set; } = [RsaSrpType, 30];

    /// <summary>ServerInit capability flags (bit 2: a session-select question follows).</summary>
    public uint CapabilityFlags { get; set; } = 1u << 1;

    /// <summary>Who is at the console when the session-select question is asked.</summary>
    public string ConsoleUser { get; set; } = "console";

    /// <summary>The answer status to a session-select choice: 0 granted, 1 refused, 2 nobody answered.</summary>
    public byte SessionSelectStatus { get; set; }

    /// <summary>The choice byte the client sent in the session-select stage, if it got there.</summary>
    public byte? SessionSelectAnswer { get; private set; }

    /// <summary>
    /// Serve High Performance: announce the media ports and the model after the rekey, and answer a
    /// media offer with the display layout and a media answer.
    /// </summary>
    public bool HighPerformance { get; set; }

    /// <summary>The model identifier the host names in its 1110 record (High Performance only).</summary>
    public string MacModel { get; set; } = "Mac14,3";

    /// <summary>The display the host reports in its first message and its layout.</summary>
    public (ushort Width, ushort Height) Display { get; set; } = (1280, 800);

    /// <summary>Answers one decrypted record body with another (null: no answer).</summary>
    public Func<byte[], byte[]?> OnRecord { get; set; } = body => body;

    /// <summary>Bodies of every record received, in order.</summary>
    public List<byte[]> Records { get; } = [];

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await ServeAsync(client.GetStream(), _stop.Token); }
                    catch (Exception) { }
                }
            });
        }
    }

    private async Task ServeAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        await stream.WriteAsync("RFB 003.889\n"u8.ToArray(), cancellationToken);
        await stream.ReadExactlyAsync(new byte[12], cancellationToken);
        await stream.WriteAsync((byte[])[(byte)SecurityTypes.Length, .. SecurityTypes], cancellationToken);
        var chosen = new byte[1];
        await stream.ReadExactlyAsync(chosen, cancellationToken);
        if (chosen[0] != RsaSrpType) return;

        // Key discovery: the 14-byte request, answered with [len][version LE][der len][der][0].
        await stream.ReadExactlyAsync(new byte[14], cancellationToken);
        var der = PublicKey;
        var response = new byte[11 + der.Length];
        BinaryPrimitives.WriteUInt32BigEndian(response, (uint)(7 + der.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(response.AsSpan(4), 0x100);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(8), (ushort)der.Length);
        der.CopyTo(response, 10);
        await stream.WriteAsync(response, cancellationToken);

        // The identity envelope: 14-byte header, 256 bytes of RSA ciphertext, 384 bytes of padding.
        var identity = await ReadLengthPrefixedAsync(stream, cancellationToken);
        var plain = _key.Decrypt(identity.AsSpan(14, 256).ToArray(), RSAEncryptionPadding.Pkcs1);
        var nameLength = (int)BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(4));
        var user = Encoding.UTF8.GetString(plain, 8, nameLength);

        // The challenge, for this user's verifier in the RFC 5054 2048-bit group.
        var modulus = Convert.FromHexString(AppleSrpGroups.Rfc5054Modulus2048Hex.Replace(" ", "").Replace("\n", ""));
        byte[] generator = [(byte)AppleSrpGroups.Rfc5054Generator2048];
        var salt = RandomNumberGenerator.GetBytes(16);
        var n = Number(modulus);
        var g = Number(generator);
        var probe = new AppleSrpParameters(modulus, generator, salt, [], Iterations);
        // An unknown user gets a verifier nobody knows the password of.
        var verifier = Number(AppleSrp.Verifier(user, user == _user ? _password : Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)), probe));
        var b = Number(RandomNumberGenerator.GetBytes(32));
        var k = Number(SHA512.HashData([.. modulus, .. Pad(g, modulus.Length)]));
        var bigB = (k * verifier + BigInteger.ModPow(g, b, n)) % n;
        var bBytes = Pad(bigB, modulus.Length);
        var challenge = new List<byte> { 0 };
        Medium(challenge, modulus);
        Medium(challenge, generator);
        challenge.Add((byte)salt.Length);
        challenge.AddRange(salt);
        Medium(challenge, bBytes);
        var iterations = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(iterations, Iterations);
        challenge.AddRange(iterations);
        Medium(challenge, "ID:1"u8.ToArray());
        await stream.WriteAsync(Frame(1, challenge.ToArray()), cancellationToken);

        // The proof envelope: header, [0][payload length], then A, M1, options and the client random.
        var proofEnvelope = await ReadLengthPrefixedAsync(stream, cancellationToken);
        var body = proofEnvelope.AsSpan(18);
        var offset = 0;
        var aBytes = ReadMedium(body, ref offset);
        var clientProof = body.Slice(offset + 1, body[offset]).ToArray();
        offset += 1 + clientProof.Length;
        ReadMedium(body, ref offset);
        var clientRandom = body.Slice(offset + 1, body[offset]).ToArray();
        var bigA = Number(aBytes);
        var u = Number(SHA512.HashData([.. aBytes, .. bBytes]));
        var s = BigInteger.ModPow(bigA * BigInteger.ModPow(verifier, u, n) % n, b, n);
        var sessionKey = SHA512.HashData(Pad(s, modulus.Length));
        var hn = SHA512.HashData(modulus);
        var hg = SHA512.HashData(Pad(g, modulus.Length));
        for (var i = 0; i < hn.Length; i++) hn[i] ^= hg[i];
        var expected = SHA512.HashData([.. hn, .. SHA512.HashData(Encoding.UTF8.GetBytes(user)), .. salt, .. aBytes, .. bBytes, .. sessionKey]);
        var accepted = CryptographicOperations.FixedTimeEquals(expected, clientProof);
        var serverProof = accepted ? SHA512.HashData([.. aBytes, .. clientProof, .. sessionKey]) : new byte[64];
        var serverRandom = RandomNumberGenerator.GetBytes(16);
        await stream.WriteAsync(Frame(2, [64, .. serverProof, 16, .. serverRandom, 0, 0, 0, 0, 0, 0]), cancellationToken);
        if (!accepted)
        {
            var reason = "Authentication failed"u8.ToArray();
            var failure = new byte[8 + reason.Length];
            BinaryPrimitives.WriteUInt32BigEndian(failure, 1);
            BinaryPrimitives.WriteUInt32BigEndian(failure.AsSpan(4), (uint)reason.Length);
            reason.CopyTo(failure, 8);
            await stream.WriteAsync(failure, cancellationToken);
            return;
        }
        await stream.WriteAsync(new byte[4], cancellationToken);
        var wrapKey = AppleSrp.WrapKey(sessionKey, clientRandom, serverRandom);

        // ClientInit, then ServerInit with the capability structure as the name.
        await stream.ReadExactlyAsync(new byte[1], cancellationToken);
        var name = new byte[22 + 8];
        BinaryPrimitives.WriteUInt32BigEndian(name.AsSpan(2), CapabilityFlags);
        name[6] = 0xFF;
        "Stand-in"u8.CopyTo(name.AsSpan(22));
        var init = new byte[24 + name.Length];
        BinaryPrimitives.WriteUInt16BigEndian(init, Display.Width);
        BinaryPrimitives.WriteUInt16BigEndian(init.AsSpan(2), Display.Height);
        init[4] = 32; init[5] = 24; init[7] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(init.AsSpan(20), (uint)name.Length);
        name.CopyTo(init, 24);
        await stream.WriteAsync(init, cancellationToken);

        if ((CapabilityFlags & (1u << 2)) != 0)
        {
            var console = Encoding.UTF8.GetBytes(ConsoleUser);
            var prompt = new byte[6 + console.Length];
            BinaryPrimitives.WriteUInt32BigEndian(prompt, 0b101);
            BinaryPrimitives.WriteUInt16BigEndian(prompt.AsSpan(4), (ushort)console.Length);
            console.CopyTo(prompt, 6);
            await stream.WriteAsync(prompt, cancellationToken);
            var answer = new byte[1];
            await stream.ReadExactlyAsync(answer, cancellationToken);
            SessionSelectAnswer = answer[0];
            if (answer[0] == 2)
            {
                // A separate session sends the account again, each part length-prefixed.
                var length = new byte[1];
                for (var part = 0; part < 2; part++)
                {
                    await stream.ReadExactlyAsync(length, cancellationToken);
                    await stream.ReadExactlyAsync(new byte[length[0]], cancellationToken);
                }
            }
            await stream.WriteAsync((byte[])[SessionSelectStatus], cancellationToken);
            if (SessionSelectStatus != 0) return;
        }

        // ViewerInfo and SetEncryptionStart, then the rekey update with a fresh key and IV.
        await stream.ReadExactlyAsync(new byte[AppleMessages.ViewerInfo().Length + AppleMessages.SetEncryptionStart().Length], cancellationToken);
        var rekey = new byte[36];
        BinaryPrimitives.WriteUInt32BigEndian(rekey, 1);
        using (var aes = Aes.Create())
        {
            aes.Key = wrapKey;
            aes.EncryptEcb(RandomNumberGenerator.GetBytes(32), PaddingMode.None).CopyTo(rekey, 4);
        }
        var update = new byte[4 + 12 + 36];
        BinaryPrimitives.WriteUInt16BigEndian(update.AsSpan(2), 1);
        BinaryPrimitives.WriteInt32BigEndian(update.AsSpan(12), 1103);
        rekey.CopyTo(update, 16);
        await stream.WriteAsync(update, cancellationToken);
        using var records = AppleRecordCipher.FromRekey(wrapKey, rekey);
        await SkipPlainMessagesAsync(stream, cancellationToken);
        if (HighPerformance)
        {
            await stream.WriteAsync(records.Encrypt(Update((1010, MediaMessage(1, 24)))), cancellationToken);
            await stream.WriteAsync(records.Encrypt(Update((1110, ModelPayload()))), cancellationToken);
        }

        var header = new byte[2];
        while (!cancellationToken.IsCancellationRequested)
        {
            await stream.ReadExactlyAsync(header, cancellationToken);
            var record = new byte[2 + BinaryPrimitives.ReadUInt16BigEndian(header)];
            header.CopyTo(record, 0);
            await stream.ReadExactlyAsync(record.AsMemory(2), cancellationToken);
            var received = records.Decrypt(record);
            lock (Records) Records.Add(received);
            if (HighPerformance && received[0] == 28)
                await stream.WriteAsync(records.Encrypt(Update((1105, LayoutPayload()), (1010, MediaMessage(2, 8)))), cancellationToken);
            else if (OnRecord(received) is { } reply)
                await stream.WriteAsync(records.Encrypt(reply), cancellationToken);
        }
    }

    /// <summary>
    /// Reads the client's plain messages up to and including SetEncryptionFinish: SetEncodings (2),
    /// SetMode (10), the display configuration (29) and the encryption messages (18).
    /// </summary>
    private static async Task SkipPlainMessagesAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var head = new byte[4];
        while (true)
        {
            await stream.ReadExactlyAsync(head, cancellationToken);
            var rest = head[0] switch
            {
                2 => 4 * BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)),
                10 => 0,
                29 => BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)),
                18 => AppleMessages.SetEncryptionFinish().Length - 4,
                _ => throw new InvalidDataException($"Unexpected plain message {head[0]}."),
            };
            await stream.ReadExactlyAsync(new byte[rest], cancellationToken);
            if (head[0] == 18) return;
        }
    }

    /// <summary>A FramebufferUpdate of pseudo-encoding rectangles, each payload with its 2-byte length.</summary>
    private static byte[] Update(params (int Encoding, byte[] Payload)[] rectangles)
    {
        var update = new List<byte> { 0, 0, 0, (byte)rectangles.Length };
        foreach (var (encoding, payload) in rectangles)
        {
            var header = new byte[12 + 2];
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(8), encoding);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(12), (ushort)payload.Length);
            update.AddRange(header);
            update.AddRange(payload);
        }
        return update.ToArray();
    }

    /// <summary>A media-stream message of <paramref name="kind"/> (1 ports, 2 answer), zero-filled.</summary>
    private static byte[] MediaMessage(ushort kind, int length)
    {
        var message = new byte[length];
        BinaryPrimitives.WriteUInt16BigEndian(message, kind);
        return message;
    }

    /// <summary>A version-4 layout of one display filling the backing store.</summary>
    private byte[] LayoutPayload()
    {
        var layout = new byte[20 + 56];
        BinaryPrimitives.WriteUInt16BigEndian(layout, 4);
        BinaryPrimitives.WriteUInt16BigEndian(layout.AsSpan(6), Display.Width);
        BinaryPrimitives.WriteUInt16BigEndian(layout.AsSpan(8), Display.Height);
        BinaryPrimitives.WriteUInt16BigEndian(layout.AsSpan(18), 1);
        BinaryPrimitives.WriteUInt16BigEndian(layout.AsSpan(20 + 32), Display.Height);
        BinaryPrimitives.WriteUInt16BigEndian(layout.AsSpan(20 + 34), Display.Width);
        return layout;
    }

    /// <summary>The 1110 payload after its length: the name length at 10, the name from 16, two bytes after it.</summary>
    private byte[] ModelPayload()
    {
        var name = Encoding.UTF8.GetBytes(MacModel);
        var payload = new byte[18 + name.Length];
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(10), (ushort)name.Length);
        name.CopyTo(payload, 16);
        return payload;
    }

    private static async Task<byte[]> ReadLengthPrefixedAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, cancellationToken);
        var frame = new byte[4 + BinaryPrimitives.ReadUInt32BigEndian(length)];
        length.CopyTo(frame, 0);
        await stream.ReadExactlyAsync(frame.AsMemory(4), cancellationToken);
        return frame;
    }

    /// <summary>[len][step][declared length][marker][payload length][payload].</summary>
    private static byte[] Frame(byte step, byte[] payload)
    {
        var frame = new byte[14 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)(frame.Length - 4));
        frame[4] = step;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(5), (uint)payload.Length);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(10), (uint)payload.Length);
        payload.CopyTo(frame, 14);
        return frame;
    }

    private static void Medium(List<byte> output, byte[] value)
    {
        output.Add((byte)(value.Length >> 8));
        output.Add((byte)value.Length);
        output.AddRange(value);
    }

    private static byte[] ReadMedium(ReadOnlySpan<byte> body, ref int offset)
    {
        var length = BinaryPrimitives.ReadUInt16BigEndian(body[offset..]);
        var value = body.Slice(offset + 2, length).ToArray();
        offset += 2 + length;
        return value;
    }

    private static BigInteger Number(ReadOnlySpan<byte> value) => new(value, isUnsigned: true, isBigEndian: true);

    private static byte[] Pad(BigInteger value, int width)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        var padded = new byte[Math.Max(width, bytes.Length)];
        bytes.CopyTo(padded, padded.Length - bytes.Length);
        return padded;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try { await _accept; } catch (Exception) { }
        _key.Dispose();
    }
}
