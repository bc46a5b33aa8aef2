/*
 * Base view model that stores the services handed to SetServices, turns command exceptions into
 * notifications and log entries, and wires cancellation. SetServices subscribes to the progress
 * service's cancel stream, and a request whose payload is this instance cancels _cts. Derived
 * classes must therefore assign _cts before starting work for a cancel request to reach it. Every
 * helper skips a null service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using InxDLMS;
using InxDLMS.Client;

using CommonViews.Service;
using ReactiveUI;

namespace CommonViews.ViewModels
{
    public class ViewModelWithProgress : ViewModelBase
    {
        protected IProgressService _progressService;
        protected INotificationService _notificationService;
        protected IInxLogger _logger;
        protected IFooterNotificationService _footerNotification;



        /// <summary>
        /// A cancel request does nothing while this is null.
        /// </summary>
        protected CancellationTokenSource _cts;

        private string _statusOperation;
        public string StatusOperation
        {
            get => _statusOperation;
            set => this.RaiseAndSetIfChanged(ref _statusOperation, value);
        }

        private string _statusOperationColor;
        public string StatusOperationColor
        {
            get => _statusOperationColor;
            set => this.RaiseAndSetIfChanged(ref _statusOperationColor, value);
        }

        /// <summary>
        /// Cancellation produces an info notice and is not logged; any other exception produces an
        /// error notice and is logged. If the logger throws, the message is shown again and the
        /// logger's exception does not leave this handler.
        /// </summary>
        protected virtual void HandleCommandException(Exception ex)
        {
            if (_notificationService != null)
            {
                if (ex is OperationCanceledException)
                {
                    _notificationService.ShowInfoNotification("Информация", "Операция отменена");
                }
                else
                {
                    _notificationService.ShowErrorNotification("Ошибка", ex.Message);
                }
            }
            if (!(ex is OperationCanceledException))
            {
                try
                {
                    _logger?.LogException(ex);
                }
                catch
                {
                    _notificationService?.ShowErrorNotification("Ошибка", ex.Message);
                }
            }
        }

        private void ExecuteCancel(Object parameter)
        {
            // Reference comparison: the payload must be the owner object published in InProgress,
            // so only the view model that set the busy flag is cancelled.
            if (parameter == this)
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                }
            }
        }
        /// <summary>
        /// Only currentValue becomes the status text; for example, (100, 40) yields "40".
        /// </summary>
        public virtual void UpdateProgressValue(int maxValue, int currentValue)
        {
            _progressService?.SetStatusOperation($"{currentValue}", string.Empty);
        }

        /// <summary>
        /// The header is written both as progress text and as the status line, with an empty type.
        /// </summary>
        protected void SetProgressHeader(string header)
        {
            if (_progressService != null)
            {
                _progressService.ProgressText = header;
                _progressService.SetStatusOperation(header, string.Empty);
            }
        }

        /// <summary>
        /// A channel error takes precedence over the success flag. Any other failure is shown as a
        /// warning carrying the protocol's error description. A null result throws.
        /// </summary>
        protected void ShowResultNotification(IProtocolBaseResult protocolResultDLMS, string title)
        {
            if (protocolResultDLMS.IsChannelError)
            {
                ShowErrorNotification("Канал связи", "Ошибка");
            }
            else if (protocolResultDLMS.IsSuccess)
            {
                ShowSuccessNotification(title, "завершено");
            }
            else
            {
                ShowWarningNotification(title, protocolResultDLMS.GetErrorDescription());
            }
        }

        protected void ShowInfoNotification(string title, string message)
        {
            _notificationService?.ShowInfoNotification(title, message);
        }


        protected void ShowSuccessNotification(string title, string message)
        {
            _notificationService?.ShowSuccessNotification(title, message);
        }

        protected void ShowWarningNotification(string title, string message)
        {
            _notificationService?.ShowWarningNotification(title, message);
        }

        protected void ShowErrorNotification(string title, string message)
        {
            _notificationService?.ShowErrorNotification(title, message);
        }

        /// <summary>
        /// Any argument may be null; the cancel subscription is made only when a progress service
        /// exists and its stream is not null.
        /// </summary>
        public virtual void SetServices(INotificationService notification, IProgressService progress, IFooterNotificationService footer)
        {
            _notificationService = notification;
            _progressService = progress;
            _footerNotification = footer;
            if (_progressService != null)
            {
                _progressService.CancelRequested?.Subscribe(
                   ExecuteCancel);
            }
        }


    }
}
