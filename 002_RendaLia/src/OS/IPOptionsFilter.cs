using BOSCommon.Helpers.Hardware;
using BOSCommon.Log.Common;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RendaLia.OS
{
    /// <summary>
    /// Sets up the firewall rule against CVE-2026-98432 by running a script once per rule version.
    /// </summary>
    public static class IpOptionsFilter
    {
        /// <summary>
        /// The rule set the state file marker tracks.
        /// </summary>
        public const string RuleVersion = "1";

        /// <summary>
        /// The script, next to the executable.
        /// </summary>
        public static string ScriptPath { get; } = Path.Combine(AppContext.BaseDirectory, "Helpers", "Scripts", "ip-options-filter.sh");

        /// <summary>
        /// The greatest time the script gets to run before setting up gives up.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Runs the script and returns its output.
        /// </summary>
        public static Task<string> RunScriptAsync() => BOSCommon.Helpers.Hardware.OS.StartProcessAndReadOutputAsync("bash", $"\"{ScriptPath}\"");

        /// <summary>
        /// Applies the rule from this version if the state file says it is needed, otherwise does nothing.
        /// </summary>
        public static async Task SetUpAsync(string markerFile, Action<MessageType, string, Exception?> log, Func<Task<string>> runScript)
        {
            try
            {
                // The state file records the rule version, so raising RuleVersion makes every
                // device run the script once more.
                string? output = await RunOnceAsync(markerFile, RuleVersion, _timeout, runScript);
                if (output != null)
                {
                    // Only the final line of output is logged; a trailing newline is not a line.
                    string last = output.TrimEnd().Split('\n')[^1].Trim();
                    log(MessageType.Information, "Firewall rule against CVE-2026-98432: " + last + ".", null);
                }
            }
            catch (Exception ex)
            {
                log(MessageType.Warning, "Setting up the firewall rule against CVE-2026-98432 failed. The next start tries again.", ex);
            }
        }

        /// <summary>
        /// Makes sure the state file records <paramref name="ruleVersion"/>, running the script first if it does not.
        /// </summary>
        /// <param name="markerFile">The marker file, created along with its folder if missing.</param>
        /// <param name="ruleVersion">What the marker file has to record.</param>
        /// <param name="timeout">The greatest time <paramref name="runScript"/> gets before this gives up.</param>
        /// <param name="runScript">Runs the script and returns what it printed.</param>
        /// <returns>The script's output, or <c>null</c> when the marker file already had the version.</returns>
        /// <remarks>
        /// The marker file is written only once the script returns, so a machine that loses power
        /// while it is running applies the rule again on the next start.
        /// </remarks>
        public static async Task<string?> RunOnceAsync(string markerFile, string ruleVersion, TimeSpan timeout, Func<Task<string>> runScript)
        {
            // Surrounding whitespace in the state file is ignored when comparing.
            bool current = File.Exists(markerFile) && (await File.ReadAllTextAsync(markerFile)).Trim() == ruleVersion;
            if (current)
            {
                return null;
            }

            // WaitAsync gives up waiting after the timeout, but the script itself is not stopped.
            string output = await runScript().WaitAsync(timeout);
            Directory.CreateDirectory(Path.GetDirectoryName(markerFile)!);
            await File.WriteAllTextAsync(markerFile, ruleVersion);
            return output;
        }
    }
}
