using System;
using System.Reactive;
using System.Threading.Tasks;

using CommonViews.Service;

using InxDLMS;
using ReactiveUI;

namespace CommonViews.ViewModels
{
    /// <summary>
    /// Read does nothing here; derived features override it to perform the actual read.
    /// </summary>
    public class ReadFeature : ViewModelWithProgress
    {
        public ReadFeature() : base()
        {
            ReadCommand = ReactiveCommand.CreateFromTask(Read);
            // Faults in Read are routed to notifications and logging instead of breaking the
            // command pipeline.
            ReadCommand.ThrownExceptions.Subscribe(HandleCommandException);
        }

        public virtual async Task Read()
        {
        }

        public ReactiveCommand<Unit,Unit> ReadCommand { get; }


        public override void SetServices(
            INotificationService notification,
            IProgressService progress,
            IFooterNotificationService footer)
        {
            base.SetServices(notification, progress, footer);
            // Mirrors the command's busy state into the progress service, tagging it with this
            // instance so cancel requests can be matched back. A null progress service, which the
            // base class allows, is skipped.
            this.WhenAnyObservable(x => x.ReadCommand.IsExecuting)
               .Subscribe(x => { if (progress != null) progress.InProgress = new Tuple<bool, object>(x, this); });
        }
    }
}
