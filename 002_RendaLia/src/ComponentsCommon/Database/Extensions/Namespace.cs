// A namespace BlocklistService imports; EF Core's own ExecuteUpdateAsync/ExecuteDeleteAsync serve its calls.
namespace ComponentsCommon.Database.Extensions { }
