namespace BOSCommon.Dtos;

/// <summary>
/// Describes an exported configuration subtree.
/// </summary>
public class ExportConfigurationMetadataDto
{
    public string Comment { get; set; }
    public bool ValuesIncluded { get; set; }
    public string ExportedNodePath { get; set; }
}

/// <summary>
/// Describes the server a configuration backup was taken on.
/// </summary>
public class ConfigurationMetadataBackupDto
{
    public string ServerName { get; set; }
    public int LicenseId { get; set; }
    public string BackupType { get; set; }
    public string ControllerSerial { get; set; }
    public string ControllerType { get; set; }
    public int HardwareVersion { get; set; }
    public bool IsLinux { get; set; }
    public string LinuxDistro { get; set; }
    public int LinuxVersion { get; set; }
    public List<ContainerMetadataBackupDto> Containers { get; set; }
    public string Comment { get; set; }
}

/// <summary>
/// A container that ran on the server when the backup was taken.
/// </summary>
public class ContainerMetadataBackupDto
{
    public string Name { get; set; }
    public string Image { get; set; }
}
