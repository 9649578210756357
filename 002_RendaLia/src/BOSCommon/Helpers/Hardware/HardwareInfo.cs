/*
 * Describes the machine by reading files under /proc and /etc. On anything but Linux,
 * GetHardwareInfoAsync returns at once and the properties keep their defaults: Unknown, -1 and
 * false. The board is read before the distribution, because a recognised board turns a Debian
 * result into Raspberry Pi OS.
 */
using RendaLia.OS;

namespace BOSCommon.Helpers.Hardware;

/// <summary>
/// What the machine reports about itself: distribution, board and whether it runs from an SD card.
/// </summary>
public class HardwareInfo
{
    public enum LinuxDistroEnum { Unknown, RaspberryPiOS, Debian, Arch }

    public enum HardwareTypeEnum
    {
        Unknown,
        RaspberryPi,
        RaspberryPi_64_Unknown,
        RaspberryPi_64_5,
        RaspberryPi_64_4,
        RaspberryPi_64_3,
        RaspberryPi_64_ZeroW2,
    }

    public LinuxDistroEnum LinuxDistro { get; set; }
    public HardwareTypeEnum HardwareType { get; set; }
    /// <summary>
    /// -1 marks a version that could not be read.
    /// </summary>
    public int HardwareVersion { get; set; } = -1;
    public int LinuxVersion { get; set; } = -1;
    public bool IsSdCardHardware { get; set; }

    public async Task GetHardwareInfoAsync()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        // The device-tree model string ends in a NUL, which is trimmed so StartsWith and the regex
        // see plain text.
        string model = ReadText("/proc/device-tree/model").TrimEnd('\0');
        var match = Regex.Match(model, @"Raspberry Pi (Zero )?(\d+)");
        if (model.StartsWith("Raspberry Pi"))
        {
            // "Raspberry Pi 4 Model B" gives 4, "Raspberry Pi Zero 2 W" gives 2 with the Zero
            // group set, and a model with no number gives -1.
            HardwareVersion = match.Success ? int.Parse(match.Groups[2].Value) : -1;
            // Any process that is not Arm64 gets plain RaspberryPi whatever the version. On Arm64,
            // a Zero 2 becomes ZeroW2, versions 3 to 5 map directly, and any other version becomes
            // RaspberryPi_64_Unknown.
            HardwareType = RuntimeInformation.ProcessArchitecture != Architecture.Arm64 ? HardwareTypeEnum.RaspberryPi
                : match.Groups[1].Success && HardwareVersion == 2 ? HardwareTypeEnum.RaspberryPi_64_ZeroW2
                : HardwareVersion switch
                {
                    5 => HardwareTypeEnum.RaspberryPi_64_5,
                    4 => HardwareTypeEnum.RaspberryPi_64_4,
                    3 => HardwareTypeEnum.RaspberryPi_64_3,
                    _ => HardwareTypeEnum.RaspberryPi_64_Unknown,
                };
        }

        LinuxDistro = await LinuxDistroDetector.DetectAsync();
        if (LinuxDistro == LinuxDistroEnum.Debian && HardwareType != HardwareTypeEnum.Unknown)
        {
            LinuxDistro = LinuxDistroEnum.RaspberryPiOS;
        }
        // VERSION_ID="12" gives 12, with or without quotes. Multiline lets ^ match at the start of
        // each line of the file.
        var version = Regex.Match(ReadText("/etc/os-release"), "^VERSION_ID=\"?(\\d+)", RegexOptions.Multiline);
        LinuxVersion = version.Success ? int.Parse(version.Groups[1].Value) : -1;

        // The root file system mounted from an MMC block device is an SD card.
        IsSdCardHardware = ReadText("/proc/mounts").Split('\n')
            .Any(line => line.StartsWith("/dev/mmcblk") && line.Split(' ').ElementAtOrDefault(1) == "/");
    }

    /// <summary>
    /// A missing file reads as empty, so each check simply fails to match instead of throwing.
    /// </summary>
    private static string ReadText(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
}
