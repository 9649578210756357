/*
 * Forwards directory locations from the static Program class so they can be injected through
 * IAppPaths. Each property reads Program on every access instead of caching the value. UploadDir
 * is derived as the "Upload" subfolder of the system temp directory.
 */
namespace RendaLia.Web.Infrastructure.FileSystem;

using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using System.IO;

/// <summary>
/// Exposes host application paths to the web layer.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public string AppDataDir => Program.AppDataDir;

    public string BuildingDir => Program.BuildingDir;

    public string BackupsDir => Program.BackupsDir;

    public string DataDir => Program.DataDir;

    public string MediaDir => Program.MediaDir;

    public string DockerDir => Program.DockerDir;

    public string SystemTempDir => Program.SystemTempDir;

    public string UploadDir => Path.Combine(this.SystemTempDir, "Upload");
}
