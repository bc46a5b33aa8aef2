using CommonChannel;

namespace Channels.Tests;

/// <summary>Logger that a channel's caller would hand in; keeps every entry for the assertions.</summary>
sealed class RecordingLogger : IChannelLogger
{
    public List<(LogLevel Level, string Message, Exception? Exception)> Entries { get; } = new();

    public ValueTask LogAsync(LogLevel level, string message, Exception? exception = null, CancellationToken cancellationToken = default)
    {
        lock (Entries) Entries.Add((level, message, exception));
        return ValueTask.CompletedTask;
    }
}

/// <summary>Interceptor that keeps the traffic it is shown, with the channel id it came with.</summary>
sealed class RecordingInterceptor : IDataInterceptor
{
    public List<(Guid ChannelId, byte[] Data)> Tx { get; } = new();
    public List<(Guid ChannelId, byte[] Data)> Rx { get; } = new();

    public void InterceptTx(Guid channelId, ReadOnlyMemory<byte> data) => Tx.Add((channelId, data.ToArray()));
    public void InterceptRx(Guid channelId, ReadOnlyMemory<byte> data) => Rx.Add((channelId, data.ToArray()));
    public void InterceptMessage(Guid channelId, string message) { }
}
