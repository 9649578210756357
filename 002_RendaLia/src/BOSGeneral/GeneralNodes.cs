using BOSCommon.Node.Common;
using RendaLia.Helpers;

namespace BOSGeneral;

/// <summary>
/// The General node: the server's own settings, below the building.
/// </summary>
public class General : NodeBase { }

/// <summary>
/// Holds the users.
/// </summary>
public class Users : NodeBase { }

/// <summary>
/// Messaging settings.
/// </summary>
public class Messaging : NodeBase { }

/// <summary>
/// Holds the translations, one child per language.
/// </summary>
public class Translations : NodeBase
{
    /// <summary>
    /// Makes the languages of a tree read from a pre-4.12 file fit the database, which holds each
    /// name once under a parent: a repeated name gets a number (" (2)", " (3)", ...).
    /// </summary>
    public void OnBinToJsonUpgrade()
    {
        if (Host == null) return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var language in Host.Nodes)
        {
            var name = language.Name;
            for (var n = 2; !names.Add(name); n++) name = $"{language.Name} ({n})";
            language.Name = name;
        }
    }
}

/// <summary>
/// Holds the device templates.
/// </summary>
public class Templates : NodeBase
{
    /// <summary>
    /// Reports the templates whose object could not be loaded; they stay as they are.
    /// </summary>
    public void InitTemplates()
    {
        if (Host == null) return;
        foreach (var template in Host.GetNodeWithDescendants().Where(x => x.NodeObject is EmptyNode { UnresolvedNodeObject: not null }))
        {
            OutputHelper.Warning($"Template '{template.Path}' could not be loaded.");
        }
    }
}

/// <summary>
/// The media files node ("Files").
/// </summary>
public class Media : NodeBase
{
    /// <summary>
    /// Makes sure the media folder ({Building}/Media) exists.
    /// </summary>
    public void InitMedia() =>
        Directory.CreateDirectory(Path.Combine(BOSCommon.Helpers.Instance.RendaLiaInstance.Server.GetAppDataDir(), "Building", "Media"));
}

/// <summary>
/// Time settings.
/// </summary>
public class Time : NodeBase { }

/// <summary>
/// Sun position settings.
/// </summary>
public class Sun : NodeBase { }

/// <summary>
/// The web sources ("Web").
/// </summary>
public class Sources : NodeBase { }

/// <summary>
/// Holds the APIs the server offers.
/// </summary>
public class API : NodeBase { }

/// <summary>
/// Holds the devices.
/// </summary>
public class Devices : NodeBase { }

/// <summary>
/// Holds the tasks.
/// </summary>
public class Tasks : NodeBase { }

/// <summary>
/// Holds the visualisation themes.
/// </summary>
public class Themes : NodeBase { }

/// <summary>
/// Holds the areas of the building.
/// </summary>
public class Areas : NodeBase { }
