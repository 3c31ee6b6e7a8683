namespace SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;

/// <summary>
/// The Home page's manager view model, as the page view model and the container know it.
/// </summary>
public interface IHomeManagerViewModel
{
}
