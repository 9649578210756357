using System;
using System.Collections.Generic;

namespace RendaLia.OS
{
    /// <summary>
    /// The space of one disk, in bytes.
    /// </summary>
    /// <param name="TotalBytes">The size of the whole disk.</param>
    /// <param name="FreeBytes">The space the whole disk has left.</param>
    /// <param name="AvailableBytes">The space the calling user may still write.</param>
    public readonly record struct DiskSpace(long TotalBytes, long FreeBytes, long AvailableBytes)
    {
        /// <summary>
        /// The usage of the given disks, in percent rounded up.
        /// </summary>
        /// <remarks>
        /// Used space is the size minus the free space; it is set against the used plus the
        /// available space. Returns -1 when the disks report no space at all.
        /// </remarks>
        public static int GetUsedPercentage(IEnumerable<DiskSpace> disks)
        {
            long used = 0L;
            long available = 0L;
            foreach (DiskSpace disk in disks)
            {
                used += disk.TotalBytes - disk.FreeBytes;
                available += disk.AvailableBytes;
            }

            // No disks, or disks reporting zero, give -1 rather than dividing by zero.
            if (used + available <= 0L)
            {
                return -1;
            }

            // Reserved space counts neither as used nor available; e.g. used 30 and available 70
            // gives 30, and 1 of 3 gives 34 from rounding up.
            return (int)Math.Ceiling(used * 100.0 / (used + available));
        }
    }
}
