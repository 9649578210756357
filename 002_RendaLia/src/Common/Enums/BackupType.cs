namespace RendaLia.Common.Enums
{
    /// <summary>
    /// Every member has an explicit number, so reordering or inserting members keeps existing
    /// values unchanged.
    /// </summary>
    public enum BackupType
    {
        Manual = 0,      // User-initiated backup
        PreUpdate = 1,   // Before system update
        Automated = 2,   // Scheduled backup
        PreRestore = 3,  // Before restore operation
        Emergency = 4,    // Emergency backup
        PreRevert = 5    // Before revert
    }
}
