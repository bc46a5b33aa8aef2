/*
 * Shared progress state: a busy flag paired with its owner object, a value, header text, a status
 * line, and a stream of cancel requests.
 */
using System;

namespace CommonViews.Service
{
    public interface IProgressService
    {
        Tuple<bool, Object> InProgress { get; set; }
        int ProgressValue { get; set; }
        string ProgressText { get; set; }
        IObservable<Object> CancelRequested { get; }
        void SetStatusOperation(string text, string type);
    }
}
