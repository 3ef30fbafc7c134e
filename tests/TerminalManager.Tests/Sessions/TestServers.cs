using System.Diagnostics;

namespace TerminalManager.Tests.Sessions;

/// <summary>The local servers tests/services/*.sh started, read from their environment variables.</summary>
internal static class TestServers
{
    /// <summary>The variable's value; a missing one fails the test, since its server must be running.</summary>
    public static string Env(string name)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v
            ? v
            : throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh, which starts the server.");

    public static int Port(string name) => int.Parse(Env(name));

    /// <summary>Runs a program and returns its standard output; a non-zero exit fails the test.</summary>
    public static string Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        string output = p.StandardOutput.ReadToEnd();
        string error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} exited {p.ExitCode}: {error}");
        return output;
    }

    /// <summary>Waits until <paramref name="done"/> holds, or fails after <paramref name="seconds"/>.</summary>
    public static void WaitFor(Func<bool> done, string what, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }
}
