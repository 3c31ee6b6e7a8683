/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Setting.Dialogs.Views;

public partial class SettingDialogView : UserControl
{
    public SettingDialogView()
    {
        InitializeComponent();
    }
}
