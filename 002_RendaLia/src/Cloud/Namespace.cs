// ServerController imports this namespace but takes nothing from it; declared here so it exists while CloudClient.cs waits.
namespace RendaLia.Cloud { }
