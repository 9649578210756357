namespace BOSCommon.Helpers.Hardware;

/// <summary>
/// Runs the operating system's commands. A command that is missing or fails is reported on the
/// console and its (possibly empty) output returned, so the caller goes on; only
/// <see cref="StartProcessAndReadOutputAsync"/> throws then, for callers that act on the output.
/// </summary>
public static class OS
{
    /// <summary>
    /// Always false: the server runs on .NET, not on Mono.
    /// </summary>
    public static bool Mono => false;

    public static List<string> StartProcessLines(string fileName, string arguments, string workingDirectory = "")
        => StartProcess(fileName, arguments, workingDirectory)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static string StartProcess(string fileName, string arguments, string workingDirectory = "")
        => RunAsync(fileName, arguments, workingDirectory, null).GetAwaiter().GetResult();

    public static void StartProcessSync(string fileName, string arguments, string workingDirectory = "")
        => StartProcess(fileName, arguments, workingDirectory);

    public static Task StartProcessAsync(string fileName, string arguments)
        => RunAsync(fileName, arguments, "", null);

    public static Task<string> StartProcessAndReadOutputAsync(string fileName, string arguments, string standardInput = null)
        => RunAsync(fileName, arguments, "", standardInput, throwOnFailure: true);

    /// <summary>
    /// Starts the command and does not wait for it.
    /// </summary>
    public static void StartProcessDetached(string fileName, string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"{fileName} {arguments}: {ex.Message}");
        }
    }

    private static async Task<string> RunAsync(string fileName, string arguments, string workingDirectory, string standardInput, bool throwOnFailure = false)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = standardInput != null,
            WorkingDirectory = workingDirectory ?? "",
        };
        try
        {
            using var process = Process.Start(startInfo)!;
            if (standardInput != null)
            {
                await process.StandardInput.WriteAsync(standardInput);
                process.StandardInput.Close();
            }
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                string message = $"{fileName} {arguments} exited with {process.ExitCode}: {(await error).Trim()}";
                System.Console.WriteLine(message);
                if (throwOnFailure)
                {
                    throw new InvalidOperationException(message);
                }
            }
            return (await output).Trim();
        }
        catch (Exception ex) when (!throwOnFailure)
        {
            System.Console.WriteLine($"{fileName} {arguments}: {ex.Message}");
            return "";
        }
    }
}
