/*
 * Supplies the directories the application uses for data, media, Docker, uploads, backups and
 * temporary files.
 */
namespace RendaLia.Web.Infrastructure.FileSystem.Interfaces;

public interface IAppPaths
{
    string AppDataDir { get; }
    string BuildingDir { get; }
    string DataDir { get; }
    string MediaDir { get; }
    string DockerDir { get; }
    string SystemTempDir { get; }
    string UploadDir { get; }
    string BackupsDir { get; }
}
