namespace CommonChannel;

/// <summary>
/// Interface for intercepting data transfer
/// </summary>
public interface IDataInterceptor
{
    /// <summary>
    /// Gets outgoing bytes for the channel with the given id.
    /// </summary>
    void InterceptTx(Guid channelId, ReadOnlyMemory<byte> data);
    /// <summary>
    /// Gets incoming bytes for the channel with the given id.
    /// </summary>
    void InterceptRx(Guid channelId, ReadOnlyMemory<byte> data);
    void InterceptMessage(Guid channelId, string message);
}
