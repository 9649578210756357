/*
 * Turns compact, index-based cloud suggestions back into import suggestion DTOs.
 * KnxCloudResponseMaps holds the two lookups that the indices point into: object index to address
 * and category, and category to its ordered template list. Both public entry points share one
 * private loop. Translate also turns each status index into a status address, while
 * TranslateStatuses leaves every status address empty. Unresolvable object indices drop the entry,
 * and unresolvable template indices give an empty template rather than an error.
 */
namespace RendaLia.Web.Services.KnxImportAI
{
    using System.Collections.Generic;
    using BOSCommon.Dtos;

    public sealed record KnxCloudResponseMaps(
        IReadOnlyDictionary<int, (string ObjectId, string Category)> Devices,
        IReadOnlyDictionary<string, IReadOnlyList<string>> GroupTemplates);

    public static class KnxCloudResponseTranslator
    {
        public static List<KnxImportSuggestionDto> Translate(
            IReadOnlyList<KnxCloudSuggestion>? suggestions,
            KnxCloudResponseMaps maps)
            => Translate(suggestions, maps, resolvePairing: true);

        public static List<KnxImportSuggestionDto> TranslateStatuses(
            IReadOnlyList<KnxCloudSuggestion>? suggestions,
            KnxCloudResponseMaps maps)
            => Translate(suggestions, maps, resolvePairing: false);

        private static List<KnxImportSuggestionDto> Translate(
            IReadOnlyList<KnxCloudSuggestion>? suggestions,
            KnxCloudResponseMaps maps,
            bool resolvePairing)
        {
            var result = new List<KnxImportSuggestionDto>(suggestions?.Count ?? 0);
            if (suggestions is null)
            {
                return result;
            }

            foreach (var suggestion in suggestions)
            {
                // A null entry, a missing object index or an index absent from Devices drops the
                // suggestion, so the result can be shorter than the input.
                if (suggestion?.I is not int objectIndex || !maps.Devices.TryGetValue(objectIndex, out var device))
                {
                    continue;
                }

                var statusAddress = string.Empty;
                if (resolvePairing && suggestion.S is int statusIndex && maps.Devices.TryGetValue(statusIndex, out var statusDevice))
                {
                    statusAddress = statusDevice.ObjectId;
                }

                var template = ResolveTemplate(suggestion.T, device.Category, maps);

                result.Add(new KnxImportSuggestionDto
                {
                    Address = device.ObjectId,
                    StatusAddress = statusAddress,
                    Template = template
                });
            }

            return result;
        }

        /// <summary>
        /// The template index counts into the list for the object's own category, not a global
        /// list. With a category list of ["A", "B"], T = 1 gives "B", while T = 2, T = -1 or an
        /// unknown category give an empty string.
        /// </summary>
        private static string ResolveTemplate(int? templateIndex, string category, KnxCloudResponseMaps maps)
        {
            if (templateIndex is null || templateIndex.Value < 0)
            {
                return string.Empty;
            }

            if (!maps.GroupTemplates.TryGetValue(category, out var templates))
            {
                return string.Empty;
            }

            return templateIndex.Value < templates.Count
                ? templates[templateIndex.Value]
                : string.Empty;
        }
    }
}
