/*
 * Tests SerialPortChannel on a socat-made pseudo-terminal pair, so socat must be installed and the
 * system must provide pseudo-terminals. InitializeAsync starts socat and waits for both links. It
 * then opens end b as an unbuffered FileStream that plays the device and points the shared channel
 * at end a. DisposeAsync tears this down in reverse order. Settings checks read the private
 * _serialPort field by reflection.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using CommonChannel;
using Rs232Channel;
using Xunit;

namespace Channels.Tests;

/// <summary>
/// SerialPortChannel on a pair of pseudo-terminals made by socat: the channel opens end a, and the
/// test plays the device on end b, opened as a file.
/// </summary>
public sealed class SerialPortChannelTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temporary directory, so the link names a and b never clash
    /// between tests.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("serial").FullName;
    readonly RecordingLogger _logger = new();
    readonly RecordingInterceptor _interceptor = new();
    readonly SerialPortChannel _channel;
    Process? _socat;
    FileStream? _device;

    public SerialPortChannelTests() => _channel = new SerialPortChannel(_logger, _interceptor);

    string PortName => Path.Combine(_dir, "a");

    public async Task InitializeAsync()
    {
        // raw and echo=0 make both ends pass bytes unchanged and without echoing them back.
        _socat = Process.Start("socat", $"PTY,link={_dir}/a,raw,echo=0 PTY,link={_dir}/b,raw,echo=0");
        // Polls up to 100 times at 50 ms, about 5 seconds, for socat to create both links.
        for (var i = 0; i < 100 && !(File.Exists(PortName) && File.Exists(Path.Combine(_dir, "b"))); i++)
            await Task.Delay(50);
        // A buffer size of 1 disables FileStream buffering, so the device's writes reach the
        // pseudo-terminal at once.
        _device = new FileStream(Path.Combine(_dir, "b"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        _channel.Initialize(PortName);
    }

    public async Task DisposeAsync()
    {
        // The channel is disposed before socat is killed, so the port closes while its far end
        // still exists.
        await _channel.DisposeAsync();
        _device?.Dispose();
        _socat?.Kill();
        _socat?.WaitForExit();
        Directory.Delete(_dir, true);
    }

    static SerialPort PortOf(SerialPortChannel channel) =>
        (SerialPort)typeof(SerialPortChannel).GetField("_serialPort", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(channel)!;

    async Task<byte[]> ReadFromDeviceAsync(int count)
    {
        var got = new byte[count];
        // The 5-second WaitAsync turns a missing byte into a failed test instead of a hang.
        await _device!.ReadExactlyAsync(got).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return got;
    }

    [Fact]
    public void Initialize_SetsNameAndFraming()
    {
        var channel = new SerialPortChannel(_logger);
        // These port names are only stored on the SerialPort and never opened.
        channel.Initialize(new SerialPortSettings { PortName = "/dev/ttyX1", BaudRate = 19200, DataBits = 7, Parity = Parity.Even, StopBits = StopBits.Two, Handshake = Handshake.XOnXOff, RtsEnable = true, DtrEnable = true });
        var port = PortOf(channel);
        Assert.Equal(("/dev/ttyX1", 19200, 7, Parity.Even, StopBits.Two), (port.PortName, port.BaudRate, port.DataBits, port.Parity, port.StopBits));
        Assert.Equal((Handshake.XOnXOff, true, true), (port.Handshake, port.RtsEnable, port.DtrEnable));

        // The positional overload updates the same SerialPort instance, which is why the earlier
        // port reference still sees the new values.
        channel.Initialize("/dev/ttyX2", 115200, 8, Parity.Odd, StopBits.OnePointFive, Handshake.None, false, true);
        Assert.Equal(("/dev/ttyX2", 115200, 8, Parity.Odd, StopBits.OnePointFive), (port.PortName, port.BaudRate, port.DataBits, port.Parity, port.StopBits));
        Assert.Equal((Handshake.None, false, true), (port.Handshake, port.RtsEnable, port.DtrEnable));

        Assert.Throws<ArgumentNullException>(() => channel.Initialize((SerialPortSettings)null!));
        // A null settings object throws before anything changes, so the previous name stays.
        Assert.Equal("/dev/ttyX2", port.PortName);
    }

    [Fact]
    public async Task OpenAsync_Opens_ReportsARepeatOpen_AndFailsOnAMissingPort()
    {
        Assert.Equal(ChannelResult.Success, await _channel.OpenAsync());
        Assert.True(_channel.IsConnected);
        // A repeat open returns RemoteDisconnected.
        Assert.Equal(ChannelResult.RemoteDisconnected, await _channel.OpenAsync());

        await using var missing = new SerialPortChannel(_logger);
        missing.Initialize(Path.Combine(_dir, "missing"));
        // A port that does not exist makes OpenAsync return SendError instead of throwing, and
        // leaves the channel disconnected.
        Assert.Equal(ChannelResult.SendError, await missing.OpenAsync());
        Assert.False(missing.IsConnected);
    }

    [Fact]
    public async Task SendAsync_WritesTheBytesAndShowsThemToTheInterceptor()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await _channel.SendAsync(new byte[] { 1 }));

        await _channel.OpenAsync();
        byte[] data = [0x7E, 0xA0, 0x07, 0x03];
        Assert.Equal(4, await _channel.SendAsync(data));
        Assert.Equal(data, await ReadFromDeviceAsync(4));
        var (id, tx) = Assert.Single(_interceptor.Tx);
        Assert.Equal(_channel.ChannelId, id);
        Assert.Equal(data, tx);

        // A device that is gone fails the send instead of counting the bytes as sent.
        _socat!.Kill();
        _socat.WaitForExit();
        // Any exception type is accepted here. The test requires only that the send fails and that
        // an Error entry is logged.
        await Assert.ThrowsAnyAsync<Exception>(async () => await _channel.SendAsync(data));
        Assert.Contains(_logger.Entries, e => e.Level == LogLevel.Error);
    }

    [Fact]
    public async Task ReceiveAsync_ReturnsWhatTheDeviceSent_OrZeroWhenNothingWaits()
    {
        var buffer = new byte[16];
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await _channel.ReceiveAsync(buffer));

        await _channel.OpenAsync();
        // With nothing waiting, a receive returns 0 with Success at once instead of blocking.
        Assert.Equal((0, ChannelResult.Success), await _channel.ReceiveAsync(buffer));

        await _device!.WriteAsync(new byte[] { 5, 6, 7 });
        var result = (0, ChannelResult.Success);
        // The device's bytes arrive asynchronously, so receives may return 0 at first. The loop
        // retries for up to 5 seconds until data shows up.
        for (var deadline = DateTime.UtcNow.AddSeconds(5); result.Item1 == 0 && DateTime.UtcNow < deadline;)
            result = await _channel.ReceiveAsync(buffer);
        Assert.Equal((3, ChannelResult.Success), result);
        Assert.Equal(new byte[] { 5, 6, 7 }, buffer[..3]);
        Assert.Equal(new byte[] { 5, 6, 7 }, Assert.Single(_interceptor.Rx).Data);
    }

    [Fact]
    public async Task CloseAsync_ClosesThePort_AndTheStateFollows()
    {
        // Closing a port that was never opened returns RemoteDisconnected.
        Assert.Equal(ChannelResult.RemoteDisconnected, await _channel.CloseAsync());

        await _channel.OpenAsync();
        Assert.True(await _channel.CheckConnectionAsync());
        Assert.Equal(ChannelResult.Success, await _channel.CloseAsync());
        Assert.False(_channel.IsConnected);
        Assert.False(await _channel.CheckConnectionAsync());
        Assert.Equal(ChannelResult.RemoteDisconnected, await _channel.CloseAsync());
    }

    [Fact]
    public async Task DisposeAsync_ClosesAnOpenPortOnce()
    {
        await _channel.OpenAsync();
        // A send still in progress finishes before the port is closed.
        var data = new byte[100_000];
        var send = _channel.SendAsync(data).AsTask();
        await Task.Delay(100);
        var dispose = _channel.DisposeAsync().AsTask();
        await Task.Delay(100);
        // The device drains all bytes first, because the send can only finish once the
        // pseudo-terminal accepts them.
        Assert.Equal(data, await ReadFromDeviceAsync(data.Length));
        Assert.Equal(data.Length, await send);
        await dispose;
        Assert.False(_channel.IsConnected);

        var entries = _logger.Entries.Count;
        await _channel.DisposeAsync();
        // A second dispose logs nothing, so it does no work.
        Assert.Equal(entries, _logger.Entries.Count);
    }
}
