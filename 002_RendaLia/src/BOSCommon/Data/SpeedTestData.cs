namespace BOSCommon.Data;

/// <summary>
/// The outcome of one speed test: the figures, or the reason there are none.
/// </summary>
public class SpeedTestData
{
    public double PingMs { get; set; }
    public double DownloadSpeedMbps { get; set; }
    public double UploadSpeedMbps { get; set; }

    /// <summary>
    /// Null when the test succeeded.
    /// </summary>
    public string ErrorMessage { get; set; }
}
