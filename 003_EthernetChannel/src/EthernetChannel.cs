using System.Net.Sockets;
using CommonChannel;

namespace EthernetChannel;

/// <summary>
/// Ethernet channel implementation using TCP sockets for TCP/IP communication
/// </summary>
public class GalreriaEthernetChannel : ICommonChannel, IAsyncDisposable
{
    private readonly IChannelLogger _logger;
    private readonly IDataInterceptor? _dataInterceptor;
    private TcpClient? _tcpClient;
    private NetworkStream? _networkStream;
    private bool _disposed;
    private TcpConnectionSettings? _connectionSettings;

    /// <summary>
    /// Connected reflects the state as of the last socket operation, so a peer that has dropped may
    /// still read as connected until the next send or receive.
    /// </summary>
    public bool IsConnected => _tcpClient?.Connected == true;

    public Guid ChannelId { get; } = Guid.NewGuid();

    public GalreriaEthernetChannel(IChannelLogger logger, IDataInterceptor? dataInterceptor = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dataInterceptor = dataInterceptor;
        _tcpClient = new TcpClient();
    }

    /// <summary>
    /// Initialize the TCP channel with connection parameters
    /// </summary>
    public void Initialize(TcpConnectionSettings settings)
    {
        _connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));
        
        // The constructor always creates the client, so this check only matters for a channel
        // whose client has been cleared. The timeouts are in milliseconds, and a value of 0 means
        // no timeout on synchronous operations.
        if (_tcpClient != null)
        {
            _tcpClient.ReceiveTimeout = settings.ReceiveTimeout;
            _tcpClient.SendTimeout = settings.SendTimeout;
            _tcpClient.NoDelay = settings.NoDelay;
            
            // A buffer size of zero or less leaves the socket's default size in place rather than
            // being passed to the socket.
            if (settings.ReceiveBufferSize > 0)
            {
                _tcpClient.ReceiveBufferSize = settings.ReceiveBufferSize;
            }
            
            if (settings.SendBufferSize > 0)
            {
                _tcpClient.SendBufferSize = settings.SendBufferSize;
            }
        }
    }

    /// <summary>
    /// Initialize the TCP channel with host and port
    /// </summary>
    public void Initialize(string host, int port, int receiveTimeout = 30000, int sendTimeout = 30000)
    {
        // Built through the settings class, so NoDelay and both buffer sizes take that class's
        // defaults: true and 8192 bytes.
        Initialize(new TcpConnectionSettings
        {
            Host = host,
            Port = port,
            ReceiveTimeout = receiveTimeout,
            SendTimeout = sendTimeout
        });
    }

    /// <summary>
    /// Open the TCP connection asynchronously
    /// </summary>
    public async ValueTask<ChannelResult> OpenAsync(CancellationToken cancellationToken = default)
    {
        // Initialize must run before this call: with no settings the Initialize call below fails,
        // and that fault is caught and rethrown as CommonChannelException.
        if (_tcpClient!.Connected)
        {
            await _logger.LogAsync(LogLevel.Warning, $"TCP channel {ChannelId} is already connected", null, cancellationToken);
            // A second open attempt on a connected channel is reported through the result code and
            // does not throw.
            return ChannelResult.ERR_STATE_MAC;
        }

        try
        {
            // A TcpClient connects only once, so each open takes a fresh one with the settings put
            // on it again; a closed or dropped connection can then be opened anew.
            _tcpClient.Dispose();
            _tcpClient = new TcpClient();
            Initialize(_connectionSettings!);
            await _tcpClient.ConnectAsync(_connectionSettings!.Host, _connectionSettings!.Port, cancellationToken);
            _networkStream = _tcpClient.GetStream();
            
            await _logger.LogAsync(LogLevel.Information, $"TCP channel {ChannelId} connected successfully", null, cancellationToken);
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(LogLevel.Error, $"Failed to connect TCP channel {ChannelId}", ex, cancellationToken);
            // The original exception is logged but not attached to the thrown exception, so
            // callers only get its details through the logger.
            throw new CommonChannelException();
        }

        return ChannelResult.Success;
    }

    /// <summary>
    /// Close the TCP connection asynchronously
    /// </summary>
    public async ValueTask<ChannelResult> CloseAsync(CancellationToken cancellationToken = default)
    {
        if (!_tcpClient!.Connected)
        {
            return ChannelResult.ERR_STATE_MAC;
        }

        try
        {
            // The stream is closed before the client. Both stay referenced until a later OpenAsync
            // replaces them.
            _networkStream?.Close();
            _tcpClient.Close();
            
            await _logger.LogAsync(LogLevel.Information, $"TCP channel {ChannelId} closed successfully", null, cancellationToken);
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(LogLevel.Error, $"Error closing TCP channel {ChannelId}", ex, cancellationToken);
            throw new CommonChannelException();
        }

        return ChannelResult.Success;
    }

    /// <summary>
    /// Send data asynchronously over TCP
    /// </summary>
    public async ValueTask<int> SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (!_tcpClient!.Connected)
        {
            await _logger.LogAsync(LogLevel.Warning, $"Attempted to send data on disconnected TCP channel {ChannelId}", null, cancellationToken);
            throw new InvalidOperationException("TCP channel is not connected");
        }

        try
        {
            await _networkStream!.WriteAsync(data, cancellationToken);
            // The interceptor only sees data after the write has completed. If WriteAsync throws,
            // nothing is reported to it.
            _dataInterceptor?.InterceptTx(ChannelId, data);
            
            await _logger.LogAsync(LogLevel.Debug, $"Sent {data.Length} bytes on TCP channel {ChannelId}", null, cancellationToken);
            return data.Length;
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(LogLevel.Error, $"Error sending data on TCP channel {ChannelId}", ex, cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Receive data asynchronously from TCP
    /// </summary>
    public async ValueTask<(int BytesReceived, ChannelResult Result)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (!_tcpClient!.Connected)
        {
            await _logger.LogAsync(LogLevel.Warning, $"Attempted to receive data on disconnected TCP channel {ChannelId}", null, cancellationToken);
            throw new InvalidOperationException("TCP channel is not connected");
        }

        try
        {
            // When the remote side has shut down its half of the connection, the read returns
            // zero. In that case no bytes go to the interceptor, yet the result is still Success,
            // so the caller has to treat 0 as end of stream.
            int bytesRead = await _networkStream!.ReadAsync(buffer, cancellationToken);
            
            if (bytesRead > 0)
            {
                _dataInterceptor?.InterceptRx(ChannelId, buffer.Slice(0, bytesRead));
            }
            
            await _logger.LogAsync(LogLevel.Debug, $"Received {bytesRead} bytes on TCP channel {ChannelId}", null, cancellationToken);
            return (bytesRead, ChannelResult.Success);
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(LogLevel.Error, $"Error receiving data on TCP channel {ChannelId}", ex, cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Check the connection health of the TCP channel
    /// </summary>
    public ValueTask<bool> CheckConnectionAsync(CancellationToken cancellationToken = default)
    {
        var isHealthy = _tcpClient!.Connected;
        // This logging call is not awaited, so the health result comes back before the log entry
        // is written, and any exception from the logger goes unobserved.
        _logger.LogAsync(LogLevel.Debug, $"Connection check for TCP channel {ChannelId}: {isHealthy}", null, cancellationToken);
        return ValueTask.FromResult(isHealthy);
    }

    /// <summary>
    /// Dispose the TCP channel and release resources
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // CloseAsync returns ERR_STATE_MAC rather than throwing when the client is not connected,
        // so disposing a channel that was never opened or is already closed still reaches the
        // Dispose calls below.
        await CloseAsync();
            
        _networkStream?.Dispose();
        _tcpClient?.Dispose();

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// TCP connection settings configuration
/// </summary>
public class TcpConnectionSettings
{
    /// <summary>
    /// Remote host to connect to (default: localhost)
    /// </summary>
    public string Host { get; set; } = "localhost";

    /// <summary>
    /// Remote port to connect to (default: 8080)
    /// </summary>
    public int Port { get; set; } = 8080;

    /// <summary>
    /// Receive timeout in milliseconds (default: 30 seconds)
    /// </summary>
    public int ReceiveTimeout { get; set; } = 30000;

    /// <summary>
    /// Send timeout in milliseconds (default: 30 seconds)
    /// </summary>
    public int SendTimeout { get; set; } = 30000;

    /// <summary>
    /// Disable Nagle's algorithm for lower latency (default: true)
    /// </summary>
    public bool NoDelay { get; set; } = true;

    /// <summary>
    /// TCP receive buffer size (default: 8KB)
    /// </summary>
    public int ReceiveBufferSize { get; set; } = 8192;

    /// <summary>
    /// TCP send buffer size (default: 8KB)
    /// </summary>
    public int SendBufferSize { get; set; } = 8192;
}
