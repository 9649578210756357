using System.Net.Http.Json;
using BOSCommon.Dtos;
using RendaLia.Web.Services.KnxImportAI.Interfaces;

namespace RendaLia.Web.Services.KnxImportAI;

/// <summary>
/// Asks the cloud's matching service which KNX objects belong together and which template fits them, then checks
/// the answer against the objects sent.
/// </summary>
public class KnxAiService : IKnxAiService
{
    private const string MatchRoute = "api/rendalia/MatchKnxObjects";
    private static readonly Regex DptMainNumber = new(@"^\s*(?:DPS?T-?)?(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly HttpClient _httpClient;

    public KnxAiService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<KnxImportMappingResponse> GetSuggestionsAsync(KnxImportMappingRequest request, CancellationToken cancellationToken)
    {
        // The cloud gets each object once, under its position in this list.
        var objects = request.Objects.Where(o => !string.IsNullOrWhiteSpace(o?.Address))
            .GroupBy(o => o.Address.Trim(), StringComparer.Ordinal)
            .Select(g => new KnxImportDto { Address = g.Key, Name = g.First().Name, Path = g.First().Path, Dpt = g.First().Dpt }).ToList();
        var templates = (request.Templates ?? new()).ToDictionary(t => t.Key, t => (IReadOnlyList<string>)(t.Value ?? new()));
        var maps = new KnxCloudResponseMaps(
            objects.Select((o, i) => (i, o)).ToDictionary(x => x.i, x => (x.o.Address, DeriveCategory(x.o.Dpt))),
            templates);

        var compact = new
        {
            objects = objects.Select((o, i) => new
            {
                i,
                a = o.Address,
                n = o.Name ?? "",
                p = o.Path ?? "",
                d = o.Dpt ?? "Undefined",
                c = DeriveCategory(o.Dpt),
                s = KnxStatusCandidateDetector.IsStatusCandidate(o.Name, o.Path),
            }),
            templates,
        };

        CloudAnswer answer;
        try
        {
            using var response = await _httpClient.PostAsJsonAsync(BOSUrls.APIUrl + MatchRoute, compact, cancellationToken);
            response.EnsureSuccessStatusCode();
            answer = await response.Content.ReadFromJsonAsync<CloudAnswer>(cancellationToken) ?? new CloudAnswer(null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new UserFacingException("The KNX matching service could not be reached or answered wrongly. Please try again later.", ex);
        }

        var catalog = templates.ToDictionary(t => t.Key, t => t.Value.ToHashSet(StringComparer.Ordinal));
        var controls = KnxResponseSanitizer.Sanitize(KnxCloudResponseTranslator.Translate(answer.Suggestions, maps), objects, DeriveCategory, catalog);
        var statuses = KnxResponseSanitizer.SanitizeStatuses(KnxCloudResponseTranslator.TranslateStatuses(answer.Statuses, maps), objects, controls, DeriveCategory, catalog);
        return new KnxImportMappingResponse { Suggestions = controls, Statuses = statuses };
    }

    /// <summary>
    /// The category of a DPT is its main number ("1.001", "DPT-1" and "DPST-1-1" are "1"); "Undefined" otherwise.
    /// </summary>
    internal static string DeriveCategory(string dpt)
    {
        var match = DptMainNumber.Match(dpt ?? "");
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : "Undefined";
    }

    /// <summary>
    /// The cloud's compact answer: controls with their status objects, and status objects on their own.
    /// </summary>
    private sealed record CloudAnswer(List<KnxCloudSuggestion> Suggestions, List<KnxCloudSuggestion> Statuses);
}
