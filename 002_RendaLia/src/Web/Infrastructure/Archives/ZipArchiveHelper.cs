/*
 * Converts backslashes in archive entry paths to forward slashes and passes null through
 * unchanged.
 */
using System.IO.Compression;
using System.Text.Json;
using BOSCommon.Dtos;
using Newtonsoft.Json;

namespace RendaLia.Web.Infrastructure.Archives;

public class ZipArchiveHelper
{
    public static string? Normalize(string? path)
    {
        return path?.Replace('\\', '/');
    }
}
