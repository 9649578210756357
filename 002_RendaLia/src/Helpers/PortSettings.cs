/*
 * Reads the HTTP and HTTPS ports from Settings.json in Program.ServerDir, or writes a defaults
 * file when none exists; any error is logged and yields 80 and 443.
 */
namespace RendaLia.Helpers;

public static class PortSettings
{
    public static async Task<(int HttpPort, int HttpsPort)> ReadOrCreateAsync()
    {
        // These defaults serve the new file and every error path.
        Ports portSettings = new(80, 443);
        try
        {
            var settingsPath = Path.Combine(Program.ServerDir, "Settings.json");

            if (File.Exists(settingsPath))
            {
                await using var stream = File.OpenRead(settingsPath);
                var readSettings = await System.Text.Json.JsonSerializer.DeserializeAsync<Ports>(stream, (System.Text.Json.JsonSerializerOptions?)null, default);
                if (readSettings != null)
                    return (readSettings.HttpPort, readSettings.HttpsPort);
                // A JSON body of null deserializes to null; the throw sends it to the catch, which
                // returns the defaults.
                throw new Exception("Invalid settings file");
            }
            else
            {
                // Later runs read this file back with System.Text.Json into Ports.
                await File.WriteAllTextAsync(settingsPath, BOSCommon.Helpers.Serialization.BosSerializer.Serialize(portSettings), default(CancellationToken));
                return (portSettings.HttpPort, portSettings.HttpsPort);
            }
        }
        catch (Exception err)
        {
            OutputHelper.Console("Error reading settings file: " + err.Message);
            return (portSettings.HttpPort, portSettings.HttpsPort);
        }
    }

    private record Ports(int HttpPort, int HttpsPort);
}
