using System.Diagnostics;

namespace Fennefen.Gui.Services;

/// <summary>
/// Runs a console tool to completion: redirects and drains both streams, kills
/// the process tree when the timeout passes.
/// </summary>
internal static class ProcessRunner
{
    public sealed class Result
    {
        public int ExitCode { get; init; }
        public string StdOut { get; init; } = "";
        public string StdErr { get; init; } = "";
        public bool TimedOut { get; init; }
        /// <summary>Why the process could not be started; null when it ran.</summary>
        public string? StartError { get; init; }
    }

    public static Result Run(ProcessStartInfo psi, TimeSpan timeout)
    {
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;

        Process? p;
        try
        {
            p = Process.Start(psi);
        }
        catch (Exception ex)
        {
            return new Result { ExitCode = -1, StartError = ex.Message };
        }
        if (p is null)
            return new Result { ExitCode = -1, StartError = "Process.Start returned null" };

        using (p)
        {
            // Both streams are read concurrently so a full pipe buffer cannot stall the tool.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                p.WaitForExit(2000);
                return new Result
                {
                    ExitCode = -1,
                    TimedOut = true,
                    StdOut = stdout.IsCompletedSuccessfully ? stdout.Result : "",
                    StdErr = stderr.IsCompletedSuccessfully ? stderr.Result : "",
                };
            }
            p.WaitForExit();
            return new Result
            {
                ExitCode = p.ExitCode,
                StdOut = stdout.GetAwaiter().GetResult(),
                StdErr = stderr.GetAwaiter().GetResult(),
            };
        }
    }
}
