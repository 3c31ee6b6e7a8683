namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// The train manager as the page sees it; App registers TrainManagerViewModel under it.
    /// </summary>
    public interface ITrainManagerViewModel
    {
    }
}
