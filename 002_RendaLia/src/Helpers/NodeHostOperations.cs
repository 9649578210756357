/*
 * Checks whether a host is reached again through usages, by a depth-first walk over each
 * HostObject's Usages with a set of Guids on the current path.
 */
using BOSCommon.Node.Common;
using BOSCommon.Node.Object;
using BOSCommon.References.Common;

namespace RendaLia.Helpers;

public static class NodeHostOperations
{
    public static bool HasCycle(NodeHost root, NodeHost hostToCheck)
    {
        // Seeding hostToCheck makes reaching it from root count as a cycle.
        HashSet<Guid> visited = [hostToCheck.Guid];
        return root.Usages.Any(usage => HasCycle(usage, visited));
    }

    private static bool HasCycle(ReferenceBase referenceToCheck, HashSet<Guid> visitedIds)
    {
        var hostGuid = ((HostObject)referenceToCheck).Host.Guid;

        // If this host was visited in this path, we found a cycle
        if (!visitedIds.Add(hostGuid))
            return true;

        var hasCycle = ((HostObject)referenceToCheck).Host.Usages.Any(usage => HasCycle(usage, visitedIds));
        // Removing on return keeps only the current path, so two branches sharing a host aren't a
        // cycle.
        visitedIds.Remove(hostGuid);
        return hasCycle;
    }
}
