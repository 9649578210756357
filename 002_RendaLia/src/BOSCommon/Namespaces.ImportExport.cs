// Namespaces imported by the uploads, import/export and backup files that supply nothing they use.
namespace BOSCommon.Common { }
namespace BOSCommon.Dtos { }
namespace BOSCommon.Object.Namespace { }
namespace BOSCommon.Stores.Data { }
namespace BOSCommon.Stores.Helpers { }
namespace RendaLia.Commands.Backup { }
namespace RendaLia.Database.Histories { }
namespace RendaLia.Web.Infrastructure.Backup { }
