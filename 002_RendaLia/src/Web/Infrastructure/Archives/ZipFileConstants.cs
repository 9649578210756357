/*
 * Fixed entry paths and naming values shared by the archive readers, writers and validators. The
 * const members are plain literals. The static readonly paths are built with Path.Combine at
 * startup, because that call is not a compile-time constant.
 */
namespace RendaLia.Web.Infrastructure.Archives;

public static class ZipFileConstants
{
	public const string MetadataFile = "metadata.json";

	public const string ExportDir = "Export";

	public const string RendaLiaDir = "RendaLia";

	/// <summary>
	/// Path.Combine uses the platform separator, giving "Export\nodes.json" on Windows and
	/// "Export/nodes.json" on Linux.
	/// </summary>
	public static readonly string NodesFile = Path.Combine(ExportDir, "nodes.json");

	public static readonly string ValuesFile = Path.Combine(ExportDir, "values.json");

	public static readonly string MediaFile = Path.Combine(ExportDir, "media.json");

	public static readonly string DataFile = Path.Combine(ExportDir, "data.json");

	public static readonly string BuildingDir = Path.Combine(RendaLiaDir, "Building");

	public static readonly string DockerDir = Path.Combine(RendaLiaDir, "Docker");

	/// <summary>
	/// Three levels deep, for example "RendaLia/Building/Media" on Linux.
	/// </summary>
	public static readonly string MediaDir = Path.Combine(BuildingDir, "Media");

	public static readonly string DataDir = Path.Combine(BuildingDir, "Data");

	public const string TempFileSuffix = ".tmp";

	public const string ZipContentType = "application/zip";

	public const string TempDirPrefix = "bos_";

	public const string TempExportFilePrefix = "bos_export";
}
