namespace RendaLia.Web.Services.Configuration
{
    // Holds the overall progress percentage of a configuration export.
    public class BackupProgressTracker
    {
        /// <summary>
        /// Holds a percentage; no range is enforced here.
        /// </summary>
        public int Percent { get; set; }
    }
}
