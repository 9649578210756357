// Namespaces of the shared library that the program imports but takes nothing from.
namespace BOSCommon { }
namespace BOSCommon.Logging { }
namespace BOSCommon.Constants { }
namespace BOSCommon.DataModels { }
namespace BOSCommon.Entities { }
namespace BOSCommon.Enums { }
namespace BOSCommon.Extensions { }
namespace BOSCommon.Json.Inline { }
namespace BOSCommon.Machine { }
namespace BOSCommon.Units { }
namespace RendaLia.Web { }
namespace RendaLia.Database { }
namespace RendaLia.Web.Views.Components { }
namespace BOSCommon.Node.SpecialNodes { }
namespace BOSCommon.Object.Namespace { }
namespace BOSCommon.Commands { }
