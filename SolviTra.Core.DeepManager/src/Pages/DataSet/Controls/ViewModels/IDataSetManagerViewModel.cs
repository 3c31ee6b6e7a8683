namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;

/// <summary>
/// The DataSet page's manager view model, as the page view model and the container know it.
/// </summary>
public interface IDataSetManagerViewModel
{
}
