// Namespaces of the cloud library that the program imports but takes nothing from.
namespace BOSCloud { }
namespace BOSCloud.Interfaces { }
