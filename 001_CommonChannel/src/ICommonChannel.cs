namespace CommonChannel;

/// <summary>
/// Logging sink used for channel errors and cancellations; an exception is attached only for error
/// entries.
/// </summary>
public interface IChannelLogger
{
	/// <summary>
	/// Awaited inline by the channel, so a slow logger slows down the failing operation.
	/// </summary>
	ValueTask LogAsync(LogLevel level, string message, Exception? exception = null, CancellationToken cancellationToken = default);
}

public enum LogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}

/// <summary>
/// Represents a communication channel that can send and receive data
/// </summary>
public interface ICommonChannel
{
    /// <summary>
    /// Gets the unique identifier for this channel
    /// </summary>
    Guid ChannelId { get; }
    
    /// <summary>
    /// Gets whether the channel is currently connected and ready for communication
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Establishes a connection on the channel
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    ValueTask<ChannelResult> OpenAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Closes the channel for communication
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    ValueTask<ChannelResult> CloseAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Sends data through the channel
    /// </summary>
    /// <param name="data">Data to send</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
	/// <returns>Amount of data actually sent in bytes</returns>
	ValueTask<int> SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Receives data from the channel
    /// </summary>
    /// <param name="buffer">Buffer to store received data</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
	ValueTask<(int BytesReceived, ChannelResult Result)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if the channel is connected
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    ValueTask<bool> CheckConnectionAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Status returned by open, close and receive; Success is zero, so default(ChannelResult) means
/// success.
/// </summary>
public enum ChannelResult
{
	Success = 0,
	No,
	Error,
	Timeout,
	CrcError,
	FrameError,
	Abort,
	Disconnect,
	ERR_STATE_MAC,
	RemoteDisconnected,
	SendError,
}
