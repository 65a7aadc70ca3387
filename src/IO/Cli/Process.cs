/*
 * Runs a command line program and reports whether it succeeded, or the first line it printed.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace QuaraNo.Common.IO.Cli;

public static class Process
{
    /// <summary>True when the command ran and exited with 0.</summary>
    public static bool Execute(string command, string arguments)
    {
        return Run(command, arguments, Timeout.Infinite) != null;
    }

    /// <summary>The first line of standard output; null when the command can't run, fails or times out.</summary>
    public static string ExecuteGetFirstLine(string command, string arguments, int timeout)
    {
        return Run(command, arguments, timeout)?.Split('\n')[0].TrimEnd('\r');
    }

    private static string Run(string command, string arguments, int timeout)
    {
        var startInfo = new ProcessStartInfo(command, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        try
        {
            using var process = System.Diagnostics.Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeout))
            {
                process.Kill(true);
                return null;
            }

            return process.ExitCode == 0 ? output.Result : null;
        }
        catch (Win32Exception)
        {
            return null;
        }
    }
}
