using RendaLia.OS;

namespace BOSCommon.Helpers.Hardware;

/// <summary>
/// How full the machine's fixed disks are.
/// </summary>
public static class StorageUsage
{
    public static int GetUsedPercentage() => DiskSpace.GetUsedPercentage(DriveInfo.GetDrives()
        .Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed)
        .Select(drive => new DiskSpace(drive.TotalSize, drive.TotalFreeSpace, drive.AvailableFreeSpace)));
}
