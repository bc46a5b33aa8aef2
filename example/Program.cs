// Sends TEXT to a device over TCP or a serial port and prints the reply, run as an application
// runs a feature: through a ReadFeature's ReadCommand, with console services.
using System.Reactive.Linq;
using System.Text;
using CommonChannel;
using CommonViews.Service;
using CommonViews.ViewModels;
using EthernetChannel;
using Rs232Channel;

// Accepts exactly two argument shapes: "tcp" with three more values, or "serial" with two more.
// Any other count or first word prints the usage line and exits with code 2 before any channel is
// built.
if (args is not (["tcp", _, _, _] or ["serial", _, _]))
{
    Console.Error.WriteLine("usage: Example tcp HOST PORT TEXT | Example serial PORTNAME TEXT");
    return 2;
}

var logger = new ConsoleLogger();
var interceptor = new ConsoleInterceptor();
ICommonChannel channel;
if (args[0] == "tcp")
{
    var tcp = new GalreriaEthernetChannel(logger, interceptor);
    // int.Parse throws on a non-numeric PORT, so a bad port ends the program here, outside the try
    // around the read.
    tcp.Initialize(args[1], int.Parse(args[2]));
    channel = tcp;
}
else
{
    var serial = new SerialPortChannel(logger, interceptor);
    serial.Initialize(args[1]);
    channel = serial;
}

var services = new ConsoleServices();
// In both argument shapes TEXT is the last argument, so args[^1] picks it without checking which
// transport was chosen.
var exchange = new Exchange(channel, args[^1]);
// One ConsoleServices object fills both the notification and the progress slot.
exchange.SetServices(services, services, null!);
// The empty catch keeps a failed or timed-out read from surfacing as an unhandled exception, so
// the program exits with 0 once it gets this far.
try { await exchange.ReadCommand.Execute(); } catch { }
return 0;

/// <summary>The feature: one exchange of TEXT with the device on the channel.</summary>
sealed class Exchange(ICommonChannel channel, string text) : ReadFeature
{
    public override async Task Read()
    {
        // A single three-second token covers the open, the send and every receive.
        _cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await channel.OpenAsync(_cts.Token);
            var sent = Encoding.UTF8.GetBytes(text);
            await channel.SendAsync(sent, _cts.Token);
            // The reply buffer is as long as the encoded TEXT, so the device is expected to answer
            // with that many bytes. For example, "hello" is 5 bytes, so the loop reads until 5
            // bytes have arrived.
            var reply = new byte[sent.Length];
            // A receive may return fewer bytes than asked for, so each call writes at the offset
            // already filled.
            for (var received = 0; received < reply.Length;)
                received += (await channel.ReceiveAsync(reply.AsMemory(received), _cts.Token)).BytesReceived;
            Console.WriteLine($"reply: {Encoding.UTF8.GetString(reply)}");
            await channel.CloseAsync();
        }
        finally
        {
            // Disposal sits in finally, so the socket or port is released even when a step throws
            // or the token times out.
            await ((IAsyncDisposable)channel).DisposeAsync();
        }
    }
}

sealed class ConsoleLogger : IChannelLogger
{
    public ValueTask LogAsync(LogLevel level, string message, Exception? exception = null, CancellationToken cancellationToken = default)
    {
        // The exception's message is appended after a colon only when an exception is passed.
        Console.WriteLine($"[{level}] {message}{(exception is null ? "" : $": {exception.Message}")}");
        return ValueTask.CompletedTask;
    }
}

sealed class ConsoleInterceptor : IDataInterceptor
{
    /// <summary>
    /// Bytes are printed as hex. For example, the text "hi" shows as "tx 6869".
    /// </summary>
    public void InterceptTx(Guid channelId, ReadOnlyMemory<byte> data) => Console.WriteLine($"tx {Convert.ToHexString(data.Span)}");
    public void InterceptRx(Guid channelId, ReadOnlyMemory<byte> data) => Console.WriteLine($"rx {Convert.ToHexString(data.Span)}");
    public void InterceptMessage(Guid channelId, string message) => Console.WriteLine(message);
}

/// <summary>The application's services: notifications go to the console; progress is kept, not shown.</summary>
sealed class ConsoleServices : INotificationService, IProgressService
{
    public void ShowInfoNotification(string title, string message) => Console.WriteLine($"info: {title}: {message}");
    public void ShowSuccessNotification(string title, string message) => Console.WriteLine($"success: {title}: {message}");
    public void ShowWarningNotification(string title, string message) => Console.WriteLine($"warning: {title}: {message}");
    public void ShowErrorNotification(string title, string message) => Console.WriteLine($"error: {title}: {message}");

    public Tuple<bool, object> InProgress { get; set; } = Tuple.Create(false, new object());
    public int ProgressValue { get; set; }
    public string ProgressText { get; set; } = "";
    /// <summary>
    /// The console never raises a cancel request, so only the token's timeout stops a read.
    /// </summary>
    public IObservable<object> CancelRequested => Observable.Never<object>();
    public void SetStatusOperation(string text, string type) { }
}
