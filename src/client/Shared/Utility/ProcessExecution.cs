using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility;

public static class ProcessExecution
{
    /// <summary>
    /// Runs the process (from <paramref name="info"/>, else <paramref name="filePath"/> with <paramref name="args"/>),
    /// waits at most <paramref name="timeout"/> milliseconds and returns its trimmed standard output.
    /// The process is killed when it does not end in time; then, and when it exits with an error, there is no output (null).
    /// </summary>
    public static string? RunProcessAndGetOutput(string filePath, string args, ProcessStartInfo? info, int timeout,
        bool logOutput)
    {
        info ??= new ProcessStartInfo(filePath, args ?? "");
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.CreateNoWindow = true;

        using var process = new Process();
        process.StartInfo = info;
        process.Start();

        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeout))
        {
            Log.Warn($"Process '{info.FileName}' did not end within {timeout} ms. Killing it.");
            process.Kill(true);
            process.WaitForExit();
            return null;
        }

        var result = output.Result.Trim();
        if (process.ExitCode != 0)
        {
            Log.Warn($"Process '{info.FileName} {info.Arguments}' failed with exit code {process.ExitCode}: '{errors.Result.Trim()}'");
            return null;
        }

        if (logOutput)
        {
            Log.Debug($"Process '{info.FileName}' exited with code {process.ExitCode}, output: '{result}'");
        }

        return result;
    }
}
