using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace TerminalManager.Services.KeePass.Crypto;

/// <summary>The two Argon2 variants KDBX 4 names.</summary>
internal enum Argon2Type
{
    Argon2d,
    Argon2id,
}

/// <summary>Argon2 key derivation for KDBX 4, done by BouncyCastle's generator.</summary>
internal static class Argon2
{
    /// <param name="version">0x10 or 0x13.</param>
    /// <param name="memoryKiB">Memory in KiB.</param>
    public static byte[] Hash(Argon2Type type, int version, byte[] password, byte[] salt, uint lanes,
        uint memoryKiB, uint iterations, int length, byte[] secret, byte[] associated,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Any type other than Argon2d gives Argon2id. Any version other than 0x10 gives 0x13.
        var parameters = new Argon2Parameters.Builder(type == Argon2Type.Argon2d
                ? Argon2Parameters.Argon2d
                : Argon2Parameters.Argon2id)
            .WithVersion(version == 0x10 ? Argon2Parameters.Version10 : Argon2Parameters.Version13)
            .WithIterations(checked((int)iterations))
            .WithMemoryAsKB(checked((int)memoryKiB))
            .WithParallelism(checked((int)lanes))
            .WithSalt(salt)
            .WithSecret(secret)
            .WithAdditional(associated)
            .Build();
        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);
        var output = new byte[length];
        // Cancellation is checked only before and after this call, so a running derivation is
        // never cut short.
        generator.GenerateBytes(password, output);
        cancellation.ThrowIfCancellationRequested();
        return output;
    }
}
