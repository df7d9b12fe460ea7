using Prism.Mvvm;

namespace DradaLio.Shared.ViewModels
{
    /// <summary>
    /// Base of the view models and of the models bound to views: property change notification
    /// through RaisePropertyChanged and SetProperty.
    /// </summary>
    public abstract class BaseViewModel : BindableBase
    {
    }
}
