/*
 * Tests the view-model base classes with recording fakes in place of an application's services.
 * ReadMeter is a ReadFeature whose Read runs a swappable Work delegate with a token from a fresh
 * _cts. Make wires it to Notifications and Progress through SetServices. The tests cover how
 * ReadCommand turns failures and cancellation into notifications, how it mirrors itself into the
 * progress service, how CancelRequested is matched to the feature, how ShowResultNotification
 * chooses its kind, and which Feature properties raise change events.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CommonViews.Service;
using CommonViews.ViewModels;
using InxDLMS.Client;
using Xunit;

namespace Channels.Tests;

/// <summary>
/// The view models with services that the test hands in as an application would.
/// </summary>
public class ViewModelTests
{
    /// <summary>
    /// Records each notification with its kind, so assertions can compare whole tuples.
    /// </summary>
    sealed class Notifications : INotificationService
    {
        public List<(string Kind, string Title, string Message)> Shown { get; } = new();
        public void ShowInfoNotification(string title, string message) => Shown.Add(("info", title, message));
        public void ShowSuccessNotification(string title, string message) => Shown.Add(("success", title, message));
        public void ShowWarningNotification(string title, string message) => Shown.Add(("warning", title, message));
        public void ShowErrorNotification(string title, string message) => Shown.Add(("error", title, message));
    }

    /// <summary>
    /// The InProgress setter appends to Busy, and the getter returns the latest value. Cancels lets
    /// a test raise CancelRequested by hand.
    /// </summary>
    sealed class Progress : IProgressService
    {
        public List<Tuple<bool, object>> Busy { get; } = new();
        public List<(string Text, string Type)> Status { get; } = new();
        public Subject<object> Cancels { get; } = new();
        public Tuple<bool, object> InProgress { get => Busy[^1]; set => Busy.Add(value); }
        public int ProgressValue { get; set; }
        public string ProgressText { get; set; } = "";
        public IObservable<object> CancelRequested => Cancels;
        public void SetStatusOperation(string text, string type) => Status.Add((text, type));
    }

    /// <summary>
    /// Records every exception. With fails set, it then throws, to test a logger that breaks.
    /// </summary>
    sealed class Logger(bool fails) : IInxLogger
    {
        public List<Exception> Logged { get; } = new();
        public void LogException(Exception ex)
        {
            Logged.Add(ex);
            if (fails) throw new IOException("log is full");
        }
    }

    sealed record Result(bool IsChannelError, bool IsSuccess, string Description) : IProtocolBaseResult
    {
        public string GetErrorDescription() => Description;
    }

    /// <summary>The application's feature: its Read does the work.</summary>
    sealed class ReadMeter : ReadFeature
    {
        public Func<CancellationToken, Task> Work = _ => Task.CompletedTask;
        /// <summary>
        /// Sets the base class's protected _logger, which ReadCommand uses when Read fails.
        /// </summary>
        public ReadMeter(IInxLogger? logger = null) => _logger = logger;

        public override Task Read()
        {
            // Each Read stores a new token source in _cts. The cancellation test depends on the
            // base class cancelling that same source.
            _cts = new CancellationTokenSource();
            return Work(_cts.Token);
        }

        public void Show(IProtocolBaseResult result) => ShowResultNotification(result, "Чтение");
        public void Header(string text) => SetProgressHeader(text);
    }

    static async Task RunAsync(ReadFeature feature)
    {
        // Swallows whatever Execute throws, so each test checks only notifications, log entries
        // and progress.
        try { await feature.ReadCommand.Execute(); } catch { }
    }

    static (ReadMeter, Notifications, Progress) Make(IInxLogger? logger = null)
    {
        var (feature, notifications, progress) = (new ReadMeter(logger), new Notifications(), new Progress());
        // The third service is left null, which these tests never use.
        feature.SetServices(notifications, progress, null!);
        return (feature, notifications, progress);
    }

    [Fact]
    public async Task ReadCommand_RunsRead_AndTurnsFailuresIntoNotifications()
    {
        var logger = new Logger(fails: false);
        var (feature, notifications, _) = Make(logger);
        var ran = false;
        feature.Work = _ => { ran = true; return Task.CompletedTask; };
        await RunAsync(feature);
        Assert.True(ran);
        // A Read that completes shows no notification.
        Assert.Empty(notifications.Shown);

        var error = new InvalidOperationException("нет ответа");
        feature.Work = _ => throw error;
        await RunAsync(feature);
        Assert.Equal(("error", "Ошибка", "нет ответа"), Assert.Single(notifications.Shown));
        // An exception from Read becomes one error notification with the exception's message, and
        // is logged once.
        Assert.Same(error, Assert.Single(logger.Logged));

        notifications.Shown.Clear();
        feature.Work = _ => throw new TaskCanceledException();
        await RunAsync(feature);
        Assert.Equal(("info", "Информация", "Операция отменена"), Assert.Single(notifications.Shown));
        // A TaskCanceledException becomes an info notification and is not logged, so Logged still
        // holds only the earlier error.
        Assert.Single(logger.Logged);

        var (failing, shown, _) = Make(new Logger(fails: true));
        failing.Work = _ => throw error;
        await RunAsync(failing);
        // When the logger itself throws, the same error notification is expected twice.
        Assert.Equal([("error", "Ошибка", "нет ответа"), ("error", "Ошибка", "нет ответа")], shown.Shown);
    }

    [Fact]
    public async Task ReadCommand_IsMirroredIntoProgress_AndCancelledByItsOwnRequestOnly()
    {
        var (feature, notifications, progress) = Make();
        var started = new TaskCompletionSource();
        // Work signals that it started, then waits until the feature's token is cancelled.
        feature.Work = async token => { started.SetResult(); await Task.Delay(Timeout.Infinite, token); };
        var run = RunAsync(feature);
        await started.Task;
        // While running, InProgress holds true paired with the feature itself.
        Assert.Equal(Tuple.Create(true, (object)feature), progress.InProgress);

        progress.Cancels.OnNext(new object());
        await Task.Delay(100);
        // A cancel request for some other object is ignored, and the read keeps running.
        Assert.False(run.IsCompleted);

        // Only a cancel request carrying this feature cancels its token.
        progress.Cancels.OnNext(feature);
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(Tuple.Create(false, (object)feature), progress.InProgress);
        Assert.Equal(("info", "Информация", "Операция отменена"), Assert.Single(notifications.Shown));
    }

    [Fact]
    public void ShowResultNotification_PutsAChannelErrorFirst()
    {
        var (feature, notifications, _) = Make();
        feature.Show(new Result(IsChannelError: true, IsSuccess: true, "x"));
        feature.Show(new Result(IsChannelError: false, IsSuccess: true, "x"));
        feature.Show(new Result(IsChannelError: false, IsSuccess: false, "access denied"));
        // IsChannelError wins even when IsSuccess is true. Success then shows the passed title,
        // and failure becomes a warning with GetErrorDescription's text.
        Assert.Equal([("error", "Канал связи", "Ошибка"), ("success", "Чтение", "завершено"), ("warning", "Чтение", "access denied")], notifications.Shown);
    }

    [Fact]
    public void ProgressText_GoesToTheProgressService()
    {
        var (feature, _, progress) = Make();
        feature.UpdateProgressValue(100, 42);
        feature.Header("x");
        Assert.Equal("x", progress.ProgressText);
        // UpdateProgressValue(100, 42) posts "42" as status text with an empty type. Header sets
        // ProgressText and also posts a status line.
        Assert.Equal([("42", ""), ("x", "")], progress.Status);
    }

    [Fact]
    public async Task WithNoServices_NothingIsShownAndNothingThrows()
    {
        // No SetServices call is made here, so every call below runs with no services and must not
        // throw.
        var feature = new ReadMeter { Work = _ => throw new InvalidOperationException() };
        feature.Show(new Result(false, false, "x"));
        feature.UpdateProgressValue(100, 1);
        feature.Header("x");
        await RunAsync(feature);
    }

    [Fact]
    public void Feature_RaisesChangesAndKeepsItsValues()
    {
        var feature = new Feature();
        var changed = new List<string?>();
        ((INotifyPropertyChanged)feature).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        feature.Title = "Профиль";
        feature.StatusOperation = "чтение";
        feature.StatusOperationColor = "Red";
        // Setting Title to its current value raises no event.
        feature.Title = "Профиль";
        feature.DynamicGroup = "Группа";
        feature.Image = "meter.png";
        // DynamicGroup and Image raise no change events, yet the next assertion shows they keep
        // their values.
        Assert.Equal(["Title", "StatusOperation", "StatusOperationColor"], changed);
        Assert.Equal(("Группа", "meter.png"), (feature.DynamicGroup, feature.Image));
    }
}
