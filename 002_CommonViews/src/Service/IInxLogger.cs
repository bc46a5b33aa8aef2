/*
 * Contract for recording exceptions; ViewModelWithProgress logs non-cancellation command failures
 * through it.
 */
using System;

namespace CommonViews.Service
{
    public interface IInxLogger
    {
        void LogException(Exception ex);
    }
}
