/*
 * Runs a helper process, by default this same executable with --ensure-microphone-name, and
 * returns the JSON result it writes to standard output. The caller's token and a time limit are
 * linked, so either one cancels the run. The exit code must agree with the result's Verified flag,
 * and the process is killed on exit if it is still running.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using ZenviVel.Audio;

namespace ZenviVel.Services;

internal static class MicrophoneNamingClient
{
    internal static Task<VirtualMicrophoneNamingResult> RepairAsync(CancellationToken token)
    {
        return RunAsync(Environment.ProcessPath, ["--ensure-microphone-name"],
            TimeSpan.FromSeconds(8), token);
    }

    internal static async Task<VirtualMicrophoneNamingResult> RunAsync(
        string? executable,
        IEnumerable<string> arguments,
        TimeSpan limit,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Hitting the limit surfaces as an OperationCanceledException, the same as caller
        // cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(limit);
        var start = new ProcessStartInfo(executable!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);

        using var process = Process.Start(start)
            ?? throw new IOException("Windows microphone naming could not be started.");
        try
        {
            // Reading starts before the wait, so the child cannot block on a full output pipe
            // while waiting to exit.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            var result = JsonSerializer.Deserialize<VirtualMicrophoneNamingResult>(await output)
                ?? throw new IOException("Windows microphone naming returned an empty result.");
            // The exit code must be 0 when Verified is true and 1 when it is false; any other code
            // throws even if the JSON parsed.
            var expected = result.Verified ? 0 : 1;
            if (process.ExitCode != expected)
            {
                throw new IOException("Windows microphone naming exited unexpectedly (" +
                    process.ExitCode + ").");
            }
            return result;
        }
        finally
        {
            // Keeps the child from outliving a timeout or exception; InvalidOperationException is
            // ignored when the process state is no longer available.
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
        }
    }
}
