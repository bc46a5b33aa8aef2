/*
 * Checks the shared base-class behaviour through a minimal channel whose only real logic is
 * counting closes and optionally throwing from CloseAsync. The first test checks that disposal
 * closes once and that a close which throws leaves the channel still open for a later dispose. The
 * second drives the protected TryExecuteAsync and checks its return value and what it logs for
 * success, failure and cancellation.
 */
using CommonChannel;
using Xunit;

namespace Channels.Tests;

public class CommonChannelBaseTests
{
    /// <summary>A minimal channel, derived as any channel author would derive it.</summary>
    sealed class CountingChannel(IChannelLogger logger) : CommonChannelBase(logger)
    {
        /// <summary>
        /// Counts every CloseAsync call, including calls that go on to throw.
        /// </summary>
        public int Closes;
        public bool ThrowOnClose;

        public override bool IsConnected => false;
        public override ValueTask<ChannelResult> OpenAsync(CancellationToken cancellationToken = default) => new(ChannelResult.Success);
        public override ValueTask<ChannelResult> CloseAsync(CancellationToken cancellationToken = default)
        {
            Closes++;
            if (ThrowOnClose) throw new IOException("close failed");
            return new(ChannelResult.Success);
        }
        public override ValueTask<int> SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) => new(data.Length);
        public override ValueTask<(int BytesReceived, ChannelResult Result)> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken) => new((0, ChannelResult.Success));
        public override ValueTask<bool> CheckConnectionAsync(CancellationToken cancellationToken) => new(false);

        /// <summary>
        /// Makes the protected TryExecuteAsync callable from the tests, with the operation name
        /// "op".
        /// </summary>
        public ValueTask<bool> Run(Func<Task> action) => TryExecuteAsync(action, "op", default);
    }

    [Fact]
    public async Task DisposeAsync_ClosesOnce_AndRetriesAfterAFailedClose()
    {
        var channel = new CountingChannel(new RecordingLogger());
        await channel.DisposeAsync();
        await channel.DisposeAsync();
        // Two disposals give one close, so the second DisposeAsync must not close again.
        Assert.Equal(1, channel.Closes);

        var failing = new CountingChannel(new RecordingLogger()) { ThrowOnClose = true };
        // A throwing close propagates out of DisposeAsync rather than being swallowed.
        await Assert.ThrowsAsync<IOException>(async () => await failing.DisposeAsync());
        failing.ThrowOnClose = false;
        await failing.DisposeAsync();
        await failing.DisposeAsync();
        // The failed first attempt does not count as disposed. The retry closes again, which gives
        // 2, and the third call does nothing.
        Assert.Equal(2, failing.Closes);
    }

    [Fact]
    public async Task TryExecuteAsync_ReportsSuccessFailureAndCancellation()
    {
        var logger = new RecordingLogger();
        var channel = new CountingChannel(logger);

        Assert.True(await channel.Run(() => Task.CompletedTask));
        // A successful action returns true and logs nothing.
        Assert.Empty(logger.Entries);

        var error = new InvalidOperationException("boom");
        Assert.False(await channel.Run(() => throw error));
        var entry = Assert.Single(logger.Entries);
        Assert.Equal(LogLevel.Error, entry.Level);
        // A failing action returns false and logs exactly one Error entry that carries the same
        // exception instance.
        Assert.Same(error, entry.Exception);

        logger.Entries.Clear();
        // Cancellation is rethrown instead of turned into false, and it is logged at Debug instead
        // of Error.
        await Assert.ThrowsAsync<OperationCanceledException>(async () => await channel.Run(() => throw new OperationCanceledException()));
        Assert.Equal(LogLevel.Debug, Assert.Single(logger.Entries).Level);
    }
}
