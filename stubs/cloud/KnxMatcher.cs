// Stand-in for the maker's cloud: KNX matching computed from the objects sent, without a model.
namespace CloudStandIn;

/// <summary>
/// A KNX object in the server's compact form: index, group address, name, path, DPT, category and whether its
/// name or path marks it as a status object.
/// </summary>
public sealed record KnxObject(int I, string A, string N, string P, string D, string C, bool S);

/// <summary>
/// The server's matching request: the objects and the templates per category.
/// </summary>
public sealed record KnxMatchRequest(List<KnxObject> Objects, Dictionary<string, List<string>>? Templates);

/// <summary>
/// One answer entry: object index, status object index, template position in the category's list.
/// </summary>
public sealed record KnxMatch(int I, int? S, int? T);

public static class KnxMatcher
{
    /// <summary>
    /// Pairs each control with the nearest unused status object of the same main and middle group and the same
    /// DPT; a template is the first of the object's category whose name occurs in the object's name or path.
    /// Status objects left unpaired are answered on their own.
    /// </summary>
    public static (List<KnxMatch> Suggestions, List<KnxMatch> Statuses) Match(KnxMatchRequest request)
    {
        var templates = request.Templates ?? new();
        var statusCandidates = request.Objects.Where(o => o.S).ToList();
        var used = new HashSet<int>();
        var suggestions = new List<KnxMatch>();

        foreach (var control in request.Objects.Where(o => !o.S))
        {
            var status = statusCandidates
                .Where(s => !used.Contains(s.I) && Group(s.A) == Group(control.A) && s.D == control.D)
                .OrderBy(s => Math.Abs(Sub(s.A) - Sub(control.A)))
                .FirstOrDefault();
            if (status != null)
            {
                used.Add(status.I);
            }
            suggestions.Add(new KnxMatch(control.I, status?.I, Template(control, templates)));
        }

        var statuses = statusCandidates.Where(s => !used.Contains(s.I))
            .Select(s => new KnxMatch(s.I, null, Template(s, templates))).ToList();
        return (suggestions, statuses);
    }

    private static string Group(string address) => address[..Math.Max(0, address.LastIndexOf('/'))];

    private static int Sub(string address) => int.TryParse(address[(address.LastIndexOf('/') + 1)..], out int sub) ? sub : 0;

    private static int? Template(KnxObject knxObject, Dictionary<string, List<string>> templates)
    {
        if (!templates.TryGetValue(knxObject.C, out var list))
        {
            return null;
        }
        int index = list.FindIndex(t => knxObject.N.Contains(t, StringComparison.OrdinalIgnoreCase)
                                        || knxObject.P.Contains(t, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? null : index;
    }
}
