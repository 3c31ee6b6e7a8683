/*
 * Avalonia user control whose constructor does nothing beyond building its content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.Views
{
    public partial class TrainManagerView : UserControl
    {
        public TrainManagerView()
        {
            // Builds the child controls, so they exist before anything uses them.
            this.InitializeComponent();
        }
    }
}
