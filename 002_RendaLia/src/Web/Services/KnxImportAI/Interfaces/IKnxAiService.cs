/*
 * Returns KNX import mapping suggestions for a request; the call can be cancelled.
 */
using BOSCommon.Dtos;

namespace RendaLia.Web.Services.KnxImportAI.Interfaces;

public interface IKnxAiService
{
    Task<KnxImportMappingResponse> GetSuggestionsAsync(
        KnxImportMappingRequest request,
        CancellationToken cancellationToken);
}
