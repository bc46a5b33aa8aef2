namespace CommonChannel;

/// <summary>
/// Base class for all channel implementations that provides common functionality
/// and enforces proper disposal pattern
/// </summary>
public abstract class CommonChannelBase : ICommonChannel, IAsyncDisposable
{
    /// <summary>
    /// Required; the constructor throws ArgumentNullException when no logger is given, so derived
    /// classes can log without null checks.
    /// </summary>
    protected readonly IChannelLogger _logger;
    /// <summary>
    /// Optional; null means no observer, so derived classes must check it before passing traffic
    /// on.
    /// </summary>
    protected readonly IDataInterceptor? _dataInterceptor;
    /// <summary>
    /// Set only after CloseAsync completes in DisposeAsync, so a close that throws leaves the
    /// channel not disposed and a later dispose retries the close.
    /// </summary>
    protected bool _disposed;

    /// <summary>
    /// Assigned once per instance and used to tag log messages and intercepted traffic.
    /// </summary>
    public Guid ChannelId { get; } = Guid.NewGuid();
    public abstract bool IsConnected { get; }

    public CommonChannelBase(IChannelLogger logger, IDataInterceptor? dataInterceptor = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dataInterceptor = dataInterceptor;
    }

    /// <summary>
    /// Opens the channel
    /// </summary>
    public abstract ValueTask<ChannelResult> OpenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the channel
    /// </summary>
    public abstract ValueTask<ChannelResult> CloseAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends data through the channel
    /// </summary>
    public abstract ValueTask<int> SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Receives data from the channel
    /// </summary>
	public abstract ValueTask<(int BytesReceived, ChannelResult Result)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    
    /// <summary>
    /// Checks if the channel is connected
    /// </summary>
    public abstract ValueTask<bool> CheckConnectionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Dispose the channel
    /// </summary>
    public virtual async ValueTask DisposeAsync()
    {
        // Makes repeated dispose calls a no-op after the first one that finished.
        if (_disposed) return;
        // Called with no token, so shutdown cannot be cancelled from here; its ChannelResult is
        // discarded.
        await CloseAsync();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Common exception handling wrapper for async operations
    /// </summary>
    protected async ValueTask<bool> TryExecuteAsync(
        Func<Task> action,
        string operationName,
        CancellationToken cancellationToken)
    {
        // Returns true on success and false on any failure except cancellation, which the caller
        // still sees as an exception.
        try
        {
            await action();
            return true;
        }
        catch (OperationCanceledException)
        {
            // The same token is passed to the logger, so an already cancelled token may also stop
            // this log call.
            await _logger.LogAsync(LogLevel.Debug,
                $"{operationName} was cancelled for channel {ChannelId}",
                cancellationToken: cancellationToken);
            // Rethrows so cancellation is not reported as an ordinary failure.
            throw;
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(LogLevel.Error,
                $"Error during {operationName} for channel {ChannelId}",
                ex,
                cancellationToken);
            return false;
        }
    }
}
