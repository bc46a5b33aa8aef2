/*
 * Exposes a System.IO.Ports serial port as a channel built on CommonChannelBase: Initialize copies
 * line settings onto the port, OpenAsync and CloseAsync change its state, SendAsync and
 * ReceiveAsync move bytes through its BaseStream, and DisposeAsync tears it down. Open, close,
 * send, receive and dispose each take the single-slot _portLock, so only one of them works on the
 * port at a time. Settings reach the port only through Initialize, which takes no lock. Sent and
 * received bytes go to the optional interceptor and are logged at Trace level.
 */
using System.IO.Ports;
using CommonChannel;

namespace Rs232Channel;

public class SerialPortChannel : CommonChannelBase
{
    private SerialPort _serialPort;
    private SerialPortSettings _connectionSettings; // Store settings directly

    /// <summary>
    /// Reads the port's own open flag, and gives false if the port is null.
    /// </summary>
    public override bool IsConnected => _serialPort?.IsOpen ?? false;

    /// <summary>
    /// A SemaphoreSlim lets its holders await while holding it, which a lock statement does not
    /// allow.
    /// </summary>
    private readonly SemaphoreSlim _portLock = new(1, 1);

    public SerialPortChannel(IChannelLogger logger, IDataInterceptor? dataInterceptor = null)
        : base(logger, dataInterceptor)
    {
        // The port starts with SerialPort's own defaults until Initialize copies settings onto it.
        _serialPort = new SerialPort();
    }

    public void Initialize(SerialPortSettings settings)
    {
        // Null settings throw before any port property has been changed.
        _connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));

        if (_serialPort != null)
        {
            // SerialPort throws if PortName is changed while the port is open, so this belongs
            // before OpenAsync or after CloseAsync.
            _serialPort.PortName = settings.PortName;
            _serialPort.BaudRate = settings.BaudRate;
            _serialPort.DataBits = settings.DataBits;
            _serialPort.Parity = settings.Parity;
            _serialPort.StopBits = settings.StopBits;
            _serialPort.Handshake = settings.Handshake;
            _serialPort.RtsEnable = settings.RtsEnable;
            _serialPort.DtrEnable = settings.DtrEnable;
        }
    }

    /// <summary>
    /// Convenience overload whose defaults match SerialPortSettings apart from the required port
    /// name; for example, Initialize("COM3") gives 9600 baud, 8 data bits, no parity, one stop bit
    /// and no handshake.
    /// </summary>
    public void Initialize(
        string portName,
        int baudRate = 9600,
        int dataBits = 8,
        Parity parity = Parity.None,
        StopBits stopBits = StopBits.One,
        Handshake handshake = Handshake.None,
        bool rtsEnable = false,
        bool dtrEnable = false
    )
    {
        Initialize(new SerialPortSettings
        {
            PortName = portName,
            BaudRate = baudRate,
            DataBits = dataBits,
            Parity = parity,
            StopBits = stopBits,
            Handshake = handshake,
            RtsEnable = rtsEnable,
            DtrEnable = dtrEnable
        });
    }

    public override async ValueTask<ChannelResult> OpenAsync(
        CancellationToken cancellationToken = default
    )
    {
        // A token cancelled during this wait throws before the try, so the finally does not
        // release a slot that was never taken.
        await _portLock.WaitAsync(cancellationToken);
        try
        {
            if (_serialPort.IsOpen)
            {
                await _logger.LogAsync(
                    LogLevel.Warning,
                    $"Serial port channel {ChannelId} is already open",
                    cancellationToken: cancellationToken
                );
                // An already-open port is left alone, and the call reports RemoteDisconnected
                // after the warning.
                return ChannelResult.RemoteDisconnected;
            }

            await _logger.LogAsync(
                LogLevel.Information,
                $"Opening serial port channel {ChannelId} on {_serialPort.PortName}",
                cancellationToken: cancellationToken
            );

            try
            {
                // Set buffer size and timeout
                _serialPort.ReadBufferSize = 4096;
                // Buffer sizes cannot be changed on an open port, so they are set before Open; the
                // 500 ms timeouts apply to the port's blocking reads and writes.
                _serialPort.WriteBufferSize = 4096;
                _serialPort.ReadTimeout = 500;
                _serialPort.WriteTimeout = 500;

                // Open the port with explicit error handling
                await Task.Run(
                    () =>
                    {
                        // Open blocks, so it runs on a pool thread; the token only stops the task
                        // from starting and cannot abort an Open already under way.
                        _serialPort.Open();
                    },
                    cancellationToken
                );
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure in buffer setup or Open, other than cancellation, is logged and
                // becomes SendError. Cancellation goes on to the outer catch.
                await _logger.LogAsync(
                    LogLevel.Error,
                    $"Failed to open serial port channel {ChannelId} on {_serialPort.PortName}",
                    ex,
                    cancellationToken
                );
                // A failed open is reported as a result value rather than thrown.
                return ChannelResult.SendError;
            }

            await _logger.LogAsync(
                LogLevel.Information,
                $"Serial port channel {ChannelId} opened successfully on {_serialPort.PortName}",
                cancellationToken: cancellationToken
            );
            return ChannelResult.Success;
        }
        catch (OperationCanceledException)
        {
            await _logger.LogAsync(
                LogLevel.Trace,
                $"Opening serial port channel {ChannelId} was cancelled",
                cancellationToken: cancellationToken
            );
            // Cancellation from the lock wait or from Task.Run is rethrown after the trace entry.
            throw;
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(
                LogLevel.Error,
                $"Failed to open serial port channel {ChannelId} on {_serialPort.PortName}",
                ex,
                cancellationToken
            );
            // Only failures outside the inner try reach this catch, such as one from the logger,
            // and they are rethrown.
            throw;
        }
        finally
        {
            // Reached only after WaitAsync succeeded, so every acquired slot is given back.
            _portLock.Release();
        }
    }

    public override async ValueTask<ChannelResult> CloseAsync(
        CancellationToken cancellationToken = default
    )
    {
        await _portLock.WaitAsync(cancellationToken);
        try
        {
            if (!_serialPort.IsOpen)
            {
                // Closing a port that is not open returns at once and writes no log entry.
                return ChannelResult.RemoteDisconnected;
            }

            await _logger.LogAsync(
                LogLevel.Information,
                $"Closing serial port channel {ChannelId}",
                cancellationToken: cancellationToken
            );
            // Close runs on a pool thread, like Open.
            await Task.Run(() => _serialPort.Close(), cancellationToken);
            await _logger.LogAsync(
                LogLevel.Information,
                $"Serial port channel {ChannelId} closed successfully",
                cancellationToken: cancellationToken
            );
            return ChannelResult.Success;
        }
        catch (OperationCanceledException)
        {
            await _logger.LogAsync(
                LogLevel.Trace,
                $"Closing serial port channel {ChannelId} was cancelled",
                cancellationToken: cancellationToken
            );
            throw;
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(
                LogLevel.Error,
                $"Error closing serial port channel {ChannelId}",
                ex,
                cancellationToken
            );
            // Unlike OpenAsync's outer catch, close failures become a SendError result and are not
            // thrown.
            return ChannelResult.SendError;
        }
        finally
        {
            _portLock.Release();
        }
    }

    /// <summary>
    /// Returns data.Length once the write has succeeded; a cancelled or failed write throws.
    /// </summary>
    public override async ValueTask<int> SendAsync(
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken = default
    )
    {
        // The open check runs before taking the lock, so a closed port throws without waiting
        // behind other operations.
        if (!_serialPort.IsOpen)
        {
            await _logger.LogAsync(
                LogLevel.Warning,
                $"Attempted to send data on closed serial port channel {ChannelId}",
                cancellationToken: cancellationToken
            );
            throw new InvalidOperationException("Serial port channel is not open");
        }

        await _portLock.WaitAsync(cancellationToken);
        try
        {
            // If the write throws, the interceptor below never sees the data.
            await _serialPort.BaseStream.WriteAsync(data, cancellationToken);
            _dataInterceptor?.InterceptTx(ChannelId, data);
            await _logger.LogAsync(
                LogLevel.Trace,
                $"Sent {data.Length} bytes on serial port channel {ChannelId}",
                cancellationToken: cancellationToken
            );
            return data.Length;
        }
        catch (OperationCanceledException)
        {
            await _logger.LogAsync(
                LogLevel.Trace,
                $"Send operation cancelled for channel {ChannelId}",
                cancellationToken: cancellationToken
            );
            throw;
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(
                LogLevel.Error,
                $"Error sending data on serial port channel {ChannelId}",
                ex,
                cancellationToken
            );
            throw;
        }
        finally
        {
            _portLock.Release();
        }
    }

    public override async ValueTask<(
        int BytesReceived,
        ChannelResult Result
    )> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // The lock is held for the whole receive, delays included, so a pending send waits for it.
        await _portLock.WaitAsync(cancellationToken);
        try
        {
            if (!_serialPort.IsOpen)
            {
                // Thrown inside the try, so it is logged as an error, rethrown, and the lock is
                // still released.
                throw new InvalidOperationException("Serial port channel is not open");
            }

            // BytesToRead is sampled first so that no read is started when nothing is waiting,
            // which keeps the call from blocking on the stream.
            int bytesAvailable = _serialPort.BytesToRead;

            if (bytesAvailable > 0)
            {
                // The read fills at most buffer.Length bytes; with 10 bytes waiting and a 4-byte
                // buffer it returns 4 and the other 6 stay for the next call.
                int bytesRead = await _serialPort
                    .BaseStream.ReadAsync(buffer, cancellationToken)
                    .ConfigureAwait(false);

                if (bytesRead > 0)
                {
                    // Only the filled part of the buffer is passed on, not the whole buffer.
                    _dataInterceptor?.InterceptRx(ChannelId, buffer[..bytesRead]);
                    await _logger.LogAsync(
                        LogLevel.Trace,
                        $"Received {bytesRead} bytes on serial port channel {ChannelId}",
                        cancellationToken: cancellationToken
                    );
                }
                else if (!cancellationToken.IsCancellationRequested)
                {
                    // A read that returned nothing is followed by a 200 ms pause before the call
                    // returns.
                    await Task.Delay(200, cancellationToken); // Small delay to prevent busy-waiting
                }

                return (bytesRead, ChannelResult.Success);
            }

            if (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(
                    10,
                    cancellationToken
                ); // Delay to prevent busy-waiting while data gets in
            }

            // bytesAvailable is 0 at this point, so a caller polling in a loop gets (0, Success)
            // roughly every 10 ms while the line is idle.
            return (bytesAvailable, ChannelResult.Success);
        }
        catch (OperationCanceledException)
        {
            await _logger.LogAsync(
                LogLevel.Trace,
                $"Receive operation cancelled for channel {ChannelId}",
                cancellationToken: cancellationToken
            );
            throw;
        }
        catch (Exception ex)
        {
            await _logger.LogAsync(
                LogLevel.Error,
                $"Error receiving data on serial port channel {ChannelId}",
                ex,
                cancellationToken
            );
            throw;
        }
        finally
        {
            _portLock.Release();
        }
    }

    public override async ValueTask<bool> CheckConnectionAsync(
        CancellationToken cancellationToken = default
    )
    {
        // Reads only the local open flag without taking the lock; it does not probe the device at
        // the other end.
        bool isConnected = _serialPort.IsOpen;
        await _logger.LogAsync(
            LogLevel.Trace,
            $"Connection check for serial port channel {ChannelId}: {isConnected}",
            cancellationToken: cancellationToken
        );
        return isConnected;
    }

    /// <summary>
    /// Waits for the lock, so an operation in progress ends before the port is closed and disposed
    /// and the lock is disposed in the finally below.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        // _disposed comes from the base class; this first check skips the lock wait on repeated
        // calls.
        if (_disposed)
        {
            return;
        }

        try
        {
            // Once the operation holding the lock has released it, clean up properly
            if (await _portLock.WaitAsync(Timeout.InfiniteTimeSpan))
            {
                try
                {
                    // Checked again under the lock because another dispose may have finished while
                    // this one waited.
                    if (_disposed)
                    {
                        return;
                    }

                    // Close the port if it's open
                    if (_serialPort?.IsOpen == true)
                    {
                        try
                        {
                            // Close errors are swallowed so that the port is still disposed below.
                            _serialPort.Close();
                        }
                        catch
                        {
                            // Ignore errors during close in dispose
                        }
                    }

                    // Dispose the serial port
                    _serialPort?.Dispose();

                    // The flag is set only after the port has been disposed.
                    _disposed = true;
                }
                finally
                {
                    // Always release the semaphore if we acquired it
                    _portLock.Release();
                }
            }
            else
            {
                // Could not acquire the lock in time
                await _logger.LogAsync(
                    LogLevel.Warning,
                    $"Could not acquire lock for disposal of channel {ChannelId}"
                );
            }
        }
        catch (ObjectDisposedException)
        {
            // The semaphore is already disposed, this is fine
        }
        finally
        {
            // Make sure to dispose the semaphore in a safety block
            try
            {
                // Once the semaphore is disposed, a later OpenAsync, CloseAsync, SendAsync or
                // ReceiveAsync throws ObjectDisposedException from its WaitAsync call.
                _portLock.Dispose();
            }
            catch
            {
                // Ignore errors disposing the semaphore
            }
        }

        // Tells the runtime that no finalizer needs to run for this object.
        GC.SuppressFinalize(this);
    }
}
