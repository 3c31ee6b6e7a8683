namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;

/// <summary>
/// The Test page's manager view model, as the page view model and the container know it.
/// </summary>
public interface ITestManagerViewModel
{
}
