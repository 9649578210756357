/*
 * Wraps this server's calls to the cloud API: license registration, update and installer lookups,
 * hardware data, remote access peer settings, messaging and API access sync. The constructor
 * builds one HttpClient, and every request goes through it. Its base address ends in
 * api/rendalia/, it has a 10 second timeout and it sends a JSON Accept header. Relative endpoint
 * names resolve below that base, while paths starting with a slash reach other paths on the same
 * host. Request bodies go through ContentJson, and build-related queries carry the runtime
 * identifier from GetRid. A null JSON result raises JsonException in most methods, but
 * RegisterControllerAsync falls back to the license passed in and the installer lookups may return
 * null.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using BOSCommon;
using BOSCommon.Helpers;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Interfaces;
using BOSCloud.Interfaces;
using BOSCommon.Extensions;
using BOSCloud.Data;
using Microsoft.AspNetCore.WebUtilities;
using RendaLia.Helpers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RendaLia.Cloud;

public class CloudClient : ICloud
{
    /// <summary>
    /// Shared by every call in this class; its base address is what makes names like "SendEmail"
    /// resolve under api/rendalia/.
    /// </summary>
    public HttpClient HttpClient;

    /// <summary>
    /// Both values are read from the running instance's license on each access rather than stored,
    /// so they reflect the current license.
    /// </summary>
    public int ServerId => BOSCommon.Helpers.Instance.RendaLiaInstance.Server.License.ID;
    public string MachineId => BOSCommon.Helpers.Instance.RendaLiaInstance.Server.License.MachineID;

    private readonly string _url;

    public delegate void TransferStatus(string text);

    public CloudClient()
    {
        // The trailing slash matters: with it, a relative name such as "SendEmail" resolves to
        // .../api/rendalia/SendEmail, while without it the last path segment would be replaced
        // during URI resolution.
        _url = BOSUrls.APIUrl + "api/rendalia/";
        // The 10 second timeout covers each request, and an expired request throws instead of
        // returning a response.
        HttpClient = new HttpClient
        {
            BaseAddress = new Uri(_url),
            Timeout = new TimeSpan(0, 0, 0, 10)
        };

        // Clearing first leaves exactly one JSON entry in the Accept header.
        HttpClient.DefaultRequestHeaders.Accept.Clear();
        HttpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        
        // Disable Expect: 100-continue
        HttpClient.DefaultRequestHeaders.ExpectContinue = false;
    }

    /// <summary>
    /// A non-success status throws before the body is read, but a null body or JSON that does not
    /// fit License2 leaves the caller with the license it passed in.
    /// </summary>
    public async Task<License2> RegisterControllerAsync(License2 currentLicense)
    {
        var jsonContent = ContentJson(currentLicense);
        var result = await HttpClient.PostAsync("RegisterController", jsonContent);
        result.EnsureSuccessStatusCode();

        try
        {
            var newLicense = await result.Content.ReadFromJsonAsync<License2>();
            if (newLicense == null) return currentLicense;
            return newLicense;
        }
        catch (JsonException) //Fails when Trial is not supported
        {
            return currentLicense;
        }
    }

    /// <summary>
    /// Get the server
    /// semantic version
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public async Task<UpdateData> GetUpdatesSemanticVersion(string type)
    {
        // An empty collection from ParseQueryString URL-encodes its keys and values in ToString,
        // giving a string like semanticVersion=…&type=…&rid=linux-x64.
        var versionParams = HttpUtility.ParseQueryString(string.Empty);
        versionParams["semanticVersion"] = BOSCommon.Helpers.Instance.GlobalVariables.GetBosBuildVersionString();
        versionParams["type"] = type;
        versionParams["rid"] = GetRid();
        var queryString = versionParams.ToString();

        var result = await HttpClient.GetAsync($"GetUpdatesSemanticVersion?{queryString}");
        // The body is read whatever the status code was; only a null result is turned into a
        // JsonException.
        return await result.Content.ReadFromJsonAsync<UpdateData>() ?? throw new JsonException();
    }

    /// <summary>
    /// Get the URL for the latest ClientInstaller.msi from NORSAVANGitReleases.cs
    /// </summary>
    /// <returns></returns>
    public Task<string?> GetClientInstallerUrl(string version)
        => GetInstallerUrlAsync("GetClientInstallerUrl", version);

    public Task<string?> GetConfigInstallerUrl(string version)
        => GetInstallerUrlAsync("GetConfigInstallerUrl", version);
    
    /// <summary>
    /// Both installer lookups share this method; for endpoint "GetConfigInstallerUrl" and version
    /// "x", the request path becomes "GetConfigInstallerUrl?version=x" with the value encoded.
    /// </summary>
    private async Task<string?> GetInstallerUrlAsync(string endpoint, string version)
    {
        var queryString = QueryHelpers.AddQueryString(endpoint, new Dictionary<string, string?>
        {
            {"version", version}
        });
        var result = await HttpClient.GetAsync(queryString);
        
        // BOSCloud returns 404 when no matching build is available.
        if (result.StatusCode == HttpStatusCode.NotFound)
            return null;
        
        // Any failure status other than 404 throws here, so a null return means only that no build
        // matched.
        result.EnsureSuccessStatusCode();

        return await result.Content.ReadFromJsonAsync<string>()
               ?? throw new JsonException("Failed to read and deserialize installer URL response");
    }

    /// <summary>
    /// Get the HardwareData for the HardwareGuard Dashboard on BOSCloud.cs
    /// </summary>
    /// <param name="serverId"></param>
    /// <returns></returns>
    public async Task<HardwareData> GetHardwareData(string serverId)
    {
        // The id is sent exactly as given, not taken from the ServerId property.
        var versionParams = HttpUtility.ParseQueryString(string.Empty);
        versionParams["id"] = serverId;
        var queryString = versionParams.ToString();

        var result = await HttpClient.GetAsync($"GetHardwareData?{queryString}");
        return await result.Content.ReadFromJsonAsync<HardwareData>() ?? throw new JsonException();
    }

    public async Task<WireGuardPeerSettingsResponse> GetWireGuardPeerSettingsAsync(string wireguardPublicKey)
    {
        var serverId = ServerId;
        var machineId = MachineId;
        // A null key or one of only spaces becomes empty here and is then rejected by the check
        // below.
        var publicKey = wireguardPublicKey?.Trim() ?? string.Empty;

        // The check runs before any network call, so nothing is sent with a zero or negative
        // server id or blank values, and the message carries the values for diagnosis.
        if (serverId <= 0 || string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(publicKey))
        {
            throw new InvalidOperationException(
                $"Remote access settings request was not sent because required values are missing. ServerId={serverId}, MachineId={machineId}, PublicKey={publicKey}.");
        }

        // The anonymous object's property names serverId, machineId and publicKey become the JSON
        // field names when BosSerializer writes it.
        object request = new { serverId, machineId, publicKey };

        using var requestContent = ContentJson(request);
        // A path starting with a slash replaces the base path, so this goes to
        // /api/RendaLiaWireGuard on the same host instead of below api/rendalia/.
        using var response = await HttpClient.PostAsync("/api/RendaLiaWireGuard/GetPeerSettings", requestContent);

        // The body is read here instead of calling EnsureSuccessStatusCode, so the server's error
        // text ends up in the exception message.
        if (!response.IsSuccessStatusCode)
        {
            string responseBody;
            try
            {
                responseBody = await response.Content.ReadAsStringAsync();
            }
            catch (Exception readException)
            {
                // A failed read is replaced by placeholder text, so the caller still sees the
                // original HTTP status rather than the read error.
                responseBody = $"<failed to read response body: {readException.Message}>";
            }

            // Passing the status code lets callers branch on HttpRequestException.StatusCode.
            throw new HttpRequestException(
                $"Remote access settings request failed. Status: {(int)response.StatusCode} ({response.ReasonPhrase}). Response: {responseBody}",
                null,
                response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<WireGuardPeerSettingsResponse>()
               ?? throw new JsonException("Failed to read the remote access settings response.");
    }

    public async Task<string?> GetWireGuardWindowsInstallUrlAsync(string architecture)
    {
        // The leading slash routes outside api/rendalia/, as in the peer settings call; unlike the
        // installer lookups, a 404 here throws.
        var queryString = QueryHelpers.AddQueryString("/api/RendaLiaWireGuard/GetWindowsInstallUrl", new Dictionary<string, string?>
        {
            {"architecture", architecture}
        });

        var result = await HttpClient.GetAsync(queryString);
        result.EnsureSuccessStatusCode();

        return await result.Content.ReadFromJsonAsync<string>()
               ?? throw new JsonException("Failed to read the remote access installer URL response.");
    }

    public async Task<SendMessageResult> SendEmail(SendEmailParams param)
    {
        // When messaging is disabled, a failed result is returned without contacting the server;
        // the three Send methods share this check, while SyncAPIAccesses does not.
        if (GlobalFlags.PreventMessaging)
            return new SendMessageResult() { Success = false, Status = "Messaging is currently disabled." };

        var result = await HttpClient.PostAsync("SendEmail", ContentJson(param));
        return await result.Content.ReadFromJsonAsync<SendMessageResult>() ?? throw new JsonException();
    }

    public async Task<SendMessageResult> SendNotificationAndroid(SendPushParams param)
    {
        if (GlobalFlags.PreventMessaging)
            return new SendMessageResult() { Success = false, Status = "Messaging is currently disabled." };

        var result = await HttpClient.PostAsync("SendNotificationAndroid", ContentJson(param));
        return await result.Content.ReadFromJsonAsync<SendMessageResult>() ?? throw new JsonException();
    }

    public async Task<SendMessageResult> SendNotificationiOS(SendPushParams param)
    {
        if (GlobalFlags.PreventMessaging)
            return new SendMessageResult() { Success = false, Status = "Messaging is currently disabled." };

        var result = await HttpClient.PostAsync("SendNotificationiOS", ContentJson(param));
        return await result.Content.ReadFromJsonAsync<SendMessageResult>() ?? throw new JsonException();
    }

    public async Task<SendMessageResult> SyncAPIAccesses(ApiAccesses accesses)
    {
        var result = await HttpClient.PostAsync("SyncAPIAccesses", ContentJson(accesses));
        return await result.Content.ReadFromJsonAsync<SendMessageResult>() ?? throw new JsonException();
    }

    /// <summary>
    /// Requests are serialized with BosSerializer, while responses are read with ReadFromJsonAsync.
    /// </summary>
    public static HttpContent ContentJson(object obj)
    {
        return new StringContent(BosSerializer.Serialize(obj), Encoding.UTF8, "application/json");
    }

    public async Task<List<UpdateData>> GetAvailablePullRequestBuildsAsync(CancellationToken token)
    {
        // The build version and rid tell the server which pull request builds fit this install;
        // the token cancels both the request and the body read.
        var queryString = QueryHelpers.AddQueryString("GetLatestPullRequests", new Dictionary<string, string?>
        {
            {"version", BOSCommon.Helpers.Instance.GlobalVariables.GetBosBuildVersionString()},
            {"rid", GetRid()}
        });

        var result = await HttpClient.GetAsync(queryString, token);
        result.EnsureSuccessStatusCode();

        var payload = await result.Content.ReadFromJsonAsync<List<UpdateData>>(token);
        return payload ?? throw new JsonException("Failed to read pull request builds.");
    }

    /// <summary>
    /// Gives a runtime identifier such as "linux-x64": any OS other than Linux maps to "win", and
    /// the architecture enum name is lowercased, so Arm64 becomes "arm64".
    /// </summary>
    private static string GetRid()
    {
        var os = OperatingSystem.IsLinux() 
            ? "linux" 
            : "win";
        
        var arch = RuntimeInformation.ProcessArchitecture
            .ToString()
            .ToLowerInvariant();

        return $"{os}-{arch}";
    }
}
