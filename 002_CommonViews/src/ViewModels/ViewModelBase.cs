/*
 * Empty ReactiveObject root that gives view models RaiseAndSetIfChanged notifications.
 */
using ReactiveUI;

namespace CommonViews.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
