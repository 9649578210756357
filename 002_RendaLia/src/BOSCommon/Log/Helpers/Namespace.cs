// A namespace of the shared library that UpdatesController imports but takes nothing from.
namespace BOSCommon.Log.Helpers { }
