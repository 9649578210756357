using BOSCommon.Helpers;
using RendaLia.OS.Systemd;

namespace RendaLia.Network;

// The startup work that rewrites the interface the system boots from. It runs
// once per software version, which is recorded in a marker file.
public static class NetworkFileUpdate
{
    public enum Outcome
    {
        // This software version's work was already done.
        AlreadyDone,
        // There is no boot-time interface to standardize.
        NoFile,
        // The installed systemd is too old for the standard file.
        SystemdTooOld,
        // The file could not be standardized and is left as it is.
        HandEdited,
        // Already standard; nothing was rewritten.
        AlreadyStandard,
        // The interface was rewritten.
        Rewritten,
    }

    public static async Task<Outcome> RunAsync(string networkFile, string markerFile, string version, Func<string> systemctlVersion, Action reload)
    {
        // Trimmed so that a trailing newline in the marker still matches the version.
        if (File.Exists(markerFile) && (await File.ReadAllTextAsync(markerFile)).Trim() == version)
            return Outcome.AlreadyDone;

        Outcome outcome = await StandardizeAsync(networkFile, systemctlVersion, reload);

        // The marker is written for every outcome, so a skipped file is not retried until the
        // version changes. An exception above leaves no marker, and the work runs again on the
        // next start.
        Directory.CreateDirectory(Path.GetDirectoryName(markerFile)!);
        await File.WriteAllTextAsync(markerFile, version);
        return outcome;
    }

    private static async Task<Outcome> StandardizeAsync(string networkFile, Func<string> systemctlVersion, Action reload)
    {
        if (!File.Exists(networkFile))
            return Outcome.NoFile;

        // Checked before reading the file: an old systemd leaves the file alone.
        if (!SystemdNetworkFile.LinkLocalWaitsForDhcp(systemctlVersion()))
            return Outcome.SystemdTooOld;

        string content = await File.ReadAllTextAsync(networkFile);
        string standard = SystemdNetworkFile.Standardize(content);
        if (standard == null)
            return Outcome.HandEdited;
        if (standard == content)
            return Outcome.AlreadyStandard;

        await Systemd.ReplaceIfChangedAsync(networkFile, standard);
        // Reload only after the file is replaced. Unchanged or skipped content triggers no reload.
        reload();
        return Outcome.Rewritten;
    }
}
