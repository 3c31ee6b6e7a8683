using ReactiveUI;

namespace SolviTra.Avalonia.Infrastructure.Common;

/// <summary>
/// Base of every view model; the app's ViewLocator picks a view for any ViewModelBase.
/// </summary>
public class ViewModelBase : ReactiveObject
{
}
