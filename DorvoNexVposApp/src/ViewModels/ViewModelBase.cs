/*
 * Shared abstract base for view models; it adds nothing to ObservableObject's property-change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorvoNex.Vpos.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
