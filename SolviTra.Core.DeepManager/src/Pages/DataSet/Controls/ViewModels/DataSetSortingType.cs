namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{
    /// <summary>
    /// Order of the image list; no sorting is offered yet.
    /// </summary>
    public enum DataSetSortingType
    {
    }
}
