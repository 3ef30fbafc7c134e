// Stands in for the FFmpeg wrapper's loader: binds FFmpeg.AutoGen to the libraries found in one folder.
using System.Text.RegularExpressions;
using FFmpeg.AutoGen;

namespace FFmpeg;

/// <summary>Binds the native FFmpeg libraries of one folder, whichever major versions it holds.</summary>
public static class FFmpegLoader
{
    private static readonly Regex UnixName = new(@"^lib(\w+?)\.so\.(\d+)$", RegexOptions.CultureInvariant);
    private static readonly Regex WindowsName = new(@"^(\w+?)-(\d+)\.dll$", RegexOptions.CultureInvariant);
    private static readonly Regex MacName = new(@"^lib(\w+?)\.(\d+)\.dylib$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Points the bindings at <paramref name="path"/> and takes each library's major version from the
    /// file names there, so a build other than the one the bindings were generated for still loads.
    /// </summary>
    /// <param name="throwOnMissingFunction">Whether a function the libraries lack fails at bind time
    /// (true) or only when it is called (false).</param>
    public static void Initialize(string path, bool throwOnMissingFunction)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException($"No FFmpeg folder at '{path}'.");

        foreach (var file in Directory.EnumerateFiles(path))
        {
            var name = Path.GetFileName(file);
            var match = UnixName.Match(name);
            if (!match.Success) match = WindowsName.Match(name);
            if (!match.Success) match = MacName.Match(name);
            if (!match.Success) continue;
            var library = match.Groups[1].Value;
            if (ffmpeg.LibraryVersionMap.ContainsKey(library))
                ffmpeg.LibraryVersionMap[library] = int.Parse(match.Groups[2].Value);
        }

        ffmpeg.RootPath = path;
        // A library older than the bindings lacks a few newer functions; those are left unbound
        // rather than refusing the whole load, and fail only if called.
        DynamicallyLoadedBindings.ThrowErrorIfFunctionNotFound = throwOnMissingFunction
            && !OlderThanBindings();
        DynamicallyLoadedBindings.Initialize();
    }

    /// <summary>The avcodec major the bindings were generated for.</summary>
    internal const int BoundAvcodecMajor = 61;

    /// <summary>The avcodec major actually loaded.</summary>
    internal static int AvcodecMajor => ffmpeg.LibraryVersionMap.TryGetValue("avcodec", out var major) ? major : BoundAvcodecMajor;

    private static bool OlderThanBindings() => AvcodecMajor < BoundAvcodecMajor;
}
