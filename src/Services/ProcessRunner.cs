using System.Diagnostics;
using System.Text;

namespace ZenraNor.ServerInstaller.Services;

/// <summary>
/// Exit code and the complete standard output and error of a finished process.
/// </summary>
public sealed record ProcessResult(int ExitCode, string Output, string Error);

public static class ProcessRunner
{
    /// <summary>
    /// Runs the process to its end, reading stdout and stderr at the same time so neither pipe can
    /// fill up and stall it. Each stdout line is handed to outputLine as it arrives. Cancelling
    /// kills the whole process tree and throws OperationCanceledException.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(ProcessStartInfo info, CancellationToken cancellationToken, Action<string>? outputLine = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Prozess konnte nicht gestartet werden: " + info.FileName);
        using var registration = cancellationToken.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });

        var output = ReadLinesAsync(process.StandardOutput, outputLine);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await Task.WhenAll(output, error);
        await process.WaitForExitAsync(CancellationToken.None);
        cancellationToken.ThrowIfCancellationRequested();
        return new ProcessResult(process.ExitCode, output.Result, error.Result);
    }

    private static async Task<string> ReadLinesAsync(StreamReader reader, Action<string>? outputLine)
    {
        var text = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line)
        {
            text.Append(line).Append('\n');
            outputLine?.Invoke(line);
        }
        return text.ToString();
    }
}
