using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace TerminalManager.Services.LocalServers;

/// <summary>The SFTP server's host key: made once, kept in the profile, shown as an SSH fingerprint.</summary>
public static class SftpHostKey
    {
    /// <summary>Where the key is kept.</summary>
    public static string DefaultFile => Path.Combine(ProfilePaths.Root, "local-servers", "sftp-hostkey");

    /// <summary>The key in <paramref name="path"/> (an RSA key, PEM); a new 3072-bit key is made and saved when there is none.</summary>
    public static string LoadOrCreatePem(string path)
        {
        if (File.Exists(path))
            {
            string existing = File.ReadAllText(path);
            using var check = RSA.Create();
            check.ImportFromPem(existing);
            return existing;
            }
        using var rsa = RSA.Create(3072);
        string pem = rsa.ExportRSAPrivateKeyPem();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, pem);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, overwrite: true);
        return pem;
        }

    /// <summary>"SHA256:…" over the key's ssh-rsa public blob, as ssh shows it.</summary>
    public static string Fingerprint(string pem)
        {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        var p = rsa.ExportParameters(false);
        using var blob = new MemoryStream();
        Write(blob, Encoding.ASCII.GetBytes("ssh-rsa"));
        Write(blob, MpInt(p.Exponent!));
        Write(blob, MpInt(p.Modulus!));
        return "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob.ToArray())).TrimEnd('=');
        }

    private static byte[] MpInt(byte[] unsigned)
        => new BigInteger(unsigned, isUnsigned: true, isBigEndian: true).ToByteArray(isUnsigned: false, isBigEndian: true);

    private static void Write(Stream s, byte[] data)
        {
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
        s.Write(length);
        s.Write(data);
        }
    }
