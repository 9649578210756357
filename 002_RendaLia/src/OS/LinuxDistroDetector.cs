using BOSCommon.Helpers.Hardware;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RendaLia.OS
{
    /// <summary>
    /// Reads the operating system's own identification (<c>os-release</c>) to tell the distribution apart.
    /// </summary>
    internal static class LinuxDistroDetector
    {
        /// <summary>
        /// The file the operating system writes its own identification data to.
        /// </summary>
        private const string _osReleasePath = "/etc/os-release";

        /// <summary>
        /// Reads and interprets the operating system's identification data.
        /// </summary>
        /// <returns>Unknown if the data is missing or names a distribution not listed here.</returns>
        internal static async Task<HardwareInfo.LinuxDistroEnum> DetectAsync()
        {
            if (!File.Exists(_osReleasePath))
            {
                return HardwareInfo.LinuxDistroEnum.Unknown;
            }

            return Detect(await File.ReadAllLinesAsync(_osReleasePath));
        }

        /// <summary>
        /// Interprets the lines of an <c>os-release</c> file.
        /// </summary>
        /// <param name="osReleaseLines">One line per <c>KEY=value</c> entry, as in the file.</param>
        /// <remarks>
        /// <c>ID</c> decides; only if that one is not listed here <c>ID_LIKE</c> decides.
        /// </remarks>
        internal static HardwareInfo.LinuxDistroEnum Detect(IEnumerable<string> osReleaseLines)
        {
            string? id = null;
            string? idLike = null;
            foreach (string line in osReleaseLines)
            {
                // Lines without '=' or starting with it, such as blanks or comments, are skipped.
                int i = line.IndexOf('=');
                if (i <= 0)
                {
                    continue;
                }
                string key = line[..i].Trim();
                // Quotes are stripped so ID="debian" and ID=debian match alike.
                string value = line[(i + 1)..].Trim().Trim('"', '\'');
                if (string.Equals(key, "ID", StringComparison.Ordinal))
                {
                    // A later duplicate key replaces an earlier one.
                    id = value;
                }
                else if (string.Equals(key, "ID_LIKE", StringComparison.Ordinal))
                {
                    idLike = value;
                }
            }

            HardwareInfo.LinuxDistroEnum distro = DetectFromIdentifiers(id);
            if (distro == HardwareInfo.LinuxDistroEnum.Unknown)
            {
                distro = DetectFromIdentifiers(idLike);
            }
            return distro;
        }

        /// <summary>
        /// Matches an <c>ID</c> or <c>ID_LIKE</c> value against the known root distributions.
        /// </summary>
        private static HardwareInfo.LinuxDistroEnum DetectFromIdentifiers(string? identifiers)
        {
            if (string.IsNullOrWhiteSpace(identifiers))
            {
                return HardwareInfo.LinuxDistroEnum.Unknown;
            }

            // ID_LIKE can list several space-separated parents; the first known one wins.
            foreach (string token in identifiers.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (token.Equals("debian", StringComparison.OrdinalIgnoreCase)
                    || token.Equals("raspbian", StringComparison.OrdinalIgnoreCase))
                {
                    return HardwareInfo.LinuxDistroEnum.Debian;
                }
                if (token.Equals("arch", StringComparison.OrdinalIgnoreCase)
                    || token.Equals("archarm", StringComparison.OrdinalIgnoreCase))
                {
                    return HardwareInfo.LinuxDistroEnum.Arch;
                }
            }

            return HardwareInfo.LinuxDistroEnum.Unknown;
        }
    }
}
