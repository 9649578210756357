namespace RendaLia;

/// <summary>
/// The program's names and folders, apart from Main (Program.2.cs) so the parts of the program that
/// work with its folders build on their own.
/// </summary>
public static partial class Program
{
    public const string BOS = "BOS";
    public const string ApplicationName = "RendaLia";

    private static readonly string _appDataRoot = OperatingSystem.IsLinux()
        ? "/etc/BOS"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BOS");

    public static string ServerDir => Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    private static string InstanceFolderName => ApplicationName;
    public static string AppDataDir => Path.Combine(_appDataRoot, InstanceFolderName);
    public static string LocalDir => Path.Combine(AppDataDir, "Local");
    public static string TempDir => Path.Combine(AppDataDir, "Temp");
    public static string SystemTempDir => Path.Combine(System.IO.Path.GetTempPath(), BOS, InstanceFolderName);
    private static readonly string _backupsDir = OperatingSystem.IsLinux()
        ? "/var/lib/renrilia/backups"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "renrilia", "backups");
    public static string BackupsDir => _backupsDir;
    public static string BuildingDir => Path.Combine(AppDataDir, "Building");
    public static string DataDir => Path.Combine(BuildingDir, "Data");
    public static string MediaDir => Path.Combine(BuildingDir, "Media");
    public static string DockerDir => Path.Combine(AppDataDir, "Docker");
}
