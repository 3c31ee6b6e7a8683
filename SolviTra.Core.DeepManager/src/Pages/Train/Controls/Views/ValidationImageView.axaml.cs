/*
 * Code-behind for an Avalonia user control whose layout comes from XAML markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.Views
{
    public partial class ValidationImageView : UserControl
    {
        public ValidationImageView()
        {
            // Loads that markup to build the control's children.
            this.InitializeComponent();
        }
    }
}
