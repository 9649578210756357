namespace RendaLia.Web.Services.KnxImportAI
{
    using System;
    using System.Globalization;
    using System.Text;

    // Cheap provider-independent detector: decides whether a KNX object looks like a
    // status/feedback object without asking the model.
    public static class KnxStatusCandidateDetector
    {
        // Common KNX naming conventions for status objects.
        // English: Status, State, Feedback. German: Rückmeldung (feedback), Istwert (actual value).
        private static readonly string[] Markers =
        {
            "status", "state", "feedback", "ruckmeld", "istwert"
        };

        /// <summary>
        /// A match in either the name or the path is enough, so every object under a folder named
        /// like a status counts as a candidate.
        /// </summary>
        public static bool IsStatusCandidate(string name, string path)
        {
            return ContainsMarker(name) || ContainsMarker(path);
        }

        private static bool ContainsMarker(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Matching is a substring test on lowercased, diacritic-folded text, so
            // "Statusanzeige" or "Zustand_State" also match.
            var folded = FoldDiacritics(text.Trim().ToLowerInvariant());
            foreach (var marker in Markers)
            {
                if (folded.Contains(marker, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        // Strips diacritics so "Rückmeldung" matches the "ruckmeld" marker.
        private static string FoldDiacritics(string text)
        {
            // FormD splits accented letters into a base letter plus combining marks, which are
            // then dropped.
            var normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
    }
}
