/*
 * Filters and completes cloud import suggestions against the objects that were actually sent.
 * Sanitize trims each control suggestion, checks its address and pairing, checks its template
 * against the catalog, and drops duplicates and controls that became another's status. It then
 * fills empty templates by majority vote within (path, category) groups and passes each control's
 * template to its status object. SanitizeStatuses handles the separate status list and rejects any
 * address that Sanitize's output already claims. Suggestions are mutated in place, so callers get
 * back the same instances with trimmed and possibly cleared fields.
 */
namespace RendaLia.Web.Services.KnxImportAI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using BOSCommon.Dtos;

    // Validates the cloud's proposal against the raw import DTOs. Pure logic, so it is
    // unit-testable without the cloud.
    public static class KnxResponseSanitizer
    {
        /// <summary>
        /// Accepts only the three-level form, such as "1/2/3" or "31/7/255". Two-level or free-form
        /// addresses fail, and the regex checks digit counts but not numeric ranges.
        /// </summary>
        private static readonly Regex KnxAddressRegex = new(@"^\d{1,5}/\d{1,3}/\d{1,3}$", RegexOptions.Compiled);

        public static List<KnxImportSuggestionDto> Sanitize(IReadOnlyList<KnxImportSuggestionDto> suggestions, IReadOnlyList<KnxImportDto> requestObjects, Func<string, string> deriveCategory, IReadOnlyDictionary<string, HashSet<string>> templateCatalog)
        {
            var validObjects = new List<KnxImportSuggestionDto>(suggestions.Count);
            if (suggestions.Count == 0)
            {
                return validObjects;
            }

            var requestLookup = BuildRequestLookup(requestObjects);
            // Collects the status addresses of accepted controls. It stops a second control from
            // pairing with the same status, and afterwards it strips controls that turned out to
            // be another control's status.
            var usedStatusAddresses = new HashSet<string>(StringComparer.Ordinal);
            var processedAddresses = new HashSet<string>(StringComparer.Ordinal);

            foreach (var suggestion in suggestions)
            {
                Normalize(suggestion);

                // A failed pairing rejects the whole suggestion, not just its status. An address
                // outside the request, a malformed status address or a status already taken each
                // skip the entry.
                if (!TryValidatePairing(suggestion, requestLookup, usedStatusAddresses, out var requestObject))
                {
                    continue;
                }

                // The first occurrence of an address wins, and a later duplicate is skipped even
                // if it carries a different template. An address already used as the status of an
                // earlier control is skipped too.
                if (!processedAddresses.Add(suggestion.Address) || usedStatusAddresses.Contains(suggestion.Address))
                {
                    continue;
                }

                // The status address is reserved only after the entry passed every check, so a
                // rejected suggestion never reserves it.
                if (!string.IsNullOrEmpty(suggestion.StatusAddress))
                {
                    usedStatusAddresses.Add(suggestion.StatusAddress);
                }

                ValidateTemplate(suggestion, requestObject, templateCatalog, deriveCategory);
                validObjects.Add(suggestion);
            }

            // A control paired as the status of an already-accepted group leaves the result set.
            validObjects.RemoveAll(o => usedStatusAddresses.Contains(o.Address));

            // Order matters here. The sibling vote must see only surviving controls, and status
            // objects can inherit a template filled in by the vote only if the vote runs first.
            FillMissingTemplatesFromSiblings(validObjects, requestLookup, deriveCategory, templateCatalog);
            ApplyTemplatesToStatusObjects(validObjects);

            return validObjects;
        }

        // Validates and completes the cloud's complementary status proposals.
        public static List<KnxImportSuggestionDto> SanitizeStatuses(IReadOnlyList<KnxImportSuggestionDto> statuses, IReadOnlyList<KnxImportDto> requestObjects, IReadOnlyList<KnxImportSuggestionDto> sanitizedControls, Func<string, string> deriveCategory, IReadOnlyDictionary<string, HashSet<string>> templateCatalog)
        {
            var validStatuses = new List<KnxImportSuggestionDto>(statuses.Count);
            if (statuses.Count == 0)
            {
                return validStatuses;
            }

            var requestLookup = BuildRequestLookup(requestObjects);

            // Every address the control pass kept, whether as a control or as a status, is
            // off-limits to the status list.
            var claimedAddresses = new HashSet<string>(StringComparer.Ordinal);
            foreach (var control in sanitizedControls)
            {
                claimedAddresses.Add(control.Address);

                if (!string.IsNullOrWhiteSpace(control.StatusAddress))
                {
                    claimedAddresses.Add(control.StatusAddress);
                }
            }

            var processedAddresses = new HashSet<string>(StringComparer.Ordinal);
            foreach (var status in statuses)
            {
                Normalize(status);

                if (string.IsNullOrWhiteSpace(status.Address) ||
                    !KnxAddressRegex.IsMatch(status.Address) ||
                    !requestLookup.TryGetValue(status.Address, out var requestObject) ||
                    claimedAddresses.Contains(status.Address) ||
                    !processedAddresses.Add(status.Address))
                {
                    continue;
                }

                // Status entries are leaves, so any status address the cloud attached to one is
                // discarded rather than validated.
                status.StatusAddress = string.Empty;
                ValidateTemplate(status, requestObject, templateCatalog, deriveCategory);
                validStatuses.Add(status);
            }

            return validStatuses;
        }

        // Dominant-group vote: when clearly more than half of the objects of one (path, category)
        // group carry the same template, the outliers are completed from that majority -- but only
        // if it is unique, so groups with alternating templates are never overruled.
        private static void FillMissingTemplatesFromSiblings(IReadOnlyList<KnxImportSuggestionDto> validObjects, IReadOnlyDictionary<string, KnxImportDto> requestLookup, Func<string, string> deriveCategory, IReadOnlyDictionary<string, HashSet<string>> templateCatalog)
        {
            var groups = new Dictionary<(string Path, string Category), List<KnxImportSuggestionDto>>();
            foreach (var suggestion in validObjects)
            {
                if (!requestLookup.TryGetValue(suggestion.Address, out var requestObject))
                {
                    continue;
                }

                // Groups use the trimmed path and the same category function as the catalog check,
                // and a missing DPT counts as "Undefined".
                var key = (requestObject.Path?.Trim() ?? string.Empty, deriveCategory.Invoke(requestObject.Dpt ?? "Undefined"));
                if (!groups.TryGetValue(key, out var members))
                {
                    members = new List<KnxImportSuggestionDto>();
                    groups[key] = members;
                }

                members.Add(suggestion);
            }

            foreach (var members in groups.Values)
            {
                var templated = members.Where(x => !string.IsNullOrEmpty(x.Template)).ToList();
                // In a group of 5 where 3 carry "X", 3 * 2 = 6 > 5, so the other two get "X". With
                // 2 of 4 templated, 4 <= 4 and nothing changes. Two different templates among the
                // templated members also skip the group.
                if (templated.Count * 2 <= members.Count || templated.Select(x => x.Template).Distinct().Count() != 1)
                {
                    continue;
                }

                var majority = templated[0].Template;
                foreach (var member in members)
                {
                    if (string.IsNullOrEmpty(member.Template))
                    {
                        member.Template = majority;
                        // The copied template is checked against this member's own category and is
                        // cleared again if the catalog does not allow it.
                        ValidateTemplate(member, requestLookup[member.Address], templateCatalog, deriveCategory);
                    }
                }
            }
        }

        // A templated control passes its template on to its status object; a status address that
        // is not in the result yet is added as a status object of its own.
        private static void ApplyTemplatesToStatusObjects(List<KnxImportSuggestionDto> validObjects)
        {
            // Iterates a snapshot because new status objects are appended to validObjects inside
            // the loop, which would otherwise break the enumeration.
            var acceptedStatusEntries = validObjects.ToList();

            var byAddress = new Dictionary<string, KnxImportSuggestionDto>(StringComparer.Ordinal);
            foreach (var suggestion in validObjects)
            {
                byAddress[suggestion.Address] = suggestion;
            }

            foreach (var entry in acceptedStatusEntries)
            {
                // A control without a template creates no status object, so its paired status
                // address stays absent from the result.
                if (string.IsNullOrWhiteSpace(entry.StatusAddress) || string.IsNullOrWhiteSpace(entry.Template))
                {
                    continue;
                }

                if (byAddress.TryGetValue(entry.StatusAddress, out var existing))
                {
                    if (string.IsNullOrWhiteSpace(existing.Template))
                    {
                        existing.Template = entry.Template;
                    }
                }
                else
                {
                    // The new entry is registered in byAddress, so a later control pointing at the
                    // same address updates it instead of adding a second copy.
                    var statusObject = new KnxImportSuggestionDto { Address = entry.StatusAddress, StatusAddress = string.Empty, Template = entry.Template };
                    validObjects.Add(statusObject);
                    byAddress[statusObject.Address] = statusObject;
                }
            }
        }

        /// <summary>
        /// Blank request addresses are ignored, and the first object wins for a repeated address.
        /// Keys are compared ordinally and used as given, without trimming.
        /// </summary>
        private static Dictionary<string, KnxImportDto> BuildRequestLookup(IReadOnlyList<KnxImportDto> requestObjects) =>
            requestObjects.Where(x => !string.IsNullOrWhiteSpace(x.Address)).GroupBy(x => x.Address, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Entries can carry stray whitespace; it is scrubbed before validation so that a padded
        // status address does not drop the pairing.
        private static void Normalize(KnxImportSuggestionDto suggestion)
        {
            suggestion.Address = suggestion.Address?.Trim() ?? string.Empty;
            suggestion.StatusAddress = suggestion.StatusAddress?.Trim() ?? string.Empty;
            suggestion.Template = suggestion.Template?.Trim() ?? string.Empty;
        }

        private static bool TryValidatePairing(KnxImportSuggestionDto suggestion, IReadOnlyDictionary<string, KnxImportDto> requestLookup, HashSet<string> usedStatusAddresses, out KnxImportDto requestObject)
        {
            // Assigned up front because an out parameter must be set on every return path; callers
            // read it only after a true result.
            requestObject = null!;

            if (string.IsNullOrWhiteSpace(suggestion.Address) || !KnxAddressRegex.IsMatch(suggestion.Address))
            {
                return false;
            }

            if (!requestLookup.TryGetValue(suggestion.Address, out requestObject))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(suggestion.StatusAddress))
            {
                return true;
            }

            if (!KnxAddressRegex.IsMatch(suggestion.StatusAddress) || !requestLookup.TryGetValue(suggestion.StatusAddress, out var statusRequestObject))
            {
                return false;
            }

            // A control cannot be its own status, and its DPT must match the status DPT unless
            // either side is "Undefined".
            return suggestion.Address != suggestion.StatusAddress &&
                   !usedStatusAddresses.Contains(suggestion.StatusAddress) &&
                   AreDptsCompatible(requestObject.Dpt, statusRequestObject.Dpt);
        }

        private static bool AreDptsCompatible(string controlDpt, string statusDpt)
        {
            // "Undefined" on either side, in any casing, acts as a wildcard; otherwise the DPT
            // strings must be identical, including case.
            if (string.Equals(controlDpt, "Undefined", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(statusDpt, "Undefined", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(controlDpt, statusDpt, StringComparison.Ordinal);
        }

        private static void ValidateTemplate(KnxImportSuggestionDto suggestion, KnxImportDto requestObject, IReadOnlyDictionary<string, HashSet<string>> templateCatalog, Func<string, string> deriveCategory)
        {
            // An empty template is left alone. A non-empty one survives only if the catalog lists
            // it under the category derived from the object's DPT; otherwise the template is
            // cleared, but the suggestion is still kept.
            if (string.IsNullOrWhiteSpace(suggestion.Template))
            {
                return;
            }

            var category = deriveCategory.Invoke(requestObject.Dpt ?? "Undefined");
            if (!templateCatalog.TryGetValue(category, out var allowedTemplates) || !allowedTemplates.Contains(suggestion.Template))
            {
                suggestion.Template = string.Empty;
            }
        }
    }
}
