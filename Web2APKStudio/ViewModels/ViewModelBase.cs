using System.Runtime.CompilerServices;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels
{
    /// <summary>
    /// Base for view models: a page Title and an IsBusy flag, both raising change notifications
    /// through SetProperty.
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        private string _title = string.Empty;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private bool _isBusy;

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }
    }
}
