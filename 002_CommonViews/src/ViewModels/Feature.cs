/*
 * Declares a feature's title, image and group, and a progress-aware view model that implements
 * them. Only Title raises change notifications, so bindings to Image or DynamicGroup do not see
 * values assigned after binding.
 */
using System.Reactive;

using InxDLMS;
using ReactiveUI;

namespace CommonViews.ViewModels
{
    public interface IFeature
    {
        string Title { get; set; }
        string Image { get; set; }
        string DynamicGroup { get; set; }
    }

    public class Feature : ViewModelWithProgress, IFeature
    {
        protected string _title = string.Empty;
        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private string _dynamicGroup;
        public virtual string DynamicGroup
        {
            get => _dynamicGroup;
            set => _dynamicGroup = value;
        }

        private string _image;
        public string Image
        {
            get => _image;
            set => _image = value;
        }
    }
}
