using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Setting.Controls.Views;

/// <summary>
/// The Setting dialog's TrainData tab; pressing and dragging on it moves the dialog's window.
/// </summary>
public partial class SettingTrainDataView : UserControl
{
    public SettingTrainDataView()
    {
        InitializeComponent();
    }
}
