// A namespace BlocklistService imports but takes nothing from.
namespace RendaLia.Common.Configuration { }
