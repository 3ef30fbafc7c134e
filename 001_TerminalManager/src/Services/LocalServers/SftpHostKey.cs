using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TerminalManager.Services.LocalServers;

/// <summary>The SFTP server's host key: made once, kept in the profile, shown as an SSH fingerprint.</summary>
public static class SftpHostKey
{
    /// <summary>Where the key is kept.</summary>
    public static string DefaultFile => Path.Combine(ProfilePaths.Root, "local-servers", "sftp-hostkey");

    /// <summary>The key in <paramref name="path"/> (an ECDSA P-384 key, PEM); a new key is made and saved when there is none.</summary>
    public static string LoadOrCreatePem(string path)
    {
        if (File.Exists(path))
        {
            string existing = File.ReadAllText(path);
            using var check = ECDsa.Create();
            check.ImportFromPem(existing);
            return existing;
        }
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        string pem = key.ExportECPrivateKeyPem();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, pem);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, overwrite: true);
        return pem;
    }

    /// <summary>"SHA256:…" over the key's ecdsa-sha2-nistp384 public blob, as ssh shows it.</summary>
    public static string Fingerprint(string pem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        var q = key.ExportParameters(false).Q;
        using var blob = new MemoryStream();
        Write(blob, Encoding.ASCII.GetBytes("ecdsa-sha2-nistp384"));
        Write(blob, Encoding.ASCII.GetBytes("nistp384"));
        Write(blob, [0x04, .. q.X!, .. q.Y!]);
        return "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob.ToArray())).TrimEnd('=');
    }

    private static void Write(Stream s, byte[] data)
    {
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
        s.Write(length);
        s.Write(data);
    }
}
