// ServerController imports this namespace but takes nothing from it; declared here so it exists while Revert.cs waits.
namespace RendaLia.Helpers.Updates { }
