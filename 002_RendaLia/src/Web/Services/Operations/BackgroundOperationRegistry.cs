using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using RendaLia.Web.Infrastructure.FileSystem.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RendaLia.Web.Services.Operations;

/// <summary>
/// Runs slow server side operations in the background and exposes their progress over the API.
/// </summary>
/// <remarks>
/// Operations live in memory only: they are not persisted, so a server restart loses them.
/// Only one operation may run at any given time (<see cref="OperationConflictException"/>), and finished
/// operations are forgotten after <see cref="ResultLifetime"/> (<see cref="GetStatus"/> returns
/// <see langword="null"/> afterwards). All running operations are also cancelled when the
/// server shuts down.
/// </remarks>
public sealed class BackgroundOperationRegistry : IDisposable
{
    /// <summary>Error message reported for any unexpected (non-<see cref="UserFacingException"/>) failures.</summary>
    public const string UnexpectedErrorMessage = "An unexpected error occurred.";

    /// <summary>How long a finished operation (and its result file) lives before it is forgotten.</summary>
    public static readonly TimeSpan ResultLifetime = TimeSpan.FromMinutes(10);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IFileSystem _fileSystem;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<BackgroundOperationRegistry> _logger;
    /// <summary>
    /// Linked into every operation's token so a shutdown cancels running work.
    /// </summary>
    private readonly CancellationToken _stopping;
    private readonly Dictionary<Guid, Operation> _operations = new();
    private readonly object _lock = new();

    public BackgroundOperationRegistry(
        IServiceScopeFactory scopeFactory,
        IFileSystem fileSystem,
        TimeProvider timeProvider,
        IHostApplicationLifetime lifetime,
        ILogger<BackgroundOperationRegistry> logger)
    {
        _scopeFactory = scopeFactory;
        _fileSystem = fileSystem;
        _timeProvider = timeProvider;
        _logger = logger;
        _stopping = lifetime.ApplicationStopping;
        // Cancels what is still running and deletes result files once the application has stopped.
        lifetime.ApplicationStopped.Register(Dispose);
    }

    /// <summary>
    /// Starts an operation in the background.
    /// </summary>
    /// <param name="work">
    /// The operation itself. Receives its own (scoped) services container and a cancellation token which also fires
    /// when the server shuts down or the operation is cancelled by its client. It returns the path of its result file
    /// (or <see langword="null"/>). A <see cref="UserFacingException"/> becomes a failed operation with its message. Any other
    /// exception gets logged in full, while the client only sees <see cref="UnexpectedErrorMessage"/>.
    /// </param>
    /// <param name="percent">Optional progress reporting (see <see cref="OperationStatus.Percent"/>).</param>
    /// <param name="keepResultFile">
    /// <see langword="true"/> when the result file must not be deleted once the operation is forgotten or its result has been sent.
    /// </param>
    /// <returns>The ID used to track the operation.</returns>
    /// <exception cref="OperationConflictException">Thrown when another operation is already running.</exception>
    public Guid Start(Func<IServiceProvider, CancellationToken, Task<string?>> work, Func<int>? percent = null, bool keepResultFile = false)
    {
        Operation operation;
        lock (_lock)
        {
            // Expired operations are purged on every access, since no timer does it.
            RemoveExpired();
            // Only running operations block a new start; finished ones waiting for pickup do not.
            if (_operations.Values.Any(o => o.State == OperationState.Running))
                throw new OperationConflictException();

            operation = new Operation(Guid.NewGuid(), percent, CancellationTokenSource.CreateLinkedTokenSource(_stopping), keepResultFile);
            _operations.Add(operation.Id, operation);
            // Completion is assigned under the lock, so GetCompletion never sees the placeholder
            // for a started operation.
            operation.Completion = Task.Run(() => RunAsync(operation, work), CancellationToken.None);
        }
        return operation.Id;
    }

    /// <summary>Current status of an operation (<see langword="null"/> if unknown or expired).</summary>
    public OperationStatus? GetStatus(Guid id)
    {
        lock (_lock)
        {
            RemoveExpired();
            if (!_operations.TryGetValue(id, out var operation)) return null;
            var percent = operation.State switch
                          {
                              OperationState.Running => Math.Clamp(operation.Percent?.Invoke() ?? 0, 0, 100),
                              OperationState.Succeeded => 100,
                              _ => 0,
                          };
            return new OperationStatus(operation.State, percent, operation.Error);
        }
    }

    /// <summary>
    /// Takes the result file of a succeeded operation and forgets the operation. Returns <see langword="false"/> when
    /// the operation is unknown, has not succeeded or has no result file.
    /// </summary>
    public bool TryTakeResultFile(Guid id, [NotNullWhen(true)] out string? resultFile, out bool deleteWhenSent)
    {
        lock (_lock)
        {
            RemoveExpired();
            resultFile = null;
            deleteWhenSent = false;
            if (!_operations.TryGetValue(id, out var operation) || operation.State != OperationState.Succeeded || operation.ResultFile == null) return false;

            resultFile = operation.ResultFile;
            deleteWhenSent = !operation.KeepResultFile;
            // Cleared before Forget so the file handed to the caller is not deleted here.
            operation.ResultFile = null;
            Forget(operation);
            return true;
        }
    }

    /// <summary>Cancels a running operation and drops a finished one.</summary>
    public bool Cancel(Guid id)
    {
        CancellationTokenSource cancellation;
        lock (_lock)
        {
            // Unlike the other lookups this skips RemoveExpired, so an expired operation can still
            // be dropped here.
            if (!_operations.TryGetValue(id, out var operation)) return false;
            if (operation.State != OperationState.Running)
            {
                Forget(operation);
                return true;
            }
            cancellation = operation.Cancellation;
        }
        // Cancelled outside the lock because cancellation callbacks run synchronously and may take
        // the lock themselves.
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { } // The operation raced its own completion
        return true;
    }

    /// <summary>
    /// Task which completes once an operation has finished (or <see langword="null"/> if the operation is
    /// unknown or already forgotten).
    /// </summary>
    public Task? GetCompletion(Guid id)
    {
        lock (_lock)
            return _operations.TryGetValue(id, out var operation) ? operation.Completion : null;
    }

    /// <summary>
    /// Server shutdown: running operations are cancelled and dropped, finished operations are forgotten.
    /// </summary>
    public void Dispose()
    {
        var toCancel = new List<CancellationTokenSource>();
        lock (_lock)
            foreach (var operation in _operations.Values.ToList())
                if (operation.State == OperationState.Running)
                {
                    toCancel.Add(operation.Cancellation);
                    // Running operations are only removed; Finish later finds them gone and
                    // forgets them, which deletes any result file.
                    _operations.Remove(operation.Id);
                }
                else Forget(operation);

        foreach (var cancellation in toCancel)
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
    }

    private async Task RunAsync(Operation operation, Func<IServiceProvider, CancellationToken, Task<string?>> work)
    {
        // Read before the work starts so the token stays usable even if the source is disposed
        // afterwards.
        var cancellationToken = operation.Cancellation.Token;
        try
        {
            // The scope is disposed before Finish runs, so scoped services are released before the
            // operation reports success.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var resultFile = await work(scope.ServiceProvider, cancellationToken);
            Finish(operation, OperationState.Succeeded, null, resultFile);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Background operation {OperationId} was cancelled", operation.Id);
            // A cancelled operation leaves no status behind; GetStatus returns null for it
            // afterwards.
            lock (_lock) Forget(operation);
        }
        catch (UserFacingException exception)
        {
            _logger.LogWarning(exception, "Background operation {OperationId} failed", operation.Id);
            Finish(operation, OperationState.Failed, exception.Message, null);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Background operation {OperationId} failed unexpectedly", operation.Id);
            Finish(operation, OperationState.Failed, UnexpectedErrorMessage, null);
        }
    }

    private void Finish(Operation operation, OperationState state, string? error, string? resultFile)
    {
        lock (_lock)
        {
            operation.State = state;
            operation.Error = error;
            operation.ResultFile = resultFile;
            operation.FinishedAt = _timeProvider.GetUtcNow();
            // Nobody can reach the results of a cancelled or forgotten operation anymore
            if (!_operations.ContainsKey(operation.Id) || (state == OperationState.Succeeded && operation.Cancellation.IsCancellationRequested)) Forget(operation);
        }
    }

    private void RemoveExpired()
    {
        var now = _timeProvider.GetUtcNow();
        // Running operations have no FinishedAt, so the lifted comparison is false and they never
        // expire.
        foreach (var operation in _operations.Values.Where(o => now - o.FinishedAt >= ResultLifetime).ToList())
            Forget(operation);
    }

    private void Forget(Operation operation)
    {
        _operations.Remove(operation.Id);
        // Deletes the file unless the caller asked to keep it; a file already taken has been
        // cleared before this runs.
        if (operation.ResultFile != null && !operation.KeepResultFile) _fileSystem.SafeDeleteFile(operation.ResultFile);
        operation.ResultFile = null;
        // Disposing the source means a late Cancel can throw ObjectDisposedException, which the
        // callers ignore.
        operation.Cancellation.Dispose();
    }

    private sealed class Operation(Guid id, Func<int>? percent, CancellationTokenSource cancellation, bool keepResultFile)
    {
        public Guid Id { get; } = id;
        public bool KeepResultFile { get; } = keepResultFile;
        public Func<int>? Percent { get; } = percent;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public Task Completion { get; set; } = Task.CompletedTask;

        /// <summary>
        /// Defaults to the first enum value, which is expected to be Running.
        /// </summary>
        public OperationState State { get; set; }
        public string? Error { get; set; }
        public string? ResultFile { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
    }
}

/// <summary>Thrown when another background operation (backup/export/restore) is already running.</summary>
public sealed class OperationConflictException() : InvalidOperationException("Another backup, export or restore is in progress.");
