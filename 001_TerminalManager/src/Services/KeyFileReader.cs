namespace TerminalManager.Services;

/// <summary>
/// Bounded reads for files whose contents become secrets.
/// </summary>
/// <remarks>
/// <para><b>Credential-path input has a hard upper bound.</b> A multi-gigabyte
/// file picked by mistake would otherwise be read whole into memory. Nothing
/// legitimate is close to this size: a 4096-bit RSA private key PEM runs
/// roughly 3.3 KB. 512 KiB is far above any real key.</para>
/// </remarks>
public static class KeyFileReader
{
    /// <summary>
    /// 512 × 1024 = 524,288 bytes.
    /// </summary>
    public const long MaxBytes = 512 * 1024;

    /// <summary>Reads a whole text file, refusing implausibly large inputs
    /// before any bytes are read.</summary>
    /// <exception cref="InvalidDataException">The file exceeds <see cref="MaxBytes"/>.</exception>
    public static string ReadAllText(string path)
    {
        // The size is checked from file metadata, so an oversized file is refused without reading
        // any of its bytes. A missing file fails here with FileNotFoundException.
        var length = new System.IO.FileInfo(path).Length;
        if (length > MaxBytes)
            throw new System.IO.InvalidDataException(
                TerminalManager.Localization.LocalizationService.T("File is too large to be a private key."));
        return System.IO.File.ReadAllText(path);
    }
}
