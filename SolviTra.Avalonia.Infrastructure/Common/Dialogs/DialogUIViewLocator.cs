using SolviTra.Avalonia.Infrastructure.Common.Dialogs.ViewModels;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Views;

namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs;

/// <summary>
/// Adds the built-in dialog views to a view model to view map.
/// </summary>
public static class DialogUIViewLocator
{
    public static void Register(Dictionary<Type, Type> viewModelViewMap)
    {
        viewModelViewMap[typeof(SelectionBoxViewModel)] = typeof(SelectionBoxView);
    }
}
