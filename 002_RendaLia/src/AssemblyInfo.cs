using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Style", "IDE0010:Add missing cases", Justification = "no way to disable per-file")]
