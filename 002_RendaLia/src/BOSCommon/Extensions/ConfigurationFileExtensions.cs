namespace BOSCommon.Extensions;

/// <summary>
/// The kinds of configuration file a server accepts, told apart by file extension.
/// </summary>
public enum ConfigurationFileKind
{
    /// <summary>Not a configuration file.</summary>
    Unknown,

    /// <summary>A plain ".zip" archive (backup or export).</summary>
    Zip,

    /// <summary>A ".ccbackup" archive, the name backups are written under.</summary>
    ZipAlternate,

    /// <summary>A ".ccexport" archive holding an exported node subtree.</summary>
    ZipExport,

    /// <summary>A ".backup" archive of a 4.11 server, holding Building/Configuration.bin.</summary>
    ZipLegacy,

    /// <summary>A bare ".bin" configuration file of a 4.11 server.</summary>
    SqliteLegacy,
}

/// <summary>
/// Tells configuration files apart by their extension.
/// </summary>
public static class ConfigurationFileExtensions
{
    /// <summary>
    /// The kind of the file, from its last extension, case-insensitively ("a.CCBACKUP" is
    /// <see cref="ConfigurationFileKind.ZipAlternate"/>); <see cref="ConfigurationFileKind.Unknown"/> otherwise.
    /// </summary>
    public static ConfigurationFileKind GetKind(string fileName) =>
        Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant() switch
        {
            ".zip" => ConfigurationFileKind.Zip,
            ".ccbackup" => ConfigurationFileKind.ZipAlternate,
            ".ccexport" => ConfigurationFileKind.ZipExport,
            ".backup" => ConfigurationFileKind.ZipLegacy,
            ".bin" => ConfigurationFileKind.SqliteLegacy,
            _ => ConfigurationFileKind.Unknown,
        };

    /// <summary>
    /// True for a legacy backup archive, false for a bare legacy configuration file or anything else.
    /// </summary>
    public static bool IsLegacyBackup(this string fileName) => GetKind(fileName) == ConfigurationFileKind.ZipLegacy;
}
