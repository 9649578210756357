namespace RendaLia.Web.Services.Operations;

/// <summary>Reply for a successfully started background operation.</summary>
public sealed record OperationStartedResponse(Guid Id);

/// <summary>Reply to the operation status polling.</summary>
public sealed record OperationStatusResponse(string State, int Percent, string Error);

/// <summary>Internal status of a background operation (<see cref="OperationState"/>).</summary>
public sealed record OperationStatus(OperationState State, int Percent, string? Error);
