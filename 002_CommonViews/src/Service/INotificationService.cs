/*
 * Contract for showing titled messages at four severities; ViewModelWithProgress wraps each one in
 * a helper that skips a null service.
 */
namespace CommonViews.Service
{
    public interface INotificationService
    {
        void ShowInfoNotification(string title, string message);
        void ShowSuccessNotification(string title, string message);
        void ShowWarningNotification(string title, string message);
        void ShowErrorNotification(string title, string message);
    }
}
