/*
 * Runs GalreriaEthernetChannel against a loopback TcpListener that stands in for the device. The
 * listener starts on port 0 in the constructor, and the channel is pointed at whatever port the
 * system assigned. The OpenAsync helper connects the channel and hands back the accepted
 * server-side stream, so each test can write to and read from the far end. Settings checks read
 * the private _tcpClient field by reflection. Renaming that field breaks those tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CommonChannel;
using EthernetChannel;
using Xunit;

namespace Channels.Tests;

/// <summary>GalreriaEthernetChannel against a TcpListener on loopback that plays the far end.</summary>
public sealed class EthernetChannelTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which the constructor reads back from
    /// LocalEndpoint.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly RecordingLogger _logger = new();
    readonly RecordingInterceptor _interceptor = new();
    readonly GalreriaEthernetChannel _channel;

    public EthernetChannelTests()
    {
        _listener.Start();
        _channel = new GalreriaEthernetChannel(_logger, _interceptor);
        _channel.Initialize("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port);
    }

    public void Dispose() => _listener.Stop();

    async Task<NetworkStream> OpenAsync()
    {
        // The accept is started before the channel connects and awaited after, so the helper
        // returns the stream of the connection the channel just opened.
        var accept = _listener.AcceptTcpClientAsync();
        Assert.Equal(ChannelResult.Success, await _channel.OpenAsync());
        return (await accept).GetStream();
    }

    static TcpClient ClientOf(GalreriaEthernetChannel channel) =>
        (TcpClient)typeof(GalreriaEthernetChannel).GetField("_tcpClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(channel)!;

    [Fact]
    public void Initialize_PutsSettingsOnTheClient()
    {
        // Built without an interceptor. These checks only look at the client's settings.
        var channel = new GalreriaEthernetChannel(_logger);
        channel.Initialize(new TcpConnectionSettings { ReceiveTimeout = 1234, SendTimeout = 2345, NoDelay = false, ReceiveBufferSize = 16384, SendBufferSize = 32768 });
        var client = ClientOf(channel);
        Assert.Equal((1234, 2345, false), (client.ReceiveTimeout, client.SendTimeout, client.NoDelay));
        // The system may round the sizes it is given, so compare with a socket given the same ones.
        using var reference = new TcpClient { ReceiveBufferSize = 16384, SendBufferSize = 32768 };
        Assert.Equal((reference.ReceiveBufferSize, reference.SendBufferSize), (client.ReceiveBufferSize, client.SendBufferSize));

        using var fresh = new TcpClient();
        // Guards the buffer-size check above: if the chosen sizes equalled the defaults, that
        // comparison would prove nothing.
        Assert.NotEqual(fresh.ReceiveBufferSize, reference.ReceiveBufferSize);
        var untouched = new GalreriaEthernetChannel(_logger);
        // A zero or negative buffer size must leave the client's defaults in place.
        untouched.Initialize(new TcpConnectionSettings { ReceiveBufferSize = 0, SendBufferSize = -1 });
        Assert.Equal((fresh.ReceiveBufferSize, fresh.SendBufferSize), (ClientOf(untouched).ReceiveBufferSize, ClientOf(untouched).SendBufferSize));

        var byHost = new GalreriaEthernetChannel(_logger);
        // The host overload takes both timeouts and leaves NoDelay true.
        byHost.Initialize("localhost", 1, 111, 222);
        Assert.Equal((111, 222, true), (ClientOf(byHost).ReceiveTimeout, ClientOf(byHost).SendTimeout, ClientOf(byHost).NoDelay));

        Assert.Throws<ArgumentNullException>(() => channel.Initialize((TcpConnectionSettings)null!));
    }

    [Fact]
    public async Task OpenAsync_Connects_RefusesASecondOpen_AndThrowsWhenNothingListens()
    {
        await OpenAsync();
        Assert.True(_channel.IsConnected);
        // A second open while connected returns ERR_STATE_MAC instead of reconnecting, and logs a
        // Warning.
        Assert.Equal(ChannelResult.ERR_STATE_MAC, await _channel.OpenAsync());
        Assert.Contains(_logger.Entries, e => e.Level == LogLevel.Warning);

        var unused = new TcpListener(IPAddress.Loopback, 0);
        unused.Start();
        var port = ((IPEndPoint)unused.LocalEndpoint).Port;
        // Stopping the listener leaves a port that was free a moment ago with nothing listening,
        // so the connect is refused.
        unused.Stop();
        var logger = new RecordingLogger();
        var refused = new GalreriaEthernetChannel(logger);
        refused.Initialize("127.0.0.1", port);
        await Assert.ThrowsAsync<CommonChannelException>(async () => await refused.OpenAsync());
        // The refused open throws CommonChannelException, and the logged Error carries the
        // underlying SocketException.
        Assert.IsAssignableFrom<SocketException>(Assert.Single(logger.Entries, e => e.Level == LogLevel.Error).Exception);
    }

    [Fact]
    public async Task SendAsync_WritesTheBytesAndShowsThemToTheInterceptor()
    {
        // Sending before any open throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await _channel.SendAsync(new byte[] { 1 }));

        var peer = await OpenAsync();
        byte[] data = [1, 2, 3, 4, 5];
        Assert.Equal(5, await _channel.SendAsync(data));

        var got = new byte[5];
        await peer.ReadExactlyAsync(got);
        Assert.Equal(data, got);
        // The interceptor sees one Tx record, tagged with this channel's ChannelId.
        var (id, tx) = Assert.Single(_interceptor.Tx);
        Assert.Equal(_channel.ChannelId, id);
        Assert.Equal(data, tx);
    }

    [Fact]
    public async Task ReceiveAsync_ReturnsThePeersBytes_AndZeroOnceThePeerHasClosed()
    {
        var buffer = new byte[64];
        // Receiving before any open throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await _channel.ReceiveAsync(buffer));

        var peer = await OpenAsync();
        await peer.WriteAsync(new byte[] { 9, 8, 7 });
        Assert.Equal((3, ChannelResult.Success), await _channel.ReceiveAsync(buffer));
        Assert.Equal(new byte[] { 9, 8, 7 }, buffer[..3]);
        Assert.Equal(new byte[] { 9, 8, 7 }, Assert.Single(_interceptor.Rx).Data);

        peer.Close();
        // Once the peer closes, a receive returns 0 bytes with Success, not an error code.
        Assert.Equal((0, ChannelResult.Success), await _channel.ReceiveAsync(buffer));
        // The empty read is not passed to the interceptor, so Rx still holds one entry.
        Assert.Single(_interceptor.Rx);
    }

    [Fact]
    public async Task CloseAsync_EndsTheConnection_AndTheStateFollows()
    {
        // Closing a channel that was never opened returns ERR_STATE_MAC.
        Assert.Equal(ChannelResult.ERR_STATE_MAC, await _channel.CloseAsync());
        Assert.False(_channel.IsConnected);

        var peer = await OpenAsync();
        Assert.True(await _channel.CheckConnectionAsync());
        Assert.Equal(ChannelResult.Success, await _channel.CloseAsync());
        // The peer reading 0 bytes shows the channel really ended the TCP connection.
        Assert.Equal(0, await peer.ReadAsync(new byte[1]));
        Assert.False(_channel.IsConnected);
        Assert.False(await _channel.CheckConnectionAsync());
        Assert.Equal(ChannelResult.ERR_STATE_MAC, await _channel.CloseAsync());

        // A closed channel connects again, with its settings.
        peer = await OpenAsync();
        // The reopened connection still has NoDelay set, so reconnecting keeps the settings.
        Assert.True(ClientOf(_channel).NoDelay);
        Assert.Equal(1, await _channel.SendAsync(new byte[] { 1 }));
        Assert.Equal(1, await peer.ReadAsync(new byte[1]));
    }

    [Fact]
    public async Task DisposeAsync_ClosesAnOpenChannelOnce()
    {
        var peer = await OpenAsync();
        await _channel.DisposeAsync();
        Assert.Equal(0, await peer.ReadAsync(new byte[1]));
        Assert.False(_channel.IsConnected);

        var entries = _logger.Entries.Count;
        await _channel.DisposeAsync();
        // A second dispose adds no log entries, which shows it does no work.
        Assert.Equal(entries, _logger.Entries.Count);
    }
}
